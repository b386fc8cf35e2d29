using Molds.Core.Gaming;
using Molds.Platform.Windows.Gaming;

namespace Molds.Tests.Platform;

public sealed class GamingPlayBoostEngineTests
{
    private static readonly string Game = Path.GetFullPath("game.exe");
    /// <summary>
    /// The image options key for game.exe, under the root the engine uses.
    /// </summary>
    private static readonly string PerfOptions = PlayBoostEngine.ImageOptionsRoot + @"game.exe\PerfOptions";

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Launch_priority_is_journaled_before_it_is_written_and_only_molds_values_are_removed(bool changedElsewhere)
    {
        var registry = new MemoryRegistry();
        var journal = new MemoryJournal();
        // The power and process ports throw on any call, so launch reconciliation must use only
        // the registry and the journal.
        var engine = new PlayBoostEngine(registry, journal, new Unused(), new Unused());
        // Checked on every registry write. The journal must already hold exactly one launch entry,
        // which proves the entry is saved before the value is written.
        registry.OnWrite = () => Assert.Single(journal.Saved.Launch);

        Assert.All(engine.ReconcileLaunchBoosts([Game], []), outcome => Assert.True(outcome.Applied));
        Assert.Equal("3", registry.Values[(PerfOptions, "CpuPriorityClass")]);
        Assert.True(engine.HasOutstandingChanges);
        // Simulates another tool changing the value after the engine wrote it.
        if (changedElsewhere) registry.Values[(PerfOptions, "CpuPriorityClass")] = "1";

        // An empty list withdraws every launch boost.
        engine.ReconcileLaunchBoosts([], []);

        Assert.False(engine.HasOutstandingChanges);
        // An unchanged value is deleted and its empty key removed. A value changed elsewhere is
        // kept, together with its key.
        Assert.Equal(changedElsewhere, registry.Keys.Contains(PerfOptions));
        Assert.Equal(changedElsewhere ? ["CpuPriorityClass"] : [], registry.Values.Keys.Select(key => key.Name));
    }

    [Fact]
    public void Saved_balanced_settings_without_switches_read_the_balanced_preset()
    {
        // JSON with only a Mode. Normalize must fill every switch from the balanced preset.
        var settings = System.Text.Json.JsonSerializer.Deserialize<PlayBoostSettings>($"{{\"Mode\":{(int)PlayBoostMode.Balanced}}}")!.Normalize();

        Assert.Equal(PlayBoostMode.Balanced, settings.Mode);
        Assert.Equal(PlayBoostIds.All.Select(id => PlayBoostPresets.Balanced[id]), PlayBoostIds.All.Select(id => settings.Switches[id]));
    }

    private sealed class MemoryRegistry : IPlayBoostRegistryPort
    {
        public HashSet<string> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tuple keys use default string equality, so value lookups are case-sensitive while Keys
        /// is not.
        /// </summary>
        public Dictionary<(string Key, string Name), string> Values { get; } = [];
        public Action? OnWrite { get; set; }

        public bool KeyExists(string keyPath) => Keys.Contains(keyPath);
        public void CreateKey(string keyPath) => Keys.Add(keyPath);

        /// <summary>
        /// Removes the key only when it holds no values and no subkeys.
        /// </summary>
        public void DeleteKeyIfEmpty(string keyPath)
        {
            if (!Values.Keys.Any(key => key.Key == keyPath) && !Keys.Any(key => key.StartsWith(keyPath + @"\", StringComparison.OrdinalIgnoreCase)))
                Keys.Remove(keyPath);
        }

        /// <summary>
        /// Every present value reads back as a DWord.
        /// </summary>
        public (bool Exists, string Kind, string Data) Read(string keyPath, string valueName)
            => Values.TryGetValue((keyPath, valueName), out var data) ? (true, "DWord", data) : (false, null!, null!);

        public void Write(string keyPath, string valueName, string kind, string data)
        {
            OnWrite?.Invoke();
            Values[(keyPath, valueName)] = data;
        }

        public void Delete(string keyPath, string valueName) => Values.Remove((keyPath, valueName));
    }

    private sealed class MemoryJournal : IPlayBoostJournalStore
    {
        public PlayBoostJournal Saved { get; private set; } = new();

        /// <summary>
        /// Load and Save copy the three lists, so the engine's edits reach Saved only through Save.
        /// </summary>
        public PlayBoostJournal Load() => Saved with { Launch = [.. Saved.Launch], Background = [.. Saved.Background], PowerIndexes = [.. Saved.PowerIndexes] };
        public void Save(PlayBoostJournal journal) => Saved = journal with { Launch = [.. journal.Launch], Background = [.. journal.Background], PowerIndexes = [.. journal.PowerIndexes] };
    }

    /// <summary>
    /// Every member throws, so any use of the power or process ports fails the test.
    /// </summary>
    private sealed class Unused : IPlayBoostPowerPort, IPlayBoostProcessPort
    {
        public Guid? ActiveScheme() => throw new NotSupportedException();
        public string FriendlyName(Guid scheme) => throw new NotSupportedException();
        public uint? ReadAcValue(Guid scheme, Guid subgroup, Guid setting) => throw new NotSupportedException();
        public bool IsInRange(Guid subgroup, Guid setting, uint value) => throw new NotSupportedException();
        public bool WriteAcValue(Guid scheme, Guid subgroup, Guid setting, uint value) => throw new NotSupportedException();
        public bool Reapply(Guid scheme) => throw new NotSupportedException();
        public IDisposable HoldPlatformAwake(string reason) => throw new NotSupportedException();
        public IReadOnlyList<uint> EfficiencyCpuSetIds() => throw new NotSupportedException();
        public IReadOnlyList<PlayBoostProcessInfo> EnumerateSessionProcesses() => throw new NotSupportedException();
        public bool TryReadState(int processId, long creationTimeUtcTicks, out IReadOnlyList<uint> cpuSetIds, out uint priorityClass) => throw new NotSupportedException();
        public bool TrySetState(int processId, long creationTimeUtcTicks, IReadOnlyList<uint> cpuSetIds, uint? priorityClass) => throw new NotSupportedException();
        public int TrimWorkingSets(IEnumerable<PlayBoostProcessInfo> processes) => throw new NotSupportedException();
        public (bool Reclaimed, string Detail) PurgeStandbyList() => throw new NotSupportedException();
        public ulong AvailablePhysicalBytes() => throw new NotSupportedException();
    }
}
