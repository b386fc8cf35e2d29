/*
 * Creates one Windows Task Scheduler task for the current account and gives the caller a session
 * that captures it, switches its Enabled value and deletes it, with the execution context checked
 * around each native step. The probe issues one plan through Prepare and allows one Create. It
 * then hands out a session that shares the probe's context check, and after that session is
 * disposed, ReadIndependentAbsence asks the port whether the task path still exists. The context
 * fingerprint is the plan's Hash of the JSON-serialized context, recomputed before and after each
 * step and compared with the plan's ContextSha256. The session keeps its first capture as the
 * original and the last capture as the only one a change may use, and it narrows itself to
 * recovery or retires when it sees drift or failure.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Performs its single creation-time plan and its single COM assembly using an exactly closed native root.
/// No task object, principal or assembly type is exposed; only native results for environment composition reach Application.
/// </summary>
#pragma warning disable CA1416
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsOwnedTaskEnabledProbe
{
    /// <summary>
    /// The four delegates and the port are the only outside inputs, so ForTesting can replace all
    /// native access.
    /// </summary>
    private readonly Func<Guid> _newId;
    private readonly Func<string> _executablePath;
    private readonly Func<OwnedTaskEnabledProbeExecutionContext> _readContext;
    private readonly IOwnedTaskEnabledProbePort _port;
    /// <summary>
    /// Assigned only when Prepare succeeds; RequirePlan compares against this exact reference.
    /// </summary>
    private OwnedTaskEnabledProbePlan? _plan;
    /// <summary>
    /// The most recent session, which ReadIndependentAbsence checks for disposal.
    /// </summary>
    private OwnedTaskEnabledProbeSession? _session;
    /// <summary>
    /// Set before the native call, so a Create that throws still uses up the single attempt.
    /// </summary>
    private bool _creationAttempted;

    /// <summary>
    /// Production wiring; a null Environment.ProcessPath surfaces as an exception when Prepare
    /// reads the path.
    /// </summary>
    internal WindowsOwnedTaskEnabledProbe() : this(
        Guid.NewGuid,
        static () => Environment.ProcessPath ?? throw new InvalidOperationException("The current executable path is unavailable."),
        ReadNativeContext,
        new NativePort())
    {
    }

    private WindowsOwnedTaskEnabledProbe(
        Func<Guid> newId,
        Func<string> executablePath,
        Func<OwnedTaskEnabledProbeExecutionContext> readContext,
        IOwnedTaskEnabledProbePort port)
    {
        // Every dependency must be non-null.
        _newId = newId ?? throw new ArgumentNullException(nameof(newId));
        _executablePath = executablePath ?? throw new ArgumentNullException(nameof(executablePath));
        _readContext = readContext ?? throw new ArgumentNullException(nameof(readContext));
        _port = port ?? throw new ArgumentNullException(nameof(port));
    }

    /// <summary>Fast deterministic state-machine fake port only; production keeps the prepared-in-memory native root.</summary>
    internal static WindowsOwnedTaskEnabledProbe ForTesting(
        Func<Guid> newId,
        Func<string> executablePath,
        Func<OwnedTaskEnabledProbeExecutionContext> readContext,
        IOwnedTaskEnabledProbePort port) => new(newId, executablePath, readContext, port);

    /// <summary>Issues the only plan after a complete creation context and executable path. Call without acting on failure.</summary>
    internal OwnedTaskEnabledProbePlan Prepare()
    {
        // A Prepare that throws before the assignment below leaves _plan null, so Prepare may be
        // called again.
        if (_plan is not null) throw new InvalidOperationException("This probe already issued its one own-task plan.");
        var taskId = _newId();
        var executablePath = _executablePath();
        var context = _readContext();
        // For example, "C:\Apps\molds.exe" passes, while "molds.exe" fails as not fully qualified
        // and a path containing a double quote or tab also fails.
        if (taskId == Guid.Empty || string.IsNullOrWhiteSpace(executablePath) || !Path.IsPathFullyQualified(executablePath)
            || executablePath.Any(character => char.IsControl(character) || character == '"'))
            throw new InvalidDataException("A fresh identifier and a complete executable path are required for the closed own-task plan.");
        // Called only to validate the context; the result is discarded here and the plan keeps the
        // context itself.
        ContextFingerprint(context);
        return _plan = new(taskId, executablePath, context);
    }

    /// <summary>Validates the exact identity and uses one synchronous Create attempt. Every outcome closes the plan.</summary>
    internal OwnedTaskEnabledProbeSession Create(OwnedTaskEnabledProbePlan plan)
    {
        // The plan is checked before the attempt flag is set, so passing a foreign plan does not
        // use up the attempt.
        RequirePlan(plan);
        if (_creationAttempted) throw new InvalidOperationException("The exclusive own-task creation attempt is already consumed.");
        _creationAttempted = true;
        // The context is compared before and after the native create; if either check or the port
        // throws, AcknowledgeCreation is skipped and no session is returned.
        RequireContext(plan);
        _port.Create(plan);
        RequireContext(plan);
        plan.AcknowledgeCreation();
        // The session receives RequireContext as a closure, so each of its checks compares a fresh
        // context with this plan's stored fingerprint.
        return _session = new OwnedTaskEnabledProbeSession(
            plan,
            _port,
            () => RequireContext(plan));
    }

    /// <summary>Only after Session.Dispose has closed its candidate and released the plan selection.</summary>
    internal OwnedTaskEnabledProbeAbsenceObservation ReadIndependentAbsence(OwnedTaskEnabledProbePlan plan)
    {
        RequirePlan(plan);
        // Allowed when Create was attempted and no session exists (Create failed) or the session
        // is disposed.
        if (!_creationAttempted || _session is { IsDisposed: false })
            throw new InvalidOperationException("Independent absence must be observed after the own session is closed.");
        RequireContext(plan);
        var observation = _port.ReadAbsence(plan);
        RequireContext(plan);
        return observation;
    }

    private void RequirePlan(OwnedTaskEnabledProbePlan plan)
    {
        // Reference equality means a plan with identical values from another source is still
        // rejected.
        if (plan is null || !ReferenceEquals(plan, _plan)) throw new InvalidDataException("Only the exact plan issued by this probe may select its own task.");
    }

    private string RequireContext(OwnedTaskEnabledProbePlan plan)
    {
        // Reads a fresh context on every call, so a change of account or process state between
        // steps is detected.
        var currentFingerprint = ContextFingerprint(_readContext());
        if (currentFingerprint != plan.ContextSha256) throw new InvalidDataException("The acquired own-task account or execution context changed.");
        return currentFingerprint;
    }

    /// <summary>
    /// "S-1-5-18" passes the pattern, while "S-1-5" fails because at least one further "-digits"
    /// group is required; the machine hash must be exactly 64 uppercase hex characters. Every
    /// property goes into the JSON, so a change in Is64BitProcess alone also changes the
    /// fingerprint.
    /// </summary>
    internal static string ContextFingerprint(OwnedTaskEnabledProbeExecutionContext? actor) =>
        actor is null || string.IsNullOrWhiteSpace(actor.AccountSid) || actor.AccountSid.Length > 184
            || !Regex.IsMatch(actor.AccountSid, @"\AS-1-\d+(?:-\d+)+\z", RegexOptions.CultureInvariant)
            || !Regex.IsMatch(actor.MachineNameSha256 ?? "", @"\A[0-9A-F]{64}\z", RegexOptions.CultureInvariant)
            || string.IsNullOrWhiteSpace(actor.OperatingSystemVersion) || actor.OperatingSystemVersion.Length > 64
            || string.IsNullOrWhiteSpace(actor.ProcessArchitecture) || actor.ProcessArchitecture.Length > 32
            ? throw new InvalidDataException("The own-task account and execution observations are incomplete.")
            : OwnedTaskEnabledProbePlan.Hash(System.Text.Json.JsonSerializer.Serialize(actor));

    /// <summary>
    /// The token is opened with query access only, and the machine name enters the context only as
    /// a hash.
    /// </summary>
    private static OwnedTaskEnabledProbeExecutionContext ReadNativeContext()
    {
        using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        var accountSid = identity.User?.Value ?? throw new InvalidDataException("The current task-registration account was not acquired.");
        var machine = OwnedTaskEnabledProbePlan.Hash(Environment.MachineName);
        var os = Environment.OSVersion.Version.ToString();
        var architecture = RuntimeInformation.ProcessArchitecture.ToString();
        return new(accountSid, machine, os, architecture, Environment.Is64BitProcess);
    }

    /// <summary>The production native plane is intentionally separate from the existing reader and Application.</summary>
    private sealed class NativePort : IOwnedTaskEnabledProbePort
    {
        private const int TaskCreate = 2;
        private const int TaskLogonInteractiveToken = 3;

        public void Create(OwnedTaskEnabledProbePlan plan)
        {
            // All three handles are held as plain objects so the release loop can free whichever
            // ones were acquired before a failure.
            object? service = null, root = null, task = null;
            Exception? failure = null;
            try
            {
                // GetTypeFromProgID is asked not to throw, so a missing ProgID becomes the
                // PlatformNotSupportedException here.
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", false)
                    ?? throw new PlatformNotSupportedException("The local Scheduler COM service is unavailable."))
                    ?? throw new InvalidOperationException("The Scheduler service was not created.");
                // Late-bound COM calls; Connect with no arguments targets the local scheduler.
                dynamic scheduler = service; scheduler.Connect();
                root = scheduler.GetFolder(@"\") ?? throw new InvalidDataException("The existing Scheduler root was not acquired.");
                dynamic rootAccess = root;
                // Confirms the folder is the root before registering anything in it.
                if (rootAccess.Path as string != @"\") throw new InvalidDataException("The acquired Scheduler folder is not the existing root.");
                // Exclusive creation: TASK_CREATE (2); TASK_LOGON_INTERACTIVE_TOKEN (3), LeastPrivilege.
                task = rootAccess.RegisterTask(plan.TaskName, plan.RegistrationXml, TaskCreate,
                    plan.AccountSid, null, TaskLogonInteractiveToken, Type.Missing)
                    ?? throw new InvalidDataException("Exclusive registration returned no own-task object.");
                // The returned task path is compared case-insensitively with the plan, and the
                // root path is checked again.
                dynamic taskAccess = task;
                if (taskAccess.Path as string is not string p || !p.Equals(plan.TaskPath, StringComparison.OrdinalIgnoreCase)
                    || rootAccess.Path as string != @"\") throw new InvalidDataException("The exclusively registered task did not bind to the closed own-task path.");
            }
            catch (Exception error) { failure = error; }
            // The failure is kept instead of rethrown so that every acquired handle is released
            // first.
            var failures = failure is null ? [] : new List<Exception> { failure };
            // Releases run in reverse acquisition order: task, then root, then service; a failing
            // release is collected and the others still run.
            foreach (var obj in new[] { task, root, service })
            {
                if (obj is null) continue;
                try { if (Marshal.IsComObject(obj)) Marshal.FinalReleaseComObject(obj); }
                catch (Exception releaseFailure) { failures.Add(releaseFailure); }
            }
            // One failure is rethrown with its original stack trace. For example, a registration
            // error plus a root release error makes two failures and an AggregateException.
            if (failures.Count == 1) ExceptionDispatchInfo.Capture(failures[0]).Throw();
            if (failures.Count != 0) throw new AggregateException("Own-task registration or creation cleanup was incomplete.", failures);
        }

        public WindowsCompatibilityTelemetryTaskEnabledSession OpenSession(OwnedTaskEnabledProbePlan plan) =>
            WindowsCompatibilityTelemetryTaskEnabledSession.ForOwnedQualification(plan);

        public OwnedTaskEnabledProbeAbsenceObservation ReadAbsence(OwnedTaskEnabledProbePlan plan)
        {
            try
            {
                using var scheduler = Interop.WindowsTaskSchedulerSession.Open();
                // Absence is reported true only when the read succeeds and the task does not
                // exist.
                return new(!scheduler.Read(plan.TaskPath, CancellationToken.None).Exists, null, null);
            }
            catch (Exception error)
            {
                // Only the closed type and local 32-bit result leave this native-adjacent plane.
                return new(false, error is COMException com ? com.ErrorCode : null, error.GetType().Name);
            }
        }
    }
}
#pragma warning restore CA1416

/// <summary>One exclusive qualification session; all outer and candidate COM handles are closed in finally paths.</summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class OwnedTaskEnabledProbeSession : IDisposable
{
    /// <summary>
    /// State shared across Capture, Change and DeleteIfUnchanged; each one begins with
    /// RequireReadable.
    /// </summary>
    private readonly OwnedTaskEnabledProbePlan _plan;
    private readonly IOwnedTaskEnabledProbePort _port;
    private readonly Func<string> _readContext;
    /// <summary>
    /// A fresh candidate is opened for each capture and delete, and closed before the next one is
    /// opened.
    /// </summary>
    private WindowsCompatibilityTelemetryTaskEnabledSession? _candidate;
    /// <summary>
    /// _original is the first successful capture; _lastFrame is the only frame Change accepts and
    /// is cleared at the start of each operation.
    /// </summary>
    private OwnedTaskEnabledProbeFrame? _original, _lastFrame;
    /// <summary>
    /// _knownEnabled starts true because the first capture must show Enabled true; _recoveryOnly
    /// limits changes to the original value; _retired blocks all further reads.
    /// </summary>
    private bool _knownEnabled = true, _recoveryOnly, _retired, _deleteAttempted;

    internal bool IsDisposed { get; private set; }

    internal OwnedTaskEnabledProbeSession(
        OwnedTaskEnabledProbePlan plan,
        IOwnedTaskEnabledProbePort port,
        Func<string> readContext)
    {
        _plan = plan;
        _port = port;
        _readContext = readContext;
    }

    internal OwnedTaskEnabledProbeFrame Capture()
    {
        RequireReadable();
        _lastFrame = null;
        // Any candidate left from an earlier capture is closed before a new one is opened.
        CloseCandidate();
        try
        {
            var before = ReadContext();
            _candidate = _port.OpenSession(_plan) ?? throw new InvalidDataException("The own-task candidate session was not acquired.");
            var captured = _candidate.Capture(CancellationToken.None);
            // The fingerprint must be identical before and after the native capture.
            if (ReadContext() != before) throw new InvalidDataException("The own-task context changed across capture.");
            RequireSelected(captured);
            var frame = new OwnedTaskEnabledProbeFrame(captured, before);
            if (_original is not null)
            {
                // After Change(false) has been confirmed, _knownEnabled is false, so a later
                // capture that shows true retires the session. In recovery-only mode the Enabled
                // value is not compared.
                if (!SameDefinition(captured, _original.State) || (!_recoveryOnly && frame.Enabled != _knownEnabled))
                {
                    _retired = true;
                    throw new InvalidDataException("The own-task registration changed outside acknowledged probe outputs.");
                }
                return _lastFrame = frame;
            }

            // The first capture must match the configuration the plan created before it becomes
            // the original.
            RequireCreatedConfiguration(captured);
            return _lastFrame = _original = frame;
        }
        catch (Exception failure)
        {
            // A failed first capture retires the session; a failure after an original exists only
            // closes the candidate unless a check already retired it.
            if (_original is null) _retired = true;
            CloseAfterFailure(failure);
            throw;
        }
    }

    /// <summary>
    /// Needs the candidate left open by the immediately preceding Capture, so each change requires
    /// a fresh Capture.
    /// </summary>
    internal OwnedTaskEnabledProbeFrame Change(
        OwnedTaskEnabledProbeFrame expected,
        bool enabled,
        Action setterEntered,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(setterEntered);
        RequireReadable();
        // One-way boundary: only a fresh complete capture may request the exact other value.
        // An uncertain entered value permits only original recovery, so false-then-true cannot be added.
        if (_original is null || _candidate is null || !ReferenceEquals(expected, _lastFrame)
            || (_recoveryOnly && enabled != _original.Enabled)) throw new InvalidDataException(
            "Only the last complete own capture may change Enabled; uncertain entry permits original recovery only.");
        // Cleared before the native work, so the same frame cannot be used again even if this
        // change fails.
        _lastFrame = null;

        try
        {
            var before = ReadContext();
            var applied = _candidate.CompareSet(expected.State, enabled, () =>
            {
                // This is the first own-process action that can mutate the exact same task selection.
                ReadContext();
                setterEntered();
            }, token);
            // The context must be unchanged across the set, just as in Capture.
            if (ReadContext() != before) throw new InvalidDataException("The own-task context changed across Enabled entry.");
            RequireSelected(applied);
            var frame = new OwnedTaskEnabledProbeFrame(applied, before);
            if (!SameDefinition(applied, _original.State)) { _retired = true; throw new InvalidDataException("The own-task definition changed during Enabled entry."); }
            // If false is requested but true is read back, the session becomes recovery-only and
            // only a change back to the original true value is accepted.
            if (frame.Enabled != enabled) _recoveryOnly = true;
            else _knownEnabled = frame.Enabled;
            CloseCandidate();
            return frame;
        }
        catch (Exception failure)
        {
            // After any failure it is unknown whether the value was applied, so only recovery to
            // the original is allowed.
            _recoveryOnly = true;
            CloseAfterFailure(failure);
            throw;
        }
    }

    internal OwnedTaskEnabledProbeDeleteObservation DeleteIfUnchanged(
        OwnedTaskEnabledProbeFrame original,
        Action deleteEntered,
        CancellationToken token)
    {
        // Failed preconditions are reported in the returned observation, while a null callback
        // still throws.
        ArgumentNullException.ThrowIfNull(deleteEntered);
        RequireReadable();
        if (_original is null || !ReferenceEquals(original, _original) || _deleteAttempted)
            return new(false, false, null, "The exact same-attempt original is required and deletion may be attempted only once.");
        // Set before any native work, so a failed deletion cannot be retried in this session.
        _deleteAttempted = true;
        _lastFrame = null;
        CloseCandidate();
        // Set only inside the callback, so the observation shows whether deletion entry was
        // reached.
        var attempted = false;
        try
        {
            ReadContext();
            _candidate = _port.OpenSession(_plan) ?? throw new InvalidDataException("The own-task cleanup session was not acquired.");
            var current = _candidate.Capture(token);
            // A task that differs from its original is kept, not deleted, and the session retires.
            if (!CompatibilityTelemetryTaskDefinition.MatchesOriginal(current, _original.State)) { _retired = true; throw new InvalidDataException("The acquired own task differs from its original; it was preserved."); }
            _candidate.DeleteOwnedIfUnchanged(_plan, _original.State, () =>
            {
                // This is the first own-process action that can mutate the exact same task selection.
                ReadContext();
                deleteEntered();
                attempted = true;
            }, token);
            // Closed before reporting success, while the failure path closes it through
            // CloseAfterFailure.
            CloseCandidate();
            return new(true, true, null, null);
        }
        catch (Exception failure)
        {
            CloseAfterFailure(failure);
            // Only the entry flag, a COM result code and the exception type name leave this
            // method.
            return new(attempted, false, failure is COMException com ? com.ErrorCode : null, failure.GetType().Name);
        }
    }

    private void RequireCreatedConfiguration(CompatibilityTelemetryTaskState state)
    {
        // Read is called only for its validation; its result is discarded.
        if (state.Enabled is not true) throw new InvalidDataException("The exclusively created task does not have its required initial Enabled state.");

        // All fixed-name child elements must exist exactly as closed by the plan.
        _ = CompatibilityTelemetryTaskDefinition.Read(state.RegistrationXml);
        var document = System.Xml.Linq.XDocument.Parse(state.RegistrationXml);
        var ns = (System.Xml.Linq.XNamespace)"http://schemas.microsoft.com/windows/2004/02/mit/task";
        var root = document.Root!;
        var triggers = root.Elements(ns + "Triggers").ToArray();
        var principals = root.Elements(ns + "Principals").ToArray();
        var settings = root.Elements(ns + "Settings").ToArray();
        var actions = root.Elements(ns + "Actions").ToArray();
        var registration = root.Elements(ns + "RegistrationInfo").ToArray();
        // SingleOrDefault throws when there is more than one child, and Capture's failure path
        // handles that exception.
        var principal = principals.Length == 1 ? principals[0].Elements().SingleOrDefault() : null;
        var exec = actions.Length == 1 ? actions[0].Elements().SingleOrDefault() : null;
        // A missing RunLevel counts as LeastPrivilege, while any other explicit value fails the
        // check below.
        var runLevel = principal?.Element(ns + "RunLevel")?.Value ?? "LeastPrivilege";
        // Requires a single empty Triggers element, a principal with this account and an
        // interactive token, no group, run on demand disabled, and an Exec of exactly the planned
        // executable with no arguments or working directory.
        if (triggers.Length != 1 || triggers[0].Elements().Any() || principal?.Name != ns + "Principal"
            || principal.Attribute("id")?.Value != "MoldsOwnTaskProbe" || principal.Element(ns + "UserId")?.Value != _plan.AccountSid
            || principal.Element(ns + "LogonType")?.Value != "InteractiveToken" || runLevel != "LeastPrivilege"
            || principal.Element(ns + "GroupId") is not null || settings.Length != 1
            || settings[0].Element(ns + "AllowStartOnDemand")?.Value != "false" || exec?.Name != ns + "Exec"
            || exec.Element(ns + "Command")?.Value != _plan.ExecutablePath || exec.Element(ns + "Arguments") is not null
            || exec.Element(ns + "WorkingDirectory") is not null || actions[0].Attribute("Context")?.Value != "MoldsOwnTaskProbe"
            || registration.Length != 1 || registration[0].Element(ns + "URI")?.Value != _plan.TaskPath)
            throw new InvalidDataException("The acquired own registration has an unexpected action, account, trigger or run-on-demand configuration.");
    }

    private void RequireSelected(CompatibilityTelemetryTaskState state)
    {
        // A candidate for another surface or path retires the session before the observation is
        // checked further.
        if (state.SurfaceId != _plan.SurfaceId || !state.TaskPath.Equals(_plan.TaskPath, StringComparison.OrdinalIgnoreCase))
        { _retired = true; throw new InvalidDataException("The acquired candidate observation is not the closed own-task selection."); }
        CompatibilityTelemetryTaskDefinition.RequireObserved(state);
    }

    private static bool SameDefinition(CompatibilityTelemetryTaskState current, CompatibilityTelemetryTaskState original)
    {
        // Compares the Xml values that Read produces for both states, not the raw registration
        // strings.
        return current.SurfaceId == original.SurfaceId && current.TaskPath.Equals(original.TaskPath, StringComparison.OrdinalIgnoreCase)
            && CompatibilityTelemetryTaskDefinition.Read(current.RegistrationXml).Xml
                == CompatibilityTelemetryTaskDefinition.Read(original.RegistrationXml).Xml;
    }

    private void RequireReadable()
    {
        // Checks run in this order: disposal, the plan's created selection, then retirement.
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        _plan.RequireCreatedSelection();
        if (_retired) throw new InvalidDataException("The own-task configuration authority was retired after incomplete acquisition or drift.");
    }

    private string ReadContext()
    {
        // A failure to read the context retires the session for good.
        try { return _readContext(); }
        catch { _retired = true; throw; }
    }

    private void CloseCandidate()
    {
        // The field is cleared before Dispose, so a Dispose that throws does not leave a disposed
        // candidate stored.
        var candidate = _candidate;
        _candidate = null;
        candidate?.Dispose();
    }

    private void CloseAfterFailure(Exception failure)
    {
        // This private path is reached after the candidate is being discarded; dispose its IDisposable to close its COM handle.
        try { CloseCandidate(); }
        catch (Exception cleanup) { throw new AggregateException("Own-task operation and candidate cleanup failed.", failure, cleanup); }
    }

    /// <summary>Disposes its private candidate first and only then releases its single selected plan object.</summary>
    public void Dispose()
    {
        // Repeated Dispose calls do nothing; the finally releases the plan selection even if
        // closing the candidate throws.
        if (IsDisposed) return;
        IsDisposed = true;
        _lastFrame = null;
        try { CloseCandidate(); }
        finally { _plan.CloseSelection(); }
    }
}
