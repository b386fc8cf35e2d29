/*
 * Holds the saved state of a benchmark that compares Game Mode presets on one game executable, and
 * checks on read that the state is consistent. Validate runs checks in a fixed order: schema
 * range, identifiers, path and hash shape, run counts and decision rule per schema, timestamps,
 * and provider and evidence for schemas 4 and 5. It then builds a schedule from the run counts and
 * order, and checks rejected attempts and accepted captures against that schedule's steps. Last
 * come the checks that depend on State. Each failed check throws, and no member is changed.
 */
using System.IO;

namespace Molds.Core.Gaming;

public sealed record GameModePresetBenchmarkWorkflow
{
    /// <summary>
    /// When not set, this is 4, and MatchesCurrentBundleDefinitions returns false for any value
    /// other than 5.
    /// </summary>
    public int SchemaVersion { get; init; } = 4;

    /// <summary>
    /// Only schema 5 may carry entries here; Validate throws for other schemas unless this list is
    /// empty, and it also throws when the list is null.
    /// </summary>
    public IReadOnlyList<GameModeBundleIntent> RequestedVariantIntents { get; init; } =
        Array.Empty<GameModeBundleIntent>();

    /// <summary>
    /// True only when the schema is 5 and the configuration rules accept the requested intents.
    /// </summary>
    public bool MatchesCurrentBundleDefinitions() =>
        SchemaVersion == 5 &&
        GameModePresetBenchmarkConfigurationRules.MatchCurrentDefinitions(RequestedVariantIntents);

    public required Guid BenchmarkId { get; init; }
    public required Guid ProfileId { get; init; }
    public required string ExecutablePath { get; init; }
    public required string ExecutableSha256 { get; init; }
    public string ProviderId { get; init; } = "manual-scene";
    public string ProviderVersion { get; init; } = "1";
    public GameExecutableIdentitySnapshot? ExecutableIdentity { get; init; }
    public GameModeBenchmarkEnvironmentSnapshot? Environment { get; init; }
    public IReadOnlyList<GameModeBenchmarkRejectedCaptureAttempt> RejectedCaptureAttempts { get; init; } =
        Array.Empty<GameModeBenchmarkRejectedCaptureAttempt>();
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required DateTimeOffset UpdatedAtUtc { get; init; }
    public required GameModePresetBenchmarkWorkflowState State { get; init; }
    /// <summary>
    /// Validate accepts exactly 2/5/5 for warmup, minimum and maximum measured runs on schema 1,
    /// and 1/3/5 on every other schema, so the default minimum of 5 only fits schema 1.
    /// </summary>
    public int WarmupRunsPerVariant { get; init; } = 1;
    public int MinimumMeasuredRunsPerVariant { get; init; } = 5;
    public int MeasuredRunsPerVariant { get; init; } = 5;
    public GameModePresetBenchmarkMeasuredOrder MeasuredOrder { get; init; }
    public string DecisionRuleVersion { get; init; }
    public IReadOnlyList<GameModeFrameTelemetryCaptureReport> Captures { get; init; } =
        Array.Empty<GameModeFrameTelemetryCaptureReport>();
    public string? CancellationReason { get; init; }

    public void Validate()
    {
        // Every later branch keys off this value, so out-of-range versions are rejected before any
        // other check.
        if (SchemaVersion is < 1 or > 5)
            throw new InvalidDataException(
                "Unsupported Game Mode preset-benchmark workflow schema version.");

        if (BenchmarkId == Guid.Empty || ProfileId == Guid.Empty)
            throw new ArgumentException("Game Mode preset-benchmark identifiers are required.");

        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutableSha256);
        // Relative paths and drive-relative paths fail here, because later comparisons resolve
        // both sides with Path.GetFullPath.
        if (!Path.IsPathFullyQualified(ExecutablePath))
            throw new InvalidDataException(
                "The Game Mode preset-benchmark executable path must be absolute.");

        // The hash must be 64 hex characters, one per nibble of a 32-byte digest; either letter
        // case passes, because later comparisons ignore case.
        if (ExecutableSha256.Length != 64 ||
            ExecutableSha256.Any(static character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException(
                "The Game Mode preset-benchmark executable SHA-256 is invalid.");

        // Schema 1 uses a fixed run count, while other schemas let the measured count per preset
        // stop anywhere from 3 to 5.
        if (SchemaVersion == 1)
        {
            if (WarmupRunsPerVariant != 2 ||
                MinimumMeasuredRunsPerVariant != 5 ||
                MeasuredRunsPerVariant != 5)
                throw new InvalidDataException(
                    "A v0.65 Game Mode preset benchmark requires exactly two warmups and five measured runs per preset.");
        }
        else if (WarmupRunsPerVariant != 1 ||
                 MinimumMeasuredRunsPerVariant != 3 ||
                 MeasuredRunsPerVariant != 5)
        {
            throw new InvalidDataException(
                "The v0.66 adaptive Game Mode benchmark requires one warmup, three minimum measured runs, and five maximum measured runs per preset.");
        }

        // Rejects integers cast to the enum that match no named member.
        if (!Enum.IsDefined(MeasuredOrder))
            throw new InvalidDataException(
                "The Game Mode preset-benchmark measured order is invalid.");

        // Schemas 3 to 5 need this exact rule string, compared ordinally; schemas 1 and 2 are
        // instead held to baseline-first order.
        if (SchemaVersion is >= 3 and <= 5)
        {
            if (!string.Equals(
                    DecisionRuleVersion,
                    "v0.66-conservative-repeatability-v2",
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "A schema-3+ Game Mode preset benchmark requires the conservative repeatability decision rule.");
        }
        else if (MeasuredOrder != GameModePresetBenchmarkMeasuredOrder.BaselineFirst)
        {
            throw new InvalidDataException(
                "Historical Game Mode preset-benchmark schemas use the baseline-first measured order.");
        }

        if (UpdatedAtUtc < CreatedAtUtc)
            throw new InvalidDataException(
                "The Game Mode preset-benchmark update time cannot precede creation.");

        if (SchemaVersion is >= 4 and <= 5)
        {
            // Looks up the provider by id; its version must match exactly and it must report
            // Available at the moment Validate runs.
            var provider = GameModeBenchmarkProviderCatalog.GetRequired(ProviderId);
            if (!provider.ProviderVersion.Equals(ProviderVersion, StringComparison.Ordinal) ||
                provider.Availability != GameModeBenchmarkProviderAvailability.Available)
                throw new InvalidDataException(
                    "The v0.67 benchmark workflow requires a registered, currently available provider version.");
            // Each snapshot is validated only when present; a null snapshot then fails the
            // combined check below.
            ExecutableIdentity?.Validate();
            Environment?.Validate();
            // Paths are compared after full-path resolution and without case, and hashes without
            // case, so differences in casing or relative segments do not cause a mismatch.
            if (ExecutableIdentity is null || Environment is null ||
                !Path.GetFullPath(ExecutableIdentity.ExecutablePath).Equals(
                    Path.GetFullPath(ExecutablePath),
                    StringComparison.OrdinalIgnoreCase) ||
                !ExecutableIdentity.Sha256.Equals(ExecutableSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "A v0.67 benchmark workflow requires matching provider, environment, and executable-identity evidence.");
        }
        else if (RejectedCaptureAttempts is { Count: > 0 })
        {
            // Schemas 1 to 3 must not hold rejected attempts; a null list passes here but is
            // rejected by the uniqueness check further down.
            throw new InvalidDataException(
                "Historical benchmark workflows cannot contain v0.67 rejected-capture evidence.");
        }

        // The schedule is an indexed list of steps, each with a preset id, a warmup flag and a
        // variant ordinal, and it sets the order in which captures must appear.
        var schedule = GameModePresetBenchmarkSchedule.Create(
            WarmupRunsPerVariant,
            MeasuredRunsPerVariant,
            MinimumMeasuredRunsPerVariant,
            MeasuredOrder);
        if (SchemaVersion == 5)
        {
            // Checks the intents, and checks each accepted capture's bundle binding against them.
            GameModePresetBenchmarkConfigurationRules.ValidateIntents(RequestedVariantIntents);
            GameModePresetBenchmarkConfigurationRules.ValidateBindings(
                RequestedVariantIntents,
                Captures.Select(static capture => capture.BundleBinding));
        }
        else if (RequestedVariantIntents is not { Count: 0 })
        {
            throw new InvalidDataException(
                "Legacy workflows cannot acquire current bundle intent on read.");
        }
        // Capture i is matched to schedule step i, so this bound also keeps schedule[index] in
        // range in the loop below.
        if (Captures.Count > schedule.Count)
            throw new InvalidDataException(
                "The Game Mode preset benchmark contains more captures than its trusted schedule.");
        if (Captures.Select(static report => report.CaptureId).Distinct().Count() != Captures.Count)
            throw new InvalidDataException("Game Mode preset-benchmark capture IDs must be unique.");
        // Rejected attempts must not be null, must have distinct ids, and must share no id with an
        // accepted capture.
        if (RejectedCaptureAttempts is null ||
            RejectedCaptureAttempts.Select(static attempt => attempt.CaptureId).Distinct().Count() !=
            RejectedCaptureAttempts.Count ||
            RejectedCaptureAttempts.Any(attempt =>
                Captures.Any(capture => capture.CaptureId == attempt.CaptureId)))
            throw new InvalidDataException(
                "Rejected Game Mode benchmark attempts must be unique and separate from accepted captures.");

        foreach (var attempt in RejectedCaptureAttempts)
        {
            attempt.Validate();
            // Only the upper bound is checked here; attempts refer to steps by SequenceIndex, not
            // by their position in the list.
            if (attempt.SequenceIndex >= schedule.Count)
                throw new InvalidDataException(
                    "A rejected Game Mode benchmark attempt points outside the trusted schedule.");
            // For example, an attempt with SequenceIndex 0 must match the first step's preset,
            // warmup flag and variant ordinal exactly.
            var step = schedule[attempt.SequenceIndex];
            if (!attempt.PresetId.Equals(step.PresetId, StringComparison.Ordinal) ||
                attempt.IsWarmup != step.IsWarmup ||
                attempt.VariantOrdinal != step.VariantOrdinal)
                throw new InvalidDataException(
                    "A rejected Game Mode benchmark attempt does not match its trusted schedule step.");
        }

        for (var index = 0; index < Captures.Count; index++)
        {
            var report = Captures[index];
            report.Validate();
            var step = schedule[index];
            // The capture must have frame metrics and match this workflow's profile, executable
            // path and hash, and the preset of its step.
            if (!report.HasMeasuredFrameMetrics ||
                report.ProfileId != ProfileId ||
                !report.PresetId.Equals(step.PresetId, StringComparison.Ordinal) ||
                !Path.GetFullPath(report.ExecutablePath).Equals(
                    Path.GetFullPath(ExecutablePath),
                    StringComparison.OrdinalIgnoreCase) ||
                !report.ExecutableSha256.Equals(ExecutableSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"Frame capture {index + 1} does not match the expected Game Mode preset-benchmark step.");
        }

        // Active is invalid once the schedule is full, so a complete set cannot sit
        // unevaluated.
        if (State == GameModePresetBenchmarkWorkflowState.Active &&
            Captures.Count >= schedule.Count)
            throw new InvalidDataException(
                "A full Game Mode preset-benchmark capture set must be ready to evaluate.");
        // For schema 1, only the complete schedule may be evaluated; other schemas may stop early
        // once the capture prefix is balanced.
        if (State is GameModePresetBenchmarkWorkflowState.ReadyToEvaluate or
            GameModePresetBenchmarkWorkflowState.Completed)
            if (SchemaVersion == 1)
            {
                if (Captures.Count != schedule.Count)
                    throw new InvalidDataException(
                        "A legacy Game Mode preset benchmark can be evaluated only after every scheduled capture.");
            }
            else
            {
                // The captured prefix of the schedule is counted step by step to see which warmup
                // and measured runs have been done.
                var prefix = schedule.Take(Captures.Count).ToArray();
                var warmups = prefix.Count(step => step.IsWarmup);
                var baselines = prefix.Count(step =>
                    !step.IsWarmup && step.PresetId == "supervised-baseline");
                var candidates = prefix.Count(step =>
                    !step.IsWarmup && step.PresetId == "full-performance-candidate");
                // The check expects one warmup set per preset, since it compares against
                // WarmupRunsPerVariant * 2. For example, with 1 warmup and a minimum of 3, a
                // prefix with 2 warmups and 3 measured runs for each preset passes, but 4 baseline
                // runs against 3 candidate runs fails.
                if (warmups != WarmupRunsPerVariant * 2 || baselines != candidates ||
                    baselines < MinimumMeasuredRunsPerVariant ||
                    baselines > MeasuredRunsPerVariant)
                    throw new InvalidDataException(
                        "An adaptive Game Mode benchmark may be evaluated only after both presets have the same trusted measured-run count between the minimum and maximum bounds.");
            }
        // Only Cancelled needs a reason; no other state checks CancellationReason.
        if (State == GameModePresetBenchmarkWorkflowState.Cancelled &&
            string.IsNullOrWhiteSpace(CancellationReason))
            throw new InvalidDataException(
                "A cancelled Game Mode preset benchmark requires a reason.");
    }
}
