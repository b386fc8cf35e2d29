/*
 * Reads NVAPI DRS settings without writing anything, along two separate paths. The first path
 * resolves one fully qualified executable to its application profile and reads a chosen set of
 * DWORD settings. ReadSelectedGameDwordsCore does this while a file-identity inspection holds the
 * executable's baseline. TryReadApplicationDwordSettingsCore holds an operation lease around
 * ReadApplicationDwordSettings, which reads the lookup, profile, membership and settings twice
 * through an IApplicationReadSession and rejects any change between the passes. The second path,
 * TryReadCustomizedBaseProfile, reads current-profile overrides from the global profile.
 * NvapiDrsReader is a lazily built process-wide binding to the NVAPI entry points that both paths
 * share.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Gaming;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Gpu;

[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsNvidiaDrsFastProbe
{
    /// <summary>
    /// Carries a stable failure code. Both catch sites report this code in place of the exception
    /// type name, so callers see values such as "APPLICATION_SESSION_MISSING" rather than
    /// "InvalidOperationException".
    /// </summary>
    private sealed class ApplicationReadException(string code) : InvalidOperationException(code)
    {
        internal string Code { get; } = code;
    }

    /// <summary>
    /// Upper bound on a profile's associated applications. ReadApplicationMembership,
    /// CompleteObservedApplicationData and the page capacity check in ReadApplications all enforce
    /// it.
    /// </summary>
    internal const uint MaxProfileApplications = 256;
    /// <summary>
    /// Cap on how many setting IDs one request may select. The same cap bounds the SelectedSettings
    /// count accepted in a snapshot.
    /// </summary>
    private const int MaxApplicationSettings = 64;
    /// <summary>
    /// Page capacity used for the full global-profile enumeration. ReadCustomizedSettingsBounded
    /// asks for this many entries in its single data page.
    /// </summary>
    private const int MaxSettings = 1024;
    /// <summary>
    /// Inline UTF-16 length of every ByValTStr field. Marshaling keeps one character for the
    /// terminator, so the text checks here demand lengths strictly below this value.
    /// </summary>
    private const int NvapiUnicodeStringMax = 2048;
    /// <summary>
    /// Byte size of each inline setting value union, used by both NativePublicSettingUnion and
    /// NvDrsSettingUnion.
    /// </summary>
    private const int NvapiSettingUnionBytes = 4100;

    /// <summary>
    /// Managed copy of a decoded NativeApplication. Record equality compares every field, and the
    /// membership, resolution and double-read checks rely on that comparison to identify one
    /// association.
    /// </summary>
    internal sealed record ApplicationSpecification(
        uint Version,
        uint IsPredefined,
        string AppName,
        string FriendlyName,
        string Launcher,
        string FileInFolder,
        uint Flags,
        string CommandLine)
    {
        /// <summary>
        /// Replaces the generated record output, so logging or interpolation never prints the
        /// names, launcher, folder file or command line.
        /// </summary>
        public override string ToString() => "NVIDIA application specification (redacted)";
    }

    /// <summary>
    /// Decoded profile information. Value equality lets the second pass detect any change in name,
    /// counts or flags since the first read.
    /// </summary>
    internal sealed record ApplicationProfile(
        uint Version,
        string Name,
        uint GpuSupport,
        uint IsPredefined,
        uint ApplicationCount,
        uint SettingCount)
    {
        public override string ToString() => "NVIDIA profile information (redacted)";
    }

    /// <summary>
    /// Pairs the raw profile handle with the application that FindApplication resolved. Equality
    /// compares the handle value as well as the whole specification.
    /// </summary>
    internal sealed record ApplicationLookup(
        IntPtr Profile,
        ApplicationSpecification Application)
    {
        public override string ToString() => "NVIDIA application lookup (redacted)";
    }

    /// <summary>
    /// NativeCount is the count the native call reported. EndEnumeration is true only when the call
    /// returned -7, and that page always has zero applications.
    /// </summary>
    internal sealed record ApplicationPage(
        uint NativeCount,
        bool EndEnumeration,
        IReadOnlyList<ApplicationSpecification> Applications);

    /// <summary>
    /// PredefinedValue is null exactly when IsPredefinedValid is 0. ReadSelectedDwords and
    /// CompleteObservedApplicationData both reject any setting that breaks this pairing.
    /// </summary>
    internal sealed record ApplicationDwordSetting(
        uint SettingId,
        uint Location,
        uint IsCurrentPredefined,
        uint IsPredefinedValid,
        uint CurrentValue,
        uint? PredefinedValue);

    /// <summary>
    /// Result of a successful double read. StartedAtUtc and CompletedAtUtc bracket the read and
    /// must fall inside the caller's own interval in HasContainedApplicationInterval.
    /// </summary>
    internal sealed record ApplicationDwordSnapshot(
        string RequestedPath,
        ApplicationProfile Profile,
        ApplicationSpecification ResolvedApplication,
        ImmutableArray<ApplicationSpecification> Applications,
        ImmutableDictionary<uint, ApplicationDwordSetting> SelectedSettings,
        DateTimeOffset StartedAtUtc,
        DateTimeOffset CompletedAtUtc)
    {
        /// <summary>
        /// Both flags are constant false on every instance, so nothing carried in a snapshot grants
        /// permission to write settings or counts as native qualification.
        /// </summary>
        public bool MutationAuthorized => false;
        public bool NativeQualified => false;

        /// <summary>
        /// Reports only the two counts, keeping paths and values out of text output.
        /// </summary>
        public override string ToString()
            => $"NVIDIA application observation ({Applications.Length} associations, {SelectedSettings.Count} selected settings)";
    }

    /// <summary>
    /// True only when both snapshots are non-null, both paths pass IsBoundedApplicationPath, the
    /// paths match ordinally (case differences count as different) and the complete read data
    /// compares equal.
    /// </summary>
    internal static bool HaveSameObservedApplicationDwords(
        ApplicationDwordSnapshot left, ApplicationDwordSnapshot right)
    {
        return left is not null && right is not null
            && IsBoundedApplicationPath(left.RequestedPath)
            && IsBoundedApplicationPath(right.RequestedPath)
            && string.Equals(left.RequestedPath, right.RequestedPath, StringComparison.Ordinal)
            && HaveSameApplicationReadData(
                left.Profile,
                left.ResolvedApplication,
                left.Applications,
                left.SelectedSettings,
                right.Profile,
                right.ResolvedApplication,
                right.Applications,
                right.SelectedSettings);
    }

    /// <summary>
    /// Accepts 1 to 2047 characters with no NUL, a fully qualified form and a non-empty file name.
    /// For example "C:\Games\" fails because its file name is empty, and "game.exe" fails because
    /// it is relative.
    /// </summary>
    private static bool IsBoundedApplicationPath(string path)
    {
        return path is { Length: > 0 and < NvapiUnicodeStringMax }
            && !path.Contains('\0')
            && Path.IsPathFullyQualified(path)
            && !string.IsNullOrEmpty(Path.GetFileName(path));
    }

    /// <summary>
    /// Validates both sides completely before any comparison, so incomplete data never compares
    /// equal, even to itself. Profiles and resolved applications are compared with record equality,
    /// and settings are compared by count first and then key by key.
    /// </summary>
    private static bool HaveSameApplicationReadData(
        ApplicationProfile leftProfile,
        ApplicationSpecification leftResolved,
        ImmutableArray<ApplicationSpecification> leftApplications,
        ImmutableDictionary<uint, ApplicationDwordSetting> leftSettings,
        ApplicationProfile rightProfile,
        ApplicationSpecification rightResolved,
        ImmutableArray<ApplicationSpecification> rightApplications,
        ImmutableDictionary<uint, ApplicationDwordSetting> rightSettings)
    {
        if (!CompleteObservedApplicationData(
                leftProfile, leftResolved, leftApplications, leftSettings)
            || !CompleteObservedApplicationData(
                rightProfile, rightResolved, rightApplications, rightSettings)
            || leftProfile != rightProfile
            || leftResolved != rightResolved
            || leftSettings.Count != rightSettings.Count)
        {
            return false;
        }

        // Both arrays are distinct, and each length equals its side's ApplicationCount, which
        // matches because the profiles are equal. So set equality here means the same members in
        // any order.
        return leftApplications.ToHashSet().SetEquals(rightApplications)
            && leftSettings.All(pair =>
                rightSettings.TryGetValue(pair.Key, out var other)
                && other == pair.Value);
    }

    /// <summary>
    /// Structural check on observed data. The profile version must match, the name must be present,
    /// and there must be 1 to 256 distinct valid applications whose number equals ApplicationCount,
    /// with the resolved application among them exactly once. There must be 1 to 64 settings with
    /// non-zero keys that match their SettingId and a consistent predefined pairing.
    /// </summary>
    private static bool CompleteObservedApplicationData(
        ApplicationProfile? profile,
        ApplicationSpecification? resolved,
        ImmutableArray<ApplicationSpecification> applications,
        ImmutableDictionary<uint, ApplicationDwordSetting>? settings)
        => profile is not null
            && profile.Version == NativeVersion<NativeApplicationProfile>(1)
            && BoundedNativeText(profile.Name, required: true)
            && !applications.IsDefault
            && applications.Length is > 0 and <= (int)MaxProfileApplications
            && (ulong)profile.ApplicationCount == (ulong)applications.Length
            && CompleteObservedApplication(resolved)
            && applications.All(CompleteObservedApplication)
            && applications.Distinct().Count() == applications.Length
            && applications.Count(app => app == resolved) == 1
            && settings is { Count: > 0 and <= MaxApplicationSettings }
            && settings.All(pair =>
            {
                var setting = pair.Value;
                return pair.Key != 0
                    && setting is not null
                    && setting.SettingId == pair.Key
                    && (setting.IsPredefinedValid == 0) == !setting.PredefinedValue.HasValue;
            });

    /// <summary>
    /// Repeats the field checks of DecodeNativeApplication for records that already exist, so a
    /// hand-built or altered specification is rejected the same way.
    /// </summary>
    private static bool CompleteObservedApplication(ApplicationSpecification? app)
        => app is not null
            && app.Version == NativeVersion<NativeApplication>(4)
            && BoundedNativeText(app.AppName, required: true)
            && BoundedNativeText(app.FriendlyName)
            && BoundedNativeText(app.Launcher)
            && BoundedNativeText(app.FileInFolder)
            && BoundedNativeText(app.CommandLine);

    /// <summary>
    /// Rechecks the whole snapshot before using it. The method returns false when the snapshot is
    /// incomplete or the ID was not selected; otherwise the result and the observation come from
    /// NvidiaDwordSettingProvenance.TryDescribe.
    /// </summary>
    internal static bool TryDescribeSelectedApplicationDword(
        ApplicationDwordSnapshot? snapshot,
        uint settingId,
        out NvidiaDwordSettingProvenance? observation)
    {
        observation = null;
        if (snapshot is null
            || !IsBoundedApplicationPath(snapshot.RequestedPath)
            || !CompleteObservedApplicationData(
                snapshot.Profile,
                snapshot.ResolvedApplication,
                snapshot.Applications,
                snapshot.SelectedSettings)
            || !snapshot.SelectedSettings.TryGetValue(
                settingId, out var selected)
            || selected is not { } setting)
            return false;

        return NvidiaDwordSettingProvenance.TryDescribe(
            setting.SettingId,
            setting.Location,
            setting.IsCurrentPredefined,
            setting.IsPredefinedValid,
            setting.CurrentValue,
            setting.PredefinedValue,
            out observation);
    }

    /// <summary>
    /// Production wiring for the core reader. Sessions come from the shared NvapiDrsReader, and the
    /// lease comes from the profile operation gate and observes the same cancellation token.
    /// </summary>
    internal static bool TryReadApplicationDwordSettings(
        string path,
        IReadOnlyCollection<uint> settingIds,
        out ApplicationDwordSnapshot? snapshot,
        out string? failure,
        CancellationToken cancellationToken = default)
        => TryReadApplicationDwordSettingsCore(
            path,
            settingIds,
            () => NvapiDrsReader.Instance.OpenApplicationSession(),
            () => WindowsNvidiaProfileOperationGate.AcquireForDetection(
                cancellationToken),
            out snapshot,
            out failure,
            cancellationToken);

    /// <summary>
    /// The session and lease factories, and the clock, are injectable. On failure snapshot is null
    /// and failure holds a code or an exception type name; exceptions outside the filter propagate
    /// unchanged.
    /// </summary>
    internal static bool TryReadApplicationDwordSettingsCore(
        string path,
        IReadOnlyCollection<uint> settingIds,
        Func<IApplicationReadSession> openSession,
        Func<IDisposable> acquireLease,
        out ApplicationDwordSnapshot? snapshot,
        out string? failure,
        CancellationToken cancellationToken = default,
        Func<DateTimeOffset>? clock = null)
    {
        snapshot = null;
        // A successful call leaves failure as an empty string, not null.
        failure = string.Empty;
        try
        {
            ArgumentNullException.ThrowIfNull(openSession);
            ArgumentNullException.ThrowIfNull(acquireLease);
            // The request is validated before the lease is taken, so a malformed path or ID list
            // fails without touching the gate.
            var ids = ValidateApplicationRequest(
                path, settingIds, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The lease stays held across both read passes. It is released when the method returns
            // or an exception leaves the try block, and a factory that returns null is a failure.
            using var lease = acquireLease()
                ?? throw ReadFailure(
                    "APPLICATION_OPERATION_LEASE_MISSING");
            // The inner reader validates the path and IDs again itself, because it is also
            // callable directly.
            snapshot = ReadApplicationDwordSettings(
                path,
                ids,
                openSession,
                cancellationToken,
                clock);
            return true;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
            or ArgumentException
            or InvalidDataException
            or ExternalException
            or DllNotFoundException
            or EntryPointNotFoundException
            or BadImageFormatException
            or OverflowException
            or TimeoutException
            or UnauthorizedAccessException
            or System.Security.SecurityException
            or OperationCanceledException)
        {
            snapshot = null;
            // For example a cancelled read reports "OperationCanceledException", while a profile
            // that changed between passes reports "APPLICATION_PROFILE_CHANGED_DURING_READ".
            failure = (exception as ApplicationReadException)?.Code
                ?? exception.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Copies at most 65 IDs, so an oversized collection is detected without being enumerated in
    /// full. More than 64 IDs, an empty list or any zero ID is rejected. Duplicates count toward
    /// the limit before they are removed, and the result is distinct and ascending: {5, 3, 5}
    /// becomes [3, 5].
    /// </summary>
    private static uint[] ValidateApplicationRequest(
        string path,
        IReadOnlyCollection<uint> ids,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(ids);
        if (!IsBoundedApplicationPath(path))
            throw new ArgumentException(
                "A bounded fully qualified application path is required.");
        token.ThrowIfCancellationRequested();
        var requested = new List<uint>();
        foreach (var id in ids)
        {
            token.ThrowIfCancellationRequested();
            requested.Add(id);
            // Stopping right after the 65th element is enough to prove the limit was exceeded.
            if (requested.Count > MaxApplicationSettings)
                break;
        }

        token.ThrowIfCancellationRequested();
        if (requested.Count > MaxApplicationSettings
            || requested.Count == 0
            || requested.Any(id => id == 0))
            throw new ArgumentException("The selected setting IDs are invalid.");
        // Sorting fixes the order in which ReadSelectedDwords queries the settings, so both passes
        // issue identical call sequences.
        return requested.Distinct().Order().ToArray();
    }

    /// <summary>
    /// Opens one session and reads the global profile handle, the application lookup, the profile
    /// info, the membership and the selected DWORDs. It then reads them all a second time and
    /// throws a coded failure if anything differs. The session is disposed on every exit.
    /// </summary>
    internal static ApplicationDwordSnapshot ReadApplicationDwordSettings(
        string path,
        IReadOnlyCollection<uint> settingIds,
        Func<IApplicationReadSession> openSession,
        CancellationToken token = default,
        Func<DateTimeOffset>? clock = null)
    {
        var ids = ValidateApplicationRequest(path, settingIds, token);
        ArgumentNullException.ThrowIfNull(openSession);
        // The default clock is the system UTC time, and every value is converted to UTC so that
        // interval comparisons are not skewed by offsets.
        clock ??= () => DateTimeOffset.UtcNow;
        // The start time is taken before the session opens, so the snapshot interval covers
        // session creation and settings load.
        var started = clock().ToUniversalTime();
        token.ThrowIfCancellationRequested();
        using var session = openSession()
            ?? throw ReadFailure("APPLICATION_SESSION_MISSING");
        token.ThrowIfCancellationRequested();
        // The global profile handle is read first, so the application's profile can be proven
        // distinct from it.
        var profile = session.ReadCurrentGlobalProfile();
        // A zero global handle is reported with the same code as an application that resolves to
        // the global profile.
        if (profile == 0)
            throw ReadFailure("APPLICATION_PROFILE_NOT_DISTINCT_FROM_GLOBAL");
        var lookup = session.FindApplication(path);
        // Only an application that resolves to its own non-zero profile, different from the global
        // one, can produce a snapshot.
        if (lookup.Profile == 0 || lookup.Profile == profile)
            throw ReadFailure(
                "APPLICATION_PROFILE_NOT_DISTINCT_FROM_GLOBAL");
        var profileInfo = session.ReadProfile(lookup.Profile);
        var applications = ReadApplicationMembership(
            session, lookup, profileInfo, token);
        var settings = ReadSelectedDwords(
            session, lookup.Profile, ids, token);
        token.ThrowIfCancellationRequested();
        // In the second pass a changed lookup, global handle or profile info fails immediately,
        // before membership and settings are read again.
        var repeated = session.FindApplication(path);
        if (repeated != lookup
            || session.ReadCurrentGlobalProfile() != profile
            || session.ReadProfile(lookup.Profile) != profileInfo)
            throw ReadFailure(
                "APPLICATION_PROFILE_CHANGED_DURING_READ");
        // The repeated membership and settings go through HaveSameApplicationReadData, which also
        // validates both passes in full.
        var repeatedApplications = ReadApplicationMembership(
            session, repeated, profileInfo, token);
        var repeatedSettings = ReadSelectedDwords(
            session, lookup.Profile, ids, token);
        if (!HaveSameApplicationReadData(
                profileInfo, lookup.Application,
                applications, settings,
                profileInfo, repeated.Application,
                repeatedApplications, repeatedSettings))
            throw ReadFailure(
                "APPLICATION_SELECTED_STATE_CHANGED_DURING_READ");
        token.ThrowIfCancellationRequested();
        // The completion time is taken after both passes, so the interval spans all native calls
        // that produced the data.
        return new ApplicationDwordSnapshot(
            path,
            profileInfo,
            lookup.Application,
            applications,
            settings,
            started,
            clock().ToUniversalTime());
    }

    /// <summary>
    /// Asks for exactly ApplicationCount entries from index 0, then probes index ApplicationCount
    /// with capacity 1, which must return nothing. With a count of 3, ReadApplications(0, 3) must
    /// return three distinct applications including the resolved one, and ReadApplications(3, 1)
    /// must return an empty page.
    /// </summary>
    private static ImmutableArray<ApplicationSpecification> ReadApplicationMembership(
        IApplicationReadSession session,
        ApplicationLookup lookup,
        ApplicationProfile profile,
        CancellationToken token)
    {
        // A profile with zero applications cannot contain the resolved application. A count over
        // 256 would exceed the page capacity ReadApplications accepts.
        if (profile.ApplicationCount is 0 or > MaxProfileApplications)
            throw ReadFailure(
                "APPLICATION_MEMBERSHIP_BOUND_OR_COUNT_INVALID");
        token.ThrowIfCancellationRequested();
        var first = session.ReadApplications(
            lookup.Profile, 0, profile.ApplicationCount);
        // An end-of-enumeration page here means the native side returned nothing although
        // ApplicationCount was non-zero. A short page means fewer entries than reported.
        if (first is null || first.Applications is null || first.EndEnumeration
            || first.NativeCount != profile.ApplicationCount
            || first.Applications.Count != first.NativeCount)
            throw ReadFailure("APPLICATION_MEMBERSHIP_INCOMPLETE");
        var applications = first.Applications.ToImmutableArray();
        // Duplicate specifications or a resolved application that is missing or repeated make the
        // association set ambiguous, so the read fails.
        if (applications.Any(app => app is null)
            || applications.Distinct().Count() != applications.Length
            || applications.Count(app => app == lookup.Application) != 1)
            throw ReadFailure(
                "APPLICATION_ASSOCIATION_IDENTITY_INCOMPLETE");
        token.ThrowIfCancellationRequested();
        // A -7 status produces a page with a count of 0 and an empty list, which passes this
        // check. Any returned entry means the profile holds more applications than its info
        // reported.
        var terminal = session.ReadApplications(
            lookup.Profile, first.NativeCount, 1);
        if (terminal is null
            || terminal.Applications is null
            || terminal.NativeCount != 0
            || terminal.Applications.Count != 0)
            throw ReadFailure(
                "APPLICATION_MEMBERSHIP_EXCEEDS_OBSERVED_COUNT");
        return applications;
    }

    /// <summary>
    /// Reads each ID in ascending order through ReadDword and fails on the first null, mismatched
    /// or inconsistent result. The IDs are already distinct, so builder.Add never meets a duplicate
    /// key.
    /// </summary>
    private static ImmutableDictionary<uint, ApplicationDwordSetting>
        ReadSelectedDwords(
            IApplicationReadSession session,
            IntPtr profile,
            uint[] ids,
            CancellationToken token)
    {
        var builder = ImmutableDictionary
            .CreateBuilder<uint, ApplicationDwordSetting>();
        foreach (var id in ids)
        {
            token.ThrowIfCancellationRequested();
            var setting = session.ReadDword(profile, id);
            if (setting is null
                || setting.SettingId != id
                || (setting.IsPredefinedValid == 0)
                    != !setting.PredefinedValue.HasValue)
                throw ReadFailure(
                    "APPLICATION_SETTING_IDENTITY_OR_MATERIAL_INVALID");
            builder.Add(id, setting);
        }
        return builder.ToImmutable();
    }

    private static ApplicationReadException ReadFailure(string code)
        => new(code);

    /// <summary>
    /// Zero is success. Any other status becomes a coded failure combining the operation and the
    /// number, for example -3 from GetProfileInfo gives "DRS_PROFILE_INFO_STATUS_-3".
    /// </summary>
    private static void RequireReadStatus(int status, string operation)
    {
        if (status != 0)
            throw ReadFailure($"{operation}_STATUS_{status}");
    }


    /// <summary>
    /// The returned session has already created its native session and loaded settings, or the
    /// constructor has thrown.
    /// </summary>
    internal static IApplicationReadSession OpenApplicationReadSession(
        IApplicationReadNative native)
        => new NativeApplicationReadSession(native);

    /// <summary>
    /// Packs the marshaled size into the low 16 bits and the version above them. NativeApplication
    /// marshals to 20492 bytes (two uints, five 4096-byte strings, one uint), so version 4 gives
    /// 20492 | 262144 = 282636.
    /// </summary>
    internal static uint NativeVersion<T>(int version) where T : struct
        => checked((uint)(Marshal.SizeOf<T>() | (version << 16)));

    /// <summary>
    /// Prefills a lookup buffer stamped with version 4 so the native call knows which layout it is
    /// filling. Every string field starts empty.
    /// </summary>
    internal static NativeApplication EmptyNativeApplication()
        => new()
        {
            Version = NativeVersion<NativeApplication>(4),
            AppName = string.Empty,
            FriendlyName = string.Empty,
            Launcher = string.Empty,
            FileInFolder = string.Empty,
            CommandLine = string.Empty
        };

    /// <summary>
    /// Non-null text shorter than the inline field, with no embedded NUL. When required is true the
    /// text must also be non-empty.
    /// </summary>
    private static bool BoundedNativeText(string? value, bool required = false)
        => value is not null
            && value.Length < NvapiUnicodeStringMax
            && !value.Contains('\0')
            && (!required || value.Length != 0);

    /// <summary>
    /// Turns a marshaled application into a record only after its version and all five text fields
    /// pass. AppName is the only text that must be non-empty.
    /// </summary>
    private static ApplicationSpecification DecodeNativeApplication(
        NativeApplication app)
    {
        if (app.Version != NativeVersion<NativeApplication>(4)
            || !BoundedNativeText(app.AppName, true)
            || !BoundedNativeText(app.FriendlyName)
            || !BoundedNativeText(app.Launcher)
            || !BoundedNativeText(app.FileInFolder)
            || !BoundedNativeText(app.CommandLine))
        {
            throw ReadFailure("APPLICATION_SPECIFICATION_INCOMPLETE");
        }

        return new ApplicationSpecification(
            app.Version,
            app.IsPredefined,
            app.AppName,
            app.FriendlyName,
            app.Launcher,
            app.FileInFolder,
            app.Flags,
            app.CommandLine);
    }

    /// <summary>
    /// Separate global-profile path. It takes no lease and does no second read, and its failure
    /// text includes the exception message. On failure, settings is an empty dictionary; a null ID
    /// collection throws before the try block and is not caught.
    /// </summary>
    public static bool TryReadCustomizedBaseProfile(
        IReadOnlyCollection<uint> relevantSettingIds,
        bool requireCompleteCustomizedState,
        out IReadOnlyDictionary<uint, NvidiaDrsFastSetting> settings,
        out string? failure)
    {
        ArgumentNullException.ThrowIfNull(relevantSettingIds);
        settings = new Dictionary<uint, NvidiaDrsFastSetting>();
        failure = string.Empty;

        try
        {
            var reader = NvapiDrsReader.Instance;
            if (!reader.IsAvailable)
            {
                // If the shared reader failed to initialize, its stored reason is returned instead
                // of throwing.
                failure = reader.InitializationFailure ?? "NVAPI DRS is unavailable.";
                return false;
            }

            // With requireCompleteCustomizedState every setting in the profile is enumerated.
            // Otherwise only the listed IDs are queried one at a time.
            settings = reader.ReadCustomizedGlobalProfile(
                relevantSettingIds,
                requireCompleteCustomizedState);
            return true;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
            or ExternalException
            or DllNotFoundException
            or EntryPointNotFoundException
            or BadImageFormatException
            or ArgumentException
            or OverflowException)
        {
            failure = $"{exception.GetType().Name}: {exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// Sequential layout with the name stored inline as 2048 UTF-16 characters. Its marshaled size
    /// forms the low half of the version stamp.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8,
        CharSet = CharSet.Unicode)]
    internal struct NativeApplicationProfile
    {
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NvapiUnicodeStringMax)]
        public string Name;
        public uint GpuSupport;
        public uint IsPredefined;
        public uint ApplicationCount;
        public uint SettingCount;
    }

    /// <summary>
    /// Five inline 2048-character strings follow the version and predefined flag. This is the
    /// per-slot layout that ReadApplications places in its unmanaged buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8,
        CharSet = CharSet.Unicode)]
    internal struct NativeApplication
    {
        public uint Version;
        public uint IsPredefined;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NvapiUnicodeStringMax)]
        public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NvapiUnicodeStringMax)]
        public string FriendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NvapiUnicodeStringMax)]
        public string Launcher;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NvapiUnicodeStringMax)]
        public string FileInFolder;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NvapiUnicodeStringMax)]
        public string CommandLine;
    }

    /// <summary>
    /// Both value unions are stored inline, so each instance carries two 4100-byte regions after
    /// the header fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4,
        CharSet = CharSet.Unicode)]
    internal struct NativeApplicationSetting
    {
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NvapiUnicodeStringMax)]
        public string Name;
        public uint SettingId;
        public uint Type;
        public uint Location;
        public uint IsCurrentPredefined;
        public uint IsPredefinedValid;
        public NativePublicSettingUnion Predefined;
        public NativePublicSettingUnion Current;
    }

    /// <summary>
    /// Dword and Qword share offset 0, and the explicit Size reserves the full union length so the
    /// struct matches the native layout. Only Dword is read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = NvapiSettingUnionBytes, Pack = 4)]
    internal struct NativePublicSettingUnion
    {
        [FieldOffset(0)] public uint Dword;
        [FieldOffset(0)] public ulong Qword;
    }

    /// <summary>
    /// Raw int status returns where zero means success. Tests can supply their own implementation
    /// through OpenApplicationReadSession.
    /// </summary>
    internal interface IApplicationReadNative
    {
        int CreateSession(ref IntPtr session);
        int DestroySession(IntPtr session);
        int LoadSettings(IntPtr session);
        int GetCurrentGlobalProfile(
            IntPtr session, ref IntPtr profile);
        int FindApplication(IntPtr session, string path,
            ref IntPtr profile, ref NativeApplication application);
        int GetProfileInfo(
            IntPtr session,
            IntPtr profile,
            ref NativeApplicationProfile info);
        int EnumApplications(IntPtr session,
            IntPtr profile, uint start,
            ref uint count, IntPtr applications);
        int GetSetting(
            IntPtr session,
            IntPtr profile,
            uint id,
            ref NativeApplicationSetting setting);
    }

    /// <summary>
    /// Typed operations over one open native session. Every implementation here throws on a
    /// non-zero status or malformed data instead of returning partial results.
    /// </summary>
    internal interface IApplicationReadSession : IDisposable
    {
        IntPtr ReadCurrentGlobalProfile();
        ApplicationLookup FindApplication(string fullyQualifiedPath);
        ApplicationProfile ReadProfile(IntPtr profile);
        ApplicationPage ReadApplications(
            IntPtr profile, uint start, uint capacity);
        ApplicationDwordSetting ReadDword(IntPtr profile, uint settingId);
    }

    /// <summary>
    /// Owns one native session handle from construction until Dispose. After Dispose, every read
    /// fails through Handle.
    /// </summary>
    private sealed class NativeApplicationReadSession :
        IApplicationReadSession
    {
        private readonly IApplicationReadNative _native;
        private IntPtr _session;

        internal NativeApplicationReadSession(
            IApplicationReadNative native)
        {
            _native = native
                ?? throw new ArgumentNullException(nameof(native));
            // The handle must be non-zero as well as the status zero; a successful call that
            // returns no handle is still a failure.
            var session = IntPtr.Zero;
            RequireReadStatus(
                native.CreateSession(ref session), "DRS_CREATE_SESSION");
            if (session == IntPtr.Zero)
                throw ReadFailure(
                    "DRS_CREATE_SESSION_RETURNED_NO_HANDLE");
            _session = session;
            // If loading settings fails, the new session is destroyed before the exception is
            // rethrown, so the handle is not left open.
            try
            {
                RequireReadStatus(
                    native.LoadSettings(session), "DRS_LOAD_SETTINGS");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reads go through this property so that use after Dispose raises
        /// "APPLICATION_SESSION_CLOSED" instead of passing a zero handle to native code.
        /// </summary>
        private IntPtr Handle
        {
            get
            {
                if (_session == IntPtr.Zero)
                    throw ReadFailure("APPLICATION_SESSION_CLOSED");
                return _session;
            }
        }

        /// <summary>
        /// Returns the handle as reported, including zero. ReadApplicationDwordSettings decides
        /// what a zero handle means.
        /// </summary>
        public IntPtr ReadCurrentGlobalProfile()
        {
            var profile = IntPtr.Zero;
            RequireReadStatus(
                _native.GetCurrentGlobalProfile(
                    Handle, ref profile),
                "DRS_CURRENT_GLOBAL_PROFILE");
            return profile;
        }

        /// <summary>
        /// Starts from the version-stamped empty buffer, and after a zero status decodes it, which
        /// throws if the filled struct fails validation.
        /// </summary>
        public ApplicationLookup FindApplication(string path)
        {
            var profile = IntPtr.Zero;
            var native = EmptyNativeApplication();
            RequireReadStatus(
                _native.FindApplication(
                    Handle,
                    path,
                    ref profile,
                    ref native),
                "DRS_FIND_APPLICATION");
            return new(profile, DecodeNativeApplication(native));
        }

        /// <summary>
        /// The version is stamped before the call and checked afterwards. A returned struct of
        /// another version, or one with an empty or over-long name, is rejected.
        /// </summary>
        public ApplicationProfile ReadProfile(IntPtr profile)
        {
            var native = new NativeApplicationProfile
            {
                Version = NativeVersion<NativeApplicationProfile>(1),
                Name = string.Empty
            };
            RequireReadStatus(
                _native.GetProfileInfo(Handle, profile, ref native),
                "DRS_PROFILE_INFO");
            if (native.Version
                    != NativeVersion<NativeApplicationProfile>(1)
                || !BoundedNativeText(native.Name, required: true))
            {
                throw ReadFailure(
                    "APPLICATION_PROFILE_METADATA_INVALID");
            }
            return new(
                native.Version,
                native.Name,
                native.GpuSupport,
                native.IsPredefined,
                native.ApplicationCount,
                native.SettingCount);
        }

        /// <summary>
        /// Allocates capacity slots of NativeApplication and zeroes them, then stamps each slot's
        /// version. Count goes in as capacity and comes back as the number filled. A capacity of 3
        /// uses 61476 bytes with versions at offsets 0, 20492 and 40984, and the buffer is freed on
        /// every path, including the early return.
        /// </summary>
        public unsafe ApplicationPage ReadApplications(
            IntPtr profile, uint start, uint capacity)
        {
            if (capacity is 0 or > MaxProfileApplications)
                throw new ArgumentOutOfRangeException(
                    nameof(capacity));
            var size = Marshal.SizeOf<NativeApplication>();
            // With capacity at most 256, the largest request is 256 × 20492 = 5,245,952 bytes,
            // well within int range.
            var bytes = checked(size * (int)capacity);
            var buffer = Marshal.AllocHGlobal(bytes);
            try
            {
                var raw = new Span<byte>(
                    (void*)buffer, bytes);
                raw.Clear();
                for (var i = 0; i < capacity; i++)
                {
                    // Version is the first sequential field, so the first four bytes of each slot
                    // hold it.
                    Marshal.WriteInt32(
                        buffer, checked(i * size),
                        unchecked((int)NativeVersion<NativeApplication>(4)));
                }

                var count = capacity;
                var status = _native.EnumApplications(
                    Handle,
                    profile,
                    start,
                    ref count,
                    buffer);
                // -7, the value NvapiStatus.EndEnumeration names, is turned into an empty end page
                // before the status check, so reading past the last entry is not an error.
                if (status == -7)
                {
                    return new(
                        0,
                        true,
                        Array.Empty<ApplicationSpecification>());
                }
                RequireReadStatus(
                    status,
                    "DRS_ENUM_APPLICATIONS");
                // A count above capacity would mean reading past the buffer, so it is rejected
                // before anything is decoded.
                if (count > capacity)
                    throw ReadFailure(
                        "APPLICATION_ENUMERATION_OVERFLOW");
                var result = new ApplicationSpecification[count];
                for (var i = 0; i < count; i++)
                    result[i] = DecodeNativeApplication(
                        Marshal.PtrToStructure<NativeApplication>(
                            IntPtr.Add(
                                buffer, checked(i * size))));
                return new(
                    count, false, result);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// Accepts only a version 1 result for the requested ID with type 0, the DWORD type. The
        /// predefined value is kept only when IsPredefinedValid is non-zero, which gives the
        /// pairing the callers check.
        /// </summary>
        public ApplicationDwordSetting ReadDword(
            IntPtr profile, uint settingId)
        {
            var native = new NativeApplicationSetting
            {
                Version = NativeVersion<NativeApplicationSetting>(1),
                Name = string.Empty
            };
            RequireReadStatus(
                _native.GetSetting(
                    Handle, profile, settingId, ref native),
                "DRS_APPLICATION_SETTING");
            if (native.Version
                    != NativeVersion<NativeApplicationSetting>(1)
                || native.SettingId != settingId
                || native.Type != 0)
            {
                throw ReadFailure(
                    "APPLICATION_SETTING_VERSION_ID_OR_DWORD_TYPE_UNSUPPORTED");
            }
            return new(
                settingId,
                native.Location,
                native.IsCurrentPredefined,
                native.IsPredefinedValid,
                native.Current.Dword,
                native.IsPredefinedValid != 0
                    ? native.Predefined.Dword
                    : null);
        }

        /// <summary>
        /// Interlocked.Exchange lets only the first caller see the live handle, so repeated or
        /// concurrent Dispose calls destroy it at most once. A non-zero destroy status throws.
        /// </summary>
        public void Dispose()
        {
            var session = Interlocked.Exchange(ref _session, IntPtr.Zero);
            if (session != IntPtr.Zero)
                RequireReadStatus(
                    _native.DestroySession(session),
                    "DRS_DESTROY_SESSION");
        }
    }



    /// <summary>
    /// Process-wide binding to the NVAPI library that implements IApplicationReadNative by
    /// forwarding to resolved entry points. The constructor records the caught failure kinds in
    /// InitializationFailure instead of throwing.
    /// </summary>
    private sealed class NvapiDrsReader : IApplicationReadNative
    {
        /// <summary>
        /// ExecutionAndPublication runs the constructor once even under concurrent first access, so
        /// library loading and NvAPI initialization happen once per process. Lazy also caches any
        /// exception the constructor lets escape.
        /// </summary>
        private static readonly Lazy<NvapiDrsReader> Reader = new(
            () => new NvapiDrsReader(),
            LazyThreadSafetyMode.ExecutionAndPublication);

        private readonly IntPtr _library;
        private readonly DRS_CreateSessionDelegate? _createSession;
        private readonly DRS_DestroySessionDelegate? _destroySession;
        private readonly DRS_LoadSettingsDelegate? _loadSettings;
        private readonly DRS_GetCurrentGlobalProfileDelegate? _getCurrentGlobalProfile;
        private readonly DRS_GetSettingDelegate? _getSetting;
        private readonly DRS_EnumSettingsDelegate? _enumSettings;

        private NvapiDrsReader()
        {
            try
            {
                if (!WindowsNvidiaSystemLibrary.TryLoad(out _library))
                {
                    InitializationFailure =
                        "The system NVAPI library is unavailable for this process architecture.";
                    return;
                }

                // Every other entry point is obtained through this exported query function, so
                // without it nothing can be bound.
                if (!NativeLibrary.TryGetExport(_library, "nvapi_QueryInterface", out var queryPointer)
                    || queryPointer == IntPtr.Zero)
                {
                    InitializationFailure = "nvapi_QueryInterface is unavailable.";
                    return;
                }

                var query = Marshal.GetDelegateForFunctionPointer<NvapiQueryInterfaceDelegate>(queryPointer);
                // Each function is requested by its interface ID. The setting and enumeration
                // functions name a second ID that is tried only when the first returns a null
                // pointer.
                var initialize = Resolve<NvapiInitializeDelegate>(query, 0x0150E828u);
                _createSession = Resolve<DRS_CreateSessionDelegate>(query, 0x0694D52Eu);
                _destroySession = Resolve<DRS_DestroySessionDelegate>(query, 0xDAD9CFF8u);
                _loadSettings = Resolve<DRS_LoadSettingsDelegate>(query, 0x375DBD6Bu);
                _getCurrentGlobalProfile = Resolve<DRS_GetCurrentGlobalProfileDelegate>(query, 0x617BFF9Fu);
                _getSetting = Resolve<DRS_GetSettingDelegate>(query, 0xEA99498Du, 0x73BF8338u);
                _enumSettings = Resolve<DRS_EnumSettingsDelegate>(query, 0xCFD6983Eu, 0xAE3039DAu);
                // IsAvailable becomes true only if all seven functions resolved and initialization
                // returned Ok. Any earlier return leaves it false with a reason.
                if (initialize is null
                    || _createSession is null
                    || _destroySession is null
                    || _loadSettings is null
                    || _getCurrentGlobalProfile is null
                    || _getSetting is null
                    || _enumSettings is null)
                {
                    InitializationFailure = "One or more required NVAPI DRS read entry points are unavailable.";
                    return;
                }

                var status = initialize();
                if (status != NvapiStatus.Ok)
                {
                    InitializationFailure = $"NvAPI_Initialize returned {(int)status}.";
                    return;
                }

                IsAvailable = true;
            }
            catch (Exception exception) when (
                exception is InvalidOperationException
                or ExternalException
                or DllNotFoundException
                or EntryPointNotFoundException
                or BadImageFormatException)
            {
                InitializationFailure = $"{exception.GetType().Name}: {exception.Message}";
            }
        }

        public static NvapiDrsReader Instance => Reader.Value;

        public bool IsAvailable { get; }

        public string? InitializationFailure { get; }

        /// <summary>
        /// Binds the four application-read functions on first use and fails with a code if any is
        /// missing. It then opens a new session over this instance, which creates the native
        /// session and loads settings.
        /// </summary>
        internal IApplicationReadSession OpenApplicationSession()
        {
            // A zero library handle or failed initialization means none of the application-read
            // functions can be bound.
            if (!IsAvailable || _library == IntPtr.Zero)
                throw ReadFailure("APPLICATION_NVAPI_UNAVAILABLE");
            if (_applicationReadFunctions is null)
            {
                if (!NativeLibrary.TryGetExport(
                        _library,
                        "nvapi_QueryInterface",
                        out var queryPointer)
                    || queryPointer == IntPtr.Zero)
                    throw ReadFailure(
                        "APPLICATION_NVAPI_READ_APIS_UNAVAILABLE");
                var query = Marshal.GetDelegateForFunctionPointer<
                    NvapiQueryInterfaceDelegate>(queryPointer);
                var functions = new ApplicationReadFunctions(
                    Resolve<FindApplicationDelegate>(
                        query, 0xEEE566B2),
                    Resolve<GetApplicationProfileDelegate>(
                        query, 0x61CD6FD6),
                    Resolve<EnumApplicationsDelegate>(
                        query, 0x7FA2173A),
                    Resolve<GetApplicationSettingDelegate>(
                        query, 0x73BF8338));
                if (functions.Find is null
                    || functions.Profile is null
                    || functions.Enum is null
                    || functions.Setting is null)
                    throw ReadFailure(
                        "APPLICATION_NVAPI_READ_APIS_UNAVAILABLE");
                // If another thread already published a function set, this call leaves it in
                // place, and the forwarding members use whichever set was stored first.
                Interlocked.CompareExchange(
                    ref _applicationReadFunctions,
                    functions,
                    null);
            }
            return OpenApplicationReadSession(this);
        }

        /// <summary>
        /// These forwarders cast NvapiStatus to int so RequireReadStatus sees the raw number. The
        /// null-forgiving operators rely on OpenApplicationSession refusing to run when IsAvailable
        /// is false.
        /// </summary>
        int IApplicationReadNative.CreateSession(ref IntPtr session)
            => (int)_createSession!(ref session);

        int IApplicationReadNative.DestroySession(IntPtr session)
            => (int)_destroySession!(session);

        int IApplicationReadNative.LoadSettings(IntPtr session)
            => (int)_loadSettings!(session);

        int IApplicationReadNative.GetCurrentGlobalProfile(
            IntPtr session,
            ref IntPtr profile)
            => (int)_getCurrentGlobalProfile!(session, ref profile);

        /// <summary>
        /// The application-read forwarders use the set published by OpenApplicationSession and are
        /// reached only through sessions that method created.
        /// </summary>
        int IApplicationReadNative.FindApplication(
            IntPtr session,
            string path,
            ref IntPtr profile,
            ref NativeApplication application)
            => _applicationReadFunctions!.Find!(
                session,
                path,
                ref profile,
                ref application);

        int IApplicationReadNative.GetProfileInfo(
            IntPtr session,
            IntPtr profile,
            ref NativeApplicationProfile info)
            => _applicationReadFunctions!.Profile!(
                session,
                profile,
                ref info);

        int IApplicationReadNative.EnumApplications(
            IntPtr session,
            IntPtr profile,
            uint start,
            ref uint count,
            IntPtr apps)
            => _applicationReadFunctions!.Enum!(
                session, profile, start, ref count, apps);

        int IApplicationReadNative.GetSetting(
            IntPtr session,
            IntPtr profile,
            uint id,
            ref NativeApplicationSetting setting)
            => _applicationReadFunctions!.Setting!(
                session, profile, id, ref setting);

        /// <summary>
        /// Stays null until the first successful OpenApplicationSession publishes the four resolved
        /// application-read functions.
        /// </summary>
        private ApplicationReadFunctions? _applicationReadFunctions;

        /// <summary>
        /// Manages its own session directly instead of using NativeApplicationReadSession. The
        /// session is created, loaded and queried for the global profile, and destroyed in finally
        /// whether the read succeeds or throws.
        /// </summary>
        public IReadOnlyDictionary<uint, NvidiaDrsFastSetting> ReadCustomizedGlobalProfile(
            IReadOnlyCollection<uint> relevantSettingIds,
            bool requireCompleteCustomizedState)
        {
            if (_library == IntPtr.Zero
                || !IsAvailable
                || _createSession is null
                || _destroySession is null
                || _loadSettings is null
                || _getCurrentGlobalProfile is null
                || _getSetting is null
                || _enumSettings is null)
            {
                throw new InvalidOperationException(
                    InitializationFailure ?? "NVAPI DRS is unavailable.");
            }

            var session = IntPtr.Zero;
            var status = _createSession(ref session);
            // A zero handle counts as failure even when the status is Ok; the message then shows
            // status 0.
            if (status != NvapiStatus.Ok || session == IntPtr.Zero)
                throw new InvalidOperationException(
                    $"NvAPI_DRS_CreateSession returned {(int)status}.");

            try
            {
                status = _loadSettings(session);
                if (status != NvapiStatus.Ok)
                    throw new InvalidOperationException(
                        $"NvAPI_DRS_LoadSettings returned {(int)status}.");

                var profile = IntPtr.Zero;
                status = _getCurrentGlobalProfile(session, ref profile);
                if (status != NvapiStatus.Ok || profile == IntPtr.Zero)
                    throw new InvalidOperationException(
                        $"NvAPI_DRS_GetCurrentGlobalProfile returned {(int)status}.");

                return requireCompleteCustomizedState
                    ? EnumerateCustomizedSettings(session, profile)
                    : ReadRelevantCustomizedSettings(session, profile, relevantSettingIds);
            }
            finally
            {
                _destroySession(session);
            }
        }

        /// <summary>
        /// Queries each distinct ID. IDs the profile does not hold (SettingNotFound) are skipped,
        /// so they are absent from the result instead of causing an error; any other non-Ok status
        /// throws.
        /// </summary>
        private IReadOnlyDictionary<uint, NvidiaDrsFastSetting> ReadRelevantCustomizedSettings(
            IntPtr session,
            IntPtr profile,
            IReadOnlyCollection<uint> relevantSettingIds)
        {
            var result = new Dictionary<uint, NvidiaDrsFastSetting>(relevantSettingIds.Count);
            foreach (var settingId in relevantSettingIds.Distinct())
            {
                var setting = CreateEmptySetting();
                var compatibility = 0u;
                var status = _getSetting!(session, profile, settingId, ref setting, ref compatibility);
                if (status == NvapiStatus.SettingNotFound)
                    continue;
                if (status != NvapiStatus.Ok)
                    throw new InvalidOperationException(
                        $"NvAPI_DRS_GetSetting(0x{settingId:X8}) returned {(int)status}.");

                AddIfCustomizedCurrentOverride(setting, result);
            }
            return result;
        }

        /// <summary>
        /// Reads the whole profile through ReadCustomizedSettingsBounded, which supplies the start
        /// index and capacity of each page.
        /// </summary>
        private IReadOnlyDictionary<uint, NvidiaDrsFastSetting> EnumerateCustomizedSettings(
            IntPtr session,
            IntPtr profile)
        {
            return ReadCustomizedSettingsBounded(
                (startIndex, capacity) => ReadCustomizedPage(
                    session, profile, startIndex, capacity));
        }

        /// <summary>
        /// Allocates capacity NvDrsSetting slots and zeroes them, then writes an empty
        /// version-stamped setting into the first slot. The count passes in and out by reference,
        /// and the returned page keeps the raw count alongside the customized subset.
        /// </summary>
        private unsafe CustomizedSettingsPage ReadCustomizedPage(
            IntPtr session,
            IntPtr profile,
            uint startIndex,
            uint capacity)
        {
            if (capacity is 0 or > MaxSettings)
                throw new ArgumentOutOfRangeException(nameof(capacity));
            var settingSize = Marshal.SizeOf<NvDrsSetting>();
            var bufferSize = checked(settingSize * (int)capacity);
            var buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                var rawSettings = new Span<byte>((void*)buffer, bufferSize);
                rawSettings.Clear();
                Marshal.StructureToPtr(
                    CreateEmptySetting(), buffer, fDeleteOld: false);
                var requested = capacity;
                var status = _enumSettings!(
                    session, profile, startIndex, ref requested, buffer);
                // End of enumeration becomes a page with a count of 0, which is what the tail
                // probe in ReadCustomizedSettingsBounded requires.
                if (status == NvapiStatus.EndEnumeration)
                    return new(
                        0, true,
                        new Dictionary<uint, NvidiaDrsFastSetting>());
                if (status != NvapiStatus.Ok)
                    throw new InvalidOperationException(
                        $"NvAPI_DRS_EnumSettings returned {(int)status}.");
                if (requested > capacity)
                    throw new InvalidOperationException(
                        "NVAPI enumeration exceeded the requested buffer capacity.");

                var result = new Dictionary<uint, NvidiaDrsFastSetting>((int)requested);
                // Every returned slot is decoded, but only customized current-profile values reach
                // the dictionary, so its count can be below the native count.
                for (var index = 0; index < requested; index++)
                {
                    var setting = Marshal.PtrToStructure<NvDrsSetting>(
                        IntPtr.Add(buffer, checked(index * settingSize)))!;
                    AddIfCustomizedCurrentOverride(setting, result);
                }
                return new(requested, false, result);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Keeps a setting only when it lives in the current profile and is not flagged as the
        /// predefined value. A kept setting whose value cannot be converted throws instead of being
        /// dropped silently. A repeated ID overwrites the earlier entry.
        /// </summary>
        private static void AddIfCustomizedCurrentOverride(
            NvDrsSetting setting,
            IDictionary<uint, NvidiaDrsFastSetting> result)
        {
            if (setting.SettingLocation != NvDrsSettingLocation.CurrentProfile
                || setting.IsCurrentPredefined == 1u)
            {
                return;
            }

            if (!TryConvertCurrentValue(setting, out var converted))
                throw new InvalidOperationException(
                    $"NVAPI returned unsupported global-profile setting type {(int)setting.SettingType} for 0x{setting.SettingId:X8}.");
            result[converted.SettingId] = converted;
        }

        /// <summary>
        /// Both RawData arrays are allocated at the full SizeConst length, so the struct marshals
        /// into the fixed-size union fields.
        /// </summary>
        private static NvDrsSetting CreateEmptySetting() => new()
        {
            Version = MakeVersion<NvDrsSetting>(1),
            SettingName = string.Empty,
            SettingId = 0,
            SettingType = NvDrsSettingType.Dword,
            SettingLocation = NvDrsSettingLocation.CurrentProfile,
            IsCurrentPredefined = 0,
            IsPredefinedValid = 0,
            PredefinedValue =
            {
                RawData = new byte[NvapiSettingUnionBytes]
            },
            CurrentValue =
            {
                RawData = new byte[NvapiSettingUnionBytes]
            }
        };

        /// <summary>
        /// Converts the current value to a type label and invariant text: DWORD and QWORD as
        /// decimal numbers, wide strings under the label "String", ANSI text as Latin-1, and binary
        /// as Base64. Size, length or overflow errors return false, and ArgumentOutOfRangeException
        /// is caught as an ArgumentException.
        /// </summary>
        private static bool TryConvertCurrentValue(
            NvDrsSetting setting,
            out NvidiaDrsFastSetting converted)
        {
            converted = null!;
            // A null RawData is treated as empty. DWORD and QWORD reads then fail their length
            // check and the conversion returns false.
            var raw = setting.CurrentValue.RawData ?? [];

            try
            {
                switch (setting.SettingType)
                {
                    case NvDrsSettingType.Dword:
                        var dword = ReadUInt32(raw);
                        converted = new NvidiaDrsFastSetting(
                            setting.SettingId,
                            nameof(NvDrsSettingType.Dword),
                            dword.ToString(CultureInfo.InvariantCulture));
                        return true;
                    case NvDrsSettingType.Qword:
                        var qword = ReadUInt64(raw);
                        converted = new NvidiaDrsFastSetting(
                            setting.SettingId,
                            nameof(NvDrsSettingType.Qword),
                            qword.ToString(CultureInfo.InvariantCulture));
                        return true;
                    case NvDrsSettingType.WideString:
                        converted = new NvidiaDrsFastSetting(
                            setting.SettingId,
                            "String",
                            ReadWideString(raw));
                        return true;
                    case NvDrsSettingType.AnsiString:
                        converted = new NvidiaDrsFastSetting(
                            setting.SettingId,
                            nameof(NvDrsSettingType.AnsiString),
                            ReadAnsiString(raw));
                        return true;
                    case NvDrsSettingType.Binary:
                        converted = new NvidiaDrsFastSetting(
                            setting.SettingId,
                            nameof(NvDrsSettingType.Binary),
                            System.Convert.ToBase64String(ReadBinary(raw)));
                        return true;
                    default:
                        return false;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// BitConverter reads in the machine's byte order. The buffer must hold at least four
        /// bytes.
        /// </summary>
        private static uint ReadUInt32(byte[] raw)
        {
            if (raw.Length < sizeof(uint))
                throw new ArgumentException("The NVAPI setting buffer is too small.", nameof(raw));
            return BitConverter.ToUInt32(raw, 0);
        }

        private static ulong ReadUInt64(byte[] raw)
        {
            if (raw.Length < sizeof(ulong))
                throw new ArgumentException("The NVAPI setting buffer is too small.", nameof(raw));
            return BitConverter.ToUInt64(raw, 0);
        }

        /// <summary>
        /// The first four bytes hold a length, and the data follows them. With a 4100-byte buffer a
        /// length of 4096 fits exactly (4 + 4096), while 4097 is rejected. A length above
        /// int.MaxValue overflows the checked cast and also leads to false.
        /// </summary>
        private static byte[] ReadBinary(byte[] raw)
        {
            var length = checked((int)ReadUInt32(raw));
            if (length < 0 || length > 4096 || raw.Length < sizeof(uint) + length)
                throw new ArgumentOutOfRangeException(nameof(raw), "The NVAPI binary setting length is invalid.");

            var result = new byte[length];
            Buffer.BlockCopy(raw, sizeof(uint), result, 0, length);
            return result;
        }

        private static string ReadWideString(byte[] raw)
        {
            // A trailing odd byte is dropped before decoding UTF-16. A 4100-byte buffer yields at
            // most 2050 characters, cut at the first NUL.
            var byteCount = raw.Length - (raw.Length % sizeof(char));
            var value = Encoding.Unicode.GetString(raw, 0, byteCount);
            var terminatorIndex = value.IndexOf('\0');
            return terminatorIndex < 0 ? value : value[..terminatorIndex];
        }

        private static string ReadAnsiString(byte[] raw)
        {
            // Stops at the first zero byte, or uses the whole buffer if there is none. Latin-1
            // maps each byte to exactly one character.
            var terminatorIndex = Array.IndexOf(raw, (byte)0);
            var count = terminatorIndex < 0 ? raw.Length : terminatorIndex;
            return Encoding.Latin1.GetString(raw, 0, count);
        }

        /// <summary>
        /// Returns null when neither the primary nor the fallback ID yields a pointer. The fallback
        /// is queried only when the primary returns zero.
        /// </summary>
        private static T? Resolve<T>(
            NvapiQueryInterfaceDelegate query,
            uint id,
            uint? fallbackId = null)
            where T : Delegate
        {
            var pointer = query(id);
            if (pointer == IntPtr.Zero && fallbackId.HasValue)
                pointer = query(fallbackId.Value);
            return pointer == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(pointer);
        }

        /// <summary>
        /// Same size-plus-version formula as NativeVersion, applied here to the global-path
        /// NvDrsSetting struct.
        /// </summary>
        private static uint MakeVersion<T>(int version) where T : struct
            => checked((uint)(Marshal.SizeOf<T>() | (version << 16)));

        /// <summary>
        /// The four application-read functions, published together so a session never sees a partly
        /// bound set.
        /// </summary>
        private sealed record ApplicationReadFunctions(
            FindApplicationDelegate? Find,
            GetApplicationProfileDelegate? Profile,
            EnumApplicationsDelegate? Enum,
            GetApplicationSettingDelegate? Setting);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus NvapiInitializeDelegate();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr NvapiQueryInterfaceDelegate(uint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus DRS_CreateSessionDelegate(ref IntPtr session);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus DRS_DestroySessionDelegate(IntPtr session);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus DRS_LoadSettingsDelegate(IntPtr session);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus DRS_GetCurrentGlobalProfileDelegate(IntPtr session, ref IntPtr profile);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus DRS_GetSettingDelegate(
            IntPtr session,
            IntPtr profile,
            uint settingId,
            ref NvDrsSetting setting,
            ref uint compatibility);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus DRS_EnumSettingsDelegate(
            IntPtr session,
            IntPtr profile,
            uint startIndex,
            ref uint settingsCount,
            IntPtr settings);

        /// <summary>
        /// The application-read delegates return plain int, matching IApplicationReadNative, so
        /// statuses pass through without enum conversion.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int EnumApplicationsDelegate(
            IntPtr session,
            IntPtr profile,
            uint start,
            ref uint count,
            IntPtr applications);

        /// <summary>
        /// The path is marshaled as a null-terminated UTF-16 string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FindApplicationDelegate(
            IntPtr session,
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            ref IntPtr profile,
            ref NativeApplication app);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetApplicationProfileDelegate(
            IntPtr session,
            IntPtr profile,
            ref NativeApplicationProfile info);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetApplicationSettingDelegate(
            IntPtr session,
            IntPtr profile,
            uint id,
            ref NativeApplicationSetting setting);

        /// <summary>
        /// Only the statuses this code branches on are named. Other values appear as their integer
        /// in failure messages.
        /// </summary>
        private enum NvapiStatus
        {
            Ok = 0,
            EndEnumeration = -7,
            SettingNotFound = -160
        }

        private enum NvDrsSettingLocation
        {
            CurrentProfile = 0,
            GlobalProfile = 1,
            BaseProfile = 2,
            DefaultProfile = 3
        }

        /// <summary>
        /// Dword is 0, the same value ReadDword requires in the Type field on the application path.
        /// </summary>
        private enum NvDrsSettingType
        {
            Dword = 0,
            Binary = 1,
            AnsiString = 2,
            WideString = 3,
            Qword = 4
        }

        /// <summary>
        /// Global-path setting layout. The enum fields marshal as 4-byte integers, and each value
        /// is an inline 4100-byte raw buffer decoded by TryConvertCurrentValue.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
        private struct NvDrsSetting
        {
            public uint Version;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NvapiUnicodeStringMax)]
            public string SettingName;

            public uint SettingId;
            public NvDrsSettingType SettingType;
            public NvDrsSettingLocation SettingLocation;
            public uint IsCurrentPredefined;
            public uint IsPredefinedValid;
            public NvDrsSettingUnion PredefinedValue;
            public NvDrsSettingUnion CurrentValue;
        }

        /// <summary>
        /// One fixed byte region. Its interpretation depends on the SettingType of the enclosing
        /// setting.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = NvapiSettingUnionBytes, Pack = 8, CharSet = CharSet.Unicode)]
        private struct NvDrsSettingUnion
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NvapiSettingUnionBytes)]
            public byte[]? RawData;
        }
    }

    /// <summary>
    /// One enumeration page. NativeCount is the raw number returned, and CustomizedSettings is the
    /// filtered subset, never larger than NativeCount.
    /// </summary>
    internal sealed record CustomizedSettingsPage(
        uint NativeCount,
        bool EndEnumeration,
        IReadOnlyDictionary<uint, NvidiaDrsFastSetting> CustomizedSettings);

    /// <summary>
    /// Reads one page of up to 1024 entries from index 0 and then probes the next index with
    /// capacity 1, which must be empty. With 300 settings, readPage(0, 1024) reports 300 and
    /// readPage(300, 1) must report 0. With more than 1024, the probe finds entries and the read
    /// throws.
    /// </summary>
    internal static IReadOnlyDictionary<uint, NvidiaDrsFastSetting> ReadCustomizedSettingsBounded(
        Func<uint, uint, CustomizedSettingsPage> readPage)
    {
        ArgumentNullException.ThrowIfNull(readPage);
        var first = readPage(0, MaxSettings) ?? throw new InvalidOperationException(
            "NVAPI enumeration returned no page.");
        // A subset larger than the raw count, or an end page that still reports entries, means the
        // page is inconsistent.
        if (first.CustomizedSettings is null
            || first.NativeCount > MaxSettings
            || (ulong)first.CustomizedSettings.Count > first.NativeCount
            || (first.EndEnumeration && first.NativeCount != 0))
        {
            throw new InvalidOperationException(
                "NVAPI enumeration returned an invalid bounded page.");
        }

        var result = new Dictionary<uint, NvidiaDrsFastSetting>(
            first.CustomizedSettings);
        // An empty first page is already complete, so no tail probe is needed.
        if (first.NativeCount == 0)
            return result;

        var terminal = readPage(first.NativeCount, 1)
            ?? throw new InvalidOperationException(
                "NVAPI enumeration returned no tail page.");
        if (terminal.CustomizedSettings is null
            || terminal.NativeCount != 0
            || terminal.CustomizedSettings.Count != 0)
            throw new InvalidOperationException(
                "The bounded NVAPI profile snapshot is incomplete.");
        return result;
    }

    /// <summary>
    /// Pairs the file-identity result with the application snapshot for the same selection.
    /// FailureCode is null only when ReadSelectedGameDwordsCore found no problem.
    /// </summary>
    internal sealed record SelectedGameDwordObservation(
        WindowsGameExecutableFileIdentityObservation File,
        ApplicationDwordSnapshot? Application,
        ImmutableArray<uint> SelectedIds,
        string? FailureCode)
    {
        /// <summary>
        /// The interval the caller measured around the application read, compared against the
        /// snapshot's own times.
        /// </summary>
        internal DateTimeOffset? ApplicationReadStartedAtUtc { get; init; }
        internal DateTimeOffset? ApplicationReadCompletedAtUtc { get; init; }

        /// <summary>
        /// True only when no failure was recorded and the file was stably observed, is not a
        /// reparse point and is outside the Windows system path. SelectedIds must be valid and
        /// unique, the paths must match ordinally, and the snapshot must be complete, nested in the
        /// interval and hold exactly the selected IDs.
        /// </summary>
        internal bool HasCorrelatedSelectedData => FailureCode is null
            && File is { StableSelectedFileObserved: true }
            && Application is not null
            && !File.Inspection.IsReparsePoint
            && !File.Inspection.IsWindowsSystemPath
            && !SelectedIds.IsDefaultOrEmpty
            && SelectedIds.Length <= MaxApplicationSettings
            && SelectedIds.All(id => id != 0)
            && SelectedIds.Distinct().Count() == SelectedIds.Length
            && string.Equals(
                File.Inspection.ExecutablePath,
                Application.RequestedPath,
                StringComparison.Ordinal)
            && HasContainedApplicationInterval(
                Application,
                ApplicationReadStartedAtUtc,
                ApplicationReadCompletedAtUtc)
            && CompleteObservedApplicationData(
                Application.Profile,
                Application.ResolvedApplication,
                Application.Applications,
                Application.SelectedSettings)
            && Application.SelectedSettings.Keys.Order()
                .SequenceEqual(SelectedIds.Order());

        /// <summary>
        /// Constant false, as on the snapshot, so a correlated observation still grants no write.
        /// </summary>
        internal bool MutationAuthorized => false;
        internal bool NativeQualified => false;

        public override string ToString() => "Selected game DRS observation (redacted)";
    }

    /// <summary>
    /// Production wiring. The application reader turns a false result from
    /// TryReadApplicationDwordSettings into a coded exception, so the core records the same code it
    /// would have returned.
    /// </summary>
    internal static SelectedGameDwordObservation ReadSelectedGameDwords(
        string path,
        IReadOnlyCollection<uint> settingIds,
        CancellationToken token = default)
        => ReadSelectedGameDwordsCore(
            path,
            settingIds,
            WindowsTrustVerifier.QueryFileInformationNative,
            (selectedPath, ids, cancellationToken) =>
                TryReadApplicationDwordSettings(
                    selectedPath, ids, out var application,
                    out var failure, cancellationToken)
                    && application is not null
                        ? application
                        : throw ReadFailure(
                            string.IsNullOrEmpty(failure)
                                ? "APPLICATION_OBSERVATION_MISSING"
                                : failure),
            token);

    /// <summary>
    /// Always returns an observation and never throws for the filtered failure kinds. The
    /// application read runs inside the inspection callback, after the callback has checked scope
    /// and that the content metadata matches the baseline. Afterwards the outcome is ranked:
    /// cancellation first, then an unstable file, then a missing snapshot, then a correlation
    /// mismatch.
    /// </summary>
    internal static SelectedGameDwordObservation ReadSelectedGameDwordsCore(
        string path,
        IReadOnlyCollection<uint> settingIds,
        WindowsTrustVerifier.FileInformationCall fileInformation,
        Func<string, IReadOnlyCollection<uint>,
            CancellationToken, ApplicationDwordSnapshot>
            readApplication,
        CancellationToken token = default,
        Func<DateTimeOffset>? clock = null)
    {
        DateTimeOffset? started = null;
        DateTimeOffset? completed = null;
        // Starts empty so a failure during validation still produces an observation with
        // well-defined IDs.
        var ids = ImmutableArray<uint>.Empty;
        WindowsGameExecutableFileIdentityObservation? file = null;
        ApplicationDwordSnapshot? application = null;
        string? failure = null;
        clock ??= () => DateTimeOffset.UtcNow;
        try
        {
            ArgumentNullException.ThrowIfNull(fileInformation);
            ArgumentNullException.ThrowIfNull(readApplication);
            var request = ValidateApplicationRequest(path, settingIds, token);
            // The validated IDs are distinct and ascending, matching the order
            // HasCorrelatedSelectedData compares against.
            ids = [.. request];
            var readOnly = Array.AsReadOnly(request);
            file = new WindowsGameExecutableInspector().InspectWithFileIdentityCore(
                path, fileInformation,
                cancellationToken: token,
                duringInspection: (baseline, material) =>
                {
                    // The callback records failures in captured locals instead of throwing, and
                    // the checks after inspection read those locals.
                    if (token.IsCancellationRequested)
                    {
                        failure = nameof(
                            OperationCanceledException);
                        return;
                    }
                    if (material.IsReparsePoint
                        || material.IsWindowsSystemPath)
                    {
                        failure =
                            "SELECTED_GAME_SCOPE_INELIGIBLE";
                        return;
                    }
                    // The application is read only when the inspected material still matches the
                    // baseline content metadata, which ties the DRS read to that exact file state.
                    if (!WindowsGameExecutableFileIdentityObservation
                            .HasMatchingContentMetadata(
                                baseline.State, material))
                    {
                        failure =
                            "SELECTED_FILE_BASELINE_UNOBSERVED";
                        return;
                    }
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        // The start time is taken just before the read, and completed is set in
                        // finally only when a start was recorded, so a cancellation before the
                        // read leaves both times null.
                        started = clock().ToUniversalTime();
                        // The path passed is the one the inspection observed, so
                        // HasCorrelatedSelectedData's path comparison checks the inspected file
                        // against the snapshot.
                        application = readApplication(
                            material.ExecutablePath,
                            readOnly,
                            token);
                    }
                    catch (Exception exception)
                        when (IsSelectedReadFailure(exception))
                    {
                        failure =
                            (exception as ApplicationReadException)
                            ?.Code
                            ?? exception.GetType().Name;
                    }
                    finally
                    {
                        if (started is not null)
                            completed = clock()
                                .ToUniversalTime();
                    }
                });
            // Cancellation overwrites any earlier failure code. The later branches use ??= and
            // keep a failure the callback already recorded.
            if (token.IsCancellationRequested
                || (file?.CancellationObserved ?? false))
                failure = nameof(OperationCanceledException);
            else if (file?.StableSelectedFileObserved is not true)
                failure ??= "SELECTED_FILE_CHANGED_OR_UNOBSERVED";
            else if (application is null)
                failure ??= "APPLICATION_OBSERVATION_MISSING";
            else
            {
                // A trial observation is built only to evaluate HasCorrelatedSelectedData with the
                // measured interval.
                var challenged = new SelectedGameDwordObservation(
                    file, application, ids, failure)
                {
                    ApplicationReadStartedAtUtc = started,
                    ApplicationReadCompletedAtUtc = completed,
                };
                // When correlation fails, the interval check separates the causes: a contained
                // interval means the scope differs, otherwise the timing does.
                if (failure is null
                    && !challenged.HasCorrelatedSelectedData)
                    failure = HasContainedApplicationInterval(
                        application, started, completed)
                        ? "APPLICATION_SELECTED_SCOPE_MISMATCH"
                        : "APPLICATION_ACQUISITION_INTERVAL_MISMATCH";
            }
        }
        catch (Exception exception)
            when (IsSelectedReadFailure(exception))
        {
            failure = (exception as ApplicationReadException)?.Code
                ?? exception.GetType().Name;
        }

        return new SelectedGameDwordObservation(
            file,
            application,
            ids,
            failure)
        {
            ApplicationReadStartedAtUtc = started,
            ApplicationReadCompletedAtUtc = completed,
        };
    }

    /// <summary>
    /// Requires both measured times, neither of them default, ordered, and the snapshot's own
    /// ordered times nested inside them. With the interval 100..200 ticks, a snapshot at 120..180
    /// passes, while one at 90..180 fails.
    /// </summary>
    private static bool HasContainedApplicationInterval(
        ApplicationDwordSnapshot application,
        DateTimeOffset? started,
        DateTimeOffset? completed)
        => started is { } intervalStart
            && completed is { } intervalEnd
            && intervalStart != default
            && intervalEnd != default
            && intervalStart <= intervalEnd
            && application.StartedAtUtc <= application.CompletedAtUtc
            && application.StartedAtUtc >= intervalStart
            && application.CompletedAtUtc <= intervalEnd;

    /// <summary>
    /// Shared failure filter for both catch sites in the game path. Unlike the filter in
    /// TryReadApplicationDwordSettingsCore, it also accepts IOException from file inspection.
    /// </summary>
    private static bool IsSelectedReadFailure(Exception exception)
        => exception
            is ArgumentException
            or InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or System.Security.SecurityException
            or ExternalException
            or DllNotFoundException
            or EntryPointNotFoundException
            or BadImageFormatException
            or OverflowException
            or TimeoutException
            or OperationCanceledException;
}
