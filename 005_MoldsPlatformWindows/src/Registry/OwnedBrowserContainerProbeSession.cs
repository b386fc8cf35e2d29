/*
 * Wraps a probe plan in a disposable session that builds registry tweak participants, captures a
 * cross-checked frame of the owned tree, and deletes the anchor only when nothing has changed
 * since an expected frame. Participant creation, capture and delete each go through RequireOpen,
 * which rejects a disposed session or one whose delete was already tried. Capture reads the tree
 * before and after taking store state, requires equal hashes, and checks the execution context
 * before and after. Dispose releases the anchor and then runs the closed callback.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Registry;

internal sealed class OwnedBrowserContainerProbeSession(
    OwnedBrowserContainerProbePlan plan,
    LocalMachineRegistryPreferenceContext context,
    IOwnedBrowserContainerProbePort port,
    IDisposable anchor,
    Action closed,
    int creationNativeStatus,
    uint creationDisposition) : IDisposable
{
    private readonly OwnedBrowserContainerProbePlan _plan = plan;
    private readonly LocalMachineRegistryPreferenceContext _context = context;
    private readonly IOwnedBrowserContainerProbePort _port = port;
    private readonly IDisposable _anchor = anchor;
    private readonly Action _closed = closed;
    /// <summary>
    /// Set once by Dispose; a second Dispose call returns without disposing the anchor again.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Set just before the port delete call, so the session refuses further work even if that call
    /// throws or returns a failed observation.
    /// </summary>
    private bool _deleteAttempted;

    public int CreationNativeStatus { get; } = creationNativeStatus;
    public uint CreationDisposition { get; } = creationDisposition;

    internal Molds.Core.Contracts.ITweak CreateSetupParticipant()
    {
        // Checked before RequireOpen, so a wrong scenario throws even on a closed session.
        if (_plan.Scenario != OwnedBrowserContainerProbeScenario.CustomDwordOriginal)
        {
            throw new InvalidOperationException("Only the custom-original scenario has a setup participant.");
        }

        // CreateStore confirms that the store's single target carries this same desired DWORD
        // value.
        return CreateParticipant(17, _plan.SetupTweakId);
    }

    internal Molds.Core.Contracts.ITweak CreateTrialParticipant() =>
        CreateParticipant(1, _plan.TrialTweakId);

    private Molds.Platform.Windows.Tweaks.LocalMachineRegistryPreferenceTweak CreateParticipant(
        int desired,
        string id)
    {
        // Rejects the call when the session is closed or the plan's selection is not confirmed as
        // created.
        RequireOpen();
        LocalMachineRegistryPreferenceGroupStore store = CreateStore(desired);
        return new(
            new TweakMetadata
            {
                Id = id, Name = "Owned browser-container family probe",
                Description = "One closed own-object configuration stage; no production admission.",
                Classification = TweakClassification.Experimental,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple, RequiresRestart = false,
                Evidence = ["Explicit own-object transport exercise only; Native qualification and production admission remain false."]
            }, store, "Own stage already configured.", "Own stage can be configured.", "Own stage configured.", null, null, null, null, null, null, null);
    }

    internal OwnedBrowserContainerProbeFrame Capture()
    {
        RequireOpen();
        RequireContext();
        // Reading the tree on both sides of the state capture proves the store read raced no
        // change to the tree.
        OwnedBrowserContainerProbeTree before = WindowsOwnedBrowserContainerProbe.FreezeTree(
            _plan, _port.ReadTree(_plan));
        LocalMachineRegistryPreferenceState state = CreateStore(1)
            .Capture(_context);
        OwnedBrowserContainerProbeTree after = WindowsOwnedBrowserContainerProbe.FreezeTree(
            _plan, _port.ReadTree(_plan));
        if (WindowsOwnedBrowserContainerProbe.TreeHash(before) != WindowsOwnedBrowserContainerProbe.TreeHash(after))
        {
            throw new InvalidDataException("The own-object tree changed while its selected original was acquired.");
        }

        // Each key the store captured must match exactly one tree node by path, ignoring case;
        // Single throws if there is none or more than one.
        foreach (LocalMachineRegistryKeyState key in state.Keys)
        {
            OwnedBrowserContainerProbeNode node = after.Nodes.Single(
                d => d.KeyPath.Equals(key.KeyPath, StringComparison.OrdinalIgnoreCase));
            // Existence of the key and of each selected value must agree with the full-tree
            // observation taken after capture.
            if (key.KeyExisted != node.Exists || key.Values.Any(value =>
                value.Snapshot.Existed != node.ValueNames.Contains(
                    value.ValueName, StringComparer.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("Selected values and complete own-tree observations disagree.");
            }
        }

        // Checked again after all reads, so a context change during capture is caught.
        RequireContext();
        return new OwnedBrowserContainerProbeFrame(_plan, _context, state, after);
    }

    internal OwnedBrowserContainerProbeDeleteObservation DeleteAnchorIfUnchanged(
        OwnedBrowserContainerProbeFrame expected,
        Action entered,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(entered);
        RequireOpen();
        token.ThrowIfCancellationRequested();
        // Deletion is allowed only for a frame from this exact plan and context, with an empty
        // anchor and no parent, leaf or value present.
        if (!ReferenceEquals(expected.Plan, _plan) || expected.ProbeId != _plan.ProbeId ||
            expected.Context != _context || !expected.AnchorEmpty ||
            expected.ParentExists || expected.LeafExists || expected.ValueExists)
        {
            throw new InvalidDataException("Anchor cleanup requires the acquired original absence of its child tree.");
        }

        // Fresh capture re-runs the tree and context checks before its hashes are compared with
        // the expected frame.
        OwnedBrowserContainerProbeFrame aggregate = Capture();
        if (aggregate.StateSha256 != expected.StateSha256 || !aggregate.AnchorEmpty ||
            WindowsOwnedBrowserContainerProbe.TreeHash(aggregate.Tree) !=
                WindowsOwnedBrowserContainerProbe.TreeHash(expected.Tree))
        {
            // A drift returns an unacknowledged observation instead of throwing, and leaves the
            // session usable.
            return new(false, false, null, "The own anchor changed before cleanup.");
        }

        token.ThrowIfCancellationRequested();
        _deleteAttempted = true;
        // The plan's selection is closed before the port deletes anything.
        _plan.CloseSelection();
        OwnedBrowserContainerProbeDeleteObservation observation = _port.DeleteAnchor(
            _plan, aggregate.Tree, entered, token)
            ?? throw new InvalidDataException("The own anchor cleanup did not return an observation.");
        RequireContext();
        // An acknowledgement only counts with an attempt, native status 0 and no rejection;
        // otherwise it is an error, not a soft failure.
        if (observation.Acknowledged && (!observation.Attempted ||
            observation.NativeStatus != 0 || observation.Rejection is not null))
        {
            throw new InvalidDataException("The own anchor cleanup acknowledgement is incomplete.");
        }

        if (observation.Acknowledged)
        {
            _plan.AcknowledgeCleanup();
        }

        return observation;
    }

    private void RequireContext()
    {
        // A null context from the port is an error; otherwise the plan validates it, and it must
        // still equal the context given at construction.
        LocalMachineRegistryPreferenceContext current = _port.ReadContext(_plan)
            ?? throw new InvalidDataException("The own-object context was not acquired.");
        WindowsOwnedBrowserContainerProbe.RequireContext(_plan, current);
        if (current != _context)
        {
            throw new InvalidDataException("The own-object execution context changed.");
        }
    }

    private LocalMachineRegistryPreferenceGroupStore CreateStore(int desired)
    {
        LocalMachineRegistryPreferenceGroupStore store =
            _port.CreateStore(_plan, desired)
            ?? throw new InvalidDataException("The real own-object store was not supplied.");
        IReadOnlyList<LocalMachineRegistryPreferenceTarget> targets = store.SelectedTargets;
        // The store must target exactly the plan's leaf path and value name, with the requested
        // DWORD value, a context, and a binding to this plan.
        if (targets.Count != 1 || targets[0].KeyPath != _plan.LeafPath ||
            targets[0].ValueName != _plan.ValueName || targets[0].DesiredDword != desired ||
            !store.HasContext || !store.IsOwnedBrowserProbeBound(_plan))
        {
            throw new InvalidDataException("The own-object store differs from the closed selected stage.");
        }

        return store;
    }

    private void RequireOpen()
    {
        if (_disposed || _deleteAttempted)
        {
            throw new InvalidOperationException("The own-object session is closed or cleanup was already attempted.");
        }

        _plan.RequireCreatedSelection();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked before disposing the anchor, so an exception there does not allow a retry.
        _disposed = true;
        try
        {
            _anchor.Dispose();
        }
        finally
        {
            // In the finally block, so the closed callback runs even when anchor disposal throws.
            _closed();
        }
    }
}
