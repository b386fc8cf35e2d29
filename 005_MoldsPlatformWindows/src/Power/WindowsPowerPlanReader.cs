using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Power;

/// <summary>
/// Reads power plans through the power management API (powrprof): the installed and active
/// schemes, setting indices and ranges, public scheme content and the system power capabilities,
/// and opens the native session of one selected AC setting. Only the session's WriteAc and
/// ActivateCurrentScheme change anything.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsPowerPlanReader
{
    /// <summary>NO_SUBGROUP_GUID: settings that belong to no subgroup.</summary>
    internal static readonly Guid NoSubgroupGuid = new("fea3413e-7e05-4911-9a71-700331f1c294");

    private const string PowerSchemesPath = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
    private const uint ErrorSuccess = 0;
    private const uint ErrorMoreData = 234;
    private const uint ErrorNoMoreItems = 259;
    private const uint AccessScheme = 16;
    private const uint AccessSubgroup = 17;
    private const uint AccessIndividualSetting = 18;
    private const int SystemPowerCapabilities = 4;
    private const int CapabilityBytes = 76;
    private const int MaximumEnumeration = 4096;

    /// <summary>Named one-byte fields of SYSTEM_POWER_CAPABILITIES and their offsets.</summary>
    private static readonly (string Name, int Offset)[] CapabilityFields =
    [
        ("PowerButtonPresent", 0), ("SleepButtonPresent", 1), ("LidPresent", 2), ("SystemS1", 3),
        ("SystemS2", 4), ("SystemS3", 5), ("SystemS4", 6), ("SystemS5", 7), ("HiberFilePresent", 8),
        ("FullWake", 9), ("VideoDimPresent", 10), ("ApmPresent", 11), ("UpsPresent", 12),
        ("ThermalControl", 13), ("ProcessorThrottle", 14), ("ProcessorMinThrottle", 15),
        ("ProcessorMaxThrottle", 16), ("FastSystemS4", 17), ("Hiberboot", 18), ("WakeAlarmPresent", 19),
        ("AoAc", 20), ("DiskSpinDown", 21), ("HiberFileType", 22), ("AoAcConnectivitySupported", 23),
        ("SystemBatteriesPresent", 30), ("BatteriesAreShortTerm", 31),
    ];

    /// <summary>The sleep, hibernate and battery capabilities the power manager reports, with the raw bytes.</summary>
    internal PowerSystemCapabilityObservation ReadSystemCapabilities()
    {
        var started = DateTimeOffset.UtcNow;
        var buffer = new byte[CapabilityBytes];
        var status = CallNtPowerInformation(SystemPowerCapabilities, 0, 0, buffer, (uint)buffer.Length);
        var ended = DateTimeOffset.UtcNow;
        if (status != 0)
        {
            return new PowerSystemCapabilityObservation
            {
                Status = "Failed",
                StartedAtUtc = started,
                EndedAtUtc = ended,
                ErrorKind = "CallNtPowerInformation",
                NativeErrorCode = status,
            };
        }

        bool Flag(int offset) => buffer[offset] != 0;
        var hiberFileType = buffer[22];
        return new PowerSystemCapabilityObservation
        {
            Status = "Succeeded",
            StartedAtUtc = started,
            EndedAtUtc = ended,
            SystemS1ReportedSupported = Flag(3),
            SystemS2ReportedSupported = Flag(4),
            SystemS3ReportedSupported = Flag(5),
            SystemS4ReportedSupported = Flag(6),
            SystemS5ReportedSupported = Flag(7),
            HiberFileReportedPresent = Flag(8),
            // Hybrid sleep needs S3 and a present hiberfile; modern standby is reported by AoAc.
            HybridSleepReportedSupported = Flag(5) && Flag(8),
            S0LowPowerIdleReportedSupported = Flag(20),
            SystemBatteriesReportedPresent = Flag(30),
            HiberFileTypeRaw = hiberFileType,
            HiberFileTypeMeaning = hiberFileType switch
            {
                0 => "None",
                1 => "Reduced",
                2 => "Full",
                _ => "Unknown",
            },
            RawNativeBytes = buffer,
            RawFields = CapabilityFields.ToDictionary(field => field.Name, field => buffer[field.Offset], StringComparer.Ordinal),
        };
    }

    /// <summary>Every installed scheme with its friendly name; exactly the active one is marked.</summary>
    internal IReadOnlyList<WindowsPowerScheme> EnumerateSchemes()
    {
        var active = ReadActiveSchemeGuid();
        return Enumerate(AccessScheme, null, null)
            .Select(scheme => new WindowsPowerScheme(scheme, ReadName(scheme) ?? string.Empty, scheme == active))
            .ToArray();
    }

    /// <summary>The AC and DC indices of one setting in one scheme; a value is null when its read failed.</summary>
    internal PowerSettingIndices ReadSetting(Guid scheme, Guid subgroup, Guid setting) => ReadIndices(scheme, subgroup, setting);

    internal bool SchemeExists(Guid scheme) =>
        scheme != Guid.Empty && Enumerate(AccessScheme, null, null).Contains(scheme);

    /// <summary>
    /// The public labels and every subgroup setting value of one scheme, read twice; the two reads
    /// must agree.
    /// </summary>
    internal PowerSchemeContentObservation ObserveContent(Guid scheme, CancellationToken token)
    {
        if (scheme == Guid.Empty)
        {
            throw new ArgumentException("A power scheme is required.", nameof(scheme));
        }

        var started = DateTimeOffset.UtcNow;
        var first = ReadContent(scheme, token);
        var second = ReadContent(scheme, token);
        var firstSha256 = PowerSchemeContentObservation.ComputeContentSha256(first.FriendlyName, first.Description, first.Subgroups, first.Settings);
        if (firstSha256 != PowerSchemeContentObservation.ComputeContentSha256(second.FriendlyName, second.Description, second.Subgroups, second.Settings))
        {
            throw new InvalidDataException("The power scheme content changed while it was read.");
        }

        var ended = DateTimeOffset.UtcNow;
        return new PowerSchemeContentObservation(
            scheme,
            started,
            ended,
            first.FriendlyName,
            first.Description,
            first.Subgroups,
            first.Settings,
            firstSha256);
    }

    internal static Guid ReadActiveSchemeGuid()
    {
        var status = PowerGetActiveScheme(0, out var pointer);
        try
        {
            if (status != ErrorSuccess || pointer == 0)
            {
                throw new Win32Exception(unchecked((int)status), "The active power scheme could not be read.");
            }

            var scheme = Marshal.PtrToStructure<Guid>(pointer);
            return scheme != Guid.Empty ? scheme : throw new InvalidDataException("The active power scheme is empty.");
        }
        finally
        {
            if (pointer != 0)
            {
                LocalFree(pointer);
            }
        }
    }

    internal static WindowsPowerScheme ReadActiveSchemeForAudit()
    {
        var active = ReadActiveSchemeGuid();
        return new WindowsPowerScheme(active, ReadName(active) ?? string.Empty, true);
    }

    /// <summary>True when the scheme's own registry backing stores an ACSettingIndex for the setting.</summary>
    internal static bool HasExplicitAcIndex(Guid scheme, Guid subgroup, Guid setting)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey($@"{PowerSchemesPath}\{scheme:D}\{subgroup:D}\{setting:D}", writable: false);
        return key?.GetValue("ACSettingIndex") is not null;
    }

    /// <summary>True when the scheme still has a registry key under PowerSchemes.</summary>
    internal static bool HasSchemeBacking(Guid scheme)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey($@"{PowerSchemesPath}\{scheme:D}", writable: false);
        return key is not null;
    }

    /// <summary>The allowed minimum and maximum of a range setting, or null for an index (list) setting.</summary>
    internal static (uint, uint)? ReadSelectedValueRange(Guid subgroup, Guid setting)
    {
        if (PowerReadValueMin(0, in subgroup, in setting, out var minimum) != ErrorSuccess ||
            PowerReadValueMax(0, in subgroup, in setting, out var maximum) != ErrorSuccess)
        {
            return null;
        }

        return minimum <= maximum ? (minimum, maximum) : throw new InvalidDataException("The power setting range is inverted.");
    }

    internal static ISelectedPowerSettingAcSession OpenSelectedPowerSettingAcSession(SelectedPowerSettingAcScope scope, Guid scheme)
    {
        var (subgroup, setting, _, _) = SelectedPowerSettingAcTargets.Get(scope);
        return new NativeSelectedPowerSettingAcSession(scheme, subgroup, setting);
    }

    internal static ISelectedPowerSettingAcSession OpenSelectedPowerSettingAcSession(Molds.Core.Power.SelectedPowerIndexDefinition definition, Guid scheme)
    {
        var (subgroup, setting, _, _) = SelectedPowerSettingAcTargets.Get(definition);
        return new NativeSelectedPowerSettingAcSession(scheme, subgroup, setting);
    }

    private static PowerSettingIndices ReadIndices(Guid scheme, Guid subgroup, Guid setting)
    {
        var acStatus = PowerReadACValueIndex(0, in scheme, in subgroup, in setting, out var ac);
        var dcStatus = PowerReadDCValueIndex(0, in scheme, in subgroup, in setting, out var dc);
        return new PowerSettingIndices(acStatus == ErrorSuccess ? ac : null, acStatus, dcStatus == ErrorSuccess ? dc : null, dcStatus);
    }

    private static (PowerPolicyRawValue FriendlyName, PowerPolicyRawValue Description, Guid[] Subgroups, PowerPolicySettingContent[] Settings) ReadContent(Guid scheme, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var friendly = RawName(scheme, description: false);
        var description = RawName(scheme, description: true);
        var subgroups = Enumerate(AccessSubgroup, scheme, null).Order().ToArray();
        var settings = new List<PowerPolicySettingContent>();
        foreach (var subgroup in subgroups)
        {
            foreach (var setting in Enumerate(AccessIndividualSetting, scheme, subgroup).Order())
            {
                token.ThrowIfCancellationRequested();
                settings.Add(new PowerPolicySettingContent(
                    subgroup,
                    setting,
                    RawValue(scheme, subgroup, setting, ac: true),
                    RawValue(scheme, subgroup, setting, ac: false)));
            }
        }

        return (friendly, description, subgroups, [.. settings]);
    }

    private static PowerPolicyRawValue RawName(Guid scheme, bool description)
    {
        uint size = 0;
        var status = description
            ? PowerReadDescription(0, in scheme, 0, 0, null, ref size)
            : PowerReadFriendlyName(0, in scheme, 0, 0, null, ref size);
        if (status != ErrorSuccess && status != ErrorMoreData)
        {
            throw new Win32Exception(unchecked((int)status), "The power scheme label could not be sized.");
        }

        var buffer = new byte[size];
        status = description
            ? PowerReadDescription(0, in scheme, 0, 0, buffer, ref size)
            : PowerReadFriendlyName(0, in scheme, 0, 0, buffer, ref size);
        return status == ErrorSuccess
            ? new PowerPolicyRawValue(null, Convert.ToBase64String(buffer, 0, (int)size))
            : throw new Win32Exception(unchecked((int)status), "The power scheme label could not be read.");
    }

    private static PowerPolicyRawValue RawValue(Guid scheme, Guid subgroup, Guid setting, bool ac)
    {
        uint size = 0;
        var status = ac
            ? PowerReadACValue(0, in scheme, in subgroup, in setting, out _, null, ref size)
            : PowerReadDCValue(0, in scheme, in subgroup, in setting, out _, null, ref size);
        if (status != ErrorSuccess && status != ErrorMoreData)
        {
            throw new Win32Exception(unchecked((int)status), "A power setting value could not be sized.");
        }

        var buffer = new byte[size];
        status = ac
            ? PowerReadACValue(0, in scheme, in subgroup, in setting, out var type, buffer, ref size)
            : PowerReadDCValue(0, in scheme, in subgroup, in setting, out type, buffer, ref size);
        return status == ErrorSuccess
            ? new PowerPolicyRawValue(type, Convert.ToBase64String(buffer, 0, (int)size))
            : throw new Win32Exception(unchecked((int)status), "A power setting value could not be read.");
    }

    /// <summary>The scheme's friendly name, or null when it has none that can be read.</summary>
    private static string? ReadName(Guid scheme)
    {
        uint size = 0;
        if (PowerReadFriendlyName(0, in scheme, 0, 0, null, ref size) is not (ErrorSuccess or ErrorMoreData) || size == 0)
        {
            return null;
        }

        var buffer = new byte[size];
        return PowerReadFriendlyName(0, in scheme, 0, 0, buffer, ref size) == ErrorSuccess
            ? Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0')
            : null;
    }

    private static List<Guid> Enumerate(uint access, Guid? scheme, Guid? subgroup)
    {
        var items = new List<Guid>();
        var buffer = new byte[16];
        for (uint index = 0; ; index++)
        {
            if (index >= MaximumEnumeration)
            {
                throw new InvalidDataException("The power enumeration exceeded its bound.");
            }

            uint size = (uint)buffer.Length;
            var status = EnumerateAt(scheme, subgroup, access, index, buffer, ref size);
            if (status == ErrorNoMoreItems)
            {
                return items;
            }

            if (status != ErrorSuccess || size != 16)
            {
                throw new Win32Exception(unchecked((int)status), "The power enumeration failed.");
            }

            items.Add(new Guid(buffer));
        }
    }

    private static uint EnumerateAt(Guid? scheme, Guid? subgroup, uint access, uint index, byte[] buffer, ref uint size)
    {
        if (scheme is not { } schemeGuid)
        {
            return PowerEnumerate(0, 0, 0, access, index, buffer, ref size);
        }

        var schemePointer = Marshal.AllocHGlobal(16);
        var subgroupPointer = subgroup is null ? 0 : Marshal.AllocHGlobal(16);
        try
        {
            Marshal.StructureToPtr(schemeGuid, schemePointer, false);
            if (subgroup is { } subgroupGuid)
            {
                Marshal.StructureToPtr(subgroupGuid, subgroupPointer, false);
            }

            return PowerEnumerate(0, schemePointer, subgroupPointer, access, index, buffer, ref size);
        }
        finally
        {
            Marshal.FreeHGlobal(schemePointer);
            if (subgroupPointer != 0)
            {
                Marshal.FreeHGlobal(subgroupPointer);
            }
        }
    }

    /// <summary>
    /// Holds read handles of the PowerSchemes root and the scheme, subgroup and setting keys for the
    /// session's life, so each binding read names the same registry objects.
    /// </summary>
    private sealed class NativeSelectedPowerSettingAcSession : ISelectedPowerSettingAcSession
    {
        private readonly Guid _scheme;
        private readonly Guid _subgroup;
        private readonly Guid _setting;
        private readonly RegistryKey _root;
        private readonly RegistryKey _schemes;
        private readonly RegistryKey _schemeKey;
        private readonly RegistryKey _subgroupKey;
        private readonly RegistryKey _settingKey;

        internal NativeSelectedPowerSettingAcSession(Guid scheme, Guid subgroup, Guid setting)
        {
            if (scheme == Guid.Empty)
            {
                throw new ArgumentException("A selected power scheme is required.", nameof(scheme));
            }

            _scheme = scheme;
            _subgroup = subgroup;
            _setting = setting;
            _root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            var opened = new List<RegistryKey>();
            try
            {
                _schemes = Open(_root, PowerSchemesPath, opened);
                _schemeKey = Open(_schemes, scheme.ToString("D"), opened);
                _subgroupKey = Open(_schemeKey, subgroup.ToString("D"), opened);
                _settingKey = Open(_subgroupKey, setting.ToString("D"), opened);
            }
            catch
            {
                foreach (var key in opened)
                {
                    key.Dispose();
                }

                _root.Dispose();
                throw;
            }
        }

        public ProcessorIdleAcResourceBinding ReadBinding()
        {
            var account = RegistryAccountContextReader.AcquireNative();
            var environment = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                machine = Environment.MachineName.ToUpperInvariant(),
                windows = Environment.OSVersion.Version.ToString(),
                architecture = RuntimeInformation.OSArchitecture.ToString(),
                process64 = Environment.Is64BitProcess,
            })));
            return new ProcessorIdleAcResourceBinding(
                account,
                environment,
                Name(_schemes),
                Name(_schemeKey),
                Name(_subgroupKey),
                Name(_settingKey));
        }

        public Guid ReadActiveSchemeGuid() => WindowsPowerPlanReader.ReadActiveSchemeGuid();

        public PowerSettingIndices ReadSetting() => ReadIndices(_scheme, _subgroup, _setting);

        public uint WriteAc(uint value) => PowerWriteACValueIndex(0, in _scheme, in _subgroup, in _setting, value);

        public uint ActivateCurrentScheme() => PowerSetActiveScheme(0, in _scheme);

        public void Dispose()
        {
            _settingKey.Dispose();
            _subgroupKey.Dispose();
            _schemeKey.Dispose();
            _schemes.Dispose();
            _root.Dispose();
        }

        private static string Name(RegistryKey key) => NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None);

        private static RegistryKey Open(RegistryKey parent, string path, List<RegistryKey> opened)
        {
            var key = parent.OpenSubKey(path, writable: false)
                ?? throw new InvalidDataException("The selected power setting has no registry backing in the scheme.");
            opened.Add(key);
            return key;
        }
    }

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerGetActiveScheme(nint userRootPowerKey, out nint activePolicyGuid);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerSetActiveScheme(nint userRootPowerKey, in Guid schemeGuid);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerEnumerate(nint rootPowerKey, nint schemeGuid, nint subgroupGuid, uint accessFlags, uint index, [Out] byte[] buffer, ref uint bufferSize);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerReadFriendlyName(nint rootPowerKey, in Guid schemeGuid, nint subgroupGuid, nint settingGuid, [Out] byte[]? buffer, ref uint bufferSize);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerReadDescription(nint rootPowerKey, in Guid schemeGuid, nint subgroupGuid, nint settingGuid, [Out] byte[]? buffer, ref uint bufferSize);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerReadACValueIndex(nint rootPowerKey, in Guid schemeGuid, in Guid subgroupGuid, in Guid settingGuid, out uint value);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerReadDCValueIndex(nint rootPowerKey, in Guid schemeGuid, in Guid subgroupGuid, in Guid settingGuid, out uint value);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerWriteACValueIndex(nint rootPowerKey, in Guid schemeGuid, in Guid subgroupGuid, in Guid settingGuid, uint value);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerReadACValue(nint rootPowerKey, in Guid schemeGuid, in Guid subgroupGuid, in Guid settingGuid, out uint type, [Out] byte[]? buffer, ref uint bufferSize);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerReadDCValue(nint rootPowerKey, in Guid schemeGuid, in Guid subgroupGuid, in Guid settingGuid, out uint type, [Out] byte[]? buffer, ref uint bufferSize);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerReadValueMin(nint rootPowerKey, in Guid subgroupGuid, in Guid settingGuid, out uint valueMinimum);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern uint PowerReadValueMax(nint rootPowerKey, in Guid subgroupGuid, in Guid settingGuid, out uint valueMaximum);

    [DllImport("powrprof.dll", ExactSpelling = true)]
    private static extern int CallNtPowerInformation(int informationLevel, nint inputBuffer, uint inputBufferLength, [Out] byte[] outputBuffer, uint outputBufferLength);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern nint LocalFree(nint memory);
}
