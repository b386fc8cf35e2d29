/*
 * Which registry view, 32-bit or 64-bit, a startup entry belongs to.
 */
namespace Molds.Core.Startup;

public enum StartupRegistryLogicalView
{
    Registry32,
    Registry64
}
