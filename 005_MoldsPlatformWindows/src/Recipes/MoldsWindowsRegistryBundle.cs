using Microsoft.Win32;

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
