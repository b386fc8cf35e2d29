using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Native process transport for the game-session priority and default CPU Set policies: process
/// identity (id, creation time, image path and its SHA-256, kernel sequence number), priority class
/// and default CPU Sets through kernel32, and the system CPU Set topology.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsGameProcessPolicyNativePort : IWindowsGameProcessPolicyPort
{
    private const uint ProcessSetInformation = 0x0200;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint ProcessSetLimitedInformation = 0x2000;
    private const int ErrorInsufficientBuffer = 122;
    private const int ProcessSequenceNumberClass = 92;
    /// <summary>
    /// Each topology record must be at least this many bytes before its fields are read.
    /// </summary>
    private const int CpuSetInformationSize = 32;

    private readonly object _hashSync = new();
    /// <summary>
    /// This caches a single entry, the last image hashed. Hashing another path replaces it.
    /// </summary>
    private (string Path, long Length, DateTime WrittenUtc, string Sha256)? _hashed;

    public NativeGameProcessIdentity ReadIdentity(SafeProcessHandle handle, CancellationToken token)
    {
        Usable(handle);
        token.ThrowIfCancellationRequested();
        var processId = GetProcessId(handle);
        // GetProcessId returns 0 on failure.
        if (processId == 0) throw new Win32Exception(Marshal.GetLastPInvokeError(), "The process id could not be read.");
        if (!GetProcessTimes(handle, out var created, out _, out _, out _))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "The process creation time could not be read.");
        var startedUtc = new DateTimeOffset(DateTime.FromFileTimeUtc(created));
        var path = WindowsProcessImagePathResolver.Resolve(handle);
        token.ThrowIfCancellationRequested();
        var sha256 = FileSha256(path, token);
        // The sequence number is combined with the id and creation time below, so a process that
        // reuses an id yields a different object key.
        var status = NtQueryInformationProcess(handle, ProcessSequenceNumberClass, out ulong sequence, sizeof(ulong), out _);
        if (status != 0) throw new GameProcessSequenceQueryException(status);
        // Only SHA-256 digests of the account SID, boot id and process object key are kept, never
        // the raw values.
        var context = new GameProcessPolicyContext(
            Hash("process-actor:" + (WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidDataException("The executing account has no SID."))),
            Hash("boot:" + ReadBootId()),
            Hash($"process-object:{processId}:{created}:{sequence}"));
        // The id is narrowed from uint to int for the identity record.
        return new NativeGameProcessIdentity((int)processId, startedUtc, path, sha256, context);
    }

    public SafeProcessHandle OpenDispatch(int processId, GameProcessPolicyResource resource)
    {
        // Query-limited access is always included, plus exactly the set right the resource needs.
        var access = ProcessQueryLimitedInformation | resource switch
        {
            GameProcessPolicyResource.Priority => ProcessSetInformation,
            GameProcessPolicyResource.CpuSets => ProcessSetLimitedInformation,
            _ => throw new InvalidDataException("Unsupported process policy resource."),
        };
        var handle = OpenProcess(access, false, (uint)processId);
        if (handle.IsInvalid)
        {
            // The error is captured before Dispose, so cleanup cannot replace the error code
            // reported.
            var error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw new Win32Exception(error, $"Process {processId} could not be opened for its policy write.");
        }

        return handle;
    }

    public bool SameObject(SafeProcessHandle retained, SafeProcessHandle dispatch)
    {
        Usable(retained);
        Usable(dispatch);
        // Two distinct handles are compared by the kernel object they refer to. This shows a
        // handle opened by id reaches the same process as the retained one.
        return CompareObjectHandles(retained, dispatch);
    }

    public GameProcessPolicyValue ReadValue(SafeProcessHandle handle, GameProcessPolicyResource resource)
    {
        Usable(handle);
        return resource switch
        {
            GameProcessPolicyResource.Priority => new(FromNativePriority(ReadPriorityClass(handle)), Array.Empty<uint>()),
            GameProcessPolicyResource.CpuSets => new(null, ReadDefaultCpuSets(handle)),
            _ => throw new InvalidDataException("Unsupported process policy resource."),
        };
    }

    public bool HasRestrictiveAffinity(SafeProcessHandle handle)
    {
        Usable(handle);
        if (!GetProcessAffinityMask(handle, out var processMask, out var systemMask))
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "The process affinity could not be read.");
        // A hard affinity narrower than the system mask already pins the game; CPU Sets would only
        // intersect with it.
        return processMask != systemMask;
    }

    public IReadOnlyList<WindowsCpuSetDescriptor> ReadTopology(SafeProcessHandle handle)
    {
        Usable(handle);
        // The first call only sizes the buffer. A zero required length means sizing failed.
        GetSystemCpuSetInformation(0, 0, out var required, handle, 0);
        if (required == 0) throw new Win32Exception(Marshal.GetLastPInvokeError(), "The CPU Set topology could not be sized.");
        var buffer = Marshal.AllocHGlobal((int)required);
        try
        {
            if (!GetSystemCpuSetInformation(buffer, required, out var returned, handle, 0))
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "The CPU Set topology could not be read.");
            var result = new List<WindowsCpuSetDescriptor>();
            // Records have variable length. Each starts with its size at offset 0 and its type at
            // offset 4.
            for (var offset = 0; offset < returned;)
            {
                var size = Marshal.ReadInt32(buffer, offset);
                // A size below the minimum, which includes 0, would stall the loop. A size past
                // the returned length would read beyond the buffer.
                if (size < CpuSetInformationSize || offset + size > returned)
                    throw new InvalidDataException("The CPU Set topology record is truncated.");
                // Type 0 is CpuSetInformation; any other record type is skipped by its size.
                if (Marshal.ReadInt32(buffer, offset + 4) == 0)
                {
                    // Flag bits 1, 2, 4 and 8 are decoded below, and the raw byte is also kept.
                    var flags = Marshal.ReadByte(buffer, offset + 19);
                    result.Add(new WindowsCpuSetDescriptor
                    {
                        Id = unchecked((uint)Marshal.ReadInt32(buffer, offset + 8)),
                        Group = unchecked((ushort)Marshal.ReadInt16(buffer, offset + 12)),
                        LogicalProcessorIndex = Marshal.ReadByte(buffer, offset + 14),
                        CoreIndex = Marshal.ReadByte(buffer, offset + 15),
                        EfficiencyClass = Marshal.ReadByte(buffer, offset + 18),
                        SchedulingClass = Marshal.ReadByte(buffer, offset + 20),
                        Parked = (flags & 1) != 0,
                        Allocated = (flags & 2) != 0,
                        AllocatedToTargetProcess = (flags & 4) != 0,
                        RealTime = (flags & 8) != 0,
                        NativeFlags = flags,
                    });
                }

                offset += size;
            }

            return result.AsReadOnly();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void WriteValue(SafeProcessHandle handle, GameProcessPolicyResource resource, GameProcessPolicyValue value, Action setterEntering)
    {
        Usable(handle);
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(setterEntering);
        switch (resource)
        {
            case GameProcessPolicyResource.Priority:
                var priority = ToNativePriority(value.Priority ?? throw new InvalidDataException("A priority value is required."));
                // This is signalled only after the value converts, just before the native setter.
                // A conversion failure therefore never counts as a dispatched write.
                setterEntering();
                if (!SetPriorityClass(handle, priority))
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "The process priority could not be set.");
                break;
            case GameProcessPolicyResource.CpuSets:
                var ids = value.CpuSets.ToArray();
                setterEntering();
                if (!SetProcessDefaultCpuSets(handle, ids, (uint)ids.Length))
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "The process default CPU Sets could not be set.");
                break;
            default:
                throw new InvalidDataException("Unsupported process policy resource.");
        }
    }

    private static IReadOnlyList<uint> ReadDefaultCpuSets(SafeProcessHandle handle)
    {
        // The buffer starts at 64 ids and grows to the reported size. A requirement at or below
        // the current length, or above 65,536, is treated as a failure so the loop always ends.
        var ids = new uint[64];
        while (true)
        {
            if (GetProcessDefaultCpuSets(handle, ids, (uint)ids.Length, out var required))
                return Array.AsReadOnly(ids[..(int)required]);
            var error = Marshal.GetLastPInvokeError();
            if (error != ErrorInsufficientBuffer || required <= ids.Length || required > 65_536)
                throw new Win32Exception(error, "The process default CPU Sets could not be read.");
            ids = new uint[required];
        }
    }

    private static uint ReadPriorityClass(SafeProcessHandle handle)
    {
        var value = GetPriorityClass(handle);
        // GetPriorityClass returns 0 on failure.
        return value != 0 ? value : throw new Win32Exception(Marshal.GetLastPInvokeError(), "The process priority could not be read.");
    }

    /// <summary>
    /// These two maps are exact inverses. Unknown values throw rather than fall back to Normal.
    /// </summary>
    internal static GameModeProcessPriorityClass FromNativePriority(uint value) => value switch
    {
        0x40 => GameModeProcessPriorityClass.Idle,
        0x4000 => GameModeProcessPriorityClass.BelowNormal,
        0x20 => GameModeProcessPriorityClass.Normal,
        0x8000 => GameModeProcessPriorityClass.AboveNormal,
        0x80 => GameModeProcessPriorityClass.High,
        0x100 => GameModeProcessPriorityClass.RealTime,
        _ => throw new InvalidDataException($"Unknown native priority class 0x{value:X}."),
    };

    internal static uint ToNativePriority(GameModeProcessPriorityClass value) => value switch
    {
        GameModeProcessPriorityClass.Idle => 0x40,
        GameModeProcessPriorityClass.BelowNormal => 0x4000,
        GameModeProcessPriorityClass.Normal => 0x20,
        GameModeProcessPriorityClass.AboveNormal => 0x8000,
        GameModeProcessPriorityClass.High => 0x80,
        GameModeProcessPriorityClass.RealTime => 0x100,
        _ => throw new InvalidDataException("Unknown process priority class."),
    };

    /// <summary>
    /// The image is hashed once per path, size and write time; a changed file is hashed again.
    /// </summary>
    private string FileSha256(string path, CancellationToken token)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("The process image is not readable.", path);
        lock (_hashSync)
        {
            // The cache hits only on the same path ignoring case, the same length and the same
            // last write time. Any change forces a rehash.
            if (_hashed is { } cached && cached.Path.Equals(path, StringComparison.OrdinalIgnoreCase)
                && cached.Length == info.Length && cached.WrittenUtc == info.LastWriteTimeUtc)
                return cached.Sha256;
        }

        // ReadWrite and Delete sharing let the image be read while others hold it open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var sha256 = Convert.ToHexString(SHA256.HashData(stream));
        // Cancellation is checked before caching, so a cancelled call never stores its hash.
        token.ThrowIfCancellationRequested();
        lock (_hashSync) _hashed = (path, info.Length, info.LastWriteTimeUtc, sha256);
        return sha256;
    }

    /// <summary>The kernel prefetcher's boot counter, which changes on every boot.</summary>
    private static string ReadBootId()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters", false);
        // Only a DWORD value is accepted. A missing key or a value of another type throws.
        return key?.GetValue("BootId") is int bootId
            ? bootId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : throw new InvalidDataException("The boot identity is unavailable.");
    }

    /// <summary>
    /// The digest is encoded as uppercase hex.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private static void Usable(SafeProcessHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        // Closed or invalid handles are refused before any native call.
        if (handle.IsClosed || handle.IsInvalid) throw new InvalidOperationException("The process handle is not usable.");
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetProcessId(SafeProcessHandle process);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernelbase.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CompareObjectHandles(SafeProcessHandle first, SafeProcessHandle second);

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
    private static extern bool GetProcessDefaultCpuSets(SafeProcessHandle process, [Out] uint[] cpuSetIds, uint count, out uint required);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessDefaultCpuSets(SafeProcessHandle process, uint[] cpuSetIds, uint count);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetProcessAffinityMask(SafeProcessHandle process, out nuint processMask, out nuint systemMask);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemCpuSetInformation(nint information, uint length, out uint returned, SafeProcessHandle process, uint flags);

    /// <summary>
    /// This returns an NTSTATUS in which 0 means success. It sets no last error, so callers use the
    /// status instead.
    /// </summary>
    [DllImport("ntdll.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int NtQueryInformationProcess(SafeProcessHandle process, int informationClass, out ulong information, int length, out int returned);
}
