/*
 * Reads, writes and restores DWORD settings in the driver's DRS store, both in the global base
 * profile (the instance methods) and in a named profile the caller owns (the internal static
 * methods). Every operation runs through InSessionStatic, which opens a DRS session, loads
 * settings, runs a body against the lazily initialized Api, saves only for mutating calls, and
 * destroys the session in a finally. Read sorts each setting into Absent, Predefined or User, and
 * RestoreOne uses that class to undo a write. A registry mirror read and a write probe that never
 * saves sit beside these.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Gpu;

// The NVIDIA driver setting layer: NVAPI's Driver Settings (DRS) API, reached
// through the NvAPI_QueryInterface entry by interface id. Single settings can
// also be read back from the driver's service mirror
// (HKLM\SYSTEM\CurrentControlSet\Services\nvlddmkm\State).
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsNvidiaDrsSettingTransport : INvidiaDrsSettingPort
{
    // Native string fields are fixed-length buffers in NVAPI's settings types.
    private const int UnicodeStringMax = 2048;
    /// <summary>
    /// Byte length of each setting value union; the union struct, its array and every raw buffer
    /// built below use it, so all of them marshal to the same fixed block.
    /// </summary>
    private const int SettingUnionBytes = 4100;
    internal const int SettingNotFound = -160; // NVAPI_SETTING_NOT_FOUND
    internal const int ProfileNotFound = -163; // NVAPI_PROFILE_NOT_FOUND
    internal const int EndEnumeration = -7; // NVAPI_END_ENUMERATION

    // --- the interface shell: the NVAPI library and its NvAPI_* entries, resolved by 32-bit id.
    private sealed class Api
    {
        /// <summary>
        /// True only when every required entry resolved and initialization returned 0; otherwise
        /// Failure holds the reason.
        /// </summary>
        internal bool Available { get; }
        internal string? Failure { get; }

        /// <summary>
        /// Apart from QueryInterfaceDelegate, which returns an entry address, each delegate returns
        /// a native status where 0 means success, as Check expects.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int InitializeDelegate();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate nint QueryInterfaceDelegate(uint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int CreateSessionDelegate(ref nint session);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int SessionDelegate(nint session);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int ProfileOutDelegate(nint session, ref nint profile);

        /// <summary>
        /// The name crosses as a fixed 2048-element UTF-16 array, so FindProfile must copy it into
        /// a buffer of exactly that length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal delegate int FindProfileDelegate(
            nint session,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = UnicodeStringMax)] char[] name,
            ref nint profile);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int CreateProfileDelegate(
            nint session,
            ref DrsProfile info,
            ref nint profile);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int DeleteProfileDelegate(nint session, nint profile);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int GetSettingDelegate(
            nint session,
            nint profile,
            uint id,
            ref DrsSetting setting,
            ref uint compatibility);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int SetSettingDelegate(nint session, nint profile, ref DrsSetting setting);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int SettingIdDelegate(nint session, nint profile, uint id);

        /// <summary>
        /// branch is a byte buffer the native side fills; ReadContext passes a 64-byte one.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int DriverVersionDelegate(
            ref uint driverVersion,
            byte[] branch);

        /// <summary>
        /// These start unset and are filled by the constructor. On an available Api only
        /// GetDriverAndBranchVersion may still be null, which is why ReadContext calls it with ?.
        /// while everything else uses !.
        /// </summary>
        internal CreateSessionDelegate CreateSession = null!;
        internal SessionDelegate DestroySession = null!;
        internal SessionDelegate LoadSettings = null!;
        internal SessionDelegate SaveSettings = null!;
        internal ProfileOutDelegate GetCurrentGlobalProfile = null!;
        internal FindProfileDelegate FindProfileByName = null!;
        internal CreateProfileDelegate CreateProfile = null!;
        internal DeleteProfileDelegate DeleteProfile = null!;
        internal GetSettingDelegate GetSetting = null!;
        internal SetSettingDelegate SetSetting = null!;
        internal SettingIdDelegate DeleteProfileSetting = null!;
        internal SettingIdDelegate RestoreProfileDefaultSetting = null!;
        internal DriverVersionDelegate GetDriverAndBranchVersion = null!;

        internal Api()
        {
            try
            {
                // A missing library or query export records a message and leaves Available false
                // without throwing.
                if (!WindowsNvidiaSystemLibrary.TryLoad(out var libraryHandle)
                    || !NativeLibrary.TryGetExport(libraryHandle, "nvapi_QueryInterface", out var factory)
                    || factory == nint.Zero) { Failure = "The system NVAPI library is unavailable."; return; }
                var query = Marshal.GetDelegateForFunctionPointer<QueryInterfaceDelegate>(factory);
                // Each entry is looked up by its numeric interface id; Resolve gives null for an
                // id the library does not answer, and the null check below decides availability.
                var initialize = Resolve<InitializeDelegate>(0x150E828u, query);
                CreateSession = Resolve<CreateSessionDelegate>(0x694D52Eu, query);
                DestroySession = Resolve<SessionDelegate>(0xDAD9CFF8u, query);
                LoadSettings = Resolve<SessionDelegate>(0x375DBD6Bu, query);
                SaveSettings = Resolve<SessionDelegate>(0xFCBC7E14u, query);
                GetCurrentGlobalProfile = Resolve<ProfileOutDelegate>(0x617BFF9Fu, query);
                FindProfileByName = Resolve<FindProfileDelegate>(0x7E4A9A0Bu, query);
                CreateProfile = Resolve<CreateProfileDelegate>(0xCC176068u, query);
                DeleteProfile = Resolve<DeleteProfileDelegate>(0x17093206u, query);
                // If the first id yields no entry, the second id is tried; either one satisfies
                // the check below.
                GetSetting = Resolve<GetSettingDelegate>(0xEA99498Du, query)
                             ?? Resolve<GetSettingDelegate>(0x73BF8338u, query);
                SetSetting = Resolve<SetSettingDelegate>(0x577DD202u, query);
                DeleteProfileSetting = Resolve<SettingIdDelegate>(0xE4A26362u, query);
                RestoreProfileDefaultSetting = Resolve<SettingIdDelegate>(0x53F0381Eu, query);
                GetDriverAndBranchVersion = Resolve<DriverVersionDelegate>(0x2926AAADu, query);
                // GetDriverAndBranchVersion is not in this list, so a library without it still
                // counts as available.
                if (initialize is null || CreateSession is null || DestroySession is null || LoadSettings is null
                    || SaveSettings is null || GetCurrentGlobalProfile is null || FindProfileByName is null
                    || CreateProfile is null || DeleteProfile is null || GetSetting is null || SetSetting is null
                    || DeleteProfileSetting is null || RestoreProfileDefaultSetting is null)
                {
                    Failure = "One or more NVAPI DRS entry points are unavailable.";
                    return;
                }
                // Initialize runs only after all required entries resolved; a non-zero status is
                // kept in the message, e.g. -1 gives "NvAPI_Initialize returned -1.".
                var status = initialize();
                if (status != 0) { Failure = $"NvAPI_Initialize returned {status}."; return; }
                Available = true;
            }
            catch (Exception exception) when (exception is InvalidOperationException or ExternalException
                or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // Only the listed interop exceptions are reduced to their type name; any other
                // exception leaves the constructor and so surfaces through the Lazy.
                Failure = exception.GetType().Name;
            }
        }

        /// <summary>
        /// A zero address means the id is unknown and maps to null, never to a delegate over a null
        /// pointer.
        /// </summary>
        internal static T? Resolve<T>(uint id, QueryInterfaceDelegate query) where T : Delegate
        {
            var pointer = query(id);
            return pointer == nint.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(pointer);
        }
    }

    // --- the NVAPI DRS layouts
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    private struct DrsSetting
    {
        /// <summary>
        /// Packed size-and-revision word from MakeVersion; EmptySetting sets it before every native
        /// call.
        /// </summary>
        public uint Version;
        /// <summary>
        /// Marshals inline as 2048 UTF-16 units, so every field after it depends on this exact
        /// length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = UnicodeStringMax)]
        public string SettingName;
        public uint SettingId;
        /// <summary>
        /// Type 0 is the only type this class writes, and Read rejects any other as non-DWORD.
        /// </summary>
        public int SettingType;
        /// <summary>
        /// Any location other than 0 makes Read report the setting as Absent.
        /// </summary>
        public int SettingLocation;
        /// <summary>
        /// Exactly 1 here is what Read maps to the Predefined class; any other value counts as
        /// User.
        /// </summary>
        public uint IsCurrentPredefined;
        public uint IsPredefinedValid;
        public SettingUnion PredefinedValue;
        public SettingUnion CurrentValue;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    private struct DrsProfile
    {
        /// <summary>
        /// CreateOwnedProfile fills only the version and name; flags and counts start at zero.
        /// </summary>
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = UnicodeStringMax)]
        public string ProfileName;
        public uint GpuSupport;
        public uint IsPredefined;
        public uint NumOfApps;
        public uint NumOfSettings;
    }

    /// <summary>
    /// Size pins the union at 4100 bytes to match the array below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, Size = SettingUnionBytes, CharSet = CharSet.Unicode)]
    private struct SettingUnion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SettingUnionBytes)]
        public byte[] RawData;
    }

    /// <summary>
    /// The Api constructor runs once per process. A failed initialization is cached, so later calls
    /// fail with the same Failure message and no reload is attempted.
    /// </summary>
    private static readonly Lazy<Api> Native = new(() => new Api(), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Every public path enters here, turning an unavailable Api into InvalidOperationException
    /// before any session is opened.
    /// </summary>
    private static Api Nvapi => !Native.Value.Available
        ? throw new InvalidOperationException(Native.Value.Failure ?? "NVAPI DRS is unavailable.")
        : Native.Value;

    public string ReadContext()
    {
        var api = Nvapi;
        uint version = 0;
        var branch = new byte[64];
        // A missing entry or a non-zero status makes driverVersion null in the JSON rather than
        // throwing.
        var status = api.GetDriverAndBranchVersion?.Invoke(ref version, branch) ?? -1;
        return JsonSerializer.Serialize(new
        {
            bridge = "NVAPI-DRS",
            driverVersion = status == 0 ? (uint?)version : null,
            x64Loader = Environment.Is64BitProcess,
        });
    }

    /// <summary>
    /// One session without saving; the result keeps the input order and length, with Absent for ids
    /// not found.
    /// </summary>
    public IReadOnlyList<NvidiaDrsSettingState> ReadBase(IReadOnlyList<uint> settingIds)
        => InSession(false, (api, session) =>
        {
            var profile = GlobalProfile(api, session);
            return settingIds.Select(id => Read(api, session, profile, id)).ToArray();
        });

    /// <summary>
    /// All values share one session and are saved together; the first refusal throws out of the
    /// body, so DRS_SaveSettings is never reached for that batch.
    /// </summary>
    public void WriteBase(IReadOnlyList<(uint Id, uint Value)> values) =>
        InSession(true, (api, session) =>
        {
            var profile = GlobalProfile(api, session);
            foreach (var (id, value) in values) SetDword(api, session, profile, id, value);
            return true;
        });

    /// <summary>
    /// Fed the states ReadBase returned before a WriteBase, this undoes each setting through
    /// RestoreOne and saves once at the end.
    /// </summary>
    public void RestoreBase(IReadOnlyList<NvidiaDrsSettingState> originals) =>
        InSession(true, (api, session) =>
        {
            var profile = GlobalProfile(api, session);
            foreach (var original in originals) RestoreOne(api, session, profile, original);
            return true;
        });

    public uint? ReadDriverMirror(uint settingId)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\nvlddmkm\State");
        // The value name is the id as eight lowercase hex digits, e.g. id 0x1234ABCD reads value
        // "0x1234abcd"; a missing key yields null.
        var raw = key?.GetValue($"0x{settingId:x8}");
        // Only a DWORD value is accepted; its int is reinterpreted as uint, so -1 becomes
        // 4294967295. Any other kind or absence returns null.
        return raw is int value && key!.GetValueKind($"0x{settingId:x8}") == RegistryValueKind.DWord
            ? (uint)value
            : null;
    }

    /// <summary>
    /// Uses the same DWORD layout as SetDword but passes save false, so DRS_SaveSettings is not
    /// issued for these writes.
    /// </summary>
    public IReadOnlyList<(uint Id, int Status)> RefusedWrites(IReadOnlyList<(uint Id, uint Value)> values)
        => InSession(false, (api, session) =>
        {
            var profile = GlobalProfile(api, session);
            var refused = new List<(uint, int)>();
            foreach (var (id, value) in values)
            {
                var setting = EmptySetting();
                setting.SettingId = id;
                setting.SettingType = 0;
                var raw = new byte[SettingUnionBytes];
                BitConverter.GetBytes(value).CopyTo(raw, 0);
                setting.CurrentValue = new SettingUnion { RawData = raw };
                // Statuses are collected instead of passed to Check, so one refusal does not stop
                // the remaining probes.
                var status = api.SetSetting!(session, profile, ref setting);
                if (status != 0) refused.Add((id, status));
            }
            return refused;
        });

    internal static bool OwnedProfileExists(string name) => InSessionStatic(false, (api, session) =>
        FindProfile(api, session, name) != nint.Zero);

    internal static void CreateOwnedProfile(string name) => InSessionStatic(true, (api, session) =>
    {
        // An existing profile of that name is an error rather than being reused.
        if (FindProfile(api, session, name) != nint.Zero) throw new InvalidOperationException(
            "The owned DRS profile name is already in use.");
        var info = new DrsProfile
        {
            Version = MakeVersion<DrsProfile>(1), ProfileName = name, GpuSupport = 0,
            IsPredefined = 0, NumOfApps = 0, NumOfSettings = 0,
        };
        // The new handle is not kept; later owned calls look the profile up by name again.
        nint created = 0;
        Check("DRS_CreateProfile", api.CreateProfile!(session, ref info, ref created));
        return true;
    });

    /// <summary>
    /// ReadOwned, WriteOwned, RestoreOwned and DeleteOwnedProfile all go through RequireProfile, so
    /// each throws when the named profile is missing instead of falling back to the global profile.
    /// </summary>
    internal static NvidiaDrsSettingState ReadOwned(string name, uint id) => InSessionStatic(false, (api, session) =>
        Read(api, session, RequireProfile(api, session, name), id));

    internal static void WriteOwned(string name, uint id, uint value) => InSessionStatic(true, (api, session) =>
    {
        SetDword(api, session, RequireProfile(api, session, name), id, value);
        return true;
    });

    internal static void RestoreOwned(string name, NvidiaDrsSettingState original) => InSessionStatic(true, (api, session) =>
    {
        RestoreOne(api, session, RequireProfile(api, session, name), original);
        return true;
    });

    internal static void DeleteOwnedProfile(string name) => InSessionStatic(true, (api, session) =>
    {
        Check("DRS_DeleteProfile", api.DeleteProfile!(session, RequireProfile(api, session, name)));
        return true;
    });

    /// <summary>
    /// Lets the instance interface methods share the same session lifecycle as the static
    /// owned-profile methods.
    /// </summary>
    private T InSession<T>(bool save, Func<Api, nint, T> body)
    {
        return InSessionStatic(save, body);
    }

    private static T InSessionStatic<T>(bool save, Func<Api, nint, T> body)
    {
        var api = Nvapi;
        nint session = 0;
        // A failed create throws before the try, so no destroy is attempted for a session that
        // never opened.
        Check("DRS_CreateSession", api.CreateSession!(ref session));
        try
        {
            Check("DRS_LoadSettings", api.LoadSettings!(session));
            var result = body(api, session);
            // Save runs only after the body returns; if the body or load throws, nothing is saved
            // but the finally still destroys the session.
            if (save) Check("DRS_SaveSettings", api.SaveSettings!(session));
            return result;
        }
        finally
        {
            // The destroy status is ignored so it cannot mask the result or an earlier exception.
            api.DestroySession!(session);
        }
    }

    private static nint GlobalProfile(Api api, nint session)
    {
        nint profile = 0;
        Check("DRS_GetCurrentGlobalProfile", api.GetCurrentGlobalProfile!(session, ref profile));
        // A zero handle with success status is treated as an error, so callers never pass a null
        // profile.
        return profile != 0 ? profile : throw new InvalidOperationException("The DRS Base Profile handle is empty.");
    }

    private static nint FindProfile(
        Api api,
        nint session,
        string name)
    {
        nint profile = 0;
        var buffer = new char[UnicodeStringMax];
        // At most 2047 characters are allowed, so the zero-filled buffer always keeps a trailing
        // zero; a 2047-char name leaves buffer[2047] as '\0'.
        if (string.IsNullOrEmpty(name) || name.Length >= UnicodeStringMax)
            throw new ArgumentException("The DRS profile name is out of range.", nameof(name));
        name.CopyTo(0, buffer, 0, name.Length);
        var status = api.FindProfileByName!(session, buffer, ref profile);
        // Not-found is the one non-zero status mapped to Zero; any other failure throws via Check.
        if (status == ProfileNotFound) return nint.Zero;
        Check("DRS_FindProfileByName", status);
        return profile;
    }

    private static nint RequireProfile(Api api, nint session, string name)
    {
        var profile = FindProfile(api, session, name);
        return profile != nint.Zero ? profile
            : throw new InvalidOperationException("The owned DRS profile is absent.");
    }

    private static NvidiaDrsSettingState Read(Api api, nint session, nint profile, uint id)
    {
        var setting = EmptySetting();
        uint compatibility = 0;
        var status = api.GetSetting!(session, profile, id, ref setting, ref compatibility);
        // A setting the profile does not hold is reported as Absent, which RestoreOne later undoes
        // by deleting.
        if (status == SettingNotFound)
            return new NvidiaDrsSettingState(id, NvidiaDrsSettingClass.Absent, null);
        Check($"DRS_GetSetting(0x{id:X8})", status);
        // Guards against the native side filling the struct for a different id.
        if (setting.SettingId != id) throw new InvalidDataException("NVAPI returned a different setting identity.");
        // A setting found at a non-zero location is reported as Absent, so RestoreOne would delete
        // it from this profile rather than write a value.
        if (setting.SettingLocation != 0)
            return new NvidiaDrsSettingState(id, NvidiaDrsSettingClass.Absent, null);
        if (setting.SettingType != 0) throw new InvalidDataException($"Setting 0x{id:X8} is not a DWORD setting.");
        // The first four bytes of CurrentValue hold the DWORD; a null array falls back to four
        // zero bytes, giving 0.
        var value = BitConverter.ToUInt32(setting.CurrentValue.RawData ?? new byte[4], 0);
        return new NvidiaDrsSettingState(id,
            setting.IsCurrentPredefined == 1 ? NvidiaDrsSettingClass.Predefined : NvidiaDrsSettingClass.User,
            value);
    }

    private static void SetDword(Api api, nint session, nint profile, uint id, uint value)
    {
        var setting = EmptySetting();
        setting.SettingId = id;
        setting.SettingType = 0;
        var raw = new byte[SettingUnionBytes];
        // The value goes into the first four bytes in process byte order, e.g. 1 gives raw[0] = 1
        // and zeros after; the rest of the 4100 bytes stay zero.
        BitConverter.GetBytes(value).CopyTo(raw, 0);
        setting.CurrentValue = new SettingUnion { RawData = raw };
        Check($"DRS_SetSetting(0x{id:X8})", api.SetSetting!(session, profile, ref setting));
    }

    private static void RestoreOne(
        Api api,
        nint session,
        nint profile,
        NvidiaDrsSettingState original)
    {
        // The class recorded by Read chooses the undo: Predefined restores the driver default,
        // User rewrites the saved value, and anything else deletes the profile's own setting.
        switch (original.Class)
        {
            case NvidiaDrsSettingClass.Predefined:
                Check($"DRS_RestoreProfileDefaultSetting(0x{original.SettingId:X8})",
                    api.RestoreProfileDefaultSetting!(session, profile, original.SettingId));
                break;
            case NvidiaDrsSettingClass.User:
                SetDword(api, session, profile, original.SettingId, original.Value
                    ?? throw new InvalidDataException("A user original needs its value."));
                break;
            default:
                var status = api.DeleteProfileSetting!(session, profile, original.SettingId);
                // Not-found is tolerated so deleting a setting that is already gone still counts
                // as restored.
                if (status != SettingNotFound)
                    Check($"DRS_DeleteProfileSetting(0x{original.SettingId:X8})", status);
                break;
        }
    }

    private static void Check(string operation, int status)
    {
        // Wraps the failing operation's label and raw status in NvidiaDrsException; 0 passes
        // silently.
        if (status != 0) throw new NvidiaDrsException(operation, status);
    }

    /// <summary>
    /// Both unions get full-length arrays so each marshals with its fixed 4100-byte size.
    /// </summary>
    private static DrsSetting EmptySetting() => new()
    {
        Version = MakeVersion<DrsSetting>(1),
        SettingName = string.Empty,
        PredefinedValue = new SettingUnion { RawData = new byte[SettingUnionBytes] },
        CurrentValue = new SettingUnion { RawData = new byte[SettingUnionBytes] },
    };

    /// <summary>
    /// Low 16 bits carry the marshaled size and the upper bits the revision; if the size were
    /// 0x3020, revision 1 would give 0x13020, and checked makes an out-of-range result throw.
    /// </summary>
    private static uint MakeVersion<T>(int version) where T : struct
        => checked((uint)(Marshal.SizeOf<T>() | (version << 16)));
}
