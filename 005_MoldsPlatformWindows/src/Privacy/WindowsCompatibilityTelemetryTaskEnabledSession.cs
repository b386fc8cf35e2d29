/*
 * Holds the Scheduler COM service, folder and task objects for one selected scheduled task. It
 * lets a caller capture that task's registration XML and Enabled state, then either set Enabled or
 * delete an owned task, but only when the task still matches what the caller expects. The
 * factories check the selection against declared catalogs and build a surface definition, and the
 * private constructor splits its path into a folder and a task name. Capture acquires the objects
 * lazily and stores its result. CompareSet and DeleteOwnedIfUnchanged consume that stored result,
 * re-read the task, act, and then close the session for good. Every operation runs under one lock
 * through InOperation, and injected delegates stand in for the dynamic COM calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Molds.Core.Domain;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Owns exactly one existing registered task and its local Scheduler COM
/// objects while a product selection is held. It touches no Scheduler object
/// in construction and exposes no run, history, log, export, or backup
/// operation.
/// </summary>
internal sealed class WindowsCompatibilityTelemetryTaskEnabledSession : ICompatibilityTelemetryTaskEnabledSession, IDisposable
{
    private readonly CompatibilityTelemetrySurfaceDefinition _surface;
    /// <summary>
    /// Parent folder of the selected path, derived in the constructor; "\" when the task sits at
    /// the root.
    /// </summary>
    private readonly string _folderPath;
    private readonly string _taskName;
    /// <summary>
    /// These delegates are the only route to Scheduler objects, so the testing factories can
    /// replace every native call.
    /// </summary>
    private readonly Func<object> _openService;
    private readonly Func<object, string, object> _getFolder;
    private readonly Func<object, string, object> _getTask;
    private readonly Func<object, object> _readPath;
    private readonly Func<object, object> _readXml;
    private readonly Func<object, object> _readEnabled;
    private readonly Action<object, bool> _writeEnabled;
    private readonly Action<object> _release;
    /// <summary>
    /// Non-null only for sessions built by ForOwnedQualification. Every operation rechecks it, and
    /// only such a session can delete.
    /// </summary>
    private readonly OwnedTaskEnabledProbePlan? _ownedPlan;
    private readonly Action<object, string>? _deleteOwnedTask;
    private readonly object _sync = new();
    /// <summary>
    /// _service, _folder and _task stay null until EnsureHeld fills them, and are nulled and
    /// released by Close.
    /// </summary>
    private object? _service;
    private object? _folder;
    private object? _task;
    /// <summary>
    /// Set only by a successful Capture and cleared at the start of CompareSet and
    /// DeleteOwnedIfUnchanged, so each write or delete needs its own fresh capture.
    /// </summary>
    private CompatibilityTelemetryTaskState? _lastCapture;
    /// <summary>
    /// _active rejects a nested operation on the thread that holds the lock. _disposed is set by
    /// Close, after which the session cannot be used again.
    /// </summary>
    private bool _active; private bool _disposed;

    internal const string NativePendingReason = "Native selected-task Enabled changes and exact recovery are awaiting qualification.";
    public string QualificationPendingReason => NativePendingReason;

    /// <summary>
    /// Production constructor: the selection must be one of the fixed catalog surfaces, and the
    /// calls go to the real Scheduler COM objects through dynamic dispatch.
    /// </summary>
    internal WindowsCompatibilityTelemetryTaskEnabledSession(string surfaceId)
        : this(surfaceId, OpenNativeService,
            (dynamic service, string path) => service.GetFolder(path),
            (dynamic folder, string name) => folder.GetTask(name),
            ReadNativePath,
            ReadNativeXml,
            ReadNativeEnabled,
            WriteNativeEnabled,
            ReleaseNativeObject)
    {
    }

    /// <summary>
    /// Resolves the surface id through SelectCatalogSurface, with no owned plan and no delete
    /// delegate, so this session cannot delete.
    /// </summary>
    private WindowsCompatibilityTelemetryTaskEnabledSession(string surfaceId, Func<object> openService,
        Func<object, string, object> getFolder, Func<object, string, object> getTask,
        Func<object, object> readPath, Func<object, object> readXml, Func<object, object> readEnabled,
        Action<object, bool> writeEnabled, Action<object> release)
        : this(SelectCatalogSurface(surfaceId),
            openService, getFolder, getTask, readPath, readXml, readEnabled, writeEnabled, release,
            ownedPlan: null, deleteOwnedTask: null)
    {
    }

    private WindowsCompatibilityTelemetryTaskEnabledSession(
        CompatibilityTelemetrySurfaceDefinition surface,
        Func<object> openService,
        Func<object, string, object> getFolder, Func<object, string, object> getTask,
        Func<object, object> readPath, Func<object, object> readXml, Func<object, object> readEnabled,
        Action<object, bool> writeEnabled, Action<object> release, OwnedTaskEnabledProbePlan? ownedPlan,
        Action<object, string>? deleteOwnedTask)
    {
        _surface = surface;
        // Example: path "\A\B" gives separator 2, folder "\A" and name "B". Path "\T" gives
        // separator 0, folder "\" and name "T".
        var separator = _surface.Path.LastIndexOf('\\');
        _folderPath = separator == 0 ? "\\" : _surface.Path[..separator];
        _taskName = _surface.Path[(separator + 1)..];
        // Each delegate is required, because the capture and write paths call all of them without
        // null checks.
        _openService = openService ?? throw new ArgumentNullException(nameof(openService));
        _getFolder = getFolder ?? throw new ArgumentNullException(nameof(getFolder));
        _getTask = getTask ?? throw new ArgumentNullException(nameof(getTask));
        _readPath = readPath ?? throw new ArgumentNullException(nameof(readPath));
        _readXml = readXml ?? throw new ArgumentNullException(nameof(readXml));
        _readEnabled = readEnabled ?? throw new ArgumentNullException(nameof(readEnabled));
        _writeEnabled = writeEnabled ?? throw new ArgumentNullException(nameof(writeEnabled));
        _release = release ?? throw new ArgumentNullException(nameof(release));
        _ownedPlan = ownedPlan;
        _deleteOwnedTask = deleteOwnedTask;
    }

    // Only the existing "\Microsoft\Windows\Customer Experience Improvement
    // Program" folder and the declared "Consolidator", the declared "USB CEIP",
    // the declared "KernelCeipTask", or the declared "BthSQM" entries are
    // reachable from this native production boundary. The four registrations
    // are queried one selection at a time.
    private static CompatibilityTelemetrySurfaceDefinition SelectCatalogSurface(string surfaceId)
    {
        // Fixed allow-list of four surface ids; any other id fails before the catalog is
        // consulted.
        if (surfaceId is not ("task.ceip-consolidator" or "task.usb-ceip" or "task.kernel-ceip" or "task.bth-sqm"))
        {
            throw new ArgumentException("Only one of the four existing CEIP task surfaces can be selected.", nameof(surfaceId));
        }
        // Single throws if the catalog holds no entry, or more than one entry, with this id.
        var surface = CompatibilityTelemetrySurfaceCatalog.All.Single(surface => surface.Id == surfaceId);
        // Even an allowed id must still be declared as a scheduled-task lockdown candidate in the
        // catalog.
        if (surface.Kind != CompatibilityTelemetrySurfaceKind.ScheduledTask || surface.Disposition != CompatibilityTelemetrySurfaceDisposition.LockdownCandidate)
        {
            throw new InvalidDataException("The selected CEIP declaration is not the existing scheduled-task candidate.");
        }
        return surface;
    }

    /// <summary>
    /// Runs the same id validation as production but with caller-supplied delegates.
    /// </summary>
    internal static WindowsCompatibilityTelemetryTaskEnabledSession ForTesting(string surfaceId,
        Func<object> openService, Func<object, string, object> getFolder, Func<object, string, object> getTask,
        Func<object, object> readPath, Func<object, object> readXml, Func<object, object> readEnabled,
        Action<object, bool> writeEnabled, Action<object> release)
        => new(surfaceId, openService, getFolder, getTask, readPath, readXml, readEnabled, writeEnabled, release);

    /// <summary>
    /// Production entry for a catalog task, wiring the native COM delegates.
    /// </summary>
    internal static WindowsCompatibilityTelemetryTaskEnabledSession ForCatalogTask(CatalogTask task)
        => ForCatalogTaskForTesting(task, OpenNativeService,
            (dynamic service, string path) => service.GetFolder(path),
            (dynamic folder, string name) => folder.GetTask(name),
            ReadNativePath, ReadNativeXml, ReadNativeEnabled, WriteNativeEnabled, ReleaseNativeObject);

    internal static WindowsCompatibilityTelemetryTaskEnabledSession ForCatalogTaskForTesting(
        CatalogTask task, Func<object> openService, Func<object, string, object> getFolder, Func<object, string, object> getTask,
        Func<object, object> readPath, Func<object, object> readXml, Func<object, object> readEnabled,
        Action<object, bool> writeEnabled, Action<object> release)
    {
        ArgumentNullException.ThrowIfNull(task);
        // The task must belong to at least one declared bundle, using the equality of the task
        // type.
        if (!CatalogTaskBundleDefinitions.All.SelectMany(bundle => bundle.Tasks).Contains(task))
        {
            throw new ArgumentException("Only a declared catalog task can be selected.", nameof(task));
        }
        // The synthesized definition marks the task as a scheduled-task lockdown candidate at the
        // task's own path.
        return new WindowsCompatibilityTelemetryTaskEnabledSession(
            new CompatibilityTelemetrySurfaceDefinition(
                task.SelectionId,
                CompatibilityTelemetrySurfaceKind.ScheduledTask,
                task.DisplayName,
                task.TaskPath,
                null,
                CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
                "MOLDS v3 catalog fixed task selection."),
            openService, getFolder, getTask, readPath, readXml, readEnabled, writeEnabled, release,
            ownedPlan: null, deleteOwnedTask: null);
    }

    internal static WindowsCompatibilityTelemetryTaskEnabledSession ForApplicationTask(
        ApplicationUpdaterTaskSet set, CatalogTask task)
        => ForApplicationTaskForTesting(set, task, OpenNativeService,
            (dynamic service, string path) => service.GetFolder(path),
            (dynamic folder, string name) => folder.GetTask(name),
            ReadNativePath, ReadNativeXml, ReadNativeEnabled, WriteNativeEnabled, ReleaseNativeObject);

    internal static WindowsCompatibilityTelemetryTaskEnabledSession ForApplicationTaskForTesting(
        ApplicationUpdaterTaskSet set, CatalogTask task, Func<object> openService, Func<object, string, object> getFolder,
        Func<object, string, object> getTask, Func<object, object> readPath, Func<object, object> readXml,
        Func<object, object> readEnabled, Action<object, bool> writeEnabled, Action<object> release)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(task);
        // ReferenceEquals requires the very instance that Find returns for this id, not an equal
        // copy, and the task path must also fit the set.
        if (!ReferenceEquals(ApplicationUpdaterTaskDefinitions.Find(set.Id), set) || !set.Matches(task.TaskPath))
        {
            throw new ArgumentException("Only a task of a declared application updater set can be selected.", nameof(task));
        }
        return new WindowsCompatibilityTelemetryTaskEnabledSession(
            new CompatibilityTelemetrySurfaceDefinition(
                task.SelectionId,
                CompatibilityTelemetrySurfaceKind.ScheduledTask,
                task.DisplayName,
                task.TaskPath,
                null,
                CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
                "MOLDS application updater task selected by declared folder and name prefix."),
            openService, getFolder, getTask, readPath, readXml, readEnabled, writeEnabled, release,
            ownedPlan: null, deleteOwnedTask: null);
    }

    // The task names of the given folder. A missing folder yields an empty
    // list.
    internal static IReadOnlyList<string> ListNativeTaskNames(string folderPath)
    {
        // Runs apart from any session state: it opens and releases its own service, folder and
        // collection.
        object? service = null;
        object? folder = null;
        object? items = null;
        try
        {
            service = OpenNativeService();
            // Only these two HRESULTs count as a missing folder; any other COM failure propagates.
            try { dynamic nativeFolder = ((dynamic)service).GetFolder(folderPath); folder = nativeFolder; }
            catch (COMException reason) when (reason.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003))
            { return Array.Empty<string>(); }
            // The flag argument is passed unchanged to the native GetTasks call.
            dynamic nativeItems = ((dynamic)folder).GetTasks(1); items = nativeItems;
            var count = (int)((dynamic)items).Count;
            var names = new List<string>(count);
            // The COM collection is indexed from 1, so the loop runs from 1 to Count inclusive.
            for (var index = 1; index <= count; index++)
            {
                object? item = null;
                try
                {
                    item = ((dynamic)items)[index];
                    var name = ((dynamic)item).Name as string;
                    // Null or empty names are skipped, so the list can be shorter than Count.
                    if (name is { Length: > 0 }) { names.Add(name); }
                }
                finally { ReleaseNativeObject(item); }
            }
            return names;
        }
        finally
        {
            // Releases in reverse order of acquisition; null entries are ignored by
            // ReleaseNativeObject.
            ReleaseNativeObject(items);
            ReleaseNativeObject(folder);
            ReleaseNativeObject(service);
        }
    }

    // Identifies one process-owned native registration inside already
    // acknowledged exact scope.
    internal static WindowsCompatibilityTelemetryTaskEnabledSession ForOwnedQualification(OwnedTaskEnabledProbePlan plan)
        => ForOwnedQualificationForTesting(plan, OpenNativeService,
            (dynamic service, string path) => service.GetFolder(path),
            (dynamic folder, string name) => folder.GetTask(name),
            ReadNativePath, ReadNativeXml, ReadNativeEnabled, WriteNativeEnabled, ReleaseNativeObject,
            (dynamic folder, string name) => folder.DeleteTask(name, 0));

    /// <summary>
    /// Unlike the other factories, this one requires a delete delegate and stores the plan, which
    /// enables DeleteOwnedIfUnchanged. In production the delete calls DeleteTask(name, 0) on the
    /// held folder.
    /// </summary>
    internal static WindowsCompatibilityTelemetryTaskEnabledSession ForOwnedQualificationForTesting(
        OwnedTaskEnabledProbePlan plan,
        Func<object> openService,
        Func<object, string, object> getFolder,
        Func<object, string, object> getTask,
        Func<object, object> readPath,
        Func<object, object> readXml,
        Func<object, object> readEnabled,
        Action<object, bool> writeEnabled,
        Action<object> release,
        Action<object, string> deleteTask)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The plan must confirm its created selection before a session exists; InOperation repeats
        // this on every call.
        plan.RequireCreatedSelection();
        ArgumentNullException.ThrowIfNull(deleteTask);
        return new WindowsCompatibilityTelemetryTaskEnabledSession(
            new CompatibilityTelemetrySurfaceDefinition(
                plan.SurfaceId,
                CompatibilityTelemetrySurfaceKind.ScheduledTask,
                "MOLDS own-task Enabled probe",
                plan.TaskPath,
                null,
                CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
                "Closed own-object diagnostic scope only."),
            openService, getFolder, getTask, readPath, readXml, readEnabled, writeEnabled, release,
            plan, deleteTask);
    }

    // The only deletion boundary: it requires this session's acknowledged
    // own-object plan, proves the expected original against the preceding
    // capture and a fresh complete capture of the held task, and deletes it
    // only if that proof succeeds. The session is closed afterwards.
    internal void DeleteOwnedIfUnchanged(OwnedTaskEnabledProbePlan plan, CompatibilityTelemetryTaskState expected, Action deleteEntered, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(deleteEntered);
        InOperation(() =>
        {
            // Takes the stored capture and clears it at once, so a failed attempt cannot be
            // retried against the same capture.
            var captured = _lastCapture;
            _lastCapture = null;
            try
            {
                // Only the exact plan instance given at construction is accepted. Sessions without
                // an owned plan have no delete delegate and always fail here.
                if (!ReferenceEquals(plan, _ownedPlan) || _deleteOwnedTask is null)
                {
                    throw new InvalidDataException("Only this session's acknowledged own-object plan may request deletion.");
                }
                plan.RequireCreatedSelection();
                RequireSelected(expected);
                // Short-circuit order: the stored capture, then a fresh matching pair, then one
                // final frame; the first mismatch aborts before anything is deleted.
                if (captured is null
                    || !CompatibilityTelemetryTaskDefinition.MatchesOriginal(captured, expected)
                    || !CompatibilityTelemetryTaskDefinition.MatchesOriginal(CapturePair(token), expected)
                    || !CompatibilityTelemetryTaskDefinition.MatchesOriginal(CaptureFrame(token), expected))
                {
                    throw new InvalidDataException("The own task no longer matches the complete acquired deletion original.");
                }
                // Last cancellation point; no cancellation is checked between deleteEntered and
                // the delete itself.
                token.ThrowIfCancellationRequested();
                // Signals the caller just before the delete, so a failure after this point may
                // follow a delete that was attempted.
                deleteEntered();
                _deleteOwnedTask(_folder!, _taskName);
            }
            catch (Exception failure)
            {
                // Any failure releases the held objects and rethrows; if release also fails, both
                // errors arrive in an AggregateException.
                CloseAfterFailure(failure);
                throw;
            }
            // A successful delete also closes the session, so the released folder and task are
            // never touched again.
            Close();
            // The value only satisfies InOperation's generic signature.
            return true;
        });
    }

    /// <summary>
    /// Acquires the task on first use, takes a verified pair of reads, and stores it as the only
    /// basis a later CompareSet or delete accepts. Any failure closes the session.
    /// </summary>
    public CompatibilityTelemetryTaskState Capture(CancellationToken token) => InOperation(() =>
    {
        // Clearing first means a failed or cancelled capture leaves no stale capture behind.
        _lastCapture = null;
        try
        {
            token.ThrowIfCancellationRequested();
            EnsureHeld(token);
            var captured = CapturePair(token);
            // A cancellation after a complete read still discards the result instead of storing
            // it.
            token.ThrowIfCancellationRequested();
            _lastCapture = captured;
            return captured;
        }
        catch (Exception failure) { CloseAfterFailure(failure); throw; }
    });

    /// <summary>
    /// Conditionally sets Enabled after the stored capture, a fresh pair and a final frame all
    /// match expected. It returns the state after the write, or the unchanged frame when no write
    /// is needed, and always closes the session.
    /// </summary>
    public CompatibilityTelemetryTaskState CompareSet(CompatibilityTelemetryTaskState expected, bool enabled, Action setterEntered, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(setterEntered);
        return InOperation(() =>
        {
            // A write attaches only to a just-completed capture of this same
            // complete original; one more complete pair plus an immediate
            // held-handle frame are checked before Enabled is set.
            var captured = _lastCapture;
            // Consumed before validation, so every CompareSet needs its own preceding Capture.
            _lastCapture = null;
            CompatibilityTelemetryTaskState result;
            try
            {
                // Rejects an expected state that names another surface or path, or lacks Exists or
                // Enabled.
                RequireSelected(expected);
                if (captured is null || !CompatibilityTelemetryTaskDefinition.MatchesOriginal(captured, expected))
                {
                    throw new InvalidDataException("A complete preceding selected-task capture is required before entry.");
                }
                token.ThrowIfCancellationRequested();
                // Re-reads after the stored capture, catching a change between Capture and this
                // call.
                var beforeWrite = CapturePair(token);
                if (!CompatibilityTelemetryTaskDefinition.MatchesOriginal(beforeWrite, expected))
                {
                    throw new InvalidDataException("The selected task definition or Enabled configuration changed before entry.");
                }
                // A single frame taken immediately before the write narrows the window in which
                // the task could change unseen.
                beforeWrite = CaptureFrame(token);
                if (!CompatibilityTelemetryTaskDefinition.MatchesOriginal(beforeWrite, expected))
                {
                    throw new InvalidDataException("The held selected task changed at the final write fence.");
                }
                token.ThrowIfCancellationRequested();
                // Example: the task is already enabled and enabled is true, so no setter runs,
                // setterEntered is never called, and the frame is returned.
                if (beforeWrite.Enabled == enabled)
                {
                    result = beforeWrite;
                }
                else
                {
                    // Entry is claimed exactly once after preflight and no
                    // cancellation point intervenes before or during the
                    // property set.
                    setterEntered();
                    _writeEnabled(_task!, enabled);
                    // The task is fetched again after the write and the new state is read with
                    // CancellationToken.None, so cancellation cannot skip verifying the write.
                    RebindTask();
                    result = CapturePair(CancellationToken.None);
                }
            }
            catch (Exception failure)
            {
                CloseAfterFailure(failure);
                throw;
            }
            // Closing on both paths makes the session single-use after a set attempt.
            Close();
            return result;
        });
    }

    /// <summary>
    /// Acquires service, then folder, then task, checking cancellation between steps. If a step
    /// fails, the objects already acquired stay in fields so that CloseAfterFailure in Capture
    /// releases them.
    /// </summary>
    private void EnsureHeld(CancellationToken token)
    {
        // A held task means all three objects are present, since they are filled in order and only
        // cleared together.
        if (_task is not null) { return; }
        _service = _openService() ?? throw new InvalidDataException("The local Scheduler service was not acquired.");
        token.ThrowIfCancellationRequested();
        _folder = _getFolder(_service, _folderPath) ?? throw new InvalidDataException("The existing selected task folder was not acquired.");
        token.ThrowIfCancellationRequested();
        _task = _getTask(_folder, _taskName) ?? throw new InvalidDataException("The existing selected task was not acquired.");
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Swaps in a freshly fetched task object after the write. The old object is released only when
    /// COM returned a different wrapper, so the same wrapper is never released while still held.
    /// </summary>
    private void RebindTask()
    {
        var writtenTask = _getTask(_folder!, _taskName) ?? throw new InvalidDataException("The selected task was not reacquired after Enabled entry.");
        var previousTask = _task;
        _task = writtenTask;
        if (!ReferenceEquals(previousTask, writtenTask))
        {
            _release(previousTask!);
        }
    }

    /// <summary>
    /// Two full frames must agree on the complete original; the later frame is returned. A change
    /// between them throws.
    /// </summary>
    private CompatibilityTelemetryTaskState CapturePair(CancellationToken token)
    {
        var before = CaptureFrame(token);
        var after = CaptureFrame(token);
        if (!CompatibilityTelemetryTaskDefinition.MatchesOriginal(before, after))
        {
            throw new InvalidDataException("The acquired selected registration changed across its read brackets.");
        }
        return after;
    }

    /// <summary>
    /// Brackets one XML read between path and Enabled reads of the held task: path, Enabled, XML,
    /// Enabled, path. The Enabled flag parsed from the XML must equal both property reads.
    /// </summary>
    private CompatibilityTelemetryTaskState CaptureFrame(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Reads run only against a fully held set of objects, never a partial one.
        if (_service is null || _folder is null || _task is null)
        {
            throw new InvalidDataException("The complete selected Scheduler objects are not held.");
        }
        RequirePath(_readPath(_task));
        token.ThrowIfCancellationRequested();
        // The managed boundary cannot cancel inside one COM boolean retrieval,
        // so cancellation is honored immediately after that single step.
        var enabled = ReadBoolean(_readEnabled(_task));
        token.ThrowIfCancellationRequested();
        // The lookups are pinned to the held folder and task, so any other path or name raises an
        // identity error. The no-op release stops the shared reader from releasing objects this
        // session owns.
        var captured = WindowsTaskSchedulerSession.ReadWithTransport(_surface.Path,
            path => path == _folderPath ? _folder : throw new WindowsScheduledTaskIdentityException("The selected folder differs."),
            (folder, name) => folder == _folder && name == _taskName
                ? _task
                : throw new WindowsScheduledTaskIdentityException("The selected task lookup differs."),
            _readPath,
            _readXml,
            static _ => { },
            token);
        token.ThrowIfCancellationRequested();
        var finalEnabled = ReadBoolean(_readEnabled(_task));
        token.ThrowIfCancellationRequested();
        RequirePath(_readPath(_task));
        // The second value returned by Read is discarded; only the Enabled flag from the XML is
        // compared.
        var (xmlEnabled, _) = CompatibilityTelemetryTaskDefinition.Read(captured.Xml);
        // Example: Enabled reads true, XML says false, Enabled reads true again; the XML
        // disagrees, so this throws.
        if (!captured.Exists || enabled != finalEnabled || xmlEnabled != finalEnabled)
        {
            throw new InvalidDataException("The acquired task XML and Enabled property do not agree.");
        }
        token.ThrowIfCancellationRequested();
        // Exists is always true here, because reaching this point required the held task.
        return new CompatibilityTelemetryTaskState(_surface.Id, _surface.DisplayName, _surface.Path, true, finalEnabled) { RegistrationXml = captured.Xml };
    }

    /// <summary>
    /// Surface id must match exactly and the path case-insensitively; RequireObserved then applies
    /// the definition checks to the state.
    /// </summary>
    private void RequireSelected(CompatibilityTelemetryTaskState state)
    {
        if (state.SurfaceId != _surface.Id || !string.Equals(state.TaskPath, _surface.Path, StringComparison.OrdinalIgnoreCase)
            || !state.Exists || state.Enabled is null)
        {
            throw new InvalidDataException("The expected state is not the held existing CEIP task.");
        }
        CompatibilityTelemetryTaskDefinition.RequireObserved(state);
    }

    /// <summary>
    /// Rejects a null or non-string path as well as a different one; case differences are allowed.
    /// </summary>
    private void RequirePath(object? value)
    {
        if (value is not string path || !path.Equals(_surface.Path, StringComparison.OrdinalIgnoreCase))
        {
            throw new WindowsScheduledTaskIdentityException("The acquired registered task differs from the selected path.");
        }
    }

    /// <summary>
    /// A null or non-bool value, such as an empty COM variant, is rejected rather than treated as
    /// false.
    /// </summary>
    private static bool ReadBoolean(object? value) => value is bool enabled
        ? enabled
        : throw new InvalidDataException("The acquired Enabled property is not a complete COM Boolean.");

    private static object? ReadNativePath(object task) => ((dynamic)task).Path;
    private static object? ReadNativeXml(object task) => ((dynamic)task).Xml;
    private static object? ReadNativeEnabled(object task) => ((dynamic)task).Enabled;
    private static void WriteNativeEnabled(object task, bool enabled) => ((dynamic)task).Enabled = enabled;

    /// <summary>
    /// The lock is held for the whole operation. Because a C# lock can be entered again by the same
    /// thread, a callback that re-enters the session is stopped by _active rather than by the lock.
    /// </summary>
    private T InOperation<T>(Func<T> operation)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // An owned session rechecks its plan on every call, including a plain Capture.
            _ownedPlan?.RequireCreatedSelection();
            if (_active)
            {
                throw new InvalidOperationException("A selected Scheduler operation is already active.");
            }
            _active = true;
            try { return operation(); }
            finally { _active = false; }
        }
    }

    /// <summary>
    /// Close can itself throw. Wrapping both exceptions preserves the original failure instead of
    /// hiding it behind the cleanup error.
    /// </summary>
    private void CloseAfterFailure(Exception failure)
    {
        try { Close(); }
        catch (Exception close) { throw new AggregateException("Selected task operation and cleanup failed.", failure, close); }
    }

    /// <summary>
    /// Marks the session disposed before releasing anything, so a release failure still leaves it
    /// closed. Objects are released task first, then folder, then service.
    /// </summary>
    private void Close()
    {
        if (_disposed) { return; }
        _disposed = true;
        var held = new[] { _task, _folder, _service };
        _task = null;
        _folder = null;
        _service = null;
        _lastCapture = null;
        List<Exception>? failures = null;
        foreach (var value in held)
        {
            if (value is null) { continue; }
            // A failed release does not stop the remaining releases; all failures are reported
            // together afterwards.
            try { _release(value); }
            catch (Exception failure) { failures ??= []; failures.Add(failure); }
        }
        if (failures is not null)
        {
            throw new AggregateException("Selected Scheduler object cleanup failed.", failures);
        }
    }

    /// <summary>
    /// Refuses to dispose while an operation is running, for example from a callback on the same
    /// thread, because that operation's failure handling still needs the objects.
    /// </summary>
    public void Dispose() { lock (_sync) { if (_active) { throw new InvalidOperationException("The selected Scheduler operation still owns its cleanup."); } Close(); } }

    /// <summary>
    /// Creates the Scheduler COM object from its ProgID and connects it. On a connection failure
    /// the object is released and the original exception is rethrown, or combined with the release
    /// failure if release also throws.
    /// </summary>
    private static object OpenNativeService()
    {
        var type = Type.GetTypeFromProgID("Schedule.Service", throwOnError: false)
            ?? throw new PlatformNotSupportedException("The local Scheduler COM service is unavailable.");
        var service = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("The local Scheduler COM service was not created.");
        try { ((dynamic)service).Connect(); return service; }
        catch (Exception failure)
        {
            try { ReleaseNativeObject(service); }
            catch (Exception closeFailure) { throw new AggregateException("Local Scheduler connection and cleanup failed.", failure, closeFailure); }
            throw;
        }
    }

    /// <summary>
    /// Non-COM values, such as test doubles, are ignored. FinalReleaseComObject drops every
    /// reference count on the wrapper, so no other holder of the same wrapper can keep using it.
    /// </summary>
    private static void ReleaseNativeObject(object? value)
    {
        if (value is not null && Marshal.IsComObject(value)) { Marshal.FinalReleaseComObject(value); }
    }
}
