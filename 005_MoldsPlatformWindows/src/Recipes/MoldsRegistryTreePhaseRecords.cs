/*
 * Immutable records describe a captured registry tree: a backup lists target paths, each paired
 * with a root node of typed values and nested child nodes.
 */
using Microsoft.Win32;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

internal sealed record MoldsRegistryTreeValue(
    string Name,
    RegistryValueKind Kind,
    RegistryCapturedValue Value);

/// <summary>
/// Children nest recursively, one node per subkey level.
/// </summary>
internal sealed record MoldsRegistryTreeNode(
    string Name,
    IReadOnlyList<MoldsRegistryTreeValue> Values,
    IReadOnlyList<MoldsRegistryTreeNode> Children);

internal sealed record MoldsRegistryTreeTargetSnapshot(
    string Path,
    MoldsRegistryTreeNode Tree);

internal sealed record MoldsRegistryTreeBackup(
    IReadOnlyList<MoldsRegistryTreeTargetSnapshot> Targets);
