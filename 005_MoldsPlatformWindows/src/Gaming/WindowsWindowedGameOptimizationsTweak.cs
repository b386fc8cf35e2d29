/*
 * Reads, sets and restores one string value in the per-user DirectX GPU preferences key of a
 * selected account, either turning the windowed-game optimization token on or, in reset mode,
 * removing only that token, with every other token kept in place. DetectAsync captures the value
 * and fingerprints it together with the acquired registry context. CaptureBackupAsync re-reads the
 * value, requires the same fingerprint, serializes a backup and records the prepared state.
 * ApplyAsync and VerifyAsync accept only that prepared state for the same transaction, build and
 * architecture, and ApplyAsync runs once per backup. RollbackAsync works from the backup alone and
 * writes the saved value back only when the current value still equals what this operation would
 * have written.
 */
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Recovery;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Sets the supported current-user global override. The existing
/// DirectXUserGlobalSettings value is edited token-by-token so sibling
/// preferences remain in their original order.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class WindowsWindowedGameOptimizationsTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Relative to the selected account's hive under HKEY_USERS, not HKEY_CURRENT_USER;
    /// OpenUserHive opens that hive by SID before this path is used.
    /// </summary>
    internal const string KeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    internal const string ValueName = "DirectXUserGlobalSettings";
    /// <summary>
    /// Registry access goes through these delegates. The native ones use the context to open the
    /// account hive, while the fixture constructor wraps delegates that ignore it.
    /// </summary>
    private readonly Func<CurrentUserRegistryPreferenceContext,
        WindowedGameOptimizationsRegistryState> _capture;
    private readonly Action<CurrentUserRegistryPreferenceContext, string>
        _apply;
    private readonly Action<CurrentUserRegistryPreferenceContext,
        WindowedGameOptimizationsRegistryState> _restore;
    /// <summary>
    /// Returns null when execution may proceed, otherwise a reason that callers turn into
    /// NotApplicable, Blocked or Fail.
    /// </summary>
    private readonly Func<TweakExecutionContext, string?> _executionSafety;
    /// <summary>
    /// Raw context factory; callers go through ReadContext, which validates the result and checks
    /// its transport.
    /// </summary>
    private readonly Func<CurrentUserRegistryPreferenceContext> _readContext;
    /// <summary>
    /// ReadContext requires this flag to equal whether the acquired context's Transport is
    /// "Native", so a native instance cannot run on a non-native context and a fixture instance
    /// cannot run on a native one.
    /// </summary>
    private readonly bool _nativeTransport;
    /// <summary>
    /// True selects removal of the owned token instead of setting it on; only
    /// CreateWindowsDefaultReset or the fixture constructor set it.
    /// </summary>
    private readonly bool _reset;
    /// <summary>
    /// The prepared fields are cleared and refilled by CaptureBackupAsync and read by ApplyAsync
    /// and VerifyAsync through PreparedMatches, so one instance holds at most one prepared
    /// operation at a time.
    /// </summary>
    private WindowedGameOptimizationsRegistryState? _preparedState;
    private CurrentUserRegistryPreferenceContext? _preparedRegistryContext;
    private string? _preparedFingerprint;
    private Guid _preparedTransactionId;
    private string? _preparedBuild;
    private string? _preparedArchitecture;
    /// <summary>
    /// Set before any compliance check or write, so Apply runs at most once per backup, and Verify
    /// refuses to run until Apply has got this far.
    /// </summary>
    private bool _applyAttempted;

    /// <summary>Creates the native current-user production operation.</summary>
    public WindowsWindowedGameOptimizationsTweak()
        : this(
            CaptureState,
            ApplyValue,
            RestoreState,
            WindowsCurrentUserRegistryExecutionSafety.GetUnsupportedReason,
            CurrentUserRegistryPreferenceContext.AcquireNative,
            nativeTransport: true)
    {
    }

    /// <summary>Initializes the synthetic fixture constructor.</summary>
    internal WindowsWindowedGameOptimizationsTweak(
        Func<WindowedGameOptimizationsRegistryState> capture,
        Action<string> apply,
        Action<WindowedGameOptimizationsRegistryState> restore,
        Func<TweakExecutionContext, string?> executionSafety,
        Func<CurrentUserRegistryPreferenceContext>?
            readContext = null,
        bool windowsDefaultReset = false)
        : this(
            (_) => capture(),
            (_, value) => apply(value),
            (_, original) => restore(original),
            executionSafety,
            readContext ?? SyntheticContext(),
            false,
            windowsDefaultReset)
    {
        // The chained constructor only captures these delegates inside lambdas, so a null argument
        // is still rejected here, before any lambda can be invoked.
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(apply);
        ArgumentNullException.ThrowIfNull(restore);
    }

    /// <inheritdoc />
    public TweakMetadata Metadata { get; } = new()
    {
        Id = "gaming.enable-windowed-game-optimizations",
        Name = "Enable optimizations for windowed games",
        Description =
            "Sets the global preference for optimizations for windowed games to " +
            "on while preserving other graphics preferences. Compatible DirectX " +
            "10 and 11 games may use a lower-latency presentation path; per-game " +
            "settings still apply.",
        Classification = TweakClassification.Gaming,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple,
        RequiresRestart = false,
        Evidence = new[]
        {
            "https://support.microsoft.com/en-us/windows/hardware/display-graphics/optimizations-for-windowed-games-in-windows-11",
            "Microsoft documents the Windows 11 flip-model optimization, reduced frame latency, and per-application override path for compatible DirectX 10 and 11 windowed games.",
            "MOLDS preserves unknown DirectXUserGlobalSettings tokens and their exact order instead of replacing the complete semicolon-delimited value."
        }
    };

    /// <summary>
    /// Shared by both constructors and by CreateWindowsDefaultReset. Only executionSafety is
    /// null-checked here, because the native path passes static methods and the fixture path checks
    /// its own delegates.
    /// </summary>
    private WindowsWindowedGameOptimizationsTweak(
        Func<CurrentUserRegistryPreferenceContext,
            WindowedGameOptimizationsRegistryState> capture,
        Action<CurrentUserRegistryPreferenceContext, string> apply,
        Action<CurrentUserRegistryPreferenceContext,
            WindowedGameOptimizationsRegistryState> restore,
        Func<TweakExecutionContext, string?> executionSafety,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        bool nativeTransport,
        bool windowsDefaultReset = false)
    {
        ArgumentNullException.ThrowIfNull(executionSafety);
        _capture = capture;
        _apply = apply;
        _restore = restore;
        _executionSafety = executionSafety;
        _readContext = readContext;
        _nativeTransport = nativeTransport;
        _reset = windowsDefaultReset;
    }

    /// <summary>
    /// Builds a new instance with the same delegates in reset mode. Prepared backup state is not
    /// copied, so the reset instance needs its own CaptureBackupAsync.
    /// </summary>
    internal WindowsWindowedGameOptimizationsTweak CreateWindowsDefaultReset() =>
        new(_capture, _apply, _restore, _executionSafety, _readContext,
            _nativeTransport, windowsDefaultReset: true);

    internal bool IsWindowsDefaultReset => _reset;

    /// <inheritdoc />
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(
        TweakExecutionContext context) =>
        new[] { MutationTarget.RegistryValue("HKCU", KeyPath, ValueName) };

    /// <inheritdoc />
    public ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The reason is checked before any registry read, so an unsupported context or a build
        // below 22000 never touches the hive.
        cancellationToken.ThrowIfCancellationRequested();
        if (GetUnsupportedReason(context) is { } unsupported)
        {
            return ValueTask.FromResult(
                TweakDetection.NotApplicable(unsupported));
        }

        // A transport mismatch or an invalid context throws here, and the exception is not caught
        // in DetectAsync.
        CurrentUserRegistryPreferenceContext registryContext =
            ReadContext();
        WindowedGameOptimizationsRegistryState current =
            Capture(registryContext);
        // A non-string value, or a string that the policy refuses, gives CanApply false, and the
        // value is reported as Blocked rather than applicable.
        var plan = Evaluate(current);
        if (!plan.Plan.CanApply)
        {
            // Malformed or redirected data is a policy block rather than an
            // error: the exact bytes remain untouched for external review.
            return ValueTask.FromResult(
                TweakDetection.Blocked(plan.Plan.Explanation));
        }

        // The fingerprint covers both the captured value and the registry context, so identical
        // data read from another account, session or view yields a different fingerprint, and
        // later steps refuse it.
        string fingerprint = Fingerprint(current, registryContext);
        // In reset mode, compliant means the owned token is already absent; the string value may
        // still hold other tokens.
        if (_reset)
        {
            return ValueTask.FromResult(
                plan.Plan.IsCompliant
                    ? TweakDetection.AlreadyCompliant(
                        "The windowed-game optimization token is not set, the Windows default.",
                        fingerprint)
                    : TweakDetection.Applicable(
                        "Only the windowed-game optimization token will be removed; every other DirectX preference token is kept.",
                        fingerprint));
        }

        // In apply mode the policy's own explanation is passed through with a restart note
        // appended.
        return ValueTask.FromResult(
            plan.Plan.IsCompliant
                ? TweakDetection.AlreadyCompliant(
                    "The global windowed-game optimization preference is set to on. Existing DirectX preference tokens remain unchanged.",
                    fingerprint)
                : TweakDetection.Applicable(
                    plan.Plan.Explanation +
                    " Restart the affected game after applying.",
                    fingerprint));
    }

    /// <inheritdoc />
    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Clearing every prepared field first means a rejected or failed backup call leaves
        // nothing that PreparedMatches could accept from an earlier call.
        _preparedState = null;
        _preparedRegistryContext = null;
        _preparedFingerprint = null;
        _preparedTransactionId = Guid.Empty;
        _preparedBuild = null;
        _preparedArchitecture = null;
        _applyAttempted = false;
        cancellationToken.ThrowIfCancellationRequested();
        // An empty transaction id or a blank architecture would make PreparedMatches unusable
        // later, so both are refused here along with non-admissible detections.
        if (context.TransactionId == Guid.Empty ||
            string.IsNullOrWhiteSpace(context.System.Architecture) ||
            detection.Applicability is not (
                Applicability.Applicable or Applicability.AlreadyCompliant))
        {
            throw new InvalidOperationException(
                "An admissible detection, nonempty transaction and architecture are required for DirectX preference backup.");
        }

        string? unsupported = GetUnsupportedReason(context);
        if (unsupported is not null)
        {
            throw new InvalidOperationException(unsupported);
        }

        // The value is re-read rather than taken from detection, and the ordinal fingerprint
        // comparison makes any change in value bytes or context between detection and backup
        // throw.
        CurrentUserRegistryPreferenceContext registryContext =
            ReadContext();
        WindowedGameOptimizationsRegistryState current =
            Capture(registryContext);
        string fingerprint = Fingerprint(current, registryContext);
        if (!Evaluate(current).Plan.CanApply ||
            !string.Equals(
                detection.StateFingerprint,
                fingerprint,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The DirectX preference changed or became unsupported before backup.");
        }

        // Schema 2 stores the acquired registry context in metadata under "registry-context";
        // RollbackAsync parses it back through ReadBackupContext. ResetMetadata adds receipt
        // fields only in reset mode.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 2,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(current),
            Metadata = ResetMetadata(current, new(StringComparer.Ordinal)
            {
                ["scope"] = "CurrentUserDirectXGlobalPreferences",
                ["mutation"] = "TokenPreserving",
                ["registry-context"] = registryContext.Serialize()
            })
        };
        // Running the strict reader on the artifact just built means a payload that RollbackAsync
        // would refuse fails here, before any write. The prepared state is the parsed copy, not
        // the live capture.
        _preparedState = ReadBackup(artifact);
        _preparedRegistryContext = registryContext;
        _preparedFingerprint = fingerprint;
        _preparedTransactionId = context.TransactionId;
        // Build and architecture are stored as strings because PreparedMatches compares them
        // ordinally against the context given to Apply and Verify.
        _preparedBuild = context.System.OperatingSystemVersion.ToString();
        _preparedArchitecture = context.System.Architecture;
        return ValueTask.FromResult(artifact);
    }

    /// <inheritdoc />
    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Both conditions give the same message: a mismatched preparation and a second Apply on
        // the same backup are both refused.
        if (!PreparedMatches(context, detection) || _applyAttempted)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply requires an unused DirectX preference backup from the same admissible detection, transaction, build and architecture."));
        }

        // The execution-safety delegate and the build check are evaluated again on the Apply
        // context rather than trusting the earlier detection.
        if (GetUnsupportedReason(context) is { } unsupported)
        {
            return ValueTask.FromResult(
                OperationResult.Blocked(
                    "Apply blocked before mutation. " + unsupported));
        }

        // The context saved at backup is reused, not re-acquired; EnsureContext compares a fresh
        // acquisition against it and throws if they differ.
        CurrentUserRegistryPreferenceContext registryContext =
            _preparedRegistryContext!;
        WindowedGameOptimizationsRegistryState current;
        // Only the listed exception types are turned into Blocked; any other exception from
        // reacquiring or capturing propagates to the caller.
        try
        {
            EnsureContext(registryContext);
            current = Capture(registryContext);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or
                UnauthorizedAccessException or
                System.Security.SecurityException or
                System.IO.InvalidDataException)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The original DirectX preference account/session/view or state could not be reacquired before Apply; no write was attempted."));
        }

        // Prepared fingerprint, detection fingerprint and a fingerprint of the fresh capture must
        // all be equal, so a change made after backup blocks the write.
        if (_preparedState is null ||
            _preparedTransactionId != context.TransactionId ||
            !string.Equals(
                _preparedFingerprint,
                detection.StateFingerprint,
                StringComparison.Ordinal) ||
            !string.Equals(
                detection.StateFingerprint,
                Fingerprint(current, registryContext),
                StringComparison.Ordinal))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply blocked before mutation because the DirectX preference, " +
                "preserved backup or transaction changed after detection. " +
                "Refresh Core and review the new state; no Registry " +
                "preference was changed."));
        }

        // A plan that can apply but has no desired value gives no string to write, so it is
        // treated as blocked.
        var plan = Evaluate(current);
        if (!plan.Plan.CanApply || plan.Plan.DesiredValue is null)
        {
            return ValueTask.FromResult(
                OperationResult.Blocked(
                    "Apply blocked before mutation. " + plan.Plan.Explanation));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Set before the compliance branch, so an already-compliant Apply still counts as an
        // attempt, and VerifyAsync can then confirm the unchanged value.
        _applyAttempted = true;
        if (plan.Plan.IsCompliant)
        {
            return ValueTask.FromResult(OperationResult.Ok(_reset
                ? "The windowed-game optimization token was already absent; no Registry write was required."
                : "The global windowed-game optimization preference was already set to on; no Registry write was required."));
        }

        // The context is checked again immediately before the write, separately from the earlier
        // capture, so a switch during the plan steps blocks without writing.
        try
        {
            EnsureContext(registryContext);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or
                UnauthorizedAccessException or
                System.Security.SecurityException or
                System.IO.InvalidDataException)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The original DirectX preference context changed before its write; no write was attempted."));
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (_reset)
        {
            // Removing only the owned token lets Windows supply its own
            // default. Every unknown sibling token and its order are
            // preserved; a value that would be left empty is deleted rather
            // than written as an empty string.
            if (plan.Plan.DesiredValue.Length == 0)
            {
                // When the owned token was the only content, the desired value is empty. Restoring
                // an absent-value snapshot deletes the value, and KeyExisted true stops
                // RestoreState from deleting the key.
                _restore(registryContext, new WindowedGameOptimizationsRegistryState(
                    true, new(false, null, null)));
            }
            else
            {
                _apply(registryContext, plan.Plan.DesiredValue);
            }

            // This check after the write is not wrapped in a catch, so a context change detected
            // here surfaces as an exception after the value was written.
            EnsureContext(registryContext);
            return ValueTask.FromResult(OperationResult.Ok(
                "The windowed-game optimization token was removed; Windows uses its default again. Every other DirectX preference token was kept."));
        }

        // Apply mode writes the policy's complete desired string as a plain string value,
        // replacing the old string in one call.
        _apply(registryContext, plan.Plan.DesiredValue);
        EnsureContext(registryContext);
        return ValueTask.FromResult(OperationResult.Ok(
            "The global windowed-game optimization preference was set to on without replacing any sibling DirectX preference token. Restart the affected game; its effective presentation path is not measured by this setting."));
    }

    /// <inheritdoc />
    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Verify needs both a matching preparation and a recorded Apply attempt, so it cannot
        // vouch for a state this instance did not try to produce.
        if (!PreparedMatches(context, detection) || !_applyAttempted)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Verification requires a DirectX preference attempt from the same prepared detection and context."));
        }

        // An unsupported context here is a failure, not a block, because a write may already have
        // happened.
        if (GetUnsupportedReason(context) is { } unsupported)
        {
            return ValueTask.FromResult(OperationResult.Fail(unsupported));
        }

        CurrentUserRegistryPreferenceContext registryContext =
            _preparedRegistryContext!;
        WindowedGameOptimizationsRegistryState actual;
        try
        {
            EnsureContext(registryContext);
            actual = Capture(registryContext);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or
                UnauthorizedAccessException or
                System.Security.SecurityException or
                System.IO.InvalidDataException)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "Verification could not reacquire the original DirectX preference account/session/view and state."));
        }

        var plan = Evaluate(actual);
        // The owned snapshot is the value this mode would write, computed from the pre-apply
        // prepared state rather than from the current value.
        RegistryValueSnapshot? owned = _preparedState is null
            ? null
            : OwnedSnapshot(_preparedState);
        // Compliance alone is not enough: the serialized value must equal the owned snapshot
        // exactly, so a compliant value whose sibling tokens changed still fails.
        return ValueTask.FromResult(
            _preparedTransactionId == context.TransactionId &&
            owned is not null && plan.Plan.CanApply &&
            plan.Plan.IsCompliant && TargetMatches(actual, owned)
                ? OperationResult.Ok(
                    "The optimizations-for-windowed-games token was verified and every sibling DirectX preference remains represented in the same value.")
                : OperationResult.Fail(
                    "The optimizations-for-windowed-games token could not be verified after application."));
    }

    /// <summary>
    /// An empty transaction id never matches, even if the prepared id is also empty, and every
    /// comparison is ordinal.
    /// </summary>
    private bool PreparedMatches(
        TweakExecutionContext context,
        TweakDetection detection) =>
        _preparedState is not null && _preparedRegistryContext is not null &&
        context.TransactionId != Guid.Empty &&
        context.TransactionId == _preparedTransactionId &&
        detection.Applicability is (
            Applicability.Applicable or Applicability.AlreadyCompliant) &&
        string.Equals(
            detection.StateFingerprint,
            _preparedFingerprint,
            StringComparison.Ordinal) &&
        string.Equals(
            context.System.OperatingSystemVersion.ToString(),
            _preparedBuild,
            StringComparison.Ordinal) &&
        string.Equals(
            context.System.Architecture,
            _preparedArchitecture,
            StringComparison.Ordinal);

    /// <inheritdoc />
    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        // The backup is validated before anything else; a malformed artifact throws
        // InvalidDataException out of RollbackAsync without any registry access.
        WindowedGameOptimizationsRegistryState previous =
            ReadBackup(backup);
        // Schema-1 receipts carry no registry context, so they go through the bridge instead of
        // ReadBackupContext.
        if (backup.SchemaVersion == 1)
        {
            if (!HistoricalReceiptBridge.IsUnbound(backup))
            {
                return ValueTask.FromResult(OperationResult.Blocked(
                    "A schema-1 DirectX preference receipt cannot carry an account/session/view binding. Its original is preserved; nothing was written."));
            }

            // The receipt is re-labelled as schema 2 and bound to the currently acquired context,
            // then this method is re-entered, so the bound copy follows the normal schema-2 checks
            // below.
            return HistoricalReceiptBridge.RestoreWithAcquiredContext(
                backup with { SchemaVersion = 2 },
                () => ReadContext().Serialize(),
                bound => RollbackAsync(context, bound, cancellationToken),
                " Historical receipt without a saved account binding: restored for the signed-in account of this session (Registry64).");
        }

        // The context comes only from the backup's metadata; rollback never acquires a context of
        // its own on this path.
        CurrentUserRegistryPreferenceContext registryContext =
            ReadBackupContext(backup);
        // Only the execution-safety delegate is checked here, not GetUnsupportedReason, so the
        // build 22000 requirement does not block a rollback.
        if (_executionSafety(context) is { } unsafeContext)
        {
            return ValueTask.FromResult(
                OperationResult.Blocked(
                    WindowsCurrentUserRegistryExecutionSafety
                        .BuildRestoreBlockedMessage(unsafeContext)));
        }

        WindowedGameOptimizationsRegistryState current;
        RegistryValueSnapshot? owned;
        string? writeFailure;
        WindowedGameOptimizationsRegistryState final;
        try
        {
            EnsureContext(registryContext);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or
                UnauthorizedAccessException or
                System.Security.SecurityException or
                System.IO.InvalidDataException)
        {
            // The saved target belongs to an account, logon/session or view
            // that is not the acquired transport. Treat it as a security/data
            // binding: do not authorize recovery by enumerating another
            // account and do not write.
            return ValueTask.FromResult(
                OperationResult.Blocked(
                    "The saved DirectX preference account/session/view does not match the current transport; no recovery resource read or write was authorized."));
        }

        // Unlike the binding check above, any exception while establishing current state becomes
        // Fail, with only its type name reported.
        try
        {
            EnsureContext(registryContext);
            current = Capture(registryContext);
        }
        catch (Exception exception)
        {
            return ValueTask.FromResult(
                OperationResult.Fail(
                    "DirectX preference restoration cannot establish current state (" +
                    exception.GetType().Name + "); no write was attempted."));
        }
        // The early exit covers two cases. StatesMatch means the value and the key existence both
        // match. TargetMatches alone means the value matches but the key existence differs from
        // the backup.
        if (StatesMatch(current, previous) ||
            TargetMatches(current, previous.Value))
        {
            return ValueTask.FromResult(OperationResult.Ok(
                StatesMatch(current, previous)
                    ? "The exact saved DirectX preference state is already present; no restore write was required."
                    : "The exact saved DirectX target value is already present; its Registry container differs from the backup and is not claimed as recovered. No restore write was required."));
        }

        // The saved value is written back only when the current value equals what this operation
        // would have produced from it. For example, if a sibling token was edited after Apply, the
        // current value no longer matches the owned snapshot, and rollback is blocked.
        owned = OwnedSnapshot(previous);
        if (owned is null || !TargetMatches(current, owned))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Restore blocked because the DirectX preference no longer matches the MOLDS-applied state; the external or indeterminate change was preserved and the original was not restored."));
        }

        // A write failure is recorded instead of returned, so the final read below can still
        // report whether the saved value ended up present.
        writeFailure = null;
        try
        {
            EnsureContext(registryContext);
            _restore(registryContext, previous);
            EnsureContext(registryContext);
        }
        catch (Exception exception)
        {
            writeFailure = exception.GetType().Name;
        }

        try
        {
            // Any exception here becomes Fail, with the write outcome included so the caller can
            // tell whether the write itself had completed.
            final = Capture(registryContext);
        }
        catch (Exception exception)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"DirectX preference restoration could not be verified ({exception.GetType().Name}); write outcome: {writeFailure ?? "completed"}."));
        }
        if (writeFailure is not null)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"DirectX preference restoration reported a write failure ({writeFailure}); exact saved target matched at final read: {TargetMatches(final, previous.Value)}."));
        }

        // Success is claimed in two cases: an exact state match, or a value match where the key
        // container differs. Anything else is a failure.
        return ValueTask.FromResult(StatesMatch(final, previous)
            ? OperationResult.Ok("The exact previous DirectX preference representation was restored and verified.")
            : TargetMatches(final, previous.Value)
                ? OperationResult.Ok("The exact previous DirectX target value was restored and verified; its Registry container differs from the backup and is not claimed as recovered.")
                : OperationResult.Fail("The exact previous DirectX preference target could not be restored."));
    }

    /// <summary>
    /// Execution safety is checked first, so its reason wins over the build check when both apply.
    /// </summary>
    private string? GetUnsupportedReason(TweakExecutionContext context)
    {
        if (_executionSafety(context) is { } safety)
        {
            return safety;
        }

        // Below build 22000 the operation reports the reason stated in the message and does
        // nothing else.
        return context.System.OperatingSystemVersion.Build >= 22000
            ? null
            : "Optimizations for windowed games require Windows 11 build 22000 or later.";
    }

    /// <summary>
    /// Opens HKEY_USERS in the context's registry view, then the subkey named by InteractiveSid.
    /// The base key is disposed here, and the caller owns and disposes the returned subkey.
    /// </summary>
    private static RegistryKey OpenUserHive(
        CurrentUserRegistryPreferenceContext context,
        bool writable)
    {
        using RegistryKey users = RegistryKey.OpenBaseKey(
            RegistryHive.Users, context.View);
        // An unloaded hive becomes InvalidDataException, one of the exception types that Apply,
        // Verify and Rollback catch.
        return users.OpenSubKey(context.InteractiveSid, writable) ??
            throw new InvalidDataException(
                "The selected account hive is not loaded or cannot be opened.");
    }

    /// <summary>
    /// A missing key gives KeyExisted false and an absent-value snapshot; otherwise the value is
    /// captured by ExactRegistryValueStore with its round-trip check.
    /// </summary>
    private static WindowedGameOptimizationsRegistryState CaptureState(
        CurrentUserRegistryPreferenceContext context)
    {
        using RegistryKey user = OpenUserHive(context, writable: false);
        using RegistryKey? key = user.OpenSubKey(KeyPath, false);
        return new WindowedGameOptimizationsRegistryState(
            key is not null,
            key is null
                ? new(false, null, null)
                : ExactRegistryValueStore.CaptureRoundTripChecked(
                    key,
                    ValueName));
    }

    /// <summary>
    /// CreateSubKey creates the key path if it is missing. The value is written as a plain string
    /// and flushed before the keys are disposed.
    /// </summary>
    private static void ApplyValue(
        CurrentUserRegistryPreferenceContext context,
        string desired)
    {
        using RegistryKey user = OpenUserHive(context, writable: true);
        using RegistryKey key = user.CreateSubKey(KeyPath, true) ??
            throw new InvalidOperationException("The current-user DirectX preference key could not be opened.");
        key.SetValue(ValueName, desired, RegistryValueKind.String);
        key.Flush();
    }

    /// <summary>
    /// Puts back the exact saved snapshot through ExactRegistryValueStore, then removes the key
    /// again if it did not exist before and is now empty.
    /// </summary>
    private static void RestoreState(
        CurrentUserRegistryPreferenceContext context,
        WindowedGameOptimizationsRegistryState previous)
    {
        using RegistryKey user = OpenUserHive(context, writable: true);
        // The key is created only when the saved value existed; restoring an absent value just
        // opens the key, so a missing key is never created only to hold nothing.
        using (RegistryKey? key = previous.Value.Existed
                   ? user.CreateSubKey(KeyPath, true)
                   : user.OpenSubKey(KeyPath, true))
        {
            // With no key and an absent saved value, there is nothing to remove, so this case
            // falls through without error.
            if (key is not null)
            {
                ExactRegistryValueStore.Restore(
                    key,
                    ValueName,
                    previous.Value);
                key.Flush();
            }
            else if (previous.Value.Existed)
            {
                throw new InvalidOperationException(
                    "The selected account's DirectX preference key could not be opened.");
            }
        }

        // Deleting only an empty key that had not existed before avoids removing values or subkeys
        // that someone else added meanwhile.
        if (!previous.KeyExisted && IsKeyEmpty(user))
        {
            user.DeleteSubKey(KeyPath, false);
        }
    }

    /// <summary>
    /// A non-object root is reported the same way as a missing field, so callers can pass any
    /// element without checking its kind first.
    /// </summary>
    private static JsonElement RequireProperty(
        JsonElement root,
        string name) =>
        root.ValueKind == JsonValueKind.Object &&
        root.TryGetProperty(name, out JsonElement property)
            ? property
            : throw new InvalidDataException(
                "The DirectX preference backup has missing material fields.");

    /// <summary>
    /// Only JSON true or false is accepted; strings such as "true" and numbers are refused rather
    /// than converted.
    /// </summary>
    private static bool RequireBoolean(JsonElement root, string name)
    {
        JsonElement property = RequireProperty(root, name);
        return property.ValueKind is JsonValueKind.True
            or JsonValueKind.False
            ? property.GetBoolean()
            : throw new InvalidDataException(
                "The DirectX preference backup has a malformed Boolean field.");
    }

    /// <summary>
    /// Names are compared case-insensitively, so "Value" and "value" in the same object count as
    /// duplicates. The check recurses into nested objects and arrays.
    /// </summary>
    private static void ValidateUniqueObjects(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InvalidDataException(
                        "The DirectX preference backup has ambiguous duplicate fields.");
                }

                ValidateUniqueObjects(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in element.EnumerateArray())
            {
                ValidateUniqueObjects(child);
            }
        }
    }

    /// <summary>
    /// A null string is invalid; an empty string decodes to zero bytes and passes.
    /// </summary>
    private static bool ValidBinary(string? value)
    {
        if (value is null)
        {
            return false;
        }

        try
        {
            _ = Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a schema 1 or 2 backup of this tweak strictly: no duplicate fields, every material
    /// field present, a value whose existence agrees with its kind and payload, and valid Base64
    /// binary data. Anything else is refused rather than restored.
    /// </summary>
    private static WindowedGameOptimizationsRegistryState ReadBackup(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // The id literal must equal Metadata.Id, and only schemas 1 and 2 are read.
        if (backup.TweakId != "gaming.enable-windowed-game-optimizations" ||
            backup.SchemaVersion is not (1 or 2) ||
            string.IsNullOrWhiteSpace(backup.PayloadJson))
        {
            throw new InvalidDataException(
                "The DirectX preference backup belongs to another operation or schema.");
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(backup.PayloadJson);
            JsonElement root = document.RootElement;
            ValidateUniqueObjects(root);
            bool keyExisted = RequireBoolean(root, "KeyExisted");
            JsonElement value = RequireProperty(root, "Value");
            bool existed = RequireBoolean(value, "Existed");
            JsonElement kind = RequireProperty(value, "Kind");
            JsonElement captured = RequireProperty(value, "Value");
            // Consistency rules: an existing value needs a numeric Kind and an object Value; an
            // absent value needs both as null; and a value cannot exist without its key. For
            // example, KeyExisted false with Existed true is refused.
            if (existed != (kind.ValueKind == JsonValueKind.Number) ||
                existed != (captured.ValueKind == JsonValueKind.Object) ||
                (!existed && (kind.ValueKind != JsonValueKind.Null || captured.ValueKind != JsonValueKind.Null)) ||
                (existed && !keyExisted))
            {
                throw new InvalidDataException(
                    "The DirectX preference backup value is inconsistent.");
            }

            // When the value exists, BinaryBase64 must be present, because RequireProperty throws
            // otherwise; only a string is decoded, and a null is allowed through.
            if (existed &&
                RequireProperty(captured, "BinaryBase64") is { ValueKind: JsonValueKind.String } binary &&
                !ValidBinary(binary.GetString()))
            {
                throw new InvalidDataException(
                    "The DirectX preference backup has malformed binary data.");
            }

            // The structural checks run on the raw document first; only then is the same payload
            // deserialized into the state record.
            var state = JsonSerializer.Deserialize<WindowedGameOptimizationsRegistryState>(backup.PayloadJson)
                ?? throw new InvalidDataException("The DirectX preference backup is empty.");
            // The deserialized Kind must be a defined RegistryValueKind, so an out-of-range number
            // that passed the JSON checks is still refused.
            if (state.Value is null ||
                (state.Value.Existed && (state.Value.Kind is not { } valueKind || !Enum.IsDefined(valueKind))))
            {
                throw new InvalidDataException(
                    "The DirectX preference backup value is inconsistent.");
            }

            return state;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The DirectX preference backup is malformed.", exception);
        }
    }

    private (WindowedGameOptimizationsValuePlan Plan, string Original)
        Evaluate(WindowedGameOptimizationsRegistryState state)
    {
        return _reset ? EvaluateWindowsDefault(state) : EvaluateApply(state);
    }

    private static (WindowedGameOptimizationsValuePlan Plan, string Original)
        EvaluateWindowsDefault(
            WindowedGameOptimizationsRegistryState state)
    {
        // An absent value is planned as if it were the empty string, which the policy can treat as
        // already without the owned token.
        if (!state.Value.Existed)
        {
            return (WindowedGameOptimizationsValuePolicy
                .CreateWindowsDefaultPlan(string.Empty), string.Empty);
        }

        // Any registry kind other than String, or a string with no captured text, yields CanApply
        // false with no desired value, so the value is left untouched.
        if (state.Value.Kind != RegistryValueKind.String ||
            state.Value.Value?.StringValue is not { } original)
        {
            return (
                new WindowedGameOptimizationsValuePlan(
                    false,
                    false,
                    null,
                    "DirectXUserGlobalSettings exists with a non-string Registry type. MOLDS will not replace that external representation."),
                string.Empty);
        }

        return (
            WindowedGameOptimizationsValuePolicy
                .CreateWindowsDefaultPlan(original),
            original);
    }

    /// <summary>
    /// Returns the snapshot this mode's write would leave, computed from a pre-apply state; Verify
    /// and Rollback compare live values against it.
    /// </summary>
    private RegistryValueSnapshot? OwnedSnapshot(
        WindowedGameOptimizationsRegistryState previous)
    {
        if (!_reset)
        {
            return CreateAppliedSnapshot(previous);
        }

        (WindowedGameOptimizationsValuePlan plan, string _) =
            EvaluateWindowsDefault(previous);
        if (!plan.CanApply || plan.DesiredValue is null)
        {
            return null;
        }

        // An empty desired value maps to an absent-value snapshot, matching the value deletion
        // that ApplyAsync performs in reset mode.
        return plan.DesiredValue.Length == 0
            ? new RegistryValueSnapshot(false, null, null)
            : new RegistryValueSnapshot(
                true,
                RegistryValueKind.String,
                new RegistryCapturedValue(
                    plan.DesiredValue,
                    null,
                    null,
                    null,
                    null));
    }

    /// <summary>
    /// Apply mode returns the metadata unchanged. Reset mode adds receipt fields describing the
    /// value before the reset.
    /// </summary>
    private IReadOnlyDictionary<string, string?> ResetMetadata(
        WindowedGameOptimizationsRegistryState state,
        Dictionary<string, string?> metadata)
    {
        if (!_reset)
        {
            return metadata;
        }

        string previousValue =
            state.Value is { Existed: true, Value.StringValue: { } text }
                ? $"DirectXUserGlobalSettings \"{text}\""
                : "DirectXUserGlobalSettings absent";
        // Long values are cut so the receipt stays bounded: a 350-character description keeps its
        // first 300 characters plus the ellipsis, 301 in all.
        const int maximumValueCharacters = 300;
        string recordedValue = previousValue.Length <= maximumValueCharacters
            ? previousValue
            : previousValue[..maximumValueCharacters] + "…";
        foreach (KeyValuePair<string, string?> field in
            WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                WindowsDefaultResetTransport.WindowedGameOptimizations,
                recordedValue))
        {
            // Dictionary.Add throws on a key that is already present, so a receipt field cannot
            // silently replace scope, mutation or registry-context.
            metadata.Add(field.Key, field.Value);
        }

        return metadata;
    }

    /// <summary>
    /// Mirrors EvaluateWindowsDefault, but uses the policy's set-on plan instead of its removal
    /// plan.
    /// </summary>
    private static (WindowedGameOptimizationsValuePlan Plan, string Original)
        EvaluateApply(WindowedGameOptimizationsRegistryState state)
    {
        if (!state.Value.Existed)
        {
            return (WindowedGameOptimizationsValuePolicy.CreatePlan(string.Empty), string.Empty);
        }

        if (state.Value.Kind != RegistryValueKind.String ||
            state.Value.Value?.StringValue is not { } original)
        {
            return (
                new WindowedGameOptimizationsValuePlan(
                    false,
                    false,
                    null,
                    "DirectXUserGlobalSettings exists with a non-string Registry type. MOLDS will not replace that external representation."),
                string.Empty);
        }

        return (
            WindowedGameOptimizationsValuePolicy.CreatePlan(original),
            original);
    }

    /// <summary>
    /// Only the string field of the captured value is filled; the comparison in TargetMatches
    /// relies on the captured value serializing its other fields as null too.
    /// </summary>
    private static RegistryValueSnapshot? CreateAppliedSnapshot(
        WindowedGameOptimizationsRegistryState previous)
    {
        (WindowedGameOptimizationsValuePlan plan, string _) =
            EvaluateApply(previous);
        return !plan.CanApply || plan.DesiredValue is null
            ? null
            : new RegistryValueSnapshot(
                true,
                RegistryValueKind.String,
                new RegistryCapturedValue(
                    plan.DesiredValue,
                    null,
                    null,
                    null,
                    null));
    }

    /// <summary>
    /// StatesMatch requires key existence and the value to match, while TargetMatches compares the
    /// value only.
    /// </summary>
    private static bool StatesMatch(
        WindowedGameOptimizationsRegistryState actual,
        WindowedGameOptimizationsRegistryState expected) =>
        actual.KeyExisted == expected.KeyExisted &&
        TargetMatches(actual, expected.Value);

    /// <summary>
    /// Compares the JSON serializations ordinally, so existence, kind and every captured field must
    /// agree exactly.
    /// </summary>
    private static bool TargetMatches(
        WindowedGameOptimizationsRegistryState actual,
        RegistryValueSnapshot expected) =>
        string.Equals(
            JsonSerializer.Serialize(actual.Value),
            JsonSerializer.Serialize(expected),
            StringComparison.Ordinal);

    private static string Fingerprint(
        WindowedGameOptimizationsRegistryState state,
        CurrentUserRegistryPreferenceContext context)
    {
        // The anonymous object serializes state and context together, so a change in either
        // changes the hash; the result is 64 uppercase hex characters of SHA-256 over UTF-8 bytes.
        string canonical = JsonSerializer.Serialize(new { state, context });
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(canonical)));
    }

    private static bool IsKeyEmpty(RegistryKey user)
    {
        using RegistryKey? key = user.OpenSubKey(KeyPath, false);
        // A missing key returns false, so RestoreState attempts no deletion when the key is
        // already gone.
        return key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
    }

    private static Func<CurrentUserRegistryPreferenceContext>
        SyntheticContext()
    {
        // Built once per fixture; the returned delegate always returns this same instance, so the
        // equality check in EnsureContext succeeds on every step. The GUID makes each fixture's
        // context distinct.
        var context = new CurrentUserRegistryPreferenceContext(
            "Synthetic",
            $"Fixture-{Guid.NewGuid():N}",
            "10.0.26100",
            "X64",
            RegistryView.Registry64,
            1,
            "S-1-5-21-1",
            "S-1-5-21-1");
        return () => context;
    }

    private CurrentUserRegistryPreferenceContext ReadContext()
    {
        // Every acquisition is validated before its transport is compared with the instance's
        // flag.
        CurrentUserRegistryPreferenceContext context = _readContext();
        context.Validate();
        if (_nativeTransport != string.Equals(
            context.Transport,
            "Native",
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The acquired preference identity does not match its transport.");
        }

        return context;
    }

    private void EnsureContext(
        CurrentUserRegistryPreferenceContext expected)
    {
        // The expected context is validated too, which covers contexts parsed from a backup and
        // never passed through ReadContext.
        expected.Validate();
        if (ReadContext() != expected)
        {
            throw new InvalidOperationException(
                "The preference account/session/view, machine, build or architecture changed.");
        }
    }

    /// <summary>
    /// The context is checked before and after the delegate, so an account, session or view switch
    /// during the read throws instead of returning data from the wrong hive.
    /// </summary>
    private WindowedGameOptimizationsRegistryState Capture(
        CurrentUserRegistryPreferenceContext context)
    {
        EnsureContext(context);
        WindowedGameOptimizationsRegistryState value = _capture(context);
        EnsureContext(context);
        return value;
    }

    private static CurrentUserRegistryPreferenceContext
        ReadBackupContext(BackupArtifact backup)
    {
        // The count rejects metadata holding the key twice under different letter case; the lookup
        // that follows uses the dictionary's own comparer and needs a non-blank value.
        if (backup.Metadata is null ||
            backup.Metadata.Keys.Count(key => string.Equals(
                key,
                "registry-context",
                StringComparison.OrdinalIgnoreCase)) != 1 ||
            !backup.Metadata.TryGetValue(
                "registry-context",
                out string? serialized) ||
            string.IsNullOrWhiteSpace(serialized))
        {
            throw new InvalidDataException(
                "The DirectX preference backup has no unambiguous acquired Registry context.");
        }

        return CurrentUserRegistryPreferenceContext.Parse(serialized);
    }
}
