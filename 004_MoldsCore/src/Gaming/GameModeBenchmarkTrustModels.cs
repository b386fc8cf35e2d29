using System.Runtime.InteropServices;

namespace Molds.Core.Gaming;

/// <summary>
/// Minimal, non-credentialed capture context. It does not include hardware
/// fingerprints, machine names, user names, paths, or account identifiers.
/// </summary>
public sealed record GameModeBenchmarkEnvironmentSnapshot
{
    /// <summary>
    /// Environment schema version.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Time at which the environment was sampled.
    /// </summary>
    public required DateTimeOffset CapturedAtUtc { get; init; }

    /// <summary>
    /// Operating-system version string.
    /// </summary>
    public required string OperatingSystemVersion { get; init; }

    /// <summary>
    /// Operating-system architecture.
    /// </summary>
    public required string OsArchitecture { get; init; }

    /// <summary>
    /// Current process architecture.
    /// </summary>
    public required string ProcessArchitecture { get; init; }

    /// <summary>
    /// Number of logical processors visible to the process.
    /// </summary>
    public required int LogicalProcessorCount { get; init; }

    /// <summary>
    /// User-reported or later-provider-supplied power condition.
    /// </summary>
    public required string PowerCondition { get; init; }

    /// <summary>
    /// User-reported or later-provider-supplied thermal condition.
    /// </summary>
    public required string ThermalCondition { get; init; }

    /// <summary>
    /// Validate environment evidence.
    /// </summary>
    public void Validate()
    {
        // Only schema 1 is understood; any other value, including a default of 0 from a hand-built
        // record, is rejected rather than guessed at.
        if (SchemaVersion != 1)
        {
            throw new InvalidDataException("Unsupported benchmark-environment schema version.");
        }

        // These string fields are shown as run conditions, so each must hold visible text.
        ArgumentException.ThrowIfNullOrWhiteSpace(OperatingSystemVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(OsArchitecture);
        ArgumentException.ThrowIfNullOrWhiteSpace(ProcessArchitecture);
        ArgumentException.ThrowIfNullOrWhiteSpace(PowerCondition);
        ArgumentException.ThrowIfNullOrWhiteSpace(ThermalCondition);
        // A count of zero or below cannot describe a real machine and marks the snapshot as
        // malformed.
        if (LogicalProcessorCount <= 0)
        {
            throw new InvalidDataException("The benchmark environment requires a positive logical-processor count.");
        }
    }

    /// <summary>
    /// Capture only generally known operating-system and runtime characteristics.
    /// </summary>
    /// <param name="capturedAtUtc">Capture time.</param>
    public static GameModeBenchmarkEnvironmentSnapshot Capture(DateTimeOffset capturedAtUtc)
    {
        // Only the OS version, the two architectures and the processor count are sampled from the
        // system. Power and thermal state are fixed guidance strings, because nothing here
        // measures them.
        return new GameModeBenchmarkEnvironmentSnapshot
        {
            CapturedAtUtc = capturedAtUtc,
            OperatingSystemVersion = Environment.OSVersion.VersionString,
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            LogicalProcessorCount = Environment.ProcessorCount,
            PowerCondition = "User-controlled · keep AC/battery state equivalent for every run",
            ThermalCondition = "User-controlled · keep scene, warm-up, and thermal conditions equivalent"
        };
    }
}

/// <summary>
/// Durable evidence for an observation whose signed bundle could not be loaded
/// or validated. It intentionally preserves the preset assignment for support,
/// but carries no generated report, artifact reference, or rejected content.
/// </summary>
public sealed record GameModeBenchmarkRejectedCaptureAttempt
{
    /// <summary>
    /// Capture attempt identifier.
    /// </summary>
    public required Guid CaptureId { get; init; }

    /// <summary>
    /// Marker-reported zero-based sequence index.
    /// </summary>
    public required int SequenceIndex { get; init; }

    /// <summary>
    /// Preset requested by the run sequence.
    /// </summary>
    public required string PresetId { get; init; }

    /// <summary>
    /// Whether the rejected attempt was an unanalyzed warmup.
    /// </summary>
    public required bool IsWarmup { get; init; }

    /// <summary>
    /// One-based occurrence count for that same preset at rejection time.
    /// The run-session loader validates this value as audit evidence; it is not
    /// a substitute for sequence continuity or capture uniqueness.
    /// </summary>
    public required int VariantOrdinal { get; init; }

    /// <summary>
    /// Time at which MOLDS rejected the attempt.
    /// </summary>
    public required DateTimeOffset RecordedAtUtc { get; init; }

    /// <summary>
    /// Concise rejection category. Do not store unverified bundle content here.
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>
    /// Validate explicit rejection evidence.
    /// </summary>
    public void Validate()
    {
        // Each check guards a different identifier. An empty Guid cannot tell attempts apart. The
        // sequence index is zero-based, so 0 is allowed. The variant ordinal is one-based, so 0 is
        // rejected.
        if (CaptureId == Guid.Empty || SequenceIndex < 0 || VariantOrdinal <= 0)
        {
            throw new InvalidDataException("Rejected benchmark-capture evidence contains invalid identifiers.");
        }

        // Only the two preset identifiers a run sequence can assign are accepted; any other value,
        // including a differently cased one, is rejected.
        if (PresetId is not "supervised-baseline" and not "full-performance-candidate")
        {
            throw new InvalidDataException("Rejected benchmark-capture evidence contains an unsupported preset.");
        }

        // The reason is checked last, so an identifier or preset error is reported ahead of a
        // missing reason.
        ArgumentException.ThrowIfNullOrWhiteSpace(Reason);
    }
}
