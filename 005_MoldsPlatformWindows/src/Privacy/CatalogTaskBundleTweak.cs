/*
 * Switches a declared bundle of scheduled tasks to one target state: disabled by default, or
 * enabled in the reset form, where Target is simply _reset. DetectAsync reads every task and
 * compares the existing ones with the target. CaptureBackupAsync takes a fresh capture, keeps it
 * in _prepared under the transaction id and writes it out as the backup payload. ApplyAsync must
 * come after that capture in the same transaction: it consumes _prepared once, changes each task
 * that still matches its saved original and records the attempts in _attempted. VerifyAsync reads
 * back only those recorded tasks, and RollbackAsync works only from the backup artifact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Disables every declared catalog scheduled task, or in its reset form
/// enables them again as the Windows default, declaring them as mutation
/// targets. Detection is capture-only: an absent task is reported as not
/// applicable and never created. Apply changes only tasks that still match
/// their saved definition; a changed task, a failed change or a failed
/// read-back is reported and never papered over.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class CatalogTaskBundleTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// HResults that CaptureAll and RollbackAsync accept from a COMException as meaning the task is
    /// not there; such a task is treated as absent or kept, not as a failure.
    /// </summary>
    private static int NotFound => unchecked((int)0x80070002);
    private static int PathNotFound => unchecked((int)0x80070003);

    /// <summary>
    /// Written as the backup scope in reset mode; ReadSaved demands the scope that matches its own
    /// mode, so a reset backup is rejected by the disabling form and the reverse.
    /// </summary>
    internal const string ResetScope = "catalog-task-bundle-reset-v1";

    private readonly CatalogTaskBundle _bundle;
    private readonly Func<CatalogTask, ICompatibilityTelemetryTaskEnabledSession> _open;
    private readonly Func<string?> _qualification;
    /// <summary>
    /// Set only after CaptureBackupAsync has checked a fresh capture, and cleared again when
    /// ApplyAsync takes it.
    /// </summary>
    private Saved? _prepared;
    /// <summary>
    /// Originals of the tasks ApplyAsync handed to CompareSet, added through its callback.
    /// VerifyAsync checks only these, and Apply's catch uses the count to tell "nothing attempted"
    /// from "maybe partly changed".
    /// </summary>
    private readonly List<CompatibilityTelemetryTaskState> _attempted = [];

    internal CatalogTaskBundleTweak(
        CatalogTaskBundle bundle,
        Func<CatalogTask, ICompatibilityTelemetryTaskEnabledSession> open,
        Func<string?> qualification,
        bool resetToWindowsDefault = false)
    {
        _reset = resetToWindowsDefault;
        _bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
        // The bundle must be the registered instance for its Id, not merely an equal copy.
        if (!ReferenceEquals(CatalogTaskBundleDefinitions.Find(bundle.Id), bundle))
        {
            throw new ArgumentException("Only a declared catalog task bundle can be composed.", nameof(bundle));
        }
        _open = open ?? throw new ArgumentNullException(nameof(open));
        _qualification = qualification ?? throw new ArgumentNullException(nameof(qualification));
        Metadata = new TweakMetadata
        {
            Id = bundle.Id, Name = bundle.Name, Description = bundle.Description,
            Classification = TweakClassification.Privacy, Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.Simple, RequiresRestart = false,
            Evidence = [.. bundle.Evidence,
                "Task Scheduler COM Enabled with exact registration readback through the Native family-qualified task session (TaskEnabled); absent tasks are recorded and skipped; Restore re-enables only tasks still disabled with the saved definition.",
            ],
        };
    }

    /// <summary>
    /// Builds one disabling-form tweak per declared bundle, each wired to live task sessions and
    /// the TaskEnabled qualification.
    /// </summary>
    internal static IReadOnlyList<ITweak> CreateAll() =>
    [
        .. CatalogTaskBundleDefinitions.All.Select(bundle => (ITweak)new CatalogTaskBundleTweak(bundle,
            task => WindowsCompatibilityTelemetryTaskEnabledSession.ForCatalogTask(task),
            () => NativeFamilyQualifications.TaskEnabled)),
    ];

    /// <summary>
    /// The reverse action: disabled declared tasks are enabled again as the
    /// Windows default.
    /// </summary>
    internal static CatalogTaskBundleTweak CreateWindowsDefaultReset(CatalogTaskBundle bundle) =>
        new(bundle, task => WindowsCompatibilityTelemetryTaskEnabledSession.ForCatalogTask(task),
            () => NativeFamilyQualifications.TaskEnabled, resetToWindowsDefault: true);

    public TweakMetadata Metadata { get; }

    /// <summary>The target is the declared Windows default (enabled) tasks.</summary>
    internal bool IsWindowsDefaultReset => _reset; private readonly bool _reset; private bool Target => _reset;

    /// <summary>
    /// Whether a task holds the target state: an enabled target is compared
    /// with the saved enabled definition, a disabled target with the applied one.
    /// </summary>
    private static bool HoldsTarget(CompatibilityTelemetryTaskState current, CompatibilityTelemetryTaskState original, bool enabled) =>
        enabled
            ? CompatibilityTelemetryTaskDefinition.MatchesEnabled(current, original)
            : CompatibilityTelemetryTaskDefinition.MatchesApplied(current, original);

    /// <summary>
    /// Lists every declared task, including any that are absent on this machine.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        [.. _bundle.Tasks.Select(task => MutationTarget.ScheduledTask(task.TaskPath))];

    /// <summary>
    /// Placeholder for a missing task: Exists is false and Enabled is null. Its SurfaceId comes
    /// from SelectionId, which is the same id ReadSaved and VerifyAsync match on.
    /// </summary>
    private CompatibilityTelemetryTaskState Absent(CatalogTask task) => new(
        task.SelectionId, task.DisplayName, task.TaskPath, false, null);

    /// <summary>
    /// Results stay in declaration order, so entry i belongs to _bundle.Tasks[i]; the Zip calls in
    /// ApplyAsync, RollbackAsync and ReadSaved rely on that position. Only not-found errors become
    /// Absent; any other error escapes to the caller's IsFailure handler.
    /// </summary>
    private IReadOnlyList<CompatibilityTelemetryTaskState> CaptureAll(CancellationToken token) =>
    [
        .. _bundle.Tasks.Select(task =>
        {
            // A separate session for each task, disposed even when Capture throws.
            using var session = _open(task);
            try
            {
                var state = session.Capture(token);
                CompatibilityTelemetryTaskDefinition.RequireObserved(state);
                return state;
            }
            catch (COMException error) when (error.HResult == NotFound || error.HResult == PathNotFound)
            {
                return Absent(task);
            }
        }),
    ];

    public async ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context, CancellationToken cancellationToken)
    {
        // Elevation is checked first, so a non-administrator gets NotApplicable instead of
        // Blocked.
        if (!context.System.IsElevated)
        {
            return TweakDetection.NotApplicable("Administrator rights are required to change Windows scheduled tasks.");
        }
        // A non-null string is the reason the task transport is unusable, and it becomes the
        // Blocked message as it stands.
        var qualification = _qualification();
        if (qualification is not null)
        {
            return TweakDetection.Blocked(qualification);
        }
        try
        {
            var states = CaptureAll(cancellationToken);
            var observed = states.Where(state => state.Exists).ToArray();
            // Covers every declared task, absent ones included, so the fingerprint changes when
            // any task appears, disappears or is toggled.
            var fingerprint = JsonSerializer.Serialize(states.Select(state =>
                new { state.TaskPath, state.Exists, state.Enabled }));
            if (observed.Length == 0)
            {
                return TweakDetection.NotApplicable("None of the declared scheduled tasks exist on this Windows build.");
            }
            if (_reset)
            {
                // Compliant only when every existing task is enabled. For example, with three
                // existing tasks and one disabled, the message reads "1 of 3".
                return observed.All(state => state.Enabled == true)
                    ? TweakDetection.AlreadyCompliant(
                        $"The {observed.Length} declared scheduled task(s) are enabled (Windows default).", fingerprint)
                    : TweakDetection.Applicable(
                        $"{observed.Count(state => state.Enabled == false)} of {observed.Length} declared scheduled task(s) were disabled outside MOLDS and can be reset to the Windows default.",
                        fingerprint);
            }
            // Mirror of the reset case: compliant only when every existing task is disabled. With
            // four existing tasks and two enabled, the message reads "2 of 4".
            return observed.All(state => state.Enabled == false)
                ? TweakDetection.AlreadyCompliant(
                    $"The {observed.Length} declared scheduled task(s) are disabled.", fingerprint)
                : TweakDetection.Applicable(
                    $"{observed.Count(state => state.Enabled == true)} of {observed.Length} declared scheduled task(s) are enabled.",
                    fingerprint);
        }
        catch (Exception error) when (IsFailure(error))
        {
            // Only the exception type name is reported. Exceptions outside the IsFailure list are
            // not caught here and propagate.
            return TweakDetection.Blocked(
                "The declared scheduled tasks could not be read (" + error.GetType().Name + ").");
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Cleared before any check, so a refused capture cannot leave an earlier transaction's
        // original for ApplyAsync to use.
        _prepared = null;
        // A task backup is not actionable (and its artifact would fail
        // validation, masking the real refusal): a non-administrator cannot
        // read or change tasks, no transaction has been staged to own the
        // original, and a changed transport means the answer no longer
        // describes this machine. Refuse here, before touching anything.
        if (!context.System.IsElevated || context.TransactionId == Guid.Empty || _qualification() is not null)
        {
            throw new InvalidOperationException("A task backup needs administrator rights, a transaction and the qualified task transport.");
        }
        // A fresh capture rather than the detection's, so the saved original reflects the state
        // just before Apply.
        var saved = new Saved(context.TransactionId, CaptureAll(cancellationToken));
        // !Target is the state that needs changing. At least one existing task must be in it; for
        // the disabling form that means some task is still enabled.
        if (!saved.Tasks.Any(state => state.Exists && state.Enabled == !Target))
        {
            throw new InvalidDataException("The fresh task state no longer needs this change.");
        }
        // Stored only once every check has passed.
        _prepared = saved;
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["scope"] = _reset ? ResetScope : "catalog-task-bundle-v1",
        };
        if (_reset)
        {
            metadata["operation"] = "windows-default-reset";
        }
        // The payload holds the whole Saved record, including the transaction id and every task
        // state. ReadSaved checks these against the declared bundle before any rollback.
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id, SchemaVersion = 1, CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved), Metadata = metadata,
        });
    }

    /// <summary>
    /// Only the original prepared for this transaction is used: each task is
    /// changed only while it still matches its saved definition; a concurrent
    /// edit is reported, never papered over. A failure after some tasks were
    /// attempted is reported as requiring recovery.
    /// </summary>
    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Atomic take-and-clear: a second Apply without a new capture finds null and is blocked.
        // An original saved for another transaction is discarded, not used.
        var saved = Interlocked.Exchange(ref _prepared, null);
        if (saved is null || saved.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "No durable task original belongs to this transaction; nothing was changed."));
        }
        _attempted.Clear();
        var changed = 0;
        // Pairs each declared task with its saved state by position.
        foreach (var (task, original) in _bundle.Tasks.Zip(saved.Tasks))
        {
            // Only tasks that existed and were saved in the opposite state (Enabled == !Target)
            // are touched.
            if (!original.Exists || original.Enabled != !Target)
            {
                continue; // absent, or already at the target
            }
            try
            {
                using var session = _open(task);
                var current = session.Capture(cancellationToken);
                // Any drift from the saved original stops the loop. It is Blocked when no task has
                // been changed yet, and Fail once an earlier task was already altered.
                if (!CompatibilityTelemetryTaskDefinition.MatchesOriginal(current, original))
                {
                    return ValueTask.FromResult(changed == 0
                        ? OperationResult.Blocked("A declared task changed after its original was saved; nothing was changed.")
                        : OperationResult.Fail("A declared task changed during Apply; recovery is required."));
                }
                // The callback records the original in _attempted, so a later exception still
                // counts this task as possibly touched.
                var after = session.CompareSet(
                    current, Target,
                    () => _attempted.Add(original), cancellationToken);
                // The read-back must match the saved definition with the target enabled value, not
                // just the flag.
                if (!HoldsTarget(after, original, Target))
                {
                    return ValueTask.FromResult(OperationResult.Fail(
                        task.DisplayName + " did not read back as " + (Target ? "enabled" : "disabled") + "."));
                }
                changed++;
            }
            catch (Exception error) when (IsFailure(error))
            {
                // Blocked only when nothing was counted as changed and nothing was recorded as
                // attempted; otherwise the outcome needs recovery.
                return ValueTask.FromResult(changed == 0 && _attempted.Count == 0
                    ? OperationResult.Blocked(task.DisplayName + " could not be changed (" + error.GetType().Name + "); nothing was changed.")
                    : OperationResult.Fail(task.DisplayName + " could not be changed (" + error.GetType().Name + "); recovery is required."));
            }
        }
        // changed counts only tasks that read back correctly; tasks skipped as absent or already
        // at the target are not included.
        return ValueTask.FromResult(OperationResult.Ok(
            changed + " scheduled task(s) were " + (Target ? "enabled (Windows default)" : "disabled") + " and read back."));
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        try
        {
            var current = CaptureAll(cancellationToken);
            // Single throws if a recorded id is missing or duplicated in the capture. That
            // InvalidOperationException is in the IsFailure list, so it becomes a Fail.
            var verified = _attempted.All(original =>
            {
                var now = current.Single(candidate => candidate.SurfaceId == original.SurfaceId);
                return HoldsTarget(now, original, Target);
            });
            var state = Target ? "enabled" : "disabled";
            // All is true for an empty list, so the count test makes a run with no attempted task
            // a Fail.
            return ValueTask.FromResult(verified && _attempted.Count > 0
                ? OperationResult.Ok("Every changed scheduled task reads back as " + state + " with its saved definition.")
                : OperationResult.Fail("A changed scheduled task does not read back as " + state + "."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "Scheduled task readback failed (" + error.GetType().Name + ")."));
        }
    }

    /// <summary>
    /// Puts back only tasks the saved original shows in the opposite state and that still hold
    /// the target with their saved definition; a task changed or removed outside this
    /// transaction is preserved and reported, never overwritten.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        Saved saved;
        // Rollback depends only on the artifact, never on _prepared or _attempted.
        try { saved = ReadSaved(backup); }
        catch (InvalidDataException error) { return ValueTask.FromResult(OperationResult.Blocked(error.Message)); }
        var restored = 0;
        var kept = 0;
        var failed = 0;
        foreach (var (task, original) in _bundle.Tasks.Zip(saved.Tasks))
        {
            // Same selection as Apply: only tasks saved in the opposite state can need restoring.
            if (!original.Exists || original.Enabled != !Target)
            {
                continue;
            }
            try
            {
                using var session = _open(task);
                // Restore runs without cancellation so an interrupted undo does not leave the
                // bundle half restored.
                var current = session.Capture(CancellationToken.None);
                // Already back at its saved original, so there is nothing to do and it is not
                // counted.
                if (CompatibilityTelemetryTaskDefinition.MatchesOriginal(current, original))
                {
                    continue;
                }
                // In neither the original nor the target state, so something else changed it; it
                // is left as it is and counted as kept.
                if (!HoldsTarget(current, original, Target))
                {
                    kept++;
                    continue;
                }
                // !Target is the saved state being restored. The empty callback leaves _attempted,
                // which belongs to Apply, untouched.
                var after = session.CompareSet(current, !Target, () => { }, CancellationToken.None);
                if (CompatibilityTelemetryTaskDefinition.MatchesOriginal(after, original))
                {
                    restored++;
                }
                else
                {
                    failed++;
                }
            }
            catch (COMException error) when (error.HResult == NotFound || error.HResult == PathNotFound)
            {
                // A task removed since the backup is preserved as kept, not treated as a failure.
                kept++;
            }
            catch (Exception error) when (IsFailure(error))
            {
                failed++;
            }
        }
        // Any failure wins; preserved tasks with none restored is Blocked; a mix is a Fail.
        return ValueTask.FromResult(failed > 0
            ? OperationResult.Fail($"{failed} declared scheduled task(s) could not be restored.")
            : kept > 0 && restored == 0
                ? OperationResult.Blocked("The recorded scheduled tasks were changed or removed outside this transaction and were preserved.")
                : kept > 0
                    ? OperationResult.Fail($"{restored} task(s) were restored; {kept} changed outside this transaction were preserved.")
                    : OperationResult.Ok($"{restored} scheduled task(s) were {(Target ? "disabled again" : "re-enabled")} with their saved definitions."));
    }

    private Saved ReadSaved(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // The tweak id, schema version and mode-specific scope must all match before the payload
        // is read.
        if (backup.TweakId != Metadata.Id || backup.SchemaVersion != 1
            || !backup.Metadata.TryGetValue("scope", out var scope)
            || scope != (_reset ? ResetScope : "catalog-task-bundle-v1"))
        {
            throw new InvalidDataException("The task backup identity, schema or scope is unsupported.");
        }
        Saved? saved;
        // JSON errors are rewrapped as InvalidDataException, which RollbackAsync's catch turns
        // into Blocked.
        try { saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson); }
        catch (JsonException error) { throw new InvalidDataException("The task backup is malformed.", error); }
        // The saved list must line up with the declared tasks one for one, by selection id and by
        // task path, with the path compared ignoring case.
        if (saved is null || saved.Origin == Guid.Empty || saved.Tasks is null
            || saved.Tasks.Count != _bundle.Tasks.Count
            || saved.Tasks.Zip(_bundle.Tasks).Any(pair =>
                pair.First.SurfaceId != pair.Second.SelectionId
                || !string.Equals(pair.First.TaskPath, pair.Second.TaskPath, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The task backup does not describe exactly the declared tasks.");
        }
        foreach (var state in saved.Tasks)
        {
            CompatibilityTelemetryTaskDefinition.RequireObserved(state);
        }
        return saved;
    }

    /// <summary>
    /// The exception types treated as expected failures across detection, apply, verify and
    /// rollback; any other type propagates to the caller.
    /// </summary>
    private static bool IsFailure(Exception error) => error is COMException or InvalidDataException
        or InvalidOperationException or UnauthorizedAccessException
        or System.Security.SecurityException or System.IO.IOException
        or OperationCanceledException or InvalidCastException or ArgumentException;

    /// <summary>The durable restore-shaped original of every declared task.</summary>
    internal sealed record Saved(
        Guid Origin, IReadOnlyList<CompatibilityTelemetryTaskState> Tasks);
}
