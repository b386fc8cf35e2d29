using System.Collections.Generic;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Records the prior platform state changed by Molds-owned mitigation for a recipe operation.
/// </summary>
internal sealed record MoldsMMAgentBackup(bool WasEnabled);

/// <summary>
/// Saves the complete prior network binding and protocol configuration that Molds replaces or removes.
/// </summary>
internal sealed record MoldsNetworkBindingBackup(
    IReadOnlyList<MoldsNetworkBindingState> Bindings,
    IReadOnlyList<MoldsNetworkLinkageState> Linkage);

/// <summary>
/// Records whether one adapter binding was enabled before Molds returned the network to defaults.
/// </summary>
internal sealed record MoldsNetworkBindingState(
    string Name,
    string ComponentId,
    bool Enabled);

/// <summary>
/// Records one registry-backed protocol linkage value or its explicit absence for exact restoration.
/// </summary>
internal sealed record MoldsNetworkLinkageState(
    string Path,
    string Name,
    Molds.Platform.Windows.Registry.RegistryValueSnapshot Snapshot);

/// <summary>
/// The children's own backups of one composite, in apply order; each child restores only its own.
/// </summary>
internal sealed record MoldsCompositeBackup(IReadOnlyList<MoldsCompositeChildBackup> Children);

/// <summary>
/// One child's complete backup envelope, stored under the child's identity.
/// </summary>
internal sealed record MoldsCompositeChildBackup(string TweakId, Molds.Core.Domain.BackupArtifact Backup);
