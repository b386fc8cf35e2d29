/*
 * Declares the four ports the PlayBoost feature drives. The registry port handles keys and
 * string-typed values, and the journal store loads and saves. The power port reads and writes
 * scheme AC values with a range check and can hold the platform awake. The process port controls
 * CPU sets, priority class, working-set trimming, standby list purging and available memory.
 * Processes are addressed by id together with creation time in UTC ticks.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

public interface IPlayBoostRegistryPort
{
    bool KeyExists(string keyPath);

    void CreateKey(string keyPath);

    void DeleteKeyIfEmpty(string keyPath);

    (bool Exists, string Kind, string Data) Read(string keyPath, string valueName);

    void Write(string keyPath, string valueName, string kind, string data);

    void Delete(string keyPath, string valueName);
}

public interface IPlayBoostJournalStore
{
    PlayBoostJournal Load();

    void Save(PlayBoostJournal journal);
}

public interface IPlayBoostPowerPort
{
    Guid? ActiveScheme();

    string FriendlyName(Guid scheme);

    uint? ReadAcValue(Guid scheme, Guid subgroup, Guid setting);

    bool IsInRange(Guid subgroup, Guid setting, uint value);

    bool WriteAcValue(Guid scheme, Guid subgroup, Guid setting, uint value);

    bool Reapply(Guid scheme);

    /// <summary>
    /// The hold is returned as an IDisposable, so its lifetime is bounded by disposal.
    /// </summary>
    IDisposable HoldPlatformAwake(string reason);
}

public interface IPlayBoostProcessPort
{
    IReadOnlyList<uint> EfficiencyCpuSetIds();

    IReadOnlyList<PlayBoostProcessInfo> EnumerateSessionProcesses();

    /// <summary>
    /// Takes creation time with the id, so the call names one process instance rather than any
    /// process holding that id.
    /// </summary>
    bool TryReadState(int processId, long creationTimeUtcTicks,
        out IReadOnlyList<uint> cpuSetIds, out uint priorityClass);

    /// <summary>
    /// cpuSetIds is always passed, while priorityClass is nullable.
    /// </summary>
    bool TrySetState(int processId, long creationTimeUtcTicks,
        IReadOnlyList<uint> cpuSetIds, uint? priorityClass);

    int TrimWorkingSets(IEnumerable<PlayBoostProcessInfo> processes);

    (bool Reclaimed, string Detail) PurgeStandbyList();

    ulong AvailablePhysicalBytes();
}
