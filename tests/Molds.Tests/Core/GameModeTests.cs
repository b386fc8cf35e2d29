using Molds.Core.Gaming;

namespace Molds.Tests.Core;

public sealed class GameModeTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Named_presets_carry_exactly_their_own_modes_and_only_custom_carries_any_combination()
    {
        var profileId = Guid.NewGuid();
        // Every named preset must detect back to its own id from its three modes. Only the
        // MoldsPerformanceAc power mode requests power targets.
        foreach (var preset in GameModePresetCatalog.CreateDefinitions().Where(definition => !definition.IsCustom))
        {
            var settings = GameModePresetCatalog.CreateSettings(profileId, preset.Id, Now);
            Assert.Equal(preset.Id, GameModePresetCatalog.DetectPresetId(settings.CpuSetPolicyMode, settings.PowerPolicyMode, settings.NetworkPolicyMode));
            var intent = GameModePresetCatalog.CreateIntent(settings);
            Assert.Equal(preset.PowerPolicyMode == GameModePowerPolicyMode.MoldsPerformanceAc, intent.RequestedPowerTargets.Count > 0);
        }

        // Changing one mode of a named preset leaves PresetId naming that preset. Validate refuses
        // it until the id is Custom, which is also what detection returns for the mix.
        var edited = GameModePresetCatalog.CreateSettings(profileId, GameModePresetIds.SupervisedBaseline, Now)
            with { NetworkPolicyMode = GameModeNetworkPolicyMode.MoldsGameTrafficPriority };
        Assert.Throws<InvalidDataException>(edited.Validate);
        Assert.Equal(GameModePresetIds.Custom, GameModePresetCatalog.DetectPresetId(edited.CpuSetPolicyMode, edited.PowerPolicyMode, edited.NetworkPolicyMode));
        (edited with { PresetId = GameModePresetIds.Custom }).Validate();
    }

    [Fact]
    public void Benchmark_evidence_matches_only_the_current_frozen_variant_definitions()
    {
        var intents = GameModePresetCatalog.CreateBenchmarkIntents();

        Assert.True(GameModePresetBenchmarkConfigurationRules.MatchCurrentDefinitions(intents));
        // The hash is recomputed after changing Revision, so each intent stays self-consistent.
        // The mismatch then comes from the revision alone, not from a stale hash.
        var stale = intents.Select(intent => intent with { Revision = intent.Revision + "-old" }).ToArray();
        stale = [.. stale.Select(intent => intent with { SemanticSha256 = GameModeBundleIdentity.HashIntent(intent) })];
        Assert.False(GameModePresetBenchmarkConfigurationRules.MatchCurrentDefinitions(stale));
    }

    [Fact]
    public void Recovery_journal_accepts_the_planner_timeline_and_refuses_a_checkpoint_that_contradicts_its_event()
    {
        var waiting = new GameModeProcessSession
        {
            SessionId = Guid.NewGuid(),
            DraftSessionId = Guid.NewGuid(),
            ProfileId = Guid.NewGuid(),
            ExecutablePath = Path.GetFullPath("game.exe"),
            ExecutableSha256 = new string('A', 64),
            CreatedAtUtc = Now,
            State = GameModeProcessSessionState.WaitingForProcess,
        };
        var monitoring = waiting with
        {
            State = GameModeProcessSessionState.Monitoring,
            ProcessId = 42,
            ProcessStartTimeUtc = Now,
            AttachedAtUtc = Now.AddSeconds(1),
            ExactProcessIdentityVerified = true,
        };
        var planner = new GameModeRecoveryJournalPlanner();

        // Steps follow a real run: armed while waiting, checkpoint on attach, interrupted, then
        // recovered after a verified restore.
        var journal = planner.CreateArmedJournal(waiting, Now);
        journal = planner.RecordProcessSession(journal, monitoring, Now.AddSeconds(1), "Attached.");
        journal = planner.MarkInterrupted(journal, Now.AddSeconds(2), "Monitor stopped.");
        journal = planner.RecoverAfterVerifiedRestore(journal, Now.AddSeconds(3), "Nothing to restore.");

        Assert.True(journal.IsTerminal);
        Assert.Equal(GameModeRecoveryJournalState.Recovered, journal.State);
        // Sets the checkpoint's StateAfter back to WaitingForProcess, contrary to the attach it
        // records. Validate must refuse this even though the journal is terminal.
        var forged = journal with
        {
            Entries = [.. journal.Entries.Select(entry => entry.EventType == GameModeRecoveryJournalEventType.ExactProcessCheckpointSaved
                ? entry with { StateAfter = GameModeRecoveryJournalState.WaitingForProcess }
                : entry)],
        };
        Assert.Throws<InvalidDataException>(forged.Validate);
    }
}
