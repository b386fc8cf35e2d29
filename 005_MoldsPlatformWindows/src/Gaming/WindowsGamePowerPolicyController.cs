using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Serialization;
using Molds.Core.Contracts;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Power;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// The temporary game power plan at the native boundary: the raw PowerDuplicateScheme call into a
/// reserved GUID, the public content a duplicate, its temporary name and its AC targets must show,
/// and the restore of a legacy session's original active plan.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsGamePowerPolicyController
{
    /// <summary>Friendly name written to the temporary plan.</summary>
    internal const string TemporaryPlanName = "MOLDS Game Session (Temporary)";

    /// <summary>REG_DWORD, the native type of an AC index value.</summary>
    private const uint DwordType = 4;

    /// <summary>PowerDuplicateScheme's signature; destination points at the reserved GUID.</summary>
    internal delegate uint PowerDuplicateSchemeCall(nint rootPowerKey, in Guid source, ref nint destination);

    private readonly IGamePowerNativePort _port;

    public WindowsGamePowerPolicyController()
        : this(NativeGamePowerPort.Instance)
    {
    }

    internal WindowsGamePowerPolicyController(IGamePowerNativePort port)
    {
        _port = port ?? throw new ArgumentNullException(nameof(port));
    }

    /// <summary>
    /// Legacy restore of a session recorded before the Core power recipe: the original plan is made
    /// active again when the temporary plan is still active (another plan chosen meanwhile is
    /// preserved), then the inactive temporary plan is deleted, and both are verified.
    /// </summary>
    internal WindowsGamePowerRestoreResult RestoreAndVerify(Guid originalScheme, Guid temporaryScheme)
    {
        if (originalScheme == Guid.Empty || temporaryScheme == Guid.Empty || originalScheme == temporaryScheme)
            throw new ArgumentException("Distinct original and temporary power schemes are required.");
        var active = _port.ReadActiveScheme();
        var reactivated = false;
        var external = active != originalScheme && active != temporaryScheme;
        if (active == temporaryScheme)
        {
            if (!_port.SchemeExists(originalScheme))
                throw new InvalidOperationException("The original power plan no longer exists; the temporary plan stays active.");
            Check(_port.SetActive(originalScheme), "The original power plan could not be activated.");
            reactivated = true;
        }

        if (_port.SchemeExists(temporaryScheme))
        {
            if (_port.ReadActiveScheme() == temporaryScheme)
                throw new InvalidOperationException("The temporary power plan is active and cannot be deleted.");
            Check(_port.Delete(temporaryScheme), "The temporary power plan could not be deleted.");
        }

        var after = _port.ReadActiveScheme();
        var deleted = !_port.SchemeExists(temporaryScheme);
        if (!deleted || after == temporaryScheme || (!external && after != originalScheme))
            throw new InvalidOperationException("The original power selection and temporary plan removal were not verified.");
        return new WindowsGamePowerRestoreResult
        {
            OriginalSchemeReactivated = reactivated,
            ExternalSchemePreserved = external,
            TemporarySchemeDeleted = deleted,
            ActiveSchemeAfterRestore = after,
        };
    }

    private static void Check(uint status, string message)
    {
        if (status != 0) throw new Win32Exception(unchecked((int)status), message);
    }

    /// <summary>
    /// Runs one duplication into the reserved GUID and records everything observable about it: the
    /// interval, the status, the returned buffer and any cleanup failure. It never throws for a
    /// failed call; <see cref="ThrowDuplicateSchemeCallFailure"/> judges the record.
    /// </summary>
    internal static PowerDuplicateSchemeCallResult AcquireDuplicateSchemeCall(
        Guid source,
        Guid destination,
        IClock clock,
        PowerDuplicateSchemeCall call,
        Func<nint, Guid> readReturnedGuid,
        Action<nint> freeReturnedBuffer,
        Action<nint> freeOwnedBuffer)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(readReturnedGuid);
        ArgumentNullException.ThrowIfNull(freeReturnedBuffer);
        ArgumentNullException.ThrowIfNull(freeOwnedBuffer);
        if (source == Guid.Empty || destination == Guid.Empty || source == destination)
            throw new ArgumentException("Distinct source and reserved destination schemes are required.");

        var started = clock.UtcNow.ToUniversalTime();
        var cleanup = new List<string>();
        // The reserved GUID is passed in an owned buffer, so the API creates exactly that scheme
        // rather than allocating a new identity.
        var owned = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
        Marshal.StructureToPtr(destination, owned, false);
        var pointer = owned;
        uint? status = null;
        Exception? apiFailure = null;
        var dispatch = clock.UtcNow.ToUniversalTime();
        try
        {
            status = call(0, in source, ref pointer);
        }
        catch (Exception exception)
        {
            apiFailure = exception;
        }

        var returned = clock.UtcNow.ToUniversalTime();
        Guid? returnedGuid = null;
        string? bufferReadError = null;
        if (pointer != 0)
        {
            try { returnedGuid = readReturnedGuid(pointer); }
            catch (Exception exception) { bufferReadError = exception.GetType().Name; }
        }

        if (pointer != 0 && pointer != owned)
        {
            try { freeReturnedBuffer(pointer); }
            catch (Exception exception) { cleanup.Add(exception.GetType().Name); }
        }

        try { freeOwnedBuffer(owned); }
        catch (Exception exception) { cleanup.Add(exception.GetType().Name); }
        var ended = clock.UtcNow.ToUniversalTime();
        return new PowerDuplicateSchemeCallResult
        {
            RequestedSourceGuid = source,
            RequestedDestinationGuid = destination,
            CallEntered = apiFailure is null,
            NativeStatus = status,
            ApiErrorType = apiFailure?.GetType().Name,
            ApiFailure = apiFailure,
            ReturnedPointerPresent = pointer != 0,
            ReturnedBufferGuid = returnedGuid,
            BufferReadErrorType = bufferReadError,
            CleanupErrorTypes = cleanup.AsReadOnly(),
            StartedUtc = started,
            DispatchUtc = dispatch,
            ReturnedUtc = returned,
            EndedUtc = ended,
        };
    }

    /// <summary>Throws unless the call ran, succeeded, named the reserved GUID and cleaned up.</summary>
    internal static void ThrowDuplicateSchemeCallFailure(PowerDuplicateSchemeCallResult raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        if (!raw.CallEntered)
            throw new InvalidOperationException("The power-plan duplication was not dispatched.", raw.ApiFailure);
        if (raw.NativeStatus != 0)
            throw new Win32Exception(unchecked((int)(raw.NativeStatus ?? uint.MaxValue)), "The power plan could not be duplicated.");
        if (!raw.ReturnedPointerPresent || raw.BufferReadErrorType is not null || raw.ReturnedBufferGuid != raw.RequestedDestinationGuid)
            throw new InvalidDataException("The duplication did not return the reserved scheme identity.");
        if (!raw.IntervalValid)
            throw new InvalidDataException("The duplication interval is inconsistent.");
        if (raw.CleanupErrorTypes.Count != 0)
            throw new IOException("The duplication buffers could not be released: " + string.Join(", ", raw.CleanupErrorTypes));
    }

    /// <summary>Everything observed about one PowerDuplicateScheme call.</summary>
    internal sealed record PowerDuplicateSchemeCallResult
    {
        public required Guid RequestedSourceGuid { get; init; }
        public required Guid RequestedDestinationGuid { get; init; }
        public required bool CallEntered { get; init; }
        public uint? NativeStatus { get; init; }
        public string? ApiErrorType { get; init; }
        [JsonIgnore]
        public Exception? ApiFailure { get; init; }
        public required bool ReturnedPointerPresent { get; init; }
        public Guid? ReturnedBufferGuid { get; init; }
        public string? BufferReadErrorType { get; init; }
        public required IReadOnlyList<string> CleanupErrorTypes { get; init; }
        public required DateTimeOffset StartedUtc { get; init; }
        public required DateTimeOffset DispatchUtc { get; init; }
        public required DateTimeOffset ReturnedUtc { get; init; }
        public required DateTimeOffset EndedUtc { get; init; }

        public bool IntervalValid =>
            StartedUtc != default && StartedUtc <= DispatchUtc && DispatchUtc <= ReturnedUtc && ReturnedUtc <= EndedUtc;
    }

    /// <summary>
    /// The public content a plan must show: a duplicate of an acquired source under another GUID,
    /// optionally renamed to the temporary name and with AC targets written. Its hash is computed
    /// exactly as the power-plan reader hashes observed content.
    /// </summary>
    internal sealed class ExpectedPublicContent
    {
        private ExpectedPublicContent(
            Guid schemeGuid,
            PowerPolicyRawValue friendlyName,
            PowerPolicyRawValue description,
            IReadOnlyList<Guid> subgroups,
            IReadOnlyList<PowerPolicySettingContent> settings,
            DateTimeOffset atUtc)
        {
            SchemeGuid = schemeGuid;
            FriendlyName = friendlyName;
            Description = description;
            Subgroups = subgroups;
            Settings = settings;
            AtUtc = atUtc;
            ContentSha256 = PowerSchemeContentObservation.ComputeContentSha256(friendlyName, description, subgroups, settings);
        }

        internal Guid SchemeGuid { get; }
        internal PowerPolicyRawValue FriendlyName { get; }
        internal PowerPolicyRawValue Description { get; }
        internal IReadOnlyList<Guid> Subgroups { get; }
        internal IReadOnlyList<PowerPolicySettingContent> Settings { get; }
        internal DateTimeOffset AtUtc { get; }
        internal string ContentSha256 { get; }

        /// <summary>
        /// Refuses a source whose content is incomplete, ambiguous, later than the expectation or
        /// not the content its hash names.
        /// </summary>
        internal static ExpectedPublicContent ForDuplicate(PowerSchemeContentObservation source, Guid destination, DateTimeOffset atUtc)
        {
            if (source is null || source.FriendlyName is null || source.Description is null
                || source.Subgroups is null || source.Settings is null || source.Settings.Any(static setting => setting?.Ac is null || setting.Dc is null))
                throw new InvalidDataException("The acquired public power content is incomplete.");
            if (destination == Guid.Empty || destination == source.SchemeGuid || atUtc < source.EndedUtc)
                throw new InvalidDataException("The duplicate needs another scheme identity and an expectation after its source read.");
            if (source.Settings.Select(static setting => (setting.Subgroup, setting.Setting)).Distinct().Count() != source.Settings.Count)
                throw new InvalidDataException("The acquired public power content repeats a setting.");
            var settings = source.Settings.ToArray();
            var subgroups = source.Subgroups.ToArray();
            var expected = new ExpectedPublicContent(destination, source.FriendlyName, source.Description, subgroups, settings, atUtc);
            if (expected.ContentSha256 != source.ContentSha256)
                throw new InvalidDataException("The acquired public power content does not match its hash.");
            return expected;
        }

        /// <summary>The friendly name becomes the temporary name as NUL-terminated UTF-16.</summary>
        internal ExpectedPublicContent WithTemporaryName(DateTimeOffset atUtc)
            => new(SchemeGuid, new PowerPolicyRawValue(null, Convert.ToBase64String(Encoding.Unicode.GetBytes(TemporaryPlanName + "\0"))),
                Description, Subgroups, Settings, atUtc);

        /// <summary>The target setting's AC value becomes its 4-byte little-endian DWORD.</summary>
        internal ExpectedPublicContent WithAcTarget(GameModePowerSettingTarget target, DateTimeOffset atUtc)
        {
            ArgumentNullException.ThrowIfNull(target);
            var index = Settings.ToList().FindIndex(setting => setting.Subgroup == target.SubgroupGuid && setting.Setting == target.SettingGuid);
            if (index < 0) throw new InvalidDataException("The AC target setting is not part of the acquired plan.");
            var bytes = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, target.AcValue);
            var settings = Settings.ToArray();
            settings[index] = settings[index] with { Ac = new PowerPolicyRawValue(DwordType, Convert.ToBase64String(bytes)) };
            return new(SchemeGuid, FriendlyName, Description, Subgroups, settings, atUtc);
        }

        /// <summary>True when the observed plan is this scheme and its content hashes as expected.</summary>
        internal bool Matches(PowerSchemeContentObservation? actual)
            => actual is not null && actual.SchemeGuid == SchemeGuid && actual.ContentSha256 == ContentSha256
                && PowerSchemeContentObservation.ComputeContentSha256(actual.FriendlyName, actual.Description, actual.Subgroups, actual.Settings) == ContentSha256;
    }
}
