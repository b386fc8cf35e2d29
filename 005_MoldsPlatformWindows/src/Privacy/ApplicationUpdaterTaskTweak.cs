/*
 * Disables, or in reset mode re-enables, the Windows scheduled tasks of one declared application
 * updater task set, and keeps a backup so the change can be undone. DetectAsync lists the tasks
 * that match the set and records their paths and enabled flags as a fingerprint.
 * CaptureBackupAsync reads them again, refuses to continue if the fingerprint changed, and stores
 * the snapshot both in the backup payload and in _prepared. ApplyAsync then consumes that snapshot
 * once. VerifyAsync re-reads the tasks that ApplyAsync recorded in _attempted. RollbackAsync works
 * only from the backup payload, so it does not need any state left in memory from an earlier run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Privacy;

namespace Molds.Platform.Windows.Privacy;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class ApplicationUpdaterTaskTweak : ITweak, IMutationTargetSource
{
    /// <summary>ERROR_FILE_NOT_FOUND / ERROR_PATH_NOT_FOUND: a task that no longer exists.</summary>
    private const int NotFound = unchecked((int)0x80070002);

    /// <summary>
    /// The HRESULT one above NotFound; the catch filters rely on the two values being adjacent.
    /// </summary>
    private const int PathNotFound = unchecked((int)0x80070003);
    private readonly ApplicationUpdaterTaskSet _set;
    /// <summary>
    /// Lists the task names registered directly under one Task Scheduler folder; Resolve calls it
    /// once for each distinct pattern folder.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>> _list;
    /// <summary>
    /// Opens a disposable read/write session on one task; every capture and change goes through a
    /// fresh session.
    /// </summary>
    private readonly Func<CatalogTask, ICompatibilityTelemetryTaskEnabledSession> _open;
    /// <summary>
    /// Returns null when the task transport is usable, otherwise a reason that DetectAsync reports
    /// as Blocked and that makes CaptureBackupAsync throw.
    /// </summary>
    private readonly Func<string?> _qualification;
    private readonly bool _reset;
    /// <summary>
    /// Originals whose CompareSet callback ran during the last ApplyAsync; VerifyAsync checks
    /// exactly these, and ApplyAsync uses the count to decide whether a failure left anything
    /// changed.
    /// </summary>
    private readonly List<CompatibilityTelemetryTaskState> _attempted = [];
    /// <summary>
    /// Snapshot handed from CaptureBackupAsync to ApplyAsync; it is cleared at the start of each
    /// backup and taken atomically by ApplyAsync.
    /// </summary>
    private Saved? _prepared;

    internal ApplicationUpdaterTaskTweak(
        ApplicationUpdaterTaskSet set,
        Func<string, IReadOnlyList<string>> list,
        Func<CatalogTask, ICompatibilityTelemetryTaskEnabledSession> open,
        Func<string?> qualification,
        bool resetToWindowsDefault = false)
    {
        _set = set ?? throw new ArgumentNullException(nameof(set));
        // The set must be the very instance registered under its Id, not just an equal copy, so a
        // caller-built set with other patterns is rejected.
        if (!ReferenceEquals(ApplicationUpdaterTaskDefinitions.Find(set.Id), set))
        {
            throw new ArgumentException("Only a declared application updater task set can be composed.", nameof(set));
        }
        _list = list ?? throw new ArgumentNullException(nameof(list));
        _open = open ?? throw new ArgumentNullException(nameof(open));
        _qualification = qualification ?? throw new ArgumentNullException(nameof(qualification));
        _reset = resetToWindowsDefault;
        Metadata = new TweakMetadata
        {
            Id = set.Id,
            Name = set.Name,
            Description = set.Description,
            Classification = TweakClassification.Privacy,
            Decision = ProductDecision.Core,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                .. set.Evidence,
                "Tasks are selected fresh by declared folder and name prefix (bounded to "
                    + 16
                    + "); the saved selection is immutable and Restore uses only the recorded task paths.",
                "Task Scheduler COM Enabled with exact registration readback through the Native family-qualified task session ("
                    + nameof(Qualification.NativeFamilyQualifications.TaskEnabled)
                    + ").",
            ],
        };
    }

    /// <summary>
    /// Every reviewed application updater task set, each native to the Windows family, without
    /// the reset.
    /// </summary>
    internal static IReadOnlyList<ITweak> CreateAll()
    {
        var tweaks = new List<ITweak>();
        tweaks.AddRange(
            ApplicationUpdaterTaskDefinitions.All.Select(set => Create(set)));
        return tweaks;
    }

    /// <summary>
    /// Wires the live Windows session functions; the open lambda captures the set so each session
    /// is scoped to it.
    /// </summary>
    internal static ITweak Create(ApplicationUpdaterTaskSet set, bool resetToWindowsDefault = false)
        => new ApplicationUpdaterTaskTweak(
            set,
            WindowsCompatibilityTelemetryTaskEnabledSession.ListNativeTaskNames,
            task => WindowsCompatibilityTelemetryTaskEnabledSession.ForApplicationTask(set, task),
            () => Qualification.NativeFamilyQualifications.TaskEnabled,
            resetToWindowsDefault);

    public TweakMetadata Metadata { get; }
    internal bool IsWindowsDefaultReset => _reset;

    /// <summary>
    /// The enabled state Apply targets: the selected tasks are disabled, and a reset enables
    /// the same task set.
    /// </summary>
    private bool Target => _reset;
    /// <summary>
    /// Reset and normal backups use different scopes, and ReadSaved compares the scope, so one mode
    /// cannot restore the other mode's backup.
    /// </summary>
    private string BackupScope => _reset
        ? "application-updater-tasks-reset-v1"
        : "application-updater-tasks-v1";

    /// <summary>
    /// When disabling (enabled false) the state is compared with MatchesApplied; when enabling it
    /// is compared with MatchesEnabled; both take the saved original as reference.
    /// </summary>
    private static bool HoldsTarget(
        CompatibilityTelemetryTaskState current,
        CompatibilityTelemetryTaskState original,
        bool enabled)
        => !enabled
            ? CompatibilityTelemetryTaskDefinition.MatchesApplied(current, original)
            : CompatibilityTelemetryTaskDefinition.MatchesEnabled(current, original);

    /// <summary>
    /// Derives the catalog entry from the path alone. The display name is the text after the last
    /// backslash, so "\Vendor\Update" gives "Update". The id is "task.app.", the set Id, a dot, and
    /// the first 12 lowercase hex digits of SHA-256 over the upper-cased UTF-8 path, so paths that
    /// differ only in case get the same id. ReadSaved re-derives it to check saved SurfaceIds.
    /// </summary>
    private CatalogTask Select(string taskPath)
    {
        var slash = taskPath.LastIndexOf('\\');
        var name = slash >= 0 ? taskPath[(slash + 1)..] : taskPath;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(taskPath.ToUpperInvariant())))[..12]
            .ToLowerInvariant();
        return new CatalogTask(
            "task.app." + _set.Id + "." + hash,
            name,
            taskPath);
    }

    private IReadOnlyList<CatalogTask> Resolve()
    {
        // Case-insensitive sorted set: it merges case variants of a path and gives a stable order,
        // which the fingerprint comparison between detection and backup depends on.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in _set.Patterns.Select(pattern => pattern.Folder).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var name in _list(folder))
            {
                // The root folder "\" already ends in a separator, so name "X" becomes "\X", while
                // folder "\Vendor" becomes "\Vendor\X".
                var path = folder == "\\" ? "\\" + name : folder + "\\" + name;
                if (_set.Matches(path))
                {
                    names.Add(path);
                }
                // Only matches add to the count, so the throw happens on the 17th distinct
                // matching path, keeping the selection within the bound of 16 stated in the
                // evidence.
                if (names.Count > 16)
                {
                    throw new InvalidDataException("The application task selection exceeds its bound.");
                }
            }
        }
        var selected = new List<CatalogTask>();
        selected.AddRange(names.Select(Select));
        return selected;
    }

    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)
    {
        // Any failure while listing yields an empty target list rather than an exception.
        try { var targets = new List<MutationTarget>(); targets.AddRange(Resolve().Select(task => MutationTarget.ScheduledTask(task.TaskPath))); return targets; }
        catch (Exception error) when (IsFailure(error)) { return []; }
    }

    private CompatibilityTelemetryTaskState Capture(CatalogTask task, CancellationToken token)
    {
        using var session = _open(task);
        // The catch filter subtracts NotFound and compares as unsigned: 0x80070002 gives 0,
        // 0x80070003 gives 1, and any other HRESULT lands outside 0..1 (a lower one wraps to a
        // huge value), so only the two missing-task codes are caught.
        try
        {
            var state = session.Capture(token);
            // A captured state must pass RequireObserved before anything uses it; its exceptions
            // are not caught here.
            CompatibilityTelemetryTaskDefinition.RequireObserved(state);
            return state;
        }
        catch (COMException error) when (unchecked((uint)(error.HResult - NotFound)) <= 1)
        {
            // A task removed between listing and opening becomes a placeholder built from the
            // catalog entry instead of an error, so callers can filter it out.
            return new CompatibilityTelemetryTaskState(task.SelectionId, task.DisplayName, task.TaskPath, false, null);
        }
    }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        // Elevation is checked first, so a non-admin run reports NotApplicable without touching
        // the scheduler.
        if (!context.System.IsElevated)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable("Administrator rights are required to change Windows scheduled tasks."));
        }
        var blocker = _qualification();
        if (blocker is not null)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(blocker));
        }
        try
        {
            var tasks = Resolve()
                .Select(task => Capture(task, cancellationToken))
                .Where(state => state.Exists)
                .ToArray();
            if (tasks.Length == 0)
            {
                return ValueTask.FromResult(TweakDetection.NotApplicable("None of these updater tasks is registered on this PC."));
            }
            // Fingerprint is the JSON of path and enabled flag in the sorted Resolve order;
            // CaptureBackupAsync rebuilds it the same way to detect changes made after detection.
            var fingerprint = JsonSerializer.Serialize(
                tasks.Select(s => new { s.TaskPath, s.Enabled }));
            if (_reset)
            {
                // Enabled is nullable and compared with == true or == false, so a task whose flag
                // is null is neither compliant nor counted as changeable.
                return ValueTask.FromResult(
                    tasks.All(s => s.Enabled == true)
                        ? TweakDetection.AlreadyCompliant(
                            $"The {tasks.Length} updater task(s) are enabled (the installer default).", fingerprint)
                        : TweakDetection.Applicable(
                            $"{tasks.Count(s => s.Enabled == false)} of {tasks.Length} updater task(s) were disabled outside MOLDS and can be reset to the installer default (enabled).",
                            fingerprint));
            }
            return ValueTask.FromResult(
                tasks.All(s => s.Enabled == false)
                    ? TweakDetection.AlreadyCompliant(
                        $"The {tasks.Length} updater task(s) are disabled.", fingerprint)
                    : TweakDetection.Applicable(
                        $"{tasks.Count(s => s.Enabled == true)} of {tasks.Length} updater task(s) are enabled.",
                        fingerprint));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(TweakDetection.Blocked(
                "The updater tasks could not be read (" + error.GetType().Name + ")."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Cleared first so that a failed or refused backup never leaves an older snapshot for
        // ApplyAsync to use.
        _prepared = null;
        if (!context.System.IsElevated
            || context.TransactionId == Guid.Empty
            || _qualification() is not null)
        {
            throw new InvalidOperationException("A task backup needs administrator rights, a transaction and the qualified task transport.");
        }
        var tasks = Resolve()
            .Select(task => Capture(task, cancellationToken))
            .Where(state => state.Exists)
            .ToArray();
        // The backup goes ahead only if detection was Applicable, nothing changed since detection,
        // and at least one task is still in the non-target state.
        if (detection.Applicability != Applicability.Applicable
            || detection.StateFingerprint != JsonSerializer.Serialize(tasks.Select(s => new { s.TaskPath, s.Enabled }))
            || !tasks.Any(s => s.Enabled == !Target))
        {
            throw new InvalidDataException("The updater tasks changed after detection; nothing was saved or changed.");
        }
        // Every existing task is saved, including ones already at the target; ApplyAsync and
        // RollbackAsync filter for Enabled equal to !Target themselves.
        var saved = new Saved(context.TransactionId, Metadata.Id, tasks);
        _prepared = saved;
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal) { ["scope"] = BackupScope };
        if (_reset)
        {
            metadata["operation"] = "windows-default-reset";
        }
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = metadata,
        });
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Exchange takes the snapshot and empties the field in one step, so a snapshot serves at
        // most one ApplyAsync call.
        var prepared = Interlocked.Exchange(ref _prepared, null);
        if (prepared is null || prepared.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked("No durable task original belongs to this transaction; nothing was changed."));
        }
        _attempted.Clear();
        var changed = 0;
        // Tasks are reopened by their recorded path, not re-resolved, so tasks that appeared after
        // the backup are never touched.
        foreach (var original in prepared.Tasks.Where(s => s.Exists && s.Enabled == !Target))
        {
            var task = Select(original.TaskPath);
            try
            {
                using var session = _open(task);
                var current = session.Capture(cancellationToken);
                if (!CompatibilityTelemetryTaskDefinition.MatchesOriginal(current, original))
                {
                    // A drifted task before any change is a clean Blocked; after an earlier task
                    // was changed it is a Fail, because rollback is then needed.
                    return ValueTask.FromResult(changed == 0
                        ? OperationResult.Blocked("An updater task changed after its original was saved; nothing was changed.")
                        : OperationResult.Fail("An updater task changed during Apply; recovery is required."));
                }
                // The callback adds the original to _attempted; CompareSet's result must then read
                // back as the target or Apply stops with Fail.
                var applied = session.CompareSet(current, Target, () => _attempted.Add(original), cancellationToken);
                if (!HoldsTarget(applied, original, Target))
                {
                    return ValueTask.FromResult(OperationResult.Fail(task.DisplayName + " did not read back as " + (Target ? "enabled" : "disabled") + "."));
                }
                changed++;
            }
            catch (Exception error) when (IsFailure(error))
            {
                // Blocked only when no task was counted as changed and no CompareSet callback has
                // run; otherwise a write may have happened and the result is Fail.
                return ValueTask.FromResult(changed == 0 && _attempted.Count == 0
                    ? OperationResult.Blocked(task.DisplayName + " could not be changed (" + error.GetType().Name + "); nothing was changed.")
                    : OperationResult.Fail(task.DisplayName + " could not be changed (" + error.GetType().Name + "); recovery is required."));
            }
        }
        return ValueTask.FromResult(OperationResult.Ok($"{changed} updater task(s) were {(Target ? "enabled (installer default)" : "disabled")} and read back."));
    }

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        try
        {
            // An empty _attempted counts as failure, so VerifyAsync fails unless ApplyAsync
            // reached CompareSet for at least one task.
            var ok = _attempted.Count > 0 && _attempted.All(original =>
            {
                var current = Capture(Select(original.TaskPath), cancellationToken);
                return HoldsTarget(current, original, Target);
            });
            var state = Target ? "enabled" : "disabled";
            return ValueTask.FromResult(ok
                ? OperationResult.Ok("Every changed updater task reads back as " + state + " with its saved definition.")
                : OperationResult.Fail("A changed updater task does not read back as " + state + "."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail("Updater task readback failed (" + error.GetType().Name + ")."));
        }
    }

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        Saved saved;
        // Only InvalidDataException becomes Blocked; ReadSaved's ArgumentNullException for a null
        // backup still propagates.
        try { saved = ReadSaved(backup); }
        catch (InvalidDataException error) { return ValueTask.FromResult(OperationResult.Blocked(error.Message)); }
        var restored = 0;
        var kept = 0;
        var failed = 0;
        // Each selected task falls into one case: already back at its original (skipped,
        // uncounted), no longer at the target (kept, since someone else changed it), restored, or
        // failed. CancellationToken.None keeps a rollback from stopping halfway.
        foreach (var original in saved.Tasks.Where(s => s.Exists && s.Enabled == !Target))
        {
            var task = Select(original.TaskPath);
            try
            {
                using var session = _open(task);
                var current = session.Capture(CancellationToken.None);
                if (CompatibilityTelemetryTaskDefinition.MatchesOriginal(current, original))
                {
                    continue;
                }
                if (!HoldsTarget(current, original, Target))
                {
                    kept++;
                    continue;
                }
                var restoredSet = session.CompareSet(current, !Target, () => { }, CancellationToken.None);
                if (CompatibilityTelemetryTaskDefinition.MatchesOriginal(restoredSet, original))
                {
                    restored++;
                }
                else
                {
                    failed++;
                }
            }
            catch (COMException error) when (unchecked((uint)(error.HResult - NotFound)) <= 1)
            {
                // A task deleted since the backup is counted as kept rather than failed.
                kept++;
            }
            catch (Exception error) when (IsFailure(error))
            {
                failed++;
            }
        }
        // Failures win. Kept tasks with nothing restored are Blocked, and a mix is Fail: 2
        // restored and 1 removed gives "2 task(s) were restored; 1 changed…". With nothing to do,
        // the result is Ok with a count of 0.
        return ValueTask.FromResult(failed > 0
            ? OperationResult.Fail($"{failed} updater task(s) could not be restored.")
            : kept > 0 && restored == 0
                ? OperationResult.Blocked("The recorded updater tasks were changed or removed outside this transaction and were preserved.")
                : kept > 0
                    ? OperationResult.Fail($"{restored} task(s) were restored; {kept} changed outside this transaction were preserved.")
                    : OperationResult.Ok($"{restored} updater task(s) were {(Target ? "disabled again" : "re-enabled")} with their saved definitions."));
    }

    internal Saved ReadSaved(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // The operation marker must be present exactly when this instance is in reset mode, in
        // addition to the matching scope string.
        if (backup.TweakId != Metadata.Id
            || backup.SchemaVersion != 1
            || backup.Metadata is null
            || !backup.Metadata.TryGetValue("scope", out var scope)
            || scope != BackupScope
            || _reset != (backup.Metadata.TryGetValue("operation", out var operation)
                && operation == "windows-default-reset"))
        {
            throw new InvalidDataException("The updater task backup identity, schema or scope is unsupported; nothing was restored.");
        }
        Saved? saved;
        try { saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson); }
        catch (JsonException) { throw new InvalidDataException("The updater task backup is malformed; nothing was restored."); }
        // The payload must come from a real transaction and this tweak, and hold 1 to 16 tasks.
        // Paths must be unique ignoring case (upper-cased, then compared ordinally) and must match
        // this set, and each SurfaceId must equal the id Select derives from its path, so a backup
        // cannot target tasks outside the set.
        if (saved is null
            || saved.Origin == Guid.Empty
            || saved.TweakId != Metadata.Id
            || saved.Tasks is null
            || saved.Tasks.Count > 16
            || saved.Tasks.Count == 0
            || saved.Tasks.Select(s => s?.TaskPath?.ToUpperInvariant()).Distinct(StringComparer.Ordinal).Count() != saved.Tasks.Count
            || saved.Tasks.Any(s => s is null
                || !_set.Matches(s.TaskPath)
                || s.SurfaceId != Select(s.TaskPath).SelectionId))
        {
            throw new InvalidDataException("The updater task backup does not describe tasks of this set; nothing was restored.");
        }
        foreach (var task in saved.Tasks)
        {
            CompatibilityTelemetryTaskDefinition.RequireObserved(task);
        }
        return saved;
    }

    /// <summary>
    /// Expected failure types that callers turn into Blocked or Fail results, including
    /// cancellation; any other exception type propagates.
    /// </summary>
    private static bool IsFailure(Exception error)
        => error is COMException or InvalidDataException or InvalidOperationException
            or UnauthorizedAccessException or System.Security.SecurityException or IOException
            or OperationCanceledException or InvalidCastException or ArgumentException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException;

    /// <summary>
    /// Backup payload serialized as JSON; Origin is the transaction id that ApplyAsync compares
    /// with the current one.
    /// </summary>
    internal sealed record Saved(Guid Origin, string TweakId, IReadOnlyList<CompatibilityTelemetryTaskState> Tasks);
}
