using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Processes of the signed-in session, their default CPU Sets and priority, working-set trimming
/// and the standby-list purge. Every call on a process first checks its creation time, so a
/// reused process id is never touched.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsPlayBoostProcessPort : IPlayBoostProcessPort
{
    private const uint ProcessSetQuota = 0x0100;
    private const uint ProcessSetInformation = 0x0200;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint ProcessSetLimitedInformation = 0x2000;
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;

    /// <summary>
    /// Returns the CPU Set ids of the lowest efficiency class, in ascending order. For example,
    /// sets with classes 1, 1, 0, 0 give the ids of the two class-0 sets.
    /// </summary>
    public IReadOnlyList<uint> EfficiencyCpuSetIds()
    {
        using var self = Open(Environment.ProcessId, ProcessQueryLimitedInformation)
            ?? throw new Win32Exception(Marshal.GetLastPInvokeError(), "The MOLDS process could not be opened.");
        var sets = new WindowsGameProcessPolicyNativePort().ReadTopology(self);
        var classes = sets.Select(static set => set.EfficiencyClass).Distinct().ToArray();
        // A single class means there are no efficiency cores to tell apart, so an empty list is
        // returned.
        if (classes.Length < 2) return [];
        var lowest = classes.Min();
        return sets.Where(set => set.EfficiencyClass == lowest).Select(static set => set.Id).Order().ToArray();
    }

    public IReadOnlyList<PlayBoostProcessInfo> EnumerateSessionProcesses()
    {
        // Only processes in this process's session are listed.
        if (!ProcessIdToSessionId((uint)Environment.ProcessId, out var session))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "The current session could not be read.");
        var result = new List<PlayBoostProcessInfo>();
        foreach (var (processId, _, exeFile) in SnapshotProcesses())
        {
            // Id 0 is skipped, as is any process that has exited or whose session cannot be read.
            if (processId == 0 || !ProcessIdToSessionId(processId, out var processSession) || processSession != session) continue;
            using var handle = Open(unchecked((int)processId), ProcessQueryLimitedInformation);
            // The creation time is stored with the id so that later calls can reject a reused id.
            if (handle is null || CreationTicks(handle) is not { } ticks) continue;
            result.Add(new PlayBoostProcessInfo(unchecked((int)processId), ticks, exeFile));
        }

        return result;
    }

    /// <summary>Every process of one Toolhelp snapshot: its id, its parent's id and its image name.</summary>
    internal static IReadOnlyList<(uint ProcessId, uint ParentProcessId, string ExeFile)> SnapshotProcesses()
    {
        var processes = new List<(uint, uint, string)>();
        // Flag 0x2 asks for a snapshot of processes; -1 is the invalid handle.
        var snapshot = CreateToolhelp32Snapshot(0x2, 0);
        if (snapshot == -1) throw new Win32Exception(Marshal.GetLastPInvokeError(), "The process snapshot could not be taken.");
        try
        {
            // Size must be set before the first call, or Process32FirstW fails.
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                processes.Add((entry.ProcessId, entry.ParentProcessId, entry.ExeFile));
        }
        finally
        {
            CloseHandle(snapshot);
        }

        return processes;
    }

    public bool TryReadState(int processId, long creationTimeUtcTicks, out IReadOnlyList<uint> cpuSetIds, out uint priorityClass)
    {
        // Whenever false is returned, the out values are an empty list and 0.
        cpuSetIds = [];
        priorityClass = 0;
        using var handle = OpenExact(processId, creationTimeUtcTicks, ProcessQueryLimitedInformation);
        if (handle is null) return false;
        try
        {
            var value = new WindowsGameProcessPolicyNativePort().ReadValue(handle, GameProcessPolicyResource.CpuSets);
            var priority = GetPriorityClass(handle);
            // Zero means GetPriorityClass failed. A Win32Exception from either read also gives
            // false.
            if (priority == 0) return false;
            cpuSetIds = value.CpuSets;
            priorityClass = priority;
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public bool TrySetState(int processId, long creationTimeUtcTicks, IReadOnlyList<uint> cpuSetIds, uint? priorityClass)
    {
        ArgumentNullException.ThrowIfNull(cpuSetIds);
        using var handle = OpenExact(processId, creationTimeUtcTicks,
            ProcessQueryLimitedInformation | ProcessSetLimitedInformation | (priorityClass is null ? 0 : ProcessSetInformation));
        if (handle is null) return false;
        var ids = cpuSetIds.ToArray();
        // CPU Sets are applied first. If that fails the priority is not touched; if the priority
        // fails, the CPU Sets stay changed.
        return SetProcessDefaultCpuSets(handle, ids, (uint)ids.Length)
            && (priorityClass is not { } priority || SetPriorityClass(handle, priority));
    }

    public int TrimWorkingSets(IEnumerable<PlayBoostProcessInfo> processes)
    {
        ArgumentNullException.ThrowIfNull(processes);
        var trimmed = 0;
        foreach (var process in processes)
        {
            // Processes that have exited, or whose id now belongs to another process, are skipped
            // and not counted.
            using var handle = OpenExact(process.ProcessId, process.CreationTimeUtcTicks, ProcessQueryLimitedInformation | ProcessSetQuota);
            // (SIZE_T)-1 for both limits asks Windows to empty the working set.
            if (handle is not null && SetProcessWorkingSetSizeEx(handle, -1, -1, 0)) trimmed++;
        }

        // This counts the processes actually trimmed, not those passed in.
        return trimmed;
    }

    public (bool Reclaimed, string Detail) PurgeStandbyList()
    {
        // Without the privilege enabled on this token, the purge is not attempted.
        if (!EnablePrivilege("SeProfileSingleProcessPrivilege"))
            return (false, "The standby list was not purged: MOLDS needs administrator rights for it.");
        var command = MemoryPurgeStandbyList;
        var status = NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
        // NTSTATUS 0 is success; any other status shows as eight hex digits, so a status of 5
        // prints as 0x00000005.
        return status == 0
            ? (true, "The standby list was purged.")
            : (false, $"The standby list was not purged (NTSTATUS 0x{status:X8}).");
    }

    public ulong AvailablePhysicalBytes()
    {
        // Length must be set before the call.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        return GlobalMemoryStatusEx(ref status)
            ? status.AvailablePhysical
            : throw new Win32Exception(Marshal.GetLastPInvokeError(), "The memory status could not be read.");
    }

    private static SafeProcessHandle? OpenExact(int processId, long creationTimeUtcTicks, uint access)
    {
        var handle = Open(processId, access);
        // A handle whose process started at another time belongs to a reused id; it is closed and
        // null is returned.
        if (handle is not null && CreationTicks(handle) == creationTimeUtcTicks) return handle;
        handle?.Dispose();
        return null;
    }

    private static SafeProcessHandle? Open(int processId, uint access)
    {
        // A failed open gives an invalid handle. It is disposed here, so callers test only for
        // null.
        var handle = OpenProcess(access, false, (uint)processId);
        if (!handle.IsInvalid) return handle;
        handle.Dispose();
        return null;
    }

    private static long? CreationTicks(SafeProcessHandle handle)
        => GetProcessTimes(handle, out var created, out _, out _, out _) ? DateTime.FromFileTimeUtc(created).Ticks : null;

    private static bool EnablePrivilege(string name)
    {
        // 0x0020 | 0x0008 are TOKEN_ADJUST_PRIVILEGES and TOKEN_QUERY; attribute 0x2 below is
        // SE_PRIVILEGE_ENABLED.
        if (!OpenProcessToken(GetCurrentProcess(), 0x0020 | 0x0008, out var token)) return false;
        try
        {
            if (!LookupPrivilegeValueW(null, name, out var luid)) return false;
            var privileges = new TokenPrivileges { Count = 1, Luid = luid, Attributes = 0x2 };
            // AdjustTokenPrivileges returns true even when the privilege is not held, leaving
            // ERROR_NOT_ALL_ASSIGNED as the last error, so both are checked.
            return AdjustTokenPrivileges(token, false, ref privileges, 0, 0, 0) && Marshal.GetLastPInvokeError() == 0;
        }
        finally
        {
            // Closing the token handle does not undo the change: the privilege stays enabled for
            // the process.
            CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        /// <summary>
        /// This field is pointer-sized, so the struct layout differs between 32-bit and 64-bit
        /// processes.
        /// </summary>
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        /// <summary>
        /// 260 characters is MAX_PATH, the size of the name buffer in PROCESSENTRY32W.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    /// <summary>
    /// Pack 4 keeps the LUID at offset 4, as in TOKEN_PRIVILEGES, with no padding after Count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetPriorityClass(SafeProcessHandle process);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetPriorityClass(SafeProcessHandle process, uint priorityClass);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessDefaultCpuSets(SafeProcessHandle process, uint[] cpuSetIds, uint count);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessWorkingSetSizeEx(SafeProcessHandle process, nint minimum, nint maximum, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AdjustTokenPrivileges(nint token, [MarshalAs(UnmanagedType.Bool)] bool disableAll, ref TokenPrivileges state, uint length, nint previous, nint returned);

    [DllImport("ntdll.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int NtSetSystemInformation(int informationClass, ref int information, int length);
}
