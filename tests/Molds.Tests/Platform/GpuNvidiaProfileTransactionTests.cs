using Molds.Core.Gpu;
using Molds.Platform.Windows.Gpu;
using Disposition = Molds.Platform.Windows.Gpu.WindowsNvidiaProfileService.NvidiaProfileLifetimeFailureRecoveryDisposition;

namespace Molds.Tests.Platform;

public sealed class GpuNvidiaProfileTransactionTests
{
    private const string Worker = WindowsNvidiaProfileTransactionWorker.CommandSwitch;

    /// <summary>
    /// Arguments without the worker switch are left to normal startup: not handled, exit code 0.
    /// Every line that carries the switch is handled and exits 64, whether its request id is well
    /// formed, malformed or missing.
    /// </summary>
    [Theory]
    [InlineData(new string[0], false, 0)]
    [InlineData(new[] { "--theme", "dark" }, false, 0)]
    [InlineData(new[] { Worker, "apply", "laptop", "0123456789abcdef0123456789abcdef" }, true, 64)]
    [InlineData(new[] { Worker, "apply-smart", "laptop", "0123456789abcdef0123456789abcdef" }, true, 64)]
    [InlineData(new[] { Worker, "restore", "none", "not-a-request-id" }, true, 64)]
    [InlineData(new[] { Worker, "restore", "none" }, true, 64)]
    public void The_worker_command_line_runs_only_allowlisted_requests(string[] arguments, bool handled, int exitCode)
    {
        Assert.Equal(handled, WindowsNvidiaProfileTransactionWorker.TryRunCommand(arguments, out var code));
        Assert.Equal(exitCode, code);
    }

    [Theory]
    // Resumed, quiesced and permitted: the import may be rolled back with another Inspector run.
    [InlineData(true, true, true, true, false, true, nameof(Disposition.RollbackAllowed))]
    // Never resumed and cleaned up before resume: reconcile read-only, no rollback.
    [InlineData(false, false, true, true, true, false, nameof(Disposition.ReconcileWithoutRollback))]
    // Resumed but the job was not proven empty: no further Inspector run.
    [InlineData(true, true, false, false, false, false, nameof(Disposition.RecoveryRequiredWithoutFurtherNpi))]
    // Contradictory evidence (executed without resume, rollback granted) fails closed.
    [InlineData(false, true, false, true, false, true, nameof(Disposition.RecoveryRequiredWithoutFurtherNpi))]
    public void A_failed_inspector_lifetime_permits_rollback_only_with_complete_proof(
        bool resumed, bool mayHaveExecuted, bool quiescent, bool followUpSafe, bool preResumeCleanup, bool rollbackPermitted,
        string expected)
    {
        // Only the flags vary between rows; the status is always ExitedWithFailure, the case that
        // needs a recovery decision.
        var lifetime = new NvidiaProfileInspectorProcessLifetimeResult
        {
            Status = NvidiaProfileInspectorProcessLifetimeStatus.ExitedWithFailure,
            ProcessResumed = resumed,
            ProcessMayHaveExecuted = mayHaveExecuted,
            ProcessTreeQuiescenceVerified = quiescent,
            FollowUpNpiOperationSafe = followUpSafe,
            PreResumeCleanupVerified = preResumeCleanup,
            RollbackPermitted = rollbackPermitted,
            Detail = "synthetic",
        };

        // Compared by name so the expected disposition can travel in InlineData as a string.
        Assert.Equal(expected, WindowsNvidiaProfileService.ClassifyLifetimeFailureRecoveryDisposition(lifetime).ToString());
    }

    [Fact]
    public void The_smart_plan_serializes_to_its_pinned_import_bytes()
    {
        var definition = NvidiaProfilePlanDefinitions.SharedGlobalBase;
        // The plan is built straight from SharedGlobalBase with its own fingerprint, so the pinned
        // values below depend only on those settings and on the serializer.
        var plan = new NvidiaProfileCompiledPlan(
            NvidiaProfilePlanId.SmartDesktop,
            NvidiaProfileRequestedTier.Smart,
            NvidiaProfileDeviceClass.Desktop,
            definition,
            definition.Settings.Select(static s => new NvidiaProfileCompiledSetting(s.SettingId, s.KnownName, s.ValueType, s.DwordValue, s.VerifiedMeaning)),
            NvidiaProfilePlanCompiler.ComputeContentFingerprintSha256(definition),
            NvidiaProfilePlanDefinitions.Policy);

        var serialized = NvidiaNipProfileSerializer.Serialize(plan);

        Assert.True(serialized.Succeeded, serialized.Detail);
        // Length and SHA-256 are pinned together; any change to the settings or to the
        // serializer's output, even one byte, must update both on purpose.
        Assert.Equal(367, serialized.NipByteLength);
        Assert.Equal("C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD", serialized.NipSha256);
    }

    [Theory]
    // No ownership document: SMART is offered unless the live values already equal it.
    [InlineData(false, null, "", "1", "", NvidiaFirstReleaseProfileDetectionStatus.OriginalUnowned)]
    [InlineData(false, null, "", "2", "", NvidiaFirstReleaseProfileDetectionStatus.SmartMatchedExternally)]
    // Active SMART ownership restores only while live equals the applied snapshot exactly.
    [InlineData(true, NvidiaProfileTransactionLifecycle.Active, WindowsNvidiaProfileService.SmartDesktopProfileId, "2", "2", NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable)]
    [InlineData(true, NvidiaProfileTransactionLifecycle.Active, WindowsNvidiaProfileService.SmartDesktopProfileId, "3", "2", NvidiaFirstReleaseProfileDetectionStatus.ChangedExternally)]
    // Owned historical profile: restore before SMART.
    [InlineData(true, NvidiaProfileTransactionLifecycle.Active, "molds", "1", "1", NvidiaFirstReleaseProfileDetectionStatus.LegacyActiveRestorable)]
    // An interrupted transaction only offers recovery.
    [InlineData(true, NvidiaProfileTransactionLifecycle.Applying, WindowsNvidiaProfileService.SmartDesktopProfileId, "2", "2", NvidiaFirstReleaseProfileDetectionStatus.RecoveryRequired)]
    public void First_release_detection_offers_smart_restore_or_recovery_from_exact_ownership(
        bool owned, NvidiaProfileTransactionLifecycle? lifecycle, string ownedProfileId, string live, string applied,
        NvidiaFirstReleaseProfileDetectionStatus expected)
    {
        // An empty string means the setting is absent altogether, not present with an empty value.
        static NvidiaProfileStateSnapshot Snapshot(string value) => new(
            string.IsNullOrEmpty(value)
                ? new Dictionary<uint, NvidiaProfileSettingState>()
                : new Dictionary<uint, NvidiaProfileSettingState> { [0x1057EB71] = new(0x1057EB71, "Dword", value) });

        // GPU, observation and completeness are all true, so only ownership, lifecycle and the
        // snapshots decide the status. MoldsDesired follows the applied value, so an owned profile
        // always wanted exactly what it applied.
        var result = NvidiaFirstReleaseProfileProjection.Project(new NvidiaFirstReleaseProfileProjectionInput(
            HasNvidiaGpu: true,
            ObservationAvailable: true,
            ObservationIsComplete: true,
            OwnershipRootPresent: owned,
            OwnershipStateValid: owned,
            OwnedProfileId: ownedProfileId,
            Lifecycle: lifecycle,
            Current: Snapshot(live),
            Applied: Snapshot(applied),
            SmartDesired: Snapshot("2"),
            MoldsDesired: Snapshot(applied),
            DetectionBackend: NvidiaFirstReleaseProfileDetectionBackend.CurrentKnownTypeCandidate,
            SanitizedDetailCode: "synthetic"));

        Assert.Equal(expected, result.Status);
        // The offered actions follow the status alone: SMART only from OriginalUnowned, restore
        // only from the two restorable states, and an active SMART plan id only for
        // SmartActiveRestorable.
        Assert.Equal(expected == NvidiaFirstReleaseProfileDetectionStatus.OriginalUnowned, result.CanApplySmart);
        Assert.Equal(expected is NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable
            or NvidiaFirstReleaseProfileDetectionStatus.LegacyActiveRestorable, result.CanRestoreOriginal);
        Assert.Equal(expected == NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable
            ? (NvidiaProfilePlanId?)NvidiaProfilePlanId.SmartDesktop : null, result.ActiveSmartPlanId);
    }
}
