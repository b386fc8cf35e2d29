/*
 * Loads the NVIDIA system library once per process and resolves NVAPI functions through its query
 * export. It uses them to list physical GPUs with their ECC state and to change the stored ECC
 * setting of one GPU. The private constructor runs once through a lazy singleton and marks the
 * port unavailable on any load or marshalling failure. Read and SetStored both drain the shared
 * Enumerate iterator under one lock. Enumerate pairs each native GPU handle with a device record
 * built from its PCI identity, name, ECC status and ECC configuration.
 */
using System.Runtime.InteropServices;
using Molds.Core.Contracts;

namespace Molds.Platform.Windows.Gpu;
/// <summary>Reads and sets ECC configuration through NVAPI calls.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsNvidiaEccConfigurationPort : INvidiaEccConfigurationPort
{
    /// <summary>
    /// ExecutionAndPublication makes the constructor, and so library loading and initialization,
    /// run at most once even under concurrent first access.
    /// </summary>
    public static WindowsNvidiaEccConfigurationPort Instance => Native.Value;
    private readonly object _gate = new();
    private WindowsNvidiaEccConfigurationPort()
    {
        try
        {
            // Any failed step returns early, leaving every delegate null and _available false, so
            // Read returns null and SetStored throws.
            if (!WindowsNvidiaSystemLibrary.TryLoad(out var library)
                || !NativeLibrary.TryGetExport(library, "nvapi_QueryInterface", out var export)
                || export == IntPtr.Zero)
                return;
            var query = Marshal.GetDelegateForFunctionPointer<QueryInterfaceDelegate>(export);
            // Resolve yields null for a zero pointer, so single functions may be missing. Only
            // initialize and enumerate decide availability; the others are checked where they are
            // used.
            var initialize = Resolve<InitializeDelegate>(query, Initialize);
            _enumerate = Resolve<EnumPhysicalGPUsDelegate>(query, EnumPhysicalGPUs);
            _getFullName = Resolve<GetFullNameDelegate>(query, GetFullName);
            _getBusId = Resolve<GetBusIdDelegate>(query, GetBusId);
            _getPciIdentifiers = Resolve<GetPciIdentifiersDelegate>(query, GetPciIdentifiers);
            _getStatus = Resolve<GetEccStatusDelegate>(query, GetEccStatus);
            _getConfiguration = Resolve<GetEccConfigurationDelegate>(query, GetEccConfiguration);
            _setConfiguration = Resolve<SetEccConfigurationDelegate>(query, SetEccConfiguration);
            _available = initialize is not null && _enumerate is not null && initialize() == NvapiOk;
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or ExternalException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Only these loading and marshalling exceptions are absorbed. Delegates assigned
            // before the failure stay set but go unused because _available is false.
            _available = false;
        }
    }
    public IReadOnlyList<NvidiaEccDevice>? Read()
    {
        lock (_gate)
        {
            // Null here means the port is unavailable. An empty list instead means NVAPI reported
            // no device.
            if (!_available || _enumerate is null)
                return null;
            var devices = new List<NvidiaEccDevice>();
            // Enumerate makes its native calls lazily, so it is drained here inside the lock.
            devices.AddRange(Enumerate().Select(static pair => pair.Device));
            return [.. devices];
        }
    }
    public int SetStored(string identity, bool enabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);
        lock (_gate)
        {
            if (!_available || _setConfiguration is null)
                throw new InvalidOperationException("The NVAPI ECC configuration function is unavailable.");
            // The identity must match exactly one enumerated GPU; zero or duplicate matches throw
            // rather than picking one.
            var matches = Enumerate().Where(pair => pair.Device.Identity == identity).ToArray();
            if (matches.Length != 1)
                throw new InvalidOperationException("The NVIDIA GPU could not be selected unambiguously.");
            // Returns the raw NVAPI status, where 0 is success. Enabled maps to 1 or 0, and the
            // third argument is always 0.
            return _setConfiguration(matches[0].Handle, (byte)(enabled ? 1 : 0), 0);
        }
    }
    public string ReadContext() =>
        NativeGpuDriverRegistryPort.Instance.ReadContext();
    private IEnumerable<(IntPtr Handle, NvidiaEccDevice Device)> Enumerate()
    {
        var handles = new IntPtr[MaxPhysicalGpus];
        var count = 0u;
        var status = _enumerate!(handles, ref count);
        // The device-not-found status ends the sequence with no items instead of throwing.
        if (status == NvidiaDeviceNotFound)
            yield break;
        // Rejects a count above the array size, which would otherwise index past the handles
        // array.
        if (status != NvapiOk || count > MaxPhysicalGpus)
            throw new InvalidOperationException($"NvAPI_EnumPhysicalGPUs returned {status}.");
        for (var index = 0; index < count; index++)
        {
            var handle = handles[index];
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("NVAPI returned an empty GPU handle.");
            var busId = 0u;
            uint deviceId = 0, subsystemId = 0, revisionId = 0, extDeviceId = 0;
            // Bus ID and PCI identifiers form the identity, so a missing function or failed call
            // aborts the whole enumeration.
            if (_getBusId is null || _getBusId(handle, ref busId) != NvapiOk
                || _getPciIdentifiers is null || _getPciIdentifiers(handle,
                    ref deviceId, ref subsystemId, ref revisionId, ref extDeviceId) != NvapiOk)
            {
                throw new InvalidOperationException("The NVIDIA GPU PCI identity could not be read.");
            }
            var name = new byte[64];
            // Falls back to "NVIDIA GPU" when the function is missing or fails. On success, the
            // ASCII bytes lose trailing NULs and outer whitespace.
            var fullName = _getFullName is not null && _getFullName(handle, name) == NvapiOk
                ? System.Text.Encoding.ASCII.GetString(name).TrimEnd('\0').Trim() : "NVIDIA GPU";
            // X8 pads to eight hex digits, e.g. bus 1, device 0x1234 and subsystem 0xAB give "PCI
            // bus 1 device 0x00001234 subsystem 0x000000AB". Revision and extended ID are read but
            // left out.
            var identity = $"PCI bus {busId} device 0x{deviceId:X8} subsystem 0x{subsystemId:X8}";
            // Version packs 1 in the high 16 bits, e.g. 1 << 16 | 16 = 65552. A reply is accepted
            // only when the struct's Version still equals the value sent.
            var status2 = new WindowsNvidiaRuntimeTelemetryProbe.EccStatusNative { Version = 1 << 16 | 16 };
            var config = new WindowsNvidiaRuntimeTelemetryProbe.EccConfigurationNative { Version = 1 << 16 | 12 };
            // Status counts only on a 0 return, a matching version and bit 0 of SupportFlags. A
            // missing delegate yields -1 and fails.
            var statusOk = (_getStatus?.Invoke(handle, ref status2) ?? -1) == NvapiOk
                && status2.Version == (1u << 16 | 16) && (status2.SupportFlags & 1) != 0;
            // Configuration is read only after a good status, so configOk implies statusOk. A
            // missing delegate compares null to 0, which is false.
            var configOk = statusOk && _getConfiguration?.Invoke(handle, ref config) == NvapiOk
                && config.Version == (1u << 16 | 12);
            // Each flag is bit 0 of its field and is false whenever the read supplying it failed.
            // Configuration options fall back to 0.
            yield return (handle, new NvidiaEccDevice(
                identity,
                string.IsNullOrWhiteSpace(fullName) ? "NVIDIA GPU" : fullName,
                statusOk && configOk,
                statusOk ? (int)status2.ConfigurationOptions : 0,
                statusOk && (status2.ActiveFlags & 1) != 0,
                configOk && (config.StoredFlags & 1) != 0,
                configOk && (config.FactoryDefaultFlags & 1) != 0));
        }
    }
    /// <summary>
    /// Asks the query export for the function with the given ID and wraps it as a delegate of type
    /// T.
    /// </summary>
    private static T? Resolve<T>(QueryInterfaceDelegate query, uint id) where T : Delegate
    {
        var exported = query(id);
        return exported == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(exported);
    }
    private const int MaxPhysicalGpus = 64;
    private const int NvapiOk = 0;
    private const int NvidiaDeviceNotFound = -6;
    private const uint Initialize = 0x0150E828;
    private const uint EnumPhysicalGPUs = 0xE5AC921F;
    private const uint GetFullName = 0xCEEE8E9F;
    private const uint GetBusId = 0x1BE0B8E5;
    private const uint GetPciIdentifiers = 0x2DDFB66E;
    private const uint GetEccStatus = 0xCA1DDAF3;
    private const uint GetEccConfiguration = 0x77A796F3;
    private const uint SetEccConfiguration = 0x1CF639D9;
    private readonly EnumPhysicalGPUsDelegate? _enumerate;
    private readonly GetFullNameDelegate? _getFullName;
    private readonly GetBusIdDelegate? _getBusId;
    private readonly GetPciIdentifiersDelegate? _getPciIdentifiers;
    private readonly GetEccStatusDelegate? _getStatus;
    private readonly GetEccConfigurationDelegate? _getConfiguration;
    private readonly SetEccConfigurationDelegate? _setConfiguration;
    private readonly bool _available;
    private static readonly Lazy<WindowsNvidiaEccConfigurationPort> Native =
        new(static () => new WindowsNvidiaEccConfigurationPort(), LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// SizeConst 64 matches both MaxPhysicalGpus and the 64-byte name buffer that Enumerate
    /// allocates.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnumPhysicalGPUsDelegate([Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 64)] IntPtr[] handles, ref uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetFullNameDelegate(IntPtr gpu, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 64)] byte[] name);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetBusIdDelegate(IntPtr gpu, ref uint busId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetPciIdentifiersDelegate(IntPtr gpu, ref uint deviceId,
        ref uint subsystemId, ref uint revisionId, ref uint extDeviceId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetEccStatusDelegate(IntPtr gpu, ref WindowsNvidiaRuntimeTelemetryProbe.EccStatusNative status);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetEccConfigurationDelegate(IntPtr gpu, ref WindowsNvidiaRuntimeTelemetryProbe.EccConfigurationNative configuration);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetEccConfigurationDelegate(IntPtr gpu, byte enable, byte enableImmediately);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitializeDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr QueryInterfaceDelegate(uint id);
}
