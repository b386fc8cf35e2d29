/*
 * Guards a group of current-user registry string preferences through a detect, back up, apply,
 * verify and roll back cycle, doing all reading and writing through one group store. Detection
 * fingerprints the captured values together with a SHA-256 hash of the registry context. Backup
 * must be called before Apply: it re-captures the state and checks it against the detection
 * fingerprint, then records a single-use preparation bound to the transaction, OS build,
 * architecture and context. Apply consumes that preparation and writes only if every binding still
 * matches. Rollback restores a saved payload under its saved context, and remembers per backup
 * which targets it has retired across repeated attempts.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// Detects, backs up, applies and verifies exact current-user string preference values
/// under a single prepared transaction.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class CurrentUserRegistryStringPreferenceTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Every registry read, comparison, parse and write goes through this store; the tweak itself
    /// only sequences calls and compares fingerprints.
    /// </summary>
    private readonly CurrentUserRegistryStringPreferenceGroupStore _store;
    private readonly string _compliantMessage;
    private readonly string _applicableMessage;
    private readonly string _appliedMessage;
    /// <summary>
    /// When this returns true, detection reports compliance, backup throws and Apply is blocked,
    /// yet Verify still demands the exact stored value.
    /// </summary>
    private readonly Func<bool>? _isDesiredByExternalControl;
    private readonly Func<string?>? _unsupportedReasonProvider;
    private readonly Func<string?>? _qualificationUnavailableReasonProvider;
    /// <summary>
    /// These prepared fields are set together only at the end of a successful backup and are
    /// cleared at the start of both backup and Apply, so each preparation can drive at most one
    /// Apply.
    /// </summary>
    private string? _preparedPayload;
    private string? _preparedFingerprint;
    private Guid _preparedTransactionId;
    private string? _preparedBuild;
    private string? _preparedArchitecture;
    private CurrentUserRegistryPreferenceContext? _preparedRegistryContext;

    /// <summary>
    /// The public entry point builds its own group store from the targets; the internal constructor
    /// below accepts an existing store.
    /// </summary>
    public CurrentUserRegistryStringPreferenceTweak(
        TweakMetadata metadata,
        IReadOnlyCollection<CurrentUserRegistryStringPreferenceTarget> targets,
        string compliantMessage,
        string applicableMessage,
        string appliedMessage,
        Func<bool>? isDesiredByExternalControl = null,
        Func<string?>? unsupportedReasonProvider = null,
        Func<string?>? qualificationUnavailableReasonProvider = null)
        : this(
            metadata,
            new CurrentUserRegistryStringPreferenceGroupStore(targets),
            compliantMessage,
            applicableMessage,
            appliedMessage,
            isDesiredByExternalControl,
            unsupportedReasonProvider,
            qualificationUnavailableReasonProvider)
    {
    }

    /// <summary>
    /// Keyed by backup content, so repeated rollbacks of the same backup share one retired-target
    /// set; the list grows by one entry for each distinct backup seen by this instance.
    /// </summary>
    private readonly List<(BackupArtifact Backup, HashSet<string> Targets)> _restoreRetirements = [];

    internal CurrentUserRegistryStringPreferenceTweak(
        TweakMetadata metadata,
        CurrentUserRegistryStringPreferenceGroupStore store,
        string compliantMessage,
        string applicableMessage,
        string appliedMessage,
        Func<bool>? isDesiredByExternalControl = null,
        Func<string?>? unsupportedReasonProvider = null,
        Func<string?>? qualificationUnavailableReasonProvider = null)
    {
        // Only the metadata and the store are null-checked; the three messages are stored as
        // given.
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _compliantMessage = compliantMessage;
        _applicableMessage = applicableMessage;
        _appliedMessage = appliedMessage;
        _isDesiredByExternalControl = isDesiredByExternalControl;
        _unsupportedReasonProvider = unsupportedReasonProvider;
        _qualificationUnavailableReasonProvider = qualificationUnavailableReasonProvider;
    }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// The context argument is not used; the targets come from the store alone.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        _store.DescribeTargets();

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Reasons are checked in this order: qualification, then platform safety, then the
        // optional provider; a whitespace-only reason counts as supported.
        var unsupported = GetUnsupportedReason(context);
        if (!string.IsNullOrWhiteSpace(unsupported))
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable(unsupported));
        }
        var registryContext = _store.ReadContext();
        var state = _store.Capture(registryContext);
        var externalControlDesired = _isDesiredByExternalControl?.Invoke() ?? false;
        // The external-policy suffix moves the context hash off the end of the fingerprint, so the
        // EndsWith check in VerifyAsync fails for such a detection, and the string can never equal
        // the plain fingerprint recomputed during backup.
        var fingerprint = externalControlDesired
            ? $"{Fingerprint(state, registryContext)};external-policy=force-deny"
            : Fingerprint(state, registryContext);
        // Either the store's own desired check or external control is enough to report compliance.
        return ValueTask.FromResult(_store.IsDesired(state) || externalControlDesired
            ? TweakDetection.AlreadyCompliant(_compliantMessage, fingerprint)
            : TweakDetection.Applicable(_applicableMessage, fingerprint));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Consume any stale preparation before validating the new request.
        _preparedPayload = null;
        _preparedFingerprint = null;
        _preparedTransactionId = Guid.Empty;
        _preparedBuild = null;
        _preparedArchitecture = null;
        _preparedRegistryContext = null;
        cancellationToken.ThrowIfCancellationRequested();
        // Guid.Empty is the unset marker for the prepared transaction id, so an empty id could not
        // be told apart from no preparation.
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException("A nonempty transaction identity is required for string preference backup.");
        }
        // NotApplicable or any other applicability throws here, whereas Apply reports the same
        // condition as Blocked.
        if (detection.Applicability is not (Applicability.Applicable or Applicability.AlreadyCompliant))
        {
            throw new InvalidOperationException("An admissible detection is required for string preference backup.");
        }
        var unsupported = GetUnsupportedReason(context);
        if (!string.IsNullOrWhiteSpace(unsupported))
        {
            throw new InvalidOperationException(unsupported);
        }
        // Capture the authoritative snapshot and bound backup only now, under the exact approved transaction.
        var registryContext = _store.ReadContext();
        var state = _store.Capture(registryContext);
        var fingerprint = Fingerprint(state, registryContext);
        // The detection fingerprint includes the context hash, so a change in either the values or
        // the account/session/view since detection makes this throw.
        if ((_isDesiredByExternalControl?.Invoke() ?? false) ||
            !string.Equals(detection.StateFingerprint, fingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The preference state or external control changed before backup.");
        }
        // SchemaVersion 2 and the scope and registry-context keys are exactly what RollbackAsync
        // demands; changing any of them makes existing backups unreadable there.
        var backup = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 2,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(state),
            // The schema-2 comparison context participates in the exact current-state fingerprint.
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = "CurrentUserRegistryStringPreferences",
                ["registry-context"] = registryContext.Serialize()
            }
        };
        // The cancellation check comes before the prepared fields are written, so a cancelled
        // backup leaves no preparation behind.
        cancellationToken.ThrowIfCancellationRequested();
        _preparedPayload = backup.PayloadJson;
        _preparedFingerprint = fingerprint;
        _preparedTransactionId = context.TransactionId;
        // Build and architecture are stored as strings and compared ordinally in Apply, so an OS
        // version change between backup and Apply blocks the write.
        _preparedBuild = context.System.OperatingSystemVersion.ToString();
        _preparedArchitecture = context.System.Architecture;
        _preparedRegistryContext = registryContext;
        return ValueTask.FromResult(backup);
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Retain only the record prepared by the admissible backup. It is consumed
        // before any further read, write or blocked decision.
        var preparedPayload = _preparedPayload;
        var preparedFingerprint = _preparedFingerprint;
        var preparedTransactionId = _preparedTransactionId;
        var preparedBuild = _preparedBuild;
        var preparedArchitecture = _preparedArchitecture;
        var preparedRegistryContext = _preparedRegistryContext;
        _preparedPayload = null;
        _preparedFingerprint = null;
        _preparedTransactionId = Guid.Empty;
        _preparedBuild = null;
        _preparedArchitecture = null;
        _preparedRegistryContext = null;
        cancellationToken.ThrowIfCancellationRequested();
        if (detection.Applicability is not (Applicability.Applicable or Applicability.AlreadyCompliant))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply requires an admissible detection; preparation was consumed without reading or writing the preference."));
        }
        var unsupported = GetUnsupportedReason(context);
        if (!string.IsNullOrWhiteSpace(unsupported))
        {
            return ValueTask.FromResult(OperationResult.Blocked($"Apply blocked before mutation. {unsupported}"));
        }
        // A null context means no successful backup preceded this call, or the preparation was
        // already consumed.
        if (preparedRegistryContext is null)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "No acquired account/session/view is bound to this string preference preparation."));
        }
        // The prepared context is used rather than a fresh read, so the write targets the same
        // account/session/view that was backed up.
        _store.EnsureContext(preparedRegistryContext);
        var current = _store.Capture(preparedRegistryContext);
        // Every binding must hold: payload present, same nonempty transaction, same build and
        // architecture, prepared fingerprint equal to detection, detection equal to a fresh
        // capture, and external control not active.
        if (preparedPayload is null ||
            context.TransactionId == Guid.Empty ||
            preparedTransactionId != context.TransactionId ||
            !string.Equals(preparedBuild, context.System.OperatingSystemVersion.ToString(), StringComparison.Ordinal) ||
            !string.Equals(preparedArchitecture, context.System.Architecture, StringComparison.Ordinal) ||
            !string.Equals(preparedFingerprint, detection.StateFingerprint, StringComparison.Ordinal) ||
            !string.Equals(detection.StateFingerprint, Fingerprint(current, preparedRegistryContext), StringComparison.Ordinal) ||
            (_isDesiredByExternalControl?.Invoke() ?? false))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The preference snapshot, backup, transaction or external control changed before Apply."));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The store receives the snapshot parsed from the backup payload together with the
        // prepared context and the token.
        _store.Apply(_store.Parse(preparedPayload), preparedRegistryContext, cancellationToken);
        return ValueTask.FromResult(OperationResult.Ok(_appliedMessage));
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var unsupported = GetUnsupportedReason(context);
        if (!string.IsNullOrWhiteSpace(unsupported))
        {
            return ValueTask.FromResult(OperationResult.Fail(unsupported));
        }
        // Verify reads the current context instead of a prepared one, because the preparation is
        // already consumed by Apply.
        var registryContext = _store.ReadContext();
        // Re-measure that the user view observed during detection is still this view.
        if (detection.StateFingerprint?.EndsWith(ContextFingerprint(registryContext), StringComparison.Ordinal) != true)
        {
            return ValueTask.FromResult(OperationResult.Fail("The verified string preference account/session/view differs from its detected context."));
        }
        // Only the store's desired check counts here, so external control alone never yields Ok.
        var state = _store.Capture(registryContext);
        return ValueTask.FromResult(
            _store.IsDesired(state)
                ? OperationResult.Ok("The requested current-user string preference state was verified.")
                : OperationResult.Fail(
                    $"The requested current-user string preference state was not verified ({_store.Format(state)}). " +
                    "External policy is never substituted for the exact current-user value owned by this transaction."));
    }

    /// <summary>
    /// Restores the saved strings under the account/session/view saved with them. Values changed
    /// outside MOLDS since the backup are retired and left as they are; nothing is written when the
    /// saved state is already present.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        // A null backup or a schema mismatch throws, while the qualification and context problems
        // below return Blocked.
        ArgumentNullException.ThrowIfNull(backup);
        cancellationToken.ThrowIfCancellationRequested();
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal) ||
            backup.SchemaVersion != 2 ||
            !backup.Metadata.TryGetValue("scope", out var scope) ||
            scope != "CurrentUserRegistryStringPreferences" ||
            !backup.Metadata.TryGetValue("registry-context", out var savedContext))
        {
            throw new InvalidDataException("The current-user string preference backup schema is unsupported.");
        }
        if (QualificationUnavailableReason() is { } unavailable)
        {
            return ValueTask.FromResult(OperationResult.Blocked(unavailable));
        }
        // The context comes from the backup, not from a fresh read, so the restore targets the
        // view that was saved.
        var registryContext = CurrentUserRegistryPreferenceContext.Parse(savedContext);
        var previous = _store.Parse(backup.PayloadJson);
        try
        {
            // Only context mismatches reported as InvalidDataException or
            // InvalidOperationException become Blocked; other exceptions propagate.
            _store.EnsureContext(registryContext);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The saved string preference account/session/view does not match the current transport. No restore write was authorized."));
        }
        // The safety check is called directly, so the optional unsupported-reason provider is not
        // consulted for rollback; qualification was already checked above.
        var reason = WindowsCurrentUserRegistryExecutionSafety.GetUnsupportedReason(context);
        if (!string.IsNullOrWhiteSpace(reason))
        {
            return ValueTask.FromResult(OperationResult.Blocked(WindowsCurrentUserRegistryExecutionSafety.BuildRestoreBlockedMessage(reason)));
        }
        // This set persists for the life of this instance, so targets retired in an earlier
        // attempt with the same backup stay retired.
        var retired = RetiredRestoreTargets(backup);
        var current = _store.Capture(registryContext);
        // Retirement is computed against the live capture before the no-op check, so conflicts are
        // recorded even when no write follows.
        _store.RetireRestoreConflicts(previous, current, retired);
        // When the store fingerprints already match, nothing is written and the call returns Ok.
        if (string.Equals(_store.Fingerprint(current), _store.Fingerprint(previous), StringComparison.Ordinal))
        {
            return ValueTask.FromResult(OperationResult.Ok(
                "The exact previous current-user string preference state is already present; no rollback write was required."));
        }
        // Only AggregateException is caught as partial failure; execution still continues to take
        // a final snapshot. Any other exception propagates.
        var restoreIncomplete = false;
        try
        {
            _store.Restore(previous, registryContext, retired);
        }
        catch (AggregateException)
        {
            restoreIncomplete = true;
        }
        CurrentUserRegistryStringPreferenceState final;
        try
        {
            // A failed final capture reports only the exception type name and leaves restoration
            // unverified.
            final = _store.Capture(registryContext);
        }
        catch (Exception ex)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "String preference restoration could not acquire an independent final snapshot (" + ex.GetType().Name + "); exact restoration remains unverified."));
        }
        // Running retirement again against the final state records targets changed during the
        // restore for later attempts with this backup.
        _store.RetireRestoreConflicts(previous, final, retired);
        if (restoreIncomplete)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "Exact string preference restoration remains incomplete; failed or externally changed targets were preserved and an independent final snapshot was acquired."));
        }
        // The outcome has three tiers: full fingerprint equality, then equal target values with a
        // retained key container, otherwise Fail.
        return ValueTask.FromResult(string.Equals(_store.Fingerprint(final), _store.Fingerprint(previous), StringComparison.Ordinal)
            ? OperationResult.Ok("The exact previous current-user string preference state was restored and verified.")
            : _store.TargetValuesMatch(final, previous)
                ? OperationResult.Ok("The exact saved string values were restored and verified. A Registry key container was retained because its original absence could not be safely restored.")
                : OperationResult.Fail("The exact previous current-user string preference state could not be restored."));
    }

    /// <summary>
    /// Matching compares every field used to build the record; EqualsExact also requires the same
    /// UTC offset, and metadata must have the same count with every saved pair found with an equal
    /// value.
    /// </summary>
    private HashSet<string> RetiredRestoreTargets(BackupArtifact backup)
    {
        // Return the retired-target record already kept for an identical backup.
        foreach (var retirement in _restoreRetirements)
        {
            if (retirement.Backup.TweakId == backup.TweakId &&
                retirement.Backup.SchemaVersion == backup.SchemaVersion &&
                retirement.Backup.CapturedAtUtc.EqualsExact(backup.CapturedAtUtc) &&
                retirement.Backup.PayloadJson == backup.PayloadJson &&
                retirement.Backup.Metadata.Count == backup.Metadata.Count &&
                retirement.Backup.Metadata.All(pair =>
                    backup.Metadata.TryGetValue(pair.Key, out var value) && value == pair.Value))
            {
                return retirement.Targets;
            }
        }
        // Keep an immutable copy of the backup alongside its retired targets.
        var consumedBackup = backup with
        {
            Metadata = new ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(backup.Metadata, StringComparer.Ordinal))
        };
        // Retired target names are compared case-insensitively.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _restoreRetirements.Add((consumedBackup, targets));
        return targets;
    }

    /// <summary>
    /// The result is the store fingerprint followed by ";context=" and 64 uppercase hex characters,
    /// since a SHA-256 digest is 32 bytes.
    /// </summary>
    private string Fingerprint(CurrentUserRegistryStringPreferenceState state, CurrentUserRegistryPreferenceContext context) =>
        _store.Fingerprint(state) + ContextFingerprint(context);

    private static string ContextFingerprint(CurrentUserRegistryPreferenceContext context) =>
        $";context={Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context.Serialize())))}";

    /// <summary>
    /// Null means qualification is available. A non-blank message is returned unchanged, and an
    /// empty or whitespace message is replaced by the default text so it still blocks.
    /// </summary>
    private string? QualificationUnavailableReason()
    {
        var message = _qualificationUnavailableReasonProvider?.Invoke();
        return message is null || !string.IsNullOrWhiteSpace(message)
            ? message
            : "Current-user string preference qualification is incomplete. No value will be changed.";
    }

    /// <summary>
    /// The first non-null reason wins, so later sources are consulted only when earlier ones return
    /// null.
    /// </summary>
    private string? GetUnsupportedReason(TweakExecutionContext context) =>
        QualificationUnavailableReason() ??
        WindowsCurrentUserRegistryExecutionSafety.GetUnsupportedReason(context) ??
        _unsupportedReasonProvider?.Invoke();
}
