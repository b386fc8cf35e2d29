using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.QualityOfLife;
using Molds.Platform.Windows.Registry;

namespace Molds.Tests.Platform;

/// <summary>
/// Tests for the first sign-in animation device policy and for the build gates that decide which
/// shell preferences are offered.
/// </summary>
public sealed class QualityOfLifeTweakTests
{
    private const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string ValueName = "EnableFirstLogonAnimation";

    [Fact]
    public async Task DevicePolicyIsAppliedVerifiedAndRestoredThroughTheEngines()
    {
        var registry = new MachinePolicy();
        // The last two delegates return null, so nothing blocks the tweak. The third test passes a
        // reason string in the first of them to block it.
        var tweak = WindowsFirstSignInAnimationPolicyFactory.CreateForTesting(
            registry.Capture, registry.Write, registry.RemoveEmptyKey, () => null!, () => null!);
        var backups = new MemoryBackupStore();

        var report = await new TweakTransactionEngine(backups).ExecuteAsync([tweak], Profile(), Consented());

        Assert.Equal(TransactionStatus.Succeeded, report.Status);
        // Apply writes DWORD 0 to a value that started absent.
        Assert.Equal(0, registry.Value.Value?.DWordValue);

        var restore = await new TweakRestoreEngine(backups).RestoreAsync(tweak, Profile(), report.Tweaks.Single().Backup!);

        Assert.Equal(RestoreStatus.Succeeded, restore.Status);
        // The value was absent before apply, so a successful restore removes it rather than
        // writing a saved number.
        Assert.False(registry.Value.Existed);
    }

    [Fact]
    public async Task LostWriteFailsVerificationAndTheTransactionIsRolledBack()
    {
        // With DropWrites the write is counted but the state is unchanged, so the read-back still
        // sees the absent value and verification fails.
        var registry = new MachinePolicy { DropWrites = true };
        var tweak = WindowsFirstSignInAnimationPolicyFactory.CreateForTesting(
            registry.Capture, registry.Write, registry.RemoveEmptyKey, () => null!, () => null!);

        var report = await new TweakTransactionEngine(new MemoryBackupStore()).ExecuteAsync([tweak], Profile(), Consented());

        Assert.Equal(TransactionStatus.FailedAndRolledBack, report.Status);
        Assert.Equal(StepOutcome.Failed, report.Tweaks.Single().VerificationOutcome);
        // Rollback leaves the policy as it was, with no value present.
        Assert.False(registry.Value.Existed);
    }

    [Fact]
    public async Task PendingQualificationBlocksBeforeAnyWrite()
    {
        var registry = new MachinePolicy();
        var tweak = WindowsFirstSignInAnimationPolicyFactory.CreateForTesting(
            registry.Capture, registry.Write, registry.RemoveEmptyKey,
            () => "Pending target-Windows qualification.", () => null!);

        var report = await new TweakTransactionEngine(new MemoryBackupStore()).ExecuteAsync([tweak], Profile(), Consented());

        Assert.NotEqual(TransactionStatus.Succeeded, report.Status);
        // Writes counts dropped writes too, so 0 proves the pending reason stopped the tweak
        // before any write was attempted.
        Assert.Equal(0, registry.Writes);
    }

    [Theory]
    [InlineData("windows11", 19045, false)]
    [InlineData("windows11", 22000, true)]
    [InlineData("chat", 22621, true)]
    [InlineData("chat", 22631, false)]
    [InlineData("classic-alt-tab", 22631, true)]
    [InlineData("classic-alt-tab", 26100, false)]
    public void BuildGatesOfferEachShellPreferenceOnlyOnItsReleases(string gate, int build, bool offered)
    {
        // Any gate name other than "windows11" or "chat" falls through to the classic Alt+Tab
        // check.
        Func<Version, string?> check = gate switch
        {
            "windows11" => WindowsQualityOfLifeSupport.GetWindows11UnsupportedReason,
            "chat" => WindowsQualityOfLifeSupport.GetLegacyTaskbarChatUnsupportedReason,
            _ => WindowsQualityOfLifeSupport.GetClassicAltTabUnsupportedReason,
        };
        // A null reason means offered. For example, the Windows 11 gate rejects 10.0.19045 but
        // offers 10.0.22000, and chat is offered at 22621 but not 22631.
        Assert.Equal(offered, check(new Version(10, 0, build)) is null);
    }

    private static ExecutionOptions Consented() => new() { Mode = ExecutionMode.Apply, AdvancedConsent = true };

    private static SystemProfile Profile() => new()
    {
        OperatingSystem = "Windows 11 Pro",
        OperatingSystemVersion = new Version(10, 0, 26100, 1),
        Architecture = "X64",
        IsElevated = true,
        CpuName = "Test CPU",
        LogicalProcessorCount = 8,
        PhysicalMemoryBytes = 16UL << 30,
    };

    /// <summary>One device policy value under an existing key, held in memory.</summary>
    private sealed class MachinePolicy
    {
        /// <summary>
        /// RemoveEmptyKey clears this whatever key it is given, since this fake holds a single key.
        /// </summary>
        public bool KeyExisted { get; private set; } = true;
        /// <summary>
        /// The value starts absent, with no kind and no data.
        /// </summary>
        public RegistryValueSnapshot Value { get; private set; } = new(false, null, null);
        public bool DropWrites { get; init; }
        public int Writes { get; private set; }

        public LocalMachineRegistryPreferenceState Capture() =>
            new([new LocalMachineRegistryKeyState(PolicyKey, KeyExisted, [new LocalMachineRegistryValueState(ValueName, Value)])]);

        public void Write(string key, string name, RegistryValueSnapshot value)
        {
            Writes++;
            // The write is counted before the drop check, so the count includes lost writes.
            if (DropWrites) return;
            KeyExisted = true;
            Value = value;
        }

        public void RemoveEmptyKey(string key) => KeyExisted = false;
    }

    private sealed class MemoryBackupStore : IBackupStore
    {
        /// <summary>
        /// The store is keyed by the reference from SaveAsync, so restore must pass back that same
        /// reference. Any other reference makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<BackupReference, BackupArtifact> _saved = [];

        public ValueTask<BackupReference> SaveAsync(Guid transactionId, BackupArtifact artifact, CancellationToken cancellationToken)
        {
            // LoadAndVerifyAsync here only looks the artifact up by reference and never checks the
            // digest field.
            var reference = new BackupReference(transactionId, artifact.TweakId, $"{transactionId:N}/{artifact.TweakId}.json", new string('0', 64));
            _saved[reference] = artifact;
            return ValueTask.FromResult(reference);
        }

        public ValueTask<BackupArtifact> LoadAndVerifyAsync(BackupReference reference, CancellationToken cancellationToken) =>
            ValueTask.FromResult(_saved[reference]);
    }
}
