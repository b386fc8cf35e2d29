using Microsoft.Win32;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// KeyExisted tells a restore whether the key was absent before, not merely empty.
/// </summary>
internal sealed record MoldsRegistryKeyState(
    MoldsRegistryHive Hive,
    string KeyPath,
    bool KeyExisted,
    IReadOnlyList<MoldsRegistryValueState> Values);

internal sealed record MoldsRegistryBundleState(IReadOnlyList<MoldsRegistryKeyState> Keys);

/// <summary>
/// Delegate slots let capture, apply and restore be swapped out; the string argument is passed to
/// each unchanged.
/// </summary>
internal sealed record MoldsRegistryBundleIo(
    Func<string, MoldsRegistryBundleState> Capture,
    Func<string> ReadContext,
    Action<MoldsRegistryBundleState, string> Apply,
    Action<MoldsRegistryBundleState, MoldsRegistryBundleState, string> Restore);

/// <summary>
/// One captured value of a bundle key: its name and the exact typed snapshot, or its absence.
/// </summary>
internal sealed record MoldsRegistryValueState(string ValueName, RegistryValueSnapshot Snapshot);

/// <summary>
/// One value a bundle recipe declares: where it lives, its registry kind and the data the recipe
/// requests. Identity is hive, key path and value name, compared case-insensitively.
/// </summary>
internal sealed record MoldsRegistryTarget(
    MoldsRegistryHive Hive,
    string KeyPath,
    string ValueName,
    RegistryValueKind Kind,
    object DesiredValue);

/// <summary>
/// Compares a (hive, key path) identity the way the Registry does: the hive exactly, the path
/// without regard to case.
/// </summary>
internal sealed class MoldsRegistryKeyIdentityComparer : IEqualityComparer<(MoldsRegistryHive Hive, string KeyPath)>
{
    internal static MoldsRegistryKeyIdentityComparer Instance { get; } = new();

    public bool Equals((MoldsRegistryHive Hive, string KeyPath) x, (MoldsRegistryHive Hive, string KeyPath) y) =>
        x.Hive == y.Hive && string.Equals(x.KeyPath, y.KeyPath, StringComparison.OrdinalIgnoreCase);

    public int GetHashCode((MoldsRegistryHive Hive, string KeyPath) obj) =>
        HashCode.Combine(obj.Hive, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.KeyPath ?? string.Empty));
}
