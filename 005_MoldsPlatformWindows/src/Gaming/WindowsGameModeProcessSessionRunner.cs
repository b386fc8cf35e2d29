/*
 * Supervises one exact running game process: it waits for or reattaches to the process whose path
 * and SHA-256 match the session, applies optional priority, CPU Set, EcoQoS, power-plan, QoS and
 * timer-resolution policies, and undoes them in reverse order when the process exits, the run is
 * cancelled or a step fails. Each step replaces the session value through planner transitions, and
 * each mutation is preceded by a checkpoint awaited through the caller's durable publisher.
 * RecoverAsync replays the restore side from a persisted session. A lock-guarded pending
 * timer-release record spans runs, and only one RunAsync may execute per instance.
 */
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Molds.Application.Gaming;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Timers;

namespace Molds.Platform.Windows.Gaming;

/// <summary>Brackets one exact running game process with a disposable timer request and temporary policies.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed partial class WindowsGameModeProcessSessionRunner
    : IGameModeProcessSessionRunner, IGameModeTimerRequestSwitch
{
    /// <summary>
    /// When true, monitoring never acquires a timer lease, so the session keeps TimerPolicyEnabled
    /// as given and the later release step receives a null lease and reports success without a
    /// native call.
    /// </summary>
    public bool SkipTimerRequest { get; set; }
    private readonly WindowsGameExecutableInspector _executableInspector;
    private readonly TimerResolutionRequestController _timerController;
    private readonly WindowsCpuSetPolicyController _cpuSetController;
    private readonly WindowsGamePowerPolicyController _powerController;
    private readonly WindowsGameNetworkPolicyController _networkController;
    /// <summary>
    /// Power transactions and the recipe factory must both be present for the power recipe to run;
    /// PowerPoliciesAvailable and PrepareCorePowerRecipeAsync check the pair together.
    /// </summary>
    private readonly IGameModePowerPolicyTransactions? _powerTransactions;
    private readonly IGamePowerRecipeRuntimeFactory? _powerRecipe;
    /// <summary>
    /// Set only when a process-policy factory was supplied, so the EcoQoS opt-out needs the process
    /// adapters as well as a port.
    /// </summary>
    private readonly IProcessPowerThrottlingPort? _powerThrottling;
    /// <summary>
    /// Compared with Win32Exception.NativeErrorCode when the power-throttling read fails; the
    /// EcoQoS step then asks the port whether throttling is off system-wide before choosing its
    /// report text.
    /// </summary>
    private const int InvalidFunction = 1;
    /// <summary>
    /// Shared by instance methods; the static steps create their own planner, so no planner state
    /// is carried between sessions.
    /// </summary>
    private readonly GameModeProcessSessionPlanner _planner = new();
    /// <summary>
    /// Guards _pendingTimerRelease and every mutable field of the record it points to; the native
    /// release itself runs outside this lock.
    /// </summary>
    private readonly object _timerRecoverySync = new();
    /// <summary>
    /// At most one tracked lease. The record outlives the run that created it, so a release that
    /// failed or whose outcome is unknown keeps blocking new runs until recovery or an acknowledged
    /// verified release replaces it.
    /// </summary>
    private PendingGameTimerRelease? _pendingTimerRelease;
    /// <summary>
    /// 0 when idle and 1 while RunAsync is executing; set with Interlocked.CompareExchange and read
    /// by CanRecoverTimerRequest so recovery is refused during a live run.
    /// </summary>
    private int _runInProgress;
    private readonly IGameModeProcessPolicyTransactions? _processTransactions;
    private readonly IGameProcessPolicyRuntimeFactory? _processPolicies;

    /// <summary>
    /// Mutable bookkeeping for one timer lease and the session that acquired it. InFlight is true
    /// only while the native release executes, and PublicationAcknowledged becomes true only after
    /// the caller's durable checkpoint for a verified release was awaited.
    /// </summary>
    private sealed class PendingGameTimerRelease
    {
        public PendingGameTimerRelease(GameModeProcessSession session, TimerResolutionLease lease)
        {
            Session = session;
            Lease = lease;
            // A fresh record starts as CompletionUnknown; ReleaseTimerRequestCore resets state and
            // return code again immediately before each native release.
            State = GameModeTimerReleaseState.CompletionUnknown;
        }

        public GameModeProcessSession Session { get; }
        public TimerResolutionLease Lease { get; }
        public bool InFlight { get; set; }
        public GameModeTimerReleaseState State { get; set; }
        public uint? ReturnCode { get; set; }
        public bool PublicationAcknowledged { get; set; }
    }

    /// <summary>Creates a runner from explicit controllers and optional policy transports.</summary>
    internal WindowsGameModeProcessSessionRunner(
        WindowsGameExecutableInspector executableInspector,
        TimerResolutionRequestController timerController,
        WindowsCpuSetPolicyController cpuSetController,
        WindowsGamePowerPolicyController powerController,
        WindowsGameNetworkPolicyController networkController,
        IGameModeProcessPolicyTransactions? processTransactions = null,
        IGameProcessPolicyRuntimeFactory? processPolicies = null,
        IGameModePowerPolicyTransactions? powerTransactions = null,
        IGamePowerRecipeRuntimeFactory? powerRecipe = null,
        IProcessPowerThrottlingPort? powerThrottling = null)
    {
        // The five controllers are mandatory and rejected when null; the policy transports after
        // them may be null, which turns their domains into reported no-ops.
        _executableInspector = executableInspector
            ?? throw new ArgumentNullException(nameof(executableInspector));
        _timerController = timerController
            ?? throw new ArgumentNullException(nameof(timerController));
        _cpuSetController = cpuSetController
            ?? throw new ArgumentNullException(nameof(cpuSetController));
        _powerController = powerController
            ?? throw new ArgumentNullException(nameof(powerController));
        _networkController = networkController
            ?? throw new ArgumentNullException(nameof(networkController));
        _processTransactions = processTransactions;
        _processPolicies = processPolicies;
        _powerTransactions = powerTransactions;
        _powerRecipe = powerRecipe;
        // Dropping the port when the process-policy factory is missing keeps
        // PowerThrottlingAvailable false in that wiring, even if a port was passed.
        _powerThrottling = processPolicies is null ? null : powerThrottling;
    }

    /// <summary>
    /// Wires no transactions or factories, so process priority is never read, CPU Set and EcoQoS
    /// assignment are skipped, and a requested power recipe is reported as unavailable without a
    /// checkpoint.
    /// </summary>
    public WindowsGameModeProcessSessionRunner()
        : this(new WindowsGameExecutableInspector(), new TimerResolutionRequestController(),
            new WindowsCpuSetPolicyController(), new WindowsGamePowerPolicyController(), new WindowsGameNetworkPolicyController())
    {
    }

    /// <summary>Creates a runner with process policy transactions but no runtime process-policy factory.</summary>
    public WindowsGameModeProcessSessionRunner(IGameModeProcessPolicyTransactions processTransactions)
        : this(new WindowsGameExecutableInspector(), new TimerResolutionRequestController(),
            new WindowsCpuSetPolicyController(), new WindowsGamePowerPolicyController(), new WindowsGameNetworkPolicyController(),
            processTransactions ?? throw new ArgumentNullException(nameof(processTransactions)))
    {
    }

    /// <summary>
    /// Builds the fully wired runner. The single transactions object serves as both process and
    /// power transactions, and one ExecutionOptions value in Apply mode with advanced consent and
    /// an operation tag is shared by the process factory and the power recipe.
    /// </summary>
    public static WindowsGameModeProcessSessionRunner CreateSupervised(
        GameModeProcessPolicyTransactions transactions,
        Func<CancellationToken, SystemProfile> observeSystem)
    {
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(observeSystem);
        // The ordinal dictionary keeps the "operation" key case-sensitive, so consumers must look
        // it up with that exact spelling.
        var options = new ExecutionOptions
        {
            Mode = ExecutionMode.Apply,
            AdvancedConsent = true,
            Properties = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["operation"] = "game-session-supervision"
            }
        };
        return new WindowsGameModeProcessSessionRunner(
            new WindowsGameExecutableInspector(),
            new TimerResolutionRequestController(),
            new WindowsCpuSetPolicyController(),
            new WindowsGamePowerPolicyController(),
            new WindowsGameNetworkPolicyController(),
            transactions,
            new WindowsGameProcessPolicyRuntimeFactory(observeSystem, options),
            transactions,
            CreatePowerRecipe(SystemClock.Instance, observeSystem, options),
            WindowsProcessPowerThrottlingPort.Instance);
    }

    /// <summary>
    /// One native transport object fills the creation, observation and selection slots of the
    /// recipe factory, so all stages read and write through the same port. The active-scheme reader
    /// checks cancellation before each read, new temporary plans receive a fresh Guid.NewGuid
    /// value, and each target is checked with the port's AC-allowed query.
    /// </summary>
    internal static WindowsGamePowerRecipeRuntimeFactory CreatePowerRecipe(
        IClock clock, Func<CancellationToken, SystemProfile> observeSystem, ExecutionOptions options,
        IGamePowerNativePort? port = null)
    {
        var native = new WindowsGamePowerPlanNativeTransport(clock, port);
        return new WindowsGamePowerRecipeRuntimeFactory(
            clock, observeSystem, options, native.CreateCreationTransport(), native, native,
            token => { token.ThrowIfCancellationRequested(); return native.Port.ReadActiveScheme(); },
            Guid.NewGuid,
            target => native.Port.AcValueAllowed(target.SubgroupGuid, target.SettingGuid, target.AcValue));
    }

    /// <summary>
    /// Passes no durable publisher, so a session that requests or already holds power, network,
    /// priority or CPU Set state is rejected by RequireDurableSystemPolicyPublisher before
    /// monitoring starts.
    /// </summary>
    public Task<GameModeProcessSession> RunAsync(
        GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        CancellationToken cancellationToken)
        => RunAsync(session, progress, null, cancellationToken);

    public async Task<GameModeProcessSession> RunAsync(
        GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        CancellationToken cancellationToken)
    {
        // A second concurrent call fails at once without touching session or timer state; the flag
        // is cleared in finally, so a throwing run still frees the instance.
        if (Interlocked.CompareExchange(ref _runInProgress, 1, 0) != 0)
            throw new InvalidOperationException("This runner already supervises a Game Mode session.");
        try
        {
            return await RunCoreAsync(session, progress, durableCheckpoint, cancellationToken);
        }
        finally
        {
            Volatile.Write(ref _runInProgress, 0);
        }
    }

    private async Task<GameModeProcessSession> RunCoreAsync(
        GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        CancellationToken cancellationToken)
    {
        // Null and invalid sessions throw to the caller, as do the pending-timer and publisher
        // checks below, because they run before the try block that converts failures into a Failed
        // session.
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        // Completed, Cancelled and Failed sessions are returned unchanged, without re-hashing the
        // executable or checking pending timer state.
        if (session.State is GameModeProcessSessionState.Completed or GameModeProcessSessionState.Cancelled
            or GameModeProcessSessionState.Failed)
        {
            return session;
        }
        ThrowIfPendingTimerRequest();
        RequireDurableSystemPolicyPublisher(session, durableCheckpoint);

        var currentSession = session;
        try
        {
            // Re-inspects the file on disk before any attach or resume; a changed path or hash
            // throws inside the try and so ends the session Failed.
            ValidateExecutableIdentity(currentSession);
            // A session already in Monitoring was attached by an earlier run, so only its saved
            // PID is verified; any other state polls for the executable.
            currentSession = currentSession.State == GameModeProcessSessionState.Monitoring
                ? await ResumeAttachedSessionAsync(currentSession, progress, durableCheckpoint, cancellationToken)
                : await WaitForExactProcessAsync(currentSession, progress, cancellationToken);

            // Both branches may end the session early: resuming a process that has exited returns
            // it Completed, and only a Monitoring result proceeds to policy application.
            if (currentSession.State != GameModeProcessSessionState.Monitoring)
                return currentSession;

            return await MonitorAttachedProcessAsync(
                currentSession, progress, durableCheckpoint, cancellationToken);
        }
        catch (GameModeRecoveryCheckpointException exception)
        {
            // The checkpoint exception carries the newest session, including recovery records made
            // before the failure, so the Failed state is built from it rather than from the value
            // held before the call.
            currentSession = exception.Session;
            var failed = _planner.Fail(currentSession, DateTimeOffset.UtcNow, exception.Message);
            Report(progress, failed, "Process recovery remains incomplete: " + exception.Message);
            return failed;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            var cancelled = _planner.Cancel(currentSession, DateTimeOffset.UtcNow);
            Report(progress, cancelled, "Process monitoring cancelled before a live policy was activated.");
            return cancelled;
        }
        catch (Exception exception)
        {
            var failed = _planner.Fail(currentSession, DateTimeOffset.UtcNow, exception.Message);
            Report(progress, failed, "Process monitoring failed: " + exception.Message);
            return failed;
        }
    }

    public Task<GameModeProcessSession> RecoverAsync(
        GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        CancellationToken cancellationToken)
        => RecoverAsync(session, progress, null, cancellationToken);

    /// <summary>
    /// Adapts the instance's network, power, CPU Set, priority, timer and EcoQoS restorers to the
    /// static recovery pipeline. Each awaited checkpoint is followed by
    /// AcknowledgeTimerReleasePublication, so a verified timer release published during recovery
    /// unblocks later runs.
    /// </summary>
    public async Task<GameModeProcessSession> RecoverAsync(
        GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        CancellationToken cancellationToken)
    {
        // Both locals are captured by the lambdas below: the identity callback fills them once,
        // and the CPU Set, priority and EcoQoS restorers then reuse the same process object and
        // handle.
        System.Diagnostics.Process? process = null;
        SafeProcessHandle? retainedIdentity = null;
        try
        {
            return await RecoverRecordedPoliciesWithTransactionsAsync(
                session, progress,
                durableCheckpoint is null ? null : async update =>
                {
                    await durableCheckpoint(update);
                    AcknowledgeTimerReleasePublication(update.Session);
                },
                RestoreNetworkPolicyAsync, RestorePowerPolicy, current =>
                {
                    // An exited or missing process yields a null identity; the restorers then
                    // receive Exited from ObserveRecordedProcessScopeEnd and record an ended scope
                    // instead of writing.
                    process = TryGetProcess(current.ProcessId);
                    return retainedIdentity = process is { HasExited: false }
                        ? WindowsProcessImagePathResolver.RetainIdentity(process.Id)
                        : null;
                },
                current => RestoreCoreProcessPolicyAsync(
                    current, GameProcessPolicyResource.CpuSets,
                    _processTransactions, _processPolicies, process, retainedIdentity,
                    s => RestoreCpuSetPolicy(s, process),
                    ObserveRecordedProcessScopeEnd(current, process)).AsTask(),
                current => RestoreCoreProcessPolicyAsync(
                    current, GameProcessPolicyResource.Priority,
                    _processTransactions, _processPolicies, process, retainedIdentity,
                    s => RestorePriorityPolicy(s, process),
                    ObserveRecordedProcessScopeEnd(current, process)).AsTask(),
                cancellationToken,
                async current => await RestorePowerPolicyAsync(current, progress, durableCheckpoint),
                current => Task.FromResult(RestorePendingTimerRequest(current)),
                current => Task.FromResult(RestoreEcoQos(
                    current, _powerThrottling, retainedIdentity,
                    ObserveRecordedProcessScopeEnd(current, process))));
        }
        finally
        {
            // Only the Process object is disposed here; the retained identity handle is returned
            // as the pipeline's identity lease and disposed there.
            process?.Dispose();
        }
    }

    /// <summary>
    /// Adapter for synchronous CPU Set and priority restorers. It passes no power-async, timer or
    /// EcoQoS restorer, so a session with an unrestored timer request or EcoQoS change reaches the
    /// default throwing restorers and ends Failed.
    /// </summary>
    internal static Task<GameModeProcessSession> RecoverRecordedPoliciesAsync(
        GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        Func<GameModeProcessSession, CancellationToken, Task<GameModeProcessSession>> restoreNetwork,
        Func<GameModeProcessSession, GameModeProcessSession> restorePower,
        Func<GameModeProcessSession, IDisposable?> retainProcessIdentity,
        Func<GameModeProcessSession, GameModeProcessSession> restoreCpuSets,
        Func<GameModeProcessSession, GameModeProcessSession> restorePriority,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(restoreNetwork);
        ArgumentNullException.ThrowIfNull(restorePower);
        ArgumentNullException.ThrowIfNull(retainProcessIdentity);
        ArgumentNullException.ThrowIfNull(restoreCpuSets);
        ArgumentNullException.ThrowIfNull(restorePriority);
        return RecoverRecordedPoliciesWithTransactionsAsync(
            session, progress, durableCheckpoint, restoreNetwork, restorePower,
            retainProcessIdentity,
            current => Task.FromResult(restoreCpuSets(current)),
            current => Task.FromResult(restorePriority(current)),
            cancellationToken);
    }

    /// <summary>
    /// Restores in reverse creation order only those domains with durable
    /// recovery records. Network uses its own exact policy transaction, CPU Set
    /// and priority are re-inspected on their original process, and power remains
    /// with the compact fail-closed checkpoint. The final state cannot report
    /// complete after a partial no-progress restoration.
    /// </summary>
    internal static async Task<GameModeProcessSession> RecoverRecordedPoliciesWithTransactionsAsync(
        GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        Func<GameModeProcessSession, CancellationToken, Task<GameModeProcessSession>> restoreNetwork,
        Func<GameModeProcessSession, GameModeProcessSession> restorePower,
        Func<GameModeProcessSession, IDisposable?> retainProcessIdentity,
        Func<GameModeProcessSession, Task<GameModeProcessSession>> restoreCpuSets,
        Func<GameModeProcessSession, Task<GameModeProcessSession>> restorePriority,
        CancellationToken cancellationToken,
        Func<GameModeProcessSession, Task<GameModeProcessSession>>? restorePowerAsync = null,
        Func<GameModeProcessSession, Task<GameModeProcessSession>>? restoreTimerAsync = null,
        Func<GameModeProcessSession, Task<GameModeProcessSession>>? restorePowerThrottlingAsync = null)
    {
        // Null collaborators throw before anything is published; the optional async restorers may
        // be null and are replaced per stage by defaults.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(restoreNetwork);
        ArgumentNullException.ThrowIfNull(restorePower);
        ArgumentNullException.ThrowIfNull(retainProcessIdentity);
        ArgumentNullException.ThrowIfNull(restoreCpuSets);
        ArgumentNullException.ThrowIfNull(restorePriority);

        session.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        // A session with any unrestored live policy cannot be recovered without an awaited
        // publisher, because every stage result must be persisted before the next one runs.
        if (session.HasUnrestoredLivePolicy && durableCheckpoint is null)
            throw new InvalidOperationException("Interrupted policy recovery requires an awaited durable checkpoint publisher.");
        // A private planner keeps this static pipeline independent of any runner instance.
        var planner = new GameModeProcessSessionPlanner();
        var restored = session;
        Exception? failure = null;
        // The opening checkpoint is not inside a try, so a publisher failure here propagates
        // before any restorer runs.
        await PublishDurableCheckpointAsync(progress, durableCheckpoint, restored,
            "Interrupted recovery started; recorded originals and remaining obligations preserved.");

        // Runs one restore stage. The result is validated and merged into restored, any exception
        // is recorded instead of thrown, and a checkpoint is published even after a failure, so
        // every later stage still runs.
        async Task Apply(Func<GameModeProcessSession, Task<GameModeProcessSession>> restore, string stage, bool timerStage = false)
        {
            // Rejects a stage result that alters session identity, recorded backups or any
            // captured original, since recovery may only close obligations and never re-baseline
            // what it restores to.
            void Validate(GameModeProcessSession next)
            {
                ArgumentNullException.ThrowIfNull(next);
                next.Validate();
                if (next.SessionId != session.SessionId || next.DraftSessionId != session.DraftSessionId
                    || next.ProfileId != session.ProfileId || next.ProcessId != session.ProcessId
                    || next.ProcessStartTimeUtc != session.ProcessStartTimeUtc
                    || next.AttachedAtUtc != session.AttachedAtUtc
                    || next.CreatedAtUtc != session.CreatedAtUtc
                    || next.ExecutablePath != session.ExecutablePath
                    || next.ExecutableSha256 != session.ExecutableSha256
                    || next.ProcessPriorityBackup != session.ProcessPriorityBackup
                    || next.CpuSetPolicyBackup != session.CpuSetPolicyBackup
                    || next.PowerCreationBackup != session.PowerCreationBackup
                    || next.PowerEditsBackup != session.PowerEditsBackup
                    || next.PowerSelectionBackup != session.PowerSelectionBackup
                    || next.OriginalProcessPriorityClass != session.OriginalProcessPriorityClass
                    || next.AppliedProcessPriorityClass != session.AppliedProcessPriorityClass
                    || !next.OriginalProcessDefaultCpuSetIds.SequenceEqual(session.OriginalProcessDefaultCpuSetIds)
                    || !next.AppliedProcessDefaultCpuSetIds.SequenceEqual(session.AppliedProcessDefaultCpuSetIds)
                    || next.OriginalProcessPowerThrottling != session.OriginalProcessPowerThrottling)
                {
                    throw new InvalidDataException(
                        "Recovery changed the recorded session identity or process original.");
                }
                // Timer facts follow stricter rules: only the timer stage may change the release
                // state or code, a recorded unrestored request cannot return to NotRecorded, and a
                // VerifiedReleased state can never be downgraded by any stage.
                if (next.TimerPolicyEnabled != session.TimerPolicyEnabled
                    || (!timerStage && (next.TimerReleaseState != restored.TimerReleaseState
                        || next.TimerReleaseReturnCode != restored.TimerReleaseReturnCode))
                    || (restored.HasUnrestoredTimerRequest
                        && next.TimerReleaseState == GameModeTimerReleaseState.NotRecorded)
                    || (restored.TimerReleaseState == GameModeTimerReleaseState.VerifiedReleased
                        && next.TimerReleaseState != GameModeTimerReleaseState.VerifiedReleased))
                {
                    throw new InvalidDataException(
                        "Recovery changed or discarded an acquired timer release fact.");
                }
                // The power-history check runs last, and restored is replaced only after every
                // check passes, so a rejected result leaves the previous state in place.
                PreservePowerRecipeProgress(restored, next);
                restored = next;
            }

            try
            {
                // Each restorer receives the latest merged session, so later stages see the
                // outcome of earlier ones.
                Validate(await restore(restored));
            }
            catch (GameModeRecoveryCheckpointException exception)
            {
                // A partial session carried by the exception is merged only if it passes the same
                // validation; a merge rejection is recorded separately, and the stage failure
                // itself is always recorded.
                try { Validate(exception.Session); } catch (Exception mergeFailure) { Record(stage + " partial checkpoint", mergeFailure); }
                Record(stage, exception);
            }
            catch (Exception exception)
            {
                Record(stage, exception);
            }
            // Once any failure exists, from this stage or an earlier one, restored is rebuilt
            // through planner.Fail before publication, so the persisted record never looks
            // healthier than the recovery is.
            if (failure is not null)
                restored = planner.Fail(restored, DateTimeOffset.UtcNow, failure.Message);
            try
            {
                // The checkpoint message reports either verification or the combined failure text
                // so far; a publication error is recorded and does not stop the remaining stages.
                await PublishDurableCheckpointAsync(progress, durableCheckpoint, restored,
                    stage + (failure is null
                        ? " recovery checkpoint verified."
                        : " recovery remains incomplete: " + failure.Message));
            }
            catch (Exception exception) { Record(stage + " checkpoint", exception); }
        }

        // Stage order is timer, network, power, then the process-scoped EcoQoS, CPU Set and
        // priority stages, each run only while its own obligation is still open.
        if (restored.HasUnrestoredTimerRequest)
            await Apply(restoreTimerAsync ?? (_ => throw new InvalidOperationException(
                "The exact timer request owner is unavailable; saved metadata cannot reconstruct its lease.")),
                "Timer request", timerStage: true);
        if (restored.HasNetworkCheckpoint && !restored.NetworkPolicyRestored)
            await Apply(current => restoreNetwork(current, CancellationToken.None), "Network");
        if (restored.HasUnrestoredPowerPolicy)
            await Apply(restorePowerAsync ?? (current => Task.FromResult(restorePower(current))), "Power");

        IDisposable? identityLease = null;
        var identityOpened = false;
        try
        {
            // The process identity is retained once, and only when a process-scoped obligation
            // exists, so all three process stages work against the same retained handle.
            if (restored.HasUnrestoredCpuSetPolicy || restored.HasUnrestoredPriorityPolicy || restored.HasUnrestoredPowerThrottling)
            {
                // If retention throws, the failure is recorded and the process stages are skipped;
                // a null result still counts as opened, and the restorers then treat the process
                // as ended.
                try { identityLease = retainProcessIdentity(restored); identityOpened = true; }
                catch (Exception exception) { Record("Process identity", exception); }
                if (identityOpened)
                {
                    if (restored.HasUnrestoredPowerThrottling)
                        await Apply(restorePowerThrottlingAsync ?? (_ => throw new InvalidOperationException(
                            "The recorded EcoQoS opt-out needs its retained process and power-throttling transport.")), "EcoQoS");
                    if (restored.HasUnrestoredCpuSetPolicy)
                        await Apply(restoreCpuSets, "CPU Sets");
                    if (restored.HasUnrestoredPriorityPolicy)
                        await Apply(restorePriority, "Priority");
                }
            }
        }
        finally
        {
            // Disposal runs even when a stage threw; a disposal error is recorded rather than
            // replacing the recovery outcome.
            try { identityLease?.Dispose(); } catch (Exception exception) { Record("Process identity release", exception); }
        }

        GameModeProcessSession result;
        try
        {
            // The session is closed as recovered only when no stage, merge, identity or
            // publication failure was recorded; otherwise it is marked Failed with the combined
            // message.
            result = failure is null
                ? planner.CloseRecoveredSession(restored, DateTimeOffset.UtcNow)
                : planner.Fail(restored, DateTimeOffset.UtcNow, failure.Message);
        }
        catch (Exception exception)
        {
            Record("Recovery closure", exception);
            // Record has just assigned failure, so the combined failure is non-null when building
            // the Failed state.
            result = planner.Fail(restored, DateTimeOffset.UtcNow, failure!.Message);
        }
        try
        {
            // Unlike the per-stage checkpoints, a failed final publication is thrown as a
            // checkpoint exception carrying a Failed session, because the closing state was not
            // persisted.
            await PublishDurableCheckpointAsync(progress, durableCheckpoint, result,
                result.State == GameModeProcessSessionState.Failed
                    ? "Interrupted recovery remains incomplete: " + result.FailureReason
                    : "Recorded recovery obligations closed; unrecorded resources and effective performance are not certified.");
        }
        catch (Exception exception)
        {
            Record("Final recovery checkpoint", exception);
            throw new GameModeRecoveryCheckpointException(
                planner.Fail(result, DateTimeOffset.UtcNow, failure!.Message), exception);
        }
        return result;

        // Each failure is prefixed with its stage and chained. For example, "Network: x" followed
        // by "Power: y" gives the message "Network: x Restore failure: Power: y", with the first
        // exception kept as the inner one.
        void Record(string stage, Exception exception)
            => failure = CombineFailures(failure, new InvalidOperationException(stage + ": " + exception.Message, exception));
    }

    /// <summary>
    /// Both path and SHA-256 are compared case-insensitively, so a hex digest in different letter
    /// case still matches.
    /// </summary>
    private void ValidateExecutableIdentity(GameModeProcessSession session)
    {
        var current = _executableInspector.Inspect(session.ExecutablePath);
        if (!current.ExecutablePath.Equals(session.ExecutablePath, StringComparison.OrdinalIgnoreCase)
            || !current.Sha256.Equals(session.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The selected game executable changed after the session draft was prepared. Re-add the game before monitoring.");
        }
    }

    /// <summary>
    /// Polls every 750 milliseconds until exactly one process runs the exact executable; more than
    /// one match throws, and the caller turns that into a Failed session.
    /// </summary>
    private async Task<GameModeProcessSession> WaitForExactProcessAsync(
        GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        CancellationToken cancellationToken)
    {
        Report(progress, session, "Waiting for the exact selected game executable to start.");
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // FindExactProcesses sorts matches by start time, but with more than one match the
            // method refuses to pick one rather than choosing the oldest.
            var matches = FindExactProcesses(session.ExecutablePath);
            if (matches.Count > 1)
            {
                throw new InvalidOperationException(
                    "Multiple processes are running from the exact selected executable. Close duplicate instances and start monitoring again.");
            }
            if (matches.Count == 1)
            {
                // The planner records PID, start time and attach time from the observation; later
                // identity checks compare against these values.
                var attached = _planner.AttachExactProcess(session, matches[0], DateTimeOffset.UtcNow);
                Report(progress, attached, $"Exact process verified and attached (PID {attached.ProcessId}).");
                return attached;
            }

            Report(progress, session, "Waiting for the exact selected game executable to start.");
            // Task.Delay observes the token, so cancellation while waiting surfaces as
            // OperationCanceledException and RunCoreAsync ends the session Cancelled.
            await Task.Delay(WaitingPollInterval, cancellationToken);
        }
    }

    /// <summary>
    /// Reattaches after a restart. A live process must still match the saved identity; an ended one
    /// has its network and power obligations restored and its process-scoped obligations closed as
    /// ended, then the session completes.
    /// </summary>
    private async Task<GameModeProcessSession> ResumeAttachedSessionAsync(
        GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A Monitoring session without a PID is malformed; the exception becomes a Failed session
        // in RunCoreAsync.
        var processId = session.ProcessId
            ?? throw new InvalidOperationException("The saved Game Mode process session does not contain a process ID.");
        using var process = TryGetProcess(processId);
        if (process is null || process.HasExited)
        {
            var endedSession = session;
            // Only network and power are actively restored here because they outlive the process;
            // priority and CPU Set assignments ended with it, so they are only marked with the
            // Exited scope reason.
            if (endedSession.HasNetworkCheckpoint)
                endedSession = await RestoreNetworkPolicyAsync(endedSession, cancellationToken);
            if (endedSession.HasUnrestoredPowerPolicy)
                endedSession = await RestorePowerPolicyAsync(endedSession, progress, durableCheckpoint);
            if (endedSession.HasPriorityCheckpoint)
                endedSession = _planner.MarkProcessPriorityScopeEnded(
                    endedSession, GameModeProcessScopeEndReason.Exited);
            if (endedSession.HasCpuSetCheckpoint)
                endedSession = _planner.MarkCpuSetScopeEnded(
                    endedSession, GameModeProcessScopeEndReason.Exited);
            // TryReadExitCode returns null for a missing process, so a session whose PID no longer
            // resolves completes without an exit code.
            var completedAfterNetwork = _planner.Complete(
                endedSession, DateTimeOffset.UtcNow, TryReadExitCode(process));
            Report(progress, completedAfterNetwork,
                "The previously supervised game process has exited; recorded power state: "
                + DescribePowerState(completedAfterNetwork)
                + ". Process-scoped priority and CPU Set assignments no longer exist; unrecorded resources are not certified.");
            return completedAfterNetwork;
        }

        // A live process whose start time or path differs from the record fails the run instead of
        // resuming on another instance.
        var observation = Observe(process);
        if (!_planner.MatchesAttachedProcess(session, observation))
            throw new InvalidOperationException("The saved process ID no longer belongs to the exact supervised game instance.");
        Report(progress, session, $"Reattached to the exact supervised process (PID {processId}).");
        // Yielding makes the resumed path continue asynchronously, as the other branches do after
        // their awaited calls.
        await Task.Yield();
        // The session returns unchanged; if it already holds a priority or CPU Set checkpoint,
        // MonitorAttachedProcessAsync rejects it next, so those obligations must go through
        // recovery.
        return session;
    }

    /// <summary>
    /// Applies every available policy in the order priority, CPU Sets, EcoQoS, power, network and
    /// timer, each checkpointed before its mutation, then polls until the process exits or the
    /// token fires. The finally block undoes them in reverse order and folds every failure into
    /// one, so the result is Failed, Cancelled or Completed.
    /// </summary>
    private async Task<GameModeProcessSession> MonitorAttachedProcessAsync(
        GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        CancellationToken cancellationToken)
    {
        // Both checks refuse a session that already carries a checkpoint, so this path only ever
        // captures fresh originals.
        ValidateFreshPriorityPreparation(session);
        ValidateFreshCpuSetPreparation(session);
        using var process = TryGetProcess(session.ProcessId!.Value);
        // An already-exited process completes at once; no policy was armed, so nothing needs
        // restoring.
        if (process is null || HasExited(process))
        {
            var completed = _planner.Complete(session, DateTimeOffset.UtcNow, TryReadExitCode(process));
            Report(progress, completed, "Game process exited before the first monitoring poll. No live policy was activated.");
            return completed;
        }

        // The retained identity handle stays open for the whole method, including the finally
        // restores, so process-scoped writes and restores keep targeting this process instance.
        using var processIdentityLease = WindowsProcessImagePathResolver.RetainIdentity(process.Id);
        GameModeProcessObservation observation;
        // Observing a process that exits mid-read can throw InvalidOperationException; the filter
        // treats that as completion only when the process really has exited.
        try { observation = Observe(process); }
        catch (InvalidOperationException) when (HasExited(process))
        {
            var completed = _planner.Complete(session, DateTimeOffset.UtcNow, TryReadExitCode(process));
            Report(progress, completed, "Game process exited while its exact identity was being rechecked. No live policy was activated.");
            return completed;
        }
        // This check sits before the policy try block, so a mismatch fails the run with nothing to
        // restore.
        if (!_planner.MatchesAttachedProcess(session, observation))
            throw new InvalidOperationException("The attached process no longer matches the exact supervised game identity.");

        // PreparedHere means this invocation armed a checkpoint, and ApplyInvoked means it reached
        // the setter path. A prepared but never-invoked domain is disarmed in finally rather than
        // restored.
        TimerResolutionLease? timerLease = null;
        var policySession = session;
        Exception? policyFailure = null;
        var cancellationObserved = false;
        var processExited = false;
        var priorityPreparedHere = false;
        var priorityApplyInvoked = false;
        var cpuSetPreparedHere = false;
        var cpuSetApplyInvoked = false;
        var powerPreparedHere = false;
        var powerApplyInvoked = false;
        int? exitCode = null;
        try
        {
            try
            {
                // Priority is read only when both process adapters are wired; otherwise the result
                // is null and priority stays under Windows control.
                var originalPriority = ObserveAvailableProcessPriority(
                    _processTransactions, _processPolicies, () => FromWindowsPriority(process.PriorityClass), cancellationToken);
                if (originalPriority is null)
                {
                    Report(progress, policySession,
                        "Process priority remains Windows-managed; assignment is unavailable.");
                }
                else if (originalPriority == GameModeProcessPriorityClass.RealTime)
                {
                    Report(progress, policySession,
                        $"Exact PID {policySession.ProcessId} is already running at Realtime priority. MOLDS will not adopt or reapply Realtime.");
                }
                else
                {
                    // Idle, BelowNormal and Normal map to AboveNormal, while AboveNormal and High
                    // map to themselves. For example, Normal is armed with target AboveNormal, and
                    // High is armed with target High.
                    var selectedPriority = SelectSafePerformancePriority(originalPriority.Value);
                    policySession = _planner.PrepareProcessPriorityPolicy(
                        policySession, originalPriority.Value, selectedPriority);
                    priorityPreparedHere = true;
                    // The checkpoint is published before any write, so a crash after this point
                    // leaves a persisted original to restore.
                    await PublishDurableCheckpointAsync(
                        progress, durableCheckpoint, policySession,
                        $"Process-priority baseline captured ({originalPriority}); target {selectedPriority} is durably armed before mutation.");
                }
                WindowsCpuSetPolicyPlan? cpuSetPlan = null;
                try
                {
                    // Topology discovery runs even when no process adapters are wired, so the
                    // report below can describe the CPU regardless.
                    cpuSetPlan = _cpuSetController.CreatePreferPerformanceCoresPlan(process);
                }
                catch (Exception exception) when (exception is Win32Exception
                        or InvalidOperationException or InvalidDataException)
                {
                    Report(progress, policySession,
                        "Hybrid CPU topology policy is unavailable and remains Windows-managed: " + exception.Message);
                }
                if (cpuSetPlan is not null)
                {
                    // The topology is recorded and published even when CPU Sets are
                    // Windows-managed, so the session shows what the machine offered.
                    policySession = _planner.RecordCpuSetTopology(policySession, cpuSetPlan.Topology);
                    await PublishDurableCheckpointAsync(
                        progress, durableCheckpoint, policySession,
                        BuildCpuSetTopologyMessage(policySession.RequestedCpuSetPolicyMode, cpuSetPlan.Topology));
                    // A CPU Set checkpoint is armed only when the process adapters are wired,
                    // Prefer Performance Cores was requested, and the plan reports it can apply.
                    if (ProcessPoliciesAvailable
                        && policySession.RequestedCpuSetPolicyMode == GameModeCpuSetPolicyMode.PreferPerformanceCores
                        && cpuSetPlan.CanApply)
                    {
                        policySession = _planner.PrepareCpuSetPolicy(
                            policySession, cpuSetPlan.Topology, cpuSetPlan.OriginalDefaultCpuSetIds,
                            cpuSetPlan.TargetDefaultCpuSetIds);
                        cpuSetPreparedHere = true;
                        await PublishDurableCheckpointAsync(
                            progress, durableCheckpoint, policySession,
                            $"Original process-default CPU Sets [{FormatCpuSetIds(cpuSetPlan.OriginalDefaultCpuSetIds)}] captured; performance-class target [{FormatCpuSetIds(cpuSetPlan.TargetDefaultCpuSetIds)}] durably armed before mutation.");
                    }
                }

                GamePowerRecipePreparation? powerPreparation = null;
                if (policySession.RequestedPowerPolicyMode == GameModePowerPolicyMode.MoldsPerformanceAc)
                {
                    (policySession, powerPreparation) = await PrepareCorePowerRecipeAsync(
                        policySession, _powerTransactions, _powerRecipe, progress,
                        durableCheckpoint, cancellationToken);
                    powerPreparedHere = powerPreparation is not null;
                }
                WindowsGameNetworkPolicyPlan? networkPlan = null;
                var networkCheckpointPublished = false;
                if (policySession.RequestedNetworkPolicyMode == GameModeNetworkPolicyMode.MoldsGameTrafficPriority)
                {
                    try
                    {
                        // Planning failures of the listed types are reported and leave Windows
                        // networking untouched; other exception types fail the run.
                        networkPlan = _networkController.CreateMoldsGameTrafficPriorityPlan(
                            policySession.ExecutablePath, policySession.SessionId);
                        if (networkPlan.CanApply)
                        {
                            // The helper rejects a preparation that changes session identity or
                            // yields no checkpoint, and it publishes before returning, so the QoS
                            // write can only follow a persisted checkpoint.
                            policySession = await PrepareSystemPolicyCheckpointAsync(
                                policySession,
                                state => _planner.PrepareNetworkPolicy(state, networkPlan.Target),
                                progress, durableCheckpoint,
                                $"Temporary Local Computer QoS policy {networkPlan.Target.PolicyName} for the exact executable path is durably armed before mutation; it requests DSCP {networkPlan.Target.DscpValue} for outbound TCP/UDP without adapter, global TCP, DNS, firewall, route, or direct Registry commands. Packet marking is unverified.");
                            // Activation below runs only for a checkpoint this invocation armed
                            // and published.
                            networkCheckpointPublished = true;
                        }
                        else
                        {
                            Report(progress, policySession,
                                "MOLDS Game Traffic Priority remains Windows-managed: " + networkPlan.UnavailableReason);
                        }
                    }
                    catch (Exception exception) when (exception is InvalidOperationException
                        or InvalidDataException or ArgumentException)
                    {
                        Report(progress, policySession,
                            "MOLDS Game Traffic Priority is unavailable and Windows networking remains unchanged: " + exception.Message);
                    }
                }
                // Priority and CPU Sets are applied only after all checkpoints above were
                // published; each apply also publishes its original backup before the setter.
                if (policySession.HasPriorityCheckpoint)
                {
                    priorityApplyInvoked = true;
                    policySession = await ApplyCoreProcessPolicyAsync(
                        policySession, GameProcessPolicyResource.Priority,
                        _processTransactions, _processPolicies,
                        process, processIdentityLease,
                        progress, durableCheckpoint, cancellationToken);
                }
                if (policySession.HasCpuSetCheckpoint)
                {
                    cpuSetApplyInvoked = true;
                    policySession = await ApplyCoreProcessPolicyAsync(
                        policySession, GameProcessPolicyResource.CpuSets,
                        _processTransactions, _processPolicies,
                        process, processIdentityLease,
                        progress, durableCheckpoint, cancellationToken);
                }
                // EcoQoS is attempted only with the process adapters wired; with a null port the
                // step returns the session unchanged.
                if (ProcessPoliciesAvailable)
                {
                    policySession = await ApplyEcoQosOptOutAsync(
                        policySession, _powerThrottling, processIdentityLease,
                        progress, durableCheckpoint, cancellationToken);
                }
                if (powerPreparation is not null)
                {
                    try
                    {
                        powerApplyInvoked = true;
                        policySession = await ApplyCorePowerRecipeAsync(
                            policySession, powerPreparation, _powerTransactions,
                            _powerRecipe, progress, durableCheckpoint, cancellationToken);
                    }
                    catch (GameModeRecoveryCheckpointException exception)
                    {
                        // The session from the exception already records stage entry and recovery
                        // progress, so it is kept before rethrowing and the finally restores act
                        // on it.
                        policySession = exception.Session;
                        throw;
                    }
                }
                // The flag keeps activation limited to a checkpoint armed in this run; a
                // checkpoint that was not published here is left to restoration in finally.
                if (policySession.HasNetworkCheckpoint && networkCheckpointPublished)
                {
                    // The ??= only supplies a plan built from the recorded target when none
                    // exists; after a successful publication the plan is already set.
                    networkPlan ??= new WindowsGameNetworkPolicyPlan { Target = policySession.AppliedNetworkQosTarget! };
                    // The callback publishes each attempt stage and writes the bound session back
                    // into policySession, so attempt evidence survives even when activation later
                    // throws.
                    var networkActivation = await _networkController.ApplyAndVerifyWithCheckpointAsync(
                        networkPlan, policySession.SessionId,
                        evidence => PublishNetworkAttemptCheckpointAsync(
                            policySession, evidence, progress, durableCheckpoint,
                            bound => policySession = bound), cancellationToken);
                    // Three outcomes: activated and recorded, failed with the temporary policy
                    // verified deleted, or failed with cleanup unproven, which throws so the
                    // finally restore and failure reporting take over.
                    if (networkActivation.Activated)
                    {
                        policySession = _planner.ActivateNetworkPolicy(policySession);
                        await PublishDurableCheckpointAsync(
                            progress, durableCheckpoint, policySession,
                            $"MOLDS Game Traffic Priority configured through temporary Local Computer policy {policySession.AppliedNetworkQosTarget!.PolicyName}; the exact executable outbound TCP/UDP policy requests DSCP {policySession.AppliedNetworkQosTarget.DscpValue}. Packet marking is unverified; network equipment may ignore or rewrite it.");
                    }
                    else if (networkActivation.PolicyDeletedAfterFailure)
                    {
                        policySession = _planner.MarkNetworkPolicyRestored(
                            policySession, networkActivation.PolicyCreatedDuringAttempt);
                        await PublishDurableCheckpointAsync(
                            progress, durableCheckpoint, policySession,
                            "MOLDS Game Traffic Priority remained Windows-managed and its temporary QoS policy is verified absent. "
                            + string.Join(" ", networkActivation.Diagnostics));
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            "The temporary QoS candidate was not activated and cleanup could not be verified. "
                            + string.Join(" ", networkActivation.Diagnostics));
                    }
                }
                // The timer request is acquired last, so no lease is held while the earlier
                // policies can still fail.
                if (!SkipTimerRequest)
                {
                    timerLease = _timerController.AcquireMaximumPerformance();
                    policySession = policySession with { TimerPolicyEnabled = true };
                }
                // Validation runs before the summary checkpoint, so an inconsistent session fails
                // the run instead of being persisted.
                policySession.Validate();
                await PublishDurableCheckpointAsync(
                    progress, durableCheckpoint, policySession,
                    $"MOLDS-owned timer request active while supervising exact PID {policySession.ProcessId}; external game timer precision is unverified; priority {DescribePriorityState(policySession)}; hybrid CPU policy {DescribeCpuSetState(policySession)}; EcoQoS {DescribePowerThrottlingState(policySession)}; power policy {DescribePowerState(policySession)}; network policy {DescribeNetworkState(policySession)}.");
                // Polls once per second until exit. The token is checked each iteration and during
                // the delay, and Refresh discards cached process data before the next HasExited
                // check.
                while (!process.HasExited)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Report(progress, policySession,
                        $"Monitoring PID {policySession.ProcessId} with a MOLDS-owned timer request (external game precision unverified), priority {DescribePriorityState(policySession)}, hybrid CPU policy {DescribeCpuSetState(policySession)}, power policy {DescribePowerState(policySession)}, and network policy {DescribeNetworkState(policySession)}.",
                        DateTimeOffset.UtcNow - (policySession.AttachedAtUtc ?? policySession.CreatedAtUtc));
                    await Task.Delay(MonitoringPollInterval, cancellationToken);
                    process.Refresh();
                }
                processExited = true;
                exitCode = TryReadExitCode(process);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation is recorded rather than treated as failure, so the finally block
                // still restores everything and the session ends Cancelled unless a restore fails.
                cancellationObserved = true;
            }
            catch (GameModeRecoveryCheckpointException exception) when (
                exception.InnerException is OperationCanceledException &&
                cancellationToken.IsCancellationRequested)
            {
                policySession = exception.Session;
                cancellationObserved = true;
            }
            catch (GameModeRecoveryCheckpointException exception)
            {
                // Other checkpoint exceptions supply both the newest session and the failure that
                // will make the result Failed.
                policySession = exception.Session;
                policyFailure = exception;
            }
            catch (Exception exception)
            {
                policyFailure = exception;
            }
        }
        finally
        {
            // Restore order reverses creation: the timer request is released
            // first, then network policy, power, EcoQoS, CPU Set assignment and
            // priority. Every domain succeeds or fails on its own without
            // blocking the next one; the first failure is carried forward and
            // reported after all domains are attempted.
            try
            {
                if (timerLease is not null)
                {
                    // Marking completion unknown before the call means that if ReleaseTimerRequest
                    // itself throws, the session does not keep an earlier release state.
                    policySession = policySession with
                    {
                        TimerReleaseState = GameModeTimerReleaseState.CompletionUnknown,
                        TimerReleaseReturnCode = null
                    };
                }
                // With a null lease this returns Released without any native call, so runs that
                // skipped the timer pass straight through.
                var timerCleanup = ReleaseTimerRequest(policySession, timerLease);
                policySession = timerCleanup.Session;
                Exception? timerPublicationFailure = null;
                // The release outcome is published only when a lease existed; after a successful
                // publication the pending record is acknowledged, which lets the next run start.
                if (timerLease is not null)
                {
                    try
                    {
                        await PublishDurableCheckpointAsync(
                            progress, durableCheckpoint, policySession,
                            timerCleanup.Released
                                ? "The exact MOLDS calling-process timer request was released; game precision remains unverified."
                                : timerCleanup.Error);
                        AcknowledgeTimerReleasePublication(policySession);
                    }
                    catch (Exception exception) { timerPublicationFailure = exception; }
                }
                // An unreleased request throws with any publication failure attached as the inner
                // exception, so both facts reach the combined failure.
                if (!timerCleanup.Released)
                {
                    throw new InvalidOperationException(
                        timerCleanup.Error ?? "Timer request release did not complete.",
                        timerPublicationFailure);
                }
                if (timerPublicationFailure is not null) throw timerPublicationFailure;
                // Fail before this monitoring path reports a clean Completed
                // state: an outstanding request would otherwise leak
                // process-global resolution.
                if (_timerController.OutstandingRequestCount != 0)
                {
                    throw new InvalidOperationException(
                        "The supervised timer policy ended with an outstanding MOLDS timer request.");
                }
            }
            catch (Exception exception) { policyFailure = CombineFailures(policyFailure, exception); }
            try
            {
                // Network restore uses CancellationToken.None so a cancelled run still deletes and
                // verifies its temporary QoS policy.
                if (policySession.HasNetworkCheckpoint)
                {
                    policySession = await RestoreNetworkPolicyAsync(policySession, CancellationToken.None);
                    await PublishDurableCheckpointAsync(
                        progress, durableCheckpoint, policySession,
                        "Temporary Local Computer QoS policy " + policySession.AppliedNetworkQosTarget!.PolicyName + " is verified absent.");
                }
            }
            catch (Exception exception) { policyFailure = CombineFailures(policyFailure, exception); }
            try
            {
                // A recipe prepared here but never entered has its checkpoint cancelled instead of
                // restored, since no stage setter could have changed the power plan.
                if (powerPreparedHere && !powerApplyInvoked && policySession.HasUnrestoredPowerPolicy)
                {
                    policySession = _planner.CancelUnattemptedPowerPolicy(policySession);
                    await PublishDurableCheckpointAsync(
                        progress, durableCheckpoint, policySession,
                        "Power checkpoint disarmed because this invocation never entered the prepared recipe; recorded originals remain preserved without a restoration claim.");
                }
                // This branch runs for both a recipe that was entered and older sessions that
                // carry only GUIDs; RestorePowerPolicyAsync routes between the two paths.
                if (policySession.HasUnrestoredPowerPolicy)
                {
                    policySession = await RestorePowerPolicyAsync(
                        policySession, progress, durableCheckpoint);
                    await PublishDurableCheckpointAsync(
                        progress, durableCheckpoint, policySession,
                        "Recorded power recovery state: " + DescribePowerState(policySession) + ".");
                }
            }
            catch (Exception exception)
            {
                // A checkpoint exception from power recovery carries the recorded recovery steps,
                // which are kept so the returned session reflects them.
                if (exception is GameModeRecoveryCheckpointException checkpoint) policySession = checkpoint.Session;
                policyFailure = CombineFailures(policyFailure, exception);
            }
            try
            {
                if (policySession.HasUnrestoredPowerThrottling)
                {
                    // An exited process ends the EcoQoS scope without a write; a live one gets its
                    // original read, compared and written back through the retained handle.
                    policySession = RestoreEcoQos(
                        policySession, _powerThrottling, processIdentityLease,
                        processExited || process.HasExited
                            ? GameModeProcessScopeEndReason.Exited : null);
                    await PublishDurableCheckpointAsync(
                        progress, durableCheckpoint, policySession,
                        "EcoQoS recovery state: " + DescribePowerThrottlingState(policySession) + ".");
                }
            }
            catch (Exception exception) { policyFailure = CombineFailures(policyFailure, exception); }
            try
            {
                // As with power, an armed but never-entered CPU Set checkpoint is disarmed without
                // claiming that an original was restored.
                if (cpuSetPreparedHere && !cpuSetApplyInvoked && policySession.HasUnrestoredCpuSetPolicy)
                {
                    policySession = _planner.CancelUnattemptedCpuSetPolicy(policySession);
                    await PublishDurableCheckpointAsync(
                        progress, durableCheckpoint, policySession,
                        "CPU Set checkpoint disarmed because this invocation never entered assignment; original and target retained without restoration claim.");
                }
                // After exit the process is passed as null with the Exited reason; otherwise the
                // live process is classified, so a reused PID ends the scope without a write.
                if (ShouldRestoreCpuSetPolicy(policySession))
                {
                    policySession = await RestoreCoreProcessPolicyAsync(
                        policySession, GameProcessPolicyResource.CpuSets,
                        _processTransactions, _processPolicies,
                        processExited ? null : process, processIdentityLease,
                        s => RestoreCpuSetPolicy(s, processExited ? null : process),
                        processExited ? GameModeProcessScopeEndReason.Exited : ObserveRecordedProcessScopeEnd(policySession, process));
                    await PublishDurableCheckpointAsync(
                        progress, durableCheckpoint, policySession,
                        DescribeProcessPolicyRecovery(policySession, GameProcessPolicyResource.CpuSets));
                }
            }
            catch (Exception exception)
            {
                if (exception is GameModeRecoveryCheckpointException checkpoint)
                    policySession = checkpoint.Session;
                policyFailure = CombineFailures(policyFailure, exception);
            }
            try
            {
                // The priority domain runs last, mirroring the first-applied position of priority
                // in the apply sequence.
                if (priorityPreparedHere && !priorityApplyInvoked && policySession.HasUnrestoredPriorityPolicy)
                {
                    policySession = _planner.CancelUnattemptedProcessPriorityPolicy(policySession);
                    await PublishDurableCheckpointAsync(
                        progress, durableCheckpoint, policySession,
                        "Priority checkpoint disarmed because this invocation never entered assignment; no original-restoration claim.");
                }
                if (ShouldRestorePriorityPolicy(policySession))
                {
                    policySession = await RestoreCoreProcessPolicyAsync(
                        policySession, GameProcessPolicyResource.Priority,
                        _processTransactions, _processPolicies,
                        processExited ? null : process, processIdentityLease,
                        s => RestorePriorityPolicy(s, processExited ? null : process),
                        processExited ? GameModeProcessScopeEndReason.Exited : ObserveRecordedProcessScopeEnd(policySession, process));
                    await PublishDurableCheckpointAsync(
                        progress, durableCheckpoint, policySession,
                        DescribeProcessPolicyRecovery(policySession, GameProcessPolicyResource.Priority));
                }
            }
            catch (Exception exception)
            {
                if (exception is GameModeRecoveryCheckpointException checkpoint)
                    policySession = checkpoint.Session;
                policyFailure = CombineFailures(policyFailure, exception);
            }
        }

        // Any failure, even one raised only during restore, outranks cancellation, and
        // cancellation outranks normal completion.
        if (policyFailure is not null)
            return _planner.Fail(policySession, DateTimeOffset.UtcNow, policyFailure.Message);
        if (cancellationObserved)
            return _planner.Cancel(policySession, DateTimeOffset.UtcNow);
        return _planner.Complete(policySession, DateTimeOffset.UtcNow, exitCode);
    }

    /// <summary>
    /// The first arm matches an enabled, unrestored policy; a requested policy that is not active
    /// is described as unavailable or restored.
    /// </summary>
    private static string DescribeNetworkState(GameModeProcessSession session) => session switch
    {
        { NetworkPolicyEnabled: true, NetworkPolicyRestored: false } => $"DSCP {session.AppliedNetworkQosTarget?.DscpValue} Local Computer policy configured; packet marking unverified",
        { RequestedNetworkPolicyMode: GameModeNetworkPolicyMode.MoldsGameTrafficPriority } => "Windows-managed (candidate unavailable or restored)",
        _ => "Windows Managed"
    };

    /// <summary>
    /// Bounded in-process restore of the temporary QoS policy, idempotent with
    /// the finally-path restore so a cooperative service cancellation still
    /// leaves the system clean.
    /// </summary>
    private async Task<GameModeProcessSession> RestoreNetworkPolicyAsync(
        GameModeProcessSession session, CancellationToken cancellationToken)
    {
        if (!session.HasNetworkCheckpoint || session.NetworkPolicyRestored) return session;
        var result = await _networkController.RestoreAndVerifyAsync(
            session.AppliedNetworkQosTarget!, HasRecordedNetworkCreation(session), cancellationToken);
        if (!result.PolicyDeleted || !result.PolicyAbsentAfterRestore)
            throw new InvalidOperationException("The temporary Local Computer QoS policy restore could not be verified.");
        return _planner.MarkNetworkPolicyRestored(session, false);
    }

    /// <summary>Whether the recorded evidence proves this descriptor's matching creation completed before deletion.</summary>
    internal static bool HasRecordedNetworkCreation(GameModeProcessSession session)
    {
        return session.NetworkPolicyChanged
            && session.AppliedNetworkQosTarget is { } target
            && session.NetworkAttemptEvidence is
            {
                Stage: GameModeNetworkAttemptStage.ResponseObserved,
                PolicyCreated: true,
                PolicyExists: true,
                PolicyMatches: true,
                Target: var evidenceTarget,
                SessionId: var sessionId
            } && evidenceTarget == target && sessionId == session.SessionId;
    }

    /// <summary>Explains the persisted power recovery result, never an uncertified effective plan claim.</summary>
    internal static string DescribePowerState(GameModeProcessSession session)
    {
        session.Validate();
        if (session.PowerPolicyEnabled && !session.PowerPolicyRestored)
            return "MOLDS Performance AC active";
        if (session.PowerPolicyAssignmentNotAttempted) return "Power assignment not attempted";
        if (session.HasUnrestoredPowerPolicy) return "Power policy recovery pending";
        if (session.PowerPolicyRestored)
        {
            return session.PowerPolicyExternalChangePreserved
                ? "External power selection preserved"
                : "Original power selection restored";
        }
        return session.RequestedPowerPolicyMode == GameModePowerPolicyMode.MoldsPerformanceAc
            ? "Power assignment unavailable" : "Windows Managed";
    }

    /// <summary>
    /// Classifies a process scope observed during recovery. A missing or
    /// exited process ends the scope; a live process is classified against
    /// the recorded identity.
    /// </summary>
    private GameModeProcessScopeEndReason? ObserveRecordedProcessScopeEnd(
        GameModeProcessSession session, System.Diagnostics.Process? observed)
    {
        session.Validate();
        if (observed is null || observed.HasExited) return GameModeProcessScopeEndReason.Exited;
        return ClassifyRecordedProcessScopeEnd(session, Observe(observed));
    }
    /// <summary>
    /// Handles only sessions that carry neither a prepared recipe nor any Core backup, restoring by
    /// the recorded original and temporary scheme GUIDs; sessions with recipe records must use
    /// RestoreCorePowerRecipeAsync.
    /// </summary>
    internal GameModeProcessSession RestorePowerPolicy(GameModeProcessSession session)
    {
        session.Validate();
        if (!session.HasUnrestoredPowerPolicy) return session;
        if (session.PowerRecipePrepared || session.PowerCreationBackup is not null
            || session.PowerEditsBackup is not null || session.PowerSelectionBackup is not null)
            throw new InvalidOperationException("The recorded Core power originals require their qualified recipe recovery; legacy fallback is not permitted.");
        // Both GUIDs must be recorded for any session that reaches this path; the controller
        // reports whether an externally chosen scheme was left in place.
        var result = _powerController.RestoreAndVerify(
            session.OriginalActivePowerSchemeGuid!.Value, session.TemporaryPowerSchemeGuid!.Value);
        return _planner.MarkPowerPolicyRestored(session, result.ExternalSchemePreserved);
    }

    /// <summary>
    /// Restores the per-process CPU-set assignment while the exact process is
    /// alive; otherwise the CPU set policy ended with the process, and a
    /// reused process ID is recorded as an ended scope.
    /// </summary>
    private GameModeProcessSession RestoreCpuSetPolicy(
        GameModeProcessSession session, System.Diagnostics.Process? process,
        GameProcessAssignmentScope? liveAssignments = null)
    {
        // An exited process, or one that turns out to have exited when observation fails, closes
        // the obligation as ended; any other observation error propagates.
        if (!ShouldRestoreCpuSetPolicy(session)) return session;
        if (process is null || process.HasExited)
            return _planner.MarkCpuSetScopeEnded(session, GameModeProcessScopeEndReason.Exited);
        GameModeProcessObservation observation;
        try { observation = Observe(process); }
        catch (Exception exception)
            when (exception is InvalidOperationException or Win32Exception or ArgumentException)
        {
            if (process.HasExited)
                return _planner.MarkCpuSetScopeEnded(session, GameModeProcessScopeEndReason.Exited);
            throw;
        }
        var endReason = ClassifyRecordedProcessScopeEnd(session, observation);
        // A PID now used by a process with another start time ends the scope without touching that
        // unrelated process.
        if (endReason == GameModeProcessScopeEndReason.ProcessIdReused)
            return _planner.MarkCpuSetScopeEnded(session, GameModeProcessScopeEndReason.ProcessIdReused);
        // The controller receives both the original and applied ID lists and any live assignment
        // scope; callers in this class pass no scope.
        _cpuSetController.RestoreAndVerify(
            process, session.OriginalProcessDefaultCpuSetIds,
            session.AppliedProcessDefaultCpuSetIds, session, liveAssignments);
        return _planner.MarkCpuSetPolicyRestored(session);
    }

    /// <summary>Whether a recorded CPU Set restore remains pending.</summary>
    internal static bool ShouldRestoreCpuSetPolicy(GameModeProcessSession session)
        => session.HasUnrestoredCpuSetPolicy;

    private static string BuildCpuSetTopologyMessage(
        GameModeCpuSetPolicyMode requestedMode, GameModeCpuSetTopologySummary topology)
    {
        // The observation sentence always comes first, and one of three endings follows, depending
        // on the requested mode and topology compatibility.
        var observation = $"Windows exposed {topology.LogicalProcessorCount} logical processors across "
            + $"{topology.EfficiencyClassCount} efficiency class(es); highest class contains "
            + $"{topology.PerformanceClassLogicalProcessorCount}.";
        if (requestedMode == GameModeCpuSetPolicyMode.WindowsManaged)
            return observation + " Hybrid CPU mode is Windows Managed, so no CPU Set mutation is armed.";
        if (!topology.CanPreferPerformanceCores)
            return observation + " Prefer Performance Cores remains unavailable: " + topology.UnavailableReason;
        return observation + " Prefer Performance Cores is compatible and can be armed through process-default CPU Sets.";
    }

    /// <summary>
    /// With no checkpoint the text is "unchanged"; with a checkpoint but no change it names the
    /// preserved original; otherwise it names the applied class.
    /// </summary>
    private static string DescribePriorityState(GameModeProcessSession session)
        => !session.HasPriorityCheckpoint ? "unchanged"
            : !session.ProcessPriorityChanged ? $"preserved {session.OriginalProcessPriorityClass}"
            : session.AppliedProcessPriorityClass?.ToString() ?? "unknown";

    private static string DescribeCpuSetState(GameModeProcessSession session) => session switch
    {
        { CpuSetPolicyEnabled: true, CpuSetPolicyRestored: false } => "Prefer Performance Cores active",
        { RequestedCpuSetPolicyMode: GameModeCpuSetPolicyMode.PreferPerformanceCores } => "Windows-managed (candidate unavailable or not active)",
        _ => "Windows Managed"
    };

    /// <summary>
    /// IDs are joined with commas, for example 2,3,6,7; an empty list is shown as "Windows
    /// managed".
    /// </summary>
    private static string FormatCpuSetIds(IEnumerable<uint> ids)
    {
        var formatted = string.Join(",", ids);
        return string.IsNullOrEmpty(formatted) ? "Windows managed" : formatted;
    }

    /// <summary>Refuses to rebaseline a saved priority checkpoint during monitoring.</summary>
    internal static void ValidateFreshPriorityPreparation(GameModeProcessSession session)
    {
        session.Validate();
        if (session.HasPriorityCheckpoint)
            throw new InvalidOperationException(
                "A saved priority checkpoint cannot be rebaselined during monitoring. Close its recovery obligations and start a new session.");
    }

    /// <summary>Whether a recorded priority restore remains pending.</summary>
    internal static bool ShouldRestorePriorityPolicy(GameModeProcessSession session)
    {
        session.Validate();
        return session.HasUnrestoredPriorityPolicy;
    }

    /// <summary>Refuses to rebaseline a saved CPU Set original during monitoring.</summary>
    internal static void ValidateFreshCpuSetPreparation(GameModeProcessSession session)
    {
        session.Validate();
        if (session.HasCpuSetCheckpoint)
            throw new InvalidOperationException(
                "A saved CPU Set original cannot be rebaselined during monitoring. Resolve its obligations and start a new session.");
    }

    /// <summary>Writes a prepared priority only while the current value still matches the original, verifying the target afterwards.</summary>
    internal static void ApplyPreparedPriority(
        GameModeProcessPriorityClass original,
        GameModeProcessPriorityClass target,
        Func<GameModeProcessPriorityClass> readCurrent,
        Action<GameModeProcessPriorityClass> writeTarget,
        Action? setterEntering = null)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(readCurrent);
            ArgumentNullException.ThrowIfNull(writeTarget);
            if (!Enum.IsDefined(original) || !Enum.IsDefined(target)
                || target == GameModeProcessPriorityClass.RealTime)
                throw new InvalidOperationException("Unsupported prepared process priority.");
            // For example, an original of Normal that now reads AboveNormal means something else
            // changed the priority, so the assignment is refused as not attempted.
            if (readCurrent() != original)
                throw new InvalidOperationException("Process priority changed after preparation; assignment refused.");
        }
        catch (Exception exception)
            when (exception is not ProcessPriorityAssignmentNotAttemptedException)
        {
            throw new ProcessPriorityAssignmentNotAttemptedException(exception);
        }

        // Equal original and target need no write and no final read.
        if (original == target) return;
        // The entry hook runs immediately before the write; its failure is still reported as not
        // attempted.
        try { setterEntering?.Invoke(); }
        catch (Exception exception) { throw new ProcessPriorityAssignmentNotAttemptedException(exception); }
        writeTarget(target);
        if (readCurrent() != target)
            throw new InvalidOperationException("Process priority did not match the prepared target at final read.");
    }

    /// <summary>
    /// Without a live assignment scope, as in this class's own call sites, RestorePreparedPriority
    /// can only confirm a priority that already equals the original. Any other reading throws, and
    /// the write delegate below is never reached.
    /// </summary>
    private GameModeProcessSession RestorePriorityPolicy(GameModeProcessSession session, System.Diagnostics.Process? process, GameProcessAssignmentScope? liveAssignments = null)
    {
        if (!ShouldRestorePriorityPolicy(session)) return session;
        if (process is null || process.HasExited)
            return _planner.MarkProcessPriorityScopeEnded(session, GameModeProcessScopeEndReason.Exited);
        GameModeProcessObservation observation;
        try { observation = Observe(process); }
        catch (Exception exception)
            when (exception is InvalidOperationException or Win32Exception or ArgumentException)
        {
            if (process.HasExited)
                return _planner.MarkProcessPriorityScopeEnded(session, GameModeProcessScopeEndReason.Exited);
            throw;
        }
        var endReason = ClassifyRecordedProcessScopeEnd(session, observation);
        if (endReason == GameModeProcessScopeEndReason.ProcessIdReused)
            return _planner.MarkProcessPriorityScopeEnded(session, GameModeProcessScopeEndReason.ProcessIdReused);
        // The read delegate re-verifies process identity on each read, so a PID taken over
        // mid-restore is refused rather than read.
        RestorePreparedPriority(
            session, liveAssignments,
            () =>
            {
                process.Refresh();
                if (!_planner.MatchesAttachedProcess(session, Observe(process)))
                    throw new InvalidOperationException("The exact process identity changed during priority recovery.");
                return FromWindowsPriority(process.PriorityClass);
            },
            original =>
            {
                process.Refresh();
                if (!_planner.MatchesAttachedProcess(session, Observe(process))
                    || liveAssignments?.Owns(session, GameProcessPolicyResource.Priority) != true)
                {
                    throw new InvalidOperationException(
                        "No current live priority assignment authorizes restore dispatch.");
                }
                var changedSinceRead = FromWindowsPriority(process.PriorityClass);
                if (changedSinceRead == original) return;
                if (changedSinceRead != session.AppliedProcessPriorityClass)
                {
                    liveAssignments.Retire(session, GameProcessPolicyResource.Priority);
                    throw new InvalidOperationException(
                        "The priority changed before restore dispatch; external state was preserved.");
                }
                process.PriorityClass = ToWindowsPriority(original);
                process.Refresh();
            });
        return _planner.MarkProcessPriorityRestored(session);
    }

    /// <summary>
    /// Realtime is never chosen as a target or taken over from the process; any value outside the
    /// known classes throws.
    /// </summary>
    private static GameModeProcessPriorityClass SelectSafePerformancePriority(
        GameModeProcessPriorityClass originalPriority)
        => originalPriority switch
        {
            GameModeProcessPriorityClass.Idle or GameModeProcessPriorityClass.BelowNormal or GameModeProcessPriorityClass.Normal
                => GameModeProcessPriorityClass.AboveNormal,
            GameModeProcessPriorityClass.AboveNormal or GameModeProcessPriorityClass.High => originalPriority,
            GameModeProcessPriorityClass.RealTime
                => throw new InvalidOperationException("Realtime priority is never selected or adopted by the v0.62 MOLDS process-priority policy."),
            _ => throw new InvalidOperationException("The original process priority is unsupported."),
        };

    /// <summary>
    /// Translates between the Windows enum and the session enum; a value outside the six known
    /// classes throws instead of being guessed.
    /// </summary>
    private static GameModeProcessPriorityClass FromWindowsPriority(ProcessPriorityClass priority)
        => priority switch
        {
            ProcessPriorityClass.Idle => GameModeProcessPriorityClass.Idle,
            ProcessPriorityClass.BelowNormal => GameModeProcessPriorityClass.BelowNormal,
            ProcessPriorityClass.Normal => GameModeProcessPriorityClass.Normal,
            ProcessPriorityClass.AboveNormal => GameModeProcessPriorityClass.AboveNormal,
            ProcessPriorityClass.High => GameModeProcessPriorityClass.High,
            ProcessPriorityClass.RealTime => GameModeProcessPriorityClass.RealTime,
            _ => throw new InvalidOperationException($"Unsupported Windows process priority class: {priority}."),
        };

    private static ProcessPriorityClass ToWindowsPriority(GameModeProcessPriorityClass priority)
        => priority switch
        {
            GameModeProcessPriorityClass.Idle => ProcessPriorityClass.Idle,
            GameModeProcessPriorityClass.BelowNormal => ProcessPriorityClass.BelowNormal,
            GameModeProcessPriorityClass.Normal => ProcessPriorityClass.Normal,
            GameModeProcessPriorityClass.AboveNormal => ProcessPriorityClass.AboveNormal,
            GameModeProcessPriorityClass.High => ProcessPriorityClass.High,
            GameModeProcessPriorityClass.RealTime => ProcessPriorityClass.RealTime,
            _ => throw new InvalidOperationException($"Unsupported MOLDS process priority class: {priority}."),
        };

    /// <summary>
    /// The first failure stays the inner exception while the message accumulates. For example, "A"
    /// combined with "B" gives "A Restore failure: B".
    /// </summary>
    private static Exception CombineFailures(Exception? existing, Exception next)
        => existing is null
            ? next
            : new InvalidOperationException(
                existing.Message + " Restore failure: " + next.Message,
                existing);

    /// <summary>
    /// Binds the Core selection original to the session and publishes it. A publication failure is
    /// wrapped with the bound session, so the recipe callback in ApplyCorePowerRecipeAsync keeps
    /// the binding even when persistence failed.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> PublishPowerSelectionOriginalAsync(
        GameModeProcessSession session,
        BackupReference original,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint)
    {
        if (durableCheckpoint is null)
            throw new InvalidOperationException("Power selection requires its awaited session/Core original publisher.");
        var bound = new GameModeProcessSessionPlanner().BindPowerSelectionBackup(session, original);
        try
        {
            await PublishDurableCheckpointAsync(progress, durableCheckpoint, bound,
                "The verified Core selection original was linked; completed selection and full recovery are not inferred.");
        }
        catch (Exception exception)
        {
            throw new PowerCheckpointPublicationException(bound, exception);
        }
        return bound;
    }

    /// <summary>
    /// Works like the selection variant but binds the edits original; the bound session travels
    /// inside the exception when publication fails.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> PublishPowerEditsOriginalAsync(
        GameModeProcessSession session,
        BackupReference original,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint)
    {
        if (durableCheckpoint is null)
            throw new InvalidOperationException("Power edits require their awaited session/Core original publisher.");
        var bound = new GameModeProcessSessionPlanner().BindPowerEditsBackup(session, original);
        try
        {
            await PublishDurableCheckpointAsync(progress, durableCheckpoint, bound,
                "The verified Core power-edit original was linked; completed edits, active selection and full recovery are not inferred.");
        }
        catch (Exception exception)
        {
            throw new PowerCheckpointPublicationException(bound, exception);
        }
        return bound;
    }

    /// <summary>
    /// Binds the creation original that later recovery restores last; a publication failure still
    /// hands the bound session back through the exception.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> PublishPowerCreationOriginalAsync(
        GameModeProcessSession session,
        BackupReference original,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint)
    {
        if (durableCheckpoint is null)
            throw new InvalidOperationException("Power creation requires its awaited session/Core original publisher.");
        var bound = new GameModeProcessSessionPlanner().BindPowerCreationBackup(session, original);
        try
        {
            await PublishDurableCheckpointAsync(progress, durableCheckpoint, bound,
                "The verified Core power-creation original was linked; creation, activation and native ownership are not inferred.");
        }
        catch (Exception exception)
        {
            throw new PowerCheckpointPublicationException(bound, exception);
        }
        return bound;
    }

    /// <summary>
    /// The evidence stage chooses the message: DispatchArmed is recorded before duplication, any
    /// other stage after the callback returned.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> PublishPowerCreationCheckpointAsync(
        GameModeProcessSession session,
        GameModePowerCreationEvidence evidence,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint)
    {
        if (durableCheckpoint is null)
            throw new InvalidOperationException("Power creation requires its awaited durable checkpoint publisher.");
        var bound = new GameModeProcessSessionPlanner().BindPowerCreationEvidence(session, evidence);
        try
        {
            await PublishDurableCheckpointAsync(progress, durableCheckpoint, bound,
                evidence.Stage == GameModePowerCreationStage.DispatchArmed
                    ? "Temporary power duplication is armed against acquired public source content;creation is not inferred."
                    : "The duplicate callback returned and initial public clone content matched;this is not durable deletion authority.");
        }
        catch (Exception exception)
        {
            throw new PowerCheckpointPublicationException(bound, exception);
        }
        return bound;
    }

    /// <summary>
    /// Records power edit evidence before and after the setter, so recovery can tell an armed edit
    /// from one whose outcome and readback were captured.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> PublishPowerTransitionCheckpointAsync(
        GameModeProcessSession session,
        GameModePowerTransitionEvidence evidence,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint)
    {
        if (durableCheckpoint is null)
            throw new InvalidOperationException("Power transitions require the awaited durable checkpoint publisher.");
        var bound = new GameModeProcessSessionPlanner().BindPowerTransitionEvidence(session, evidence);
        try
        {
            await PublishDurableCheckpointAsync(progress, durableCheckpoint, bound,
                evidence.Stage == GameModePowerTransitionStage.DispatchArmed
                    ? "Temporary power edit is armed against exact acquired public content;setter completion is not inferred."
                    : "Temporary power edit outcome and public readback were recorded;native ownership is not inferred.");
        }
        catch (Exception exception)
        {
            throw new PowerCheckpointPublicationException(bound, exception);
        }
        return bound;
    }

    /// <summary>
    /// The bound session is handed to the caller before publishing, so the evidence is retained
    /// even if publication throws; the exception itself is not wrapped.
    /// </summary>
    internal static async ValueTask PublishNetworkAttemptCheckpointAsync(
        GameModeProcessSession session,
        GameModeNetworkAttemptEvidence evidence,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        Action<GameModeProcessSession> retainBoundEvidence)
    {
        if (durableCheckpoint is null)
            throw new InvalidOperationException("QoS attempts require the awaited durable checkpoint publisher.");
        ArgumentNullException.ThrowIfNull(retainBoundEvidence);
        var bound = new GameModeProcessSessionPlanner().BindNetworkAttemptEvidence(session, evidence);
        retainBoundEvidence(bound);
        await PublishDurableCheckpointAsync(progress, durableCheckpoint, bound,
            evidence.Stage == GameModeNetworkAttemptStage.DispatchArmed
                ? "The exact Game QoS request is armed;policy creation or absence is not inferred."
                : "The Game QoS protocol outcome was recorded;packet marking and native ownership remain separate.");
    }

    /// <summary>
    /// Called through the participant's original callback during the Core transaction, before the
    /// setter; any resource other than Priority or CpuSets is rejected.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> PublishProcessPolicyBackupAsync(
        GameModeProcessSession session,
        GameProcessPolicyResource resource,
        BackupReference reference,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint)
    {
        if (durableCheckpoint is null)
            throw new InvalidOperationException("Process parent binding requires the awaited durable checkpoint publisher.");
        var planner = new GameModeProcessSessionPlanner();
        var bound = resource switch
        {
            GameProcessPolicyResource.Priority => planner.BindProcessPriorityBackup(session, reference),
            GameProcessPolicyResource.CpuSets => planner.BindCpuSetPolicyBackup(session, reference),
            _ => throw new InvalidDataException("Unsupported process policy resource.")
        };
        await PublishDurableCheckpointAsync(progress, durableCheckpoint, bound,
            "The exact Core process original reference was linked to the session;assignment has not been inferred.");
        return bound;
    }

    /// <summary>
    /// The durable publisher is awaited before the progress reporter, so a failed publication
    /// throws and observers never see an unpersisted state.
    /// </summary>
    internal static async ValueTask PublishDurableCheckpointAsync(
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        GameModeProcessSession session,
        string message,
        TimeSpan? elapsed = null)
    {
        RequireDurableSystemPolicyPublisher(session, durableCheckpoint);
        var update = CreateProgress(session, message, elapsed);
        if (durableCheckpoint is not null) await durableCheckpoint(update);
        progress?.Report(update);
    }

    /// <summary>
    /// Rejects requested or prepared system and process policies without an
    /// awaited durable publisher, so recovery metadata survives a process
    /// that exited.
    /// </summary>
    internal static void RequireDurableSystemPolicyPublisher(
        GameModeProcessSession session,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (durableCheckpoint is null
            && (session.RequestedPowerPolicyMode != GameModePowerPolicyMode.WindowsManaged
                || session.RequestedNetworkPolicyMode != GameModeNetworkPolicyMode.WindowsManaged
                || session.HasPowerCheckpoint
                || session.HasNetworkCheckpoint
                || session.HasPriorityCheckpoint
                || session.HasCpuSetCheckpoint
                || session.WindowsConfigurationChangesMade))
        {
            throw new InvalidOperationException(
                "Prepared process and system Game Mode policies require an awaited durable checkpoint publisher. No new policy was admitted.");
        }
    }

    /// <summary>
    /// Establishes metadata satisfying a policy's Core apply/restore reference
    /// contract and publishes that exact checkpoint durably. No policy setter
    /// is allowed before this method returns without a complete checkpoint.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> PrepareSystemPolicyCheckpointAsync(
        GameModeProcessSession original,
        Func<GameModeProcessSession, GameModeProcessSession> prepare,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        string message)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(prepare);
        if (durableCheckpoint is null)
            throw new InvalidOperationException("A system policy cannot be armed without durable checkpoint publication.");
        original.Validate();
        var prepared = prepare(original)
            ?? throw new InvalidDataException("The system-policy preparation returned no state.");
        prepared.Validate();
        if (prepared.SessionId != original.SessionId || prepared.DraftSessionId != original.DraftSessionId
            || prepared.ProfileId != original.ProfileId || prepared.ProcessId != original.ProcessId
            || prepared.ProcessStartTimeUtc != original.ProcessStartTimeUtc
            || prepared.AttachedAtUtc != original.AttachedAtUtc
            || prepared.CreatedAtUtc != original.CreatedAtUtc
            || prepared.State != original.State
            || prepared.RequestedPowerPolicyMode != original.RequestedPowerPolicyMode
            || prepared.RequestedNetworkPolicyMode != original.RequestedNetworkPolicyMode
            || prepared.ExecutablePath != original.ExecutablePath
            || prepared.ExecutableSha256 != original.ExecutableSha256
            || (!prepared.HasPowerCheckpoint && !prepared.HasNetworkCheckpoint))
        {
            throw new InvalidDataException("System-policy preparation changed session identity or did not produce an explicit checkpoint.");
        }

        await PublishDurableCheckpointAsync(progress, durableCheckpoint, prepared, message);
        return prepared;
    }

    /// <summary>
    /// Candidates are found by file name without extension, for example game.exe gives game, then
    /// kept only if the resolved full image path equals the session path ignoring case. Processes
    /// that deny access or exit mid-read are skipped.
    /// </summary>
    private static IReadOnlyList<GameModeProcessObservation> FindExactProcesses(string executablePath)
    {
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(executablePath);
        var matches = new List<GameModeProcessObservation>();
        foreach (var candidate in System.Diagnostics.Process.GetProcessesByName(fileNameWithoutExtension))
        {
            using (candidate)
            {
                try
                {
                    if (HasExited(candidate)) continue;
                    var observation = Observe(candidate);
                    if (Path.GetFullPath(observation.ExecutablePath)
                        .Equals(Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(observation);
                    }
                }
                catch (Exception exception)
                    when (exception is InvalidOperationException or Win32Exception or ArgumentException)
                {
                    continue;
                }
            }
        }

        // Matches are ordered by start time so callers see a stable order.
        return matches
            .OrderBy(observation => observation.ProcessStartTimeUtc)
            .ToArray();
    }

    /// <summary>
    /// The start time is converted to UTC so it compares equally with the recorded
    /// ProcessStartTimeUtc; Validate rejects an incomplete observation.
    /// </summary>
    private static GameModeProcessObservation Observe(System.Diagnostics.Process process)
    {
        var observation = new GameModeProcessObservation
        {
            ProcessId = process.Id,
            ExecutablePath = WindowsProcessImagePathResolver.Resolve(process.Id),
            ProcessStartTimeUtc = new DateTimeOffset(process.StartTime.ToUniversalTime())
        };
        observation.Validate();
        return observation;
    }

    /// <summary>Resolves a saved process ID, returning null when no such process is running.</summary>
    private static System.Diagnostics.Process? TryGetProcess(int? processId)
    {
        // Null, zero and negative IDs return null, and GetProcessById's ArgumentException for an
        // unknown PID also becomes null.
        if (processId is not > 0) return null;
        try { return System.Diagnostics.Process.GetProcessById(processId.Value); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Treats a missing or no longer readable process as exited.</summary>
    private static bool HasExited(System.Diagnostics.Process? process)
    {
        if (process is null) return true;
        // Process.HasExited throws InvalidOperationException when no process is associated; that
        // case counts as exited.
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>An already-ended process can still have no readable exit code; a race does not erase completion.</summary>
    private static int? TryReadExitCode(System.Diagnostics.Process? process)
    {
        if (process is null) return null;
        // Returns an exit code only for an exited process; a running process or an unreadable
        // state gives null.
        try { return process.HasExited ? process.ExitCode : null; }
        catch (InvalidOperationException) { return null; }
    }

    private static GameModeProcessSessionProgress CreateProgress(
        GameModeProcessSession session,
        string message,
        TimeSpan? elapsed = null)
    {
        // Elapsed defaults to zero, and Validate rejects an invalid update before anyone receives
        // it.
        var progress = new GameModeProcessSessionProgress
        {
            Session = session,
            ObservedAtUtc = DateTimeOffset.UtcNow,
            Message = message,
            Elapsed = elapsed ?? TimeSpan.Zero
        };
        progress.Validate();
        return progress;
    }

    private static void Report(
        IProgress<GameModeProcessSessionProgress>? progress,
        GameModeProcessSession session,
        string message,
        TimeSpan? elapsed = null)
    {
        // Progress-only reporting with no durable write, used for states that arm nothing.
        progress?.Report(CreateProgress(session, message, elapsed));
    }

    /// <summary>Indicates whether the complete Core power recipe plus setter was assembled.</summary>
    public bool PowerPoliciesAvailable => _powerTransactions is not null && _powerRecipe is not null;

    /// <summary>
    /// These IDs must equal the participant's Metadata.Id, so a participant bound to another stage
    /// is rejected.
    /// </summary>
    private static string PowerStageId(GameModePowerRecipeStage stage) => stage switch
    {
        GameModePowerRecipeStage.Creation => "game.power.temporary-plan-creation",
        GameModePowerRecipeStage.Edits => "game.power.temporary-plan-edits",
        GameModePowerRecipeStage.Selection => "game.power.temporary-plan-selection",
        _ => throw new InvalidDataException("Unsupported Game power stage.")
    };

    /// <summary>
    /// Each stage's recorded Core backup is its parent: apply requires it after a completed stage,
    /// and recovery skips stages that have none.
    /// </summary>
    private static BackupReference? PowerParent(GameModeProcessSession session, GameModePowerRecipeStage stage) => stage switch
    {
        GameModePowerRecipeStage.Creation => session.PowerCreationBackup,
        GameModePowerRecipeStage.Edits => session.PowerEditsBackup,
        GameModePowerRecipeStage.Selection => session.PowerSelectionBackup,
        _ => throw new InvalidDataException("Unsupported Game power stage.")
    };

    /// <summary>Gets the durable AC preset universe; edits use only their independent delta.</summary>
    private static IReadOnlyList<GameModePowerSettingTarget> RequestedPowerRecipeTargets(
        GameModeProcessSession session) =>
        session.RequestedBundleIntent?.RequestedPowerTargets
            ?? GameModePresetCatalog.CreatePowerTargets();

    /// <summary>
    /// The acquisition must lie inside the caller's clock interval. For example, with started at 0,
    /// acquired from 2 to 5 and ended at 6, the check passes; an acquisition starting at -1 or
    /// ending at 7 throws.
    /// </summary>
    private static void PowerReadInterval(
        DateTimeOffset started, DateTimeOffset ended,
        DateTimeOffset acquiredStart, DateTimeOffset acquiredEnd)
    {
        if (ended < started || acquiredStart < started || acquiredEnd < acquiredStart || acquiredEnd > ended)
            throw new InvalidDataException("The complete power observation was not acquired in this read interval.");
    }

    /// <summary>
    /// Creation may only start while no temporary plan exists, the source is still the active
    /// scheme, and the frame fingerprint equals the prepared one.
    /// </summary>
    private static void SameInitialPowerFrame(
        GamePowerCreationObservation expected, GamePowerCreationObservation actual)
    {
        if (actual.Temporary is not null || actual.ActiveSchemeGuid != actual.SourceGuid
            || GamePowerPlanCreationTweak.Fingerprint(expected) != GamePowerPlanCreationTweak.Fingerprint(actual))
        {
            throw new InvalidDataException("The prepared source, context, absence or active selection changed before creation.");
        }
    }

    /// <summary>
    /// Re-reads the creation and edits transports and then the selection transport, each within its
    /// own clock interval, and requires the prepared frame and selection context to be unchanged.
    /// Cancellation is checked between every read.
    /// </summary>
    private static void RevalidatePowerRecipe(
        GamePowerRecipePreparation preparation, IGamePowerRecipeRuntimeFactory factory, CancellationToken token)
    {
        var source = preparation.Before.Frame.SourceGuid;
        var temporary = preparation.Before.Frame.TemporaryGuid;
        foreach (var transport in new IGamePowerPlanObservationTransport[] { preparation.Creation, preparation.Edits })
        {
            token.ThrowIfCancellationRequested();
            var started = factory.Clock.UtcNow;
            var current = GamePowerPlanCreationTweak.FreezeSnapshot(
                transport.Observe(source, temporary, token), source, temporary);
            var ended = factory.Clock.UtcNow; token.ThrowIfCancellationRequested();
            PowerReadInterval(started, ended, current.StartedUtc, current.EndedUtc);
            SameInitialPowerFrame(preparation.Before.Frame, current);
        }
        token.ThrowIfCancellationRequested();
        var selectionStarted = factory.Clock.UtcNow;
        var selection = GamePowerPlanSelectionTweak.FreezeObservation(
            preparation.Selection.Observe(source, temporary, token), source, temporary);
        var selectionEnded = factory.Clock.UtcNow; token.ThrowIfCancellationRequested();
        PowerReadInterval(selectionStarted, selectionEnded, selection.StartedUtc, selection.EndedUtc);
        SameInitialPowerFrame(preparation.Before.Frame, selection.Frame);
        if (selection.Selection.Context != preparation.Before.Selection.Context)
            throw new InvalidDataException("The prepared selection account or resource context changed.");
    }

    /// <summary>
    /// Prepares and durably records the exact pre-existing-plan recipe before
    /// any creation, mutation or setter call.
    /// </summary>
    internal static async ValueTask<(GameModeProcessSession Session, GamePowerRecipePreparation? Preparation)>
        PrepareCorePowerRecipeAsync(
            GameModeProcessSession session, IGameModePowerPolicyTransactions? transactions,
            IGamePowerRecipeRuntimeFactory? factory, IProgress<GameModeProcessSessionProgress>? progress,
            Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint, CancellationToken token)
    {
        // Several early paths return a null preparation without any checkpoint: power was not
        // requested, the recipe transport is missing, or the factory returns nothing. An existing
        // checkpoint or a missing publisher throws instead.
        session.Validate();
        token.ThrowIfCancellationRequested();
        if (session.RequestedPowerPolicyMode != GameModePowerPolicyMode.MoldsPerformanceAc)
            return (session, null);
        if (session.HasPowerCheckpoint)
            throw new InvalidOperationException("A recorded power checkpoint requires recovery, not another preparation.");
        if (transactions is null || factory is null)
        {
            Report(progress, session,
                "Power assignment unavailable: the complete qualified recipe transport is required; no checkpoint or setter was entered.");
            return (session, null);
        }
        if (durableCheckpoint is null)
            throw new InvalidOperationException("The complete power recipe requires its awaited checkpoint publisher.");

        var current = session; var planner = new GameModeProcessSessionPlanner();
        try
        {
            // The clock readings around Prepare bound when the supplied before-state may have been
            // acquired.
            var started = factory.Clock.UtcNow; var supplied = factory.Prepare(current, token);
            var ended = factory.Clock.UtcNow; token.ThrowIfCancellationRequested();
            if (supplied is null) return (current, null);
            ArgumentNullException.ThrowIfNull(supplied.Creation);
            ArgumentNullException.ThrowIfNull(supplied.Edits);
            ArgumentNullException.ThrowIfNull(supplied.Selection);
            var source = supplied.Before.Frame.SourceGuid;
            var temporary = supplied.Before.Frame.TemporaryGuid;
            var selection = GamePowerPlanSelectionTweak.FreezeObservation(
                supplied.Before, source, temporary);
            PowerReadInterval(started, ended, selection.StartedUtc, selection.EndedUtc);
            // Preparation is valid only while the temporary plan is absent and the source plan is
            // active.
            if (selection.Frame.Temporary is not null || selection.Frame.ActiveSchemeGuid != source)
                throw new InvalidDataException(
                    "Creation requires the acquired selected source and complete destination absence.");
            var targets = GamePowerPlanEditsTweak.FreezeTargets(supplied.Targets, true);
            // The recipe may carry a non-empty subset of the requested AC
            // targets; settings outside this PC's allowed range are reported.
            var requestedTargets = RequestedPowerRecipeTargets(current);
            if (targets.Length == 0 || targets.Any(target => !requestedTargets.Any(item => GameModeBundleIdentity.SameTarget(target, item))))
                throw new InvalidDataException("The recipe targets must be a non-empty subset of the requested AC selection.");
            // For example, with five requested targets and a recipe of three, the two missing ones
            // are listed by GUID in the checkpoint message.
            var skippedTargets = requestedTargets.Where(item => !targets.Any(target => GameModeBundleIdentity.SameTarget(target, item))).ToArray();

            var expected = WindowsGamePowerPolicyController.ExpectedPublicContent.ForDuplicate(
                    selection.Frame.Source, temporary, selection.EndedUtc)
                    .WithTemporaryName(selection.EndedUtc);
            foreach (var target in targets) expected = expected.WithAcTarget(target, selection.EndedUtc);

            // The prepared copy carries the frozen before-state, the frozen targets and this
            // session's ID, which ApplyCorePowerRecipeAsync checks before using it.
            var prepared = supplied with
            {
                Before = selection,
                Targets = Array.AsReadOnly(targets),
                PreparedSessionId = current.SessionId
            };
            // The system is revalidated and observed before the checkpoint, so a changed frame
            // throws before any recipe state is recorded.
            RevalidatePowerRecipe(prepared, factory, token);
            factory.ObserveSystem(token);
            token.ThrowIfCancellationRequested();
            current = planner.PreparePowerPolicy(current,
                source, temporary, prepared.Targets);
            current = planner.RecordPowerRecipePrepared(current);
            await PublishDurableCheckpointAsync(progress, durableCheckpoint, current,
                skippedTargets.Length == 0
                    ? "The complete selected power recipe was prepared; actual creation, edit and selection originals remain separate."
                    : $"The selected power recipe was prepared without {skippedTargets.Length} requested AC setting(s) outside this PC's allowed range " +
                      $"({string.Join(", ", skippedTargets.Select(item => item.SettingGuid.ToString("D")))}); actual creation, edit and selection originals remain separate.");
            return (current, prepared);
        }
        catch (Exception exception)
        {
            // A checkpoint created during this call is cancelled before wrapping; a checkpoint
            // that existed beforehand is left as it was.
            if (!session.HasPowerCheckpoint && current.HasPowerCheckpoint)
                current = planner.CancelUnattemptedPowerPolicy(current);
            throw new GameModeRecoveryCheckpointException(current, exception);
        }
    }

    /// <summary>
    /// Executes creation, bounded edit, and validated selection stage by stage,
    /// recording each real participant original within its prepared interval.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> ApplyCorePowerRecipeAsync(
        GameModeProcessSession session, GamePowerRecipePreparation preparation,
        IGameModePowerPolicyTransactions? transactions, IGamePowerRecipeRuntimeFactory? factory,
        IProgress<GameModeProcessSessionProgress>? progress, Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        CancellationToken token)
    {
        // Runs creation, edits and selection in that order, each through its own Core transaction.
        // The participant's callback binds and publishes the stage original before the setter
        // runs, and each completed stage is published before the next begins.
        session.Validate();
        ArgumentNullException.ThrowIfNull(preparation);
        var current = session; var planner = new GameModeProcessSessionPlanner();
        IGamePowerRecipeRuntimeParticipant? participant = null;
        var stage = GameModePowerRecipeStage.Creation;
        // Only an unattempted preparation of this same session may run: Monitoring state, an open
        // but inactive power obligation, no creation backup, no entered stage, no recovery record,
        // and matching IDs, GUIDs and targets.
        if (current.State != GameModeProcessSessionState.Monitoring
            || !current.HasUnrestoredPowerPolicy || current.PowerPolicyEnabled
            || current.PowerCreationBackup is not null
            || current.PowerRecipeLastEnteredStage is not null
            || current.PowerRecipeRecovery is not null
            || preparation.PreparedSessionId != current.SessionId
            || current.OriginalActivePowerSchemeGuid != preparation.Before.Frame.SourceGuid
            || current.TemporaryPowerSchemeGuid != preparation.Before.Frame.TemporaryGuid
            || !GameModeBundleIdentity.SameTargets(
                current.PreparedPowerSettingTargets ?? current.AppliedPowerSettingTargets, preparation.Targets))
        {
            throw new InvalidOperationException("Only this session's complete unattempted recipe can be applied.");
        }
        try
        {
            token.ThrowIfCancellationRequested();
            // A missing runtime throws inside the try, so the catch path cancels the
            // still-unattempted checkpoint.
            if (transactions is null || factory is null || durableCheckpoint is null)
                throw new InvalidOperationException("The prepared power recipe has no complete runtime or durable publisher.");
            RevalidatePowerRecipe(preparation, factory, token);
            foreach (var next in new[] { GameModePowerRecipeStage.Creation, GameModePowerRecipeStage.Edits, GameModePowerRecipeStage.Selection })
            {
                stage = next; participant = null; token.ThrowIfCancellationRequested();
                // The callback reads the current stage variable and updates current, so the
                // published original lands in the session that this loop continues with.
                participant = factory.Create(current, stage, preparation, async original =>
                {
                    try
                    {
                        current = stage switch
                        {
                            GameModePowerRecipeStage.Creation => await PublishPowerCreationOriginalAsync(current, original, progress, durableCheckpoint),
                            GameModePowerRecipeStage.Edits => await PublishPowerEditsOriginalAsync(current, original, progress, durableCheckpoint),
                            GameModePowerRecipeStage.Selection => await PublishPowerSelectionOriginalAsync(current, original, progress, durableCheckpoint),
                            _ => throw new InvalidDataException("Unsupported power stage.")
                        };
                    }
                    catch (PowerCheckpointPublicationException exception) { current = exception.BoundSession; throw; }
                }) ?? throw new InvalidOperationException("The prepared power stage has no qualified runtime participant.");
                if (participant.Metadata.Id != PowerStageId(stage) || participant.ApplySetterEntered)
                    throw new InvalidDataException("The power participant is rebound or already entered.");
                var system = factory.ObserveSystem(token);
                // Casting to the stage-specific interface throws InvalidCastException when the
                // transaction object lacks that capability; the catch then treats it as a stage
                // failure.
                var outcome = stage switch
                {
                    GameModePowerRecipeStage.Creation => await ((IGameModePowerCreationTransactions)transactions).ApplyCreationAsync(participant, system, factory.Options, token),
                    GameModePowerRecipeStage.Edits => await ((IGameModePowerEditTransactions)transactions).ApplyEditsAsync(participant, system, factory.Options, token),
                    GameModePowerRecipeStage.Selection => await ((IGameModePowerSelectionTransactions)transactions).ApplySelectionAsync(participant, system, factory.Options, token),
                    _ => throw new InvalidDataException("Unsupported power stage.")
                };
                // Setter entry is recorded before outcome checks, so a later throw still leaves
                // recovery knowing which stage touched the system.
                if (participant.ApplySetterEntered) current = planner.RecordPowerRecipeEntry(current, stage);
                if (stage == GameModePowerRecipeStage.Creation && participant.AcquiredCreationObserved)
                    current = planner.RecordPowerRecipeCreated(current);
                // A successful immediate restore is recorded against the stage's parent only when
                // that parent exists.
                if (outcome.ImmediateRestore is { Status: RestoreStatus.Succeeded } immediate && PowerParent(current, stage) is { } phase)
                   current = planner.RecordPowerRecipeRecovery(current, stage,
                            new GameModePowerRecipeRecoveryStep(phase, immediate, outcome.ImmediateRestorePersisted));
                if (!outcome.AppliedAndRecorded)
                {
                    // Edits is the only stage allowed to skip, and only when its setter never ran
                    // and a persisted NoChangesRequired report proves the edits were already in
                    // place.
                    if (stage != GameModePowerRecipeStage.Edits
                        || participant.ApplySetterEntered || !outcome.TransactionPersisted
                        || outcome.Transaction.Status != TransactionStatus.NoChangesRequired)
                        throw new InvalidOperationException("The power stage or its durable transaction report did not complete.");
                    // A never-entered, verified no-op edit advances to selection
                    // without recording an original.
                }
                else
                {
                    // A completed stage must show setter entry and a bound original, because
                    // recovery needs that parent to undo it.
                    if (!participant.ApplySetterEntered || PowerParent(current, stage) is null)
                        throw new InvalidDataException("A completed power stage has no actual entry and original.");
                    // Only the selection stage activates the policy with the prepared targets;
                    // earlier stages just publish progress.
                    if (stage == GameModePowerRecipeStage.Selection) current = planner.ActivatePowerPolicy(current, preparation.Targets);
                    await PublishDurableCheckpointAsync(progress, durableCheckpoint, current,
                        stage == GameModePowerRecipeStage.Selection
                            ? "All selected power stages and their transaction reports were verified; the temporary AC recipe is active."
                            : "The actual power stage and original were recorded; active selection is not inferred.");
                }
            }
            return current;
        }
        catch (Exception exception)
        {
            // The catch first records facts the failure may have skipped: setter entry and
            // observed creation. If nothing was entered, it cancels the checkpoint instead of
            // restoring.
            if (participant?.ApplySetterEntered == true && current.State == GameModeProcessSessionState.Monitoring && current.PowerRecipeRecovery is null && current.PowerRecipeLastEnteredStage != stage)
                current = planner.RecordPowerRecipeEntry(current, stage);
            if (stage == GameModePowerRecipeStage.Creation && participant?.AcquiredCreationObserved == true
                && current.State == GameModeProcessSessionState.Monitoring && !current.PowerPolicyChanged && current.PowerRecipeRecovery is null)
                current = planner.RecordPowerRecipeCreated(current);
            if (current.PowerRecipeLastEnteredStage is null && current.PowerRecipeRecovery is null)
                current = planner.CancelUnattemptedPowerPolicy(current);
            var failure = exception;
            // Recovery runs inside the catch so that a failed apply leaves no entered stage in
            // place; recovery failures are combined with the original failure.
            if (current.HasUnrestoredPowerPolicy)
            {
                try { current = await RestoreCorePowerRecipeAsync(current, transactions!, factory!, progress, durableCheckpoint); }
                catch (GameModeRecoveryCheckpointException caughtException) { current = caughtException.Session; failure = CombineFailures(failure, caughtException); }
                catch (Exception restoreException) { failure = CombineFailures(failure, restoreException); }
            }
            // The caller always receives a checkpoint exception whose Failed session holds the
            // latest recovery records.
            throw new GameModeRecoveryCheckpointException(planner.Fail(current, DateTimeOffset.UtcNow, "The power recipe or its durable recovery metadata remains incomplete."), failure);
        }
    }

    /// <summary>Restores dependent actuals first and creation last, then verifies the final power selection.</summary>
    internal static async ValueTask<GameModeProcessSession> RestoreCorePowerRecipeAsync(
        GameModeProcessSession session, IGameModePowerPolicyTransactions transactions, IGamePowerRecipeRuntimeFactory? factory,
        IProgress<GameModeProcessSessionProgress>? progress, Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint)
    {
        // Restores selection, edits and creation in that reverse order, skipping stages without a
        // parent and reusing recorded recovery steps. It then confirms any unpersisted reports and
        // verifies the final selection.
        session.Validate(); var current = session; var planner = new GameModeProcessSessionPlanner();
        if (!current.HasUnrestoredPowerPolicy) return current;
        Exception? failure = null;
        try
        {
            // The creation backup is required even when later stages exist, since the temporary
            // plan itself can only be removed through it.
            if (transactions is null || durableCheckpoint is null || current.PowerCreationBackup is null)
                throw new InvalidOperationException("Recorded Core power recovery requires its actual parents, coordinator and durable publisher.");
            await PublishDurableCheckpointAsync(progress, durableCheckpoint, current, "Power recovery started with recorded originals; no replacement Apply or legacy GUID fallback is permitted.");
            foreach (var stage in new[] { GameModePowerRecipeStage.Selection, GameModePowerRecipeStage.Edits, GameModePowerRecipeStage.Creation })
            {
                if (PowerParent(current, stage) is not { } parent) continue;
                var recovered = current.PowerRecipeRecovery?.Get(stage);
                // Without a recorded step the stage is restored now; the participant's original
                // callback throws, so recovery cannot substitute a new original.
                if (recovered is null)
                {
                    if (factory is null) throw new InvalidOperationException("The recorded power stage requires its qualified recovery transport.");
                    // The recovery participant is only bound and handed to the
                    // Restore transaction; it is never applied.
                    var participant = factory.Create(current, stage, null, _ => throw new InvalidOperationException("Recovery cannot acquire a replacement original."))
                        ?? throw new InvalidOperationException("The recorded power stage has no qualified recovery participant.");
                    if (participant.Metadata.Id != parent.TweakId || participant.ApplySetterEntered) throw new InvalidDataException("The power recovery participant is rebound or reused.");
                    var system = factory.ObserveSystem(CancellationToken.None);
                    var outcome = stage switch
                    {
                        GameModePowerRecipeStage.Creation => await ((IGameModePowerCreationTransactions)transactions).RestoreCreationAsync(participant, system, parent, CancellationToken.None),
                        GameModePowerRecipeStage.Edits => await ((IGameModePowerEditTransactions)transactions).RestoreEditsAsync(participant, system, parent, CancellationToken.None),
                        GameModePowerRecipeStage.Selection => await ((IGameModePowerSelectionTransactions)transactions).RestoreSelectionAsync(participant, system, parent, CancellationToken.None),
                        _ => throw new InvalidDataException("Unsupported power stage.")
                    };
                    // A failed dependent stage throws, leaving earlier parents such as creation
                    // untouched.
                    if (outcome.Restore.Status != RestoreStatus.Succeeded) throw new InvalidOperationException("The dependent power stage was not physically recovered; parent cleanup remains blocked.");
                    recovered = new GameModePowerRecipeRecoveryStep(parent, outcome.Restore, outcome.ReportPersisted);
                    current = planner.RecordPowerRecipeRecovery(current, stage, recovered);
                }
                // An unconfirmed report is retried through the transaction; if it still fails, the
                // failure is recorded but the loop continues, and final verification is skipped.
                if (!recovered.ReportPersisted)
                {
                    if (await transactions.ConfirmRestoreReportAsync(recovered.Report, CancellationToken.None))
                    {
                        recovered = recovered with { ReportPersisted = true };
                        current = planner.RecordPowerRecipeRecovery(current, stage, recovered);
                    }
                    else failure = CombineFailures(failure, new IOException("A successful physical power recovery report remains unacknowledged."));
                }
                await PublishDurableCheckpointAsync(progress, durableCheckpoint, current, recovered.ReportPersisted ? "Power phase recovery and report were recorded." : "Power phase physically recovered; report publication remains unresolved.");
            }
            // Final readback runs only when every stage and report succeeded, and it requires the
            // temporary plan to be gone.
            if (failure is null)
            {
                if (factory is null) throw new InvalidOperationException("Final power selection readback is unavailable.");
                var started = factory.Clock.UtcNow; var observation = GamePowerPlanSelectionTweak.FreezeObservation(factory.ObserveSelection(current, CancellationToken.None), current.OriginalActivePowerSchemeGuid!.Value, current.TemporaryPowerSchemeGuid!.Value);
                var ended = factory.Clock.UtcNow; PowerReadInterval(started, ended, observation.StartedUtc, observation.EndedUtc);
                if (observation.Frame.Temporary is not null) throw new InvalidDataException("The recorded temporary power object remains present.");
                // The external-change flag is set when the active scheme is not the recorded
                // original.
                current = planner.MarkPowerPolicyRestored(current, observation.Selection.ActiveSchemeGuid != current.OriginalActivePowerSchemeGuid.Value);
                await PublishDurableCheckpointAsync(progress, durableCheckpoint, current, DescribePowerState(current));
                return current;
            }
        }
        catch (Exception exception) { failure = CombineFailures(failure, exception); }
        // Every incomplete path, including caught exceptions, ends in a checkpoint exception
        // carrying a Failed session and the recorded progress.
        throw new GameModeRecoveryCheckpointException(planner.Fail(current, DateTimeOffset.UtcNow, "Power recovery or its durable metadata remains incomplete."), failure);
    }

    /// <summary>
    /// Recorded power history may only grow: prepared, changed and not-attempted flags cannot be
    /// cleared, and the last entered stage cannot move earlier in enum order. Each recorded phase
    /// must keep its original and report, compared through JSON serialization.
    /// </summary>
    private static void PreservePowerRecipeProgress(GameModeProcessSession before, GameModeProcessSession after)
    {
        if ((before.PowerRecipePrepared && !after.PowerRecipePrepared)
            || (before.PowerPolicyChanged && !after.PowerPolicyChanged)
            || (before.PowerPolicyAssignmentNotAttempted && !after.PowerPolicyAssignmentNotAttempted)
            || (before.PowerRecipeLastEnteredStage is { } entered
                && (after.PowerRecipeLastEnteredStage is not { } publishedEnter
                    || publishedEnter < entered
                    || after.PowerPolicyAssignmentNotAttempted)))
            throw new InvalidDataException("Recovery discarded recorded power entry or mutation history.");
        foreach (var stage in Enum.GetValues<GameModePowerRecipeStage>())
        {
            var previous = before.PowerRecipeRecovery?.Get(stage);
            if (previous is null) continue;
            var current = after.PowerRecipeRecovery?.Get(stage);
            if (current is null || current.Original != previous.Original
                || (previous.ReportPersisted && !current.ReportPersisted)
                || JsonSerializer.Serialize(current.Report) != JsonSerializer.Serialize(previous.Report))
                throw new InvalidDataException("Recovery discarded or replaced a verified power phase outcome.");
        }
    }

    /// <summary>Routes legacy GUID reversal only for old sessions with neither prepared recipe nor exact backup.</summary>
    private ValueTask<GameModeProcessSession> RestorePowerPolicyAsync(
        GameModeProcessSession session, IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint)
    {
        return session.PowerRecipePrepared || session.PowerCreationBackup is not null
            || session.PowerEditsBackup is not null || session.PowerSelectionBackup is not null
            ? RestoreCorePowerRecipeAsync(session, _powerTransactions!, _powerRecipe, progress, durableCheckpoint)
            : ValueTask.FromResult(RestorePowerPolicy(session));
    }

    public bool PowerThrottlingAvailable => _powerThrottling is not null;

    /// <summary>
    /// Opts the game out of EcoQoS by setting execution speed never
    /// throttled. The original read and its durable checkpoint precede the
    /// write; once the write may have landed the metadata records the change
    /// so a failed read-back still restores at session end.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> ApplyEcoQosOptOutAsync(
        GameModeProcessSession session,
        IProcessPowerThrottlingPort? port,
        SafeProcessHandle? retained,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        CancellationToken token)
    {
        session.Validate();
        token.ThrowIfCancellationRequested();
        if (port is null || retained is null || session.ProcessId is not { } processId
            || session.OriginalProcessPowerThrottling is not null)
            return session;
        // A read failure leaves the state unchanged and reports why; the message differs when the
        // error is ERROR_INVALID_FUNCTION and throttling is off system-wide.
        GameModeProcessPowerThrottlingState observed;
        try { observed = port.Read(retained, processId); }
        catch (Exception exception) when (IsPowerThrottlingFailure(exception))
        {
            // ERROR_INVALID_FUNCTION while power throttling is off for the
            // whole system means no per-process change is needed.
            Report(progress, session,
                exception is Win32Exception { NativeErrorCode: InvalidFunction } && port.SystemThrottlingOff()
                ? "EcoQoS needs no opt-out: power throttling is turned off for the whole system (PowerThrottlingOff), so Windows does not throttle the game."
                : "EcoQoS remains Windows-managed: " + exception.Message);
            return session;
        }
        if (observed.ExecutionSpeedNeverThrottled)
        {
            Report(progress, session, "The game already opts out of EcoQoS; its power-throttling state is unchanged.");
            return session;
        }

        // The target keeps the observed masks and adds only the never-throttled execution-speed
        // setting.
        var target = observed.WithExecutionSpeedNeverThrottled();
        var staged = session with { OriginalProcessPowerThrottling = observed };
        staged.Validate();
        await PublishDurableCheckpointAsync(progress, durableCheckpoint, staged,
            $"Process power-throttling original captured (control 0x{observed.ControlMask:X}, state 0x{observed.StateMask:X}); the EcoQoS opt-out is durably armed before mutation.");
        // The callback sets entered right before the native write, separating a failure before the
        // write from one during or after it.
        var entered = false;
        try { port.Write(retained, processId, target, () => entered = true); }
        catch (Exception exception) when (IsPowerThrottlingFailure(exception))
        {
            // Once the write was entered the change is recorded, so restore runs at session end;
            // before entry the staged original is not returned and the session is unchanged.
            if (entered)
                throw new GameModeRecoveryCheckpointException(
                    staged with { ProcessPowerThrottlingChanged = true }, exception);
            Report(progress, session, "EcoQoS was not changed: " + exception.Message);
            return session;
        }
        var applied = staged with { ProcessPowerThrottlingChanged = true };
        applied.Validate();
        // A read-back mismatch is raised with the applied session, so the finally path restores
        // the original.
        if (port.Read(retained, processId) != target)
        {
            throw new GameModeRecoveryCheckpointException(
                applied, new InvalidOperationException(
                    "The EcoQoS opt-out did not read back; the original is restored at session end."));
        }
        await PublishDurableCheckpointAsync(progress, durableCheckpoint, applied,
            "The game is opted out of EcoQoS (execution speed never throttled) while MOLDS supervises it.");
        return applied;
    }

    /// <summary>
    /// Recovers the EcoQoS opt-out. An ended scope records its reason without
    /// writing, an original already present is accepted, any value other than
    /// the opt-out candidate is preserved as external state, and otherwise the
    /// original is written back and verified.
    /// </summary>
    internal static GameModeProcessSession RestoreEcoQos(
        GameModeProcessSession session,
        IProcessPowerThrottlingPort? port,
        SafeProcessHandle? retained,
        GameModeProcessScopeEndReason? processEnded)
    {
        session.Validate();
        // An ended scope records its reason without a read or write.
        if (!session.HasUnrestoredPowerThrottling) return session;
        if (processEnded is { } endReason)
            return Validated(session with { ProcessPowerThrottlingScopeEndReason = endReason });
        if (port is null || retained is null || session.ProcessId is not { } processId)
            throw new InvalidOperationException(
                "The recorded EcoQoS opt-out needs its retained process and power-throttling transport.");
        var original = session.OriginalProcessPowerThrottling!;
        var candidate = original.WithExecutionSpeedNeverThrottled();
        // For example, with an original of control 0x1, state 0x1 and a candidate adding the
        // never-throttled bit, reading the original marks it restored, reading a third value keeps
        // it as an external change, and only reading the candidate leads to a write.
        var observed = port.Read(retained, processId);
        if (observed == original)
            return Validated(session with { ProcessPowerThrottlingRestored = true });
        if (observed != candidate)
            return Validated(session with { ProcessPowerThrottlingExternalChangePreserved = true });
        // The write callback is empty because restore has no not-attempted state to separate; the
        // read-back below decides success.
        port.Write(retained, processId, original, () => { });
        if (port.Read(retained, processId) != original)
            throw new InvalidOperationException("The original process power-throttling state was not read back.");
        return Validated(session with { ProcessPowerThrottlingRestored = true });
    }

    private static GameModeProcessSession Validated(GameModeProcessSession session)
    {
        session.Validate();
        return session;
    }

    /// <summary>
    /// Patterns are tried in order, so a restored state wins over an ended scope, and both win over
    /// the opted-out description.
    /// </summary>
    private static string DescribePowerThrottlingState(GameModeProcessSession session)
        => session switch
        {
            { OriginalProcessPowerThrottling: null } => "Windows-managed",
            { ProcessPowerThrottlingRestored: true } => "restored",
            { ProcessPowerThrottlingScopeEndReason: not null } => "ended with the process",
            { ProcessPowerThrottlingExternalChangePreserved: true } => "changed outside MOLDS (kept)",
            { ProcessPowerThrottlingChanged: true } => "opted out",
            _ => "unchanged"
        };

    /// <summary>
    /// These four types cover the failures that EcoQoS handles without failing the run.
    /// </summary>
    private static bool IsPowerThrottlingFailure(Exception error)
        => error is Win32Exception or InvalidOperationException or InvalidDataException or UnauthorizedAccessException;

    /// <summary>
    /// Restores a recorded priority original only while a live assignment
    /// still owns it. An original already present, or a priority changed
    /// elsewhere, retires the assignment without writing; the priority is
    /// re-read immediately before the write and the original is verified
    /// with a final read-back.
    /// </summary>
    internal static void RestorePreparedPriority(
        GameModeProcessSession checkpoint,
        GameProcessAssignmentScope? live,
        Func<GameModeProcessPriorityClass> read,
        Action<GameModeProcessPriorityClass> write)
    {
        // Each read is checked as a defined enum value, so an unknown native value throws instead
        // of being compared.
        GameModeProcessPriorityClass Read()
        {
            var value = read();
            if (!Enum.IsDefined(value))
                throw new InvalidOperationException("The current process priority could not be decoded.");
            return value;
        }
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(write);
        checkpoint.Validate();
        if (!checkpoint.HasUnrestoredPriorityPolicy)
            throw new InvalidOperationException("No recorded priority recovery obligation exists.");
        // The checkpoint guarantees both values when an obligation exists. For example, with
        // original Normal and applied AboveNormal: reading Normal retires the assignment, reading
        // High retires and throws, and reading AboveNormal with live ownership re-reads before
        // writing Normal.
        var original = checkpoint.OriginalProcessPriorityClass!.Value;
        var applied = checkpoint.AppliedProcessPriorityClass!.Value;
        var observed = Read();
        if (observed == original)
        {
            live?.Retire(checkpoint, GameProcessPolicyResource.Priority);
        }
        else
        {
            if (observed != applied)
            {
                live?.Retire(checkpoint, GameProcessPolicyResource.Priority);
                throw new InvalidOperationException("External priority state was preserved; the old assignment owner was retired.");
            }
            // Without a live scope that owns the assignment, an applied value cannot prove that
            // this session set it, so no write is made and recovery stays pending.
            if (live?.Owns(checkpoint, GameProcessPolicyResource.Priority) != true)
                throw new InvalidOperationException(
                    "Saved priority values do not prove an entered assignment; recovery remains pending without a qualified writer.");
            // The second read narrows the gap between the check and the write; a change seen now
            // is preserved and not overwritten.
            observed = Read();
            if (observed == original)
            {
                live.Retire(checkpoint, GameProcessPolicyResource.Priority);
            }
            else
            {
                if (observed != applied)
                {
                    live.Retire(checkpoint, GameProcessPolicyResource.Priority);
                    throw new InvalidOperationException("Priority changed before restore; external state was preserved.");
                }
                if (!live.Owns(checkpoint, GameProcessPolicyResource.Priority))
                    throw new InvalidOperationException("The live priority assignment lifetime ended before restore.");
                write(original);
            }
        }
        // A final read must show the original, and the assignment is retired only after that
        // verification.
        if (Read() != original)
            throw new InvalidOperationException("The original priority was not independently verified.");
        live?.Retire(checkpoint, GameProcessPolicyResource.Priority);
    }

    /// <summary>
    /// Two sessions match only when every identity field is equal and both recorded an acquired
    /// timer request.
    /// </summary>
    private static bool SameTimerSession(
        GameModeProcessSession left,
        GameModeProcessSession right)
        => left.SessionId == right.SessionId && left.DraftSessionId == right.DraftSessionId
            && left.ProfileId == right.ProfileId && left.ProcessId == right.ProcessId
            && left.ProcessStartTimeUtc == right.ProcessStartTimeUtc
            && left.AttachedAtUtc == right.AttachedAtUtc && left.CreatedAtUtc == right.CreatedAtUtc
            && left.ExecutablePath == right.ExecutablePath
            && left.ExecutableSha256 == right.ExecutableSha256
            && left.TimerPolicyEnabled && right.TimerPolicyEnabled;

    /// <summary>An unowned saved request cannot construct a lease for unrelated monitoring.</summary>
    public bool CanRecoverTimerRequest(GameModeProcessSession? session)
    {
        // Refused while a run is active, and accepted only for the matching session when the
        // pending record is idle with a known outcome; CompletionUnknown is never accepted.
        if (session is null || !session.HasUnrestoredTimerRequest || Volatile.Read(ref _runInProgress) != 0)
            return false;
        lock (_timerRecoverySync)
        {
            var pending = _pendingTimerRelease;
            return pending is not null && !pending.InFlight
                && SameTimerSession(pending.Session, session)
                && pending.State is GameModeTimerReleaseState.VerifiedReleased
                    or GameModeTimerReleaseState.KnownFailure;
        }
    }

    private void ThrowIfPendingTimerRequest()
    {
        lock (_timerRecoverySync)
        {
            var pending = _pendingTimerRelease;
            // A new run is refused until the tracked release is verified and its publication
            // acknowledged, so a KnownFailure or CompletionUnknown record blocks this instance.
            if (pending is not null && (pending.State != GameModeTimerReleaseState.VerifiedReleased
                || !pending.PublicationAcknowledged))
                throw new InvalidOperationException("An owned timer request is still unresolved; use the matching recovery session.");
        }
    }

    internal GameModeTimerReleaseOutcome ReleaseTimerRequest(
        GameModeProcessSession session,
        TimerResolutionLease? lease)
        => ReleaseTimerRequestCore(session, lease, explicitRecovery: false);

    private GameModeTimerReleaseOutcome ReleaseTimerRequestCore(
        GameModeProcessSession session,
        TimerResolutionLease? lease,
        bool explicitRecovery)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        // A null lease means nothing was acquired and reports success with the session unchanged.
        if (lease is null) return new(session, true, null);
        if (!session.TimerPolicyEnabled)
            throw new InvalidDataException("No acquired session timer request was recorded.");
        // Ownership is read before taking the lock; a lease from another controller is rejected
        // when a new record would be created.
        var ownedByThisController = _timerController.Owns(lease);
        PendingGameTimerRelease pending;
        lock (_timerRecoverySync)
        {
            var existing = _pendingTimerRelease;
            if (existing is not null)
            {
                // For the same lease and session, the cached outcome is returned unless this is
                // explicit recovery of an idle KnownFailure, the only case that retries the native
                // release.
                if (ReferenceEquals(existing.Lease, lease) && SameTimerSession(existing.Session, session))
                {
                    if (existing.InFlight || existing.State != GameModeTimerReleaseState.KnownFailure
                        || !explicitRecovery)
                        return TimerOutcome(session, existing);
                    pending = existing;
                }
                else
                {
                    // A different lease may replace the record only after the previous one was
                    // verified released and acknowledged.
                    if (existing.State != GameModeTimerReleaseState.VerifiedReleased || !existing.PublicationAcknowledged)
                        throw new InvalidOperationException("A different unresolved timer request remains owned.");
                    if (!ownedByThisController)
                        throw new InvalidDataException("The timer lease belongs to another controller.");
                    pending = new PendingGameTimerRelease(session, lease);
                    _pendingTimerRelease = pending;
                }
            }
            else
            {
                if (!ownedByThisController)
                    throw new InvalidDataException("The timer lease belongs to another controller.");
                pending = new PendingGameTimerRelease(session, lease);
                _pendingTimerRelease = pending;
            }
            pending.InFlight = true;
            pending.State = GameModeTimerReleaseState.CompletionUnknown;
            pending.ReturnCode = null;
        }
        // The native release runs outside the lock; InFlight tells concurrent readers that a
        // release is underway, so they neither retry nor accept recovery.
        var observation = TimerResolutionProcessSessionRunner.ReleaseOwnedLease(lease);
        lock (_timerRecoverySync)
        {
            // Released maps to VerifiedReleased, an unknown completion to CompletionUnknown, and
            // anything else to KnownFailure with its return code.
            pending.State = observation.Released ? GameModeTimerReleaseState.VerifiedReleased
                : observation.CompletionUnknown ? GameModeTimerReleaseState.CompletionUnknown
                : GameModeTimerReleaseState.KnownFailure;
            pending.ReturnCode = observation.Result?.ReturnCode;
            pending.InFlight = false;
            return TimerOutcome(session, pending);
        }
    }

    private static GameModeTimerReleaseOutcome TimerOutcome(
        GameModeProcessSession session,
        PendingGameTimerRelease entry)
    {
        // The session copy takes the release state and return code, and the error text depends on
        // that state.
        var result = session with { TimerReleaseState = entry.State, TimerReleaseReturnCode = entry.ReturnCode };
        result.Validate();
        return new GameModeTimerReleaseOutcome(
            result,
            entry.State == GameModeTimerReleaseState.VerifiedReleased,
            entry.State switch
            {
                GameModeTimerReleaseState.VerifiedReleased => null,
                GameModeTimerReleaseState.KnownFailure =>
                    $"The exact MOLDS calling-process timer request remains pending (timeEndPeriod code {entry.ReturnCode}); same-instance recovery is required.",
                _ => "Timer request release completion is unknown; preserve this session and do not retry the native release."
            });
    }

    /// <summary>
    /// Timer stage of explicit recovery: releases the request through the lease this runner still
    /// tracks for the same session. A saved session alone cannot rebuild a lease, and an outcome
    /// other than a proven release is returned inside a checkpoint exception.
    /// </summary>
    private GameModeProcessSession RestorePendingTimerRequest(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if (!session.HasUnrestoredTimerRequest) return session;
        // Recovery only releases through the lease this instance still tracks; the lease is read
        // under the lock and then released as explicit recovery.
        if (!CanRecoverTimerRequest(session))
            throw new InvalidOperationException(
                "The exact timer request owner is unavailable; saved metadata cannot reconstruct its lease.");
        TimerResolutionLease lease;
        lock (_timerRecoverySync) lease = _pendingTimerRelease!.Lease;
        var outcome = ReleaseTimerRequestCore(session, lease, explicitRecovery: true);
        // A release that is not proven is raised with its session, so the recovery pipeline keeps
        // the recorded outcome.
        if (!outcome.Released)
            throw new GameModeRecoveryCheckpointException(outcome.Session,
                new InvalidOperationException(outcome.Error ?? "Timer request release did not complete."));
        return outcome.Session;
    }

    /// <summary>
    /// Records that the awaited caller checkpoint for a proven release closed
    /// this pending request without performing another native release.
    /// </summary>
    internal void AcknowledgeTimerReleasePublication(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        // Only a verified release with return code 0 is acknowledged, and only when the pending
        // record is idle and belongs to the same session.
        if (session.TimerReleaseState != GameModeTimerReleaseState.VerifiedReleased
            || session.TimerReleaseReturnCode != 0) return;
        lock (_timerRecoverySync)
        {
            var pending = _pendingTimerRelease;
            if (pending is { InFlight: false, State: GameModeTimerReleaseState.VerifiedReleased,
                ReturnCode: 0 } && SameTimerSession(pending.Session, session))
            {
                pending.PublicationAcknowledged = true;
            }
        }
    }

    /// <summary>Indicates whether the real process priority and CPU Set transaction adapters are wired.</summary>
    public bool ProcessPoliciesAvailable
        => _processTransactions is not null && _processPolicies is not null;

    /// <summary>
    /// Reads the live process priority only when the process transaction sink
    /// and runtime factory are available; unavailable never performs a read.
    /// </summary>
    internal static GameModeProcessPriorityClass? ObserveAvailableProcessPriority(
        IGameModeProcessPolicyTransactions? transactions,
        IGameProcessPolicyRuntimeFactory? factory,
        Func<GameModeProcessPriorityClass> observe,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(observe);
        token.ThrowIfCancellationRequested();
        if (transactions is null || factory is null) return null;
        var observed = observe();
        token.ThrowIfCancellationRequested();
        if (!Enum.IsDefined(observed)) throw new InvalidDataException("The selected process priority is unsupported.");
        return observed;
    }

    /// <summary>
    /// Applies a prepared process priority or CPU Set through Core's
    /// Apply/Verify/Report transaction. The original backup reference is
    /// published durably through its own checkpoint before the setter, and
    /// setter entry, not the transaction status, decides whether the
    /// assignment is recorded or cancelled.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> ApplyCoreProcessPolicyAsync(
        GameModeProcessSession session,
        GameProcessPolicyResource resource,
        IGameModeProcessPolicyTransactions? transactions,
        IGameProcessPolicyRuntimeFactory? factory,
        System.Diagnostics.Process process,
        SafeProcessHandle retainedIdentity,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        CancellationToken token)
    {
        session.Validate();
        var planner = new GameModeProcessSessionPlanner();
        var current = session;
        var proposed = (BackupReference?)null;
        if (!Enum.IsDefined(resource)) throw new InvalidDataException("Unsupported process policy.");
        if (!HasPending()) return current;
        // For Priority the active flag checked is CpuPolicyEnabled, for CPU Sets it is
        // CpuSetPolicyEnabled; an active flag or a bound backup means recovery is required
        // instead.
        var resourceActive = resource == GameProcessPolicyResource.Priority
            ? current.CpuPolicyEnabled : current.CpuSetPolicyEnabled;
        if (current.State != GameModeProcessSessionState.Monitoring || resourceActive || ExistingBackup(current, resource) is not null)
            throw new InvalidOperationException("An active or referenced process checkpoint requires recovery,not another Apply.");
        IGameProcessPolicyRuntimeParticipant? participant = null;
        try
        {
            token.ThrowIfCancellationRequested();
            // Missing adapters cancel the draft and publish that no setter was entered.
            if (transactions is null || factory is null)
            {
                current = CancelDraft();
                await PublishDurableCheckpointAsync(progress, durableCheckpoint, current,
                    "Process assignment unavailable:qualified Core transaction and native process transport are required. No setter was entered.");
                return current;
            }
            // RecordProposed binds and publishes the original during the transaction, before the
            // setter may run.
            participant = factory.Create(current, resource, process, retainedIdentity, RecordProposed);
            if (participant is null)
            {
                current = CancelDraft();
                await PublishDurableCheckpointAsync(progress, durableCheckpoint, current,
                    "The selected process assignment has no qualified transport;no setter was entered.");
                return current;
            }
            var expectedId = resource == GameProcessPolicyResource.Priority
                ? "game.process.priority-policy" : "game.process.cpu-set-policy";
            if (participant.Metadata.Id != expectedId || participant.ApplySetterEntered)
                throw new InvalidDataException("The process participant is rebound or already entered.");
            var outcome = await transactions.ApplyAsync(
                participant, factory.ObserveSystem(token), factory.Options, token);
            // If publishing the proposed original failed, proposed is set but not bound, so it is
            // bound here to keep the original for restore.
            if (proposed is not null && ExistingBackup(current, resource) is null)
                current = resource == GameProcessPolicyResource.Priority
                    ? planner.BindProcessPriorityBackup(current, proposed)
                    : planner.BindCpuSetPolicyBackup(current, proposed);
            if (!participant.ApplySetterEntered)
            {
                // Setter entry, not the transaction status, is the proof of assignment.
                current = CancelDraft();
                // Without setter entry, a missing report or any status outside these five throws,
                // because the metadata did not complete.
                var reported = outcome.TransactionPersisted && outcome.Transaction.Status
                    is TransactionStatus.NoChangesRequired or TransactionStatus.Rejected
                        or TransactionStatus.FailedBeforeMutation or TransactionStatus.CancelledAndRolledBack
                        or TransactionStatus.FailedAndRolledBack;
                if (!reported) throw new InvalidOperationException(
                    "The process transaction did not complete its required metadata;no process setter was entered.");
                await PublishDurableCheckpointAsync(progress, durableCheckpoint, current,
                    "The process policy was not assigned;its verified transaction outcome and original were preserved.");
                return current;
            }
            if (!outcome.AppliedAndRecorded || ExistingBackup(current, resource) is null)
            {
                // If the transaction rolled the entered setter back, or the immediate restore
                // succeeded, the resource is marked restored before the error is raised, so
                // recovery is not repeated.
                var transactionRolledBack = outcome.TransactionPersisted
                    && outcome.Transaction.Tweaks.Single().RollbackOutcome == StepOutcome.Succeeded;
                if (transactionRolledBack
                    || outcome.ImmediateRestore is { Status: RestoreStatus.Succeeded })
                    current = Ready();
                // Cancellation that ended in that rollback is raised as a cancellation, so the
                // run ends Cancelled instead of Failed.
                if (transactionRolledBack && token.IsCancellationRequested)
                    throw new OperationCanceledException(token);
                throw new InvalidOperationException(
                    "Process assignment or report publication failed;verified recovery progress and remaining obligations were preserved.");
            }
            current = resource == GameProcessPolicyResource.Priority
                ? planner.ActivateProcessPriorityPolicy(current)
                : planner.ActivateCpuSetPolicy(current);
            await PublishDurableCheckpointAsync(progress, durableCheckpoint, current,
                "The exact process assignment and its Core transaction report were verified.");
            return current;
        }
        catch (Exception exception)
        {
            // The catch also binds an unbound proposed original while monitoring, and cancels the
            // draft when no setter was entered.
            if (proposed is not null && ExistingBackup(current, resource) is null && current.State == GameModeProcessSessionState.Monitoring)
                current = resource == GameProcessPolicyResource.Priority
                    ? planner.BindProcessPriorityBackup(current, proposed)
                    : planner.BindCpuSetPolicyBackup(current, proposed);
            if (participant?.ApplySetterEntered != true && HasPending())
                current = CancelDraft();
            // Cancellation is wrapped without Fail, so the monitoring path treats it as
            // cancellation.
            if (exception is OperationCanceledException && token.IsCancellationRequested)
                throw new GameModeRecoveryCheckpointException(current, exception);
            throw new GameModeRecoveryCheckpointException(
                planner.Fail(current, DateTimeOffset.UtcNow, "Process policy execution or its durable metadata remains incomplete."),
                exception);
        }

        bool HasPending()
            => resource == GameProcessPolicyResource.Priority
                ? current.HasUnrestoredPriorityPolicy
                : current.HasUnrestoredCpuSetPolicy;

        Molds.Core.Gaming.GameModeProcessSession CancelDraft()
            => resource == GameProcessPolicyResource.Priority
                ? planner.CancelUnattemptedProcessPriorityPolicy(current)
                : planner.CancelUnattemptedCpuSetPolicy(current);

        Molds.Core.Gaming.GameModeProcessSession Ready()
            => resource == GameProcessPolicyResource.Priority
                ? planner.MarkProcessPriorityRestored(current)
                : planner.MarkCpuSetPolicyRestored(current);

        Molds.Core.Domain.BackupReference? ExistingBackup(
            Molds.Core.Gaming.GameModeProcessSession s, GameProcessPolicyResource r)
            => r == GameProcessPolicyResource.Priority ? s.ProcessPriorityBackup : s.CpuSetPolicyBackup;

        // Sets proposed before awaiting publication, so the binding fallbacks still see the
        // original if publishing throws.
        async System.Threading.Tasks.ValueTask RecordProposed(Molds.Core.Domain.BackupReference original)
        {
            proposed = original;
            current = await PublishProcessPolicyBackupAsync(current, resource, original, progress, durableCheckpoint);
        }
    }

    /// <summary>
    /// Dispatches only a recorded original through the Core restore
    /// transaction and verifies its report. A legacy checkpoint with no
    /// backup uses read-only classification with zero write dispatch.
    /// </summary>
    internal static async ValueTask<GameModeProcessSession> RestoreCoreProcessPolicyAsync(
        GameModeProcessSession session,
        GameProcessPolicyResource resource,
        IGameModeProcessPolicyTransactions? transactions,
        IGameProcessPolicyRuntimeFactory? factory,
        System.Diagnostics.Process process,
        SafeProcessHandle retainedIdentity,
        Func<GameModeProcessSession, GameModeProcessSession> legacyReadOnly,
        GameModeProcessScopeEndReason? observedScopeEnd = null)
    {
        session.Validate();
        // An undefined scope-end value is rejected before it can be recorded.
        if (observedScopeEnd is { } observed && !Enum.IsDefined(observed))
            throw new InvalidDataException("The acquired process scope end is unsupported.");
        var hasPending = resource switch
        {
            GameProcessPolicyResource.Priority => session.HasUnrestoredPriorityPolicy,
            GameProcessPolicyResource.CpuSets => session.HasUnrestoredCpuSetPolicy,
            _ => throw new InvalidDataException("Unsupported process policy.")
        };
        if (!hasPending) return session;

        // With a known scope end the native value is neither read nor written; the reason is
        // recorded.
        if (observedScopeEnd is { } endReason)
        {
            // The process scope ended, so the native value is not read or consumed.
            var scopePlanner = new GameModeProcessSessionPlanner();
            return resource == GameProcessPolicyResource.Priority
                ? scopePlanner.MarkProcessPriorityScopeEnded(session, endReason)
                : scopePlanner.MarkCpuSetScopeEnded(session, endReason);
        }

        var backup = resource == GameProcessPolicyResource.Priority
            ? session.ProcessPriorityBackup : session.CpuSetPolicyBackup;
        // Without a backup, the read-only restorer supplied by the caller decides the outcome.
        if (backup is null) return legacyReadOnly(session);
        if (transactions is null || factory is null)
            throw new InvalidOperationException(
                "The recorded Core process original requires its qualified runtime recovery transport;legacy fallback is not permitted.");
        // The participant's callback throws, so recovery can only use the recorded backup and
        // never capture a new one.
        var participant = factory.Create(
            session, resource, process, retainedIdentity,
            _ => throw new InvalidOperationException("Recovery cannot publish or invent a replacement original."))
            ?? throw new InvalidOperationException("The recorded process resource has no qualified recovery participant.");
        if (participant.Metadata.Id != backup.TweakId)
            throw new InvalidDataException("The recovery participant targets another resource.");
        var outcome = await transactions.RestoreAsync(
            participant, factory.ObserveSystem(CancellationToken.None), backup, CancellationToken.None);
        var planner = new GameModeProcessSessionPlanner();
        // Success marks the resource restored; when the report is unacknowledged, the checkpoint
        // exception still carries that restored mark with a Failed state.
        var ready = outcome.Restore.Status == RestoreStatus.Succeeded
            ? resource == GameProcessPolicyResource.Priority
                ? planner.MarkProcessPriorityRestored(session)
                : planner.MarkCpuSetPolicyRestored(session)
            : session;
        if (!outcome.RestoredAndRecorded)
            throw new GameModeRecoveryCheckpointException(
                planner.Fail(ready, DateTimeOffset.UtcNow, "Process recovery or its restore report remains incomplete."),
                new IOException("The exact process recovery report was not acknowledged."));
        return ready;
    }

    /// <summary>Describes the recorded recovery state of a process policy.</summary>
    internal static string DescribeProcessPolicyRecovery(
        GameModeProcessSession session,
        GameProcessPolicyResource resource)
    {
        session.Validate();
        var (endReason, restored) = resource switch
        {
            GameProcessPolicyResource.Priority => (session.ProcessPriorityScopeEndReason, session.ProcessPriorityRestored),
            GameProcessPolicyResource.CpuSets => (session.CpuSetScopeEndReason, session.CpuSetPolicyRestored),
            _ => throw new InvalidDataException("Unsupported process policy.")
        };
        // An ended scope takes precedence over the restored flag.
        if (endReason is not null)
            return "The recorded process scope ended;the original scalar was not read back or restored.";
        return restored
            ? "The recorded original process policy was read back and verified."
            : "The recorded process policy still requires recovery.";
    }

    /// <summary>
    /// Classifies live observation of a recorded process scope: null means the
    /// same process; ProcessIdReused means the ID now names a process with
    /// another start time.
    /// </summary>
    internal static GameModeProcessScopeEndReason? ClassifyRecordedProcessScopeEnd(
        GameModeProcessSession session, GameModeProcessObservation acquired)
    {
        session.Validate();
        acquired.Validate();
        // A different PID is an inconsistent observation rather than an ended scope, so it throws.
        if (acquired.ProcessId != session.ProcessId)
            throw new InvalidDataException("The acquired process ID is not the recorded selection.");
        // Same PID with another start time means the ID was reused, for example a recorded
        // 10:00:00 start against an observed 10:05:00.
        if (acquired.ProcessStartTimeUtc != session.ProcessStartTimeUtc)
            return GameModeProcessScopeEndReason.ProcessIdReused;
        if (!new GameModeProcessSessionPlanner().MatchesAttachedProcess(session, acquired))
            throw new InvalidDataException("The process path changed without evidence of an ended lifetime.");
        return null;
    }

    /// <summary>
    /// The waiting interval governs how often FindExactProcesses scans; the monitoring interval
    /// governs how often HasExited is checked while policies are active.
    /// </summary>
    private static readonly TimeSpan WaitingPollInterval = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan MonitoringPollInterval = TimeSpan.FromSeconds(1);
}
