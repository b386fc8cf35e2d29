/*
 * Samples NVIDIA GPU telemetry on Windows by loading the system NVAPI library once, resolving
 * functions by numeric ID through nvapi_QueryInterface, and calling them for each physical GPU.
 * Capture enumerates the GPUs and reads P-state, clocks, utilization and temperature for each
 * handle. It then folds those per-GPU samples through AggregateSamples into one record holding
 * field maxima and a shared P-state. CaptureDiagnostics takes a separate path through the
 * IDiagnosticQueries interface, reading ECC status, ECC configuration and performance-decrease
 * reasons per GPU with timestamps, and checking for cancellation between GPUs. Both entry points
 * share the lazily built NvapiRuntimeReader singleton and turn recognized interop exceptions into
 * Unavailable results.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>Reads NVIDIA GPU runtime telemetry through exact public system NVAPI exports.</summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsNvidiaRuntimeTelemetryProbe
{
    /// <summary>
    /// Capacity of every handle buffer passed to enumeration and the upper bound used to reject
    /// reported GPU counts; it also sets SizeConst on the enumeration delegate's array parameter.
    /// </summary>
    private const int MaxPhysicalGpus = 64;
    /// <summary>
    /// Element counts of the inline arrays in the native structs; the Create methods allocate
    /// arrays of exactly these lengths, and the readers reject results whose arrays differ.
    /// </summary>
    private const int MaxGpuUtilizations = 8;
    private const int MaxGpuPublicClocks = 32;
    private const int MaxThermalSensorsPerGpu = 3;
    /// <summary>
    /// Passed as the sensor index argument of the thermal settings call in TryReadGpuTemperature.
    /// </summary>
    private const uint ThermalTargetAll = 0xF;
    /// <summary>
    /// Indexes into the clock Domain array that ReadClock uses for the four reported clocks; each
    /// must stay below MaxGpuPublicClocks, or ReadClock returns null.
    /// </summary>
    private const int PublicClockGraphics = 0;
    private const int PublicClockMemory = 4;
    private const int PublicClockProcessor = 7;
    private const int PublicClockVideo = 8;
    /// <summary>
    /// Success value for the raw int statuses on the diagnostic path, matching NvapiStatus.Ok.
    /// </summary>
    private const int NvapiSuccessStatus = 0;

    /// <summary>
    /// Version words written into the ECC structs before each call and compared afterwards with the
    /// value left in Version; a mismatch yields InvalidPayload.
    /// </summary>
    internal const uint EccStatusVersion = 0x0001_0010;
    internal const uint EccConfigurationVersion = 0x0001_000C;

    /// <summary>Reads current GPU clocks plus per-GPU utilization and thermal telemetry when exposed by the installed driver.</summary>
    public static NvidiaDynamicPstateRuntimeTelemetry Capture()
    {
        // Only the listed interop, argument and overflow exceptions become an Unavailable result;
        // any other exception type propagates to the caller.
        try
        {
            // First access builds the singleton reader, which loads and initializes NVAPI; if that
            // failed, InitializationFailure carries the reason and becomes the message.
            var reader = NvapiRuntimeReader.Instance;
            return reader.IsAvailable
                ? reader.Capture()
                : Unavailable(reader.InitializationFailure ?? "NVAPI runtime telemetry is unavailable.");
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or ExternalException or DllNotFoundException
            or EntryPointNotFoundException or BadImageFormatException or ArgumentException or OverflowException)
        {
            // The message keeps the exception type name, so an OverflowException from a checked
            // clock cast is reported as "OverflowException: " followed by its message.
            return Unavailable($"{exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Builds a record with only Status and Message set, leaving every telemetry value unset.
    /// </summary>
    private static NvidiaDynamicPstateRuntimeTelemetry Unavailable(string message) => new()
    {
        Status = NvidiaDynamicPstateTelemetryStatus.Unavailable,
        Message = message
    };

    /// <summary>
    /// Folds per-GPU samples into one record: each clock, utilization and temperature is the
    /// maximum over all samples, and CurrentPstate is set only when every enumerated GPU produced a
    /// valid P-state and they all match. For example, two GPUs at P0 and P2 with graphics clocks of
    /// 1,200,000 and 1,800,000 kHz give no common P-state and a graphics clock of 1,800,000.
    /// </summary>
    internal static NvidiaDynamicPstateRuntimeTelemetry AggregateSamples(
        int reportedGpuCount,
        IReadOnlyList<NvidiaDynamicPstateRuntimeTelemetry> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // Rejects counts outside 1..MaxPhysicalGpus and lists with more samples than GPUs; fewer
        // samples are allowed, which happens when the reader skips zero handles.
        if (reportedGpuCount is < 1 or > MaxPhysicalGpus || samples.Count > reportedGpuCount)
            return Unavailable("NVAPI returned an invalid physical GPU sample count.");
        // A missing sample, or any unread or out-of-range P-state, prevents a common P-state from
        // being set.
        var completeSample = samples.Count == reportedGpuCount &&
                             samples.All(sample => sample.CurrentPstate is >= 0 and <= 15);
        // True when every sample's P-state equals the first one; on an empty list All returns true
        // without touching samples[0], and completeSample is false in that case anyway.
        var distinctPstates = samples.All(sample => sample.CurrentPstate == samples[0].CurrentPstate);
        int? commonPstate = completeSample && distinctPstates ? samples[0].CurrentPstate : null;
        // LINQ Max over nullable ints skips nulls and returns null only when no sample has a
        // value, so one GPU without a reading does not blank the aggregate.
        var graphicsClock = samples.Max(sample => sample.GraphicsClockKHz);
        var memoryClock = samples.Max(sample => sample.MemoryClockKHz);
        var processorClock = samples.Max(sample => sample.ProcessorClockKHz);
        var videoClock = samples.Max(sample => sample.VideoClockKHz);
        var utilization = samples.Max(sample => sample.GpuUtilizationPercent);
        var temperature = samples.Max(sample => sample.TemperatureCelsius);
        // With no common P-state and every maximum null, the samples carried nothing usable; an
        // empty sample list also ends here.
        if (commonPstate is null && graphicsClock is null && memoryClock is null && processorClock is null &&
            videoClock is null && utilization is null && temperature is null)
            return Unavailable("No aggregate runtime value was available for the enumerated NVIDIA GPU(s).");

        var limitations = commonPstate is not null
            ? $"Runtime P{commonPstate.Value} observed through read-only NVAPI."
            : "Runtime telemetry available; no common P-state was established for all enumerated GPUs.";
        // For several GPUs the message warns that maxima are taken field by field and can come
        // from different devices.
        if (reportedGpuCount > 1)
            limitations += " GPUs were read sequentially; scalar maxima may belong to different GPUs.";
        // Supported requires a sample for every reported GPU with each sample Supported; anything
        // else, such as one skipped zero handle, is Partial.
        return new()
        {
            Status = samples.Count == reportedGpuCount &&
                     samples.All(sample => sample.Status == NvidiaDynamicPstateTelemetryStatus.Supported)
                ? NvidiaDynamicPstateTelemetryStatus.Supported
                : NvidiaDynamicPstateTelemetryStatus.Partial,
            Message = limitations,
            CurrentPstate = commonPstate,
            GraphicsClockKHz = graphicsClock,
            MemoryClockKHz = memoryClock,
            ProcessorClockKHz = processorClock,
            VideoClockKHz = videoClock,
            GpuUtilizationPercent = utilization,
            TemperatureCelsius = temperature
        };
    }

    /// <summary>Captures only documented, read-only ECC and restricted performance-limit observations.</summary>
    public static NvidiaRuntimeDiagnosticSnapshot CaptureDiagnostics(CancellationToken cancellationToken = default)
    {
        // Uses the system clock directly, unlike the internal overload, which takes a
        // TimeProvider.
        var started = DateTimeOffset.UtcNow;
        if (cancellationToken.IsCancellationRequested)
            return EmptyDiagnostic(started, NvidiaDiagnosticSnapshotStatus.Canceled,
                "Inspection canceled before acquisition.");
        try
        {
            // When the reader is unavailable no enumeration is attempted; otherwise the reader
            // itself is passed as the IDiagnosticQueries implementation.
            var reader = NvapiRuntimeReader.Instance;
            return reader.IsAvailable
                ? CaptureDiagnostics(reader, cancellationToken)
                : EmptyDiagnostic(started, NvidiaDiagnosticSnapshotStatus.Unavailable,
                    "NVIDIA diagnostic reader is unavailable.");
        }
        catch (Exception exception) when (IsDiagnosticReadError(exception))
        {
            // The exception details are dropped here, and the message is fixed text.
            return EmptyDiagnostic(started, NvidiaDiagnosticSnapshotStatus.Unavailable,
                "NVIDIA diagnostic acquisition failed.");
        }
    }

    /// <summary>
    /// Enumerates GPUs once and validates the handle list, then reads ECC status, ECC configuration
    /// and performance-decrease reasons for each handle in ordinal order, timing each read with
    /// clock. Every exit goes through the local result function, so one call's snapshot carries a
    /// single CaptureId and start time, while EndedUtc is stamped when the snapshot is built.
    /// </summary>
    internal static NvidiaRuntimeDiagnosticSnapshot CaptureDiagnostics(
        IDiagnosticQueries queries, CancellationToken cancellationToken = default, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(queries);
        clock ??= TimeProvider.System;
        var started = clock.GetUtcNow();
        var captureId = Guid.NewGuid();
        NvidiaRuntimeDiagnosticSnapshot result(NvidiaDiagnosticSnapshotStatus state, string message,
            int? nativeStatus = null, uint? reportedCount = null,
            IReadOnlyList<NvidiaGpuDiagnosticObservation>? samples = null) => new()
            {
                CaptureId = captureId, StartedUtc = started, EndedUtc = clock.GetUtcNow(),
                Status = state, Message = message, EnumerationStatus = nativeStatus,
                ReportedGpuCount = reportedCount,
                Observations = samples ?? []
            };

        if (cancellationToken.IsCancellationRequested)
            return result(NvidiaDiagnosticSnapshotStatus.Canceled,
                "Inspection canceled before acquisition.");
        // Zero-filled buffer of MaxPhysicalGpus handles; count starts at 0 and is set by the
        // enumeration call.
        var handles = new nint[MaxPhysicalGpus];
        uint count = 0;
        int? enumerationStatus;
        try
        {
            enumerationStatus = queries.Enumerate(handles, ref count);
        }
        catch (Exception exception) when (IsDiagnosticReadError(exception))
        {
            return result(NvidiaDiagnosticSnapshotStatus.Unavailable,
                "Physical GPU enumeration failed.");
        }

        // A null status means the implementation has no enumeration function, which is reported
        // apart from a failing native status.
        if (enumerationStatus is null)
            return result(NvidiaDiagnosticSnapshotStatus.Unavailable,
                "Physical GPU enumeration API is unavailable.");
        // Non-success statuses are reported together with the raw status and whatever count came
        // back.
        if (enumerationStatus != NvapiSuccessStatus)
            return result(NvidiaDiagnosticSnapshotStatus.Unavailable,
                $"Physical GPU enumeration returned API status {enumerationStatus}.", enumerationStatus, count);
        if (count == 0)
            return result(NvidiaDiagnosticSnapshotStatus.NoDevicesReported,
                "No physical GPU handles were reported by this enumeration.", enumerationStatus, count);
        // A count beyond the buffer, a zero handle or a repeated handle stops the capture before
        // any per-device call, and the size check runs first so the (int) casts only see counts up
        // to 64. For example, count 3 with handles A, A, B gives two distinct values instead of 3,
        // so the snapshot is Unavailable with no observations.
        if (count > handles.Length || handles.Take((int)count).Any(handle => handle == nint.Zero) ||
            handles.Take((int)count).Distinct().Count() != count)
            return result(NvidiaDiagnosticSnapshotStatus.Unavailable,
                "Physical GPU enumeration was invalid or ambiguous; no device queries were made.",
                enumerationStatus, count);

        var observations = new List<NvidiaGpuDiagnosticObservation>((int)count);
        // Cancellation is checked only before each GPU, so once a GPU's reads have started, all
        // three finish and the observation is recorded.
        for (var ordinal = 0; ordinal < count; ordinal++)
        {
            if (cancellationToken.IsCancellationRequested) break;
            var handle = handles[ordinal];
            var observationStarted = clock.GetUtcNow();
            // The three reads run in sequence, each with its own start and end stamps, and a
            // recognized failure in one does not prevent the other two.
            var ecc = ReadTimed(() => queries.ReadEccStatus(handle), clock);
            var configuration = ReadTimed(() => queries.ReadEccConfiguration(handle), clock);
            var performance = ReadTimed(() => queries.ReadPerformanceDecrease(handle), clock);
            observations.Add(new()
            {
                EnumerationOrdinal = ordinal, StartedUtc = observationStarted,
                EndedUtc = clock.GetUtcNow(), EccStatus = ecc,
                EccConfiguration = configuration, PerformanceDecrease = performance
            });
        }

        // Canceled takes precedence over Complete and Partial even if every GPU was already read;
        // Complete needs one observation per reported GPU with all three reads reporting HasValue.
        var canceled = cancellationToken.IsCancellationRequested;
        var complete = observations.Count == count && observations.All(item =>
            item.EccStatus.HasValue && item.EccConfiguration.HasValue && item.PerformanceDecrease.HasValue);
        return result(canceled ? NvidiaDiagnosticSnapshotStatus.Canceled
                : (complete ? NvidiaDiagnosticSnapshotStatus.Complete : NvidiaDiagnosticSnapshotStatus.Partial),
            canceled
                ? "Inspection canceled; completed device observations are retained."
                : "Sequential per-GPU observations; queries are not an atomic device snapshot.",
            enumerationStatus, count, observations.ToArray());
    }

    /// <summary>
    /// Runs one per-device query and returns its result as a copy with fresh StartedUtc and
    /// EndedUtc, replacing any timestamps the query set; exceptions outside IsDiagnosticReadError
    /// propagate out of the capture loop.
    /// </summary>
    private static NvidiaDiagnosticRead<T> ReadTimed<T>(
        Func<NvidiaDiagnosticRead<T>> query, TimeProvider clock) where T : class
    {
        var started = clock.GetUtcNow();
        NvidiaDiagnosticRead<T> value;
        try
        {
            // A query that returns null is recorded as InvalidPayload, and a recognized read
            // exception is recorded as NativeError. Either way, the timing stamps are still applied.
            value = query() ?? new() { Status = NvidiaDiagnosticReadStatus.InvalidPayload };
        }
        catch (Exception exception) when (IsDiagnosticReadError(exception))
        {
            value = new() { Status = NvidiaDiagnosticReadStatus.NativeError };
        }
        return value with { StartedUtc = started, EndedUtc = clock.GetUtcNow() };
    }

    /// <summary>
    /// Builds a snapshot for early exits with a new CaptureId and no enumeration data; EndedUtc
    /// comes from the system clock at construction.
    /// </summary>
    private static NvidiaRuntimeDiagnosticSnapshot EmptyDiagnostic(
        DateTimeOffset started, NvidiaDiagnosticSnapshotStatus status, string message) => new()
        {
            CaptureId = Guid.NewGuid(), StartedUtc = started, EndedUtc = DateTimeOffset.UtcNow,
            Status = status, Message = message
        };

    /// <summary>
    /// The same exception set that Capture filters on; the reader constructor catches a narrower
    /// set that omits ArgumentException and OverflowException.
    /// </summary>
    private static bool IsDiagnosticReadError(Exception exception) =>
        exception is InvalidOperationException or ExternalException or DllNotFoundException
            or EntryPointNotFoundException or BadImageFormatException or ArgumentException or OverflowException;

    /// <summary>
    /// A nonzero status is a NativeError regardless of the struct contents. A successful call whose
    /// echoed version differs from the requested one is treated as InvalidPayload, and its fields are
    /// not used.
    /// </summary>
    internal static NvidiaDiagnosticRead<NvidiaEccStatus> ProjectEccStatus(int status, EccStatusNative value) =>
        status != NvapiSuccessStatus
            ? new() { Status = NvidiaDiagnosticReadStatus.NativeError, NativeStatus = status }
            : value.Version == EccStatusVersion
                ? NvidiaDiagnosticRead<NvidiaEccStatus>.FromNative(status,
                    new(value.SupportFlags, value.ConfigurationOptions, value.ActiveFlags))
                : new() { Status = NvidiaDiagnosticReadStatus.InvalidPayload, NativeStatus = status };

    /// <summary>
    /// Applies the same status and echoed-version rules as ProjectEccStatus, using
    /// EccConfigurationVersion and copying the stored and factory-default flags.
    /// </summary>
    internal static NvidiaDiagnosticRead<NvidiaEccConfiguration> ProjectEccConfiguration(
        int status, EccConfigurationNative value) =>
        status != NvapiSuccessStatus
            ? new() { Status = NvidiaDiagnosticReadStatus.NativeError, NativeStatus = status }
            : value.Version == EccConfigurationVersion
                ? NvidiaDiagnosticRead<NvidiaEccConfiguration>.FromNative(status,
                    new(value.StoredFlags, value.FactoryDefaultFlags))
                : new() { Status = NvidiaDiagnosticReadStatus.InvalidPayload, NativeStatus = status };

    /// <summary>
    /// Passed by reference to the ECC status call; C# structs default to sequential layout, so the
    /// four uints stay in declaration order. Version is preset to EccStatusVersion before the call.
    /// </summary>
    internal struct EccStatusNative
    {
        public uint Version;
        public uint SupportFlags;
        public uint ConfigurationOptions;
        public uint ActiveFlags;
    }

    /// <summary>
    /// Follows the same pattern for ECC configuration: Version is preset to
    /// EccConfigurationVersion, then the stored and factory-default flag words are read back.
    /// </summary>
    internal struct EccConfigurationNative
    {
        public uint Version;
        public uint StoredFlags;
        public uint FactoryDefaultFlags;
    }

    /// <summary>
    /// CaptureDiagnostics depends only on this interface; NvapiRuntimeReader implements it
    /// explicitly, and the internal overload accepts any implementation. Enumerate returns null
    /// when no enumeration function exists and otherwise returns the raw native status.
    /// </summary>
    internal interface IDiagnosticQueries
    {
        int? Enumerate(nint[] handles, ref uint count);
        NvidiaDiagnosticRead<NvidiaEccStatus> ReadEccStatus(nint handle);
        NvidiaDiagnosticRead<NvidiaEccConfiguration> ReadEccConfiguration(nint handle);
        NvidiaDiagnosticRead<NvidiaPerformanceDecreaseInfo> ReadPerformanceDecrease(nint handle);
    }

    /// <summary>
    /// Process-wide NVAPI binding: the constructor loads the library, resolves entry points once
    /// and initializes NVAPI, and Capture and the explicit interface methods reuse those delegates
    /// on every later call.
    /// </summary>
    private sealed class NvapiRuntimeReader : IDiagnosticQueries
    {
        /// <summary>
        /// Numeric interface IDs passed to nvapi_QueryInterface; each one resolves to a function
        /// pointer, or to zero when the driver does not export it.
        /// </summary>
        private const uint NvapiInitializeId = 0x0150E828;
        private const uint NvApiEnumPhysicalGpusId = 0xE5AC921F;
        private const uint NvApiGetCurrentPstateId = 0x927DA4F6;
        private const uint NvApiGetDynamicPstatesInfoExId = 0x60DED2ED;
        private const uint NvApiGetAllClockFrequenciesId = 0xDCB616C3;
        private const uint NvApiGetThermalSettingsId = 0xE3640A56;
        private const uint NvApiGetEccStatusId = 0xCA1DDAF3;
        private const uint NvApiGetEccConfigurationId = 0x77A796F3;
        private const uint NvApiGetPerformanceDecreaseInfoId = 0x7F7F4600;
        /// <summary>
        /// Bit tested in each utilization and clock domain Flags word before its value is used.
        /// </summary>
        private const uint GpuDynamicPstateUtilizationAvailableFlag = 1;
        private const uint GpuClockFrequencyAvailableFlag = 1;
        /// <summary>
        /// Value written into ClockTypeBits before the clock call.
        /// </summary>
        private const uint ClockFrequencyCurrentFreq = 0;
        /// <summary>
        /// Struct revision numbers that MakeVersion combines with struct sizes.
        /// </summary>
        private const int StructVersionOne = 1;
        private const int StructVersionTwo = 2;
        private const int StructVersionThree = 3;

        /// <summary>
        /// ExecutionAndPublication runs the constructor at most once even under concurrent first
        /// access, so NVAPI is loaded and initialized once per process.
        /// </summary>
        private static readonly Lazy<NvapiRuntimeReader> Reader =
            new(() => new NvapiRuntimeReader(), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Stays zero when loading fails, and Capture treats a zero handle as unavailable.
        /// </summary>
        private readonly nint _library;
        private readonly EnumPhysicalGPUsDelegate? _enumPhysicalGpus;
        private readonly GPU_GetCurrentPstateDelegate? _getCurrentPstate;
        private readonly GPU_GetDynamicPstatesInfoExDelegate? _getDynamicPstatesInfoEx;
        private readonly GPU_GetAllClockFrequenciesDelegate? _getAllClockFrequencies;
        private readonly GPU_GetThermalSettingsDelegate? _getThermalSettings;
        /// <summary>
        /// Built only on first use of the diagnostic path, and stays null if the constructor
        /// returns before assigning it; the Read methods use null-conditional access for that case.
        /// </summary>
        private readonly Lazy<DiagnosticBindings> _diagnosticBindings;

        public static NvapiRuntimeReader Instance => Reader.Value;
        public bool IsAvailable { get; }
        public string? InitializationFailure { get; }

        /// <summary>
        /// Each failing step records a reason in InitializationFailure and returns, leaving
        /// IsAvailable false; only a successful initialize call sets it to true.
        /// </summary>
        private NvapiRuntimeReader()
        {
            try
            {
                if (!WindowsNvidiaSystemLibrary.TryLoad(out var library))
                {
                    InitializationFailure = "The system NVAPI library is unavailable for this process architecture.";
                    return;
                }
                _library = library;
                if (!NativeLibrary.TryGetExport(_library, "nvapi_QueryInterface", out var queryExport) ||
                    queryExport == nint.Zero)
                {
                    InitializationFailure = "nvapi_QueryInterface is unavailable.";
                    return;
                }
                // Every later function is obtained from this one export by ID.
                var query = Marshal.GetDelegateForFunctionPointer<NvapiQueryInterfaceDelegate>(queryExport);
                // Optional functions are resolved before the required-entry check; any of them may
                // be null, and the readers treat null as not supported.
                var initialize = Resolve<NvapiInitializeDelegate>(query, NvapiInitializeId);
                _enumPhysicalGpus = Resolve<EnumPhysicalGPUsDelegate>(query, NvApiEnumPhysicalGpusId);
                _getCurrentPstate = Resolve<GPU_GetCurrentPstateDelegate>(query, NvApiGetCurrentPstateId);
                _getDynamicPstatesInfoEx = Resolve<GPU_GetDynamicPstatesInfoExDelegate>(
                    query, NvApiGetDynamicPstatesInfoExId);
                _getAllClockFrequencies = Resolve<GPU_GetAllClockFrequenciesDelegate>(
                    query, NvApiGetAllClockFrequenciesId);
                _getThermalSettings = Resolve<GPU_GetThermalSettingsDelegate>(query, NvApiGetThermalSettingsId);
                // The lambda captures query, so the diagnostic IDs are resolved only when a
                // diagnostic read first needs them.
                _diagnosticBindings = new(() => new(id => query(id)), LazyThreadSafetyMode.ExecutionAndPublication);
                // Only initialize and enumeration are required; missing telemetry functions make a
                // capture Partial, or Unavailable when nothing at all can be read.
                if (initialize is null || _enumPhysicalGpus is null)
                {
                    InitializationFailure = "Required NVAPI runtime enumeration entry points are unavailable.";
                    return;
                }
                // IsAvailable is set only after initialization returns Ok, so no other resolved
                // function is called on a reader whose initialization failed.
                var status = initialize();
                if (status != NvapiStatus.Ok)
                {
                    InitializationFailure = $"NvAPI_Initialize returned {(int)status}.";
                    return;
                }
                IsAvailable = true;
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or ExternalException or DllNotFoundException
                or EntryPointNotFoundException or BadImageFormatException)
            {
                InitializationFailure = $"{exception.GetType().Name}: {exception.Message}";
            }
        }

        public NvidiaDynamicPstateRuntimeTelemetry Capture()
        {
            // Guards direct calls on an unusable reader; the static Capture turns this
            // InvalidOperationException into an Unavailable result.
            if (_library == nint.Zero || !IsAvailable || _enumPhysicalGpus is null)
                throw new InvalidOperationException(InitializationFailure ?? "NVAPI runtime telemetry is unavailable.");
            var gpuHandles = new nint[MaxPhysicalGpus];
            uint count = 0;
            // Enumeration runs again on every Capture, so GPU handles are not cached between
            // calls.
            var status = _enumPhysicalGpus(gpuHandles, ref count);
            if (status == NvapiStatus.NvidiaDeviceNotFound)
                return Unavailable("NVAPI did not return an NVIDIA physical GPU handle.");
            if (status != NvapiStatus.Ok)
                return Unavailable($"NvAPI_EnumPhysicalGPUs returned {(int)status}.");
            // A zero count after Ok, or a count larger than the buffer, is rejected before the
            // handles are indexed.
            if (count == 0 || count > MaxPhysicalGpus)
                return Unavailable("NVAPI returned an invalid physical GPU count.");
            var samples = new List<NvidiaDynamicPstateRuntimeTelemetry>((int)count);
            for (var index = 0; index < count; index++)
            {
                var gpu = gpuHandles[index];
                // A zero handle yields no sample, so AggregateSamples later sees fewer samples
                // than count and reports Partial.
                if (gpu == nint.Zero) continue;
                // Each read is independent: a false result nulls only its own field and marks the
                // sample Partial. The clock outputs are used as returned, because TryReadClocks
                // already nulls each unavailable domain.
                var clocksAvailable = TryReadCurrentPstate(gpu, out var pstate);
                var clocks = TryReadClocks(gpu, out var graphics, out var memory, out var processor, out var video);
                var utilizationAvailable = TryReadGpuUtilization(gpu, out var utilization);
                var temperatureAvailable = TryReadGpuTemperature(gpu, out var temperature);
                samples.Add(new()
                {
                    Status = clocksAvailable && clocks && utilizationAvailable && temperatureAvailable
                        ? NvidiaDynamicPstateTelemetryStatus.Supported
                        : NvidiaDynamicPstateTelemetryStatus.Partial,
                    CurrentPstate = clocksAvailable ? pstate : null,
                    GraphicsClockKHz = graphics,
                    MemoryClockKHz = memory,
                    ProcessorClockKHz = processor,
                    VideoClockKHz = video,
                    GpuUtilizationPercent = utilizationAvailable ? utilization : null,
                    TemperatureCelsius = temperatureAvailable ? temperature : null
                });
            }
            return AggregateSamples((int)count, samples);
        }

        /// <summary>
        /// Returns false with pstate -1 when the function is missing, the call fails or the value
        /// falls outside 0..15.
        /// </summary>
        private bool TryReadCurrentPstate(nint handle, out int pstate)
        {
            pstate = -1;
            if (_getCurrentPstate is null) return false;
            // Seeding with 16, which is outside the accepted range, rejects a successful call that
            // leaves the value untouched.
            var value = 16;
            var status = _getCurrentPstate(handle, ref value);
            if (status != NvapiStatus.Ok || value is < 0 or > 15) return false;
            pstate = value;
            return true;
        }

        /// <summary>
        /// Reads only the first utilization slot, and counts it only when the call succeeds, the
        /// array comes back with all MaxGpuUtilizations entries and that slot's available bit is
        /// set.
        /// </summary>
        private bool TryReadGpuUtilization(nint handle, out int utilizationPercent)
        {
            utilizationPercent = -1;
            if (_getDynamicPstatesInfoEx is null) return false;
            var info = CreateDynamicPstatesInfoEx();
            if (_getDynamicPstatesInfoEx(handle, ref info) != NvapiStatus.Ok ||
                info.Utilization is not { Length: MaxGpuUtilizations } ||
                (info.Utilization[0].Flags & GpuDynamicPstateUtilizationAvailableFlag) == 0)
                return false;
            // The checked cast turns a percentage above int.MaxValue into an OverflowException,
            // which the static Capture reports as Unavailable.
            utilizationPercent = checked((int)info.Utilization[0].Percentage);
            return true;
        }

        /// <summary>
        /// Returns true when at least one of the four domains has a value; a failed call or a
        /// Domain array of the wrong length leaves all four null.
        /// </summary>
        private bool TryReadClocks(nint handle,
            out int? graphicsClock, out int? memoryClock, out int? processorClock, out int? videoClock)
        {
            graphicsClock = null;
            memoryClock = null;
            processorClock = null;
            videoClock = null;
            if (_getAllClockFrequencies is null) return false;
            var frequencies = CreateClockFrequencies();
            if (_getAllClockFrequencies(handle, ref frequencies) != NvapiStatus.Ok ||
                frequencies.Domain is not { Length: MaxGpuPublicClocks })
                return false;
            // For example, a graphics domain with Flags 1 and Frequency 1,350,000 yields 1350000
            // kHz, while a memory domain with Flags 0 yields null.
            graphicsClock = ReadClock(frequencies.Domain, PublicClockGraphics);
            memoryClock = ReadClock(frequencies.Domain, PublicClockMemory);
            processorClock = ReadClock(frequencies.Domain, PublicClockProcessor);
            videoClock = ReadClock(frequencies.Domain, PublicClockVideo);
            return graphicsClock is not null || memoryClock is not null ||
                   processorClock is not null || videoClock is not null;
        }

        /// <summary>
        /// Returns false with -1 when the thermal function is missing; otherwise
        /// TryProjectGpuTemperature interprets the call's result.
        /// </summary>
        private bool TryReadGpuTemperature(nint handle, out int temperatureCelsius)
        {
            temperatureCelsius = -1;
            if (_getThermalSettings is null) return false;
            var thermal = CreateThermalSettings();
            return TryProjectGpuTemperature(
                _getThermalSettings(handle, ThermalTargetAll, ref thermal), thermal, out temperatureCelsius);
        }

        /// <summary>
        /// Accepts only an Ok status, a Count from 1 to MaxThermalSensorsPerGpu and a full sensor
        /// array, then takes CurrentTemp from the first sensor within Count whose Target field
        /// equals 1. For example, Count 2 with Targets 4 and 1 returns the second sensor's reading,
        /// and Count 2 with Targets 4 and 2 returns false.
        /// </summary>
        private static bool TryProjectGpuTemperature(
            NvapiStatus status, NvGpuThermalSettings thermal, out int temperatureCelsius)
        {
            temperatureCelsius = -1;
            if (status != NvapiStatus.Ok || thermal.Count is 0 or > MaxThermalSensorsPerGpu ||
                thermal.Sensor is not { Length: MaxThermalSensorsPerGpu })
                return false;
            var count = checked((int)thermal.Count);
            // Casting to int? makes FirstOrDefault return null rather than 0 when no sensor
            // matches, so a real reading of 0 is still accepted.
            var value = thermal.Sensor.Take(count)
                .Where(sensor => sensor.Target == 1)
                .Select(sensor => (int?)sensor.CurrentTemp)
                .FirstOrDefault();
            if (value is null) return false;
            temperatureCelsius = value.Value;
            return true;
        }

        /// <summary>
        /// Returns null for an out-of-range index, a domain without the available bit or a zero
        /// frequency; values above int.MaxValue throw OverflowException from the checked cast.
        /// </summary>
        private static int? ReadClock(IReadOnlyList<NvGpuClockFrequencyDomain> domains, int domain)
        {
            if (domain is < 0 || domain >= domains.Count) return null;
            var value = domains[domain];
            return (value.Flags & GpuClockFrequencyAvailableFlag) != 0 && value.Frequency != 0
                ? checked((int)value.Frequency)
                : null;
        }

        /// <summary>
        /// Each Create method presets Version and allocates the inline array at exactly its
        /// SizeConst length, matching the buffer the native call fills.
        /// </summary>
        private static NvGpuDynamicPstatesInfoEx CreateDynamicPstatesInfoEx() => new()
        {
            Version = MakeVersion<NvGpuDynamicPstatesInfoEx>(StructVersionOne),
            Utilization = Enumerable.Range(0, MaxGpuUtilizations)
                .Select(_ => new NvGpuDynamicPstateUtilization()).ToArray()
        };

        private static NvGpuClockFrequencies CreateClockFrequencies() => new()
        {
            Version = MakeVersion<NvGpuClockFrequencies>(StructVersionThree),
            ClockTypeBits = ClockFrequencyCurrentFreq,
            Domain = Enumerable.Range(0, MaxGpuPublicClocks)
                .Select(_ => new NvGpuClockFrequencyDomain()).ToArray()
        };

        private static NvGpuThermalSettings CreateThermalSettings() => new()
        {
            Version = MakeVersion<NvGpuThermalSettings>(StructVersionTwo),
            Sensor = Enumerable.Range(0, MaxThermalSensorsPerGpu).Select(_ => new NvGpuThermalSensor()).ToArray()
        };

        /// <summary>
        /// Returns null when the ID resolves to zero, so an absent function never becomes a
        /// delegate.
        /// </summary>
        private static T? Resolve<T>(NvapiQueryInterfaceDelegate query, uint id) where T : Delegate =>
            query(id) is var pointer && pointer != nint.Zero ? Marshal.GetDelegateForFunctionPointer<T>(pointer) : null;

        /// <summary>
        /// Packs the marshaled struct size into the low 16 bits and the revision above them. For
        /// NvGpuThermalSettings, 4 + 4 + 3 × 20 = 68 bytes with revision 2 gives 0x0002_0044;
        /// NvGpuClockFrequencies is 4 + 4 + 32 × 8 = 264 bytes, giving 0x0003_0108 with revision 3.
        /// </summary>
        private static uint MakeVersion<T>(int version) where T : struct =>
            checked((uint)(Marshal.SizeOf<T>() | (version << 16)));

        /// <summary>
        /// Maps a missing enumeration function to null and otherwise exposes the raw NvapiStatus as
        /// an int.
        /// </summary>
        int? IDiagnosticQueries.Enumerate(nint[] handles, ref uint count) =>
            _enumPhysicalGpus is null ? null : (int)_enumPhysicalGpus(handles, ref count);

        NvidiaDiagnosticRead<NvidiaEccStatus> IDiagnosticQueries.ReadEccStatus(nint handle)
        {
            // MissingApi is returned both when the bindings were never created and when this ID
            // did not resolve.
            var binding = _diagnosticBindings?.Value.Status;
            if (binding is null)
                return NvidiaDiagnosticRead<NvidiaEccStatus>.MissingApi();
            var status = new EccStatusNative { Version = EccStatusVersion };
            return ProjectEccStatus((int)binding(handle, ref status), status);
        }

        NvidiaDiagnosticRead<NvidiaEccConfiguration> IDiagnosticQueries.ReadEccConfiguration(nint handle)
        {
            var binding = _diagnosticBindings?.Value.Configuration;
            if (binding is null)
                return NvidiaDiagnosticRead<NvidiaEccConfiguration>.MissingApi();
            var configuration = new EccConfigurationNative { Version = EccConfigurationVersion };
            return ProjectEccConfiguration((int)binding(handle, ref configuration), configuration);
        }

        NvidiaDiagnosticRead<NvidiaPerformanceDecreaseInfo> IDiagnosticQueries.ReadPerformanceDecrease(nint handle)
        {
            var binding = _diagnosticBindings?.Value.Decrease;
            if (binding is null)
                return NvidiaDiagnosticRead<NvidiaPerformanceDecreaseInfo>.MissingApi();
            // Unlike the ECC reads there is no version word: reasons starts at 0, and FromNative
            // receives the status together with whatever the call wrote.
            uint reasons = 0;
            var status = binding(handle, ref reasons);
            return NvidiaDiagnosticRead<NvidiaPerformanceDecreaseInfo>.FromNative((int)status, new(reasons));
        }

        /// <summary>
        /// Holds the three diagnostic delegates; any of them may be null if its ID does not
        /// resolve.
        /// </summary>
        private sealed class DiagnosticBindings
        {
            public readonly GetEccStatusDelegate? Status;
            public readonly GetEccConfigurationDelegate? Configuration;
            public readonly GetPerformanceDecreaseDelegate? Decrease;
            public DiagnosticBindings(Func<uint, nint> query)
            {
                // The lambda adapts the Func to the NvapiQueryInterfaceDelegate parameter that
                // Resolve expects.
                Status = Resolve<GetEccStatusDelegate>(id => query(id), NvApiGetEccStatusId);
                Configuration = Resolve<GetEccConfigurationDelegate>(id => query(id), NvApiGetEccConfigurationId);
                Decrease = Resolve<GetPerformanceDecreaseDelegate>(
                    id => query(id), NvApiGetPerformanceDecreaseInfoId);
            }
        }

        /// <summary>
        /// Every NVAPI entry point here is declared with the Cdecl calling convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus NvapiInitializeDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint NvapiQueryInterfaceDelegate(uint id);
        /// <summary>
        /// The handle array is marshaled as an out buffer sized to MaxPhysicalGpus entries, and
        /// callers in this file pass arrays of exactly that length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus EnumPhysicalGPUsDelegate(
            [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = MaxPhysicalGpus)] nint[] handles, ref uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus GPU_GetCurrentPstateDelegate(nint physicalGpu, ref int currentPstate);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus GPU_GetDynamicPstatesInfoExDelegate(
            nint physicalGpu, ref NvGpuDynamicPstatesInfoEx dynamicPstatesInfoEx);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus GPU_GetAllClockFrequenciesDelegate(
            nint physicalGpu, ref NvGpuClockFrequencies clockFrequencies);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus GPU_GetThermalSettingsDelegate(
            nint physicalGpu, uint sensorIndex, ref NvGpuThermalSettings thermalSettings);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus GetEccStatusDelegate(nint gpu, ref EccStatusNative status);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus GetEccConfigurationDelegate(
            nint gpu, ref EccConfigurationNative configuration);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NvapiStatus GetPerformanceDecreaseDelegate(nint gpu, ref uint reasons);

        /// <summary>
        /// Only the two statuses the code branches on are named; other native values are cast to
        /// int for messages.
        /// </summary>
        private enum NvapiStatus
        {
            Ok = 0,
            NvidiaDeviceNotFound = -6
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NvGpuClockFrequencyDomain { public uint Flags; public uint Frequency; }

        /// <summary>
        /// Native layout for the clock call: Version and ClockTypeBits followed by
        /// MaxGpuPublicClocks inline Flags/Frequency pairs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NvGpuClockFrequencies
        {
            public uint Version;
            public uint ClockTypeBits;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxGpuPublicClocks)]
            public NvGpuClockFrequencyDomain[] Domain;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NvGpuDynamicPstateUtilization { public uint Flags; public uint Percentage; }

        /// <summary>
        /// Native layout for the dynamic P-state call, whose Utilization array holds
        /// MaxGpuUtilizations inline Flags/Percentage pairs; only entry 0 is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NvGpuDynamicPstatesInfoEx
        {
            public uint Version;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxGpuUtilizations)]
            public NvGpuDynamicPstateUtilization[] Utilization;
        }

        /// <summary>
        /// Five ints per sensor, 20 bytes in all; only CurrentTemp and Target are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NvGpuThermalSensor
        {
            public int Controller;
            public int DefaultMinTemp;
            public int DefaultMaxTemp;
            public int CurrentTemp;
            public int Target;
        }

        /// <summary>
        /// Native layout for the thermal call, where Count reports how many of the
        /// MaxThermalSensorsPerGpu inline sensors are filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NvGpuThermalSettings
        {
            public uint Version;
            public uint Count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxThermalSensorsPerGpu)]
            public NvGpuThermalSensor[] Sensor;
        }
    }
}
