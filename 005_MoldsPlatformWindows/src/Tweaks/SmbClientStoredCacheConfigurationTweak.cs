/*
 * Stores three chosen SMB client cache capacities as DWORD values under the LanmanWorkstation
 * Parameters key of the 64-bit local machine Registry. It restores the saved prior values and
 * tracks ownership of each value in an evidence history. DetectAsync fingerprints the request,
 * captured originals and Registry context. CaptureBackupAsync rechecks that fingerprint and keeps
 * the backup artifact in _prepared, and ApplyAsync consumes it once and writes each differing
 * value behind a recorded intent. VerifyAsync needs that completed Apply, while RollbackAsync
 * works from any saved artifact. Instance fields carry state between calls, so once Apply starts
 * writing, new backups are refused until the live artifact is rolled back.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Registry;
namespace Molds.Platform.Windows.Tweaks;
/// <summary>
/// Serves both as the participant exposing the explicit request and as one that records resource
/// mutation evidence; every evidence step below depends on context.ResourceMutations being present.
/// </summary>
internal sealed class SmbClientStoredCacheConfigurationTweak :
    ISmbClientStoredCacheConfigurationParticipant, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Id is the TweakId written into and checked on every backup artifact, and history records are
    /// filtered by it as the writer tweak id.
    /// </summary>
    public TweakMetadata Metadata { get; } = new()
    {
        Id = "network.smb-client-stored-cache-capacity", Name = "SMB client cache limits (stored configuration)",
        Description = "Configures three explicitly chosen SMB client cache capacities in the local Registry. This stores configuration only; active caches, retained handles and performance effects are not verified. No default preset, restart, connection reset or cache flush is applied.",
        Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive, Decision = ProductDecision.Advanced,
        Reversibility = Reversibility.ComplexRecovery, RequiresRestart = false,
        Evidence = new[] {
            "https://learn.microsoft.com/en-us/windows-server/administration/performance-tuning/role/file-server/",
            "Only FileInfoCacheEntriesMax, DirectoryCacheEntriesMax and FileNotFoundCacheEntriesMax REG_DWORD values are selected. DormantFileLimit, timeouts, security settings and provider defaults are separate.",
            "Requests are explicit and range checked. Originals preserve acquired DWORD bits or value absence in an existing Parameters key. Exact selected stored-state recovery does not reconstruct cache, file, session or handle contents.",
            "Activation and target-Windows Native mutation/recovery remain unqualified. Configuration hashes correlate acquired logical material; they do not attest physical machine or Registry key lifetime. No universal benefit or sufficient reboot procedure is claimed."
        }
    };
    /// <summary>
    /// A null request is accepted and validated only when present, so ForwardBlocker reports the
    /// missing choice instead of construction failing. The three delegates are required because
    /// every phase calls them: qualification and support return null when ready or a message
    /// otherwise. testOnly relaxes the Native transport check in RequireContext and is stored in
    /// and checked against artifact metadata, so test and real artifacts never match each other.
    /// </summary>
    internal SmbClientStoredCacheConfigurationTweak(SmbClientStoredCacheRequest request,
        Func<SmbClientStoredCacheRequest, LocalMachineRegistryPreferenceGroupStore> createStore,
        Func<string?> qualification, Func<string?> support, bool testOnly)
    {
        request?.Validate(); _request = request; _createStore = createStore ?? throw new ArgumentNullException(nameof(createStore));
        _qualification = qualification ?? throw new ArgumentNullException(nameof(qualification));
        _support = support ?? throw new ArgumentNullException(nameof(support)); _testOnly = testOnly;
    }
    public SmbClientStoredCacheRequest? Request => _request;
    /// <summary>
    /// Fixed to the 64-bit view; RequireContext rejects any captured context with another view.
    /// </summary>
    public LocalMachineRegistryView DeclaredView => LocalMachineRegistryView.Registry64;
    public bool SupportsResourceMutationEvidence => true;
    /// <summary>
    /// Lists all three values, including ones already at the requested number that Apply never
    /// writes.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        [.. Names.Select(name => MutationTarget.RegistryValue("HKLM",
            "SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters", name))];
    private readonly SmbClientStoredCacheRequest? _request;
    private readonly Func<SmbClientStoredCacheRequest, LocalMachineRegistryPreferenceGroupStore> _createStore;
    private readonly Func<string?> _qualification;
    private readonly Func<string?> _support;
    private readonly bool _testOnly;
    /// <summary>
    /// Artifact from the last successful CaptureBackupAsync; ApplyAsync takes and clears it, so
    /// each preparation serves at most one Apply.
    /// </summary>
    private BackupArtifact? _prepared;
    /// <summary>
    /// Binding of the Apply in progress or completed; VerifyAsync and IsLive compare against it,
    /// and a complete rollback of the same backup clears it.
    /// </summary>
    private BoundOriginal? _live;
    /// <summary>
    /// Set when Apply begins writing, or when it finishes with nothing to write; it stays set
    /// through failures and blocks another backup or Apply until a live rollback succeeds.
    /// </summary>
    private bool _attempted;
    /// <summary>
    /// True only after Apply's final verification; any close, retirement or restore of the live
    /// artifact clears it, which makes VerifyAsync block.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Names whose setter returned and whose read-back matched the request during this Apply;
    /// RollbackAsync may use one as restore authority when no completed owner exists.
    /// </summary>
    private readonly HashSet<string> _outputs = new(StringComparer.Ordinal);
    /// <summary>
    /// Retired names per artifact content, never removed during the instance's life; a retired name
    /// cannot be owned, fenced or restored from that artifact again.
    /// </summary>
    private readonly List<(BackupArtifact Artifact, HashSet<string> Denied)> _denials = [];
    /// <summary>
    /// Included in every resource hash and checked in artifact metadata, so records and artifacts
    /// under another contract never match.
    /// </summary>
    private const string Contract = "smb-stored-cache-capacity-v1";
    private const int Schema = 1;
    private static readonly string[] Names = [
        "FileInfoCacheEntriesMax", "DirectoryCacheEntriesMax", "FileNotFoundCacheEntriesMax"];
    /// <summary>
    /// Null means ready and a non-blank message passes through; blank text is replaced so it never
    /// reads as ready.
    /// </summary>
    private string? Qualification()
    {
        var message = _qualification();
        return message is null || !string.IsNullOrWhiteSpace(message) ? message : "SMB stored configuration qualification is incomplete.";
    }
    /// <summary>
    /// Checks run in a fixed order: qualification, then support, then whether a request exists.
    /// Example: qualification null and support returning an empty string yields the
    /// unknown-applicability message; both null with no request yields the preset message. Rollback
    /// uses only Qualification, so missing support or request never blocks recovery.
    /// </summary>
    private string? ForwardBlocker()
    {
        var qualification = Qualification();
        if (qualification is not null) return qualification;
        var support = _support();
        if (support is not null) return string.IsNullOrWhiteSpace(support) ? "SMB applicability or management is unknown." : support;
        return _request is null ? "Choose all three SMB cache capacities explicitly; no preset has been selected." : null;
    }
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var blocker = ForwardBlocker();
        // A blocker is reported as not applicable here, whereas backup throws and Apply returns
        // Blocked.
        if (blocker is not null) return ValueTask.FromResult(TweakDetection.NotApplicable(blocker));
        // The request is non-null because ForwardBlocker passed; Context throws unless the store
        // reports the 64-bit view and, outside test mode, the Native transport.
        var store = _createStore(_request!); var expected = Context(store);
        // SupportedOriginal throws unless the Parameters key exists and each of the three values
        // is a DWORD or absent, so other shapes fail detection instead of being reported.
        var original = SupportedOriginal(store.Capture(expected)); token.ThrowIfCancellationRequested();
        // The fingerprint covers request, originals and serialized context; backup, Apply and
        // Verify compare against it to catch any change since detection.
        var payload = new Payload(_request!, original); var fingerprint = Fingerprint(payload, expected);
        // Compliant only when all three values exist as DWORDs with exactly the requested numbers.
        return ValueTask.FromResult(IsDesired(payload, original)
            ? TweakDetection.AlreadyCompliant("The three requested SMB capacities are stored; active cache behavior is not verified.", fingerprint)
            : TweakDetection.Applicable("Stored SMB cache capacities differ from the explicit request; active behavior is not verified.", fingerprint));
    }
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Cleared before any check so a failed capture never leaves an older preparation for Apply
        // to consume.
        _prepared = null; token.ThrowIfCancellationRequested();
        var blocker = ForwardBlocker();
        if (blocker is not null) throw new InvalidOperationException(blocker);
        // Values written by an earlier Apply must be rolled back first; otherwise the new original
        // would capture this tweak's own writes.
        if (_attempted) throw new InvalidOperationException("Resolve the attempted SMB resources before preparing another original.");
        // Dropping completion here makes VerifyAsync block until a new Apply completes.
        _completed = false; _live = null; _outputs.Clear();
        if (context.TransactionId == Guid.Empty || detection.Applicability is not (Applicability.Applicable or Applicability.AlreadyCompliant))
            throw new InvalidDataException("A nonempty transaction and admissible SMB detection are required.");
        var store = _createStore(_request!); var expected = Context(store);
        var payload = new Payload(_request!, SupportedOriginal(store.Capture(expected)));
        // The recapture must give the detection's fingerprint; a Registry change, context change
        // or different request in between aborts the backup.
        if (Fingerprint(payload, expected) != detection.StateFingerprint)
            throw new InvalidDataException("The SMB original, request or context changed before backup.");
        // Parse requires CapturedAtUtc to be a UTC time after the Unix epoch and the payload text
        // to be nonempty and at most 131072 characters.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id, SchemaVersion = Schema, CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = JsonSerializer.Serialize(payload),
            Metadata = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = "SmbClientStoredCacheCapacity", ["registry-context"] = expected.Serialize(),
                ["resource-evidence-contract"] = Contract,
                ["resource-origin-transaction"] = context.TransactionId.ToString("D"),
                ["transportTestOnly"] = _testOnly ? "true" : "false"
            })
        };
        // Parsing the artifact just built ensures it is one that Apply and Rollback will accept
        // later.
        Parse(artifact);
        // The artifact is kept for Apply only after parsing succeeds and the context step returns.
        store.EnsureContext(expected); token.ThrowIfCancellationRequested();
        _prepared = artifact; return ValueTask.FromResult(artifact);
    }
    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Taken and cleared first, so a blocked or failed Apply cannot reuse this preparation; a
        // new backup is needed.
        var artifact = _prepared; _prepared = null; token.ThrowIfCancellationRequested();
        // Returned as Blocked because nothing has been written yet.
        var blocker = ForwardBlocker(); if (blocker is not null) return OperationResult.Blocked(blocker);
        if (_attempted || artifact is null || context.TransactionId == Guid.Empty)
            return OperationResult.Blocked("An unused explicit SMB preparation is required.");
        // Bind reparses the artifact and requires the scope's verified original to match it; it
        // throws instead of returning Blocked.
        var bound = Bind(context, artifact);
        // The artifact must come from this transaction and the detection must still describe the
        // same request, originals and context.
        if (bound.Saved.Origin != context.TransactionId || detection.StateFingerprint != Fingerprint(bound.Saved.Payload, bound.Saved.Context))
            return OperationResult.Blocked("The SMB detection or transaction differs from its prepared original.");
        // Current values must equal the saved originals exactly before any intent is recorded, so
        // values changed after backup are never overwritten.
        if (!EqualState(bound.Store.Capture(bound.Saved.Context), bound.Saved.Payload.Original))
            return OperationResult.Blocked("The selected SMB originals changed before the first intent.");
        // From here the Apply is live; pending holds names whose intent was recorded but whose
        // applied state was not yet observed, for the catch block to resolve.
        _live = bound; var pending = new HashSet<string>(StringComparer.Ordinal); string? id = null;
        try
        {
            // Only names whose original differs from the request are written, in Names order.
            // Example: originals absent, 512 and 1000 with a request of 1024, 512 and 2048 write
            // FileInfoCacheEntriesMax and FileNotFoundCacheEntriesMax and skip
            // DirectoryCacheEntriesMax.
            foreach (var item in Names.Where(bound.Specs.ContainsKey))
            {
                // Setting _attempted before the intent means even a failure inside BeginWriteAsync
                // blocks a new backup.
                id = item; token.ThrowIfCancellationRequested(); _attempted = true; pending.Add(id);
                // The intent is recorded before the Registry write so any partial write already
                // has an owner record for recovery.
                await bound.Evidence.BeginWriteAsync(id, token).ConfigureAwait(false);
                // The saved original and the requested value are given as the expected and target
                // states, together with a callback that confirms the evidence head.
                var write = await bound.Store.WriteSelectedSmbStoredCacheValueAsync(id,
                    Value(bound.Saved.Payload.Original, id), Desired(bound.Saved.Payload.Request, id),
                    bound.Saved.Context, () => bound.Evidence.ConfirmHeadAsync(), token).ConfigureAwait(false);
                // An observed value without dispatch means no setter ran; the name is retired so
                // no owner claims a value it did not write.
                if (write.ObservedWithoutDispatch is not null)
                {
                    await RetireAsync(bound, id).ConfigureAwait(false);
                    throw new InvalidDataException("A complete SMB pre-dispatch conflict was preserved; no setter entered.");
                }
                // After a returned setter the value is read back separately; a mismatch retires
                // the name, and a match keeps it in _outputs as rollback authority.
                if (write.SetterReturned)
                {
                    if (!Equal(bound.Store.CaptureSelectedValue(id, bound.Saved.Context), Desired(bound.Saved.Payload.Request, id)))
                    {
                        await RetireAsync(bound, id).ConfigureAwait(false);
                        throw new InvalidDataException("Complete SMB output contradicts the requested stored value.");
                    }
                    _outputs.Add(id);
                }
                // A failure reported by the write is still raised after a matching read-back, and
                // without a returned setter there is no applied state to record.
                write.ThrowIfFailed(); if (!write.SetterReturned) throw new InvalidDataException("No normally returned SMB setter output was acquired.");
                // Recording the applied state closes the intent, so the name leaves pending and is
                // no longer treated as uncertain on failure.
                await bound.Evidence.ObserveAppliedAsync(id, ContextHash(bound), Selection(bound), bound.Specs[id].AppliedSha256).ConfigureAwait(false);
                pending.Remove(id);
            }
            token.ThrowIfCancellationRequested();
            // Blockers are checked again because qualification or support may change while values
            // are written.
            blocker = ForwardBlocker(); if (blocker is not null) throw new InvalidOperationException(blocker);
            // One capture of the whole group; any written name not at its requested value is
            // retired before the overall check fails.
            var final = bound.Store.Capture(bound.Saved.Context);
            await RetireContradictionsAsync(bound, final, false).ConfigureAwait(false);
            // Covers all three names, so a skipped value changed meanwhile also fails Apply.
            if (!IsDesired(bound.Saved.Payload, final)) throw new InvalidDataException("The complete stored SMB request was not observed.");
            // Each written name must end with this Apply's verified write as the newest record for
            // its resource.
            foreach (var item in bound.Specs.Keys) if (!await HasCompletedOwnerAsync(bound, item).ConfigureAwait(false))
                throw new InvalidDataException("SMB ownership changed during final verification.");
            // Repeated here for the case where nothing needed writing and the loop never set
            // _attempted.
            token.ThrowIfCancellationRequested(); _attempted = true; _completed = true;
            return OperationResult.Ok("The three explicitly requested SMB DWORD capacities were stored and independently observed. Activation and cache effects are not verified.");
        }
        catch (Exception operation)
        {
            // Completion is withdrawn first so VerifyAsync cannot pass after a failure.
            _completed = false;
            // Each pending name that is neither retired nor owned by a completed write has its
            // latest own record marked uncertain, but only when no other writer holds a newer
            // record for that resource, so another owner's state is left alone. A failure during
            // this resolution is raised together with the original failure.
            try { foreach (var item in pending) { id = item; if (!Denials(bound.Artifact).Contains(id) && !await HasCompletedOwnerAsync(bound, id).ConfigureAwait(false)) { var known = await KnownAsync(bound, id).ConfigureAwait(false); var own = known.Records; if (own.Length != 0 && known.View.History.Records.Last(row => row.Binding.ResourceSha256 == own[^1].Binding.ResourceSha256).Binding == own[^1].Binding) await bound.Evidence.MarkUncertainAsync([id]).ConfigureAwait(false); } } }
            catch (Exception preserve) { throw new AggregateException("SMB operation and resource evidence resolution failed.", operation, preserve); }
            // When resolution succeeds, the original exception is rethrown unchanged.
            throw;
        }
    }
    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Verify needs the live, completed Apply of this transaction, a scope whose original
        // backup and verified parent match it, and an unchanged fingerprint; the schema argument 1
        // equals Schema.
        token.ThrowIfCancellationRequested(); var blocker = ForwardBlocker(); if (blocker is not null) return OperationResult.Blocked(blocker);
        if (!_completed || _live is not { } live || live.Saved.Origin != context.TransactionId ||
            context.ResourceMutations is not { } scope || scope.OriginalBackup != live.Scope.OriginalBackup ||
            !BoundResourceMutationEvidence.MatchesVerifiedOriginal(scope, live.Artifact, Metadata.Id, live.Saved.Origin, 1) ||
            detection.StateFingerprint != Fingerprint(live.Saved.Payload, live.Saved.Context))
            return OperationResult.Blocked("Verification requires the completed explicit SMB Apply and its full original parent.");
        // Rebinding reloads evidence through the current context rather than trusting the stored
        // binding.
        var bound = Bind(context, live.Artifact);
        // Ownership is checked before and after reading the values so an owner change during the
        // read is also caught.
        foreach (var id in bound.Specs.Keys) if (!await HasCompletedOwnerAsync(bound, id).ConfigureAwait(false))
            return OperationResult.Fail("An SMB resource no longer has its completed current owner.");
        // Values not at the request are retired before the failure is returned, leaving negative
        // evidence behind.
        var current = bound.Store.Capture(bound.Saved.Context); token.ThrowIfCancellationRequested(); await RetireContradictionsAsync(bound, current, false).ConfigureAwait(false);
        if (!IsDesired(bound.Saved.Payload, current)) return OperationResult.Fail("A complete conflicting SMB stored configuration was preserved.");
        foreach (var id in bound.Specs.Keys) if (!await HasCompletedOwnerAsync(bound, id).ConfigureAwait(false))
            return OperationResult.Fail("SMB resource ownership changed during verification.");
        token.ThrowIfCancellationRequested();
        return OperationResult.Ok("The explicit stored SMB request and completed resource owners were verified; active behavior is not assessed.");
    }
    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact artifact, CancellationToken token)
    {
        // Only qualification blocks rollback, so recovery stays possible without support or a
        // current request.
        var blocker = Qualification(); if (blocker is not null) return OperationResult.Blocked(blocker);
        // The given artifact is bound, not _prepared, and errors are gathered so one failing value
        // does not stop the others.
        var bound = Bind(context, artifact); var failures = new List<Exception>();
        var initial = bound.Store.Capture(bound.Saved.Context);
        // Values that are neither requested nor original belong to another writer and are retired
        // so no later step overwrites them.
        try { await RetireContradictionsAsync(bound, initial, true).ConfigureAwait(false); } catch (Exception error) { failures.Add(error); }
        // Written names already back at their original have their ownership closed first, in
        // reverse order, before any restore write.
        foreach (var id in Names.Where(bound.Specs.ContainsKey).Reverse()) try { if (Equal(Value(initial, id), Value(bound.Saved.Payload.Original, id))) await CloseOriginalAsync(bound, id).ConfigureAwait(false); } catch (Exception error) { failures.Add(error); }
        // All three names are visited in reverse write order. Continuing the Apply example,
        // FileNotFoundCacheEntriesMax is restored to 1000, DirectoryCacheEntriesMax is only
        // compared with 512, and FileInfoCacheEntriesMax is restored to absence.
        foreach (var id in Names.Reverse())
        {
            try
            {
                var original = Value(bound.Saved.Payload.Original, id); var observed = bound.Store.CaptureSelectedValue(id, bound.Saved.Context);
                // A value already at its original needs no write; ownership is closed only for a
                // written name.
                if (Equal(observed, original)) { if (bound.Specs.ContainsKey(id)) await CloseOriginalAsync(bound, id).ConfigureAwait(false); continue; }
                // A name never written, because its original equalled the request, or a retired
                // name gives no authority to change the value.
                if (!bound.Specs.ContainsKey(id) || Denials(artifact).Contains(id)) throw new InvalidDataException("The selected SMB original has no remaining restore authority.");
                // Only a value still at the requested number may be restored; anything else is
                // treated as external, retired and left in place.
                if (!Equal(observed, Desired(bound.Saved.Payload.Request, id))) { await RetireAsync(bound, id).ConfigureAwait(false); throw new InvalidDataException("A complete external SMB value was preserved."); }
                var known = await KnownAsync(bound, id).ConfigureAwait(false);
                // Own history must exist, and this original's latest record must also be the
                // newest for the resource.
                if (known.Records.Length == 0 || known.View.History.Records.Last(row => row.Binding.ResourceSha256 == known.Records[^1].Binding.ResourceSha256) != known.Records[^1]) throw new InvalidDataException("No current SMB resource attempt belongs to this original.");
                // A restore intent left by an earlier attempt is reused; otherwise one is begun
                // when evidence allows it, or a retained output of the live Apply is acknowledged
                // as authority.
                if (known.Records[^1].State != ResourceMutationState.RestoreIntent)
                {
                    if (await bound.Evidence.CanRestoreAsync(id, ContextHash(bound), Selection(bound), StateHash(observed)).ConfigureAwait(false))
                        await bound.Evidence.BeginRestoreAsync(id, ContextHash(bound), Selection(bound), StateHash(observed)).ConfigureAwait(false);
                    else if (!(IsLive(bound) && _outputs.Contains(id) &&
                        await _live!.Evidence.AcknowledgeLiveRestoreAsync(id, ContextHash(bound), Selection(bound), StateHash(observed)).ConfigureAwait(false)))
                        throw new InvalidDataException("No completed owner or retained normally returned SMB output permits this recovery.");
                    // Reloaded so binding and head include the restore intent just recorded.
                    known = await KnownAsync(bound, id).ConfigureAwait(false);
                }
                // Binding and head are pinned for the fence; live completion is withdrawn because
                // the value is about to change.
                var binding = known.Records[^1].Binding; var head = known.View.Checkpoint.Head; if (IsLive(bound)) _completed = false;
                // Roles are reversed from Apply: the observed requested value is expected and the
                // original is the target; CancellationToken.None keeps cancellation from
                // interrupting a started restore.
                var dispatch = await bound.Store.WriteSelectedSmbStoredCacheValueAsync(id, observed, original,
                    bound.Saved.Context, () => FenceAsync(bound, id, binding, head), CancellationToken.None).ConfigureAwait(false);
                // Without a setter, a value already at the original only needs closing; any other
                // value is retired and left.
                if (dispatch.ObservedWithoutDispatch is { } acquired) { if (!Equal(acquired, original)) { await RetireAsync(bound, id).ConfigureAwait(false); throw new InvalidDataException("An external SMB recovery comparison was preserved without a setter."); } await CloseOriginalAsync(bound, id).ConfigureAwait(false); continue; }
                RegistryValueSnapshot? acquiredOutput = null;
                // The result is read back separately instead of trusting the setter.
                if (dispatch.SetterReturned) acquiredOutput = bound.Store.CaptureSelectedValue(id, bound.Saved.Context);
                // A read-back matching neither original nor request indicates another writer, so
                // the name is retired before the failure below.
                if (acquiredOutput is not null && !Equal(acquiredOutput, original) &&
                    !Equal(acquiredOutput, Desired(bound.Saved.Payload.Request, id)))
                    await RetireAsync(bound, id).ConfigureAwait(false);
                dispatch.ThrowIfFailed();
                // Success needs the exact original observed, including absence for a value that
                // did not exist.
                if (acquiredOutput is null || !Equal(acquiredOutput, original))
                    throw new InvalidDataException("The exact stored SMB original was not independently observed.");
                // Before completion is recorded the binding must be unchanged and fenced against
                // the refreshed head, so a concurrent owner change is not covered by the
                // completion record.
                var refreshed = await KnownAsync(bound, id).ConfigureAwait(false); if (refreshed.Records.Length == 0 || refreshed.Records[^1].Binding != binding) throw new InvalidDataException("SMB recovery binding changed before original completion.");
                await FenceAsync(bound, id, binding, refreshed.View.Checkpoint.Head).ConfigureAwait(false);
                await bound.Scope.RecordObservedOriginalAsync(binding, ContextHash(bound), Selection(bound), StateHash(acquiredOutput), bound.Scope.UtcNow, CancellationToken.None).ConfigureAwait(false);
                // A restored name no longer gives live restore authority.
                if (IsLive(bound)) _outputs.Remove(id); acquiredOutput = null;
            }
            catch (Exception error) { failures.Add(error); }
        }
        // Without a final capture there is no proof of restoration, so rollback fails at once.
        LocalMachineRegistryPreferenceState final; try { final = bound.Store.Capture(bound.Saved.Context); } catch (Exception) { return OperationResult.Fail("The final stored SMB original could not be acquired; restoration remains unverified."); }
        try { await RetireContradictionsAsync(bound, final, true).ConfigureAwait(false); } catch (Exception error) { failures.Add(error); }
        // Any collected error or any difference from the saved originals fails rollback; values
        // already restored are not undone.
        if (failures.Count != 0 || !EqualState(final, bound.Saved.Payload.Original)) return OperationResult.Fail("Stored SMB restoration remains incomplete; other independently recoverable resources were attempted. External or unproven values were preserved.");
        // Only a complete rollback of the live artifact clears instance state and allows a new
        // backup.
        if (IsLive(bound)) { _attempted = false; _completed = false; _live = null; _prepared = null; _outputs.Clear(); }
        return OperationResult.Ok("The exact saved SMB value states were observed. The existing key was retained; no key metadata, active cache, session or handle recovery is claimed.");
    }
    /// <summary>
    /// Serialized as the artifact payload; that JSON text is also hashed as the selection value in
    /// evidence.
    /// </summary>
    private sealed record Payload(SmbClientStoredCacheRequest Request, LocalMachineRegistryPreferenceState Original);
    /// <summary>
    /// Parsed artifact: origin transaction, canonical context and payload.
    /// </summary>
    private sealed record Saved(Guid Origin, LocalMachineRegistryPreferenceContext Context, Payload Payload);
    /// <summary>
    /// Evidence is built only when at least one value differs from the request, and every use of it
    /// goes through a name in Specs.
    /// </summary>
    private sealed record BoundOriginal(IResourceMutationExecutionScope Scope, BackupArtifact Artifact, Saved Saved,
        LocalMachineRegistryPreferenceGroupStore Store, BoundResourceMutationEvidence Evidence, IReadOnlyDictionary<string, BoundResourceMutationSpec> Specs);
    private BoundOriginal Bind(TweakExecutionContext context, BackupArtifact artifact)
    {
        var saved = Parse(artifact); var scope = context.ResourceMutations ?? throw new InvalidDataException("A verified SMB original execution scope is required.");
        // The scope must have verified this exact artifact as the original for this tweak, origin
        // and schema.
        if (!BoundResourceMutationEvidence.MatchesVerifiedOriginal(scope, artifact, Metadata.Id, saved.Origin, Schema)) throw new InvalidDataException("The full saved SMB original differs from its actual verified parent.");
        var store = _createStore(saved.Payload.Request);
        // A spec is made for each name whose original differs from the request, holding resource,
        // original-state and applied-state hashes that every record accepted by KnownAsync must
        // match.
        var specs = Names.Where(id => !Equal(Value(saved.Payload.Original, id), Desired(saved.Payload.Request, id)))
            .Select(id => new BoundResourceMutationSpec(id, ResourceHash(saved, id), StateHash(Value(saved.Payload.Original, id)), StateHash(Desired(saved.Payload.Request, id)))).ToDictionary(spec => spec.Id, StringComparer.Ordinal);
        return new BoundOriginal(scope, artifact, saved, store, specs.Count == 0 ? null! : BoundResourceMutationEvidence.ForVerifiedOriginal(scope, artifact, Metadata.Id, saved.Origin, Schema, Hash(saved.Context.Serialize()), [.. specs.Values]), specs);
    }
    private Saved Parse(BackupArtifact artifact)
    {
        // Metadata must hold exactly these keys, matched ordinally.
        string[] fields = ["scope", "registry-context", "resource-evidence-contract", "resource-origin-transaction", "transportTestOnly"];
        if (artifact.TweakId != Metadata.Id || artifact.SchemaVersion != Schema || artifact.PayloadJson is not { Length: > 0 and <= 131072 } ||
            artifact.CapturedAtUtc <= DateTimeOffset.UnixEpoch || artifact.CapturedAtUtc.Offset != TimeSpan.Zero) throw new InvalidDataException("The SMB original identity, schema or strict evidence metadata is invalid.");
        // Keys must also be distinct ignoring case, and the origin must be a nonempty GUID in D
        // format that prints back identically, so uppercase or braced text is rejected.
        var meta = artifact.Metadata; if (meta is null || meta.Count != 5 || meta.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 5 || meta.Keys.Any(key => !fields.Contains(key, StringComparer.Ordinal)) ||
            meta["scope"] != "SmbClientStoredCacheCapacity" || meta["resource-evidence-contract"] != Contract ||
            meta["transportTestOnly"] != (_testOnly ? "true" : "false") || !Guid.TryParseExact(meta["resource-origin-transaction"], "D", out var origin) || origin == Guid.Empty || origin.ToString("D") != meta["resource-origin-transaction"]) throw new InvalidDataException("The SMB original identity, schema or strict evidence metadata is invalid.");
        var context = LocalMachineRegistryPreferenceContext.Parse(meta["registry-context"]); RequireContext(context);
        // Requiring the context to reserialize to the same text rejects equivalent but
        // noncanonical forms, which would hash differently.
        if (context.Serialize() != meta["registry-context"]) throw new InvalidDataException("The SMB saved context is not canonical.");
        // The payload root must have exactly Request and Original.
        using var document = JsonDocument.Parse(artifact.PayloadJson!); RequireFields(document.RootElement, "Request", "Original");
        // The request object must have exactly the three capacity names.
        var rootElement = document.RootElement.GetProperty("Request"); RequireFields(rootElement, "FileInfoCacheEntriesMax", "DirectoryCacheEntriesMax", "FileNotFoundCacheEntriesMax");
        var request = new SmbClientStoredCacheRequest(ReadUInt(rootElement, "FileInfoCacheEntriesMax"),
            ReadUInt(rootElement, "DirectoryCacheEntriesMax"), ReadUInt(rootElement, "FileNotFoundCacheEntriesMax"));
        // Saved numbers pass the same validation as a new request.
        request.Validate();
        // The original is parsed by a store for the saved request and must keep the supported
        // shape it had when captured.
        var original = SupportedOriginal(_createStore(request).Parse(document.RootElement.GetProperty("Original").GetRawText()));
        return new Saved(origin, context, new Payload(request, original));
    }
    /// <summary>
    /// Selects the latest evidence records of this backup and tweak for one resource; any record
    /// with different hashes, an acquired object kind, or a second mutation id throws instead of
    /// being used.
    /// </summary>
    private async ValueTask<(ResourceMutationEvidenceView View, ResourceMutationRecord[] Records)> KnownAsync(BoundOriginal bound, string id)
    {
        var view = await bound.Scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false); var spec = bound.Specs[id];
        var records = view.History.Records.Where(row => row.Binding.OriginalBackup == bound.Scope.OriginalBackup && row.Binding.WriterTweakId == Metadata.Id && row.Binding.ResourceSha256 == spec.ResourceSha256).ToArray();
        if (records.Any(row => row.Binding.ContextSha256 != ContextHash(bound) || row.Binding.SelectionSha256 != Selection(bound) ||
            row.Binding.OriginalStateSha256 != spec.OriginalSha256 || row.Binding.AppliedStateSha256 != spec.AppliedSha256 || row.Binding.AcquiredObjectKind is not null) ||
            records.Select(row => row.Binding.MutationId).Distinct().Count() > 1) throw new InvalidDataException("The SMB history differs from its immutable saved request and resource descriptor.");
        return (view, records);
    }
    /// <summary>
    /// A completed owner means not retired, latest own record WriteVerified and newest for the
    /// resource, assessed as verified write evidence, and still last on a second load, which
    /// catches a record added during the assessment.
    /// </summary>
    private async ValueTask<bool> HasCompletedOwnerAsync(BoundOriginal bound, string id)
    {
        if (Denials(bound.Artifact).Contains(id)) return false;
        var known = await KnownAsync(bound, id).ConfigureAwait(false);
        if (known.Records.Length == 0 || known.Records[^1].State != ResourceMutationState.WriteVerified ||
            known.View.History.Records.Last(row => row.Binding.ResourceSha256 == bound.Specs[id].ResourceSha256) != known.Records[^1]) return false;
        var receipt = known.Records[^1];
        if ((await bound.Scope.AssessRestoreAsync(ResourceMutationEvidencePolicy.Reference(receipt), receipt.Binding, ContextHash(bound), Selection(bound), bound.Specs[id].AppliedSha256, CancellationToken.None).ConfigureAwait(false)).Kind != ResourceRestoreEvidenceKind.VerifiedWriteEvidence) return false;
        var again = await KnownAsync(bound, id).ConfigureAwait(false); return again.Records.LastOrDefault() == receipt && again.View.History.Records.Last(row => row.Binding.ResourceSha256 == receipt.Binding.ResourceSha256) == receipt;
    }
    /// <summary>
    /// Used as the store's dispatch and completion check; it throws when the name was retired, the
    /// binding changed, the head moved, or another writer's record is newer.
    /// </summary>
    private async ValueTask FenceAsync(BoundOriginal bound, string id, ResourceMutationBinding binding, ResourceMutationReference head)
    {
        if (Denials(bound.Artifact).Contains(id)) throw new InvalidDataException("The acquired SMB owner was retired.");
        var known = await KnownAsync(bound, id).ConfigureAwait(false);
        if (known.Records.Length == 0 || known.Records[^1].Binding != binding || known.View.Checkpoint.Head != head || known.View.History.Records.Last(row => row.Binding.ResourceSha256 == binding.ResourceSha256) != known.Records[^1]) throw new InvalidDataException("The current SMB resource owner or acknowledged head changed before dispatch/completion.");
    }
    /// <summary>
    /// With no own history nothing is recorded, and an already verified restore or original is left
    /// as is.
    /// </summary>
    private async ValueTask CloseOriginalAsync(BoundOriginal bound, string id)
    {
        var known = await KnownAsync(bound, id).ConfigureAwait(false); if (known.Records.Length == 0) return;
        // A newer owner's record makes closing fail instead of overriding that owner.
        if (known.View.History.Records.Last(row => row.Binding.ResourceSha256 == bound.Specs[id].ResourceSha256).Binding != known.Records[^1].Binding)
            throw new InvalidDataException("An older SMB original cannot close a newer resource owner.");
        if (known.Records[^1].State is ResourceMutationState.RestoreVerified or ResourceMutationState.OriginalVerified) return;
        await bound.Evidence.ObserveCurrentOriginalAsync(id, ContextHash(bound), Selection(bound), bound.Specs[id].OriginalSha256, true).ConfigureAwait(false);
        if (IsLive(bound)) { _completed = false; _outputs.Remove(id); }
    }
    /// <summary>
    /// Local denial comes first so the name stays blocked even if publishing fails; evidence is
    /// invalidated only while this original's owner is still newest for the resource.
    /// </summary>
    private async ValueTask RetireAsync(BoundOriginal bound, string id)
    {
        Denials(bound.Artifact).Add(id); if (IsLive(bound)) { _completed = false; _outputs.Remove(id); }
        var known = await KnownAsync(bound, id).ConfigureAwait(false); if (known.Records.Length == 0 || known.View.History.Records.Last(row => row.Binding.ResourceSha256 == bound.Specs[id].ResourceSha256).Binding != known.Records[^1].Binding) return;
        await bound.Evidence.InvalidateLatestKnownOwnerAsync(id).ConfigureAwait(false);
    }
    /// <summary>
    /// Retires each written name whose value is not the request, or, with allowOriginal, neither
    /// request nor original; every name is tried before collected errors are thrown.
    /// </summary>
    private async ValueTask RetireContradictionsAsync(BoundOriginal bound, LocalMachineRegistryPreferenceState state, bool allowOriginal)
    {
        var errors = new List<Exception>();
        foreach (var id in bound.Specs.Keys) if (!Equal(Value(state, id), Desired(bound.Saved.Payload.Request, id)) && (!allowOriginal || !Equal(Value(state, id), Value(bound.Saved.Payload.Original, id)))) try { await RetireAsync(bound, id).ConfigureAwait(false); } catch (Exception error) { errors.Add(error); }
        if (errors.Count != 0) throw new AggregateException("SMB acquired negative evidence could not be fully published.", errors);
    }
    /// <summary>
    /// A missing context is an error, not an empty result.
    /// </summary>
    private LocalMachineRegistryPreferenceContext Context(LocalMachineRegistryPreferenceGroupStore store)
    {
        var context = store.ReadContext() ?? throw new InvalidDataException("The SMB selected context was not acquired."); RequireContext(context); return context;
    }
    /// <summary>
    /// Test mode accepts any transport but still requires the 64-bit view.
    /// </summary>
    private void RequireContext(LocalMachineRegistryPreferenceContext context)
    {
        context.Validate(); if (context.View != LocalMachineRegistryView.Registry64 || (!_testOnly && context.Transport != "Native")) throw new InvalidDataException("The SMB context differs from its explicit Registry64 composition.");
    }
    /// <summary>
    /// Single throws unless exactly one key was captured.
    /// </summary>
    private static LocalMachineRegistryPreferenceState SupportedOriginal(LocalMachineRegistryPreferenceState state)
    {
        var key = state.Keys.Single();
        if (!key.KeyExisted || !key.KeyPath.Equals("SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters", StringComparison.OrdinalIgnoreCase) ||
            key.Values.Count != 3 || key.Values.Any(value => !Names.Contains(value.ValueName, StringComparer.Ordinal) ||
            value.Snapshot.Existed && value.Snapshot.Kind != RegistryValueKind.DWord)) throw new InvalidDataException("SMB originals require the existing Parameters key and only exact DWORD bits or acquired value absence.");
        return state;
    }
    /// <summary>
    /// Finds the denial set by artifact content rather than reference, so a reparsed artifact
    /// shares its retirements; a first lookup stores a copy with its own metadata dictionary.
    /// </summary>
    private HashSet<string> Denials(BackupArtifact artifact)
    {
        foreach (var item in _denials) if (item.Artifact.TweakId == artifact.TweakId && item.Artifact.SchemaVersion == artifact.SchemaVersion && item.Artifact.CapturedAtUtc == artifact.CapturedAtUtc &&
            item.Artifact.PayloadJson == artifact.PayloadJson && item.Artifact.Metadata.Count == artifact.Metadata.Count &&
            item.Artifact.Metadata.All(pair => artifact.Metadata.TryGetValue(pair.Key, out var value) && value == pair.Value)) return item.Denied;
        var copied = artifact with { Metadata = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(artifact.Metadata, StringComparer.Ordinal)) };
        var denied = new HashSet<string>(StringComparer.Ordinal); _denials.Add((copied, denied)); return denied;
    }
    /// <summary>
    /// True when the bound artifact has the live Apply's original backup; only then are instance
    /// fields changed.
    /// </summary>
    private bool IsLive(BoundOriginal bound) => _live?.Scope.OriginalBackup == bound.Scope.OriginalBackup;
    /// <summary>
    /// Single throws if a name is missing or repeated in the captured key.
    /// </summary>
    private static RegistryValueSnapshot Value(LocalMachineRegistryPreferenceState state, string id) => state.Keys.Single().Values.Single(value => value.ValueName == id).Snapshot;
    /// <summary>
    /// The checked cast throws OverflowException for capacities above 2147483647, and an unknown
    /// name throws.
    /// </summary>
    private static RegistryValueSnapshot Desired(SmbClientStoredCacheRequest request, string id) => new(true, RegistryValueKind.DWord, new RegistryCapturedValue(null, checked((int)(id switch { "FileInfoCacheEntriesMax" => request.FileInfoCacheEntriesMax, "DirectoryCacheEntriesMax" => request.DirectoryCacheEntriesMax, "FileNotFoundCacheEntriesMax" => request.FileNotFoundCacheEntriesMax, _ => throw new InvalidDataException("Unselected SMB value.") })), null, null, null));
    private static bool IsDesired(Payload payload, LocalMachineRegistryPreferenceState state) => Names.All(id => Equal(Value(state, id), Desired(payload.Request, id)));
    /// <summary>
    /// Snapshots compare by full JSON form, so existence, kind and data must all match.
    /// </summary>
    private static bool Equal(RegistryValueSnapshot left, RegistryValueSnapshot right) => JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);
    private static bool EqualState(LocalMachineRegistryPreferenceState left, LocalMachineRegistryPreferenceState right) => JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);
    private static string Hash(string value) => BoundResourceMutationEvidence.Hash(value);
    private static string StateHash(RegistryValueSnapshot value) => Hash(JsonSerializer.Serialize(value));
    private static string ContextHash(BoundOriginal bound) => Hash(bound.Saved.Context.Serialize());
    /// <summary>
    /// Hashes the exact payload text, so any change to request or originals gives different
    /// records.
    /// </summary>
    private static string Selection(BoundOriginal bound) => Hash(bound.Artifact.PayloadJson!);
    private static string Fingerprint(Payload payload, LocalMachineRegistryPreferenceContext context) => Hash(JsonSerializer.Serialize(new { payload.Request, payload.Original, Context = context.Serialize() }));
    /// <summary>
    /// Path and name are upper-cased so case variants of one Registry value map to one resource;
    /// machine, view, selected keys and contract separate targets.
    /// </summary>
    private static string ResourceHash(Saved saved, string id) => Hash(JsonSerializer.Serialize(new { Contract, Hive = "HKLM", saved.Context.MachineNameSha256, View = (int)saved.Context.View, saved.Context.SelectedKeysSha256, Path = "SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters".ToUpperInvariant(), ValueName = id.ToUpperInvariant() }));
    /// <summary>
    /// Rejects strings, negatives, fractions and numbers beyond the unsigned 32-bit range.
    /// </summary>
    private static uint ReadUInt(JsonElement element, string name) { if (element.GetProperty(name).ValueKind != JsonValueKind.Number || !element.GetProperty(name).TryGetUInt32(out var value)) throw new InvalidDataException("The saved SMB request must contain exact unsigned numeric values."); return value; }
    /// <summary>
    /// Requires an object with exactly the given names, compared ordinally; unknown or repeated
    /// names throw, and the count check catches missing ones.
    /// </summary>
    private static void RequireFields(JsonElement item, params string[] names)
    {
        if (item.ValueKind != JsonValueKind.Object) throw new InvalidDataException("The SMB original object is incomplete."); var actual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in item.EnumerateObject()) if (!names.Contains(property.Name, StringComparer.Ordinal) || !actual.Add(property.Name)) throw new InvalidDataException("The SMB original has unexpected or duplicate fields.");
        if (actual.Count != names.Length) throw new InvalidDataException("The SMB original has missing fields.");
    }
}
