/*
 * Selects an installed power scheme that the inspector reports as equivalent to a source plan, and
 * can put the previously active scheme back. Calls run Detect, CaptureBackup, Apply and Verify in
 * that order, with Rollback taking a saved artifact. Detect stores the target GUID and source hash
 * that InspectApplicableState later requires. CaptureBackup stores the prepared backup, artifact
 * and transaction id that Apply, Verify and Rollback check against. When the controller implements
 * IContextBoundPowerSchemeController, the artifact carries hashed identities, and apply, verify
 * and restore record intent, head confirmations and observed outcomes through
 * BoundResourceMutationEvidence; otherwise activation is a plain controller call guarded by
 * snapshot and GUID comparisons.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using System.Text.Json;

namespace Molds.Core.Power;

/// <summary>
/// Activates only an installed plan proven, before mutation and after reload, to be the source plan.
/// This singular advanced operation never imports or modifies power plans.
/// </summary>
public sealed partial class InstalledPowerPlanActivationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Written as TweakId into every artifact and required by SavedContext and Rollback, so
    /// changing it makes existing backups fail their identity checks.
    /// </summary>
    public const string Id = "power.activate-installed-equivalent";
    /// <summary>
    /// May be null: DetectAsync then returns Blocked, while preparation, apply and verification
    /// throw InvalidOperationException.
    /// </summary>
    private readonly IPowerPlanDeploymentInspector? _inspector;
    private readonly IActivePowerSchemeController _controller;
    /// <summary>
    /// Set by DetectAsync and compared with _sourceSha256 in InspectApplicableState, so later steps
    /// only proceed while the inspector still reports the target and source that detection saw.
    /// </summary>
    private Guid? _targetSchemeGuid;
    /// <summary>
    /// Prepared state from CaptureBackupAsync, cleared only by a successful matching rollback or by
    /// RetireSelectionReceipt.
    /// </summary>
    private InstalledPowerPlanActivationBackup? _preparedBackup;
    private BackupArtifact? _preparedArtifact;
    private Guid? _preparedTransactionId;
    /// <summary>
    /// Set just before the activation call so a throwing activation still counts as pending; while
    /// true, CaptureBackupAsync refuses and ApplyAsync blocks.
    /// </summary>
    private bool _activationAttempted;
    private string? _sourceSha256;
    /// <summary>
    /// The single resource key under which the evidence records writes, uncertainty, owner
    /// invalidation and outcomes.
    /// </summary>
    private const string SelectionId = "active-power-scheme";
    private const string SelectionContract = "context-bound-selection-v1";
    /// <summary>
    /// Kept from the bound apply so verification and a live restore reuse the same evidence object,
    /// together with the durable parent it was created under.
    /// </summary>
    private BoundResourceMutationEvidence? _selectionEvidence;
    private BackupReference? _selectionEvidenceOriginalBackup;

    public InstalledPowerPlanActivationTweak(
        IPowerPlanDeploymentInspector? inspector,
        IActivePowerSchemeController controller)
    {
        _inspector = inspector;
        // Only the controller is mandatory; its runtime type also decides which of the two
        // execution paths every operation takes.
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        Metadata = new TweakMetadata
        {
            Id = Id,
            Name = "Activate an installed equivalent power plan",
            Description = "Activates exactly one already-installed plan only after its friendly name and every explicit source value match. It never imports, overwrites, modifies, or deletes a plan. Durable selection ownership and recovery after interruption are not yet qualified.",
            Classification = TweakClassification.SafeAndDocumented | TweakClassification.HardwareSpecific,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.ComplexRecovery,
            RequiresRestart = false,
            Evidence = new[]
            {
                "https://learn.microsoft.com/windows/win32/api/powersetting/nf-powersetting-powersetactivescheme",
                "https://learn.microsoft.com/windows/win32/power/managing-power-schemes",
                "Only active-scheme selection is requested. Same-instance preparation is not durable write ownership; current native identity, newest-owner and interrupted exact recovery remain unqualified. Production Apply stays unavailable; historical original selection backups remain readable."
            }
        };
    }

    public TweakMetadata Metadata { get; }

    public ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_inspector is null)
            return ValueTask.FromResult(TweakDetection.Blocked("A source power-plan inspector is required for detection."));
        // Cleared before inspecting so a blocked or failed inspection leaves no target from an
        // earlier detection for later steps to accept.
        _targetSchemeGuid = null;
        _sourceSha256 = null;
        var snapshot = _inspector.Inspect();
        if (snapshot is null || !snapshot.HasConsistentComparison)
            return ValueTask.FromResult(TweakDetection.Blocked("The source and installed power-plan audit requires review."));
        _targetSchemeGuid = snapshot.DeploymentPlan.TargetSchemeGuid;
        _sourceSha256 = snapshot.SourceSha256;
        // Later steps compare this string with a fresh one, so any change in source hash, active
        // GUID, decision or target between detection and use blocks or throws.
        var fingerprint = FormatFingerprint(snapshot);
        // An ActivateInstalledEquivalent decision with a null target does not match its arm and
        // falls through to Blocked.
        var detection = snapshot.DeploymentPlan.Decision switch
        {
            PowerPlanDeploymentDecision.AlreadyActiveEquivalent => TweakDetection.AlreadyCompliant("The explicitly equivalent source plan is already active.", fingerprint),
            PowerPlanDeploymentDecision.ActiveValuesEquivalentDifferentName => TweakDetection.AlreadyCompliant("The active plan already has the same explicit source values; activation is unnecessary.", fingerprint),
            PowerPlanDeploymentDecision.ActivateInstalledEquivalent when snapshot.DeploymentPlan.TargetSchemeGuid is not null => TweakDetection.Applicable("Exactly one explicitly equivalent source plan is installed and can be activated.", fingerprint),
            PowerPlanDeploymentDecision.ImportRequired => TweakDetection.NotApplicable("No installed equivalent can be activated; importing plans is not available in this operation."),
            _ => TweakDetection.Blocked("The installed power-plan inventory is ambiguous or incomplete.")
        };
        return ValueTask.FromResult(detection);
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Stale preparation is discarded only when no activation is pending; with one pending, the
        // throw below leaves the retained backup and artifact intact for rollback.
        if (!_activationAttempted)
        {
            _preparedBackup = null;
            _preparedArtifact = null;
            _preparedTransactionId = null;
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (_activationAttempted)
            throw new InvalidOperationException("Resolve the pending activation before preparing another selection; its original evidence is retained.");
        // Apply and Verify match the stored transaction id against the context, so an empty id is
        // refused here rather than later.
        if (context.TransactionId == Guid.Empty)
            throw new InvalidDataException("Power-plan preparation requires a nonempty transaction identity.");
        var snapshot = InspectApplicableState();
        // The caller's detection must describe exactly the state inspected now; a detection taken
        // before any change yields a different fingerprint and stops preparation.
        if (detection.StateFingerprint != FormatFingerprint(snapshot))
            throw new InvalidOperationException("The preparation does not match the supplied fresh power-plan detection.");
        cancellationToken.ThrowIfCancellationRequested();
        // A second, independent read through the controller must agree with the inspector's active
        // GUID before that GUID is saved as the original.
        if (_controller.GetActiveSchemeGuid() != snapshot.ActiveSchemeGuid)
            throw new InvalidOperationException("The independently observed active selection differs from the inspected original.");
        cancellationToken.ThrowIfCancellationRequested();
        var target = RequireTarget(snapshot);
        // ValidateBackup rejects empty GUIDs, a target equal to the current active scheme, and any
        // source hash that is not 64 hex characters.
        var backup = new InstalledPowerPlanActivationBackup(snapshot.ActiveSchemeGuid, target, snapshot.SourceSha256);
        ValidateBackup(backup);
        // Schema 1 carries three metadata entries; BindSelectionArtifact may raise it to schema 2
        // with five more, giving the eight entries SavedContext demands.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = JsonSerializer.Serialize(backup),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = "current-user-active-power-scheme",
                ["sourceSha256"] = snapshot.SourceSha256,
                ["targetSchemeGuid"] = target.ToString("D")
            }
        };
        cancellationToken.ThrowIfCancellationRequested();
        artifact = BindSelectionArtifact(artifact, backup, context);
        cancellationToken.ThrowIfCancellationRequested();
        _preparedBackup = backup;
        // The stored artifact gets its own dictionary copy, so edits to the returned artifact's
        // metadata do not change what SameArtifact later compares against.
        _preparedArtifact = artifact with
        {
            Metadata = artifact.Metadata.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
        };
        _preparedTransactionId = context.TransactionId;
        _activationAttempted = false;
        return ValueTask.FromResult(artifact);
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // One attempt per preparation: a missing preparation, a different or empty transaction, or
        // an activation already made all block.
        if (_preparedBackup is null || _preparedArtifact is null
            || _preparedTransactionId != context.TransactionId
            || context.TransactionId == Guid.Empty || _activationAttempted)
            return ValueTask.FromResult(OperationResult.Blocked("Apply requires unused power-plan preparation for this transaction."));
        var snapshot = InspectApplicableState();
        var target = RequireTarget(snapshot);
        // Everything saved at preparation must still hold, including a fresh controller read of
        // the active scheme, before any write happens.
        if (detection.StateFingerprint != FormatFingerprint(snapshot)
            || snapshot.ActiveSchemeGuid != _preparedBackup.PreviousActiveSchemeGuid
            || target != _preparedBackup.TargetSchemeGuid
            || !string.Equals(snapshot.SourceSha256, _preparedBackup.SourceSha256, StringComparison.Ordinal)
            || _controller.GetActiveSchemeGuid() != _preparedBackup.PreviousActiveSchemeGuid)
            return ValueTask.FromResult(OperationResult.Blocked("Apply requires a prepared backup and an unchanged active power scheme."));
        // With a context-bound controller the plain Activate call below is not used.
        if (SupportsResourceMutationEvidence)
            return ApplyBoundSelectionAsync(context, detection, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Flag first so that, if Activate throws, the attempt remains recorded and rollback stays
        // possible.
        _activationAttempted = true;
        _controller.Activate(target);
        return ValueTask.FromResult(OperationResult.Ok($"Installed equivalent power scheme {target:D} was selected."));
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var backup = _preparedBackup;
        // Verification is only meaningful after an activation attempt from the same transaction
        // that prepared it.
        if (backup is null || !_activationAttempted || _preparedTransactionId != context.TransactionId
            || context.TransactionId == Guid.Empty)
            return ValueTask.FromResult(OperationResult.Blocked("Verification requires an activation attempt bound to this prepared transaction."));
        var snapshot = (_inspector ?? throw new InvalidOperationException("Power-plan verification requires an inspector."))
            .Inspect();
        // Success needs the target to be active and the inspector to now report
        // AlreadyActiveEquivalent for the same target and source hash; a null or inconsistent
        // snapshot counts as not verified.
        var verified = snapshot is not null && snapshot.HasConsistentComparison
            && snapshot.ActiveSchemeGuid == backup.TargetSchemeGuid
            && snapshot.DeploymentPlan.TargetSchemeGuid == backup.TargetSchemeGuid
            && snapshot.DeploymentPlan.Decision == PowerPlanDeploymentDecision.AlreadyActiveEquivalent
            && string.Equals(snapshot.SourceSha256, backup.SourceSha256, StringComparison.Ordinal);
        // The bound path additionally checks the context-bound selection and confirms the evidence
        // head.
        if (SupportsResourceMutationEvidence)
            return VerifySelectionReceiptAsync(context, backup, verified);
        return ValueTask.FromResult(verified
            ? OperationResult.Ok("The installed equivalent power plan is active and its explicit values were verified.")
            : OperationResult.Fail("The selected power plan did not remain active and explicitly equivalent."));
    }

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Once the controller is context bound, every rollback goes through the bound restore,
        // which blocks schema 1 artifacts instead of reading them.
        if (SupportsResourceMutationEvidence)
            return RestoreBoundSelectionAsync(context, backup);
        if (backup.SchemaVersion != 1 || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal))
            throw new InvalidDataException("The power-plan activation backup identity or schema is unsupported.");
        var original = ParseBackup(backup.PayloadJson);
        ValidateBackup(original);
        // This check applies only when the instance still holds a prepared artifact; a fresh
        // instance accepts any artifact that passes parsing and validation.
        if (_preparedArtifact is not null && !SameArtifact(backup, _preparedArtifact))
            return ValueTask.FromResult(OperationResult.Blocked("The backup is not the exact captured parent of this instance; its prepared or pending evidence was retained."));
        var current = _controller.GetActiveSchemeGuid();
        // Restore only acts on the saved target; a third scheme means another change followed, and
        // it is left as is.
        if (current != original.PreviousActiveSchemeGuid && current != original.TargetSchemeGuid)
            return ValueTask.FromResult(OperationResult.Blocked("A newer external power-plan selection was preserved; the saved selection was not restored."));
        Exception? restoreFault = null;
        // When the saved original is already active, nothing is written and the result is simply
        // read back.
        if (current != original.PreviousActiveSchemeGuid)
        {
            // Read again right before writing so a change since the first read blocks instead of
            // being overwritten.
            if (_controller.GetActiveSchemeGuid() != original.TargetSchemeGuid)
                return ValueTask.FromResult(OperationResult.Blocked("The active power scheme changed during restore; no selection was overwritten."));
            // An activation error is captured rather than thrown so the final state can still be
            // read and reported with it.
            try { _controller.Activate(original.PreviousActiveSchemeGuid); }
            catch (Exception exception) { restoreFault = exception; }
        }
        Guid result;
        try { result = _controller.GetActiveSchemeGuid(); }
        catch (Exception exception)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                (restoreFault is null ? string.Empty : $"Restore activation reported an error ({restoreFault.GetType().Name}). ")
                + $"The final active power scheme could not be acquired ({exception.GetType().Name})."));
        }
        // A reported activation error makes the result Fail even when the final scheme matches the
        // original.
        if (restoreFault is not null)
            return ValueTask.FromResult(OperationResult.Fail(
                $"Restore activation reported an error ({restoreFault.GetType().Name}); "
                + (result == original.PreviousActiveSchemeGuid
                    ? "the final selection matches the saved original, but successful restoration was not established."
                    : "the final selection does not match the saved original.")));
        // Prepared state is cleared only when the original is confirmed and the artifact is the
        // one this instance prepared, which allows a new preparation.
        if (result == original.PreviousActiveSchemeGuid && _preparedArtifact is not null
            && SameArtifact(backup, _preparedArtifact))
        {
            _activationAttempted = false;
            _preparedBackup = null; _preparedArtifact = null; _preparedTransactionId = null;
        }
        return ValueTask.FromResult(result == original.PreviousActiveSchemeGuid
            ? OperationResult.Ok("The exact previous active power scheme was restored and verified.")
            : OperationResult.Fail("The exact previous active power scheme could not be restored."));
    }

    /// <summary>
    /// Throws unless the decision is still ActivateInstalledEquivalent with the source hash and
    /// target stored by the last detection; before any detection the stored values are null, so a
    /// snapshot with a target fails.
    /// </summary>
    private PowerPlanActivationSnapshot InspectApplicableState()
    {
        var snapshot = (_inspector ?? throw new InvalidOperationException("A source power-plan inspector is required."))
            .Inspect();
        if (snapshot is null || !snapshot.HasConsistentComparison
            || snapshot.DeploymentPlan.Decision != PowerPlanDeploymentDecision.ActivateInstalledEquivalent
            || !string.Equals(snapshot.SourceSha256, _sourceSha256, StringComparison.Ordinal)
            || _targetSchemeGuid != snapshot.DeploymentPlan.TargetSchemeGuid)
            throw new InvalidOperationException("The power-plan deployment state changed after detection.");
        return snapshot;
    }

    /// <summary>
    /// Exact identity of two artifacts: EqualsExact also requires the same offset, and the metadata
    /// must match key by key with equal counts; null metadata on either side never matches.
    /// </summary>
    private static bool SameArtifact(BackupArtifact supplied, BackupArtifact acquired)
        => supplied.TweakId == acquired.TweakId && supplied.SchemaVersion == acquired.SchemaVersion
            && supplied.CapturedAtUtc.EqualsExact(acquired.CapturedAtUtc)
            && supplied.PayloadJson == acquired.PayloadJson
            && supplied.Metadata is not null && acquired.Metadata is not null
            && supplied.Metadata.Count == acquired.Metadata.Count
            && supplied.Metadata.All(pair => acquired.Metadata.TryGetValue(pair.Key, out var value)
                && value == pair.Value);
    private static Guid RequireTarget(PowerPlanActivationSnapshot snapshot)
        => snapshot.DeploymentPlan.TargetSchemeGuid
            ?? throw new InvalidOperationException("The installed power-plan target is unavailable.");

    /// <summary>
    /// Reads the payload written by CaptureBackupAsync; a malformed or empty payload is refused
    /// rather than read as an empty original.
    /// </summary>
    private static InstalledPowerPlanActivationBackup ParseBackup(string payloadJson)
    {
        try
        {
            return JsonSerializer.Deserialize<InstalledPowerPlanActivationBackup>(payloadJson)
                ?? throw new InvalidDataException("The power-plan activation backup is missing.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The power-plan activation backup is malformed.", exception);
        }
    }

    /// <summary>
    /// A payload such as equal previous and target GUIDs, or a hash of 63 characters, is refused as
    /// invalid.
    /// </summary>
    private static void ValidateBackup(InstalledPowerPlanActivationBackup backup)
    {
        if (backup.PreviousActiveSchemeGuid == Guid.Empty || backup.TargetSchemeGuid == Guid.Empty
            || backup.PreviousActiveSchemeGuid == backup.TargetSchemeGuid
            || backup.SourceSha256 is null || backup.SourceSha256.Length != 64
            || backup.SourceSha256.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException("The power-plan activation backup is invalid.");
    }

    /// <summary>
    /// Formats as source=&lt;hash&gt;;active=&lt;guid&gt;;decision=&lt;name&gt;;target=&lt;guid or
    /// none&gt;, with GUIDs in hyphenated D format.
    /// </summary>
    private static string FormatFingerprint(PowerPlanActivationSnapshot snapshot)
        => $"source={snapshot.SourceSha256};active={snapshot.ActiveSchemeGuid:D};decision={snapshot.DeploymentPlan.Decision};target={snapshot.DeploymentPlan.TargetSchemeGuid?.ToString("D") ?? "none"}";

    public bool SupportsResourceMutationEvidence
        => _controller is IContextBoundPowerSchemeController;

    /// <summary>
    /// Reads the bound selection twice and requires both reads to be equal and to show the saved
    /// original as active before adding identity metadata.
    /// </summary>
    private BackupArtifact BindSelectionArtifact(
        BackupArtifact artifact,
        InstalledPowerPlanActivationBackup original,
        TweakExecutionContext context)
    {
        if (!SupportsResourceMutationEvidence)
            return artifact;
        var selection = ReadBoundSelection();
        if (selection.ActiveSchemeGuid != original.PreviousActiveSchemeGuid
            || ReadBoundSelection() != selection)
            throw new InvalidDataException("Active-selection identity or state changed during acquisition.");
        // Built on a copy; Add throws if a selection key is already present, so an artifact cannot
        // be bound twice.
        var metadata = artifact.Metadata.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        metadata.Add("selectionContract", SelectionContract);
        metadata.Add("selectionOriginTransaction", context.TransactionId.ToString("D"));
        metadata.Add("selectionExecutionSidSha256", selection.Context.ExecutionSidSha256);
        metadata.Add("selectionAccountDomainSidSha256", selection.Context.AccountDomainSidSha256);
        metadata.Add("selectionResourceIdentitySha256", selection.Context.ResourceIdentitySha256);
        // Schema 2 marks a context-bound artifact; RestoreBoundSelectionAsync accepts nothing
        // else.
        return artifact with { SchemaVersion = 2, Metadata = metadata };
    }

    private PowerSchemeSelectionObservation ReadBoundSelection()
    {
        // A controller without the interface or a null observation both throw, as does an empty
        // active GUID or any identity that fails IdentityHash.
        var controller = _controller as IContextBoundPowerSchemeController;
        var selection = controller?.ObserveSelection()
            ?? throw new InvalidDataException("No acquired active-selection transport exists.");
        if (selection.ActiveSchemeGuid == Guid.Empty
            || selection.Context is null
            || !IdentityHash(selection.Context.ExecutionSidSha256)
            || !IdentityHash(selection.Context.AccountDomainSidSha256)
            || !IdentityHash(selection.Context.ResourceIdentitySha256))
            throw new InvalidDataException("The active-selection observation is incomplete.");
        return selection;
    }

    /// <summary>
    /// Requires exactly 64 uppercase hexadecimal characters; lowercase fails here, while
    /// ValidateBackup's Uri.IsHexDigit accepts both cases.
    /// </summary>
    private static bool IdentityHash(string? value)
        => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// Rebuilds the identity context captured at preparation and proves the artifact is the scope's
    /// verified original.
    /// </summary>
    private static PowerSchemeSelectionContext SavedContext(
        BackupArtifact artifact,
        InstalledPowerPlanActivationBackup original,
        IResourceMutationExecutionScope scope)
    {
        var metadata = artifact.Metadata;
        // Eight entries are exactly the three from capture plus the five from binding; the origin
        // transaction must match the scope's original backup.
        if (artifact.TweakId != Id || artifact.SchemaVersion != 2 || metadata is null || metadata.Count != 8
            || metadata.GetValueOrDefault("scope") != "current-user-active-power-scheme"
            || metadata.GetValueOrDefault("sourceSha256") != original.SourceSha256
            || metadata.GetValueOrDefault("targetSchemeGuid") != original.TargetSchemeGuid.ToString("D")
            || metadata.GetValueOrDefault("selectionContract") != SelectionContract
            || metadata.GetValueOrDefault("selectionOriginTransaction") != scope.OriginalBackup.TransactionId.ToString("D")
            || scope.OriginalBackup.TweakId != Id
            || !SameArtifact(artifact, scope.OriginalArtifact))
            throw new InvalidDataException("The active-selection original is not the exact verified contextual parent.");
        var context = new PowerSchemeSelectionContext(
            metadata.GetValueOrDefault("selectionExecutionSidSha256"),
            metadata.GetValueOrDefault("selectionAccountDomainSidSha256"),
            metadata.GetValueOrDefault("selectionResourceIdentitySha256"));
        if (!IdentityHash(context.ExecutionSidSha256) || !IdentityHash(context.AccountDomainSidSha256)
            || !IdentityHash(context.ResourceIdentitySha256))
            throw new InvalidDataException("Saved selection identities are incomplete.");
        return context;
    }

    private static string ContextHash(PowerSchemeSelectionContext context)
        => PowerSchemeSelectionEvidenceIdentity.Context(context);
    private static string StateHash(Guid active)
        => PowerSchemeSelectionEvidenceIdentity.State(active);
    private static string SelectionHash(PowerSchemeSelectionContext context)
        => PowerSchemeSelectionEvidenceIdentity.Resource(context);

    /// <summary>
    /// One mutation spec for SelectionId, from the state hash of the previous scheme to that of the
    /// target, under the saved context's hashes.
    /// </summary>
    private static BoundResourceMutationEvidence CreateSelectionEvidence(
        IResourceMutationExecutionScope scope,
        PowerSchemeSelectionContext context,
        InstalledPowerPlanActivationBackup original)
        => new(scope, Id, ContextHash(context), SelectionHash(context), new[]
        {
            new BoundResourceMutationSpec(SelectionId, SelectionHash(context),
                StateHash(original.PreviousActiveSchemeGuid), StateHash(original.TargetSchemeGuid))
        });

    /// <summary>
    /// Invalidates the latest known owner when the context differs, when the active scheme is
    /// neither previous nor target, or when verifying and the target is not active; it still
    /// returns the read so callers decide the outcome.
    /// </summary>
    private async ValueTask<PowerSchemeSelectionObservation> ReadSelectionForAttemptAsync(
        BoundResourceMutationEvidence evidence,
        PowerSchemeSelectionContext expected,
        InstalledPowerPlanActivationBackup original,
        bool verifyingApplied = false)
    {
        var read = ReadBoundSelection();
        if (read.Context != expected ||
            (read.ActiveSchemeGuid != original.PreviousActiveSchemeGuid &&
             read.ActiveSchemeGuid != original.TargetSchemeGuid) ||
            (verifyingApplied && read.ActiveSchemeGuid != original.TargetSchemeGuid))
            await evidence.InvalidateLatestKnownOwnerAsync(SelectionId).ConfigureAwait(false);
        return read;
    }
    /// <summary>
    /// Throws unless the context matches and the active scheme is exactly the given one; owner
    /// invalidation has already happened inside the read when applicable.
    /// </summary>
    private async ValueTask RequireSelectionAsync(
        BoundResourceMutationEvidence evidence,
        PowerSchemeSelectionContext expected,
        InstalledPowerPlanActivationBackup original,
        Guid active)
    {
        var read = await ReadSelectionForAttemptAsync(evidence, expected, original).ConfigureAwait(false);
        if (read.Context != expected || read.ActiveSchemeGuid != active)
            throw new InvalidDataException("The acquired selection context or state has changed.");
    }

    private async ValueTask<OperationResult> ApplyBoundSelectionAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken token)
    {
        var scope = context.ResourceMutations;
        // The scope's original backup must belong to this transaction, tying the attempt to the
        // durable parent of the current run.
        if (scope is null || _preparedArtifact is null || _preparedBackup is null
            || scope.OriginalBackup.TransactionId != context.TransactionId)
            return OperationResult.Blocked("Contextual selection requires the existing verified durable parent scope.");
        var original = _preparedBackup;
        var acquired = SavedContext(_preparedArtifact, original, scope);
        var evidence = CreateSelectionEvidence(scope, acquired, original);
        // Stored before any write so verification and a live restore can find this evidence even
        // if a later step fails.
        _selectionEvidence = evidence;
        _selectionEvidenceOriginalBackup = scope.OriginalBackup;
        try
        {
            // Intent is persisted first, then equivalence is re-inspected, because state may have
            // changed while the intent was being written.
            await evidence.BeginWriteAsync(SelectionId, token).ConfigureAwait(false);
            if (FormatFingerprint(InspectApplicableState()) != detection.StateFingerprint)
                throw new InvalidDataException("Installed-plan equivalence changed during intent persistence.");
            // Two read-and-confirm rounds must both show the original active before the write.
            await RequireSelectionAsync(evidence, acquired, original, original.PreviousActiveSchemeGuid).ConfigureAwait(false);
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            await RequireSelectionAsync(evidence, acquired, original, original.PreviousActiveSchemeGuid).ConfigureAwait(false);
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Flag set before activation for the same reason as in the plain path: a throwing
            // activation still leaves a pending attempt.
            _activationAttempted = true;
            ((IContextBoundPowerSchemeController)_controller).ActivateSelection(
                original.TargetSchemeGuid, acquired);
            // The target must be read back under the same context before the applied state is
            // recorded.
            await RequireSelectionAsync(evidence, acquired, original, original.TargetSchemeGuid).ConfigureAwait(false);
            await evidence.ObserveAppliedAsync(SelectionId, ContextHash(acquired), SelectionHash(acquired),
                StateHash(original.TargetSchemeGuid)).ConfigureAwait(false);
            return OperationResult.Ok("The acquired active selection was independently observed and durably recorded.");
        }
        catch (Exception operation)
        {
            // Any failure first marks the selection uncertain, then the original exception is
            // rethrown; if marking also fails, both go into one AggregateException.
            try { await evidence.MarkUncertainAsync([SelectionId]).ConfigureAwait(false); }
            catch (Exception uncertain) { throw new AggregateException("Selection operation and uncertainty persistence failed.", operation, uncertain); }
            throw;
        }
    }

    private async ValueTask<OperationResult> RestoreBoundSelectionAsync(
        TweakExecutionContext context,
        BackupArtifact artifact)
    {
        // Blocks without a scope, for non-schema-2 artifacts, and for an artifact differing from
        // the one this instance prepared.
        if (!SupportsResourceMutationEvidence || context.ResourceMutations is not { } scope
            || artifact.SchemaVersion != 2
            || (_preparedArtifact is not null && !SameArtifact(artifact, _preparedArtifact)))
            return OperationResult.Blocked("Contextual recovery requires its exact durable parent and acquired resource transport; legacy backups are not upgraded.");
        var original = ParseBackup(artifact.PayloadJson);
        ValidateBackup(original);
        // A retained attempt may only be resolved under the exact parent it was applied under.
        if (_selectionEvidenceOriginalBackup is { } expectedParent && scope.OriginalBackup != expectedParent)
            return OperationResult.Blocked("Recovery requires the exact full durable parent of this retained selection attempt.");
        var acquired = SavedContext(artifact, original, scope);
        // A live attempt is one activated by this instance under the same parent and artifact;
        // only then is its evidence reused instead of created fresh.
        var liveAttempt = _activationAttempted && _selectionEvidence is not null
            && _selectionEvidenceOriginalBackup == scope.OriginalBackup
            && _preparedArtifact is not null && SameArtifact(artifact, _preparedArtifact);
        var evidence = liveAttempt ? _selectionEvidence! : CreateSelectionEvidence(scope, acquired, original);
        var current = await ReadSelectionForAttemptAsync(evidence, acquired, original).ConfigureAwait(false);
        if (current.Context != acquired)
            return OperationResult.Blocked("A changed account or resource context was preserved.");
        // The original is already active: it is recorded as observed without a restore write, and
        // the attempt state is retired.
        if (current.ActiveSchemeGuid == original.PreviousActiveSchemeGuid)
        {
            await RequireSelectionAsync(evidence, acquired, original, original.PreviousActiveSchemeGuid).ConfigureAwait(false);
            await evidence.ObserveCurrentOriginalAsync(SelectionId, ContextHash(acquired), SelectionHash(acquired),
                StateHash(original.PreviousActiveSchemeGuid), false).ConfigureAwait(false);
            RetireSelectionReceipt();
            return OperationResult.Ok("The saved selection was independently observed without a restore write; its resource receipt was closed.");
        }
        // A third scheme belongs to someone else, so the original is not forced back.
        if (current.ActiveSchemeGuid != original.TargetSchemeGuid)
            return OperationResult.Blocked("The external selection was preserved; the saved original remains unresolved.");
        // Restoring needs either a completed owner in the evidence or, for a live attempt, an
        // acknowledged live restore; neither means Blocked.
        var completedOwner = await evidence.CanRestoreAsync(SelectionId, ContextHash(acquired), SelectionHash(acquired),
            StateHash(current.ActiveSchemeGuid)).ConfigureAwait(false);
        if (!completedOwner
            && (!liveAttempt || !await evidence.AcknowledgeLiveRestoreAsync(SelectionId, ContextHash(acquired),
                SelectionHash(acquired), StateHash(current.ActiveSchemeGuid)).ConfigureAwait(false)))
            return OperationResult.Blocked("No current completed owner or exact retained live selection attempt authorizes restoration.");
        try
        {
            // Only the completed-owner path records a restore start; the live path relies on the
            // acknowledgement obtained above.
            if (completedOwner)
                await evidence.BeginRestoreAsync(SelectionId, ContextHash(acquired), SelectionHash(acquired),
                    StateHash(current.ActiveSchemeGuid)).ConfigureAwait(false);
            // As in apply, two read-and-confirm rounds must show the target active before writing
            // the original back.
            await RequireSelectionAsync(evidence, acquired, original, original.TargetSchemeGuid).ConfigureAwait(false);
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            await RequireSelectionAsync(evidence, acquired, original, original.TargetSchemeGuid).ConfigureAwait(false);
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            ((IContextBoundPowerSchemeController)_controller).ActivateSelection(
                original.PreviousActiveSchemeGuid, acquired);
            await RequireSelectionAsync(evidence, acquired, original, original.PreviousActiveSchemeGuid).ConfigureAwait(false);
            await evidence.ObserveOriginalAsync(SelectionId, ContextHash(acquired), SelectionHash(acquired),
                StateHash(original.PreviousActiveSchemeGuid)).ConfigureAwait(false);
            RetireSelectionReceipt();
            return OperationResult.Ok("The exact acquired selection was restored, independently observed and durably recorded.");
        }
        catch (Exception operation)
        {
            // Failure handling matches apply: mark uncertain, then rethrow or aggregate both
            // failures.
            try { await evidence.MarkUncertainAsync([SelectionId]).ConfigureAwait(false); }
            catch (Exception uncertain) { throw new AggregateException("Selection restore and uncertainty persistence failed.", operation, uncertain); }
            throw;
        }
    }

    /// <summary>
    /// Clears every per-attempt field so a new preparation can run.
    /// </summary>
    private void RetireSelectionReceipt()
    {
        _activationAttempted = false;
        _preparedBackup = null; _preparedArtifact = null; _preparedTransactionId = null;
        _selectionEvidence = null; _selectionEvidenceOriginalBackup = null;
    }

    private async ValueTask<OperationResult> VerifySelectionReceiptAsync(
        TweakExecutionContext context,
        InstalledPowerPlanActivationBackup original,
        bool explicitEquivalenceVerified)
    {
        // Needs the evidence and parent retained from this instance's apply, matching the current
        // scope.
        if (_selectionEvidence is not { } evidence || _preparedArtifact is null
            || context.ResourceMutations is not { } scope || _selectionEvidenceOriginalBackup != scope.OriginalBackup)
            return OperationResult.Blocked("The matching contextual selection receipt is unavailable.");
        var acquired = SavedContext(_preparedArtifact, original, scope);
        var selection = await ReadSelectionForAttemptAsync(evidence, acquired, original, true).ConfigureAwait(false);
        // Both the independent equivalence check and the context-bound read must hold; either
        // failing gives Fail.
        if (selection.Context != acquired || selection.ActiveSchemeGuid != original.TargetSchemeGuid || !explicitEquivalenceVerified)
            return OperationResult.Fail("The acquired active selection or explicit installed equivalence changed after activation.");
        // The head is confirmed only after all checks pass, so a failed verification leaves it
        // unconfirmed.
        await evidence.ConfirmHeadAsync().ConfigureAwait(false);
        return OperationResult.Ok("Installed equivalence, acquired active selection and its acknowledged durable resource head were verified.");
    }
}
