using Microsoft.Win32.SafeHandles;
using Molds.Application.Gaming;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Gaming;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Processes;

namespace Molds.Tests.Platform;

public sealed class GamingSessionPolicyTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// With ownsHandle false, disposing never closes handle value 1.
    /// </summary>
    private static readonly SafeProcessHandle Retained = new(1, ownsHandle: false);

    /// <summary>
    /// A fresh Monitoring session with new ids and exact process identity verified.
    /// </summary>
    private static GameModeProcessSession Monitoring() => new()
    {
        SessionId = Guid.NewGuid(),
        DraftSessionId = Guid.NewGuid(),
        ProfileId = Guid.NewGuid(),
        ExecutablePath = Path.GetFullPath("game.exe"),
        ExecutableSha256 = new string('A', 64),
        CreatedAtUtc = Now,
        State = GameModeProcessSessionState.Monitoring,
        ProcessId = 42,
        ProcessStartTimeUtc = Now,
        AttachedAtUtc = Now.AddSeconds(1),
        ExactProcessIdentityVerified = true,
    };

    /// <summary>
    /// Rows: raised when the current class equals the recorded Normal. Refused when it is
    /// BelowNormal. RealTime is refused even from a matching original.
    /// </summary>
    [Theory]
    [InlineData(GameModeProcessPriorityClass.Normal, GameModeProcessPriorityClass.AboveNormal, true)]
    [InlineData(GameModeProcessPriorityClass.BelowNormal, GameModeProcessPriorityClass.AboveNormal, false)]
    [InlineData(GameModeProcessPriorityClass.Normal, GameModeProcessPriorityClass.RealTime, false)]
    public void Priority_is_raised_only_from_the_recorded_original_and_never_to_realtime(
        GameModeProcessPriorityClass current, GameModeProcessPriorityClass target, bool written)
    {
        var writes = new List<GameModeProcessPriorityClass>();

        // The reader returns the current class until a write, then the last written one, so any
        // read-back sees the write.
        void Apply() => WindowsGameModeProcessSessionRunner.ApplyPreparedPriority(
            GameModeProcessPriorityClass.Normal, target, () => writes.Count == 0 ? current : writes[^1], writes.Add);

        // A refused priority throws before the setter runs, so nothing is written.
        if (written) Apply();
        else Assert.Throws<ProcessPriorityAssignmentNotAttemptedException>(Apply);
        Assert.Equal(written ? [target] : [], writes);
    }

    /// <summary>
    /// Rows: the observed class still equals the applied AboveNormal, so Normal is written back.
    /// High was set elsewhere, so restore throws and leaves it.
    /// </summary>
    [Theory]
    [InlineData(GameModeProcessPriorityClass.AboveNormal, true)]
    [InlineData(GameModeProcessPriorityClass.High, false)]
    public void Priority_restore_writes_back_only_the_applied_value_its_live_assignment_owns(
        GameModeProcessPriorityClass observed, bool restored)
    {
        var planner = new GameModeProcessSessionPlanner();
        var prepared = planner.PrepareProcessPriorityPolicy(Monitoring(), GameModeProcessPriorityClass.Normal, GameModeProcessPriorityClass.AboveNormal);
        using var live = new GameProcessAssignmentScope(prepared, Retained);
        // Marks the priority setter as entered before activation.
        live.SetterEntered(prepared, GameProcessPolicyResource.Priority);
        var session = planner.ActivateProcessPriorityPolicy(prepared);
        var value = observed;

        void Restore() => WindowsGameModeProcessSessionRunner.RestorePreparedPriority(session, live, () => value, original => value = original);

        if (restored) Restore();
        else Assert.Throws<InvalidOperationException>(Restore);
        Assert.Equal(restored ? GameModeProcessPriorityClass.Normal : observed, value);
        // After either outcome, the scope no longer owns the priority resource.
        Assert.False(live.Owns(session, GameProcessPolicyResource.Priority));
    }

    [Fact]
    public async Task EcoQos_opt_out_is_published_before_its_write_and_restored_unless_changed_elsewhere()
    {
        var port = new FakeThrottling { State = new(0, 0) };
        var published = new List<(GameModeProcessSession Session, int Writes)>();
        // Each publish records the port's write count. A count of zero shows the original was
        // published before the write.
        var applied = await WindowsGameModeProcessSessionRunner.ApplyEcoQosOptOutAsync(
            Monitoring(), port, Retained, null, update => { published.Add((update.Session, port.Writes)); return ValueTask.CompletedTask; }, default);

        Assert.Equal(new GameModeProcessPowerThrottlingState(0, 0), published[0].Session.OriginalProcessPowerThrottling);
        Assert.Equal(0, published[0].Writes);
        Assert.True(port.State.ExecutionSpeedNeverThrottled);
        var restored = WindowsGameModeProcessSessionRunner.RestoreEcoQos(applied, port, Retained, null);
        Assert.True(restored.ProcessPowerThrottlingRestored);
        Assert.Equal(new GameModeProcessPowerThrottlingState(0, 0), port.State);
        var planner = new GameModeProcessSessionPlanner();
        // Complete refuses the session until throttling has been restored.
        Assert.Throws<InvalidDataException>(() => planner.Complete(applied, Now, 0));
        Assert.Equal(GameModeProcessSessionState.Completed, planner.Complete(restored, Now, 0).State);

        // A change made elsewhere after the opt-out. Restore keeps it and reports it as preserved.
        port.State = new(1, 1);
        var kept = WindowsGameModeProcessSessionRunner.RestoreEcoQos(applied, port, Retained, null);
        Assert.True(kept.ProcessPowerThrottlingExternalChangePreserved);
        Assert.Equal(new GameModeProcessPowerThrottlingState(1, 1), port.State);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Game_qos_policy_is_armed_before_creation_and_removed_when_it_does_not_verify(bool mismatch)
    {
        // With a mismatch, the fake creates the policy with Dscp 0 rather than 46, so verification
        // fails.
        var qos = new FakeQos { CreateMismatch = mismatch };
        var controller = new WindowsGameNetworkPolicyController(qos.RunAsync, () => true, () => Now);
        var session = Guid.NewGuid();
        var plan = controller.CreateMoldsGameTrafficPriorityPlan(Path.GetFullPath("game.exe"), session);
        var evidence = new List<GameModeNetworkAttemptEvidence>();

        var activation = await controller.ApplyAndVerifyWithCheckpointAsync(plan, session,
            item => { evidence.Add(item); return ValueTask.CompletedTask; }, default);

        // The armed evidence comes before the response evidence, one entry each.
        Assert.Equal([GameModeNetworkAttemptStage.DispatchArmed, GameModeNetworkAttemptStage.ResponseObserved], evidence.Select(item => item.Stage));
        Assert.Equal(!mismatch, activation.Activated);
        // A policy that fails verification is deleted, not left behind.
        Assert.Equal(mismatch, activation.PolicyDeletedAfterFailure);
        Assert.Equal(!mismatch, qos.Policy is not null);
    }

    /// <summary>
    /// Rows: without a recorded creation, the differing policy is left alone. With one, it is
    /// deleted and confirmed absent.
    /// </summary>
    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public async Task Game_qos_restore_removes_a_changed_policy_only_when_its_creation_was_recorded(bool creationRecorded, bool deleted)
    {
        var qos = new FakeQos();
        var controller = new WindowsGameNetworkPolicyController(qos.RunAsync, () => true, () => Now);
        var target = WindowsGameNetworkPolicyController.CreateTarget(Path.GetFullPath("game.exe"), Guid.NewGuid());
        // An existing policy with the target's name and path but Dscp 0.
        qos.Policy = (target.PolicyName, target.ApplicationPath, 0);

        var result = await controller.RestoreAndVerifyAsync(target, creationRecorded, default);

        Assert.Equal(deleted, result.PolicyDeleted && result.PolicyAbsentAfterRestore);
        Assert.Equal(!deleted, qos.Policy is not null);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Legacy_power_restore_reselects_the_original_only_while_the_temporary_plan_is_active(bool temporaryActive, bool external)
    {
        var original = Guid.NewGuid();
        var temporary = Guid.NewGuid();
        // The active scheme is either the temporary one or an unrelated third scheme.
        var port = new FakePower { Active = temporaryActive ? temporary : Guid.NewGuid(), Schemes = { original, temporary } };

        var result = new WindowsGamePowerPolicyController(port).RestoreAndVerify(original, temporary);

        // The temporary scheme is deleted in both cases. The original is reselected only when the
        // temporary one was still active.
        Assert.Equal(external, result.ExternalSchemePreserved);
        Assert.Equal(temporaryActive, port.Active == original);
        Assert.True(result.TemporarySchemeDeleted);
        Assert.DoesNotContain(temporary, port.Schemes);
    }

    [Fact]
    public void Performance_core_plan_targets_the_highest_class_and_assignment_is_refused_when_the_original_drifted()
    {
        WindowsCpuSetDescriptor Set(uint id, byte efficiency) => new()
        {
            Id = id, Group = 0, LogicalProcessorIndex = (byte)id, CoreIndex = (byte)id, EfficiencyClass = efficiency,
            SchedulingClass = 0, Parked = false, Allocated = false, AllocatedToTargetProcess = false, RealTime = false,
        };
        // Ids 256 and 257 have efficiency class 1, the highest, so they become the target. When
        // all ids share one class, there is nothing to prefer.
        WindowsCpuSetDescriptor[] hybrid = [Set(256, 1), Set(257, 1), Set(258, 0), Set(259, 0)];

        var plan = WindowsCpuSetPolicyController.CreatePlan(hybrid, [], hardAffinityRestriction: false);
        Assert.True(plan.CanApply);
        Assert.Equal([256u, 257u], plan.TargetDefaultCpuSetIds);
        Assert.False(WindowsCpuSetPolicyController.CreatePlan([Set(256, 0), Set(257, 0)], [], false).CanApply);

        var writes = 0;
        // The current assignment reads [258] while the recorded original is empty, so the
        // assignment is refused before the writer runs.
        Assert.Throws<CpuSetAssignmentNotAttemptedException>(() => WindowsCpuSetPolicyController.ApplyPreparedAssignment(
            [], plan.TargetDefaultCpuSetIds, () => [258u], () => false, () => hybrid, _ => writes++));
        Assert.Equal(0, writes);
    }

    /// <summary>
    /// Write calls entered before it counts the write and changes the state.
    /// </summary>
    private sealed class FakeThrottling : IProcessPowerThrottlingPort
    {
        public GameModeProcessPowerThrottlingState State { get; set; } = new(0, 0);
        public int Writes { get; private set; }

        public GameModeProcessPowerThrottlingState Read(SafeProcessHandle retained, int processId) => State;

        public void Write(SafeProcessHandle retained, int processId, GameModeProcessPowerThrottlingState state, Action entered)
        {
            entered();
            Writes++;
            State = state;
        }

        public bool SystemThrottlingOff() => false;
    }

    /// <summary>Answers the three NetQos scripts the controller sends for one Local Computer policy.</summary>
    private sealed class FakeQos
    {
        public bool CreateMismatch { get; init; }
        public (string Name, string Path, int Dscp)? Policy { get; set; }

        /// <summary>
        /// Routes by script prefix. Quoted takes the single-quoted argument after an option and
        /// throws if the option is missing. A query returns JSON only for the stored policy's name,
        /// otherwise "null".
        /// </summary>
        public ValueTask<WindowsCommandResult> RunAsync(string script, CancellationToken token)
        {
            string Quoted(string option) => script.Split(option + " '")[1].Split("'")[0];
            if (script.StartsWith("New-NetQosPolicy", StringComparison.Ordinal))
                Policy = (Quoted("-Name"), Quoted("-AppPathNameMatchCondition"), CreateMismatch ? 0 : 46);
            else if (script.StartsWith("Remove-NetQosPolicy", StringComparison.Ordinal))
                Policy = null;
            else if (Policy is { } policy && Quoted("-Name") == policy.Name)
                return Ok($$"""{"Path":{{System.Text.Json.JsonSerializer.Serialize(policy.Path)}},"Protocol":"Both","Profile":"All","Dscp":{{policy.Dscp}}}""");
            else
                return Ok("null");
            // New and Remove produce empty output.
            return Ok(string.Empty);
        }

        private static ValueTask<WindowsCommandResult> Ok(string output) => ValueTask.FromResult(new WindowsCommandResult(0, output, string.Empty));
    }

    private sealed class FakePower : IGamePowerNativePort
    {
        public Guid Active { get; set; }
        public HashSet<Guid> Schemes { get; } = [];

        public Guid ReadActiveScheme() => Active;
        public bool SchemeExists(Guid scheme) => Schemes.Contains(scheme);
        public uint SetActive(Guid scheme) { Active = scheme; return 0; }
        /// <summary>
        /// Deleting a missing scheme returns a nonzero code.
        /// </summary>
        public uint Delete(Guid scheme) => Schemes.Remove(scheme) ? 0u : 2u;
        /// <summary>
        /// The members below throw if called.
        /// </summary>
        public GamePowerNativeContext ReadContext(CancellationToken token) => throw new NotSupportedException();
        public PowerSchemeContentObservation ReadContent(Guid scheme, CancellationToken token) => throw new NotSupportedException();
        public string? ReadSecurity(Guid scheme, CancellationToken token) => throw new NotSupportedException();
        public uint WriteFriendlyName(Guid scheme, byte[] nullTerminatedUtf16) => throw new NotSupportedException();
        public uint WriteAcIndex(Guid scheme, Guid subgroup, Guid setting, uint value) => throw new NotSupportedException();
        public uint Duplicate(nint rootPowerKey, in Guid source, ref nint destination) => throw new NotSupportedException();
        public bool AcValueAllowed(Guid subgroup, Guid setting, uint value) => throw new NotSupportedException();
    }
}
