/*
 * Detects, backs up, applies, verifies and rolls back one bounded set of local-machine Registry
 * values through a LocalMachineRegistryPreferenceGroupStore. A second, larger store may be kept
 * only for parsing older rollback payloads. Apply writes only after CaptureBackupAsync has left a
 * one-shot preparation for the same transaction: the backup JSON, a fingerprint, the transaction
 * id and the machine context. Every step re-reads the values and compares a fingerprint built from
 * the values plus a hash of the machine context, so a change in between blocks the write. When
 * WSUS resource evidence is switched on, Capture, Apply, Verify and Rollback route to a separate
 * path. That path records per-value write and restore intents in a BoundResourceMutationEvidence
 * ledger and keeps attempt and completion flags across calls. Rollback keeps a per-receipt set of
 * retired targets and reports success only after an independent final capture.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Recovery;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// One preference transaction over a bounded set of explicit local-machine values.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class LocalMachineRegistryPreferenceTweak
    : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Primary store. Every detection, capture, software write and WSUS per-value write goes
    /// through it, and its SelectedTargets order decides the WSUS write order.
    /// </summary>
    private readonly LocalMachineRegistryPreferenceGroupStore _store;
    /// <summary>
    /// Consulted only by rollback, and only after the primary store's Parse throws
    /// InvalidDataException. The constructor requires it to be a strictly larger inventory over the
    /// same keys and context mode.
    /// </summary>
    private readonly LocalMachineRegistryPreferenceGroupStore? _historicalRestoreStore;
    /// <summary>
    /// When this returns true, detection reports AlreadyCompliant with a force-deny fingerprint
    /// suffix. Backup and Apply refuse to proceed in that case, so no write is prepared while
    /// external control holds the state.
    /// </summary>
    private readonly Func<bool>? _isDesiredByExternalControl;
    /// <summary>
    /// A non-blank reason gives NotApplicable in detection and Blocked in software Apply and
    /// Verify, and it throws in software backup. A whitespace-only reason counts as no reason on
    /// the software path, but WsusEligibilityBlocker turns it into a blocker.
    /// </summary>
    private readonly Func<string?>? _unsupportedReasonProvider;
    /// <summary>
    /// Null means qualified. Any other string blocks every operation, and blank strings are
    /// replaced by a default message in QualificationUnavailableReason.
    /// </summary>
    private readonly Func<string?>? _qualificationUnavailableReasonProvider;
    /// <summary>
    /// Runs only during preference rollback, and only when GeneralSafeActionPolicy asks to compare
    /// before restore; a non-null result is returned in place of any write.
    /// </summary>
    private readonly Func<LocalMachineRegistryPreferenceState, OperationResult?>? _manualRestorePreflight;
    /// <summary>
    /// Overrides both the compliant and the applicable detection message; it receives the captured
    /// state and the computed desired flag.
    /// </summary>
    private readonly Func<LocalMachineRegistryPreferenceState, bool, string>? _detectionMessageProvider;
    /// <summary>
    /// Its presence enables the legacy branch in RollbackPreferenceAsync for schema-1 backups whose
    /// metadata is not exactly the single scope entry; it is expected to throw when the backup is
    /// unacceptable.
    /// </summary>
    private readonly Action<BackupArtifact>? _validateLegacyBackup;
    private readonly string _compliantMessage;
    private readonly string _applicableMessage;
    private readonly string _appliedMessage;
    /// <summary>
    /// The four prepared fields form one unit. They are cleared together at the start of software
    /// backup, at the start of software Apply and by RetirePreparation, and they are set together
    /// only at the successful end of CaptureSoftwareBackupAsync.
    /// </summary>
    private string? _preparedPayload;
    private string? _preparedFingerprint;
    private Guid _preparedTransactionId;
    private LocalMachineRegistryPreferenceContext? _preparedRegistryContext;
    /// <summary>
    /// Set only by WithNativeWsusResourceEvidence; it selects the native contract name, artifact
    /// schema 4 instead of 3, the "Native" context transport, and routes schema-1 and schema-2
    /// rollbacks to _wsusLegacyRecovery.
    /// </summary>
    private bool _wsusNativeComposition;
    /// <summary>
    /// Assigned together with _wsusNativeComposition, so it is non-null whenever RollbackAsync
    /// takes the native legacy branch.
    /// </summary>
    private LocalMachineRegistryPreferenceTweak? _wsusLegacyRecovery;
    /// <summary>
    /// Routes CaptureBackupAsync, ApplyAsync, VerifyAsync and RollbackAsync to the WSUS methods; it
    /// is set only by the two With… builders after ValidateWsusResourceSelection succeeds.
    /// </summary>
    private bool _wsusResourceEvidence;
    /// <summary>
    /// Set by a successful WSUS capture and cleared on entry to ApplyWsusAsync, so one capture
    /// authorizes at most one WSUS Apply.
    /// </summary>
    private bool _wsusPreparationAvailable;
    /// <summary>
    /// Set before the first write intent of a changed value. While set, a new WSUS capture throws;
    /// only a restore that matches the verified original clears it.
    /// </summary>
    private bool _wsusAttempted;
    /// <summary>
    /// Set only when ApplyWsusAsync finishes with the desired final pair; VerifyWsusAsync requires
    /// it together with _wsusAttempted.
    /// </summary>
    private bool _wsusCompleted;
    /// <summary>
    /// The artifact, parsed original and evidence of the current WSUS preparation; restore compares
    /// against them to decide whether live outputs and flags may be reset.
    /// </summary>
    private BackupArtifact? _wsusArtifact;
    private WsusSaved? _wsusSaved;
    private BoundResourceMutationEvidence? _wsusEvidence;

    /// <summary>
    /// Public entry point that wraps the target collection in a new store and forwards every option
    /// to the internal constructor.
    /// </summary>
    public LocalMachineRegistryPreferenceTweak(
        TweakMetadata metadata,
        IReadOnlyCollection<LocalMachineRegistryPreferenceTarget> targets,
        string compliantMessage,
        string applicableMessage,
        string appliedMessage,
        Func<bool>? isDesiredByExternalControl = null,
        Func<string?>? unsupportedReasonProvider = null,
        Func<LocalMachineRegistryPreferenceState, OperationResult?>? manualRestorePreflight = null,
        Func<LocalMachineRegistryPreferenceState, bool, string>? detectionMessageProvider = null,
        Func<string?>? qualificationUnavailableReasonProvider = null,
        LocalMachineRegistryPreferenceGroupStore? historicalRestoreStore = null,
        Action<BackupArtifact>? validateLegacyBackup = null)
        : this(metadata, new LocalMachineRegistryPreferenceGroupStore(targets),
            compliantMessage, applicableMessage, appliedMessage,
            isDesiredByExternalControl, unsupportedReasonProvider,
            manualRestorePreflight, detectionMessageProvider,
            qualificationUnavailableReasonProvider, historicalRestoreStore,
            validateLegacyBackup)
    {
    }

    /// <summary>
    /// Validates the historical store against the current one before anything else is assigned, so
    /// an inconsistent pair never yields an instance.
    /// </summary>
    internal LocalMachineRegistryPreferenceTweak(
        TweakMetadata metadata,
        LocalMachineRegistryPreferenceGroupStore store,
        string compliantMessage,
        string applicableMessage,
        string appliedMessage,
        Func<bool>? isDesiredByExternalControl = null,
        Func<string?>? unsupportedReasonProvider = null,
        Func<LocalMachineRegistryPreferenceState, OperationResult?>? manualRestorePreflight = null,
        Func<LocalMachineRegistryPreferenceState, bool, string>? detectionMessageProvider = null,
        Func<string?>? qualificationUnavailableReasonProvider = null,
        LocalMachineRegistryPreferenceGroupStore? historicalRestoreStore = null,
        Action<BackupArtifact>? validateLegacyBackup = null)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _historicalRestoreStore = historicalRestoreStore;
        _validateLegacyBackup = validateLegacyBackup;
        if (historicalRestoreStore is not null)
        {
            // A historical recovery inventory must be a larger superset of the
            // current targets within the same context and key scope.
            var current = store.DescribeTargets();
            var former = historicalRestoreStore.DescribeTargets();
            // Worked case: current targets A and B under key K. Former must have the same
            // HasContext, at least three targets, contain A and B by identity, and put every
            // target on a scope and path that some current target uses (path compared
            // case-insensitively). A former value C under K passes; one under another key fails.
            if (store.HasContext != historicalRestoreStore.HasContext
                || former.Count <= current.Count
                || current.Any(target => !former.Any(old => old.Identity == target.Identity))
                || former.Any(old => !current.Any(target =>
                    old.Scope == target.Scope
                    && old.Path.Equals(target.Path, StringComparison.OrdinalIgnoreCase))))
            {
                // Thrown from the constructor, so a mismatched historical inventory fails at
                // composition time rather than during a rollback.
                throw new InvalidDataException(
                    "Historical preference recovery must be a frozen larger inventory within the same key and context scope.");
            }
        }
        _compliantMessage = compliantMessage;
        _applicableMessage = applicableMessage;
        _appliedMessage = appliedMessage;
        _isDesiredByExternalControl = isDesiredByExternalControl;
        _unsupportedReasonProvider = unsupportedReasonProvider;
        _qualificationUnavailableReasonProvider = qualificationUnavailableReasonProvider;
        _manualRestorePreflight = manualRestorePreflight;
        _detectionMessageProvider = detectionMessageProvider;
    }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// Optional recovery route for schema-1 artifacts without the canonical
    /// scope metadata, invoked after the legacy validation has passed.
    /// </summary>
    internal Func<TweakExecutionContext, BackupArtifact, CancellationToken, ValueTask<OperationResult>>? LegacyRecovery { get; init; }

    /// <summary>
    /// When set, UnauthorizedAccessException or SecurityException from the software write becomes a
    /// Fail with this text; when null, those exceptions propagate unchanged.
    /// </summary>
    internal string? WriteRefusedMessage { get; init; }

    /// <summary>
    /// Detection consults this only when a change is still needed, while software Apply consults it
    /// unconditionally.
    /// </summary>
    internal Func<bool>? WriteProtection { get; init; }
    internal string? WriteProtectedMessage { get; init; }

    /// <summary>
    /// Maps the provider result. Null stays null and means no block, and non-blank text is returned
    /// as is. For example, "" or "  " becomes the default incomplete-qualification message, so a
    /// blank answer still blocks.
    /// </summary>
    private string? QualificationUnavailableReason()
    {
        string? reason = _qualificationUnavailableReasonProvider?.Invoke();
        return reason is null || !string.IsNullOrWhiteSpace(reason)
            ? reason
            : "Local-machine preference qualification is incomplete. No value will be changed.";
    }

    /// <summary>
    /// Unions the ownership targets of both stores and removes duplicate identities
    /// case-insensitively. DistinctBy keeps the first occurrence, so the current store's entry wins
    /// over the historical one.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)
        => _store.DescribeOwnershipTargets().Concat(
            _historicalRestoreStore?.DescribeOwnershipTargets() ?? [])
            .DistinctBy(target => target.Identity, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// The fingerprint joins the captured values with the context hash. External control that
    /// already holds the wanted state adds a force-deny suffix, which no backup fingerprint carries;
    /// a write-protected value that still needs the change is blocked before any backup.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Qualification is checked before support, so an unqualified tweak reports Blocked even
        // when it would also be NotApplicable.
        string? blocked = QualificationUnavailableReason();
        if (blocked is not null)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(blocked));
        }
        string? reason = _unsupportedReasonProvider?.Invoke();
        if (!string.IsNullOrWhiteSpace(reason))
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable(reason));
        }

        // The context may be null for a store without context; the fingerprint then carries no
        // ";context=" suffix.
        var registryContext = _store.ReadContext();
        var state = _store.Capture(registryContext);
        // Returns null for every tweak except the IPv4 preset; for that preset it may also throw
        // when the snapshot selects other values.
        string? ipv4CandidateBlock = Ipv4CandidateUnavailableReason(state);
        if (ipv4CandidateBlock is not null)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(ipv4CandidateBlock));
        }
        bool externalControlDesired = _isDesiredByExternalControl?.Invoke() ?? false;
        // External control alone makes the state count as desired, so write protection below is
        // skipped and AlreadyCompliant is reported.
        bool desired = _store.IsDesired(state) || externalControlDesired;
        // Write protection matters only when a change is still needed; a protected value that
        // already matches is reported compliant.
        if (!desired && (WriteProtection?.Invoke() ?? false))
        {
            return ValueTask.FromResult(TweakDetection.Blocked(
                WriteProtectedMessage ?? "Windows protects this policy value, so MOLDS cannot set it."));
        }
        // Example: values hash "F" with context hash "H" give "F;context=H"; under external
        // control this becomes "F;context=H;external-policy=force-deny". Backup and Apply then
        // fail their exact fingerprint comparison.
        string fingerprint = externalControlDesired
            ? Fingerprint(state, registryContext) + ";external-policy=force-deny"
            : Fingerprint(state, registryContext);
        // The provider sees the combined desired flag, including external control, and falls back
        // to the fixed messages only when it is absent or returns null.
        string message = _detectionMessageProvider?.Invoke(state, desired)
            ?? (desired ? _compliantMessage : _applicableMessage);
        return ValueTask.FromResult(desired
            ? TweakDetection.AlreadyCompliant(message, fingerprint)
            : TweakDetection.Applicable(message, fingerprint));
    }

    /// <summary>
    /// Chooses the WSUS or software path by the evidence flag; the flag is fixed once a With…
    /// builder has run.
    /// </summary>
    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
        => _wsusResourceEvidence
            ? ApplyWsusAsync(context, detection, cancellationToken)
            : ApplySoftwareAsync(context, detection, cancellationToken);

    /// <summary>
    /// The preparation is consumed before any check, so it serves one Apply at most. The values
    /// written come from the payload serialized into the backup, under the context acquired at
    /// backup, and only while a fresh capture still has the detected fingerprint.
    /// </summary>
    private ValueTask<OperationResult> ApplySoftwareAsync(
        TweakExecutionContext context, TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // The preparation is copied to locals and cleared before any check. Every return below,
        // including Blocked results and exceptions, leaves no reusable preparation, and a second
        // Apply without a new backup is blocked.
        string? preparedPayload = _preparedPayload;
        string? preparedFingerprint = _preparedFingerprint;
        Guid preparedTransactionId = _preparedTransactionId;
        LocalMachineRegistryPreferenceContext? preparedRegistryContext = _preparedRegistryContext;
        _preparedPayload = null;
        _preparedFingerprint = null;
        _preparedTransactionId = Guid.Empty;
        _preparedRegistryContext = null;
        cancellationToken.ThrowIfCancellationRequested();
        // Only AlreadyCompliant and Applicable detections are admissible; for example, a
        // NotApplicable or Blocked detection stops here.
        if (detection.Applicability is not (Applicability.AlreadyCompliant or Applicability.Applicable))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply requires an admissible detection; preparation was consumed without reading or writing the preference."));
        }
        string? blocked = QualificationUnavailableReason();
        if (blocked is not null)
        {
            return ValueTask.FromResult(OperationResult.Blocked(blocked));
        }
        string? reason = _unsupportedReasonProvider?.Invoke();
        if (!string.IsNullOrWhiteSpace(reason))
        {
            return ValueTask.FromResult(OperationResult.Blocked("Apply blocked before mutation. " + reason));
        }
        // Unlike detection, this check ignores whether the state is already desired, so Apply on a
        // protected value is always blocked.
        if (WriteProtection?.Invoke() ?? false)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                WriteProtectedMessage ?? "Windows protects this policy value, so MOLDS cannot set it."));
        }
        // Requires a payload, a non-empty transaction id and the same transaction as the backup. A
        // backup taken in transaction T1 therefore cannot be applied in T2.
        if (preparedPayload is null || context.TransactionId == Guid.Empty
            || preparedTransactionId != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "No unused local-machine preference backup is bound to this transaction."));
        }

        // Called with the context saved at backup, before the fresh capture, so both the capture
        // and the write use that context rather than a newly read one.
        _store.EnsureContext(preparedRegistryContext);
        var current = _store.Capture(preparedRegistryContext);
        // The IPv4 check runs again on the fresh capture, because the bitmap may have changed
        // since backup.
        string? ipv4CandidateBlock = Ipv4CandidateUnavailableReason(current);
        if (ipv4CandidateBlock is not null)
        {
            return ValueTask.FromResult(OperationResult.Blocked(ipv4CandidateBlock));
        }
        // Three-way agreement: the backup fingerprint, the detection fingerprint and a fresh
        // fingerprint must all be identical, and external control must not have appeared. A
        // force-deny detection can never pass because its suffix is absent from the other two.
        if (!string.Equals(preparedFingerprint, detection.StateFingerprint, StringComparison.Ordinal)
            || !string.Equals(detection.StateFingerprint, Fingerprint(current, preparedRegistryContext), StringComparison.Ordinal)
            || (_isDesiredByExternalControl?.Invoke() ?? false))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The local-machine preference snapshot, backup, transaction or external control changed before Apply."));
        }
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The store receives the state parsed from the backup payload, not the fresh capture.
            // The fingerprint check above ties the two to the same values, and the token is passed
            // so the store can observe cancellation.
            _store.Apply(_store.Parse(preparedPayload), cancellationToken, preparedRegistryContext);
        }
        catch (Exception ex) when (WriteRefusedMessage is not null
            && ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return ValueTask.FromResult(OperationResult.Fail(WriteRefusedMessage));
        }
        return ValueTask.FromResult(OperationResult.Ok(_appliedMessage));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
        => _wsusResourceEvidence
            ? CaptureWsusBackupAsync(context, detection, cancellationToken)
            : CaptureSoftwareBackupAsync(context, detection, cancellationToken);

    private ValueTask<BackupArtifact> CaptureSoftwareBackupAsync(
        TweakExecutionContext context, TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Clearing first means a failed or cancelled backup leaves no preparation from an earlier
        // backup for Apply to use.
        _preparedPayload = null;
        _preparedFingerprint = null;
        _preparedTransactionId = Guid.Empty;
        _preparedRegistryContext = null;
        cancellationToken.ThrowIfCancellationRequested();
        if (detection.Applicability is not (Applicability.AlreadyCompliant or Applicability.Applicable))
        {
            throw new InvalidOperationException("An admissible detection is required before preference backup.");
        }
        // An empty transaction id is rejected because Apply binds the preparation to this id and
        // itself refuses Guid.Empty.
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException("A fresh transaction identity is required before preference backup.");
        }

        string? backupBlocked = QualificationUnavailableReason();
        if (backupBlocked is not null)
        {
            throw new InvalidOperationException(backupBlocked);
        }
        string? reason = _unsupportedReasonProvider?.Invoke();
        if (!string.IsNullOrWhiteSpace(reason))
        {
            throw new InvalidOperationException(reason);
        }
        // Backup reads its own context and capture rather than trusting the detection, then
        // requires the same fingerprint.
        var registryContext = _store.ReadContext();
        var state = _store.Capture(registryContext);
        string? ipv4CandidateBlock = Ipv4CandidateUnavailableReason(state);
        if (ipv4CandidateBlock is not null)
        {
            throw new InvalidOperationException(ipv4CandidateBlock);
        }
        // No force-deny suffix is added here, so a detection taken under external control would
        // also mismatch; external control is checked directly as well.
        string fingerprint = Fingerprint(state, registryContext);
        if ((_isDesiredByExternalControl?.Invoke() ?? false)
            || !string.Equals(detection.StateFingerprint, fingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The local-machine preference state or external control changed before backup.");
        }

        // The "scope" entry is always present and "registry-context" only for contextual stores.
        // Rollback relies on exactly this shape to recognise schema-1 receipts.
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["scope"] = "LocalMachineRegistryPreferences"
        };
        if (registryContext is not null)
        {
            metadata["registry-context"] = registryContext.Serialize();
        }

        // Schema 1 means no saved context and schema 2 means a serialized context in metadata;
        // RollbackPreferenceAsync reads a context only for schema 2.
        var backup = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = registryContext is null ? 1 : 2,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(state),
            Metadata = metadata
        };
        // Cancellation is checked before the preparation is stored, so a cancelled backup returns
        // no artifact and leaves nothing for Apply.
        cancellationToken.ThrowIfCancellationRequested();
        // The preparation stores the exact serialized payload that goes into the backup, so Apply
        // writes from the same bytes that were persisted.
        _preparedPayload = backup.PayloadJson;
        _preparedFingerprint = fingerprint;
        _preparedTransactionId = context.TransactionId;
        _preparedRegistryContext = registryContext;
        return ValueTask.FromResult(backup);
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
        => _wsusResourceEvidence
            ? VerifyWsusAsync(context, detection, cancellationToken)
            : VerifySoftwareAsync(context, detection, cancellationToken);

    private ValueTask<OperationResult> VerifySoftwareAsync(
        TweakExecutionContext context, TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string? blocked = QualificationUnavailableReason();
        if (blocked is not null)
        {
            return ValueTask.FromResult(OperationResult.Blocked(blocked));
        }
        string? reason = _unsupportedReasonProvider?.Invoke();
        if (!string.IsNullOrWhiteSpace(reason))
        {
            return ValueTask.FromResult(OperationResult.Blocked("Verification blocked. " + reason));
        }

        var registryContext = _store.ReadContext();
        // Two context checks. Without a context now, the detection must not carry a context hash;
        // with one, the fingerprint must end with this context's hash. A force-deny fingerprint
        // does not end with the context hash, so it is blocked here when a context exists.
        if ((registryContext is null && detection.StateFingerprint?.Contains(";context=", StringComparison.Ordinal) == true)
            || (registryContext is not null
            && detection.StateFingerprint?.EndsWith(ContextFingerprint(registryContext), StringComparison.Ordinal) != true))
        {
            return ValueTask.FromResult(
                OperationResult.Blocked("The verification context differs from the acquired detection."));
        }

        var current = _store.Capture(registryContext);
        string? ipv4CandidateBlock = Ipv4CandidateUnavailableReason(current);
        if (ipv4CandidateBlock is not null)
        {
            return ValueTask.FromResult(OperationResult.Blocked(ipv4CandidateBlock));
        }
        // Verification checks only the store's desired test on a fresh capture; external control
        // is not consulted here.
        return ValueTask.FromResult(_store.IsDesired(current)
            ? OperationResult.Ok("The requested local-machine Registry state was verified.")
            : OperationResult.Fail(
                $"The requested local-machine Registry state was not verified ({_store.Format(current)})."));
    }

    /// <summary>
    /// Runs only for the IPv4 preset. It requires exactly one key and one value, and for any
    /// refusal it also retires the software preparation, so the reason ends any pending Apply too.
    /// </summary>
    private string? Ipv4CandidateUnavailableReason(LocalMachineRegistryPreferenceState state)
    {
        // Local helper that clears the same four fields as the start of backup and Apply.
        void RetirePreparation()
        {
            _preparedPayload = null;
            _preparedFingerprint = null;
            _preparedTransactionId = Guid.Empty;
            _preparedRegistryContext = null;
        }

        if (Metadata.Id != "network.prefer-ipv4-global-preset") return null;
        var keys = state.Keys;
        // Exactly one key at the Tcpip6 parameters path holding exactly the one named value, both
        // compared case-insensitively; any other selection retires the preparation and throws.
        if (keys.Count != 1 || !keys[0].KeyPath.Equals(
                "SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters",
                StringComparison.OrdinalIgnoreCase)
            || keys[0].Values.Count != 1 || !keys[0].Values[0].ValueName.Equals(
                "DisabledComponents",
                StringComparison.OrdinalIgnoreCase))
        {
            RetirePreparation();
            throw new InvalidDataException(
                "The acquired IPv4 preference snapshot has another target selection.");
        }
        // The bitmap interpretation decides admissibility: only an absent value or a configured
        // value with supported bits may continue.
        var interpretation = WindowsIpv6ComponentBitmapObservation.Interpret(keys[0].Values[0].Snapshot);
        // The discard arm gives the incomplete-snapshot reason for any state not named above, so
        // an unexpected state also blocks.
        string? reason = interpretation.State switch
        {
            Ipv6ComponentBitmapState.NotConfigured or Ipv6ComponentBitmapState.Configured => null,
            Ipv6ComponentBitmapState.UnexpectedType =>
                "The IPv4 preference preset requires an acquired DWORD using only documented low-byte flags, or an acquired absent value. This phase will not write the selected value.",
            Ipv6ComponentBitmapState.UnsupportedBits =>
                "The acquired IPv4 preference bitmap contains unsupported component bits. This phase will not write the selected value.",
            _ => "The IPv4 preference candidate snapshot is incomplete. This phase will not write the selected value."
        };
        if (reason is not null)
        {
            RetirePreparation();
        }
        return reason;
    }

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        // The null-conditional lets a null backup skip this branch. In native mode, schema 1 and 2
        // receipts come from before resource evidence and are handed to the separate legacy tweak.
        if (_wsusNativeComposition && backup?.SchemaVersion is 1 or 2)
        {
            if (backup.TweakId != Metadata.Id)
            {
                throw new InvalidDataException("The historical WSUS original has a different identity.");
            }
            // A schema-1 receipt must carry exactly one metadata entry, "scope", with the
            // preference scope value; any extra or missing key is rejected.
            if (backup.SchemaVersion == 1)
            {
                var schemaMetadata = backup.Metadata;
                if (schemaMetadata is null || schemaMetadata.Count != 1
                    || !schemaMetadata.TryGetValue("scope", out string? schemaScope)
                    || schemaScope != "LocalMachineRegistryPreferences"
                    || schemaMetadata.Keys.Single() != "scope")
                {
                    throw new InvalidDataException("The historical WSUS schema1 scope is invalid.");
                }
            }
            // When the execution context carries a resource-mutation scope, the receipt must match
            // that scope's verified original under the scope's own original transaction id.
            if (context.ResourceMutations is { } scope
                && !BoundResourceMutationEvidence.MatchesVerifiedOriginal(
                    scope, backup, Metadata.Id,
                    scope.OriginalBackup.TransactionId, backup.SchemaVersion))
            {
                throw new InvalidDataException(
                    "The historical WSUS artifact differs from the verified parent.");
            }
            // Qualification is still checked before delegating, so an unqualified tweak never
            // reaches the legacy rollback.
            string? reason = QualificationUnavailableReason();
            return reason is not null
                ? ValueTask.FromResult(OperationResult.Blocked(reason))
                : _wsusLegacyRecovery!.RollbackAsync(context, backup, cancellationToken);
        }
        // In evidence mode every remaining receipt goes to RestoreWsusAsync; there
        // ParseWsusOriginal rejects a null artifact or one of the wrong schema.
        if (_wsusResourceEvidence)
        {
            return RestoreWsusAsync(context, backup!);
        }
        ArgumentNullException.ThrowIfNull(backup);
        // Only schema 1 and 2 receipts of this exact tweak id (ordinal comparison) are accepted on
        // the software path.
        if (backup.SchemaVersion is not (1 or 2)
            || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The local-machine Registry preference backup schema is unsupported.");
        }

        // A schema-1 receipt of a contextual tweak carries no saved machine
        // context; it is bound to a freshly acquired context before restoration.
        if (backup.SchemaVersion == 1 && _store.HasContext && HistoricalReceiptBridge.IsUnbound(backup)
            && backup.Metadata is { Count: 1 } bridgeMetadata
            && bridgeMetadata.TryGetValue("scope", out string? bridgeScope)
            && bridgeScope == "LocalMachineRegistryPreferences")
        {
            // Qualification is checked before any context read, so an unqualified tweak never
            // acquires a context for the bridge.
            string? qualificationBlock = QualificationUnavailableReason();
            if (qualificationBlock is not null)
            {
                return ValueTask.FromResult(OperationResult.Blocked(qualificationBlock));
            }
            // The receipt is copied as schema 2 and given a callback that serializes a freshly
            // read context; the callback throws when the store reads none. The restore runs with
            // historical set, so values changed outside may be kept.
            return HistoricalReceiptBridge.RestoreWithAcquiredContext(
                backup with { SchemaVersion = 2 },
                () => (_store.ReadContext() ?? throw new InvalidDataException("No machine preference context was acquired.")).Serialize(),
                bound => RollbackPreferenceAsync(context, bound, historical: true),
                " Historical receipt without a saved machine context: restored against this PC's current machine Registry context.");
        }

        // Contextual stores never take the historical allowance on this path; their unbound
        // receipts were handled by the bridge above.
        return RollbackPreferenceAsync(context, backup,
            // Only a true historical receipt may keep values that were changed
            // outside MOLDS afterwards.
            historical: !_store.HasContext
                && HistoricalReceiptBridge.IsUnbound(backup)
                && HistoricalReceiptBridge.IsFromEarlierVersion(backup));
    }

    /// <summary>
    /// Example: kept = 1 with nothing written gives the singular "the value … was"; kept = 3 gives
    /// "all 3 values … were". When something was written, the count is reported as "3 value(s)".
    /// </summary>
    private static string KeptOutsideMoldsMessage(bool nothingWritten, int kept)
        => nothingWritten
            ? $"Restore skipped: {(kept == 1 ? "the value" : $"all {kept} values")} of this earlier MOLDS change {(kept == 1 ? "was" : "were")} changed outside MOLDS afterwards and {(kept == 1 ? "was" : "were")} kept; nothing was written."
            : $"The values MOLDS still owned were restored and verified; {kept} value(s) changed outside MOLDS afterwards were kept.";

    private ValueTask<OperationResult> RollbackPreferenceAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        bool historical)
    {
        // The legacy validation applies only when a validator was supplied, only to schema 1, and
        // only when the metadata is not exactly the single scope entry.
        if (_validateLegacyBackup is not null && backup.SchemaVersion == 1)
        {
            var legacyMetadata = backup.Metadata;
            if (legacyMetadata is null || legacyMetadata.Count != 1
                || !legacyMetadata.TryGetValue("scope", out string? legacyScope)
                || legacyScope != "LocalMachineRegistryPreferences"
                || legacyMetadata.Keys.Single() != "scope")
            {
                // The validator may throw to reject the receipt. After it returns, either
                // LegacyRecovery runs with CancellationToken.None or a Blocked result reports that
                // no I/O was authorized.
                _validateLegacyBackup(backup);
                return LegacyRecovery is null
                    ? ValueTask.FromResult(OperationResult.Blocked(
                        "The historical device policy original was validated and preserved, but its acquired context is unavailable. No recovery I/O or writes were authorized."))
                    : LegacyRecovery(context, backup, CancellationToken.None);
            }
        }

        // Only schema 2 carries a saved context; schema 1 always yields null here.
        LocalMachineRegistryPreferenceContext? backupContext =
            backup.SchemaVersion == 2
            ? LocalMachineRegistryPreferenceContext.ReadOriginal(backup)
            : null;
        // A contextual store requires a schema-2 receipt and a context-free store requires schema
        // 1; the scopes are never inferred across.
        if (_store.HasContext != (backupContext is not null))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The backup and preference transport have different context scopes;missing historical context is not inferred and no write is authorized."));
        }

        var transport = _store;
        LocalMachineRegistryPreferenceState saved;
        try
        {
            // The primary store parses first; only InvalidDataException switches to the historical
            // store, and any exception from that second parse propagates.
            saved = transport.Parse(backup.PayloadJson);
        }
        catch (InvalidDataException) when (_historicalRestoreStore is not null)
        {
            transport = _historicalRestoreStore;
            saved = transport.Parse(backup.PayloadJson);
        }
        // Rechecked because the payload may now be handled by the historical store.
        if (transport.HasContext != (backupContext is not null))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The backup and preference transport have different context scopes;missing historical context is not inferred and no write is authorized."));
        }

        // Qualification is checked after parsing, so a malformed payload throws even when
        // qualification would have blocked.
        string? qualification = QualificationUnavailableReason();
        if (qualification is not null)
        {
            return ValueTask.FromResult(OperationResult.Blocked(qualification));
        }
        // The listed exception types become a Blocked result with only the type name; any other
        // exception propagates to the caller.
        try
        {
            transport.EnsureContext(backupContext);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException ||
                                   ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Machine preference context could not be matched (" + ex.GetType().Name + ");no rollback write was authorized."));
        }

        // The retired set is shared across retries of the same receipt, so targets set aside by an
        // earlier pass stay set aside.
        var retiredRestoreTargets = RetiredRestoreTargets(backup);
        var initialRestoreState = transport.Capture(backupContext);
        // Conflicts are evaluated against the live state before any write, using the same retired
        // set that Restore and the final check receive.
        transport.RetireRestoreConflicts(saved, initialRestoreState, retiredRestoreTargets);
        // If the live fingerprint already equals the saved one, rollback succeeds without writing.
        if (string.Equals(transport.Fingerprint(initialRestoreState), transport.Fingerprint(saved), StringComparison.Ordinal))
        {
            return ValueTask.FromResult(OperationResult.Ok(
                "The exact previous local-machine Registry state is already present; no rollback write was required."));
        }
        // The drift preflight runs only after the no-op check, so an already-restored state never
        // reaches it.
        if (GeneralSafeActionPolicy.ShouldCompareBeforeRestore(context))
        {
            OperationResult? drift = _manualRestorePreflight?.Invoke(saved);
            if (drift is not null)
            {
                return ValueTask.FromResult(drift);
            }
        }

        // Only AggregateException from Restore marks the pass incomplete; any other exception
        // escapes before the final capture.
        bool restoreIncomplete = false;
        try
        {
            transport.Restore(saved, backupContext, retiredRestoreTargets);
        }
        catch (AggregateException)
        {
            restoreIncomplete = true;
        }
        LocalMachineRegistryPreferenceState final;
        try
        {
            // A separate capture after the write is the only basis for the verdict; if it throws,
            // the result is Fail rather than an exception.
            final = transport.Capture(backupContext);
        }
        catch (Exception ex)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "Local-machine preference restoration could not acquire an independent final snapshot (" + ex.GetType().Name
                + "); exact restoration remains unverified."));
        }
        transport.RetireRestoreConflicts(saved, final, retiredRestoreTargets);
        // For a historical receipt, values changed outside MOLDS afterwards are
        // kept as long as every value MOLDS still owns matches the saved state.
        if (restoreIncomplete
            && historical
            && retiredRestoreTargets.Count > 0
            && transport.TargetValuesMatchExcept(final, saved, retiredRestoreTargets))
        {
            return ValueTask.FromResult(OperationResult.Ok(KeptOutsideMoldsMessage(
                string.Equals(transport.Fingerprint(final), transport.Fingerprint(initialRestoreState), StringComparison.Ordinal),
                retiredRestoreTargets.Count)));
        }
        // Any other incomplete restore fails even when most values came back.
        if (restoreIncomplete)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "Exact local-machine preference restoration remains incomplete; failed or externally changed targets were preserved, other targets were attempted in reverse order, and an independent final selected snapshot was acquired."));
        }
        // Fingerprints equal means full restoration. Target values equal but fingerprints
        // different means values restored but a created key container remains. Anything else
        // fails.
        return ValueTask.FromResult(string.Equals(transport.Fingerprint(final), transport.Fingerprint(saved), StringComparison.Ordinal)
            ? OperationResult.Ok("The exact previous local-machine Registry preference state was restored and verified.")
            : transport.TargetValuesMatch(final, saved)
                ? OperationResult.Ok("The exact saved local-machine target value state was restored and verified. A Registry key container was retained because its original absence could not be safely restored; container metadata is not claimed recovered.")
            : OperationResult.Fail("The exact previous local-machine Registry preference target state could not be restored."));
    }

    /// <summary>
    /// Looks up the set by field-by-field equality of the receipt. The timestamp uses EqualsExact,
    /// so the same instant with another offset counts as a different receipt, and metadata must
    /// match pairwise with the same count.
    /// </summary>
    private HashSet<string> RetiredRestoreTargets(BackupArtifact backup)
    {
        foreach (var existing in _restoreRetirements)
        {
            BackupArtifact artifact = existing.Artifact;
            if (artifact.TweakId == backup.TweakId
                && artifact.SchemaVersion == backup.SchemaVersion
                && artifact.CapturedAtUtc.EqualsExact(backup.CapturedAtUtc)
                && artifact.PayloadJson == backup.PayloadJson
                && artifact.Metadata.Count == backup.Metadata.Count
                && artifact.Metadata.All(pair => backup.Metadata.TryGetValue(pair.Key, out string? value) && value == pair.Value))
            {
                return existing.Retired;
            }
        }

        // A retry must remember targets retired by a prior restore pass. Only
        // an identical original receipt reuses that set; any other receipt
        // gets a new one.
        var identity = backup with
        {
            Metadata = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(backup.Metadata, StringComparer.Ordinal))
        };
        // Target identities are compared case-insensitively, matching the identities produced by
        // MutationTarget.RegistryValue.
        var retired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _restoreRetirements.Add((identity, retired));
        return retired;
    }

    /// <summary>
    /// Joins the store's value fingerprint with the context suffix; Detect, Backup, Apply and the
    /// WSUS path all compare fingerprints built this way.
    /// </summary>
    private string Fingerprint(
        LocalMachineRegistryPreferenceState state,
        LocalMachineRegistryPreferenceContext? context)
        => _store.Fingerprint(state) + ContextFingerprint(context);

    /// <summary>
    /// A null context gives an empty suffix. Otherwise the suffix is ";context=" followed by 64
    /// uppercase hex characters of the SHA-256 of the UTF-8 serialized context.
    /// </summary>
    private static string ContextFingerprint(LocalMachineRegistryPreferenceContext? context)
        => context is null
            ? string.Empty
            : ";context=" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context.Serialize())));


    /// <summary>
    /// Pairs a copied receipt with its retired-target set; both software rollback and the WSUS
    /// methods take sets from here through RetiredRestoreTargets.
    /// </summary>
    private readonly List<(BackupArtifact Artifact, HashSet<string> Retired)> _restoreRetirements = [];

    /// <summary>
    /// The contract name is written into WSUS artifacts, checked on parse and mixed into every
    /// resource hash, so synthetic and native evidence never match each other.
    /// </summary>
    private string WsusEvidenceContract => _wsusNativeComposition
        ? NativeWsusEvidenceContract
        : SyntheticWsusEvidenceContract;
    /// <summary>
    /// Schema 3 marks synthetic and schema 4 native WSUS artifacts; native mode hands schema 1 and
    /// 2 to the legacy route.
    /// </summary>
    private int WsusArtifactSchema => _wsusNativeComposition ? 4 : 3;
    private const string SyntheticWsusEvidenceContract = "wsus-synthetic-value-v1";
    private const string NativeWsusEvidenceContract = "wsus-native-value-v1";
    /// <summary>
    /// Stays true unless WithNativeWsusResourceEvidence sets it; it is written as
    /// "transportTestOnly" and must match on parse.
    /// </summary>
    private bool _wsusTestOnly = true;

    public bool SupportsResourceMutationEvidence => _wsusResourceEvidence;

    /// <summary>
    /// Enables the synthetic evidence path after the selection check; the instance is mutated and
    /// returned for chaining.
    /// </summary>
    internal LocalMachineRegistryPreferenceTweak WithWsusResourceEvidenceForTesting()
    {
        ValidateWsusResourceSelection();
        _wsusResourceEvidence = true;
        return this;
    }
    /// <summary>
    /// The target check reads as: the key path differs, or the target is neither
    /// DetectionFrequencyEnabled = 1 nor DetectionFrequency = 20. Any such target fails, as does
    /// another id, a missing context, a historical store or a count other than two.
    /// </summary>
    private void ValidateWsusResourceSelection()
    {
        IReadOnlyList<LocalMachineRegistryPreferenceTarget> targets = _store.SelectedTargets;
        if (Metadata.Id != "qol.configure-wsus-detection-20h"
            || !_store.HasContext || _historicalRestoreStore is not null
            || targets.Count != 2
            || targets.Any(t => t.KeyPath != "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU"
                || (t.ValueName != "DetectionFrequencyEnabled" || t.DesiredDword != 1)
                && (t.ValueName != "DetectionFrequency" || t.DesiredDword != 20)))
        {
            throw new InvalidDataException(
                "Only the exact contextual WSUS pair supports this software evidence contract.");
        }
    }
    /// <summary>
    /// Holds the value names whose setter output was seen as the desired value during Apply.
    /// Restore may use this as a live restore authority when no completed owner exists.
    /// </summary>
    private readonly HashSet<string> _wsusAcquiredOutputs = new(StringComparer.Ordinal);
    /// <summary>
    /// Native mode needs a native binding in the store and a legacy tweak with the same id, no
    /// evidence mode and no context. Both stores must select the same identities, compared as
    /// ordinally sorted sequences.
    /// </summary>
    internal LocalMachineRegistryPreferenceTweak WithNativeWsusResourceEvidence(
        LocalMachineRegistryPreferenceTweak legacyRecovery, bool testOnly)
    {
        ArgumentNullException.ThrowIfNull(legacyRecovery);
        if (!_store.HasNativeWsusBinding
            || legacyRecovery.Metadata.Id != Metadata.Id
            || legacyRecovery._wsusResourceEvidence
            || legacyRecovery._store.HasContext
            || !legacyRecovery._store.DescribeTargets().Select(t => t.Identity).OrderBy(t => t, StringComparer.Ordinal)
                .SequenceEqual(_store.DescribeTargets().Select(t => t.Identity).OrderBy(t => t, StringComparer.Ordinal)))
        {
            throw new InvalidDataException(
                "Native WSUS composition requires its exact separate historical recovery route.");
        }
        ValidateWsusResourceSelection();
        _wsusResourceEvidence = true;
        _wsusNativeComposition = true;
        _wsusTestOnly = testOnly;
        _wsusLegacyRecovery = legacyRecovery;
        return this;
    }
    private void RequireWsusContext(LocalMachineRegistryPreferenceContext? context)
    {
        // A null context throws with the message below; a non-null one must pass its own
        // validation and carry the transport name of the current mode.
        context?.Validate();
        if (context is null || context.Transport != (_wsusNativeComposition ? "Native" : "Synthetic"))
        {
            throw new InvalidDataException(
                "The WSUS context does not match its explicit acquired composition contract.");
        }
    }

    /// <summary>
    /// Qualification first, then support. Unlike the software path, a whitespace-only unsupported
    /// reason blocks with "unknown", and only null passes.
    /// </summary>
    private string? WsusEligibilityBlocker()
    {
        string? qualification = QualificationUnavailableReason();
        if (qualification is not null)
        {
            return qualification;
        }
        string? unsupportedReason = _unsupportedReasonProvider?.Invoke();
        return unsupportedReason is null || !string.IsNullOrWhiteSpace(unsupportedReason)
            ? unsupportedReason
            : "WSUS applicability or management is unknown.";
    }

    private void CheckWsusEligibility()
    {
        if (WsusEligibilityBlocker() is { } reason)
        {
            throw new InvalidOperationException(reason);
        }
    }

    private ValueTask<BackupArtifact> CaptureWsusBackupAsync(
        TweakExecutionContext context, TweakDetection detection,
        CancellationToken token)
    {
        // An attempted WSUS Apply must be restored before another original is prepared, so a later
        // backup cannot replace the original that the ledger refers to.
        if (_wsusAttempted)
        {
            throw new InvalidOperationException(
                "Resolve the attempted WSUS resources before preparing another original.");
        }
        // All preparation state and live outputs are cleared before validation, so a failed
        // capture leaves none of the earlier preparation usable.
        _wsusPreparationAvailable = false;
        _wsusCompleted = false;
        _wsusArtifact = null;
        _wsusSaved = null;
        _wsusEvidence = null;
        _wsusAcquiredOutputs.Clear();
        token.ThrowIfCancellationRequested();
        CheckWsusEligibility();
        if (context.TransactionId == Guid.Empty ||
            detection.Applicability is not (Applicability.AlreadyCompliant or Applicability.Applicable))
        {
            throw new InvalidDataException("A complete admissible WSUS detection and nonempty transaction are required.");
        }

        LocalMachineRegistryPreferenceContext? originContext = _store.ReadContext();
        RequireWsusContext(originContext);
        var state = _store.Capture(originContext);
        token.ThrowIfCancellationRequested();
        // Plain string inequality is an ordinal comparison; the detection must match a fresh
        // fingerprint, and external control must be off.
        if (detection.StateFingerprint != Fingerprint(state, originContext)
            || (_isDesiredByExternalControl?.Invoke() ?? false))
        {
            throw new InvalidDataException("WSUS configuration, context or external control changed before backup.");
        }
        // CapturedAtUtc is the transaction start time rather than the current time. The metadata
        // holds exactly the five keys that ParseWsusOriginal later demands.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = WsusArtifactSchema,
            CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = JsonSerializer.Serialize(state),
            Metadata = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["scope"] = "LocalMachineRegistryPreferences",
                    ["registry-context"] = originContext!.Serialize(),
                    ["resource-evidence-contract"] = WsusEvidenceContract,
                    ["resource-origin-transaction"] =
                        context.TransactionId.ToString("D"),
                    ["transportTestOnly"] = _wsusTestOnly ? "true" : "false"
                })
        };
        // The new artifact is parsed back through the strict parser before it is returned, so a
        // capture can only produce an artifact that restore will accept.
        WsusSaved originalSaved = ParseWsusOriginal(artifact);
        // Called with the context parsed back from the artifact, before the preparation is
        // published.
        _store.EnsureContext(originalSaved.Context);
        token.ThrowIfCancellationRequested();
        _wsusArtifact = artifact;
        _wsusSaved = originalSaved;
        _wsusPreparationAvailable = true;
        return ValueTask.FromResult(artifact);
    }

    private async ValueTask<OperationResult> ApplyWsusAsync(
        TweakExecutionContext context, TweakDetection detection,
        CancellationToken token)
    {
        // The flag is consumed before any check, so a blocked or failing Apply still needs a new
        // capture.
        bool preparationAvailable = _wsusPreparationAvailable;
        _wsusPreparationAvailable = false;
        token.ThrowIfCancellationRequested();

        if (WsusEligibilityBlocker() is { } blocker)
        {
            return OperationResult.Blocked(blocker);
        }

        WsusSaved saved;
        BackupArtifact artifact;
        IResourceMutationExecutionScope scope;
        // Requires no earlier attempt, an unused preparation, an origin equal to this transaction
        // and a resource-mutation scope in the context.
        if (_wsusAttempted
            || !preparationAvailable
            || _wsusSaved is not { } preparedSaved
            || _wsusArtifact is not { } preparedArtifact
            || preparedSaved.Origin != context.TransactionId
            || context.ResourceMutations is not { } resourceScope)
        {
            return OperationResult.Blocked(
                "Unused WSUS preparation and its actual verified durable parent are required.");
        }

        saved = preparedSaved;
        artifact = preparedArtifact;
        scope = resourceScope;
        // The detection must match the prepared original itself, not a fresh capture; the live
        // state is compared separately below.
        if (detection.Applicability is not (Applicability.AlreadyCompliant or Applicability.Applicable)
            || detection.StateFingerprint != Fingerprint(saved.Original, saved.Context))
        {
            return OperationResult.Blocked("The WSUS detection is not its exact prepared original.");
        }
        // Returns null when no selected value differs from its desired value. The loop then skips
        // every target, so the null evidence is never dereferenced and the catch block guards it.
        BoundResourceMutationEvidence evidence = WsusEvidence(scope, artifact, saved);
        _store.EnsureContext(saved.Context);
        // The live values must still equal the prepared original under the saved context before
        // the first intent is recorded.
        if (!_store.Matches(saved.Original, saved.Context)
            || (_isDesiredByExternalControl?.Invoke() ?? false))
        {
            return OperationResult.Blocked("WSUS originals or external control changed before the first resource intent.");
        }
        _wsusEvidence = evidence;
        // Names whose write intent was recorded but not yet completed; the catch block decides for
        // each of them whether to mark it uncertain.
        var pending = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            foreach (LocalMachineRegistryPreferenceTarget target in _store.SelectedTargets)
            {
                RegistryValueSnapshot origin = WsusValue(saved.Original, target.ValueName);
                RegistryValueSnapshot desired = WsusDesired(target);
                // Values already at their desired state get no intent, no write and no receipt.
                if (WsusEqual(origin, desired))
                {
                    continue;
                }

                token.ThrowIfCancellationRequested();
                // Set before the intent is persisted, so even a failing write blocks any new
                // capture until a restore.
                _wsusAttempted = true;
                pending.Add(target.ValueName);
                // The write intent is recorded and the ledger head confirmed before the setter
                // runs, so every write attempt has a prior durable intent.
                await evidence.BeginWriteAsync(target.ValueName, token).ConfigureAwait(false);
                await evidence.ConfirmHeadAsync().ConfigureAwait(false);
                LocalMachineRegistryPreferenceWriteResult dispatch = _store.WriteSelectedValue(
                    target.ValueName, origin, desired, saved.Context, token);
                // With no setter return and no pre-dispatch observation, the stored failure is
                // raised first; if it does not throw, the next branch throws for the missing
                // observation.
                if (!dispatch.SetterReturned
                    && dispatch.ObservedWithoutDispatch is null)
                {
                    dispatch.ThrowIfFailed();
                }
                // An observation without dispatch means another value was present before the
                // setter ran. The target is retired, its live output dropped and its owner
                // invalidated, and then the write failure or an InvalidDataException is thrown.
                if (!dispatch.SetterReturned)
                {
                    if (dispatch.ObservedWithoutDispatch is null)
                    {
                        throw new InvalidDataException(
                            "The WSUS pre-dispatch observation is missing.");
                    }
                    // An external value was present before the setter; record
                    // that and preserve it.
                    RetiredRestoreTargets(artifact).Add(
                        MutationTarget.RegistryValue(
                            "HKLM", target.KeyPath, target.ValueName).Identity);
                    RemoveWsusLiveOutput(scope, artifact, saved, target.ValueName);
                    await RetireWsusKnownPreservingDispatch(
                        scope, artifact, saved, evidence, target.ValueName, dispatch)
                        .ConfigureAwait(false);
                    dispatch.ThrowIfFailed();
                    throw new InvalidDataException(
                        "An external WSUS value was acquired before dispatch; no setter entered.");
                }
                // The output is recorded as acquired before ThrowIfFailed, so a setter that
                // reports failure after writing the desired value can still be restored through
                // the live route.
                if (dispatch.SetterReturned
                    && dispatch.ObservedAfterSetter is { } setterReturn
                    && WsusEqual(setterReturn, desired))
                {
                    _wsusAcquiredOutputs.Add(target.ValueName);
                }
                dispatch.ThrowIfFailed();
                // When the setter result carries no readback, a separate read of the single value
                // stands in.
                RegistryValueSnapshot writeOutput = dispatch.ObservedAfterSetter
                        ?? _store.CaptureSelectedValue(target.ValueName, saved.Context);
                if (!WsusEqual(writeOutput, desired))
                {
                    throw new InvalidDataException(
                        "The entered WSUS setter has no matching complete output.");
                }
                _wsusAcquiredOutputs.Add(target.ValueName);
                // The applied receipt binds the value name to the context hash, the payload hash
                // and the hash of the observed output.
                await evidence.ObserveAppliedAsync(
                    target.ValueName,
                    WsusContextHash(saved),
                    WsusSelection(artifact),
                    WsusStateHash(writeOutput)).ConfigureAwait(false);
                pending.Remove(target.ValueName);
            }

            token.ThrowIfCancellationRequested();
            CheckWsusEligibility();
            // A final capture of the whole pair must satisfy IsDesired; otherwise contradicted
            // owners are retired and Apply throws.
            LocalMachineRegistryPreferenceState finalSnapshot =
                _store.Capture(saved.Context);
            if (!_store.IsDesired(finalSnapshot))
            {
                await RetireWsusContradictions(
                    scope, artifact, saved, evidence, finalSnapshot)
                    .ConfigureAwait(false);
                throw new InvalidDataException(
                    "The final selected WSUS configuration differs from the requested pair.");
            }
            _wsusAttempted = true;
            _wsusCompleted = true;
            return OperationResult.Ok(
                "The selected WSUS pair was observed; only changed values have durable write receipts.");
        }
        catch (Exception operation)
        {
            // For each pending value, no acquired output or a ledger that cannot restore from the
            // desired state marks it uncertain. A failure while marking is combined with the
            // original failure.
            if (evidence is not null)
            {
                try
                {
                    foreach (string id in pending)
                    {
                        if (!_wsusAcquiredOutputs.Contains(id)
                            || !await evidence.CanRestoreAsync(
                                id,
                                WsusContextHash(saved),
                                WsusSelection(artifact),
                                WsusStateHash(WsusDesired(_store.SelectedTargets.Single(t => t.ValueName == id)))).ConfigureAwait(false))
                        {
                            await evidence.MarkUncertainAsync([id]).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception diagnosticFailure)
                {
                    throw new AggregateException(
                        "WSUS operation and uncertainty persistence failed.",
                        operation, diagnosticFailure);
                }
            }
            // A bare rethrow keeps the original exception and its stack trace when uncertainty was
            // recorded without error.
            throw;
        }
    }

    private async ValueTask<OperationResult> VerifyWsusAsync(
        TweakExecutionContext context, TweakDetection detection,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (WsusEligibilityBlocker() is { } blocker)
        {
            return OperationResult.Blocked(blocker);
        }
        // Verification needs a completed Apply in the same transaction and the exact prepared
        // detection fingerprint; anything else is Blocked rather than Fail.
        if (!_wsusAttempted || !_wsusCompleted || _wsusSaved is not { } preparedSaved
            || _wsusArtifact is not { } preparedArtifact
            || preparedSaved.Origin != context.TransactionId
            || context.ResourceMutations is not { } resourceScope
            || detection.StateFingerprint != Fingerprint(preparedSaved.Original, preparedSaved.Context))
        {
            return OperationResult.Blocked(
                "A completed WSUS Apply in its prepared transaction is required.");
        }

        WsusSaved saved = preparedSaved;
        BackupArtifact artifact = preparedArtifact;
        IResourceMutationExecutionScope resourceMutations = resourceScope;
        BoundResourceMutationEvidence evidence = WsusEvidence(
            resourceMutations, artifact, saved);
        LocalMachineRegistryPreferenceState current = _store.Capture(saved.Context);
        token.ThrowIfCancellationRequested();
        // When the current pair is not desired, the owners of changed values are retired before
        // the failure is reported.
        if (!_store.IsDesired(current))
        {
            await RetireWsusContradictions(
                resourceMutations, artifact, saved, evidence, current)
                .ConfigureAwait(false);
            return OperationResult.Fail(
                "A complete WSUS configuration conflict was preserved; affected ownership was retired.");
        }
        // Each value that Apply had to change must have a completed owner able to restore from its
        // desired hash; unchanged values need none.
        foreach (LocalMachineRegistryPreferenceTarget target in _store.SelectedTargets)
        {
            if (!WsusEqual(WsusValue(saved.Original, target.ValueName), WsusDesired(target))
                && !await evidence.CanRestoreAsync(
                    target.ValueName,
                    WsusContextHash(saved),
                    WsusSelection(artifact),
                    WsusStateHash(WsusDesired(target))).ConfigureAwait(false))
            {
                return OperationResult.Fail(
                    "A changed WSUS value has no completed current resource owner.");
            }
        }
        // Null here means Apply ran without recording evidence, which only happens when nothing
        // needed a change.
        if (_wsusEvidence is not null)
        {
            await _wsusEvidence.ConfirmHeadAsync().ConfigureAwait(false);
        }
        // A second capture after the ledger checks catches a change made during verification
        // itself.
        LocalMachineRegistryPreferenceState finalCurrent = _store.Capture(saved.Context);
        if (!_store.IsDesired(finalCurrent))
        {
            await RetireWsusContradictions(
                resourceMutations, artifact, saved, evidence, finalCurrent)
                .ConfigureAwait(false);
            return OperationResult.Fail(
                "WSUS state changed during independent verification; contradicted owners were retired.");
        }
        token.ThrowIfCancellationRequested();
        return OperationResult.Ok(
            "The requested WSUS pair and completed changed-value ownership were verified.");
    }

    private async ValueTask<OperationResult> RestoreWsusAsync(
        TweakExecutionContext context, BackupArtifact artifact)
    {
        // The artifact is parsed first, so a malformed artifact throws even when qualification
        // would block.
        WsusSaved saved = ParseWsusOriginal(artifact);
        if (QualificationUnavailableReason() is { } blocked)
        {
            return OperationResult.Blocked(blocked);
        }
        if (context.ResourceMutations is not { } scope)
        {
            return OperationResult.Blocked(
                "WSUS recovery requires its independently verified original scope.");
        }
        BoundResourceMutationEvidence evidence = WsusEvidence(
            scope, artifact, saved);
        _store.EnsureContext(saved.Context);
        // The WSUS restore shares the per-receipt retired set with the software rollback and with
        // RetireWsusContradictions.
        HashSet<string> retired = RetiredRestoreTargets(artifact);
        LocalMachineRegistryPreferenceState initial =
            _store.Capture(saved.Context);
        var failures = new List<Exception>();
        // First pass, in reverse selection order, over one initial capture. Values already at the
        // original only get an observation; values that are neither original nor desired are
        // retired as external. Values still desired are left for the second pass.
        foreach (LocalMachineRegistryPreferenceTarget target
            in _store.SelectedTargets.Reverse())
        {
            RegistryValueSnapshot current = WsusValue(initial, target.ValueName);
            RegistryValueSnapshot origin = WsusValue(saved.Original, target.ValueName);
            bool changedTarget = !WsusEqual(origin, WsusDesired(target));
            try
            {
                if (WsusEqual(current, origin))
                {
                    if (changedTarget)
                    {
                        await evidence.ObserveCurrentOriginalAsync(
                            target.ValueName, WsusContextHash(saved),
                            WsusSelection(artifact), WsusStateHash(origin),
                            ifKnown: true)
                            .ConfigureAwait(false);
                    }
                    continue;
                }
                if (!WsusEqual(current, WsusDesired(target)))
                {
                    retired.Add(MutationTarget.RegistryValue(
                        "HKLM", target.KeyPath, target.ValueName).Identity);
                    RemoveWsusLiveOutput(scope, artifact, saved, target.ValueName);
                    if (changedTarget)
                    {
                        await RetireWsusKnown(
                            scope, artifact, saved, evidence, target.ValueName)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }

        // Second pass, again in reverse, with a fresh read for each value. Any failure is caught
        // per value, so the other value is still attempted.
        foreach (LocalMachineRegistryPreferenceTarget target
            in _store.SelectedTargets.Reverse())
        {
            string id = target.ValueName;
            try
            {
                RegistryValueSnapshot origin = WsusValue(saved.Original, id);
                RegistryValueSnapshot desired = WsusDesired(target);
                RegistryValueSnapshot startValue = _store.CaptureSelectedValue(id, saved.Context);
                bool changedTarget = !WsusEqual(origin, desired);
                if (WsusEqual(startValue, origin))
                {
                    if (changedTarget)
                    {
                        await evidence.ObserveCurrentOriginalAsync(
                            id, WsusContextHash(saved),
                            WsusSelection(artifact), WsusStateHash(origin),
                            ifKnown: true)
                            .ConfigureAwait(false);
                    }
                    continue;
                }
                string identity = MutationTarget.RegistryValue(
                    "HKLM", target.KeyPath, id).Identity;
                // A value that is neither original nor desired is preserved: it is retired, its
                // output dropped and its owner invalidated, then recorded as a failure.
                if (!WsusEqual(startValue, desired))
                {
                    retired.Add(identity);
                    RemoveWsusLiveOutput(scope, artifact, saved, id);
                    if (changedTarget)
                    {
                        await RetireWsusKnown(
                            scope, artifact, saved, evidence, id)
                            .ConfigureAwait(false);
                    }
                    throw new InvalidDataException(
                        "A complete external WSUS value was preserved.");
                }
                // An unchanged target, or one retired earlier, gives this original no authority to
                // write.
                if (!changedTarget || retired.Contains(identity))
                {
                    throw new InvalidDataException(
                        "This WSUS original has no remaining authority for the selected value.");
                }

                BoundResourceMutationEvidence restoreEvidence = evidence;
                string startHash = WsusStateHash(startValue);
                // A completed owner that can restore from the current hash gets a restore intent.
                // Otherwise a live output acquired in this instance may be acknowledged, but only
                // while the live artifact is the verified original. If neither applies, restore
                // throws.
                if (await restoreEvidence.CanRestoreAsync(
                    id, WsusContextHash(saved),
                    WsusSelection(artifact), startHash).ConfigureAwait(false))
                {
                    await restoreEvidence.BeginRestoreAsync(
                        id, WsusContextHash(saved),
                        WsusSelection(artifact), startHash).ConfigureAwait(false);
                }
                else if (_wsusEvidence is { } liveEvidence
                    && _wsusAcquiredOutputs.Contains(id)
                    && BoundResourceMutationEvidence.MatchesVerifiedOriginal(
                        scope, _wsusArtifact, Metadata.Id, saved.Origin,
                        WsusArtifactSchema)
                    && await liveEvidence.AcknowledgeLiveRestoreAsync(
                        id, WsusContextHash(saved),
                        WsusSelection(artifact), startHash)
                    .ConfigureAwait(false))
                {
                    restoreEvidence = liveEvidence;
                }
                else
                {
                    throw new InvalidDataException(
                        "No completed owner or retained acquired WSUS output permits recovery.");
                }
                try
                {
                    // The head is confirmed before writing, and CancellationToken.None means a
                    // started restore write is not cancelled midway.
                    await restoreEvidence.ConfirmHeadAsync().ConfigureAwait(false);
                    LocalMachineRegistryPreferenceWriteResult restore =
                        _store.WriteSelectedValue(id, startValue, origin, saved.Context, CancellationToken.None);
                    if (!restore.SetterReturned
                        && restore.ObservedWithoutDispatch is null)
                    {
                        restore.ThrowIfFailed();
                    }
                    if (!restore.SetterReturned)
                    {
                        if (restore.ObservedWithoutDispatch is not { } preObservation)
                        {
                            throw new InvalidDataException(
                                "The WSUS recovery pre-dispatch observation is missing.");
                        }
                        // A pre-dispatch value that already equals the original needs no setter
                        // and falls through to the readback check; any other value is external and
                        // is preserved.
                        if (!WsusEqual(preObservation, origin))
                        {
                            retired.Add(identity);
                            RemoveWsusLiveOutput(
                                scope, artifact, saved, id);
                            await RetireWsusKnownPreservingDispatch(
                                scope, artifact, saved, restoreEvidence,
                                id, restore).ConfigureAwait(false);
                            restore.ThrowIfFailed();
                            throw new InvalidDataException(
                                "External WSUS state changed before recovery dispatch; no setter entered.");
                        }
                    }
                    if (restore.ObservedAfterSetter is null
                        && restore.ObservedWithoutDispatch is null)
                    {
                        restore.ThrowIfFailed();
                    }
                    // Setter readback is preferred, then the pre-dispatch observation, then a
                    // separate read.
                    RegistryValueSnapshot restoredValue =
                        restore.ObservedAfterSetter
                        ?? restore.ObservedWithoutDispatch
                        ?? _store.CaptureSelectedValue(id, saved.Context);
                    if (!WsusEqual(restoredValue, origin))
                    {
                        retired.Add(identity);
                        RemoveWsusLiveOutput(scope, artifact, saved, id);
                        await RetireWsusKnownPreservingDispatch(
                            scope, artifact, saved, restoreEvidence, id, restore)
                            .ConfigureAwait(false);
                        restore.ThrowIfFailed();
                        throw new InvalidDataException(
                            "The original WSUS value was contradicted by complete readback.");
                    }
                    // Failure is raised only after the readback matched, so a value that is
                    // correct but reported failed is still marked uncertain below rather than
                    // observed.
                    restore.ThrowIfFailed();
                    await restoreEvidence.ObserveOriginalAsync(
                        id, WsusContextHash(saved),
                        WsusSelection(artifact), WsusStateHash(origin)).ConfigureAwait(false);
                    RemoveWsusLiveOutput(scope, artifact, saved, id);
                }
                catch (Exception operation)
                {
                    try
                    {
                        // Any failure after the restore intent marks the value uncertain; a
                        // failure to publish that is combined with the original one.
                        await restoreEvidence.MarkUncertainAsync([id]).ConfigureAwait(false);
                    }
                    catch (Exception diagnosticFailure)
                    {
                        throw new AggregateException(
                            "WSUS recovery and uncertainty publication failed.",
                            operation, diagnosticFailure);
                    }
                    throw;
                }
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }

        LocalMachineRegistryPreferenceState final;
        try
        {
            final = _store.Capture(saved.Context);
        }
        catch (Exception ex)
        {
            return OperationResult.Fail(
                "WSUS final selected read failed (" + ex.GetType().Name
                + "); restoration remains unverified.");
        }
        // Any per-value failure, or final values that differ from the original, is reported as
        // incomplete restoration.
        if (failures.Count > 0 || !_store.TargetValuesMatch(final, saved.Original))
        {
            return OperationResult.Fail(
                "WSUS restoration remains incomplete; external or uncertain values were preserved and independent resources were attempted.");
        }
        // Preparation state is reset only when the live artifact, or the given one when none is
        // live, matches the verified original, so restoring a foreign receipt leaves this
        // instance's pending Apply intact.
        if (BoundResourceMutationEvidence.MatchesVerifiedOriginal(
            scope, _wsusArtifact ?? artifact, Metadata.Id, saved.Origin, WsusArtifactSchema))
        {
            _wsusAttempted = false;
            _wsusCompleted = false;
            _wsusPreparationAvailable = false;
            _wsusArtifact = null;
            _wsusSaved = null;
            _wsusEvidence = null;
            _wsusAcquiredOutputs.Clear();
        }
        return OperationResult.Ok(
            "The exact saved WSUS value states were independently verified. Key containers were retained; no container metadata recovery is claimed.");
    }
    /// <summary>
    /// Only values that are now not desired and were changed by Apply are retired; each retirement
    /// is attempted, and failures are thrown together afterwards.
    /// </summary>
    private async ValueTask RetireWsusContradictions(
        IResourceMutationExecutionScope scope, BackupArtifact artifact,
        WsusSaved saved, BoundResourceMutationEvidence evidence,
        LocalMachineRegistryPreferenceState current)
    {
        var failures = new List<Exception>();
        foreach (LocalMachineRegistryPreferenceTarget target in _store.SelectedTargets)
        {
            if (WsusEqual(WsusValue(current, target.ValueName), WsusDesired(target))
                || WsusEqual(WsusValue(saved.Original, target.ValueName), WsusDesired(target)))
            {
                continue;
            }
            string id = target.ValueName;
            string identity = MutationTarget.RegistryValue(
                "HKLM", target.KeyPath, id).Identity;
            RetiredRestoreTargets(artifact).Add(identity);
            RemoveWsusLiveOutput(scope, artifact, saved, id);
            try
            {
                await RetireWsusKnown(
                    scope, artifact, saved, evidence, id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                failures.Add(ex);
            }
        }
        if (failures.Count > 0)
        {
            throw new AggregateException(
                "WSUS negative evidence could not be fully persisted.", failures);
        }
    }

    /// <summary>
    /// When publishing the retirement fails, a dispatch failure is combined with it; if the
    /// dispatch succeeded, only the publication failure is rethrown.
    /// </summary>
    private async ValueTask RetireWsusKnownPreservingDispatch(
        IResourceMutationExecutionScope scope, BackupArtifact artifact,
        WsusSaved saved, BoundResourceMutationEvidence evidence,
        string id, LocalMachineRegistryPreferenceWriteResult dispatch)
    {
        try
        {
            await RetireWsusKnown(
                scope, artifact, saved, evidence, id).ConfigureAwait(false);
        }
        catch (Exception publicationFailure)
        {
            try
            {
                dispatch.ThrowIfFailed();
            }
            catch (Exception operationFailure)
            {
                throw new AggregateException(
                    "WSUS negative evidence publication and acquired operation failed.",
                    publicationFailure, operationFailure);
            }
            throw;
        }
    }

    /// <summary>
    /// The latest owner is invalidated only when the history holds a record for this original
    /// backup, this tweak id and this value's resource hash; otherwise the call does nothing.
    /// </summary>
    private async ValueTask RetireWsusKnown(
        IResourceMutationExecutionScope scope, BackupArtifact artifact,
        WsusSaved saved, BoundResourceMutationEvidence evidence, string id)
    {
        string resourceHash = WsusResourceHash(saved, id);
        var latest = await scope.LoadLatestAsync(CancellationToken.None)
            .ConfigureAwait(false);
        if (!latest.History.Records.Any(r =>
            r.Binding.OriginalBackup == scope.OriginalBackup
            && r.Binding.WriterTweakId == Metadata.Id
            && r.Binding.ResourceSha256 == resourceHash))
        {
            return;
        }
        await evidence.InvalidateLatestKnownOwnerAsync(id).ConfigureAwait(false);
    }

    /// <summary>
    /// A live output is dropped only while the live artifact is the verified original for this
    /// origin; otherwise the set is left untouched.
    /// </summary>
    private void RemoveWsusLiveOutput(
        IResourceMutationExecutionScope scope, BackupArtifact artifact,
        WsusSaved saved, string id)
    {
        if (_wsusArtifact is not null
            && BoundResourceMutationEvidence.MatchesVerifiedOriginal(
                scope, _wsusArtifact, Metadata.Id, saved.Origin, WsusArtifactSchema))
        {
            _wsusAcquiredOutputs.Remove(id);
        }
    }

    /// <summary>
    /// One spec is built per value whose original differs from its desired value. Example:
    /// DetectionFrequencyEnabled already 1 and DetectionFrequency absent gives a single
    /// DetectionFrequency spec; if both match, null is returned.
    /// </summary>
    private BoundResourceMutationEvidence WsusEvidence(
        IResourceMutationExecutionScope scope, BackupArtifact artifact,
        WsusSaved saved)
    {
        if (!BoundResourceMutationEvidence.MatchesVerifiedOriginal(
            scope, artifact, Metadata.Id, saved.Origin, WsusArtifactSchema))
        {
            throw new InvalidDataException(
                "The full WSUS original differs from its actual verified parent.");
        }
        BoundResourceMutationSpec[] specs = _store.SelectedTargets
            .Where(t => !WsusEqual(WsusValue(saved.Original, t.ValueName), WsusDesired(t)))
            .Select(t => new BoundResourceMutationSpec(
                t.ValueName,
                WsusResourceHash(saved, t.ValueName),
                WsusStateHash(WsusValue(saved.Original, t.ValueName)),
                WsusStateHash(WsusDesired(t))))
            .ToArray();
        return specs.Length == 0
            ? null!
            : BoundResourceMutationEvidence.ForVerifiedOriginal(
                scope, artifact, Metadata.Id, saved.Origin, WsusArtifactSchema,
                WsusContextHash(saved), specs);
    }

    private WsusSaved ParseWsusOriginal(BackupArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        string[] fields =
        [
            "scope", "registry-context", "resource-evidence-contract",
            "resource-origin-transaction", "transportTestOnly"
        ];
        // Example: an uppercase GUID parses with format "D" but fails the round-trip, because
        // ToString("D") emits lowercase. The key count, distinct count and allow-list together
        // require exactly the five fields, and the payload must be 1 to 131072 characters long.
        if (artifact.TweakId != "qol.configure-wsus-detection-20h"
            || artifact.SchemaVersion != WsusArtifactSchema
            || artifact.PayloadJson is not { Length: > 0 and <= 128 * 1024 }
            || artifact.Metadata is not { Count: 5 } metadata
            || metadata.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 5
            || metadata.Keys.Any(k => !fields.Contains(k, StringComparer.Ordinal))
            || metadata["scope"] != "LocalMachineRegistryPreferences"
            || metadata["resource-evidence-contract"] != WsusEvidenceContract
            || metadata["transportTestOnly"] != (_wsusTestOnly ? "true" : "false")
            || !Guid.TryParseExact(
                metadata["resource-origin-transaction"], "D", out Guid origin)
            || origin == Guid.Empty
            || origin.ToString("D") != metadata["resource-origin-transaction"])
        {
            throw new InvalidDataException(
                "The WSUS resource original schema, identity or strict scope is invalid.");
        }

        LocalMachineRegistryPreferenceContext context =
            LocalMachineRegistryPreferenceContext.Parse(
                metadata["registry-context"]);
        RequireWsusContext(context);
        // The context must re-serialize to exactly the stored text, so only canonical
        // serializations are accepted.
        if (context.Serialize() != metadata["registry-context"])
        {
            throw new InvalidDataException(
                "The acquired WSUS context does not match its canonical original.");
        }
        return new WsusSaved(origin, context, _store.Parse(artifact.PayloadJson));
    }

    private sealed record WsusSaved(
        Guid Origin,
        LocalMachineRegistryPreferenceContext Context,
        LocalMachineRegistryPreferenceState Original);

    /// <summary>
    /// The desired snapshot is a present DWord carrying the target's DesiredDword, built the same
    /// way wherever desired hashes or comparisons are needed.
    /// </summary>
    private static RegistryValueSnapshot WsusDesired(
        LocalMachineRegistryPreferenceTarget target)
        => new(true, Microsoft.Win32.RegistryValueKind.DWord,
            new RegistryCapturedValue(null, target.DesiredDword, null, null, null));

    /// <summary>
    /// Single throws when the AU key or the value name is missing or duplicated; both names are
    /// matched ordinally and case-sensitively.
    /// </summary>
    private static RegistryValueSnapshot WsusValue(
        LocalMachineRegistryPreferenceState state, string id)
        => state.Keys
            .Single(k => k.KeyPath == "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU")
            .Values.Single(v => v.ValueName == id).Snapshot;
    /// <summary>
    /// Equality is the ordinal equality of the two JSON serializations, so kind, presence and every
    /// captured field must agree.
    /// </summary>
    private static bool WsusEqual(RegistryValueSnapshot left, RegistryValueSnapshot right)
        => JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);
    private static string WsusStateHash(RegistryValueSnapshot value)
        => BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(value));
    private static string WsusContextHash(WsusSaved saved)
        => BoundResourceMutationEvidence.Hash(saved.Context.Serialize());
    private static string WsusSelection(BackupArtifact artifact)
        => BoundResourceMutationEvidence.Hash(artifact.PayloadJson!);
    /// <summary>
    /// The key path and value name are upper-cased, so their letter case does not change the hash.
    /// The contract name, machine hash, view and selected-keys hash are included, so other
    /// contracts or machines give other resource identities.
    /// </summary>
    private string WsusResourceHash(WsusSaved saved, string id)
        => BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(new
        {
            contract = WsusEvidenceContract,
            hive = "HKLM",
            machineSha256 = saved.Context.MachineNameSha256,
            view = (int)saved.Context.View,
            selectedKeysSha256 = saved.Context.SelectedKeysSha256,
            keyPath = "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU".ToUpperInvariant(),
            valueName = id.ToUpperInvariant()
        }));
}
