/*
 * Detects, backs up, applies, verifies and rolls back the accessibility shortcut flags of the
 * Sticky Keys, Filter Keys and Toggle Keys families. It either suppresses shortcuts or, in reset
 * mode, writes the Windows default flags. DetectAsync captures the state and a text fingerprint.
 * CaptureBackupAsync checks that fingerprint against a fresh capture and stores a preparation tied
 * to the transaction, build and architecture, which ApplyAsync and VerifyAsync must still match.
 * Writes go through injected delegates so tests can replace the store calls. Tracked applies
 * record per-family outputs in custody objects that RollbackAsync finds by backup and hands to the
 * restore call.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Accessibility;

namespace Molds.Platform.Windows.Tweaks;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class SuppressAccessibilityShortcutsTweak : ITweak
{
    /// <summary>
    /// Id is copied into every backup as TweakId, and ReadBackup rejects any backup whose TweakId
    /// differs from it.
    /// </summary>
    public TweakMetadata Metadata { get; } = new()
    {
        Id = "input.suppress-accessibility-shortcuts",
        Name = "Prevent accessibility shortcut interruptions",
        Description = "Disables activation shortcuts for currently inactive Sticky Keys, Filter Keys, and Toggle Keys features while preserving enabled accessibility features and their exact settings.",
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple,
        RequiresRestart = false,
        Evidence = [
            "https://learn.microsoft.com/windows/win32/dxtecharts/disabling-shortcut-keys-in-games",
            "https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-systemparametersinfow",
            "https://learn.microsoft.com/windows/win32/api/winuser/ns-winuser-stickykeys"],
    };

    /// <summary>
    /// Reads the live state; every phase calls it again rather than trusting an earlier capture.
    /// </summary>
    private readonly Func<AccessibilityShortcutState> _capture;
    /// <summary>
    /// Assigned only by the three-argument constructor; ApplyAsync falls back to it when
    /// _setTracked is null.
    /// </summary>
    private readonly Action<AccessibilityShortcutState, AccessibilityShortcutState> _set;
    private readonly Action<AccessibilityShortcutState> _restore;
    /// <summary>
    /// Takes the expected and target states plus two callbacks: one run as each family is
    /// dispatched, one run with that family's completed output.
    /// </summary>
    private readonly Action<AccessibilityShortcutState, AccessibilityShortcutState,
        Action<AccessibilityShortcutFamily>, Action<AccessibilityShortcutFamily, AccessibilityShortcutState>>
        _setTracked;
    /// <summary>
    /// Takes the original state, the recorded outputs by family and the set of retired families.
    /// </summary>
    private readonly Action<AccessibilityShortcutState,
        IReadOnlyDictionary<AccessibilityShortcutFamily, AccessibilityShortcutState>, ISet<AccessibilityShortcutFamily>>
        _restoreKnown;
    /// <summary>
    /// One entry per tracked apply, never removed, so a later rollback can locate the attempt that
    /// produced its backup.
    /// </summary>
    private readonly List<AttemptCustody> _attempts = [];
    /// <summary>
    /// Set only at the end of a successful CaptureBackupAsync and cleared at its start;
    /// PreparedMatches and the apply callbacks compare against it.
    /// </summary>
    private PreparedState? _prepared;
    /// <summary>
    /// Set before any write, so a single backup allows only one apply even if the write throws.
    /// </summary>
    private bool _applyAttempted;
    private bool _applyCompleted;
    /// <summary>
    /// When true, Target yields the Windows default flags instead of suppressed shortcuts, and
    /// backups carry reset receipt metadata.
    /// </summary>
    private readonly bool _reset;

    /// <summary>
    /// Non-reset instance on the store's native methods; _set stays null, so ApplyAsync takes the
    /// tracked path.
    /// </summary>
    public SuppressAccessibilityShortcutsTweak()
    {
        _capture = AccessibilityShortcutStore.Capture;
        _restore = AccessibilityShortcutStore.Restore;
        _setTracked = AccessibilityShortcutStore.SetTracked;
        _restoreKnown = AccessibilityShortcutStore.RestoreKnown;
    }
    /// <summary>
    /// Reset-mode constructor. With native true the store's WindowsDefault variants are used and
    /// the writer callbacks are ignored. Otherwise each delegate wraps the injected callbacks and
    /// passes original.WindowsDefaultShortcuts() as the extra state. _set stays null.
    /// </summary>
    private SuppressAccessibilityShortcutsTweak(bool reset,
        Func<AccessibilityShortcutState> capture,
        Action<uint> sticky,
        Action<uint> toggle,
        Action<AccessibilityShortcutState> filter, bool native)
    {
        _reset = reset;
        _capture = capture;
        _setTracked = native
            ? AccessibilityShortcutStore.SetTracked
            : (expected, target, dispatch, completed) =>
                AccessibilityShortcutStore.SetTracked(
                    expected,
                    target,
                    capture,
                    sticky,
                    toggle,
                    filter,
                    dispatch,
                    completed);
        _restoreKnown = native
            ? AccessibilityShortcutStore.RestoreKnownFromWindowsDefault
            : (original, outputs, retired) =>
                AccessibilityShortcutStore.RestoreKnown(
                    original,
                    original.WindowsDefaultShortcuts(),
                    outputs,
                    retired,
                    capture,
                    sticky,
                    toggle,
                    filter);
        _restore = native
            ? AccessibilityShortcutStore.RestoreFromWindowsDefault
            : original => AccessibilityShortcutStore.Restore(
                original,
                original.WindowsDefaultShortcuts(),
                capture,
                sticky,
                toggle,
                filter);
    }
    /// <summary>
    /// The no-op writer lambdas only fill parameters, since native: true makes the constructor
    /// ignore them.
    /// </summary>
    internal static SuppressAccessibilityShortcutsTweak CreateWindowsDefaultReset()
        => new(true, AccessibilityShortcutStore.Capture,
            _ => { }, _ => { }, _ => { }, native: true);

    /// <summary>
    /// Reset instance for tests that routes every read and write through the supplied callbacks,
    /// each null-checked first.
    /// </summary>
    internal static SuppressAccessibilityShortcutsTweak CreateWindowsDefaultResetForTesting(
        Func<AccessibilityShortcutState> capture,
        Action<uint> sticky,
        Action<uint> toggle,
        Action<AccessibilityShortcutState> filter) => new(true,
            capture ?? throw new ArgumentNullException(nameof(capture)),
            sticky ?? throw new ArgumentNullException(nameof(sticky)),
            toggle ?? throw new ArgumentNullException(nameof(toggle)),
            filter ?? throw new ArgumentNullException(nameof(filter)),
            native: false);

    internal bool IsWindowsDefaultReset => _reset;

    /// <summary>
    /// Apply, verify and rollback all derive the expected written state through this, so they agree
    /// on what a completed apply looks like.
    /// </summary>
    private AccessibilityShortcutState Target(AccessibilityShortcutState state)
        => _reset ? state.WindowsDefaultShortcuts() : state.SuppressShortcuts();

    /// <summary>
    /// Non-reset instance whose tracked set, known restore and full restore all go through the
    /// injected callbacks.
    /// </summary>
    internal SuppressAccessibilityShortcutsTweak(
        Func<AccessibilityShortcutState> capture,
        Action<uint> sticky,
        Action<uint> toggle,
        Action<AccessibilityShortcutState> filter)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(sticky);
        ArgumentNullException.ThrowIfNull(toggle);
        ArgumentNullException.ThrowIfNull(filter);

        _capture = capture;
        _setTracked = (expected, target, dispatch, completed) =>
            AccessibilityShortcutStore.SetTracked(
                expected,
                target,
                capture,
                sticky,
                toggle,
                filter,
                dispatch,
                completed);
        _restoreKnown = (original, outputs, retired) =>
            AccessibilityShortcutStore.RestoreKnown(
                original,
                outputs,
                retired,
                capture,
                sticky,
                toggle,
                filter);
        _restore = original => AccessibilityShortcutStore.Restore(
            original, capture, sticky, toggle, filter);
    }

    /// <summary>
    /// Untracked instance: _setTracked and _restoreKnown stay null, so ApplyAsync calls _set and
    /// RollbackAsync always calls _restore.
    /// </summary>
    internal SuppressAccessibilityShortcutsTweak(
        Func<AccessibilityShortcutState> capture,
        Action<AccessibilityShortcutState, AccessibilityShortcutState> set,
        Action<AccessibilityShortcutState> restore)
    {
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _set = set ?? throw new ArgumentNullException(nameof(set));
        _restore = restore ?? throw new ArgumentNullException(nameof(restore));
    }

    /// <summary>
    /// The fingerprint returned here is later compared ordinally with a fresh Format in
    /// CaptureBackupAsync. In reset mode the state is compliant only when it equals its own
    /// WindowsDefaultShortcuts().
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var state = _capture();
        var fingerprint = Format(state);
        return ValueTask.FromResult(_reset
            ? state == state.WindowsDefaultShortcuts()
                ? TweakDetection.AlreadyCompliant("The Windows default accessibility shortcut flags are in place for every feature that is off.", fingerprint)
                : TweakDetection.Applicable("Accessibility shortcut flags differ from the Windows default; features that are on stay unchanged.", fingerprint)
            : state.ShortcutsSuppressed
                ? TweakDetection.AlreadyCompliant("Inactive accessibility features cannot be triggered accidentally; any currently enabled accessibility feature remains untouched.", fingerprint)
                : TweakDetection.Applicable("One or more inactive accessibility features can be triggered accidentally during gameplay. Currently enabled accessibility features will be left untouched. This optional convenience setting provides no FPS or latency gain.", fingerprint));
    }

    /// <summary>
    /// Clears any previous preparation first, so a backup call that throws leaves nothing that
    /// ApplyAsync could accept.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        _prepared = null;
        _applyAttempted = false;
        _applyCompleted = false;
        cancellationToken.ThrowIfCancellationRequested();
        // Both values later scope the preparation, so empty ones are refused up front.
        if (context.TransactionId == Guid.Empty || string.IsNullOrWhiteSpace(context.System.Architecture))
            throw new InvalidOperationException("A nonempty transaction and architecture are required for accessibility backup.");
        var state = _capture();
        // A fingerprint mismatch means the state moved since detection, and the backup would not
        // describe what detection saw.
        if (state is null || detection.Applicability is not (Applicability.Applicable or Applicability.AlreadyCompliant)
            || !string.Equals(detection.StateFingerprint, Format(state), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The accessibility state changed between detection and backup.");
        }

        // The payload is the serialized state; ReadBackup later requires its seven numeric
        // properties by exact name.
        BackupArtifact backup = new()
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(state),
        };
        // Reset backups carry receipt metadata, and ReadBackup requires its presence to match the
        // instance's mode.
        if (_reset)
            backup = backup with
            {
                Metadata = WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                    WindowsDefaultResetTransport.AccessibilityShortcuts,
                    $"Sticky Keys flags {state.StickyKeysFlags}, Filter Keys flags {state.FilterKeysFlags}, Toggle Keys flags {state.ToggleKeysFlags}"),
            };
        // Checked again before storing the preparation, so a cancelled call still leaves _prepared
        // null.
        cancellationToken.ThrowIfCancellationRequested();
        // The preparation holds a metadata snapshot of the returned backup, which RollbackAsync
        // later compares with SameOriginal.
        _prepared = new(
            context.TransactionId,
            context.System.OperatingSystemVersion.ToString(),
            context.System.Architecture,
            detection.StateFingerprint,
            state,
            SnapshotOriginal(backup));
        return ValueTask.FromResult(backup);
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Blocks a second apply with the same backup as well as any mismatched detection or
        // context.
        if (!PreparedMatches(context, detection) || _applyAttempted)
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply requires an unused accessibility backup from the same detection, transaction, build and architecture."));

        var current = _capture();
        // Any drift since backup blocks the write, so the stored original stays the true pre-apply
        // state.
        if (current != _prepared!.Original)
            return ValueTask.FromResult(OperationResult.Blocked(
                "The accessibility state changed after backup; no setting was written."));

        cancellationToken.ThrowIfCancellationRequested();
        var prepared = _prepared;
        _applyAttempted = true;
        if (_setTracked is not null)
        {
            // The custody record is added before writing, so outputs recorded before a throw
            // remain available to rollback.
            var attempt = new AttemptCustody(prepared);
            _attempts.Add(attempt);
            _setTracked(current!, Target(current!), family =>
            {
                // Rejects the dispatch if a newer backup replaced the preparation, the context no
                // longer matches, the family is undefined, or it was already dispatched.
                if (!ReferenceEquals(_prepared, prepared) || !PreparedMatches(context, detection)
                    || !Enum.IsDefined(family) || !attempt.Dispatched.Add(family))
                {
                    throw new InvalidDataException("The accessibility family dispatch is invalid or repeated.");
                }
            }, (family, output) =>
            {
                // Accepts an output only for a dispatched family whose fields match the target for
                // that family, and only once per family.
                if (!attempt.Dispatched.Contains(family) || output is null
                    || !AccessibilityShortcutStore.SameFamily(output, Target(attempt.Prepared.Original), family)
                    || !attempt.Outputs.TryAdd(family, output))
                {
                    throw new InvalidDataException("The accessibility family has no distinct completed output.");
                }
            });
        }
        else
        {
            _set(current!, Target(current!));
        }
        // A preparation replaced during the write throws here, leaving _applyCompleted false so
        // VerifyAsync blocks.
        if (!ReferenceEquals(_prepared, prepared) || !PreparedMatches(context, detection))
            throw new InvalidOperationException("The accessibility preparation changed during its update; completion was not acquired.");
        _applyCompleted = true;
        return ValueTask.FromResult(OperationResult.Ok(_reset
            ? "The Windows default accessibility shortcut flags were written for every feature that is off; enabled features were left untouched."
            : "Activation shortcuts for inactive accessibility features were disabled; enabled features were left untouched."));
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Needs both flags because an apply that threw sets only _applyAttempted.
        if (!PreparedMatches(context, detection) || !_applyAttempted || !_applyCompleted)
            return ValueTask.FromResult(OperationResult.Blocked(
                "Verification requires a completed accessibility Apply from the same prepared detection and context."));
        var state = _capture();
        // Compares with the target of the backed-up original rather than of the current state, so
        // any drift since backup reports a failure.
        var expected = Target(_prepared!.Original);
        return ValueTask.FromResult(state == expected
            ? OperationResult.Ok(_reset
                ? "The Windows default accessibility shortcut flags were verified."
                : "The disabled accessibility-shortcut state was verified.")
            : OperationResult.Fail($"Accessibility shortcut verification returned {Format(state)}."));
    }

    /// <summary>
    /// True only when a preparation exists and the transaction, detection applicability and
    /// fingerprint, build text and architecture all equal what was prepared.
    /// </summary>
    private bool PreparedMatches(TweakExecutionContext context, TweakDetection detection)
    {
        var prepared = _prepared;
        return prepared is not null && context.TransactionId != Guid.Empty
            && context.TransactionId == prepared.TransactionId
            && detection.Applicability is Applicability.Applicable or Applicability.AlreadyCompliant
            && string.Equals(detection.StateFingerprint, prepared.DetectionFingerprint, StringComparison.Ordinal)
            && string.Equals(context.System.OperatingSystemVersion.ToString(), prepared.Build, StringComparison.Ordinal)
            && string.Equals(context.System.Architecture, prepared.Architecture, StringComparison.Ordinal);
    }

    /// <summary>
    /// Copies the metadata into a new ordinal read-only dictionary, so the stored snapshot differs
    /// from the returned backup's own dictionary.
    /// </summary>
    private static BackupArtifact SnapshotOriginal(BackupArtifact backup) => backup with
    {
        Metadata = new Dictionary<string, string>(
            backup.Metadata, StringComparer.Ordinal).AsReadOnly(),
    };
    /// <summary>
    /// Field-by-field identity check. EqualsExact also requires the same UTC offset, so the same
    /// instant at +00:00 and +02:00 does not match. Metadata must have equal counts and equal
    /// values for every key.
    /// </summary>
    private static bool SameOriginal(BackupArtifact expected, BackupArtifact actual)
        => expected.TweakId == actual.TweakId && expected.SchemaVersion == actual.SchemaVersion
           && expected.CapturedAtUtc.EqualsExact(actual.CapturedAtUtc)
           && expected.PayloadJson == actual.PayloadJson
           && expected.Metadata.Count == actual.Metadata.Count
           && expected.Metadata.All(pair =>
                actual.Metadata.TryGetValue(pair.Key, out var value) && value == pair.Value);

    /// <summary>
    /// Looser than PreparedMatches: ignores transaction and detection, checks only build and
    /// architecture, and refuses a blank architecture.
    /// </summary>
    private static bool SameScope(PreparedState prepared, TweakExecutionContext context)
        => !string.IsNullOrWhiteSpace(context.System.Architecture)
            && prepared.Build == context.System.OperatingSystemVersion.ToString()
            && prepared.Architecture == context.System.Architecture;

    /// <summary>
    /// Marks a family retired when it already equals the original, or when an output was recorded
    /// and the live value no longer matches it. For example, a recorded Sticky Keys output now back
    /// at its original value is retired. A Toggle Keys family with no output that still differs is
    /// not.
    /// </summary>
    private static void RetireObservedFamilies(
        AttemptCustody custody, AccessibilityShortcutState original,
        AccessibilityShortcutState observed)
    {
        foreach (var family in Enum.GetValues<AccessibilityShortcutFamily>())
        {
            if (AccessibilityShortcutStore.SameFamily(observed, original, family)
                || custody.Outputs.TryGetValue(family, out var output)
                && !AccessibilityShortcutStore.SameFamily(observed, output, family))
            {
                custody.Retired.Add(family);
            }
        }
    }

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        // An unreadable or mismatched backup throws here, before any capture or write.
        var original = ReadBackup(backup);
        // More than one matching custody means the owning attempt cannot be chosen, so nothing is
        // written.
        var attempt = _attempts.Where(value => SameOriginal(value.Prepared.Backup, backup)).ToArray();
        if (attempt.Length > 1)
            return ValueTask.FromResult(OperationResult.Blocked(
                "The saved accessibility original has ambiguous local attempt custody; no write was authorized."));
        AttemptCustody? currentAttempt = attempt.SingleOrDefault();
        AccessibilityShortcutState current;
        // Without a current reading no decision can be made, so it fails before writing.
        try { current = _capture(); }
        catch (Exception ex)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"Accessibility restoration cannot establish the current state ({ex.GetType().Name}); no write was attempted."));
        }
        // Retires families before deciding, so families already restored or changed since the
        // write are passed to the known restore.
        if (currentAttempt is not null && SameScope(currentAttempt.Prepared, context))
            RetireObservedFamilies(currentAttempt, original, current);
        // Already at the original: no write, and the attempt is marked terminal when its scope
        // still matches.
        if (current == original)
        {
            if (currentAttempt is not null && SameScope(currentAttempt.Prepared, context)) currentAttempt.Recovered = true;
            return ValueTask.FromResult(OperationResult.Ok(
                "The previous accessibility shortcut state is already present; no restore write was required."));
        }
        // A custody in another build or architecture, or one already recovered, never authorizes a
        // family write.
        if (currentAttempt is not null
            && (!SameScope(currentAttempt.Prepared, context) || currentAttempt.Recovered))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The accessibility attempt scope changed or its restoration is already terminal; no old family write was authorized."));
        }
        // A tracked instance holding attempts refuses backups that belong to none of them.
        if (currentAttempt is null && _setTracked is not null && _attempts.Count != 0)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The saved accessibility original is not the exact original owned by this tracked instance; no family write was authorized."));
        }
        // Without custody, restore only when the state equals what apply would have produced from
        // this original, so other changes are kept. A tracked instance with no attempts, or an
        // untracked one, reaches this check.
        if (currentAttempt is null && current != Target(original))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Restore blocked because the current accessibility state does not match the MOLDS-applied state; the external or indeterminate change was preserved and the original was not restored."));
        }
        string? writeFailure = null;
        try
        {
            if (currentAttempt is not null)
            {
                // Passes a read-only copy of the recorded outputs together with the live retired
                // set.
                _restoreKnown(original, new ReadOnlyDictionary<AccessibilityShortcutFamily,
                    AccessibilityShortcutState>(new Dictionary<AccessibilityShortcutFamily,
                    AccessibilityShortcutState>(currentAttempt.Outputs)), currentAttempt.Retired);
            }
            else
            {
                _restore(original);
            }
        }
        catch (Exception ex)
        {
            // A write failure is recorded rather than returned, so the final state is still
            // captured and reported.
            writeFailure = ex is AggregateException aggregate
                ? $"AggregateException: {aggregate.InnerExceptions.Count} independent feature failure(s)"
                : ex.GetType().Name;
        }
        AccessibilityShortcutState observed;
        try { observed = _capture(); }
        catch (Exception ex)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"Accessibility restoration could not be verified ({ex.GetType().Name}); write outcome: {writeFailure ?? "completed"}."));
        }
        // Retires again after the write, so a later rollback call passes the families restored
        // here as retired.
        if (currentAttempt is not null)
            RetireObservedFamilies(currentAttempt, original, observed);
        if (writeFailure is not null)
            return ValueTask.FromResult(OperationResult.Fail(
                $"Accessibility restoration reported a write failure ({writeFailure}); final state: {Format(observed)}."));
        // Recovered is set only when the full state matches the original, which makes later
        // rollback calls stop at the already-restored or terminal checks.
        if (observed == original && currentAttempt is not null) currentAttempt.Recovered = true;
        return ValueTask.FromResult(observed == original
            ? OperationResult.Ok("The previous accessibility shortcut and feature settings were restored and verified.")
            : OperationResult.Fail($"Accessibility shortcut restore verification returned {Format(observed)}."));
    }

    private AccessibilityShortcutState ReadBackup(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Accepts only schema 1, this tweak's Id, and receipt metadata present exactly when this
        // instance is in reset mode.
        if (backup.SchemaVersion != 1 || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal)
            || _reset != WindowsDefaultTransportResetDefinitions.IsReceipt(
                backup, WindowsDefaultResetTransport.AccessibilityShortcuts))
            throw new InvalidDataException("The accessibility-shortcut backup identity/schema is unsupported.");
        if (string.IsNullOrWhiteSpace(backup.PayloadJson))
            throw new InvalidDataException("The accessibility-shortcut backup payload is missing.");
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        // Lookup is case-sensitive and requires a JSON number that fits a uint, so -1 or
        // 4294967296 is rejected.
        uint RequireUInt(string name)
        {
            if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number
                || !value.TryGetUInt32(out var parsed))
            {
                throw new InvalidDataException(
                    $"The accessibility-shortcut backup has an incomplete or invalid unsigned field.");
            }
            return parsed;
        }
        // Runs before any RequireUInt call, so property lookups only ever see an object.
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The accessibility-shortcut backup is not an object.");
        // Duplicate detection is case-insensitive, so StickyKeysFlags next to stickykeysflags is
        // rejected even though RequireUInt would only read one of them.
        var names = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.TryAdd(property.Name, property.Value))
                throw new InvalidDataException("The accessibility-shortcut backup contains ambiguous duplicate fields.");
        }
        // Arguments follow the constructor order: Sticky, Toggle and Filter flags, then the four
        // Filter Keys timings.
        return new AccessibilityShortcutState(
            RequireUInt("StickyKeysFlags"),
            RequireUInt("ToggleKeysFlags"),
            RequireUInt("FilterKeysFlags"),
            RequireUInt("FilterKeysWaitMilliseconds"),
            RequireUInt("FilterKeysDelayMilliseconds"),
            RequireUInt("FilterKeysRepeatMilliseconds"),
            RequireUInt("FilterKeysBounceMilliseconds"));
    }

    /// <summary>
    /// Covers every field, so any change alters the fingerprint. Flags print as eight hex digits
    /// and timings in decimal; Sticky flags of 2 give sticky=0x00000002.
    /// </summary>
    private static string Format(AccessibilityShortcutState state)
        => $"sticky=0x{state.StickyKeysFlags:X8};" +
           $"filter=0x{state.FilterKeysFlags:X8};" +
           $"toggle=0x{state.ToggleKeysFlags:X8};" +
           $"filterWait={state.FilterKeysWaitMilliseconds};filterDelay={state.FilterKeysDelayMilliseconds};" +
           $"filterRepeat={state.FilterKeysRepeatMilliseconds};filterBounce={state.FilterKeysBounceMilliseconds}";

    /// <summary>
    /// Everything a backup is bound to: the scope, the detection fingerprint, the captured original
    /// and the metadata-snapshotted backup.
    /// </summary>
    private sealed record PreparedState(
        Guid TransactionId,
        string Build,
        string Architecture,
        string DetectionFingerprint,
        AccessibilityShortcutState Original,
        BackupArtifact Backup);

    /// <summary>
    /// Per-apply record of dispatched families, their verified outputs, families retired from
    /// restoration, and whether rollback reached the original.
    /// </summary>
    private sealed class AttemptCustody(PreparedState prepared)
    {
        internal PreparedState Prepared { get; } = prepared;
        internal HashSet<AccessibilityShortcutFamily> Dispatched { get; } = [];
        internal Dictionary<AccessibilityShortcutFamily, AccessibilityShortcutState> Outputs { get; } = [];
        internal HashSet<AccessibilityShortcutFamily> Retired { get; } = [];
        internal bool Recovered;
    }
}
