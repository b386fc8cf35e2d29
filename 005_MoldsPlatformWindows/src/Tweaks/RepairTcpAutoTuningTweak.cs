/*
 * Repairs TCP receive-window auto-tuning settings whose effective source is Local and whose local
 * level is Disabled, HighlyRestricted or Restricted by setting their local level to Normal,
 * leaving every other setting as found. DetectAsync classifies a snapshot. CaptureBackupAsync
 * binds the full snapshot and its target names to the transaction, build and architecture.
 * ApplyAsync writes each target against that snapshot, VerifyAsync compares a fresh read with the
 * expected result, and RollbackAsync writes originals back. State kept on the instance links these
 * calls, so backup must come before apply and apply must complete before verify. When the context
 * supplies a resource-mutation scope, each write is also recorded as resource evidence and checked
 * by rereading.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Startup;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Tweaks;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class RepairTcpAutoTuningTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Every read in this class goes through this delegate, so the internal constructor can
    /// substitute it.
    /// </summary>
    private readonly Func<CancellationToken, ValueTask<TcpAutoTuningSnapshot>> _capture;
    /// <summary>
    /// Called with the setting expected to be live first and the setting to write second; Apply
    /// passes (original, desired), Rollback passes (actual, original).
    /// </summary>
    private readonly Func<TcpAutoTuningSetting, TcpAutoTuningSetting, CancellationToken, ValueTask> _compareAndSet;
    /// <summary>
    /// When present, Apply uses this instead of _compareAndSet, and only then can a not-entered
    /// write be told apart from a failed one; Rollback never uses it.
    /// </summary>
    private readonly Func<TcpAutoTuningSetting, TcpAutoTuningSetting, NetworkCompareWriteAttempt, CancellationToken, ValueTask>? _compareAndSetWithAttempt;
    /// <summary>
    /// Assigned only at the very end of CaptureBackupAsync and cleared at its start, so a failed
    /// capture leaves no usable backup.
    /// </summary>
    private PreparedBackup? _prepared;
    /// <summary>
    /// Frozen copy of the returned artifact; Apply builds evidence from it and Verify checks it
    /// against the verification scope.
    /// </summary>
    private BackupArtifact? _preparedArtifact;
    /// <summary>
    /// Non-null only after Apply built evidence from a scope; cleared again once a restore of the
    /// same backup succeeds.
    /// </summary>
    private NetworkSnapshotResourceEvidence? _resourceEvidence;
    /// <summary>
    /// False makes CreateEvidence throw, which Apply and Rollback turn into a Blocked result before
    /// any write.
    /// </summary>
    private readonly bool _resourceEvidenceQualified;
    private readonly List<(BackupArtifact Saved, HashSet<string> Ids)> _acquiredConflictRetirements = [];
    /// <summary>
    /// Names of targets whose write may have happened; a name is removed only when the write is
    /// reported as never entered. Rollback without evidence writes only names listed here.
    /// </summary>
    private readonly HashSet<string> _attempted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set just before the first write, so a failure partway still counts as started; this makes
    /// the backup single-use and enables Rollback's live receipt.
    /// </summary>
    private bool _applyStarted;
    /// <summary>
    /// Set only after every target was written; Rollback of the same backup and a failed evidence
    /// check clear it, which makes Verify fail.
    /// </summary>
    private bool _applyCompleted;

    /// <summary>
    /// Id is stored in the backup as TweakId, checked by Rollback and passed to the resource
    /// evidence.
    /// </summary>
    public TweakMetadata Metadata { get; } = new()
    {
        Id = "network.tcp-autotuning-normal",
        Name = "Restore TCP Receive Window Auto-Tuning",
        Description = "Repairs disabled or restricted local TCP receive-window levels to Normal while preserving Experimental settings.",
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.ComplexRecovery,
        RequiresRestart = false,
        Evidence =
        [
            "https://learn.microsoft.com/troubleshoot/windows-server/networking/tcpip-performance-known-issues",
            "https://learn.microsoft.com/powershell/module/nettcpip/get-nettcpsetting",
            "https://learn.microsoft.com/powershell/module/nettcpip/set-nettcpsetting"
        ]
    };

    /// <summary>
    /// Binds all three delegates to the methods of one store instance.
    /// </summary>
    public RepairTcpAutoTuningTweak()
    {
        // Evidence counts as qualified only when no qualification entry is reported for TCP
        // auto-tuning.
        _resourceEvidenceQualified = NativeFamilyQualifications.TcpAutoTuning is null;
        var store = new TcpAutoTuningStore();
        _capture = store.CaptureAsync;
        _compareAndSet = store.CompareAndSetAsync;
        _compareAndSetWithAttempt = store.CompareAndSetWithAttemptAsync;
    }

    /// <summary>
    /// Always treats evidence as qualified; without the attempt-aware writer, a write that was not
    /// entered is still handled as a failed write.
    /// </summary>
    internal RepairTcpAutoTuningTweak(Func<CancellationToken, ValueTask<TcpAutoTuningSnapshot>> capture,
        Func<TcpAutoTuningSetting, TcpAutoTuningSetting, CancellationToken, ValueTask> compareAndSet, Func<TcpAutoTuningSetting, TcpAutoTuningSetting, NetworkCompareWriteAttempt, CancellationToken, ValueTask>? compareAndSetWithAttempt = null)
    {
        _resourceEvidenceQualified = true;
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _compareAndSet = compareAndSet ?? throw new ArgumentNullException(nameof(compareAndSet));
        _compareAndSetWithAttempt = compareAndSetWithAttempt;
    }

    public bool SupportsResourceMutationEvidence => _resourceEvidenceQualified;

    /// <summary>
    /// Checks run in a fixed order: elevation, snapshot validity, empty scope, blocking Group
    /// Policy, compliance, then repairability.
    /// </summary>
    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        if (!context.System.IsElevated)
        {
            return TweakDetection.Blocked("Administrator privileges are required to manage TCP Auto-Tuning.");
        }
        // A snapshot from the startup coordinator is used when it returns one; a null result falls
        // back to a fresh capture.
        var snapshot = await WindowsStartupDetectionSnapshotCoordinator.TryGetTcpAutoTuningAsync(context, cancellationToken).ConfigureAwait(false) ?? await _capture(cancellationToken).ConfigureAwait(false);
        // Detection demands a complete normalized scope, while every later read validates with
        // that requirement off.
        TcpAutoTuningStore.ValidateSnapshot(snapshot, requireCompleteNormalizedScope: true);
        if (snapshot.Settings.Count == 0)
        {
            return TweakDetection.NotApplicable("No configurable TCP profiles were exposed.");
        }
        // One non-Normal Group Policy setting blocks the whole repair, even when other settings
        // could be fixed locally.
        if (snapshot.Settings.Any(value => IsGroupPolicy(value) && !IsNormal(value.EffectiveLevel)))
        {
            return TweakDetection.Blocked("Group Policy controls a non-Normal TCP level; local policy cannot override it.");
        }
        // Compliance uses EffectiveLevel, but repair uses source and LocalLevel. Example: source
        // Local, LocalLevel and EffectiveLevel both Experimental is not Normal, yet NeedsRepair is
        // false, so the result is NotApplicable.
        if (snapshot.Settings.All(value => IsNormal(value.EffectiveLevel)))
        {
            return TweakDetection.AlreadyCompliant("The exposed effective TCP levels are Normal.", Format(snapshot.Settings));
        }
        return snapshot.Settings.Any(NeedsRepair)
            ? TweakDetection.Applicable("Disabled or restricted local TCP levels can be repaired to Normal; Experimental settings are preserved.", Format(snapshot.Settings))
            : TweakDetection.NotApplicable("No disabled or restricted local TCP level requires this repair; Experimental settings are preserved.");
    }

    /// <summary>
    /// Refuses when a started apply left attempted writes or dispatched intent; otherwise it
    /// discards all earlier prepared state.
    /// </summary>
    public async ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        if (_applyStarted && (_attempted.Count > 0 || _resourceEvidence?.HasDispatchedIntent == true))
        {
            throw new InvalidOperationException("Prior attempts must be resolved before a new backup.");
        }
        // Reset happens before the elevation check so that a rejected capture cannot leave an
        // older backup usable.
        _prepared = null; _preparedArtifact = null; _resourceEvidence = null; _applyStarted = false; _applyCompleted = false; _attempted.Clear();
        cancellationToken.ThrowIfCancellationRequested();
        if (!context.System.IsElevated || context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException("A valid elevated transaction is required for backup.");
        }
        // ReadScopeAsync throws on a non-Normal Group Policy setting, so a capture in that state
        // fails instead of returning an artifact.
        var snapshot = await ReadScopeAsync(context, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Targets come from this fresh read, not from the detection passed in, so a setting
        // repaired meanwhile is not included.
        var targets = snapshot.Settings.Where(NeedsRepair).Select(value => value.SettingName).ToArray();
        // An empty target list would fail ValidateBackup anyway; throwing here gives the clearer
        // message.
        if (targets.Length == 0)
        {
            throw new InvalidDataException("No noncompliant TCP Auto-Tuning target remains for this transaction.");
        }
        // ToArray gives the backup its own list, so later changes to the captured snapshot's list
        // cannot alter it.
        var prepared = new PreparedBackup(
            context.TransactionId,
            context.System.OperatingSystemVersion.ToString(),
            context.System.Architecture,
            new TcpAutoTuningSnapshot(snapshot.Settings.ToArray()),
            targets);
        ValidateBackup(prepared);
        // Schema 2 carries the transaction, build, architecture and targets; Rollback also accepts
        // schema 1, which holds only a snapshot.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 2,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(prepared)
        };
        cancellationToken.ThrowIfCancellationRequested();
        // Fields are assigned only after the last cancellation check, so a cancelled capture
        // leaves no prepared backup behind.
        _prepared = prepared;
        _preparedArtifact = NetworkSnapshotResourceEvidence.Freeze(artifact);
        return artifact;
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any mismatch or an already started apply returns Blocked without writing.
        if (_prepared is null || _prepared.TransactionId != context.TransactionId || !ContextMatches(context, _prepared) || _applyStarted)
        {
            return OperationResult.Blocked("Apply requires an unused backup bound to this transaction and context.");
        }
        // The whole snapshot must match, so a change to any setting, even one that is not a
        // target, stops the apply.
        if (!SameSnapshot(await ReadScopeAsync(context, cancellationToken), _prepared.Original))
        {
            return OperationResult.Blocked("The selected Network scope changed after backup; no target was written.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        var scope = context.ResourceMutations;
        if (scope is not null)
        {
            // Evidence is built before _applyStarted is set, so a Blocked result here leaves the
            // backup usable for another apply.
            try { _resourceEvidence = CreateEvidence(scope, _preparedArtifact ?? throw new InvalidDataException("Captured Network artifact is missing."), _prepared); }
            catch (InvalidDataException) { return OperationResult.Blocked("The Network original is not the exact verified schema2 parent; no write was made."); }
        }
        _applyStarted = true;
        // Writes go in the order of the saved snapshot, and only to target names.
        foreach (var original in _prepared.Original.Settings.Where(value => _prepared.Targets.Contains(value.SettingName)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = ResourceId(original);
            try
            {
                if (_resourceEvidence is { } evidence)
                {
                    // Intent is recorded first, then the live object is reread and must still
                    // equal the original before the head is confirmed; a difference throws into
                    // the catch that marks the resource uncertain.
                    await evidence.IntentAsync(id, cancellationToken);
                    var observed = (await ReadScopeAsync(context, cancellationToken).ConfigureAwait(false)).Settings.SingleOrDefault(v => KeyEquals(v.SettingName, original.SettingName));
                    if (observed is null || !SameObject(observed, original)) throw new InvalidDataException("Network state changed during durable intent persistence.");
                    await evidence.ConfirmHeadAsync();
                }
                cancellationToken.ThrowIfCancellationRequested();
                // The name is recorded before the write, so any failure from here on leaves it
                // listed as possibly written.
                _ = _attempted.Add(original.SettingName);
                var desired = Desired(original);
                var attempt = NetworkCompareWriteAttempt.ForTcp(original, desired);
                try
                {
                    if (_compareAndSetWithAttempt is not null)
                    {
                        await _compareAndSetWithAttempt(original, desired, attempt, cancellationToken);
                    }
                    else
                    {
                        await _compareAndSet(original, desired, cancellationToken);
                    }
                }
                catch (NetworkCompareWriteAttempt.NetworkWriteNotEnteredException error) when (_compareAndSetWithAttempt is not null && attempt.Accepts(error))
                {
                    // Only an attempt-aware write that the attempt confirms was never entered
                    // removes the name; the exception still reaches the outer catch.
                    _ = _attempted.Remove(original.SettingName);
                    throw;
                }
                if (_resourceEvidence is { } observedEvidence)
                {
                    // CancellationToken.None keeps cancellation from skipping the readback after a
                    // write may have happened.
                    var read = (await ReadScopeAsync(context, CancellationToken.None).ConfigureAwait(false)).Settings;
                    var observed = read.SingleOrDefault(v => KeyEquals(v.SettingName, original.SettingName));
                    // The readback must match the desired object exactly, compared on name, local
                    // level, policy level and source, before Applied is recorded.
                    if (observed is null || !SameObject(observed, Desired(original))) { throw new InvalidDataException("The selected Network write was not independently verified."); }
                    await observedEvidence.AppliedAsync(id, ResourceState(observed));
                }
            }
            catch (Exception failure)
            {
                // Any failure marks the resource uncertain and ends the loop, leaving later
                // targets untouched; if that record also fails, both exceptions are wrapped
                // together.
                if (_resourceEvidence is { } evidence)
                {
                    try { await evidence.UncertainAsync(id); }
                    catch (Exception recovery) { throw new AggregateException("Network operation and uncertainty persistence failed.", failure, recovery); }
                }
                throw;
            }
        }
        _applyCompleted = true;
        // Success here still needs VerifyAsync to confirm the live state.
        return OperationResult.Ok("The prepared Network operations completed; complete fresh verification is still required.");
    }

    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // With evidence, the context must bring a scope that matches the verified parent artifact;
        // without evidence, the context must bring no scope at all.
        if (_prepared is null || _prepared.TransactionId != context.TransactionId || !ContextMatches(context, _prepared) || !_applyCompleted
            || (_resourceEvidence is { } exactEvidence
                ? context.ResourceMutations is not { } verificationScope || _preparedArtifact is null || !exactEvidence.MatchesVerifiedParent(verificationScope, _preparedArtifact)
                : context.ResourceMutations is not null))
        {
            return OperationResult.Fail("No prepared TCP Auto-Tuning attempt is available for verification.");
        }
        // Expected state: each target with LocalLevel Normal and every other setting as saved.
        // Example: A (Local, Disabled) becomes A with LocalLevel Normal, while B (Local,
        // Experimental) stays as saved.
        var expected = new TcpAutoTuningSnapshot(_prepared.Original.Settings.Select(value => _prepared.Targets.Contains(value.SettingName) ? Desired(value) : value).ToArray());
        // Evidence is checked both before and after the read, so an ownership change during the
        // read fails verification.
        if (!await HasCurrentCompletedResourcesAsync().ConfigureAwait(false)) { return OperationResult.Fail("The prepared Network Apply no longer has current completed resource evidence."); }
        var current = await ReadScopeAsync(context, cancellationToken);
        if (!await HasCurrentCompletedResourcesAsync().ConfigureAwait(false)) { return OperationResult.Fail("Network resource ownership changed during verification."); }
        return SameSnapshot(current, expected)
            ? OperationResult.Ok("Every prepared TCP Auto-Tuning target and unchanged object was verified.")
            : OperationResult.Fail("The prepared TCP Auto-Tuning set or state was not fully verified.");
    }

    /// <summary>
    /// Returns true without evidence; otherwise each target must be verifiable as completed in its
    /// desired state, and the first failure also clears _applyCompleted.
    /// </summary>
    private async ValueTask<bool> HasCurrentCompletedResourcesAsync()
    {
        if (_resourceEvidence is not { } evidence) { return true; }
        foreach (var v in _prepared!.Original.Settings.Where(value => _prepared.Targets.Contains(value.SettingName)))
        {
            if (!await evidence.CanVerifyCompletedAsync(ResourceId(v), ResourceState(Desired(v)))) { _applyCompleted = false; return false; }
        }
        return true;
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Only this tweak's id and schemas 1 and 2 are accepted.
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal) || backup.SchemaVersion is not (1 or 2))
        {
            throw new InvalidDataException("The TCP Auto-Tuning backup identity or schema is unsupported.");
        }
        // A schema 1 payload is a bare snapshot, wrapped with an empty transaction, build and
        // architecture and no targets; it therefore skips ValidateBackup and the context check and
        // never gets evidence.
        var saved = backup.SchemaVersion == 1
            ? new PreparedBackup(Guid.Empty, string.Empty, string.Empty, JsonSerializer.Deserialize<TcpAutoTuningSnapshot>(backup.PayloadJson) ?? throw new InvalidDataException("The legacy TCP Auto-Tuning backup is unreadable."), [])
            : JsonSerializer.Deserialize<PreparedBackup>(backup.PayloadJson) ?? throw new InvalidDataException("The TCP Auto-Tuning backup is unreadable.");
        if (saved.Original is null) { throw new InvalidDataException("The saved Network scope is missing."); }
        // A partial scope is accepted here, unlike in detection.
        TcpAutoTuningStore.ValidateSnapshot(saved.Original, requireCompleteNormalizedScope: false);
        if (backup.SchemaVersion == 2)
        {
            ValidateBackup(saved);
            if (!ContextMatches(context, saved)) { return OperationResult.Blocked("Restore context/build differs from the saved TCP Auto-Tuning scope."); }
        }
        NetworkSnapshotResourceEvidence? evidence = null;
        if (backup.SchemaVersion == 2 && context.ResourceMutations is { } scope)
        {
            try { evidence = CreateEvidence(scope, backup, saved); } catch (InvalidDataException) { return OperationResult.Blocked("The Network restore original differs from the verified parent; no write was made."); }
        }
        TcpAutoTuningSnapshot current;
        // A failed read returns Blocked before anything is written; CancellationToken.None is used
        // for every restore read and write.
        try { current = await ReadRestoreScopeAsync(saved.Original, CancellationToken.None); }
        catch (Exception error) { return OperationResult.Blocked($"Restore could not acquire the complete TCP Auto-Tuning scope ({error.GetType().Name}); no write was made."); }
        // Restoring the backup that is prepared on this instance makes any later Verify fail.
        if (backup.SchemaVersion == 2 && _prepared is not null && _prepared.TransactionId == saved.TransactionId && SameBackup(_prepared, saved))
        {
            _applyCompleted = false;
        }
        // When the live state already equals the saved one, the targets are recorded as original
        // and, for the prepared backup, local attempt state is cleared.
        if (SameSnapshot(current, saved.Original))
        {
            if (evidence is not null)
            {
                try { foreach (var value in saved.Original.Settings.Where(v => saved.Targets.Contains(v.SettingName))) { await evidence.OriginalAsync(ResourceId(value), ResourceState(value)); } }
                catch (Exception error) { return OperationResult.Fail($"Network original was read, but its resource history could not be closed ({error.GetType().Name})."); }
            }
            if (_prepared is not null && _prepared.TransactionId == saved.TransactionId && SameBackup(_prepared, saved)) { _attempted.Clear(); _resourceEvidence = null; }
            return OperationResult.Ok("The saved TCP Auto-Tuning state is already present; no restore write was needed.");
        }
        // A live receipt exists only when this instance started an apply for the very same backup.
        var liveReceipt = backup.SchemaVersion == 2 && _prepared is not null
            && _prepared.TransactionId == saved.TransactionId && SameBackup(_prepared, saved) && _applyStarted;
        // With neither a receipt nor evidence nothing is written; schema 1 backups always end here
        // unless the state already matches.
        if (!liveReceipt && evidence is null)
        {
            return OperationResult.Blocked("Restore has no attempt receipt for this backup; no Network object was overwritten.");
        }
        var failures = new List<string>();
        // Settings are visited in reverse of the order Apply used.
        foreach (var original in saved.Original.Settings.Reverse())
        {
            try
            {
                // Each object gets a fresh read, so changes made during earlier writes are seen.
                current = await ReadRestoreScopeAsync(saved.Original, CancellationToken.None);
                var actual = current.Settings.SingleOrDefault(value => KeyEquals(value.SettingName, original.SettingName));
                var target = saved.Targets.Contains(original.SettingName);
                var id = ResourceId(original);
                // An object already back at its original state is recorded as such and skipped.
                if (actual is not null && SameObject(actual, original))
                {
                    if (target && evidence is not null) { await evidence.OriginalAsync(id, ResourceState(actual)); }
                    continue;
                }
                // Only a target that exactly equals the value this class would have written is
                // written back. Example: a target saved as Disabled but now found locally as
                // Experimental is left alone and reported as a failure.
                if (actual is null || !target || !SameObject(actual, Desired(original)))
                {
                    if (target && evidence is not null) { await evidence.RetireAcquiredConflictAsync(id); }
                    failures.Add("A missing, unowned or externally changed Network object was preserved.");
                    continue;
                }
                // Without evidence, the write is allowed only for names this instance recorded as
                // attempted.
                var attemptedHere = liveReceipt && _attempted.Contains(original.SettingName);
                if (evidence is not null)
                {
                    // Reread just before restore intent so a change since the previous read is
                    // retired as a conflict instead of overwritten.
                    var confirmed = (await ReadRestoreScopeAsync(saved.Original, CancellationToken.None)).Settings.SingleOrDefault(value => KeyEquals(value.SettingName, original.SettingName));
                    if (confirmed is null || !SameObject(confirmed, actual))
                    {
                        await evidence.RetireAcquiredConflictAsync(id);
                        failures.Add("Network state changed before restore-intent persistence."); continue;
                    }
                    // A false result means no owner was established; nothing is written for this
                    // object.
                    if (!await evidence.BeginRestoreAsync(id, ResourceState(actual), attemptedHere)) { failures.Add("No current completed or live Network resource owner was established."); continue; }
                    await evidence.ConfirmRestoreHeadAsync();
                }
                else if (!attemptedHere) { failures.Add("The Network object has no live attempt owner."); continue; }
                // The object just read is the expected value, so a concurrent change makes the
                // write fail instead of overwriting it.
                await _compareAndSet(actual, original, CancellationToken.None);
                if (evidence is not null)
                {
                    var observed = (await ReadRestoreScopeAsync(saved.Original, CancellationToken.None)).Settings.SingleOrDefault(value => KeyEquals(value.SettingName, original.SettingName));
                    // The readback must equal the original before it is recorded; a mismatch
                    // throws and is collected as a failure for this object.
                    if (observed is null || !SameObject(observed, original)) { throw new InvalidDataException("Network original readback failed."); }
                    await evidence.OriginalAsync(id, ResourceState(observed));
                }
            }
            catch (Exception error) { failures.Add($"Network restore attempt failed ({error.GetType().Name})."); }
        }
        // A final whole-snapshot comparison catches differences in any setting, not only in
        // targets.
        try { if (!SameSnapshot(await ReadRestoreScopeAsync(saved.Original, CancellationToken.None), saved.Original)) { failures.Add("The complete saved TCP Auto-Tuning state was not restored."); } }
        catch (Exception error) { failures.Add($"TCP Auto-Tuning final read failed ({error.GetType().Name})."); }
        if (failures.Count != 0)
        {
            // Distinct drops repeated messages when several objects fail for the same reason.
            return OperationResult.Fail(string.Join(" ", failures.Distinct()));
        }
        // Attempt state is cleared only after a fully verified restore, which lets a new backup be
        // captured.
        if (_prepared is not null && _prepared.TransactionId == saved.TransactionId && SameBackup(_prepared, saved)) { _attempted.Clear(); _resourceEvidence = null; }
        return OperationResult.Ok("The exact saved TCP Auto-Tuning state was independently read and verified after recovery.");
    }

    /// <summary>
    /// Used by capture, apply and verify; a non-Normal Group Policy setting throws here.
    /// </summary>
    private async ValueTask<TcpAutoTuningSnapshot> ReadScopeAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        var snapshot = await _capture(cancellationToken);
        TcpAutoTuningStore.ValidateSnapshot(snapshot, false);
        if (snapshot.Settings.Any(value => IsGroupPolicy(value) && !IsNormal(value.EffectiveLevel)))
        {
            throw new InvalidDataException("A non-Normal Group Policy prevents local TCP repair.");
        }
        return snapshot;
    }

    /// <summary>
    /// Unlike ReadScopeAsync there is no Group Policy check, so a restore can still proceed while
    /// policy controls a setting.
    /// </summary>
    private async ValueTask<TcpAutoTuningSnapshot> ReadRestoreScopeAsync(TcpAutoTuningSnapshot original, CancellationToken cancellationToken)
    {
        var current = await _capture(cancellationToken);
        TcpAutoTuningStore.ValidateSnapshot(current, false);
        return current;
    }

    /// <summary>
    /// Targets must be non-empty and unique ignoring case, and must equal either the NeedsChange
    /// set or the NeedsRepair set. Example: A (Local, Disabled) and B (Local, Experimental) give
    /// NeedsRepair {A} and NeedsChange {A, B}, so {A} or {A, B} pass and {B} fails.
    /// </summary>
    private static void ValidateBackup(PreparedBackup backup)
    {
        if (backup.TransactionId == Guid.Empty || string.IsNullOrWhiteSpace(backup.Build) || string.IsNullOrWhiteSpace(backup.Architecture)
            || backup.Targets is null || backup.Targets.Length == 0
            || backup.Targets.Distinct(StringComparer.OrdinalIgnoreCase).Count() != backup.Targets.Length
            || (!MatchesIntent(backup.Targets, backup.Original.Settings.Where(NeedsChange)) && !MatchesIntent(backup.Targets, backup.Original.Settings.Where(NeedsRepair))))
        {
            throw new InvalidDataException("The TCP Auto-Tuning backup target intent is invalid.");
        }
    }

    /// <summary>
    /// The build string must match exactly; the architecture is compared ignoring case.
    /// </summary>
    private static bool ContextMatches(TweakExecutionContext context, PreparedBackup backup)
        => context.System.IsElevated && context.System.OperatingSystemVersion.ToString() == backup.Build
           && string.Equals(context.System.Architecture, backup.Architecture, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Transaction ids are not compared here, so callers check them separately.
    /// </summary>
    private static bool SameBackup(PreparedBackup left, PreparedBackup right)
        => left.Build == right.Build && left.Architecture == right.Architecture
           && left.Targets.OrderBy(value => value).SequenceEqual(right.Targets.OrderBy(value => value))
           && SameSnapshot(left.Original, right.Original);

    /// <summary>
    /// Equal counts, and every left setting has a same-object match on the right; EffectiveLevel is
    /// not compared.
    /// </summary>
    private static bool SameSnapshot(TcpAutoTuningSnapshot left, TcpAutoTuningSnapshot right)
        => left.Settings.Count == right.Settings.Count &&
           left.Settings.All(original => right.Settings.Any(current => KeyEquals(current.SettingName, original.SettingName) && SameObject(current, original)));

    private static bool KeyEquals(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares name, local level, policy level and source ignoring case; EffectiveLevel is left
    /// out, so a Desired copy still matches a live read.
    /// </summary>
    private static bool SameObject(TcpAutoTuningSetting left, TcpAutoTuningSetting right)
        => KeyEquals(left.SettingName, right.SettingName) && KeyEquals(left.LocalLevel, right.LocalLevel)
           && KeyEquals(left.GroupPolicyLevel, right.GroupPolicyLevel) && KeyEquals(left.EffectiveSource, right.EffectiveSource);

    private static bool IsNormal(string value) => KeyEquals(value, "Normal");

    private static bool IsGroupPolicy(TcpAutoTuningSetting value) => KeyEquals(value.EffectiveSource, "GroupPolicy");

    /// <summary>
    /// Counts any non-Normal local level, Experimental included, unless the source is Group Policy.
    /// </summary>
    private static bool NeedsChange(TcpAutoTuningSetting value)
        => !IsGroupPolicy(value) && !IsNormal(value.LocalLevel);

    /// <summary>
    /// Only a Local source with one of the three reduced levels qualifies, so Experimental is never
    /// a repair target.
    /// </summary>
    private static bool NeedsRepair(TcpAutoTuningSetting value)
        => KeyEquals(value.EffectiveSource, "Local")
           && (KeyEquals(value.LocalLevel, "Disabled") || KeyEquals(value.LocalLevel, "HighlyRestricted") || KeyEquals(value.LocalLevel, "Restricted"));

    private static bool MatchesIntent(string[] targets, IEnumerable<TcpAutoTuningSetting> settings)
        => targets.OrderBy(value => value).SequenceEqual(settings.Select(value => value.SettingName).OrderBy(value => value));

    /// <summary>
    /// The with-expression copies every other field unchanged, EffectiveLevel included.
    /// </summary>
    private static TcpAutoTuningSetting Desired(TcpAutoTuningSetting value) => value with { LocalLevel = "Normal" };

    private static string Format(IEnumerable<TcpAutoTuningSetting> settings)
        => string.Join(", ", settings.Select(value => value.SettingName + "=" + value.EffectiveLevel));

    /// <summary>
    /// Upper-casing gives names that differ only in case the same resource id.
    /// </summary>
    private static string ResourceId(TcpAutoTuningSetting value) => value.SettingName.ToUpperInvariant();

    /// <summary>
    /// The four fields that SameObject compares are upper-cased before hashing, so objects that
    /// SameObject treats as equal get the same state hash.
    /// </summary>
    private static string ResourceState(TcpAutoTuningSetting value)
        => NetworkSnapshotResourceEvidence.Hash(JsonSerializer.Serialize(new { SettingName = value.SettingName.ToUpperInvariant(), LocalLevel = value.LocalLevel.ToUpperInvariant(), GroupPolicyLevel = value.GroupPolicyLevel.ToUpperInvariant(), EffectiveSource = value.EffectiveSource.ToUpperInvariant() }));

    /// <summary>
    /// Builds one spec per target, with its id, a hash of the prefixed id, and the original and
    /// desired state hashes, sorted ordinally by id.
    /// </summary>
    private NetworkSnapshotResourceEvidence CreateEvidence(IResourceMutationExecutionScope scope, BackupArtifact artifact, PreparedBackup saved)
    {
        if (!_resourceEvidenceQualified)
        {
            throw new InvalidDataException("Native Network resource evidence remains unqualified; legacy recovery semantics are preserved.");
        }
        return new(scope, artifact, Metadata.Id, saved.TransactionId, JsonSerializer.Serialize(new { saved.Build, Architecture = saved.Architecture.ToUpperInvariant() }),
            saved.Original.Settings.Where(v => saved.Targets.Contains(v.SettingName)).Select(v => new BoundResourceMutationSpec(ResourceId(v), NetworkSnapshotResourceEvidence.Hash("NETWORK:TCP-AUTOTUNING:" + ResourceId(v)), ResourceState(v), ResourceState(Desired(v)))).OrderBy(v => v.Id, StringComparer.Ordinal).ToArray(),
            2, NetworkSnapshotResourceEvidence.SelectAcquiredConflictRetirements(_acquiredConflictRetirements, artifact));
    }
    /// <summary>
    /// Serialized as the schema 2 payload.
    /// </summary>
    private sealed record PreparedBackup(Guid TransactionId, string Build, string Architecture, TcpAutoTuningSnapshot Original, string[] Targets);
}
