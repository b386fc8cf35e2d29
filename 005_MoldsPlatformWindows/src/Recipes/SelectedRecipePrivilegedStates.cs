/*
 * Seams and enums behind privileged recipe steps: a transport that observes and runs power plan
 * creation, CPU mitigation kinds, service startup scopes, registry hives and target semantics, and
 * registry backends. Each backend pairs ReadContext with path snapshot reads and an OpenExisting
 * that returns a key object. The NetBT key is disposable and exposes Options writing, restoring
 * and Flush as separate calls.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Recipes;

internal interface IMoldsPowerPlanCreationTransport
{
    MoldsPowerPlanCreationContext Observe(Guid source, Guid destination, CancellationToken token);
    /// <summary>
    /// Takes the expected context and the expected active scheme alongside the command. The result
    /// pairs the success flag with its message.
    /// </summary>
    ValueTask<(bool Success, string Message)> RunAsync(
        IReadOnlyList<string> command,
        MoldsPowerPlanCreationContext expected,
        Guid expectedActive,
        CancellationToken token);
}

internal enum MoldsCpuMitigationKind
{
    Spectre,
    Meltdown,
}

/// <summary>
/// Eleven members numbered by position, WindowsSearch 0 to MozillaMaintenanceService 10. Inserting
/// a member renumbers every one after it.
/// </summary>
internal enum Win32ServiceStartupScope
{
    WindowsSearch,
    DiscoveryProvider,
    DiscoveryPublication,
    CompatibilityAssistant,
    SsdpDiscovery,
    UpnpDeviceHost,
    AdobeUpdateService,
    AdobeAcrobatUpdateService,
    GoogleLegacyUpdateService,
    GoogleLegacyUpdateMachineService,
    MozillaMaintenanceService,
}

/// <summary>
/// CurrentUser is the zero value and therefore the default hive.
/// </summary>
internal enum MoldsRegistryHive
{
    CurrentUser,
    LocalMachine,
}

internal enum MoldsDynamicRegistryTargetSemantics
{
    Generic,
    NvidiaDisplayAdapter,
    NetBtInterfaces,
}

internal interface IMoldsServiceRegistryBackend
{
    string ReadContext();
    MoldsDynamicRegistryKeySnapshot Read(string path);
    IMoldsServiceRegistryKey OpenExisting(string path);
}

/// <summary>
/// Adds ReadInventory beside the per-path snapshot read that the service backend also has.
/// </summary>
internal interface IMoldsNetBtRegistryBackend
{
    string ReadContext();
    MoldsNetBtInventory ReadInventory();
    MoldsDynamicRegistryKeySnapshot Read(string path);
    IMoldsNetBtRegistryKey OpenExisting(string path);
}

internal interface IMoldsNetBtRegistryKey : IDisposable
{
    MoldsDynamicRegistryKeySnapshot Read();
    void WriteOptions(int value);
    void RestoreOptions(Molds.Platform.Windows.Registry.RegistryValueSnapshot original);
    void Flush();
}
