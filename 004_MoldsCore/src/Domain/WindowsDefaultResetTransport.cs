/*
 * Names the mechanism used to return a setting to its Windows default. The mechanisms range from
 * input and animation settings to power, boot configuration, services and GPU driver defaults.
 */
namespace Molds.Core.Domain;

public enum WindowsDefaultResetTransport
{
    MouseAcceleration,
    AccessibilityShortcuts,
    WindowsAnimations,
    PowerAcIndex,
    Hibernation,
    MemoryCompression,
    ServiceStartup,
    ClassicContextMenu,
    WindowedGameOptimizations,
    PageCombining,
    BcdBootBoolean,
    BcdBootElement,
    NetbiosOverTcpip,
    NvidiaBaseProfileDriverDefault,
    GpuDriverRegistryDefault,
    NvidiaEccFactoryDefault,
    PowerSchemeSelection
}
