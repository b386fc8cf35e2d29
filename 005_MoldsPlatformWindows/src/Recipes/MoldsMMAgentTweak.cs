/*
 * Turns one Windows Memory Manager Boolean feature off, or in the reset variant back on, through
 * Get-, Disable- and Enable-MMAgent commands, following the ITweak sequence of detect, capture,
 * apply, verify and rollback. The public methods choose between two paths. When a resource
 * identity reader is injected, each call goes to a bound method: every state read sits between two
 * identity reads, and writes, observations and uncertainty are recorded through
 * BoundResourceMutationEvidence. Otherwise a command-transport path keeps schema-1 backups. On
 * both paths, CaptureBackupAsync must run in the same transaction before ApplyAsync, which
 * consumes the prepared state, and VerifyAsync accepts only an apply made by this instance. State
 * passes between these calls through instance fields, and every rollback path works with
 * CancellationToken.None instead of the caller's token.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Memory;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Startup;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// SupportsResourceMutationEvidence is true only when an identity reader was injected, and that
/// reader is also the test every public method uses to pick the bound path.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsMMAgentTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// The constructor accepts this reader only together with an injected command runner, and its
    /// presence disables the CIM detection reader.
    /// </summary>
    private readonly Func<CancellationToken, ValueTask<MMAgentResourceIdentity>>? _readResourceIdentity;
    /// <summary>
    /// Original recorded by CaptureBoundAsync for the current transaction and read by
    /// ApplyBoundAsync and VerifyBoundAsync; CaptureBoundAsync clears it before each new capture.
    /// </summary>
    private MMAgentBoundOriginal? _boundOriginal;
    /// <summary>
    /// Frozen copy of the captured or restored artifact; VerifyBoundAsync checks it against the
    /// parent scope, and BindBound compares its payload to refuse a different parent.
    /// </summary>
    private BackupArtifact? _boundArtifact;
    /// <summary>
    /// Evidence for the live attempt; while it is set and _boundResolved is false, a new capture is
    /// refused, and MarkBoundUncertainAsync writes only when it is set.
    /// </summary>
    private BoundResourceMutationEvidence? _boundEvidence;
    /// <summary>
    /// Parent backup reference that the evidence was first bound to; VerifyBoundAsync requires the
    /// context scope to still point at it.
    /// </summary>
    private BackupReference? _boundReference;
    /// <summary>
    /// Set as soon as ApplyBoundAsync accepts the original and before any read, so each capture
    /// allows exactly one apply attempt, even one that fails.
    /// </summary>
    private bool _boundConsumed;
    /// <summary>
    /// Set just before the disable command is sent; VerifyBoundAsync requires it, and
    /// RestoreBoundAsync needs it to acknowledge a live restore when no completed owner exists.
    /// </summary>
    private bool _boundWriteDispatched;
    /// <summary>
    /// Set once restore either finds the original present or writes it and observes it; only then
    /// may a new capture start while evidence exists.
    /// </summary>
    private bool _boundResolved;
    public bool SupportsResourceMutationEvidence => _readResourceIdentity is not null;
    /// <summary>
    /// The feature name is the resource key in every evidence call, so each feature is tracked on
    /// its own.
    /// </summary>
    private string BoundId => _property;
    /// <summary>
    /// Hashes the serialized identity behind a versioned prefix, so evidence records are tied to
    /// the identity that was read.
    /// </summary>
    private static string BoundContext(MMAgentResourceIdentity identity) => BoundResourceMutationEvidence.Hash("MMAgent.Context/1:" + JsonSerializer.Serialize(identity));
    /// <summary>
    /// The two state hashes differ only in the final flag; for example, BoundState("PageCombining",
    /// false) hashes "MMAgent.Boolean/1:PageCombining:false", the target after a disable.
    /// </summary>
    private static string BoundState(string feature, bool enabled) => BoundResourceMutationEvidence.Hash("MMAgent.Boolean/1:" + feature + ":" + (enabled ? "true" : "false"));
    /// <summary>
    /// Joins the machine hash with the feature, so RestoreBoundAsync can find earlier records for
    /// the same feature on the same machine.
    /// </summary>
    private string BoundResource(MMAgentBoundOriginal saved) => BoundResourceMutationEvidence.Hash("MMAgent.Resource/1:" + saved.Identity.MachineSha256 + ":" + saved.Feature);
    /// <summary>
    /// Copies Metadata into a new ordinal dictionary behind a read-only wrapper, so later edits to
    /// the caller's dictionary cannot change the retained artifact.
    /// </summary>
    private static BackupArtifact FreezeBound(BackupArtifact artifact) => artifact with { Metadata = new ReadOnlyDictionary<string, string>(artifact.Metadata.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)) };
    /// <summary>
    /// Throws instead of returning a result, so the callers' catch blocks turn a failed check into
    /// Blocked or Fail; callers repeat it after awaits so that a qualification reason appearing
    /// mid-operation is caught.
    /// </summary>
    private void RequireBoundQualification(TweakExecutionContext context)
    {
        var reason = QualificationReason();
        // QualificationReason has already replaced a whitespace reason; when there is no reason,
        // the fallback message covers a missing elevation or a missing reader.
        if (reason is not null || !context.System.IsElevated || _readResourceIdentity is null)
            throw new InvalidDataException(reason ?? "The bound MMAgent reader and elevated context are required;no native admission is inferred.");
    }
    /// <summary>
    /// Converts I/O, access, Win32, argument and invalid-operation failures into
    /// InvalidDataException, the one type DetectBoundAsync maps to Blocked; cancellation passes
    /// through, and any other exception type propagates as thrown.
    /// </summary>
    private async ValueTask<MMAgentResourceIdentity> ReadBoundIdentityAsync(CancellationToken token)
    {
        try
        {
            var identity = await (_readResourceIdentity ?? throw new InvalidDataException("No bound MMAgent identity reader exists.")).Invoke(token);
            if (identity is null) throw new InvalidDataException("No MMAgent identity was acquired.");
            // Validate runs inside the try, so any of the listed exception types it raises is
            // converted as well.
            identity.Validate(_property);
            return identity;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) when (error is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or Win32Exception)
        { throw new InvalidDataException("MMAgent identity acquisition failed (" + error.GetType().Name + ");no identity was inferred."); }
    }
    /// <summary>
    /// Reads the identity, then the Boolean, then the identity again; unequal identities or an
    /// unread Boolean throw, so a returned value was seen under one unchanged identity.
    /// </summary>
    private async ValueTask<(MMAgentResourceIdentity Identity, bool Enabled)> ReadBoundAsync(TweakExecutionContext context, CancellationToken token)
    {
        // Qualification is checked on both sides of the reads, so a change during the awaits fails
        // the read.
        RequireBoundQualification(context);
        token.ThrowIfCancellationRequested();
        var before = await ReadBoundIdentityAsync(token);
        var enabled = await ReadEnabled(token);
        var after = await ReadBoundIdentityAsync(token);
        token.ThrowIfCancellationRequested();
        RequireBoundQualification(context);
        // ReadEnabled returns null for a nonzero exit code, error output or unexpected JSON, and
        // that null becomes an exception here.
        if (before != after || enabled is null) throw new InvalidDataException("MMAgent context changed or the selected Boolean was not acquired.");
        return (before, enabled.Value);
    }
    /// <summary>
    /// Any InvalidDataException from qualification, identity or Boolean reads becomes Blocked;
    /// cancellation and other exception types propagate.
    /// </summary>
    private async ValueTask<TweakDetection> DetectBoundAsync(TweakExecutionContext context, CancellationToken token)
    {
        try
        {
            var current = await ReadBoundAsync(context, token);
            // CaptureBoundAsync later checks the fingerprints "enabled" and "disabled"; only
            // enabled is applicable, because the bound path only disables.
            return current.Enabled
                ? TweakDetection.Applicable("The acquired MMAgent feature is enabled;native qualification remains separate.", "enabled")
                : TweakDetection.AlreadyCompliant("The acquired MMAgent feature is disabled;no write ownership is inferred.", "disabled");
        }
        catch (InvalidDataException)
        { return TweakDetection.Blocked("Bound MMAgent context or feature state is unavailable."); }
    }
    /// <summary>
    /// Starts a new bound attempt. It is refused while earlier evidence is unresolved, and all
    /// bound fields are cleared before reading, so a failed capture leaves ApplyBoundAsync nothing
    /// to use.
    /// </summary>
    private async ValueTask<BackupArtifact> CaptureBoundAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        if (_boundEvidence is not null && !_boundResolved) throw new InvalidOperationException("Resolve the prior MMAgent resource attempt before capturing another original.");
        _boundOriginal = null; _boundArtifact = null; _boundEvidence = null; _boundReference = null;
        _boundConsumed = false; _boundWriteDispatched = false; _boundResolved = false;
        if (context.TransactionId == Guid.Empty) throw new InvalidDataException("A bound MMAgent original requires an exact transaction.");
        var current = await ReadBoundAsync(context, token);
        // Both the live read and the detection fingerprint must report enabled; a feature that is
        // already off yields no original, because there is nothing to disable.
        if (!current.Enabled || detection.StateFingerprint != "enabled") throw new InvalidDataException("No acquired noncompliant MMAgent original matches this preparation.");
        // WasEnabled true with DesiredEnabled false is the only transition ParseBound accepts.
        var saved = new MMAgentBoundOriginal(context.TransactionId, _property, current.Identity, true, false);
        var raw = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 2,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = new Dictionary<string, string>
            {
                ["scope"] = "MMAgent-bound-v1",
                ["property"] = _property,
            },
        };
        // The new artifact goes through the same checks used on restore, so a capture that restore
        // would reject is refused now.
        ParseBound(raw);
        _boundOriginal = saved;
        // The caller gets the mutable raw artifact, while the instance keeps a frozen copy for
        // ApplyBoundAsync and BindBound.
        _boundArtifact = FreezeBound(raw);
        return raw;
    }
    /// <summary>
    /// Accepts only a schema-2 artifact for this tweak and feature, with exactly the two expected
    /// metadata entries, a payload of 1 to 8192 characters, and JSON objects with exactly the
    /// expected field names; anything else throws InvalidDataException.
    /// </summary>
    private MMAgentBoundOriginal ParseBound(BackupArtifact artifact)
    {
        if (artifact is null || artifact.TweakId != Metadata.Id || artifact.SchemaVersion != 2 || artifact.PayloadJson is not { Length: > 0 and <= 8192 } || artifact.Metadata is null || artifact.Metadata.Count != 2)
            throw new InvalidDataException("MMAgent bound backup identity or schema is invalid.");
        // Take(3) reads at most one entry more than allowed, so a dictionary whose Count disagrees
        // with its contents still fails the length check.
        var header = artifact.Metadata.Take(3).ToArray();
        if (header.Length != 2 || !header.Select(p => p.Key).ToHashSet(StringComparer.Ordinal).SetEquals(["scope", "property"])
            || header.Single(p => p.Key == "scope").Value != "MMAgent-bound-v1"
            || header.Single(p => p.Key == "property").Value != _property)
            throw new InvalidDataException("MMAgent bound backup scope is invalid.");
        // Reads at most one field more than expected; for the five-name list, a sixth field, a
        // repeated name or a missing name all fail.
        static void Fields(JsonElement value, string[] names)
        {
            if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("MMAgent bound object is missing.");
            var observed = value.EnumerateObject().Take(names.Length + 1).Select(p => p.Name).ToArray();
            // JsonDocument keeps repeated property names, so Distinct catches a duplicate even
            // when the set of names matches.
            if (observed.Length != names.Length || observed.Distinct(StringComparer.Ordinal).Count() != observed.Length || !observed.ToHashSet(StringComparer.Ordinal).SetEquals(names))
                throw new InvalidDataException("MMAgent bound object has missing,duplicate or additional fields.");
        }
        using var document = JsonDocument.Parse(artifact.PayloadJson);
        // The outer record and the nested identity are both checked for exact field sets before
        // deserialization, so unknown fields are rejected, where System.Text.Json would by default
        // skip them.
        Fields(document.RootElement, ["TransactionId", "Feature", "Identity", "WasEnabled", "DesiredEnabled"]);
        Fields(document.RootElement.GetProperty("Identity"), ["MachineSha256", "ActorSha256", "ProviderSha256", "Feature"]);
        var saved = JsonSerializer.Deserialize<MMAgentBoundOriginal>(artifact.PayloadJson) ?? throw new InvalidDataException("MMAgent bound original is missing.");
        // The saved intent must be the enabled-to-disabled transition that CaptureBoundAsync
        // writes, for this instance's feature and a nonempty transaction.
        if (saved.TransactionId == Guid.Empty || saved.Feature != _property || !saved.WasEnabled || saved.DesiredEnabled || saved.Identity is null)
            throw new InvalidDataException("MMAgent bound intent is not the acquired selected disable transition.");
        saved.Identity.Validate(_property);
        return saved;
    }
    /// <summary>
    /// Builds evidence for the verified parent scope with one resource entry going from the enabled
    /// hash to the disabled hash; when evidence already exists for a live attempt, that evidence is
    /// returned instead.
    /// </summary>
    private BoundResourceMutationEvidence BindBound(TweakExecutionContext context, BackupArtifact artifact, MMAgentBoundOriginal saved)
    {
        var scope = context.ResourceMutations ?? throw new InvalidDataException("The verified parent resource scope is required.");
        var evidence = BoundResourceMutationEvidence.ForVerifiedOriginal(scope, artifact, Metadata.Id, saved.TransactionId, 2, BoundContext(saved.Identity), [new(BoundId, BoundResource(saved), BoundState(_property, true), BoundState(_property, false))]);
        if (_boundEvidence is not null)
        {
            // Existing evidence is reused only for the same parent backup reference and an
            // identical payload string, whether the second bind comes from a restore or a later
            // call.
            if (_boundReference != scope.OriginalBackup || _boundArtifact is null || _boundArtifact.PayloadJson != artifact.PayloadJson) throw new InvalidDataException("The live MMAgent attempt belongs to another verified parent.");
            return _boundEvidence;
        }
        // The first bind records which parent backup owns this attempt, and VerifyBoundAsync later
        // requires that parent.
        _boundReference = scope.OriginalBackup;
        _boundArtifact = FreezeBound(artifact);
        return evidence;
    }
    /// <summary>
    /// Requires the exact saved identity and the expected Boolean; it is called with true before a
    /// disable, and with false after a disable or before a restore.
    /// </summary>
    private static void MatchBound(MMAgentBoundOriginal saved, (MMAgentResourceIdentity Identity, bool Enabled) current, bool enabled)
    {
        if (current.Identity != saved.Identity || current.Enabled != enabled) throw new InvalidDataException("MMAgent context or selected configuration differs from the preserved scope.");
    }
    /// <summary>
    /// Unlike MatchBound, a changed identity here also invalidates the latest known owner for this
    /// feature in the evidence before the exception is thrown.
    /// </summary>
    private async ValueTask RequireAcquiredBoundIdentityAsync(MMAgentBoundOriginal saved, (MMAgentResourceIdentity Identity, bool Enabled) current, BoundResourceMutationEvidence evidence)
    {
        if (current.Identity == saved.Identity) return;
        await evidence.InvalidateLatestKnownOwnerAsync(BoundId);
        throw new InvalidDataException("The complete acquired MMAgent identity contradicts the saved owner.");
    }
    /// <summary>
    /// Marks the feature uncertain only when evidence exists; a failure to save that is rethrown as
    /// InvalidDataException, which escapes the catch blocks that call this method.
    /// </summary>
    private async ValueTask MarkBoundUncertainAsync()
    {
        try { if (_boundEvidence is not null) await _boundEvidence.MarkUncertainAsync([BoundId]); }
        catch (Exception error) { throw new InvalidDataException("MMAgent resource uncertainty could not be persisted (" + error.GetType().Name + ");the attempt remains unresolved.", error); }
    }

    /// <summary>
    /// Sends the disable at most once per capture. It checks the live state again, binds evidence,
    /// opens the write, checks again and confirms the evidence head before running Disable-MMAgent;
    /// Ok only means the command succeeded, and VerifyBoundAsync must still confirm the state.
    /// </summary>
    private async ValueTask<OperationResult> ApplyBoundAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        var saved = _boundOriginal;
        // The original must come from a capture in this same transaction and must not have been
        // used; otherwise nothing is read or written.
        if (saved is null || _boundArtifact is null || saved.TransactionId != context.TransactionId || _boundConsumed)
            return OperationResult.Blocked("An unused exact bound MMAgent original is required.");
        _boundConsumed = true;
        try
        {
            token.ThrowIfCancellationRequested();
            RequireBoundQualification(context);
            var beforeIdentifier = saved;
            var current = await ReadBoundAsync(context, token);
            // Before evidence is bound, the feature must still be enabled under the saved
            // identity.
            MatchBound(beforeIdentifier, current, true);
            var evidence = BindBound(context, _boundArtifact, saved);
            // Stored before BeginWriteAsync, so any later failure is marked uncertain and reported
            // as Fail rather than Blocked.
            _boundEvidence = evidence;
            await evidence.BeginWriteAsync(BoundId, token);
            var beforeWriteIdentifier = saved;
            // The second read after the write is opened catches a change that happened while the
            // evidence was being updated.
            current = await ReadBoundAsync(context, token);
            MatchBound(beforeWriteIdentifier, current, true);
            RequireBoundQualification(context);
            await evidence.ConfirmHeadAsync();
            token.ThrowIfCancellationRequested();
            // Set before the command runs, so a cancellation or exception during the command still
            // counts as sent for restore.
            _boundWriteDispatched = true;
            // The switch name equals the property by construction, so only the five accepted
            // feature names reach the command line.
            var result = await RunPowerShell("Disable-MMAgent -" + _switchName + " -ErrorAction Stop", token);
            // Any error output counts as failure, even with exit code 0.
            if (result.ExitCode != 0 || !string.IsNullOrWhiteSpace(result.StandardError))
            {
                await MarkBoundUncertainAsync();
                return OperationResult.Fail($"MMAgent disable reported exit code {result.ExitCode} or error output;resource recovery remains required.");
            }
            return OperationResult.Ok("MMAgent disable was requested;independent resource verification is still required.");
        }
        catch (Exception error)
        {
            // Uncertainty is recorded before a cancellation is rethrown.
            await MarkBoundUncertainAsync(); if (error is OperationCanceledException) throw;
            // Blocked means no evidence was bound, so no write was opened; Fail means the attempt
            // exists in the evidence and still needs resolution.
            return _boundEvidence is null
                ? OperationResult.Blocked("Bound MMAgent preparation was refused (" + error.GetType().Name + ").")
                : OperationResult.Fail("Bound MMAgent attempt remains unresolved (" + error.GetType().Name + ").");
        }
    }
    /// <summary>
    /// Verifies only an attempt whose disable this instance sent, that is not yet resolved, and
    /// that belongs to the same transaction and verified parent; it then requires the saved
    /// identity and a disabled feature before recording the applied state.
    /// </summary>
    private async ValueTask<OperationResult> VerifyBoundAsync(TweakExecutionContext context, CancellationToken token)
    {
        var saved = _boundOriginal;
        if (saved is null || _boundEvidence is null || !_boundWriteDispatched || _boundResolved || _boundArtifact is null || _boundReference is null
            || context.TransactionId != saved.TransactionId || context.ResourceMutations is not { } scope || scope.OriginalBackup != _boundReference
            || !BoundResourceMutationEvidence.MatchesVerifiedOriginal(scope, _boundArtifact, Metadata.Id, saved.TransactionId, 2))
            return OperationResult.Fail("No matching live bound MMAgent attempt can be verified.");
        try
        {
            var current = await ReadBoundAsync(context, token);
            // A changed identity invalidates the owner here, before MatchBound could report it as
            // a plain mismatch.
            await RequireAcquiredBoundIdentityAsync(saved, current, _boundEvidence);
            MatchBound(saved, current, false);
            // The applied observation records the context hash, the payload hash as the selection,
            // and the disabled state hash.
            await _boundEvidence.ObserveAppliedAsync(BoundId, BoundContext(saved.Identity), BoundResourceMutationEvidence.Hash(_boundArtifact.PayloadJson), BoundState(_property, false));
            return OperationResult.Ok("The selected MMAgent configuration and completed resource receipt were verified;runtime effects are unmeasured.");
        }
        catch (Exception error)
        {
            // Uncertainty is recorded before a cancellation is rethrown; every other failure
            // becomes Fail.
            await MarkBoundUncertainAsync(); if (error is OperationCanceledException) throw;
            return OperationResult.Fail("Bound MMAgent verification is incomplete (" + error.GetType().Name + ").");
        }
    }
    /// <summary>
    /// Restores a schema-2 original from a stored artifact. All reads, evidence loads and the
    /// command use CancellationToken.None, so the passed token is never observed.
    /// </summary>
    private async ValueTask<OperationResult> RestoreBoundAsync(TweakExecutionContext context, BackupArtifact artifact, CancellationToken ignored)
    {
        // Parsing happens outside the try, so a malformed artifact throws InvalidDataException to
        // the caller instead of becoming a Fail result, and nothing is marked uncertain.
        var saved = ParseBound(artifact);
        try
        {
            RequireBoundQualification(context);
            // Binding sets _boundEvidence, so any later exception marks this feature uncertain.
            var evidence = BindBound(context, artifact, saved); _boundEvidence = evidence;
            // BindBound has already thrown if the scope were null, which is what the
            // null-forgiving access relies on.
            var scope = context.ResourceMutations!;
            // The evidence head is loaded before the feature is read, so the two can be compared
            // afterwards.
            var before = await scope.LoadLatestAsync(CancellationToken.None);
            var current = await ReadBoundAsync(context, CancellationToken.None);
            await RequireAcquiredBoundIdentityAsync(saved, current, evidence);
            // The feature is already enabled, so the original is present without a write. The
            // attempt is resolved, and an observation is recorded only when records exist for this
            // parent, tweak and resource.
            if (current.Enabled)
            {
                var observed = await scope.LoadLatestAsync(CancellationToken.None);
                // A moved head means records changed while the original was being observed, so the
                // observation is refused.
                if (before.Checkpoint.Head != observed.Checkpoint.Head) throw new InvalidDataException("Resource history changed during original observation.");
                if (observed.History.Records.Where(r => r.Binding.OriginalBackup == scope.OriginalBackup && r.Binding.WriterTweakId == Metadata.Id && r.Binding.ResourceSha256 == BoundResource(saved)).ToArray().Length != 0)
                    await evidence.ObserveCurrentOriginalAsync(BoundId, BoundContext(saved.Identity), BoundResourceMutationEvidence.Hash(artifact.PayloadJson), BoundState(_property, true), false);
                _boundResolved = true;
                return OperationResult.Ok("The acquired selected original is independently present;no restore write was made.");
            }
            // The payload hash identifies the selected original in each evidence call below.
            var selection = BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
            var boundContext = BoundContext(saved.Identity);
            // A restore needs either a completed owner in the evidence or, when this instance sent
            // the disable, an acknowledged live attempt; without either, the feature is left
            // disabled.
            if (await evidence.CanRestoreAsync(BoundId, boundContext, selection, BoundState(_property, false)))
                await evidence.BeginRestoreAsync(BoundId, boundContext, selection, BoundState(_property, false));
            else if (!_boundWriteDispatched || !await evidence.AcknowledgeLiveRestoreAsync(BoundId, boundContext, selection, BoundState(_property, false)))
                return OperationResult.Fail("No current completed owner or retained live MMAgent attempt authorizes restoration.");
            // The feature must still be disabled under the saved identity, and qualification must
            // hold, right before the write.
            var beforeWrite = await ReadBoundAsync(context, CancellationToken.None);
            await RequireAcquiredBoundIdentityAsync(saved, beforeWrite, evidence);
            MatchBound(saved, beforeWrite, false);
            RequireBoundQualification(context);
            await evidence.ConfirmHeadAsync();
            string? failure = null;
            // A command failure or exception is recorded rather than thrown, so the independent
            // final read still runs and decides whether the original is observed.
            try { var result = await RunPowerShell("Enable-MMAgent -" + _switchName + " -ErrorAction Stop", CancellationToken.None); if (result.ExitCode != 0 || !string.IsNullOrWhiteSpace(result.StandardError)) failure = $"command code {result.ExitCode} or error output"; }
            catch (Exception error) { failure = "command exception " + error.GetType().Name; }
            var final = await ReadBoundAsync(context, CancellationToken.None);
            await RequireAcquiredBoundIdentityAsync(saved, final, evidence);
            // If the feature is not back on, MatchBound throws and the catch marks the attempt
            // uncertain; only an observed enabled state reaches ObserveOriginalAsync.
            MatchBound(saved, final, true);
            await evidence.ObserveOriginalAsync(BoundId, boundContext, selection, BoundState(_property, true));
            _boundResolved = true;
            // A command failure still returns Fail, even though the original was observed and the
            // attempt resolved.
            return failure is null ? OperationResult.Ok("The exact selected MMAgent original was restored and independently verified.")
                : OperationResult.Fail("MMAgent restore reported " + failure + ";the independent original observation does not erase that failure.");
        }
        catch (Exception error)
        {
            // Exceptions are not rethrown here; after marking uncertainty, every one becomes a
            // Fail result.
            await MarkBoundUncertainAsync();
            return OperationResult.Fail("Bound MMAgent recovery remains incomplete (" + error.GetType().Name + ");no default was written.");
        }
    }
    /// <summary>
    /// Each successful apply creates a new instance, so VerifyAsync can compare references to tell
    /// whether the completion it read is still the current one.
    /// </summary>
    private sealed record LegacyApplyCompletion(Guid TransactionId);

    /// <summary>
    /// Used only by the default transport, RunWindowsPowerShell.
    /// </summary>
    private readonly WindowsCommandRunner _runner = new();
    private readonly string _property;
    private readonly string _switchName;
    private readonly Func<string, CancellationToken, ValueTask<WindowsCommandResult>> _runPowerShell;
    /// <summary>
    /// Maps feature names to Booleans from a shared startup snapshot; it is consulted only when
    /// _useSharedDetection is set.
    /// </summary>
    private readonly Func<TweakExecutionContext, CancellationToken, ValueTask<IReadOnlyDictionary<string, bool>>> _readShared;
    private readonly bool _useSharedDetection;
    /// <summary>
    /// Used for detection only; it is not readonly because CreateWindowsDefaultReset and the test
    /// initializer assign it after construction.
    /// </summary>
    private Func<string, CancellationToken, ValueTask<bool?>>? _readCim;
    /// <summary>
    /// A returned reason blocks every change; null means qualified.
    /// </summary>
    private readonly Func<string?> _qualificationUnavailableReason;
    /// <summary>
    /// Set together with _preparedEnabled by CaptureBackupAsync on the command-transport path, and
    /// consumed by ApplyAsync, which requires the same transaction and the same Boolean.
    /// </summary>
    private Guid? _preparedTransactionId;
    private bool? _preparedEnabled;
    /// <summary>
    /// Holds the last successful command-transport apply until another apply or a rollback clears
    /// it, or VerifyAsync finds the feature in the opposite state.
    /// </summary>
    private LegacyApplyCompletion? _legacyCompletedApply;
    /// <summary>
    /// Reset variant: it turns the feature back on instead of off, and only
    /// CreateWindowsDefaultReset sets it.
    /// </summary>
    private bool _reset;
    /// <summary>
    /// Backups whose "restore" metadata carries this value are rolled back by HistoricalReader
    /// instead of this instance.
    /// </summary>
    private const string HistoricalCompositeRestore = "exact-composite-reverse-order";

    /// <summary>
    /// Validates the feature, wires the default transports when none are injected, and decides
    /// which detection sources are active.
    /// </summary>
    public MoldsMMAgentTweak(TweakMetadata metadata, string property, string switchName,
        Func<string, CancellationToken, ValueTask<WindowsCommandResult>>? runPowerShell = null,
        Func<TweakExecutionContext, CancellationToken, ValueTask<IReadOnlyDictionary<string, bool>>>? readShared = null,
        Func<string?>? qualificationUnavailableReason = null,
        Func<CancellationToken, ValueTask<MMAgentResourceIdentity>>? readResourceIdentity = null)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // Only these five features are accepted, and the switch must equal the property exactly,
        // so the names placed into PowerShell come from this fixed set.
        if (property is not ("MemoryCompression" or "PageCombining" or "ApplicationLaunchPrefetching"
            or "ApplicationPreLaunch" or "OperationAPI") || !string.Equals(property, switchName, StringComparison.Ordinal))
            throw new ArgumentException("The MMAgent property and switch must identify the same documented Boolean feature.", nameof(switchName));
        // An injected shared reader with the default runner is refused, and so is an identity
        // reader without an injected runner.
        if (readShared is not null && runPowerShell is null)
            throw new ArgumentException("An injected shared reader also requires an injected command runner.", nameof(runPowerShell));
        if (readResourceIdentity is not null && runPowerShell is null)
            throw new ArgumentException("A bound identity reader requires an injected command transport until native qualification exists.", nameof(readResourceIdentity));
        _readResourceIdentity = readResourceIdentity;
        Metadata = metadata;
        _qualificationUnavailableReason = qualificationUnavailableReason;
        _property = property;
        _switchName = switchName;
        // Without an injected runner, commands run in the system Windows PowerShell.
        _runPowerShell = runPowerShell ?? RunWindowsPowerShell;
        _readShared = readShared ?? ReadUnifiedStartupSnapshotAsync;
        // Shared detection applies only to memory compression and page combining, and only with
        // the default runner or an injected shared reader; an injected runner alone keeps
        // detection on fresh reads.
        _useSharedDetection = (runPowerShell is null || readShared is not null)
            && property is "MemoryCompression" or "PageCombining";
        // CIM detection is enabled only with the default transport and no identity reader, so an
        // injected runner is never bypassed by a CIM read.
        _readCim = runPowerShell is null && readResourceIdentity is null ? WindowsMMAgentCimReader.ReadAsync : null;
    }

    public TweakMetadata Metadata { get; }

    internal bool IsPageCombiningCapability => _property == "PageCombining" && _switchName == "PageCombining";

    internal bool IsWindowsDefaultReset => _reset;

    /// <summary>
    /// Assigned after construction; only RollbackAsync consults it, for backups marked with
    /// HistoricalCompositeRestore.
    /// </summary>
    internal ITweak? HistoricalReader { get; set; }

    /// <summary>
    /// Every feature other than page combining maps to the memory compression transport, which also
    /// applies to the receipt check in ReadLegacyBackup for non-reset instances.
    /// </summary>
    private WindowsDefaultResetTransport ResetTransport =>
        _property == "PageCombining"
            ? WindowsDefaultResetTransport.PageCombining
            : WindowsDefaultResetTransport.MemoryCompression;

    private string FeatureLabel => _property == "PageCombining" ? "Page combining" : "Memory compression";

    /// <summary>
    /// Builds a reset twin that turns the same feature back on. It reuses the runner, the
    /// qualification delegate and the CIM reader, and when the original did not use shared
    /// detection, it gets a shared reader that returns null, so the twin falls back to fresh reads.
    /// </summary>
    internal MoldsMMAgentTweak CreateWindowsDefaultReset()
    {
        if (_readResourceIdentity is not null || _property is not ("MemoryCompression" or "PageCombining"))
            throw new NotSupportedException("Only the command-transport memory compression and page combining features have a Windows default reset.");
        // The runner passed here is never null, so the constructor leaves _readCim null and the
        // initializer below copies it from this instance.
        return new MoldsMMAgentTweak(Metadata, _property, _switchName, _runPowerShell,
            _useSharedDetection ? _readShared : static (_, _) => ValueTask.FromResult<IReadOnlyDictionary<string, bool>?>(null),
            _qualificationUnavailableReason)
        {
            _reset = true,
            _readCim = _readCim,
        };
    }

    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        // A bound instance never uses the shared snapshot or CIM; it reads through the
        // identity-bracketed path.
        if (_readResourceIdentity is not null) return await DetectBoundAsync(context, cancellationToken);
        var qualificationFailure = QualificationReason();
        if (qualificationFailure is not null) return TweakDetection.Blocked(qualificationFailure);
        var enabled = await ReadForDetectionAsync(context, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (enabled is null) return TweakDetection.Blocked("Windows Memory Manager state could not be read authoritatively for this MMAgent capability.");
        // The reset variant inverts applicability: enabled is compliant and disabled is
        // applicable, while the fingerprint always names the observed state, not the target.
        if (_reset)
            return enabled.Value ? TweakDetection.AlreadyCompliant(FeatureLabel + " is on, the Windows default.", "enabled")
                : TweakDetection.Applicable(FeatureLabel + " is off; turning it back on restores the Windows default.", "disabled");
        return enabled.Value
            ? TweakDetection.Applicable($"{Metadata.Name} is available.", "enabled")
            : TweakDetection.AlreadyCompliant($"{Metadata.Name} is already disabled.", "disabled");
    }

    public async ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        if (_readResourceIdentity is not null) return await CaptureBoundAsync(context, detection, cancellationToken);
        // Prepared state is cleared first, so a failed capture cannot authorize a later
        // ApplyAsync.
        _preparedTransactionId = null;
        _preparedEnabled = null;
        var qualificationFailure = QualificationReason();
        if (qualificationFailure is not null) throw new InvalidOperationException(qualificationFailure);
        if (context.TransactionId == Guid.Empty) throw new InvalidOperationException("A nonempty transaction identity is required for MMAgent backup.");
        // A fresh command read is used here rather than the snapshot or CIM, so the backup
        // reflects the transport that ApplyAsync will use.
        var enabled = await ReadEnabled(cancellationToken);
        if (enabled is null) throw new InvalidOperationException("The MMAgent state could not be read before backup.");
        // The fingerprint must match the fresh read, and a reset twin also refuses when the
        // feature is already on.
        if (!string.Equals(detection.StateFingerprint, enabled.Value ? "enabled" : "disabled", StringComparison.Ordinal)
            || (_reset && enabled.Value))
            throw new InvalidOperationException("The MMAgent state changed or was not identified before backup.");

        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["scope"] = "Get-MMAgent",
            ["property"] = _property,
        };
        // Reset backups carry receipt metadata, and ReadLegacyBackup requires IsReceipt to agree
        // with the restoring instance's _reset flag.
        if (_reset)
            foreach (var item in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(ResetTransport, FeatureLabel.ToLowerInvariant() + " off"))
                metadata.Add(item.Key, item.Value);
        var backup = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(new MoldsMMAgentBackup(enabled.Value)),
            Metadata = metadata,
        };
        // Cancellation is checked before the prepared fields are set, so a cancelled capture
        // leaves nothing prepared.
        cancellationToken.ThrowIfCancellationRequested();
        _preparedTransactionId = context.TransactionId;
        _preparedEnabled = enabled.Value;
        return backup;
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        if (_readResourceIdentity is not null) return await ApplyBoundAsync(context, detection, cancellationToken);
        var qualificationFailure = QualificationReason();
        // When not qualified, the prepared state is discarded, so a new capture is needed after
        // qualification returns.
        if (qualificationFailure is not null)
        {
            _preparedTransactionId = null;
            _preparedEnabled = null;
            return OperationResult.Blocked(qualificationFailure);
        }
        if (!context.System.IsElevated) return OperationResult.Blocked("Apply blocked before mutation. Administrator rights are required for MMAgent changes.");
        // Only a capture from this same transaction with a recorded Boolean allows the command.
        if (_preparedTransactionId != context.TransactionId || _preparedEnabled is null)
            return OperationResult.Blocked("Apply blocked before mutation. Fresh MMAgent backup preparation is required.");
        // Prepared state and any earlier completion are cleared before reading, so each capture
        // allows at most one command attempt.
        var preparedEnabled = _preparedEnabled.Value;
        _legacyCompletedApply = null;
        _preparedTransactionId = null;
        _preparedEnabled = null;
        var currentEnabled = await ReadEnabled(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // A null read also fails this comparison and blocks the write.
        if (currentEnabled != preparedEnabled) return OperationResult.Blocked("Apply blocked before mutation. MMAgent state became unknown or changed after backup.");
        var action = _reset ? "Enable" : "Disable";
        var result = await RunPowerShell(action + "-MMAgent -" + _switchName + " -ErrorAction Stop", cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Error output counts as failure even with exit code 0, and the command's own text is not
        // returned.
        if (result.ExitCode != 0 || !string.IsNullOrWhiteSpace(result.StandardError))
            return OperationResult.Fail($"The MMAgent command failed (exit code {result.ExitCode} or error output); provider diagnostic text was withheld.");
        // Completion is recorded only after a successful command, and it carries the transaction
        // that VerifyAsync must match.
        _legacyCompletedApply = new LegacyApplyCompletion(context.TransactionId);
        return OperationResult.Ok(_reset ? FeatureLabel + " was turned back on, the Windows default." : $"{Metadata.Name} was applied.");
    }

    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        if (_readResourceIdentity is not null) return await VerifyBoundAsync(context, cancellationToken);
        var qualificationFailure = QualificationReason();
        if (qualificationFailure is not null) return OperationResult.Blocked(qualificationFailure);
        cancellationToken.ThrowIfCancellationRequested();
        var completion = _legacyCompletedApply;
        // Only a completion recorded for this nonempty transaction can be verified.
        if (context.TransactionId == Guid.Empty || completion?.TransactionId != context.TransactionId)
            return OperationResult.Fail("No matching completed MMAgent Apply can be verified.");
        var observedEnabled = await ReadEnabled(cancellationToken);
        // For a disable instance, a read of true is the opposite of the target, so the completion
        // is cleared here and the check below returns the superseded failure. A read of false
        // returns Ok, and a null read reaches the final did-not-report failure; the reference
        // check also fails if another call replaced the completion during the read.
        if (observedEnabled == !_reset && ReferenceEquals(completion, _legacyCompletedApply)) _legacyCompletedApply = null;
        cancellationToken.ThrowIfCancellationRequested();
        if (!ReferenceEquals(completion, _legacyCompletedApply))
            return OperationResult.Fail("The MMAgent Apply completion was superseded or consumed; verification is incomplete.");
        return observedEnabled == _reset
            ? OperationResult.Ok("The MMAgent state and matching completed Apply were verified.")
            : OperationResult.Fail(_reset ? "The MMAgent state did not report enabled." : "The MMAgent state did not report disabled.");
    }

    /// <summary>
    /// Chooses a route from the backup's markers: historical composite restores go to
    /// HistoricalReader; schema 2, or any schema other than 1 on a bound instance, goes to
    /// RestoreBoundAsync; schema 1 takes the command-transport restore below.
    /// </summary>
    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        if (backup is null) throw new InvalidDataException("The MMAgent backup is missing.");
        if (HistoricalReader is not null && backup.Metadata is not null
            && backup.Metadata.TryGetValue("restore", out var historicalMode) && historicalMode == HistoricalCompositeRestore)
            return await HistoricalReader.RollbackAsync(context, backup, CancellationToken.None);
        // An unqualified bound instance still validates a schema-1 backup, so an invalid backup
        // throws rather than being reported as blocked.
        if (_readResourceIdentity is not null && backup.SchemaVersion == 1)
        {
            var failure = QualificationReason();
            if (failure is not null) { ReadLegacyBackup(backup); return OperationResult.Blocked(failure); }
        }
        if (backup.SchemaVersion == 2 || (_readResourceIdentity is not null && backup.SchemaVersion != 1)) return await RestoreBoundAsync(context, backup, cancellationToken);
        // A valid original is preserved even when Windows transport readiness blocks execution.
        MoldsMMAgentBackup previous = new(ReadLegacyBackup(backup));
        if (QualificationReason() is { } reason) return OperationResult.Blocked(reason);
        // Clearing the completion stops VerifyAsync from accepting an apply that this rollback is
        // about to reverse.
        _legacyCompletedApply = null;
        CancellationToken recoveryToken = CancellationToken.None;
        var observedEnabled = await ReadEnabled(recoveryToken);
        if (observedEnabled is null)
            return OperationResult.Blocked("Restore is incomplete: the current MMAgent state could not be read; no change was made.");
        // If the current state equals the original, nothing is written. Otherwise the write goes
        // ahead only when the current state is what this variant writes; for example, original
        // true and current false on a disable instance restores with Enable-MMAgent.
        if (observedEnabled == previous.WasEnabled)
            return await VerifyRecoveryAsync(previous, commandError: null, alreadyOriginal: true);
        // Only the matching release tool may reverse its own write. A changed external state is preserved.
        if (observedEnabled != _reset)
            return OperationResult.Blocked("Restore is incomplete: the MMAgent state changed outside MOLDS; the newer state was preserved.");
        var action = previous.WasEnabled ? "Enable-MMAgent -" + _switchName + " -ErrorAction Stop" : "Disable-MMAgent -" + _switchName + " -ErrorAction Stop";
        string? commandError = null;
        // Command failures are collected rather than thrown, so the independent read in
        // VerifyRecoveryAsync still runs.
        try
        {
            var result = await RunPowerShell(action, recoveryToken);
            if (result.ExitCode != 0 || !string.IsNullOrWhiteSpace(result.StandardError))
                commandError = $"MMAgent restore command failed ({result.ExitCode}) or reported error output; provider diagnostic text was withheld.";
        }
        catch (Exception error)
        {
            commandError = $"MMAgent restore command failed ({error.GetType().Name}).";
        }

        return await VerifyRecoveryAsync(previous, commandError, alreadyOriginal: false);
    }

    /// <summary>
    /// Validates a schema-1 backup for this tweak, feature and variant and returns its original
    /// Boolean; both rollback paths rely on it throwing InvalidDataException.
    /// </summary>
    internal bool ReadLegacyBackup(BackupArtifact backup)
    {
        // Because && binds tighter than ||, a missing property entry is accepted and only a
        // differing one is rejected.
        if (backup is null || backup.SchemaVersion != 1 || backup.TweakId != Metadata.Id
            || backup.Metadata is null || backup.Metadata.TryGetValue("property", out var backupProperty) && backupProperty != _property
            || _reset != WindowsDefaultTransportResetDefinitions.IsReceipt(backup, ResetTransport))
            throw new InvalidDataException("The MMAgent backup schema or identity is invalid.");
        // WasEnabled is read without a property check, and a reset backup must record the feature
        // as off, as CaptureBackupAsync requires.
        if (!TryReadBoolean(backup.PayloadJson, "WasEnabled", out var wasEnabled, null) || _reset && wasEnabled)
            throw new InvalidDataException("The MMAgent backup does not contain an unambiguous original boolean.");
        return wasEnabled;
    }

    private string? QualificationReason()
    {
        var reason = _qualificationUnavailableReason?.Invoke();
        // Null means qualified, and a whitespace-only reason is replaced by a generic one so that
        // it still blocks.
        return reason is null ? null
            : string.IsNullOrWhiteSpace(reason) ? "The MMAgent qualification state is incomplete; changes are unavailable."
            : reason;
    }

    /// <summary>
    /// Combines the command outcome with an independent read; any command error makes the result
    /// Fail, and the read then decides only the explanatory text.
    /// </summary>
    private async ValueTask<OperationResult> VerifyRecoveryAsync(MoldsMMAgentBackup previous, string? commandError, bool alreadyOriginal)
    {
        bool matches;
        // With no command error, the joined message starts with a space that Trim removes, leaving
        // "Independent MMAgent recovery read failed (IOException)." for an IOException.
        try { matches = await MatchesOriginalAsync(previous, CancellationToken.None); }
        catch (Exception error) { return OperationResult.Fail((commandError + " Independent MMAgent recovery read failed (" + error.GetType().Name + ").").Trim()); }
        if (commandError is not null)
        {
            var verification = matches ? "The independent read matches the original; the command failure remains recorded." : "The independent read does not establish the original state.";
            return OperationResult.Fail($"{commandError} {verification}");
        }
        return matches
            ? OperationResult.Ok(alreadyOriginal ? "The exact previous MMAgent state is already present and independently verified." : "The exact previous MMAgent state was restored and independently verified.")
            : OperationResult.Fail("The previous MMAgent state could not be independently verified after restore.");
    }

    /// <summary>
    /// A null read never equals the saved Boolean, so an unreadable state counts as not matching.
    /// </summary>
    private async ValueTask<bool> MatchesOriginalAsync(MoldsMMAgentBackup previous, CancellationToken cancellationToken)
    {
        return await ReadEnabled(cancellationToken) == previous.WasEnabled;
    }

    private static ValueTask<IReadOnlyDictionary<string, bool>?> ReadUnifiedStartupSnapshotAsync(TweakExecutionContext context, CancellationToken cancellationToken)
        => WindowsStartupDetectionSnapshotCoordinator.TryGetMMAgentAsync(context, cancellationToken);

    /// <summary>
    /// Uses the shared snapshot when enabled. A snapshot that exists but lacks this feature yields
    /// null, which DetectAsync reports as Blocked; only a missing snapshot falls back to a fresh
    /// read.
    /// </summary>
    private async ValueTask<bool?> ReadForDetectionAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        if (!_useSharedDetection) return await ReadForDetectionFreshAsync(cancellationToken).ConfigureAwait(false);
        var snapshot = await _readShared(context, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (snapshot is not null) return snapshot.TryGetValue(_property, out var sharedEnabled) ? sharedEnabled : null;
        return await ReadForDetectionFreshAsync(cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask<bool?> ReadForDetectionFreshAsync(CancellationToken cancellationToken)
    {
        // The CIM path is bounded to detection and never accepts diagnostic output from a command.
        if (_readCim is not null && await _readCim(_property, cancellationToken).ConfigureAwait(false) is { } cimEnabled)
            return cimEnabled;
        // A null CIM result falls back to the command read below.
        cancellationToken.ThrowIfCancellationRequested();
        return await ReadEnabled(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Init-only hook that replaces the CIM detection reader, and can also set it to null.
    /// </summary>
    internal Func<string, CancellationToken, ValueTask<bool?>>? CimDetectionReaderForTesting
    {
        init => _readCim = value;
    }

    /// <summary>
    /// The script throws when the property is absent or not a bool, and otherwise emits a compact
    /// JSON object naming the feature; the result counts only with exit code 0, empty error output
    /// and JSON that TryReadBoolean accepts for this feature.
    /// </summary>
    private async ValueTask<bool?> ReadEnabled(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The property name sits inside single quotes in the script; the constructor limits it to
        // five plain names.
        var result = await RunPowerShell(
            "$a=Get-MMAgent -ErrorAction Stop; $p=$a.PSObject.Properties['" + _property + "']; if($null -eq $p -or $p.Value -isnot [bool]){throw 'MMAgent boolean capability is unavailable'}; [pscustomobject]@{property='" + _property + "';enabled=$p.Value} | ConvertTo-Json -Compress",
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // For example, the output {"property":"PageCombining","enabled":false} returns false for a
        // page combining instance and null for a memory compression instance.
        return result.ExitCode == 0 && string.IsNullOrWhiteSpace(result.StandardError) ? TryReadBoolean(result.StandardOutput, "enabled", out var enabled, _property) ? enabled : null : null;
    }

    private ValueTask<WindowsCommandResult> RunPowerShell(string script, CancellationToken cancellationToken) => _runPowerShell(script, cancellationToken);

    /// <summary>
    /// Accepts only a JSON object with exactly one Boolean field named valueName and, when
    /// expectedProperty is given, exactly one string field "property" equal to it; a parse error or
    /// any other shape returns false, with value left false.
    /// </summary>
    private static bool TryReadBoolean(string json, string valueName, out bool value, string? expectedProperty)
    {
        value = false;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            var fields = document.RootElement.EnumerateObject().ToArray();
            // JsonDocument keeps repeated names, so {"enabled":true,"enabled":false} has two
            // matches and is rejected.
            var values = fields.Where(field => field.NameEquals(valueName)).ToArray();
            if (values.Length != 1 || values[0].Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
            // A bounded diagnostic object may carry the provider identifier, but a
            // contradictory identifier still rejects the Boolean.
            if (expectedProperty is not null)
            {
                // The identifier check uses ordinal comparison, so a name that differs only in
                // case is rejected.
                var identifiers = fields.Where(field => field.NameEquals("property")).ToArray();
                if (identifiers.Length != 1 || identifiers[0].Value.ValueKind != JsonValueKind.String
                    || !string.Equals(identifiers[0].Value.GetString(), expectedProperty, StringComparison.Ordinal)) return false;
            }
            value = values[0].Value.GetBoolean();
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Runs powershell.exe from the WindowsPowerShell v1.0 folder of the system directory, with no
    /// profile, no interaction and progress display turned off before the script.
    /// </summary>
    private ValueTask<WindowsCommandResult> RunWindowsPowerShell(string script, CancellationToken cancellationToken) =>
        _runner.RunAsync(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", "$ProgressPreference = 'SilentlyContinue'; " + script],
            cancellationToken);
}
