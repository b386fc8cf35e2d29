/*
 * Describes one registry value to write: scope, key path, value name and desired DWORD.
 */
namespace Molds.Platform.Windows.Gpu;

public sealed record NvidiaRegistryMutation(
    NvidiaRegistryScope Scope,
    string KeyPath,
    string ValueName,
    int DesiredDword);
