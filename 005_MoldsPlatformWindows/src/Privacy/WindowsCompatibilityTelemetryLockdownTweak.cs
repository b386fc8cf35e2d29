using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Registry, service and scheduled-task access of the compatibility-telemetry lockdown.
/// </summary>
internal interface ICompatibilityTelemetryLockdownPort
{
    /// <summary>Reads the key existence and value snapshot of the selected value.</summary>
    CompatibilityTelemetryRegistryState ReadRegistry(CompatibilityTelemetryRegistryState selection);

    /// <summary>Writes the selection's DesiredDword, creating the key when needed.</summary>
    void WriteRegistry(CompatibilityTelemetryRegistryState selection);

    /// <summary>Puts back the exact saved value, and removes a key that did not exist and is empty.</summary>
    void RestoreRegistry(CompatibilityTelemetryRegistryState original);

    /// <summary>Reads existence, Start, runtime state and the delayed-start value of the service.</summary>
    CompatibilityTelemetryServiceState ReadService(CompatibilityTelemetryServiceState selection);

    void SetServiceStart(string serviceName, int startType);

    /// <summary>Starts (true) or stops (false) the service and waits for the state.</summary>
    void SetServiceRunning(string serviceName, bool running);

    ICompatibilityTelemetryTaskEnabledSession OpenTask(string surfaceId);
}

/// <summary>
/// Disables the recurring compatibility-telemetry components declared as lockdown candidates: six
/// policy and autologger values, two services and four CEIP/SQM scheduled tasks. Update-readiness
/// checks and protected diagnostics are never selected. Each component is changed only while it
/// still equals its saved original, read back after the change, and restored only while it still
/// holds what this transaction wrote; with resource evidence, every write and restore is journaled.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsCompatibilityTelemetryLockdownTweak
    : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
{
    public const string Id = "privacy.disable-compatibility-telemetry";
    private const string Scope = "CompatibilityTelemetryLockdown";
    private static readonly string[] RegistryIds = ["policy.ait", "policy.event-transcript", "autologger.diaglog", "autologger.sqmlogger", "autologger.diagtrack-listener", "autologger.diagtrack-autologger-listener"];
    private static readonly string[] ServiceIds = ["service.diagtrack", "service.dmwappush"];
    private static readonly string[] TaskIds = ["task.ceip-consolidator", "task.usb-ceip", "task.kernel-ceip", "task.bth-sqm"];
    private static int NotFound => unchecked((int)0x80070002);
    private static int PathNotFound => unchecked((int)0x80070003);

    private readonly ICompatibilityTelemetryLockdownPort _port;
    private readonly Func<string?> _qualification;
    private (Guid TransactionId, BackupArtifact Artifact, CompatibilityTelemetryLockdownState State)? _prepared;
    private CompatibilityTelemetryLockdownState? _applied;

    internal WindowsCompatibilityTelemetryLockdownTweak()
        : this(new NativeLockdownPort(), () => NativeFamilyQualifications.ScmStartup ?? NativeFamilyQualifications.TaskEnabled)
    {
    }

    private WindowsCompatibilityTelemetryLockdownTweak(ICompatibilityTelemetryLockdownPort port, Func<string?> qualification)
    {
        _port = port ?? throw new ArgumentNullException(nameof(port));
        _qualification = qualification ?? throw new ArgumentNullException(nameof(qualification));
    }

    internal static WindowsCompatibilityTelemetryLockdownTweak CreateForTesting(ICompatibilityTelemetryLockdownPort port) =>
        new(port, static () => null);

    public TweakMetadata Metadata { get; } = new()
    {
        Id = Id,
        Name = "Disable compatibility telemetry",
        Description = CompatibilityTelemetryLockdownPresentation.Description,
        Classification = TweakClassification.Privacy | TweakClassification.RestartRequired,
        Decision = ProductDecision.Advanced,
        Reversibility = Reversibility.SnapshotAndRestart,
        RequiresRestart = true,
        Evidence =
        [
            .. CompatibilityTelemetryLockdownPresentation.SafetyPoints,
            "Selected surfaces: the Application Impact Telemetry policy, the DiagTrack event transcript, four telemetry autologgers, the DiagTrack and dmwappushservice services and four CEIP/SQM tasks.",
            "Absent listener autologger keys are never created; services are disabled and stopped through the Service Control Manager; tasks change only their Enabled configuration."
        ],
    };

    public bool SupportsResourceMutationEvidence => true;

    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
    [
        .. Registry().Select(item => MutationTarget.RegistryValue("HKLM", item.KeyPath, item.ValueName)),
        .. Services().SelectMany(item => new[]
        {
            MutationTarget.RegistryValue("HKLM", @"SYSTEM\CurrentControlSet\Services\" + item.ServiceName, "Start"),
            MutationTarget.LocalServiceRuntime(item.ServiceName),
        }),
        .. TaskIds.Select(id => MutationTarget.ScheduledTask(Surface(id).Path)),
    ];

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!context.System.IsElevated)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable("Administrator rights are required to change Windows services, tasks and policies."));
        }

        if (_qualification() is { } blocked)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(blocked));
        }

        try
        {
            var state = CaptureAll(cancellationToken);
            var pending = Pending(state).ToArray();
            var fingerprint = JsonSerializer.Serialize(state);
            return ValueTask.FromResult(pending.Length == 0
                ? TweakDetection.AlreadyCompliant("The selected compatibility-telemetry components are already disabled or absent; effective collection is not verified.", fingerprint)
                : TweakDetection.Applicable(CompatibilityTelemetryLockdownPresentation.FormatPendingComponents(pending) + ".", fingerprint));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(TweakDetection.Blocked($"The compatibility-telemetry components could not be read ({error.GetType().Name})."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        _prepared = null;
        // Any earlier preparation is dropped first, so a failed or refused capture never leaves
        // another transaction's state for Apply to use.
        if (!context.System.IsElevated || context.TransactionId == Guid.Empty || _qualification() is not null)
        {
            throw new InvalidOperationException("A compatibility-telemetry backup needs administrator rights, a transaction and the qualified transports.");
        }

        var state = CaptureAll(cancellationToken);
        // Detection may be stale, so the state is captured again here; a backup is made only while
        // something still needs changing.
        if (!Pending(state).Any())
        {
            throw new InvalidDataException("The fresh component state no longer needs this change.");
        }

        var artifact = new BackupArtifact
        {
            TweakId = Id,
            SchemaVersion = 2,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(state),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = Scope,
                [CompatibilityTelemetryExecutionContext.VersionKey] = "1",
                [CompatibilityTelemetryExecutionContext.ContextKey] = ContextFor(context),
                [CompatibilityTelemetryExecutionContext.OriginKey] = context.TransactionId.ToString("D"),
            },
        };
        // The artifact must pass the same validation Restore applies before it can own anything.
        CompatibilityTelemetryLockdownBackupValidator.Parse(artifact);
        // Set only after validation succeeds, so Apply never sees an artifact that Restore would
        // reject.
        _prepared = (context.TransactionId, artifact, state);
        return ValueTask.FromResult(artifact);
    }

    public async ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // The prepared state is consumed once: it is cleared before any check, so a second Apply
        // in the same transaction is blocked.
        var prepared = _prepared;
        _prepared = null;
        // Cleared up front so Verify fails unless this Apply reaches the end.
        _applied = null;
        if (prepared is not { } saved || saved.TransactionId != context.TransactionId)
        {
            return OperationResult.Blocked("No compatibility-telemetry original belongs to this transaction; nothing was changed.");
        }

        CompatibilityTelemetryRegistryServiceEvidence? registryEvidence;
        CompatibilityTelemetryTaskResourceEvidence? taskEvidence;
        try
        {
            (registryEvidence, taskEvidence) = Evidence(context, saved.Artifact);
        }
        catch (InvalidDataException error)
        {
            return OperationResult.Blocked(error.Message);
        }

        // Evidence() returns both objects or neither, so with a resource scope neither is null
        // here.
        if (context.ResourceMutations is not null && (!registryEvidence!.HasAcquiredContext || !taskEvidence!.HasAcquiredContext))
        {
            return OperationResult.Blocked("The resource evidence is not bound to this transaction's acquired context; nothing was changed.");
        }

        // Null exactly when there is no evidence; the evidence steps are the only callers of the
        // context reader.
        Func<string>? contextReader = registryEvidence is null ? null : () => ContextFor(context);
        var changed = 0;
        try
        {
            // Order is values, services, then tasks; Rollback walks them in reverse.
            foreach (var original in saved.State.RegistryValues.Where(NeedsChange))
            {
                await CompatibilityTelemetryRegistryServiceSteps.ApplyRegistryAsync(
                    original, _ => ValueTask.FromResult(_port.ReadRegistry(original)), () => _port.WriteRegistry(original),
                    cancellationToken, registryEvidence, contextReader).ConfigureAwait(false);
                // Counted only after the step returns, so the failure message reports completed
                // components only.
                changed++;
            }

            foreach (var original in saved.State.Services.Where(NeedsChange))
            {
                Func<CancellationToken, ValueTask<CompatibilityTelemetryServiceState>> read = _ => ValueTask.FromResult(_port.ReadService(original));
                if (registryEvidence is null)
                {
                    await CompatibilityTelemetryRegistryServiceSteps.ApplyServiceAsync(original, read, token =>
                    {
                        // The start type is set to 4 (disabled) before the stop, so once stopped
                        // the Service Control Manager will not start it again on demand.
                        _port.SetServiceStart(original.ServiceName, 4);
                        _port.SetServiceRunning(original.ServiceName, false);
                        return ValueTask.CompletedTask;
                    }, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await CompatibilityTelemetryRegistryServiceSteps.ApplyServicePhasesAsync(
                        original, read, Phases(), cancellationToken, registryEvidence, contextReader!).ConfigureAwait(false);
                }

                changed++;
            }

            foreach (var original in saved.State.Tasks.Where(NeedsChange))
            {
                await ApplyTaskAsync(original, taskEvidence, contextReader, cancellationToken).ConfigureAwait(false);
                changed++;
            }
        }
        catch (Exception error) when (IsFailure(error) || error is AggregateException)
        {
            // Recovery compares every component before restoring, so one left untouched is skipped.
            return OperationResult.Fail($"{changed} component(s) were changed before a failure ({error.GetType().Name}); recovery is required.");
        }

        // Reached only when every component succeeded, so Verify has a state only after a complete
        // Apply.
        _applied = saved.State;
        return OperationResult.Ok($"{changed} compatibility-telemetry component(s) were disabled and read back. Restart Windows for changed autologger settings.");
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (_applied is not { } original)
        {
            return ValueTask.FromResult(OperationResult.Fail("No compatibility-telemetry change was applied in this transaction."));
        }

        try
        {
            var current = CaptureAll(cancellationToken);
            // Only components that needed a change at capture time are checked. Single throws
            // InvalidOperationException if a surface is missing or repeated, and IsFailure turns
            // that into a failed readback.
            var registry = original.RegistryValues.Where(NeedsChange).All(item =>
                IsApplied(current.RegistryValues.Single(value => value.SurfaceId == item.SurfaceId), item));
            var services = original.Services.Where(NeedsChange).All(item =>
                current.Services.Single(value => value.SurfaceId == item.SurfaceId) is { Exists: true, StartType: 4, StateCode: 1 });
            var tasks = original.Tasks.Where(NeedsChange).All(item =>
                CompatibilityTelemetryTaskDefinition.MatchesApplied(current.Tasks.Single(value => value.SurfaceId == item.SurfaceId), item));
            return ValueTask.FromResult(registry && services && tasks
                ? OperationResult.Ok("Every changed compatibility-telemetry component reads back as disabled.")
                : OperationResult.Fail("A changed compatibility-telemetry component does not read back as disabled."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail($"Compatibility-telemetry readback failed ({error.GetType().Name})."));
        }
    }

    /// <summary>
    /// Tasks are restored first, then services, then values, the reverse of Apply. A component
    /// already at its original is left alone; one that differs from both its original and what
    /// Apply wrote, or that lacks this transaction's write evidence, is preserved and reported.
    /// </summary>
    public async ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        CompatibilityTelemetryLockdownState original;
        CompatibilityTelemetryRegistryServiceEvidence? registryEvidence;
        CompatibilityTelemetryTaskResourceEvidence? taskEvidence;
        try
        {
            // The backup is validated before any evidence is built, so a rejected artifact blocks
            // with nothing touched.
            original = CompatibilityTelemetryLockdownBackupValidator.Parse(backup);
            (registryEvidence, taskEvidence) = Evidence(context, backup);
        }
        catch (InvalidDataException error)
        {
            return OperationResult.Blocked(error.Message);
        }

        Func<string>? contextReader = registryEvidence is null ? null : () => ContextFor(context);
        var outcomes = new List<CompatibilityTelemetryComponentRestoreOutcome>();
        var failures = new List<string>();
        // Each component has its own try, so one failure is recorded and the others are still
        // attempted.
        foreach (var task in original.Tasks.Where(NeedsChange))
        {
            try
            {
                outcomes.Add(await RestoreTaskAsync(task, taskEvidence, contextReader).ConfigureAwait(false) switch
                {
                    CompatibilityTelemetryTaskRestoreOutcome.AlreadyOriginal => CompatibilityTelemetryComponentRestoreOutcome.AlreadyOriginal,
                    CompatibilityTelemetryTaskRestoreOutcome.Restored => CompatibilityTelemetryComponentRestoreOutcome.Restored,
                    CompatibilityTelemetryTaskRestoreOutcome.ExternalPreserved => CompatibilityTelemetryComponentRestoreOutcome.ExternalPreserved,
                    _ => CompatibilityTelemetryComponentRestoreOutcome.MissingWriteEvidence,
                });
            }
            catch (Exception error) when (IsFailure(error) || error is AggregateException)
            {
                failures.Add(task.DisplayName);
            }
        }

        foreach (var service in original.Services.Where(NeedsChange))
        {
            Func<CancellationToken, ValueTask<CompatibilityTelemetryServiceState>> read = _ => ValueTask.FromResult(_port.ReadService(service));
            try
            {
                outcomes.Add(registryEvidence is null
                    ? await CompatibilityTelemetryRegistryServiceSteps.RestoreServiceAsync(service, read, _ =>
                    {
                        // An existing service read through ReadService always carries a StartType,
                        // and NeedsChange admits only existing services.
                        _port.SetServiceStart(service.ServiceName, service.StartType!.Value);
                        // StateCode 4 is ServiceControllerStatus.Running. The start type is
                        // restored first because a disabled service cannot be started.
                        if (service.StateCode == 4)
                        {
                            _port.SetServiceRunning(service.ServiceName, true);
                        }

                        return ValueTask.CompletedTask;
                    }).ConfigureAwait(false)
                    : await CompatibilityTelemetryRegistryServiceSteps.RestoreServicePhasesAsync(
                        service, read, Phases(), registryEvidence, contextReader!).ConfigureAwait(false));
            }
            catch (Exception error) when (IsFailure(error) || error is AggregateException)
            {
                failures.Add(service.DisplayName);
            }
        }

        foreach (var value in original.RegistryValues.Where(NeedsChange))
        {
            try
            {
                outcomes.Add(await CompatibilityTelemetryRegistryServiceSteps.RestoreRegistryAsync(
                    value, _ => ValueTask.FromResult(_port.ReadRegistry(value)), () => _port.RestoreRegistry(value),
                    registryEvidence, contextReader).ConfigureAwait(false));
            }
            catch (Exception error) when (IsFailure(error) || error is AggregateException)
            {
                failures.Add(value.DisplayName);
            }
        }

        var restored = outcomes.Count(item => item == CompatibilityTelemetryComponentRestoreOutcome.Restored);
        var preserved = outcomes.Count(item => item is CompatibilityTelemetryComponentRestoreOutcome.ExternalPreserved or CompatibilityTelemetryComponentRestoreOutcome.MissingWriteEvidence);
        // Failures take precedence over preserved components in the result.
        if (failures.Count > 0)
        {
            return OperationResult.Fail("Restore is incomplete for: " + string.Join(", ", failures) + ".");
        }

        // Preserving even one component makes the overall result a failure, so the user sees that
        // the restore is partial.
        return preserved > 0
            ? OperationResult.Fail($"{restored} component(s) were restored; {preserved} changed outside this transaction or without its write evidence were preserved.")
            : OperationResult.Ok($"{restored} compatibility-telemetry component(s) were restored to their saved originals. Restart Windows for restored autologger settings.");
    }

    private async ValueTask ApplyTaskAsync(
        CompatibilityTelemetryTaskState original,
        CompatibilityTelemetryTaskResourceEvidence? evidence,
        Func<string>? context,
        CancellationToken token)
    {
        using var session = _port.OpenTask(original.SurfaceId);
        var current = session.Capture(token);
        // The task is compared with its saved original before the write, so a task changed by
        // someone else since the backup is not overwritten.
        if (!CompatibilityTelemetryTaskDefinition.MatchesOriginal(current, original))
        {
            throw new InvalidDataException("A selected task changed after its original was saved.");
        }

        try
        {
            if (evidence is not null)
            {
                await evidence.BeforeWriteAsync(current, context!(), token).ConfigureAwait(false);
                // The task is recaptured after the journal step, so the compare-and-set works from
                // the latest observed state and not from the one read before journaling.
                current = session.Capture(token);
            }

            // false means disable. The readback after it must match the saved definition with only
            // Enabled changed.
            var after = session.CompareSet(current, false, () => { }, token);
            if (!CompatibilityTelemetryTaskDefinition.MatchesApplied(after, original))
            {
                throw new InvalidDataException("The selected task does not read back as disabled with its saved definition.");
            }

            if (evidence is not null)
            {
                await evidence.AfterWriteAsync(after, context!()).ConfigureAwait(false);
            }
        }
        catch when (evidence is not null)
        {
            await evidence.MarkUncertainAsync(original.SurfaceId).ConfigureAwait(false);
            throw;
        }
    }

    private async ValueTask<CompatibilityTelemetryTaskRestoreOutcome> RestoreTaskAsync(
        CompatibilityTelemetryTaskState original,
        CompatibilityTelemetryTaskResourceEvidence? evidence,
        Func<string>? context)
    {
        ICompatibilityTelemetryTaskEnabledSession session;
        CompatibilityTelemetryTaskState current;
        try
        {
            // A task or folder that no longer exists surfaces as one of these HRESULTs, and is
            // treated as removed outside this transaction.
            session = _port.OpenTask(original.SurfaceId);
            current = session.Capture(CancellationToken.None);
        }
        catch (COMException error) when (error.HResult == NotFound || error.HResult == PathNotFound)
        {
            // A task removed since the backup is preserved as it is.
            return CompatibilityTelemetryTaskRestoreOutcome.ExternalPreserved;
        }

        using (session)
        {
            // The original is checked first, so a task already put back counts as AlreadyOriginal
            // and not as external.
            if (CompatibilityTelemetryTaskDefinition.MatchesOriginal(current, original))
            {
                return CompatibilityTelemetryTaskRestoreOutcome.AlreadyOriginal;
            }

            // The task is neither original nor what Apply wrote, so it was changed elsewhere and
            // is left as it is.
            if (!CompatibilityTelemetryTaskDefinition.MatchesApplied(current, original))
            {
                return CompatibilityTelemetryTaskRestoreOutcome.ExternalPreserved;
            }

            if (evidence is not null)
            {
                // Without this transaction's write record the task is not restored, even though it
                // looks as Apply left it.
                if (!await evidence.CanRestoreAsync(current, context!()).ConfigureAwait(false))
                {
                    return CompatibilityTelemetryTaskRestoreOutcome.MissingWriteEvidence;
                }

                await evidence.BeforeRestoreAsync(current, context!()).ConfigureAwait(false);
                current = session.Capture(CancellationToken.None);
            }

            // true re-enables. Restore runs without cancellation so a half-finished put-back is
            // not abandoned.
            var after = session.CompareSet(current, true, () => { }, CancellationToken.None);
            if (!CompatibilityTelemetryTaskDefinition.MatchesOriginal(after, original))
            {
                throw new InvalidDataException("The selected task does not read back as its saved original.");
            }

            if (evidence is not null)
            {
                await evidence.ObserveOriginalAsync(after, context!()).ConfigureAwait(false);
            }

            return CompatibilityTelemetryTaskRestoreOutcome.Restored;
        }
    }

    /// <summary>
    /// The four phases are disable, stop, restore the start type, and start again only when the
    /// original was Running (StateCode 4). Apply uses the first two, Restore the last two.
    /// </summary>
    private CompatibilityTelemetryServicePhases Phases() => new(
        (service, _) => { _port.SetServiceStart(service.ServiceName, 4); return ValueTask.CompletedTask; },
        (service, _) => { _port.SetServiceRunning(service.ServiceName, false); return ValueTask.CompletedTask; },
        (service, _) => { _port.SetServiceStart(service.ServiceName, service.StartType!.Value); return ValueTask.CompletedTask; },
        (service, _) =>
        {
            if (service.StateCode == 4)
            {
                _port.SetServiceRunning(service.ServiceName, true);
            }

            return ValueTask.CompletedTask;
        });

    /// <summary>
    /// Evidence exists only when the engine bound a resource scope to this tweak's verified
    /// backup; without one the component steps run their evidence-free compare-before-write form.
    /// </summary>
    private static (CompatibilityTelemetryRegistryServiceEvidence?, CompatibilityTelemetryTaskResourceEvidence?) Evidence(
        TweakExecutionContext context,
        BackupArtifact acquired) =>
        context.ResourceMutations is { } scope
            ? (new CompatibilityTelemetryRegistryServiceEvidence(scope, acquired), new CompatibilityTelemetryTaskResourceEvidence(scope, acquired))
            : (null, null);

    /// <summary>
    /// The execution context saved with the backup and compared again before every journaled
    /// step: the system observation plus the fixed selection of this lockdown.
    /// </summary>
    private static string ContextFor(TweakExecutionContext context) =>
        CompatibilityTelemetryExecutionContext.Create(
            context.System,
            JsonSerializer.Serialize(new { Surfaces = RegistryIds.Concat(ServiceIds).Concat(TaskIds).ToArray() }));

    private CompatibilityTelemetryLockdownState CaptureAll(CancellationToken token)
    {
        // Cancellation is checked before the reads and again per task. OperationCanceledException
        // is not in IsFailure, so it propagates to the caller.
        token.ThrowIfCancellationRequested();
        // Registry() and Services() supply selections holding absent defaults; the port fills in
        // the observed values with a "with" copy.
        var registry = Registry().Select(_port.ReadRegistry).ToArray();
        var services = Services().Select(_port.ReadService).ToArray();
        var tasks = TaskIds.Select(id =>
        {
            token.ThrowIfCancellationRequested();
            var surface = Surface(id);
            try
            {
                using var session = _port.OpenTask(id);
                var state = session.Capture(token);
                // An existing task must be fully observed; an incomplete capture fails the whole
                // capture instead of being treated as absent.
                CompatibilityTelemetryTaskDefinition.RequireObserved(state);
                return state;
            }
            catch (COMException error) when (error.HResult == NotFound || error.HResult == PathNotFound)
            {
                // A missing task is recorded with Exists false, so NeedsChange skips it and Apply
                // never creates it.
                return new CompatibilityTelemetryTaskState(id, surface.DisplayName, surface.Path, false, null);
            }
        }).ToArray();
        return new CompatibilityTelemetryLockdownState(registry, services, tasks);
    }

    private static IEnumerable<string> Pending(CompatibilityTelemetryLockdownState state) =>
    [
        .. state.RegistryValues.Where(NeedsChange).Select(item => item.DisplayName),
        .. state.Services.Where(NeedsChange).Select(item => item.DisplayName),
        .. state.Tasks.Where(NeedsChange).Select(item => item.DisplayName),
    ];

    /// <summary>An absent listener key stays absent; every other value must hold its DWORD.</summary>
    private static bool NeedsChange(CompatibilityTelemetryRegistryState value) =>
        !IsApplied(value, value) &&
        !(!value.KeyExisted && value.SurfaceId is "autologger.diagtrack-listener" or "autologger.diagtrack-autologger-listener");

    /// <summary>
    /// The key and the value must exist, and the value must be a DWORD equal to the desired one. A
    /// value of another kind holding the same number does not count.
    /// </summary>
    private static bool IsApplied(CompatibilityTelemetryRegistryState current, CompatibilityTelemetryRegistryState selection) =>
        current is { KeyExisted: true, Snapshot: { Existed: true, Kind: RegistryValueKind.DWord } } &&
        current.Snapshot.Value?.DWordValue == selection.DesiredDword;

    /// <summary>An installed service not yet disabled and stopped, whose original can be put back.</summary>
    private static bool NeedsChange(CompatibilityTelemetryServiceState service) =>
        service.Exists && !(service.StartType == 4 && service.StateCode == 1) &&
        CompatibilityTelemetryServicePhases.HasSupportedRecoverySequence(service);

    private static bool NeedsChange(CompatibilityTelemetryTaskState task) => task is { Exists: true, Enabled: true };

    private static CompatibilityTelemetrySurfaceDefinition Surface(string id) =>
        CompatibilityTelemetrySurfaceCatalog.All.Single(surface => surface.Id == id);

    private static IEnumerable<CompatibilityTelemetryRegistryState> Registry() =>
        RegistryIds.Select(Surface).Select(surface => new CompatibilityTelemetryRegistryState(
            surface.Id, surface.DisplayName, surface.Path[@"HKLM\".Length..], surface.ValueName!, 0, false, new RegistryValueSnapshot(false)));

    private static IEnumerable<CompatibilityTelemetryServiceState> Services() =>
        ServiceIds.Select(Surface).Select(surface => new CompatibilityTelemetryServiceState(
            surface.Id, surface.DisplayName, surface.Path, false, null, null, new RegistryValueSnapshot(false)));

    /// <summary>
    /// These are the expected failures. Any other exception, including cancellation, escapes the
    /// catch blocks that use this list.
    /// </summary>
    private static bool IsFailure(Exception error) => error is IOException or InvalidDataException
        or InvalidOperationException or UnauthorizedAccessException or SecurityException or Win32Exception
        or COMException or System.ServiceProcess.TimeoutException or ArgumentException;

    /// <summary>HKLM 64-bit Registry, the Service Control Manager and Task Scheduler COM.</summary>
    private sealed class NativeLockdownPort : ICompatibilityTelemetryLockdownPort
    {
        private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services\";

        public CompatibilityTelemetryRegistryState ReadRegistry(CompatibilityTelemetryRegistryState selection)
        {
            // The 64-bit view is opened explicitly, so the same keys are read whatever the process
            // bitness.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(selection.KeyPath, writable: false);
            return selection with
            {
                KeyExisted = key is not null,
                Snapshot = key is null ? new RegistryValueSnapshot(false) : ExactRegistryValueStore.Capture(key, selection.ValueName),
            };
        }

        public void WriteRegistry(CompatibilityTelemetryRegistryState selection)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // CreateSubKey creates a missing key. RestoreRegistry removes such a key again once it
            // is empty.
            using var key = root.CreateSubKey(selection.KeyPath, writable: true);
            key.SetValue(selection.ValueName, selection.DesiredDword, RegistryValueKind.DWord);
        }

        public void RestoreRegistry(CompatibilityTelemetryRegistryState original)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using (var key = root.OpenSubKey(original.KeyPath, writable: true))
            {
                // A key deleted since Apply is left absent; nothing is recreated.
                if (key is null)
                {
                    return;
                }

                ExactRegistryValueStore.Restore(key, original.ValueName, original.Snapshot);
                // The key is kept if it existed before Apply or still holds any value or subkey.
                if (original.KeyExisted || key.ValueCount != 0 || key.SubKeyCount != 0)
                {
                    return;
                }
            }

            // The key was created by Apply and is empty again, so it is removed.
            root.DeleteSubKey(original.KeyPath, throwOnMissingSubKey: false);
        }

        public CompatibilityTelemetryServiceState ReadService(CompatibilityTelemetryServiceState selection)
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // Existence is taken from the service's registry key, so an uninstalled service reads
            // as absent without querying the Service Control Manager.
            using var key = root.OpenSubKey(ServicesPath + selection.ServiceName, writable: false);
            if (key is null)
            {
                return selection with { Exists = false, StartType = null, StateCode = null, DelayedAutoStart = new RegistryValueSnapshot(false) };
            }

            using var controller = new ServiceController(selection.ServiceName);
            return selection with
            {
                Exists = true,
                StartType = key.GetValue("Start") as int? ?? throw new InvalidDataException("The service start type is not a DWORD."),
                StateCode = (int)controller.Status,
                DelayedAutoStart = ExactRegistryValueStore.Capture(key, "DelayedAutostart"),
            };
        }

        public void SetServiceStart(string serviceName, int startType)
        {
            // Only connect access is requested on the manager, and only change-config access on
            // the service.
            var manager = NativeMethodsAdvapi32.OpenSCManager(null, null, NativeMethodsAdvapi32.ScManagerConnect);
            if (manager == 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "The Service Control Manager could not be opened.");
            }

            try
            {
                var service = NativeMethodsAdvapi32.OpenService(manager, serviceName, ServiceConfigurationNativeApi.ServiceChangeConfig);
                if (service == 0)
                {
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Service '{serviceName}' could not be opened for configuration.");
                }

                try
                {
                    // ServiceNoChange and the null arguments leave every setting except the start
                    // type as it was.
                    if (!ServiceConfigurationNativeApi.ChangeServiceConfig(service, ServiceConfigurationNativeApi.ServiceNoChange, (uint)startType,
                            ServiceConfigurationNativeApi.ServiceNoChange, null, null, 0, null, null, null, null))
                    {
                        throw new Win32Exception(Marshal.GetLastPInvokeError(), $"The start type of '{serviceName}' could not be changed.");
                    }
                }
                finally
                {
                    // Both handles are closed in finally blocks, inner before outer, even when a
                    // call throws.
                    NativeMethodsAdvapi32.CloseServiceHandle(service);
                }
            }
            finally
            {
                NativeMethodsAdvapi32.CloseServiceHandle(manager);
            }
        }

        public void SetServiceRunning(string serviceName, bool running)
        {
            using var controller = new ServiceController(serviceName);
            var target = running ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            // Returning early when the service is already in the target state avoids calling Stop
            // or Start on it, which ServiceController rejects with InvalidOperationException.
            if (controller.Status == target)
            {
                return;
            }

            if (running)
            {
                controller.Start();
            }
            else
            {
                controller.Stop();
            }

            // After 30 seconds WaitForStatus throws System.ServiceProcess.TimeoutException, which
            // IsFailure lists, so it reaches the component's failure handling.
            controller.WaitForStatus(target, TimeSpan.FromSeconds(30));
        }

        public ICompatibilityTelemetryTaskEnabledSession OpenTask(string surfaceId) =>
            new WindowsCompatibilityTelemetryTaskEnabledSession(surfaceId);
    }
}
