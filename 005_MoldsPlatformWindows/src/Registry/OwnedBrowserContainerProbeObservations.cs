/*
 * Records what a registry probe saw after a delete attempt and after an absence check, and builds
 * a frame that snapshots the probe's starting state. The frame constructor hashes the serialized
 * context and state. It finds the parent, leaf and anchor entries by case-insensitive path match,
 * then derives existence flags, the value kind, the DWORD value and whether the anchor is empty.
 */
using System.Linq;

namespace Molds.Platform.Windows.Registry;

internal sealed record OwnedBrowserContainerProbeDeleteObservation(
    bool Attempted,
    bool Acknowledged,
    int? NativeStatus,
    string? Rejection = null);

internal sealed record OwnedBrowserContainerProbeAbsenceObservation(
    bool Absent,
    int? NativeStatus,
    string? Failure = null);

internal sealed class OwnedBrowserContainerProbeFrame
{
    internal OwnedBrowserContainerProbeFrame(
        OwnedBrowserContainerProbePlan plan,
        Molds.Core.Domain.LocalMachineRegistryPreferenceContext context,
        LocalMachineRegistryPreferenceState state,
        OwnedBrowserContainerProbeTree tree)
    {
        Plan = plan;
        ProbeId = plan.ProbeId;
        Context = context;
        State = state;
        Tree = tree;
        ContextSha256 = OwnedBrowserContainerProbePlan.Hash(context.Serialize());
        StateSha256 = OwnedBrowserContainerProbePlan.Hash(System.Text.Json.JsonSerializer.Serialize(state));
        // Single throws unless exactly one key matches this path.
        var parent = state.Keys.Single(key => key.KeyPath.Equals(plan.ParentPath, System.StringComparison.OrdinalIgnoreCase));
        var leaf = state.Keys.Single(key => key.KeyPath.Equals(plan.LeafPath, System.StringComparison.OrdinalIgnoreCase));
        // The leaf must hold exactly one value, or Single throws.
        var value = leaf.Values.Single().Snapshot;
        ParentExists = parent.KeyExisted;
        LeafExists = leaf.KeyExisted;
        ValueExists = value.Existed;
        // The kind is kept as its integer enum value, or null when no kind was recorded.
        ValueKind = value.Kind is { } kind ? (int)kind : null;
        // Set only for the DWord kind; an existing String value still gives null.
        DwordValue = value.Kind == Microsoft.Win32.RegistryValueKind.DWord ? value.Value?.DWordValue : null;
        var node = tree.Nodes.Single(entry => entry.KeyPath.Equals(plan.AnchorPath, System.StringComparison.OrdinalIgnoreCase));
        // A missing anchor node counts as not empty.
        AnchorEmpty = node.Exists && node.ValueNames.Count == 0 && node.SubKeyNames.Count == 0;
    }

    public System.Guid ProbeId { get; }

    public string ContextSha256 { get; }

    public string StateSha256 { get; }

    public bool AnchorEmpty { get; }

    public bool ParentExists { get; }

    public bool LeafExists { get; }

    public bool ValueExists { get; }

    public int? ValueKind { get; }

    public int? DwordValue { get; }

    internal Molds.Core.Domain.LocalMachineRegistryPreferenceContext Context { get; }

    internal OwnedBrowserContainerProbePlan Plan { get; }

    internal LocalMachineRegistryPreferenceState State { get; }

    internal OwnedBrowserContainerProbeTree Tree { get; }
}
