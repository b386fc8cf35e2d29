namespace Molds.Platform.Windows.Recovery;

/// <summary>A native registry value belonging to a dynamic tweak's machine target.</summary>
public sealed record RegistryOverrideTarget(string Path, string ValueName);

/// <summary>One exact override value inside the native registry recovery snapshot.</summary>
public sealed record RegistryOverrideBackupEntry(
    string Path,
    string ValueName,
    Registry.RegistryValueSnapshot Snapshot);

/// <summary>
/// Exact native snapshot for all correlated machine override targets.
/// </summary>
public sealed record RegistryOverrideSnapshot(
    IReadOnlyList<RegistryOverrideBackupEntry> Entries);
