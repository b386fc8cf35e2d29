/*
 * Stores three explicitly requested registry DWORD values, each named ServiceTypeNetworkControl
 * under the key paths the selection class supplies, and records their prior state so the change
 * can be verified and reversed. Detection fingerprints the request, the captured original and the
 * registry context. CaptureBackupAsync recomputes that fingerprint and packages the payload into a
 * strictly shaped backup artifact, which ApplyAsync takes and consumes once. Apply, Verify and
 * Rollback each rebind the artifact through Bind, which writes journal entries only for values
 * whose original differs from the desired one. The instance fields link a prepare to its apply and
 * later verify, while _denials keeps per artifact the values whose ownership was retired.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>Stores three explicit DSCP and layer-2 QoS class-policy mappings.</summary>
internal sealed class QosNetworkControlStoredMappingsTweak : IQosNetworkControlStoredMappingsParticipant, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Written into artifact metadata, checked exactly by Parse and folded into every resource
    /// hash, so changing it orphans existing artifacts and evidence histories.
    /// </summary>
    private const string Contract = "qos-network-control-stored-mappings-v1";
    /// <summary>
    /// Stamped on artifacts and passed to every evidence binding; Parse rejects an artifact with
    /// any other value.
    /// </summary>
    private const int Schema = 1;
    /// <summary>
    /// Order matters: Apply writes in this order and Rollback restores in reverse.
    /// SupportedOriginal requires exactly one captured key per id.
    /// </summary>
    private static readonly string[] Names = QosNetworkControlStoredMappingsSelection.Ids();
    /// <summary>
    /// May be null; ForwardBlocker then blocks Detect, CaptureBackup and Apply, which is why those
    /// methods dereference it with ! only after the blocker check passes.
    /// </summary>
    private readonly QosNetworkControlStoredMappingsRequest? _request;
    /// <summary>
    /// Invoked afresh for each operation, and in Parse to obtain a parser for the saved original,
    /// so no store instance is kept between calls.
    /// </summary>
    private readonly Func<QosNetworkControlStoredMappingsRequest, LocalMachineRegistryPreferenceGroupStore> _createStore;
    /// <summary>
    /// Returns null when nothing blocks; a non-empty string is returned as the blocker, and an
    /// empty or whitespace string is replaced by a generic message.
    /// </summary>
    private readonly Func<string?> _qualification;
    private readonly Func<string?> _support;
    /// <summary>
    /// Recorded in artifact metadata and required to match on Parse. It also relaxes RequireContext
    /// so a transport other than Native is accepted.
    /// </summary>
    private readonly bool _testOnly;
    /// <summary>
    /// Set only at the end of a successful CaptureBackupAsync. ApplyAsync takes and clears it, so
    /// each preparation permits at most one apply attempt.
    /// </summary>
    private BackupArtifact? _prepared;
    /// <summary>
    /// Binding used by the most recent Apply in this instance. IsLive compares its OriginalBackup
    /// to decide whether Retire, Close and Rollback should also reset the instance flags.
    /// </summary>
    private BoundOriginal? _live;
    /// <summary>
    /// Becomes true once the first write intent is about to be journaled. It then blocks further
    /// CaptureBackup and Apply calls until a rollback of the live binding fully succeeds.
    /// </summary>
    private bool _attempted;
    /// <summary>
    /// True only after Apply's final verification. Any retirement, close or restore on the live
    /// binding clears it, and VerifyAsync refuses to run without it.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Ids whose setter returned during Apply with a read-back equal to the desired value. Rollback
    /// relies on this to request a live restore acknowledgement when no completed owner exists.
    /// </summary>
    private readonly HashSet<string> _outputs = new(StringComparer.Ordinal);
    /// <summary>
    /// One entry per distinct artifact, matched by value in Denials. Ids placed here are never
    /// again treated as owned for that artifact for the rest of this instance's life.
    /// </summary>
    private readonly List<(BackupArtifact Artifact, HashSet<string> Denied)> _denials = [];

    /// <summary>
    /// Id is reused as the artifact TweakId and is the WriterTweakId that KnownAsync filters
    /// evidence records by.
    /// </summary>
    public TweakMetadata Metadata { get; } = new()
    {
        Id = "network.qos-network-control-stored-mappings",
        Name = "Network Control QoS class mappings (stored policy)",
        Description = "Stores three explicitly chosen Network Control service-class policy mappings: conforming DSCP, nonconforming DSCP and layer-2 priority. This does not classify games or other traffic into that service class. Adapter overrides, effective packet markings, activation and performance effects are not verified.",
        Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
        Decision = ProductDecision.Advanced,
        Reversibility = Reversibility.ComplexRecovery,
        RequiresRestart = false,
        Evidence = [
            "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-qos",
            "QOS.admx defines three Machine-scoped ServiceTypeNetworkControl numeric policy elements. DSCP request domains are 0 through 63; layer-2 priority is 0 through 7. These are separate policy elements, not an implicit 56/56/7 preset.",
            "A corresponding per-adapter Registry setting can take precedence. Stored policy values do not prove flow classification, packet-header marking, managed-policy authority or latency benefit. No refresh, restart or traffic operation is performed.",
            "All three policy keys must already exist. Originals preserve acquired DWORD bits or value absence only; containers, siblings and policy-management metadata are not owned. Recovery concerns selected stored values, not existing flows or network-device state.",
            "Native mutation/recovery and activation remain unqualified. Context hashes correlate acquired logical material, not physical machine or Registry key lifetime. ADML editor prefill values are not observed originals or a preset."]
    };

    internal QosNetworkControlStoredMappingsTweak(
        QosNetworkControlStoredMappingsRequest? request,
        Func<QosNetworkControlStoredMappingsRequest, LocalMachineRegistryPreferenceGroupStore> createStore,
        Func<string?> qualification,
        Func<string?> support,
        bool testOnly)
    {
        // An invalid request throws here at construction; a null request is accepted and surfaces
        // later as a ForwardBlocker message.
        request?.Validate();
        _request = request;
        _createStore = createStore ?? throw new ArgumentNullException(nameof(createStore));
        _qualification = qualification ?? throw new ArgumentNullException(nameof(qualification));
        _support = support ?? throw new ArgumentNullException(nameof(support));
        _testOnly = testOnly;
    }

    public QosNetworkControlStoredMappingsRequest? Request => _request;

    /// <summary>
    /// Matches RequireContext, which rejects any captured context whose view is not Registry64.
    /// </summary>
    public LocalMachineRegistryView DeclaredView => LocalMachineRegistryView.Registry64;

    public bool SupportsResourceMutationEvidence => true;

    /// <summary>
    /// Produces one target per id: the same value name under a different HKLM key path.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        Names.Select(id => MutationTarget.RegistryValue("HKLM", QosNetworkControlStoredMappingsSelection.Path(id), "ServiceTypeNetworkControl")).ToArray();

    /// <summary>
    /// Example: a delegate result of null passes through as no blocker, "busy" is returned
    /// unchanged, and "  " becomes the generic incomplete-qualification message.
    /// </summary>
    private string? Qualification()
    {
        var explicitBlocker = _qualification();
        return explicitBlocker is null || !string.IsNullOrWhiteSpace(explicitBlocker) ? explicitBlocker : "QoS stored configuration qualification is incomplete.";
    }

    /// <summary>
    /// Checks qualification first, then support, then the missing request, returning the first
    /// blocker. Rollback calls only Qualification, so recovery does not depend on support or on
    /// having a request.
    /// </summary>
    private string? ForwardBlocker()
    {
        var qualification = Qualification();
        if (qualification is not null)
        {
            return qualification;
        }

        var support = _support();
        if (support is not null)
        {
            // An empty or whitespace support result is treated as an unknown state rather than as
            // no blocker.
            if (string.IsNullOrWhiteSpace(support))
            {
                return "QoS applicability or management is unknown.";
            }

            return support;
        }

        return _request is null
            ? "Choose all three QoS class policy mappings explicitly; no preset has been selected."
            : null;
    }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var blocker = ForwardBlocker();
        if (blocker is not null)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable(blocker));
        }

        // The ! is valid here because ForwardBlocker returns null only when a request is present.
        var store = _createStore(_request!);
        var storeContext = Context(store);
        // A missing key or a non-DWORD value makes SupportedOriginal throw instead of reporting
        // NotApplicable.
        var original = SupportedOriginal(store.Capture(storeContext));
        token.ThrowIfCancellationRequested();
        var payload = new Payload(_request!, original);
        // CaptureBackupAsync and ApplyAsync compare against this hash, so any change to the
        // request, the three captured leaves or the context after detection blocks them.
        var fingerprint = Fingerprint(payload, storeContext);
        // Both outcomes carry the fingerprint, and CaptureBackupAsync accepts either, so an
        // already compliant machine can still be backed up.
        return ValueTask.FromResult(IsDesired(payload, original)
            ? TweakDetection.AlreadyCompliant("The three requested QoS policy mappings are stored; effective packet behavior is not verified.", fingerprint)
            : TweakDetection.Applicable("Stored QoS class policy mappings differ from the explicit request; active behavior is not verified.", fingerprint));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Cleared first so that any failure below leaves no stale preparation for ApplyAsync to
        // pick up.
        _prepared = null;
        token.ThrowIfCancellationRequested();
        var blocker = ForwardBlocker();
        if (blocker is not null)
        {
            throw new InvalidOperationException(blocker);
        }

        if (_attempted)
        {
            throw new InvalidOperationException("Resolve the attempted QoS resources before preparing another original.");
        }

        // These resets run only when no attempt is pending, discarding state left by an earlier
        // completed or fully rolled-back run.
        _completed = false;
        _live = null;
        _outputs.Clear();
        if (context.TransactionId == Guid.Empty ||
            detection.Applicability is not (Applicability.Applicable or Applicability.AlreadyCompliant))
        {
            throw new InvalidDataException("A nonempty transaction and admissible QoS detection are required.");
        }

        var store = _createStore(_request!);
        var storeContext = Context(store);
        var payload = new Payload(_request!, SupportedOriginal(store.Capture(storeContext)));
        // The original is captured again instead of reused from detection; any drift in request,
        // values or context yields a different hash.
        if (Fingerprint(payload, storeContext) != detection.StateFingerprint)
        {
            throw new InvalidDataException("The QoS original, request or context changed before backup.");
        }

        // The five metadata keys set here are exactly the set Parse accepts; adding or renaming
        // one requires changing Parse too.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = Schema,
            CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = JsonSerializer.Serialize(payload),
            Metadata = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = "QosNetworkControlStoredMappings",
                ["registry-context"] = storeContext.Serialize(),
                ["resource-evidence-contract"] = Contract,
                ["resource-origin-transaction"] = context.TransactionId.ToString("D"),
                ["transportTestOnly"] = _testOnly ? "true" : "false"
            })
        };
        // Round-trips the new artifact through the strict parser, so an artifact that Rollback
        // could not read later is never handed out.
        Parse(artifact);
        // Runs after the artifact is built and parsed; if it throws, _prepared stays null and
        // nothing is published.
        store.EnsureContext(storeContext);
        token.ThrowIfCancellationRequested();
        _prepared = artifact;
        return ValueTask.FromResult(artifact);
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Taken and cleared before any check, so even a blocked Apply consumes the preparation and
        // a new CaptureBackupAsync is needed.
        var prepared = _prepared;
        _prepared = null;
        token.ThrowIfCancellationRequested();
        var blocker = ForwardBlocker();
        if (blocker is not null)
        {
            return OperationResult.Blocked(blocker);
        }

        if (_attempted || prepared is null || context.TransactionId == Guid.Empty)
        {
            return OperationResult.Blocked("An unused explicit QoS preparation is required.");
        }

        // Bind throws if the artifact does not match the scope's verified original.
        var bound = Bind(context, prepared);
        // The fingerprint is recomputed from the saved payload, not from a fresh capture, so
        // detection must come from the same state the artifact recorded.
        if (bound.Saved.Origin != context.TransactionId || detection.StateFingerprint != Fingerprint(bound.Saved.Payload, bound.Saved.Context))
        {
            return OperationResult.Blocked("The QoS detection or transaction differs from its prepared original.");
        }
        // A full fresh capture must still equal the saved original before any write intent is
        // journaled.
        if (!EqualState(bound.Store.Capture(bound.Saved.Context), bound.Saved.Payload.Original))
        {
            return OperationResult.Blocked("The selected QoS originals changed before the first intent.");
        }

        // Set before the first write so a retirement or a rollback on this binding during or after
        // Apply also updates the instance flags.
        _live = bound;
        var pending = new HashSet<string>(StringComparer.Ordinal);
        string? id = null;
        try
        {
            // Only ids whose original differs from the desired value have specs. bound.Evidence is
            // null only when Specs is empty, and then this loop body never runs.
            foreach (var candidate in Names.Where(bound.Specs.ContainsKey))
            {
                id = candidate;
                token.ThrowIfCancellationRequested();
                // Set before the journal entry, so a failure while recording intent still blocks
                // another preparation until it is rolled back.
                _attempted = true;
                // Holds ids whose write intent was journaled but not yet confirmed as applied; the
                // catch block resolves exactly these.
                pending.Add(id);
                await bound.Evidence.BeginWriteAsync(id, token).ConfigureAwait(false);
                // The write is given the saved original as the expected current value and the
                // requested snapshot as the target. The evidence head confirmation is passed as a
                // callback for the store to invoke.
                var dispatch = await bound.Store.WriteSelectedQosNetworkControlValueAsync(
                    id, Value(bound.Saved.Payload.Original, id), Desired(bound.Saved.Payload.Request, id), bound.Saved.Context,
                    () => bound.Evidence.ConfirmHeadAsync(), token).ConfigureAwait(false);
                // The store saw an unexpected value and called no setter; ownership of that id is
                // retired before failing.
                if (dispatch.ObservedWithoutDispatch is not null)
                {
                    await RetireAsync(bound, id).ConfigureAwait(false);
                    throw new InvalidDataException("A complete QoS pre-dispatch conflict was preserved; no setter entered.");
                }

                // The read-back is checked and recorded before ThrowIfFailed, so a setter that
                // returned the right value stays in _outputs even if dispatch later reports a
                // failure.
                if (dispatch.SetterReturned)
                {
                    if (!Equal(bound.Store.CaptureSelectedQosNetworkControlValue(id, bound.Saved.Context), Desired(bound.Saved.Payload.Request, id)))
                    {
                        await RetireAsync(bound, id).ConfigureAwait(false);
                        throw new InvalidDataException("Complete QoS output contradicts the requested stored value.");
                    }

                    _outputs.Add(id);
                }

                dispatch.ThrowIfFailed();
                if (!dispatch.SetterReturned)
                {
                    throw new InvalidDataException("No normally returned QoS setter output was acquired.");
                }

                // Journals the applied state under the context, selection and applied hashes; only
                // after this does the id leave the pending set.
                await bound.Evidence.ObserveAppliedAsync(id, ContextHash(bound), Selection(bound), bound.Specs[id].AppliedSha256).ConfigureAwait(false);
                pending.Remove(id);
            }

            token.ThrowIfCancellationRequested();
            // The delegates are consulted again after all writes, because qualification or support
            // may have changed during them.
            var currentBlocker = ForwardBlocker();
            if (currentBlocker is not null)
            {
                throw new InvalidOperationException(currentBlocker);
            }

            var final = bound.Store.Capture(bound.Saved.Context);
            // With allowOriginal false, any owned id whose final value is not the desired one is
            // retired. IsDesired then checks all three names, including ids that needed no write.
            await RetireContradictionsAsync(bound, final, allowOriginal: false).ConfigureAwait(false);
            if (!IsDesired(bound.Saved.Payload, final))
            {
                throw new InvalidDataException("The complete stored QoS request was not observed.");
            }
            // Every written id must still have a verified, unsuperseded owner record before Apply
            // reports success.
            foreach (var id2 in bound.Specs.Keys)
            {
                if (!await HasCompletedOwnerAsync(bound, id2).ConfigureAwait(false))
                {
                    throw new InvalidDataException("QoS ownership changed during final verification.");
                }
            }
            token.ThrowIfCancellationRequested();
            _attempted = true;
            _completed = true;
            return OperationResult.Ok("The three explicitly requested QoS DWORD policy mappings were stored and independently observed. Activation and packet effects are not verified.");
        }
        catch (Exception operationException)
        {
            // For each pending id that is neither denied nor already completed, the id is marked
            // uncertain only when this tweak's latest record is still the newest record for that
            // resource in the whole history.
            _completed = false;
            try
            {
                foreach (var retired in pending)
                {
                    id = retired;
                    if (Denials(bound.Artifact).Contains(id) || await HasCompletedOwnerAsync(bound, id).ConfigureAwait(false))
                    {
                        continue;
                    }
                    var known = await KnownAsync(bound, id).ConfigureAwait(false);
                    if (known.Records.Length != 0 &&
                        known.Evidence.History.Records.Last(row => row.Binding.ResourceSha256 == known.Records[^1].Binding.ResourceSha256).Binding == known.Records[^1].Binding)
                    {
                        await bound.Evidence.MarkUncertainAsync([id]).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception evidenceException)
            {
                // Both the original failure and the evidence failure are surfaced together;
                // otherwise the original exception is rethrown unchanged.
                throw new AggregateException("QoS operation and resource evidence resolution failed.", operationException, evidenceException);
            }

            throw;
        }
    }

    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var blocker = ForwardBlocker();
        if (blocker is not null)
        {
            return OperationResult.Blocked(blocker);
        }

        // Requires the completed Apply of this same transaction in this instance, the same
        // original-backup scope with a verified parent, and a detection fingerprint derived from
        // the saved payload rather than a new capture.
        if (!(_completed &&
            _live is { } live &&
            live.Saved.Origin == context.TransactionId &&
            context.ResourceMutations is { } scope &&
            scope.OriginalBackup == live.Scope.OriginalBackup &&
            BoundResourceMutationEvidence.MatchesVerifiedOriginal(scope, live.Artifact, Metadata.Id, live.Saved.Origin, Schema) &&
            detection.StateFingerprint == Fingerprint(live.Saved.Payload, live.Saved.Context)))
        {
            return OperationResult.Blocked("Verification requires the completed explicit QoS Apply and its full original parent.");
        }

        // Rebinding against the current context reloads evidence instead of trusting the binding
        // cached by Apply.
        var bound = Bind(context, live.Artifact);
        // Ownership is checked before and after contradictions are retired, because retiring a
        // contradiction changes ownership.
        foreach (var id in bound.Specs.Keys)
        {
            if (!await HasCompletedOwnerAsync(bound, id).ConfigureAwait(false))
            {
                return OperationResult.Fail("An QoS resource no longer has its completed current owner.");
            }
        }

        var current = bound.Store.Capture(bound.Saved.Context);
        token.ThrowIfCancellationRequested();
        await RetireContradictionsAsync(bound, current, allowOriginal: false).ConfigureAwait(false);
        if (!IsDesired(bound.Saved.Payload, current))
        {
            return OperationResult.Fail("A complete conflicting QoS stored configuration was preserved.");
        }

        foreach (var id in bound.Specs.Keys)
        {
            if (!await HasCompletedOwnerAsync(bound, id).ConfigureAwait(false))
            {
                return OperationResult.Fail("QoS resource ownership changed during verification.");
            }
        }

        token.ThrowIfCancellationRequested();
        return OperationResult.Ok("The explicit stored QoS request and completed resource owners were verified; active behavior is not assessed.");
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact artifact, CancellationToken token)
    {
        // Only qualification gates recovery. The saved request comes from the artifact, so a null
        // _request or a support blocker does not prevent rollback.
        var blocker = Qualification();
        if (blocker is not null)
        {
            return OperationResult.Blocked(blocker);
        }

        var bound = Bind(context, artifact);
        var failures = new List<Exception>();
        // Captured once at the start; the first pass decides from this snapshot which ids already
        // match their original.
        var initial = bound.Store.Capture(bound.Saved.Context);
        try
        {
            // With allowOriginal true, only values matching neither the desired nor the original
            // state are retired. The error is collected so independent ids are still attempted.
            await RetireContradictionsAsync(bound, initial, allowOriginal: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failures.Add(ex);
        }

        // Ids already back at their original are closed in the journal before any restore write is
        // dispatched.
        foreach (var id in Names.Where(bound.Specs.ContainsKey).Reverse())
        {
            try
            {
                if (Equal(Value(initial, id), Value(bound.Saved.Payload.Original, id)))
                {
                    await CloseOriginalAsync(bound, id).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }
        // Walks all three names in reverse, including ids that had no spec. An unowned id that
        // differs from its original ends in a collected failure instead of being written.
        foreach (var id in Names.Reverse())
        {
            try
            {
                var original = Value(bound.Saved.Payload.Original, id);
                var current = bound.Store.CaptureSelectedQosNetworkControlValue(id, bound.Saved.Context);
                if (Equal(current, original))
                {
                    if (bound.Specs.ContainsKey(id))
                    {
                        await CloseOriginalAsync(bound, id).ConfigureAwait(false);
                    }
                    continue;
                }

                if (!bound.Specs.ContainsKey(id) || Denials(artifact).Contains(id))
                {
                    throw new InvalidDataException("The selected QoS original has no remaining restore authority.");
                }
                // A current value that is neither original nor desired is treated as external:
                // ownership is retired and the value is left in place.
                if (!Equal(current, Desired(bound.Saved.Payload.Request, id)))
                {
                    await RetireAsync(bound, id).ConfigureAwait(false);
                    throw new InvalidDataException("A complete external QoS value was preserved.");
                }

                // Restoration proceeds only when this tweak's last record is also the newest
                // record for the resource across all writers.
                var known = await KnownAsync(bound, id).ConfigureAwait(false);
                if (known.Records.Length == 0 ||
                    known.Evidence.History.Records.Last(row => row.Binding.ResourceSha256 == known.Records[^1].Binding.ResourceSha256) != known.Records[^1])
                {
                    throw new InvalidDataException("No current QoS resource attempt belongs to this original.");
                }
                // When the last record is not WriteVerified, a restore must be begun through the
                // evidence, or acknowledged as live when this instance retained the matching
                // setter output. The records are reloaded afterwards.
                if (known.Records[^1].State != ResourceMutationState.WriteVerified)
                {
                    if (await bound.Evidence.CanRestoreAsync(id, ContextHash(bound), Selection(bound), StateHash(current)).ConfigureAwait(false))
                    {
                        await bound.Evidence.BeginRestoreAsync(id, ContextHash(bound), Selection(bound), StateHash(current)).ConfigureAwait(false);
                    }
                    else
                    {
                        var liveReturn = IsLive(bound) && _outputs.Contains(id) &&
                            await _live!.Evidence.AcknowledgeLiveRestoreAsync(id, ContextHash(bound), Selection(bound), StateHash(current)).ConfigureAwait(false);
                        if (!liveReturn)
                        {
                            throw new InvalidDataException("No completed owner or retained normally returned QoS output permits this recovery.");
                        }
                    }
                    known = await KnownAsync(bound, id).ConfigureAwait(false);
                }

                // The binding and head are fixed here; FenceAsync rechecks both when the store
                // invokes the callback, so a concurrent owner change aborts the dispatch.
                var binding = known.Records[^1].Binding;
                var head = known.Evidence.Checkpoint.Head;
                if (IsLive(bound))
                {
                    // A restore write invalidates the live Apply, so Verify can no longer succeed
                    // afterwards.
                    _completed = false;
                }

                // Writes from the observed current value back to the original, using
                // CancellationToken.None so cancellation cannot interrupt a restore once started.
                var dispatch = await bound.Store.WriteSelectedQosNetworkControlValueAsync(
                    id, current, original, bound.Saved.Context,
                    () => FenceAsync(bound, id, binding, head), CancellationToken.None).ConfigureAwait(false);
                if (dispatch.ObservedWithoutDispatch is not null)
                {
                    // If the store found the original already present, the id is closed instead of
                    // written; any other observed value is retired.
                    if (!Equal(dispatch.ObservedWithoutDispatch, original))
                    {
                        await RetireAsync(bound, id).ConfigureAwait(false);
                        throw new InvalidDataException("An external QoS recovery comparison was preserved without a setter.");
                    }

                    await CloseOriginalAsync(bound, id).ConfigureAwait(false);
                    continue;
                }

                RegistryValueSnapshot? output = null;
                if (dispatch.SetterReturned)
                {
                    output = bound.Store.CaptureSelectedQosNetworkControlValue(id, bound.Saved.Context);
                }
                // A read-back that matches neither the original nor the desired value is retired
                // before ThrowIfFailed can raise the dispatch error.
                if (output is not null && !Equal(output, original) && !Equal(output, Desired(bound.Saved.Payload.Request, id)))
                {
                    await RetireAsync(bound, id).ConfigureAwait(false);
                }

                dispatch.ThrowIfFailed();
                if (output is null || !Equal(output, original))
                {
                    throw new InvalidDataException("The exact stored QoS original was not independently observed.");
                }

                // The binding must be unchanged and the head fenced again before the observed
                // original is recorded against it.
                var completed = await KnownAsync(bound, id).ConfigureAwait(false);
                if (completed.Records.Length == 0 || completed.Records[^1].Binding != binding)
                {
                    throw new InvalidDataException("QoS recovery binding changed before original completion.");
                }
                await FenceAsync(bound, id, binding, completed.Evidence.Checkpoint.Head).ConfigureAwait(false);
                await bound.Scope.RecordObservedOriginalAsync(
                    binding, ContextHash(bound), Selection(bound), StateHash(output), bound.Scope.UtcNow, CancellationToken.None).ConfigureAwait(false);
                if (IsLive(bound))
                {
                    _outputs.Remove(id);
                }
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }

        // Without a final capture the result cannot be judged, so rollback fails at once without
        // retiring anything further.
        LocalMachineRegistryPreferenceState complete;
        try
        {
            complete = bound.Store.Capture(bound.Saved.Context);
        }
        catch (Exception)
        {
            return OperationResult.Fail("The final stored QoS original could not be acquired; restoration remains unverified.");
        }
        try
        {
            await RetireContradictionsAsync(bound, complete, allowOriginal: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failures.Add(ex);
        }

        // Success requires no collected failures and a full state equal to the saved original,
        // compared through JSON serialization of every key and value.
        var ownershipLost = failures.Count != 0 || !EqualState(complete, bound.Saved.Payload.Original);
        if (ownershipLost)
        {
            return OperationResult.Fail("Stored QoS restoration remains incomplete; other independently recoverable resources were attempted. External or unproven values were preserved.");
        }

        // Instance flags are reset only when the rolled-back artifact is the live one, which
        // allows a fresh preparation afterwards.
        if (IsLive(bound))
        {
            _attempted = false;
            _completed = false;
            _live = null;
            _prepared = null;
            _outputs.Clear();
        }
        return OperationResult.Ok("The exact saved QoS value states were observed. The existing keys were retained; no key metadata, flow, packet or policy-management recovery is claimed.");
    }

    /// <summary>
    /// Parses the artifact, checks it against the execution scope's verified original, and creates
    /// a store from the saved request.
    /// </summary>
    private BoundOriginal Bind(TweakExecutionContext context, BackupArtifact artifact)
    {
        var saved = Parse(artifact);
        var scope = context.ResourceMutations ?? throw new InvalidDataException("A verified QoS original execution scope is required.");
        if (!BoundResourceMutationEvidence.MatchesVerifiedOriginal(scope, artifact, Metadata.Id, saved.Origin, Schema))
        {
            throw new InvalidDataException("The full saved QoS original differs from its actual verified parent.");
        }
        var store = _createStore(saved.Payload.Request);
        // A spec is made only for ids whose original differs from the desired value; each spec
        // carries the resource identity hash and the original and applied state hashes.
        var specs = Names
            .Where(id => !Equal(Value(saved.Payload.Original, id), Desired(saved.Payload.Request, id)))
            .Select(id => new BoundResourceMutationSpec(id, ResourceHash(saved, id), StateHash(Value(saved.Payload.Original, id)), StateHash(Desired(saved.Payload.Request, id))))
            .ToDictionary(static spec => spec.Id, StringComparer.Ordinal);
        // Evidence is null when no id needs a write; callers touch it only for ids present in
        // Specs.
        return new BoundOriginal(
            scope,
            artifact,
            saved,
            store,
            specs.Count == 0 ? null : BoundResourceMutationEvidence.ForVerifiedOriginal(
                scope,
                artifact,
                Metadata.Id,
                saved.Origin,
                Schema,
                Hash(saved.Context.Serialize()),
                [.. specs.Values]),
            specs);
    }

    private Saved Parse(BackupArtifact artifact)
    {
        // Caps the payload at 128 * 1024 = 131072 characters; an empty payload is also rejected.
        const int MaximumPayloadCharacters = 128 * 1024;
        // Metadata must hold exactly the five known keys. The case-insensitive distinct count
        // rejects keys that differ only in case, and the timestamp must be after the Unix epoch
        // with a zero offset.
        if (artifact.TweakId != Metadata.Id || artifact.SchemaVersion != Schema ||
            artifact.PayloadJson is not { } payloadText ||
            payloadText.Length is <= 0 or > MaximumPayloadCharacters || artifact.CapturedAtUtc <= DateTimeOffset.UnixEpoch ||
            artifact.CapturedAtUtc.Offset != TimeSpan.Zero || artifact.Metadata is null || artifact.Metadata.Count != 5 ||
            artifact.Metadata.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 5 ||
            artifact.Metadata.Keys.Any(key => key is not ("scope" or "registry-context" or "resource-evidence-contract" or "resource-origin-transaction" or "transportTestOnly")) ||
            artifact.Metadata["scope"] != "QosNetworkControlStoredMappings" ||
            artifact.Metadata["resource-evidence-contract"] != Contract ||
            artifact.Metadata["transportTestOnly"] != (_testOnly ? "true" : "false") ||
            !Guid.TryParseExact(artifact.Metadata["resource-origin-transaction"], "D", out var origin) || origin == Guid.Empty ||
            origin.ToString("D") != artifact.Metadata["resource-origin-transaction"])
        {
            throw new InvalidDataException("The QoS original identity, schema or strict evidence metadata is invalid.");
        }

        var storeContext = LocalMachineRegistryPreferenceContext.Parse(artifact.Metadata["registry-context"]);
        RequireContext(storeContext);
        // Re-serialization must reproduce the stored text exactly, so only canonically serialized
        // contexts are accepted.
        if (storeContext.Serialize() != artifact.Metadata["registry-context"])
        {
            throw new InvalidDataException("The QoS saved context is not canonical.");
        }

        // The root must contain exactly Request and Original, and the request exactly three
        // unsigned numbers, before the request is validated and used to parse the original.
        using var document = JsonDocument.Parse(artifact.PayloadJson);
        RequireFields(document.RootElement, "Request", "Original");
        var requestObject = document.RootElement.GetProperty("Request");
        RequireFields(requestObject, "ConformingDscp", "NonConformingDscp", "Layer2Priority");
        var request = new QosNetworkControlStoredMappingsRequest(
            ReadUInt(requestObject, "ConformingDscp"),
            ReadUInt(requestObject, "NonConformingDscp"),
            ReadUInt(requestObject, "Layer2Priority"));
        request.Validate();
        var parser = _createStore(request);
        var originalObject = document.RootElement.GetProperty("Original");
        var originalText = originalObject.GetRawText();
        var original = parser.Parse(originalText);
        // The parsed original passes the same shape check as a live capture, so Bind and Rollback
        // can rely on exactly three leaves.
        return new Saved(origin, storeContext, new Payload(request, SupportedOriginal(original)));
    }

    /// <summary>
    /// Loads the latest evidence and keeps the records for this backup, this tweak and this
    /// resource, in history order.
    /// </summary>
    private async ValueTask<(ResourceMutationEvidenceView Evidence, ResourceMutationRecord[] Records)> KnownAsync(BoundOriginal bound, string id)
    {
        var evidence = await bound.Scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
        var spec = bound.Specs[id];
        var records = evidence.History.Records.Where(row =>
            row.Binding.OriginalBackup == bound.Scope.OriginalBackup && row.Binding.WriterTweakId == Metadata.Id &&
            row.Binding.ResourceSha256 == spec.ResourceSha256).ToArray();
        // A record with a different context, selection or state hash, a non-null acquired object
        // kind, or a second mutation id means the history no longer matches the saved artifact, so
        // the method throws.
        if (records.Any(row => row.Binding.ContextSha256 != ContextHash(bound) || row.Binding.SelectionSha256 != Selection(bound) ||
            row.Binding.OriginalStateSha256 != spec.OriginalSha256 || row.Binding.AppliedStateSha256 != spec.AppliedSha256 || row.Binding.AcquiredObjectKind is not null) ||
            records.Select(row => row.Binding.MutationId).Distinct().Count() > 1)
        {
            throw new InvalidDataException("The QoS history differs from its immutable saved request and resource descriptor.");
        }

        return (evidence, records);
    }

    /// <summary>
    /// True only when the id is not denied, its last record is WriteVerified and newest for the
    /// resource, the restore assessment reports verified write evidence, and that record is still
    /// newest after the assessment.
    /// </summary>
    private async ValueTask<bool> HasCompletedOwnerAsync(BoundOriginal bound, string id)
    {
        if (Denials(bound.Artifact).Contains(id))
        {
            return false;
        }
        var known = await KnownAsync(bound, id).ConfigureAwait(false);
        if (known.Records.Length == 0 || known.Records[^1].State != ResourceMutationState.WriteVerified ||
            known.Evidence.History.Records.Last(row => row.Binding.ResourceSha256 == bound.Specs[id].ResourceSha256) != known.Records[^1])
        {
            return false;
        }
        var receipt = known.Records[^1];
        var assessment = await bound.Scope.AssessRestoreAsync(
            ResourceMutationEvidencePolicy.Reference(receipt),
            receipt.Binding,
            ContextHash(bound),
            Selection(bound),
            bound.Specs[id].AppliedSha256,
            CancellationToken.None).ConfigureAwait(false);
        if (assessment.Kind != ResourceRestoreEvidenceKind.VerifiedWriteEvidence)
        {
            return false;
        }
        // Reloaded because the assessment is asynchronous; a record appended meanwhile would make
        // the earlier receipt stale.
        var after = await KnownAsync(bound, id).ConfigureAwait(false);
        return after.Records.LastOrDefault() == receipt &&
            after.Evidence.History.Records.Last(row => row.Binding.ResourceSha256 == receipt.Binding.ResourceSha256) == receipt;
    }

    /// <summary>
    /// Throws unless the id is still owned, its last record has the expected binding and is newest
    /// for the resource, and the checkpoint head has not moved.
    /// </summary>
    private async ValueTask FenceAsync(BoundOriginal bound, string id, ResourceMutationBinding binding, ResourceMutationReference head)
    {
        if (Denials(bound.Artifact).Contains(id))
        {
            throw new InvalidDataException("The acquired QoS owner was retired.");
        }
        var latest = await KnownAsync(bound, id).ConfigureAwait(false);
        if (latest.Records.Length == 0 || latest.Records[^1].Binding != binding || latest.Evidence.Checkpoint.Head != head ||
            latest.Evidence.History.Records.Last(row => row.Binding.ResourceSha256 == binding.ResourceSha256) != latest.Records[^1])
        {
            throw new InvalidDataException("The current QoS resource owner or acknowledged head changed before dispatch/completion.");
        }
    }

    /// <summary>
    /// No records means the id was never written, so nothing is closed. A record whose state is
    /// already RestoreVerified or OriginalVerified is left as is.
    /// </summary>
    private async ValueTask CloseOriginalAsync(BoundOriginal bound, string id)
    {
        var known = await KnownAsync(bound, id).ConfigureAwait(false);
        if (known.Records.Length == 0)
        {
            return;
        }
        // Another writer's newer record for the same resource blocks closing with this older
        // original.
        var last = known.Evidence.History.Records.Last(row => row.Binding.ResourceSha256 == bound.Specs[id].ResourceSha256);
        if (last.Binding != known.Records[^1].Binding)
        {
            throw new InvalidDataException("An older QoS original cannot close a newer resource owner.");
        }
        if (known.Records[^1].State is ResourceMutationState.RestoreVerified or ResourceMutationState.OriginalVerified)
        {
            return;
        }
        await bound.Evidence.ObserveCurrentOriginalAsync(id, ContextHash(bound), Selection(bound), bound.Specs[id].OriginalSha256, true).ConfigureAwait(false);
        if (IsLive(bound))
        {
            _completed = false;
            _outputs.Remove(id);
        }
    }

    /// <summary>
    /// The denial is added before any evidence access, so this instance stops treating the id as
    /// owned even if invalidation fails.
    /// </summary>
    private async ValueTask RetireAsync(BoundOriginal bound, string id)
    {
        Denials(bound.Artifact).Add(id);
        if (IsLive(bound))
        {
            _completed = false;
            _outputs.Remove(id);
        }
        var known = await KnownAsync(bound, id).ConfigureAwait(false);
        // Invalidation is published only when this tweak's last record is still the newest one for
        // the resource; otherwise it returns after recording the denial.
        if (known.Records.Length == 0 ||
            known.Evidence.History.Records.Last(row => row.Binding.ResourceSha256 == bound.Specs[id].ResourceSha256).Binding != known.Records[^1].Binding)
        {
            return;
        }
        await bound.Evidence.InvalidateLatestKnownOwnerAsync(id).ConfigureAwait(false);
    }

    /// <summary>
    /// Attempts every owned id and throws afterwards with all collected errors, so one failed
    /// retirement does not skip the others.
    /// </summary>
    private async ValueTask RetireContradictionsAsync(BoundOriginal bound, LocalMachineRegistryPreferenceState state, bool allowOriginal)
    {
        var errors = new List<Exception>();
        foreach (var id in bound.Specs.Keys)
        {
            if (Equal(Value(state, id), Desired(bound.Saved.Payload.Request, id)) || allowOriginal && Equal(Value(state, id), Value(bound.Saved.Payload.Original, id)))
            {
                continue;
            }

            try
            {
                await RetireAsync(bound, id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
        }

        if (errors.Count != 0)
        {
            throw new AggregateException("QoS acquired negative evidence could not be fully published.", errors);
        }
    }

    private LocalMachineRegistryPreferenceContext Context(LocalMachineRegistryPreferenceGroupStore store)
    {
        // A store that returns no context makes every caller fail before any capture or write.
        var context = store.ReadContext() ?? throw new InvalidDataException("The QoS selected context was not acquired.");
        RequireContext(context);
        return context;
    }

    private void RequireContext(LocalMachineRegistryPreferenceContext context)
    {
        context.Validate();
        // The view must always be Registry64; the transport must be Native unless the instance is
        // test-only.
        if (context.View != LocalMachineRegistryView.Registry64 || (!_testOnly && context.Transport != "Native"))
        {
            throw new InvalidDataException("The QoS context differs from its explicit Registry64 composition.");
        }
    }

    private static LocalMachineRegistryPreferenceState SupportedOriginal(LocalMachineRegistryPreferenceState state)
    {
        // Requires exactly three keys, one per id path compared case-insensitively, each existing
        // with a single ServiceTypeNetworkControl value that is either absent or a DWord.
        if (state.Keys.Count != 3 || Names.Any(id => state.Keys.Count(key => key.KeyPath.Equals(QosNetworkControlStoredMappingsSelection.Path(id), StringComparison.OrdinalIgnoreCase)) != 1) ||
            state.Keys.Any(key => !key.KeyExisted || key.Values.Count != 1 || key.Values[0].ValueName != "ServiceTypeNetworkControl" || (key.Values[0].Snapshot.Existed && key.Values[0].Snapshot.Kind != Microsoft.Win32.RegistryValueKind.DWord)))
        {
            throw new InvalidDataException("QoS originals require all three existing policy leaves and exact DWORD bits or acquired value absence.");
        }

        return state;
    }

    /// <summary>
    /// Artifacts are compared by value, so a rollback given a separately deserialized copy of the
    /// same artifact finds the same denial set.
    /// </summary>
    private HashSet<string> Denials(BackupArtifact artifact)
    {
        foreach (var existing in _denials)
        {
            if (existing.Artifact.TweakId == artifact.TweakId && existing.Artifact.SchemaVersion == artifact.SchemaVersion &&
                existing.Artifact.CapturedAtUtc == artifact.CapturedAtUtc && existing.Artifact.PayloadJson == artifact.PayloadJson &&
                existing.Artifact.Metadata.Count == artifact.Metadata.Count &&
                existing.Artifact.Metadata.All(pair => artifact.Metadata.TryGetValue(pair.Key, out var value) && value == pair.Value))
            {
                return existing.Denied;
            }
        }
        // Stores a copy with a new dictionary so the retained entry does not share the caller's
        // metadata instance.
        var copy = artifact with { Metadata = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(artifact.Metadata, StringComparer.Ordinal)) };
        var denied = new HashSet<string>(StringComparer.Ordinal);
        _denials.Add((copy, denied));
        return denied;
    }

    /// <summary>
    /// False when no Apply has set _live, so non-live rollbacks leave the instance flags untouched.
    /// </summary>
    private bool IsLive(BoundOriginal bound) => _live?.Scope.OriginalBackup == bound.Scope.OriginalBackup;

    /// <summary>
    /// Single throws when a path or the value name is missing or duplicated; SupportedOriginal
    /// guarantees one match for every captured state.
    /// </summary>
    private static RegistryValueSnapshot Value(LocalMachineRegistryPreferenceState state, string id) =>
        state.Keys.Single(key => key.KeyPath.Equals(QosNetworkControlStoredMappingsSelection.Path(id), StringComparison.OrdinalIgnoreCase))
            .Values.Single(value => value.ValueName == "ServiceTypeNetworkControl").Snapshot;

    private static RegistryValueSnapshot Desired(QosNetworkControlStoredMappingsRequest request, string id) =>
        QosNetworkControlStoredMappingsSelection.Desired(request, id);

    private static bool IsDesired(Payload payload, LocalMachineRegistryPreferenceState state) => Names.All(id => Equal(Value(state, id), Desired(payload.Request, id)));

    /// <summary>
    /// Compares full JSON serializations, so existence, kind and data must all match; an absent
    /// value never equals a stored one.
    /// </summary>
    private static bool Equal(RegistryValueSnapshot left, RegistryValueSnapshot right) => JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);

    private static bool EqualState(LocalMachineRegistryPreferenceState left, LocalMachineRegistryPreferenceState right) =>
        JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);

    private static string Hash(string value) => BoundResourceMutationEvidence.Hash(value);

    private static string StateHash(RegistryValueSnapshot value) => Hash(JsonSerializer.Serialize(value));

    private static string ContextHash(BoundOriginal bound) => Hash(bound.Saved.Context.Serialize());

    /// <summary>
    /// Hashes the raw payload text, so any textual change to the saved request or original counts
    /// as a different selection.
    /// </summary>
    private static string Selection(BoundOriginal bound) => Hash(bound.Artifact.PayloadJson!);

    private static string Fingerprint(Payload payload, LocalMachineRegistryPreferenceContext context) =>
        Hash(JsonSerializer.Serialize(new { payload.Request, payload.Original, Context = context.Serialize() }));

    /// <summary>
    /// Identity depends on the contract, machine and context hashes, the view and the uppercased
    /// path and value name, never on stored values, so path casing does not change it.
    /// </summary>
    private static string ResourceHash(Saved saved, string id) =>
        Hash(JsonSerializer.Serialize(new
        {
            Contract,
            KernelNamespace = "HKLM",
            Context = saved.Context.MachineNameSha256,
            View = (int)saved.Context.View,
            Selection = saved.Context.SelectedKeysSha256,
            KeyPath = QosNetworkControlStoredMappingsSelection.Path(id).ToUpperInvariant(),
            ValueName = "ServiceTypeNetworkControl".ToUpperInvariant()
        }));

    /// <summary>
    /// Rejects non-numbers and numbers outside the uint range; for example -1, 1.5 and the string
    /// "7" all throw.
    /// </summary>
    private static uint ReadUInt(JsonElement element, string name)
    {
        if (element.GetProperty(name).ValueKind != JsonValueKind.Number || !element.GetProperty(name).TryGetUInt32(out var value))
        {
            throw new InvalidDataException("The saved QoS request must contain exact unsigned numeric values.");
        }

        return value;
    }

    /// <summary>
    /// Names must match exactly; any unknown, differently cased or repeated property throws, and
    /// the count check catches a missing one.
    /// </summary>
    private static void RequireFields(JsonElement item, params string[] names)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The QoS original object is incomplete.");
        }
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in item.EnumerateObject())
        {
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !found.Add(property.Name))
            {
                throw new InvalidDataException("The QoS original has unexpected or duplicate fields.");
            }
        }
        if (found.Count != names.Length)
        {
            throw new InvalidDataException("The QoS original has missing fields.");
        }
    }

    /// <summary>
    /// Serialized as the artifact payload; its property names Request and Original are the fields
    /// Parse requires.
    /// </summary>
    private sealed record Payload(QosNetworkControlStoredMappingsRequest Request, LocalMachineRegistryPreferenceState Original);
    private sealed record Saved(Guid Origin, LocalMachineRegistryPreferenceContext Context, Payload Payload);
    /// <summary>
    /// Carries everything Apply, Verify and Rollback need for one artifact; Evidence is null when
    /// Specs is empty.
    /// </summary>
    private sealed record BoundOriginal(
        IResourceMutationExecutionScope Scope,
        BackupArtifact Artifact,
        Saved Saved,
        LocalMachineRegistryPreferenceGroupStore Store,
        BoundResourceMutationEvidence Evidence,
        IReadOnlyDictionary<string, BoundResourceMutationSpec> Specs);
}
