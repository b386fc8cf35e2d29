/*
 * Switches three Windows UI animation flags (minimize/restore, client area, menu) either all off
 * or, for the reset variant, all back on, through injected capture, apply and restore delegates.
 * DetectAsync compares the captured tuple with the target and returns a formatted fingerprint.
 * CaptureBackupAsync clears any earlier attempt, checks that fingerprint again, serializes the
 * original tuple and keeps a PreparedState. ApplyAsync and VerifyAsync are accepted only against
 * that prepared transaction, and Apply runs only once per backup. RollbackAsync writes the
 * original back only when the live tuple is still one it can account for. All of this
 * per-transaction state lives on the instance, so calls must follow the order detect, backup,
 * apply, then verify or rollback.
 */
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Presentation;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>Toggles independent visual animations through verifiable SystemParametersInfo values.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class ReduceWindowsAnimationsTweak : ITweak
{
    /// <summary>
    /// Target when _reset is false; the reset variant aims at WindowsDefaultState instead.
    /// </summary>
    private static readonly WindowsAnimationState ReducedState = new(false, false, false);
    private static readonly WindowsAnimationState WindowsDefaultState = new(true, true, true);
    /// <summary>
    /// Selects the target tuple, the detection wording, and whether ReadBackup demands a reset
    /// receipt in the backup metadata.
    /// </summary>
    private readonly bool _reset;
    private readonly Func<WindowsAnimationState> _capture;
    /// <summary>
    /// Receives the desired tuple and the captured original, and reports a result whose
    /// MayRestoreObserved later decides whether a partial state may be rolled back.
    /// </summary>
    private readonly Func<WindowsAnimationState, WindowsAnimationState, WindowsAnimationSetResult> _apply;
    /// <summary>
    /// True for the four-argument constructor and false for the Action adapter; it is copied into
    /// _failedApplyRequiresExactProgress when an apply fails.
    /// </summary>
    private readonly bool _requiresApplyProgress;
    private readonly Action<WindowsAnimationState> _restore;
    /// <summary>
    /// Set only at the end of a successful CaptureBackupAsync; Apply, Verify and the failed-attempt
    /// rollback path all compare the live context against it.
    /// </summary>
    private PreparedState? _prepared;
    /// <summary>
    /// Makes Apply one-shot per backup and is the precondition for Verify; only CaptureBackupAsync
    /// clears it.
    /// </summary>
    private bool _applyAttempted;
    /// <summary>
    /// Holds a post-failure snapshot only when it passed the subset check and, where progress is
    /// required, the result's MayRestoreObserved; otherwise _failedApplyCaptureError holds the
    /// reason.
    /// </summary>
    private WindowsAnimationState? _failedApplyObservedState;
    private string? _failedApplyCaptureError;
    private WindowsAnimationSetResult? _failedApplyResult;
    private bool _failedApplyRequiresExactProgress;
    private WindowsAnimationState Target => _reset ? WindowsDefaultState : ReducedState;

    /// <summary>Creates the animation-disabling tweak.</summary>
    public ReduceWindowsAnimationsTweak()
        : this(WindowsAnimationStore.Capture, WindowsAnimationStore.Set, WindowsAnimationStore.Restore, reset: false)
    {
    }

    /// <summary>
    /// Creates the explicit machine-state Windows-default restore from every independent
    /// animation toggle. Capture and restore are the ordinary verified adapter.
    /// </summary>
    internal static ReduceWindowsAnimationsTweak CreateWindowsDefaultReset() => new(
        WindowsAnimationStore.Capture,
        WindowsAnimationStore.Set,
        WindowsAnimationStore.RestoreFromWindowsDefault,
        reset: true);

    /// <summary>Creates the hermetic animation Reset implementation.</summary>
    internal static ReduceWindowsAnimationsTweak CreateWindowsDefaultResetForTesting(
        Func<WindowsAnimationState> capture,
        Func<WindowsAnimationState, WindowsAnimationState, WindowsAnimationSetResult> apply,
        Action<WindowsAnimationState> restore) => new(capture, apply, restore, reset: true);

    /// <summary>Whether this typed instance is the explicit Windows-default Reset.</summary>
    internal bool IsWindowsDefaultReset => _reset;

    /// <summary>
    /// Wraps a plain Action so each call reports Completed for the desired tuple. Because the
    /// lambda only captures apply, the chained constructor's null check cannot see a null apply, so
    /// the body checks it again.
    /// </summary>
    internal ReduceWindowsAnimationsTweak(
        Func<WindowsAnimationState> capture,
        Action<WindowsAnimationState> apply,
        Action<WindowsAnimationState> restore)
        : this(capture, (desired, _) =>
        {
            apply(desired);
            return WindowsAnimationSetResult.Completed(desired);
        }, restore, reset: false)
    {
        ArgumentNullException.ThrowIfNull(apply);
        // A caller-supplied owner can reject external mutation but has no cross-thread
        // progress observation, so exact final proof must not be manufactured for it.
        _requiresApplyProgress = false;
    }

    /// <summary>
    /// Every other constructor ends here; it sets _requiresApplyProgress true, which the Action
    /// adapter overrides afterwards.
    /// </summary>
    internal ReduceWindowsAnimationsTweak(
        Func<WindowsAnimationState> capture,
        Func<WindowsAnimationState, WindowsAnimationState, WindowsAnimationSetResult> apply,
        Action<WindowsAnimationState> restore,
        bool reset = false)
    {
        _reset = reset;
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(apply);
        ArgumentNullException.ThrowIfNull(restore);

        _capture = capture;
        _apply = apply;
        _requiresApplyProgress = true;
        _restore = restore;
    }

    /// <summary>
    /// Id is stamped into each backup, and ReadBackup rejects any backup whose TweakId differs from
    /// it.
    /// </summary>
    public TweakMetadata Metadata { get; } = new()
    {
        Id = "ui.reduce-windows-animations",
        Name = "Reduce Windows UI animations",
        Description = "Disables minimize/restore, client-area, and menu animations as an optional visual preference.",
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple,
        RequiresRestart = false,
        Evidence = ["https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-systemparametersinfoa"]
    };

    /// <summary>Reads independent animation booleans without writing.</summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Format(current) becomes the detection fingerprint, which CaptureBackupAsync and
        // PreparedMatches compare with ordinal string equality.
        WindowsAnimationState current = _capture();
        if (_reset)
        {
            // For the reset variant, compliance means every flag is on; otherwise it means every
            // flag is off.
            return ValueTask.FromResult(current.IsWindowsDefault
                ? TweakDetection.AlreadyCompliant("The selected Windows UI animations are on, the Windows default.", Format(current))
                : TweakDetection.Applicable("At least one selected Windows UI animation is off (" + Format(current) + ").", Format(current)));
        }

        return ValueTask.FromResult(current.IsReduced
            ? TweakDetection.AlreadyCompliant("The selected Windows UI animations are already disabled.", Format(current))
            : TweakDetection.Applicable("At least one selected Windows UI animation is enabled (" + Format(current) + ").", Format(current)));
    }

    /// <summary>Snapshots all independently changeable visual animation values.</summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Blank stale proof from any earlier attempt so it cannot later authorize a rollback over the new state.
        _prepared = null;
        _applyAttempted = false;
        _failedApplyObservedState = null;
        _failedApplyCaptureError = null;
        _failedApplyResult = null;
        _failedApplyRequiresExactProgress = false;
        cancellationToken.ThrowIfCancellationRequested();
        // Validation runs after the fields are cleared, so a rejected call still leaves no usable
        // earlier proof.
        if (context.TransactionId == Guid.Empty || string.IsNullOrWhiteSpace(context.System.Architecture) || detection.Applicability is not (Applicability.Applicable or Applicability.AlreadyCompliant))
        {
            throw new InvalidOperationException("An admissible detection, nonempty transaction and architecture are required for animation backup.");
        }

        // A fresh read must format to the same fingerprint, so a change made between detection and
        // backup throws instead of recording a different original.
        WindowsAnimationState original = _capture();
        if (!string.Equals(detection.StateFingerprint, Format(original), StringComparison.Ordinal))
            throw new InvalidOperationException("The animation state changed between detection and backup.");
        BackupArtifact backup = new()
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(original)
        };
        // Only the reset variant carries receipt metadata; ReadBackup requires it exactly when
        // _reset is true, so backups from the two variants cannot be swapped.
        if (_reset)
            backup = backup with
            {
                // A boolean animation tuple is only a destination; the native writes themselves
                // do not guarantee one atomic prior-to-WindowsDefault transition.
                Metadata = WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                    WindowsDefaultResetTransport.WindowsAnimations,
                    $"minimize/restore {OnOff(original.MinimizeRestore)}, client area {OnOff(original.ClientArea)}, menus {OnOff(original.Menu)}")
            };
        // Parses the backup just built, so a payload that RollbackAsync could not read fails here
        // before anything is written.
        WindowsAnimationState parsed = ReadBackup(backup);
        cancellationToken.ThrowIfCancellationRequested();
        _prepared = new PreparedState(
            context.TransactionId,
            context.System.OperatingSystemVersion.ToString(),
            context.System.Architecture,
            detection.StateFingerprint,
            parsed,
            backup.PayloadJson);
        return ValueTask.FromResult(backup);
    }

    /// <summary>Applies reduced/default through Windows and requires an exact verified three-value change.</summary>
    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A second Apply on the same backup is blocked even when the first wrote nothing.
        if (!PreparedMatches(context, detection) || _applyAttempted)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply requires an unused animation backup from the same admissible detection, transaction, build and architecture."));
        }

        WindowsAnimationState before = _capture();
        // Compares the whole tuple, so even one flag changed since backup stops the write.
        if (before != _prepared!.Original)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The animation state changed after backup; no setting was written."));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Set before the early return below, so an already-compliant run still counts as attempted
        // and Verify can proceed.
        _applyAttempted = true;
        // For example, a backup taken during an AlreadyCompliant detection: the tuple already
        // equals Target, so no native write happens.
        if (before == Target)
            return ValueTask.FromResult(OperationResult.Ok("The selected animations were already in the requested state; no write was required."));
        try
        {
            WindowsAnimationSetResult result = _apply(Target, _prepared.Original)
                ?? throw new InvalidOperationException("The animation Apply outcome is unavailable.");
            // A non-throwing failure is saved and its Failure is rethrown with its original stack
            // trace, so it reaches the same catch as a thrown exception.
            if (!result.Succeeded)
            {
                _failedApplyResult = result;
                System.Runtime.ExceptionServices.ExceptionDispatchInfo
                    .Capture(result.Failure ?? new InvalidOperationException("The animation Apply outcome is incomplete."))
                    .Throw();
            }
        }
        catch (Exception)
        {
            // When _apply itself threw, _failedApplyResult is still null, so under exact progress
            // the MayRestoreObserved test below yields false and no snapshot is recorded.
            _failedApplyRequiresExactProgress = _requiresApplyProgress;
            // A callback can mutate after its transient capture and then throw. Any captured
            // snapshot may be stale until this same thread proves the write stopped.
            _failedApplyObservedState = null;
            try
            {
                WindowsAnimationState failed = _capture();
                // Each flag must equal the original or the target. Example: original (off, on, on)
                // and target all off; an observation with minimize/restore on matches neither, so
                // it is refused.
                if (IsOriginalOrAppliedSubset(failed, _prepared.Original, Target)
                    && (!_failedApplyRequiresExactProgress || (_failedApplyResult?.MayRestoreObserved(failed) ?? false)))
                {
                    _failedApplyObservedState = failed;
                }
                else
                {
                    // Records why no snapshot was kept; RollbackAsync appends this text to its
                    // Blocked message.
                    _failedApplyCaptureError = _failedApplyRequiresExactProgress
                        ? "OutsideAcquiredProgress"
                        : "UnexpectedTuple";
                }
            }
            catch (Exception observationFailure)
            {
                // Only the exception type name is kept; the apply failure rethrown below stays the
                // visible error.
                _failedApplyCaptureError = observationFailure.GetType().Name;
            }

            // Rethrows the apply failure, not the observation error, leaving the recorded fields
            // for a later rollback.
            throw;
        }
        return ValueTask.FromResult(OperationResult.Ok(
            _reset
                ? "The selected Windows UI animations were turned back on, the Windows default."
                : "The selected Windows UI animations were disabled."));
    }

    /// <summary>Confirms the exact requested animation values after an apply outcome.</summary>
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!PreparedMatches(context, detection) || !_applyAttempted)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Verification requires an animation attempt from the same prepared detection and context."));
        }

        WindowsAnimationState current = _capture();
        // Verification demands every flag equal Target; a partial result fails and reports the
        // formatted tuple.
        return ValueTask.FromResult(current == Target
            ? OperationResult.Ok(_reset ? "The Windows default animation state was verified." : "The reduced Windows animation state was verified.")
            : OperationResult.Fail("Windows animation verification returned " + Format(current) + "."));
    }

    private sealed record PreparedState(
        Guid TransactionId,
        string Build,
        string Architecture,
        string Fingerprint,
        WindowsAnimationState Original,
        string BackupPayload);

    /// <summary>
    /// Reads _prepared once into a local, then requires the same non-empty transaction, an
    /// admissible applicability, the same fingerprint, build string and architecture.
    /// </summary>
    private bool PreparedMatches(TweakExecutionContext context, TweakDetection detection)
    {
        var prepared = _prepared;
        return prepared is not null &&
               context.TransactionId != Guid.Empty &&
               context.TransactionId == prepared.TransactionId &&
               detection.Applicability is Applicability.Applicable or Applicability.AlreadyCompliant &&
               string.Equals(detection.StateFingerprint, prepared.Fingerprint, StringComparison.Ordinal) &&
               string.Equals(context.System.OperatingSystemVersion.ToString(), prepared.Build, StringComparison.Ordinal) &&
               string.Equals(context.System.Architecture, prepared.Architecture, StringComparison.Ordinal);
    }

    /// <summary>Restores exactly the captured boolean independent animation values.</summary>
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        // Runs outside the try below, so a backup with a wrong schema, identity or payload throws
        // instead of returning Blocked.
        WindowsAnimationState original = ReadBackup(backup);
        // The native value is shared. Restore is permitted only when it is still the
        // MOLDS-applied state, the captured original, or a failed-attempt observation proven
        // to contain only the captured-or-target subset. A compound observation is refused.
        try
        {
            WindowsAnimationState observed = _capture();
            // Equality with the original is checked first, so a rollback after a no-op apply
            // writes nothing.
            if (observed == original)
                return ValueTask.FromResult(OperationResult.Ok("The previous Windows animation state is already present; no restore write was required."));
            // Restore goes ahead when the live tuple equals Target and exact progress is not
            // required, or when the failed-attempt check accepts it; under exact progress even an
            // exact Target match must pass that check.
            if ((_failedApplyRequiresExactProgress || observed != Target)
                && !CanRestoreObservedFailedAttempt(context, backup, original, observed))
            {
                return ValueTask.FromResult(OperationResult.Blocked(
                    "Restore blocked before mutation because the current animation state no longer matches the MOLDS-applied state; the external change was preserved and the original state was not restored."
                    + (_failedApplyCaptureError is null ? "" : " Failed-attempt observation: " + _failedApplyCaptureError + ".")));
            }
        }
        catch (Exception cause)
        {
            // Any failure while reading or checking is returned as Blocked, because no write has
            // happened yet.
            return ValueTask.FromResult(OperationResult.Blocked("The fresh animation state could not be compared (" + cause.GetType().Name + "); no restore write was made."));
        }
        string? writeFailure = null;
        try
        {
            // A restore exception is kept by type name so the final state can still be read and
            // reported.
            _restore(original);
        }
        catch (Exception restoreFailure)
        {
            writeFailure = restoreFailure.GetType().Name;
        }

        WindowsAnimationState current;
        try
        {
            current = _capture();
        }
        catch (Exception observationFailure)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"Windows animation restore could not be verified ({observationFailure.GetType().Name}); write outcome: {writeFailure ?? "completed"}."));
        }
        // A reported write failure still yields Fail even if the state read afterwards matches the
        // original.
        if (writeFailure is not null)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"Windows animation restoration reported a write failure ({writeFailure}); final state: {Format(current)}."));
        }
        return ValueTask.FromResult(current == original
            ? OperationResult.Ok("The previous Windows animation state was restored and verified.")
            : OperationResult.Fail("Windows animation restore verification returned " + Format(current) + "."));
    }

    // Keeps ownership strict after an apply failure: the same prepared transaction,
    // receipt, build and architecture must be observed, and never a third state.
    private bool CanRestoreObservedFailedAttempt(TweakExecutionContext context, BackupArtifact backup, WindowsAnimationState original, WindowsAnimationState current)
    {
        // The current tuple must equal the exact snapshot taken right after the failed apply, not
        // just some allowed mix.
        if (!_applyAttempted || _failedApplyObservedState is null || current != _failedApplyObservedState)
            return false;
        var prepared = _prepared;
        // The backup payload must match the prepared one character for character, along with the
        // transaction, original tuple, build and architecture.
        if (prepared is null ||
            context.TransactionId == Guid.Empty ||
            context.TransactionId != prepared.TransactionId ||
            original != prepared.Original ||
            !string.Equals(backup.PayloadJson, prepared.BackupPayload, StringComparison.Ordinal) ||
            !string.Equals(context.System.OperatingSystemVersion.ToString(), prepared.Build, StringComparison.Ordinal) ||
            !string.Equals(context.System.Architecture, prepared.Architecture, StringComparison.Ordinal))
        {
            return false;
        }

        return IsOriginalOrAppliedSubset(current, original, Target);
    }

    /// <summary>
    /// Only a null observation or a flag outside both values is refused; where original and target
    /// agree on a flag, that flag must hold that shared value.
    /// </summary>
    private static bool IsOriginalOrAppliedSubset(WindowsAnimationState? current, WindowsAnimationState original, WindowsAnimationState target) =>
        current is not null
        && (current.MinimizeRestore == original.MinimizeRestore || current.MinimizeRestore == target.MinimizeRestore)
        && (current.ClientArea == original.ClientArea || current.ClientArea == target.ClientArea)
        && (current.Menu == original.Menu || current.Menu == target.Menu);

    private static string OnOff(bool value) => value ? "on" : "off";

    private WindowsAnimationState ReadBackup(BackupArtifact backup)
    {
        // The receipt test is compared with _reset, so a default backup given to the reset
        // instance, or the reverse, is refused.
        if (backup.SchemaVersion != 1 ||
            !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal) ||
            _reset != WindowsDefaultTransportResetDefinitions.IsReceipt(backup, WindowsDefaultResetTransport.WindowsAnimations))
        {
            throw new InvalidDataException("The Windows animation backup identity/schema is unsupported.");
        }

        using JsonDocument document = JsonDocument.Parse(backup.PayloadJson);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The Windows animation backup is not an object.");

        return new WindowsAnimationState(
            RequireBoolean(root, "MinimizeRestore"),
            RequireBoolean(root, "ClientArea"),
            RequireBoolean(root, "Menu"));
    }

    private static bool RequireBoolean(JsonElement root, string name)
    {
        // Collects every property with the name rather than the first, so a duplicated key counts
        // as ambiguous and is refused.
        JsonProperty[] values = root.EnumerateObject()
            .Where(property => property.NameEquals(name))
            .ToArray();
        // Exactly one property holding a JSON true or false is required; strings, numbers, null or
        // a missing name all throw.
        if (values.Length != 1 || values[0].Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("The Windows animation backup has an incomplete or ambiguous Boolean flag.");
        return values[0].Value.GetBoolean();
    }

    /// <summary>
    /// Doubles as the detection fingerprint and the text in status messages, so a change to this
    /// format also changes what counts as matching.
    /// </summary>
    private static string Format(WindowsAnimationState state) =>
        $"minimizeRestore={state.MinimizeRestore};clientArea={state.ClientArea};menu={state.Menu}";
}
