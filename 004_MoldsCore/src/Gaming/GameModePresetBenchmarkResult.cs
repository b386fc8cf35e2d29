/*
 * Holds a saved comparison between the supervised baseline preset and the full-performance
 * candidate preset, together with the recommendation drawn from it. Validate checks the record
 * against the rules of the schema version it declares. Each later version adds checks: adaptive
 * stopping, measured order and decision-rule evidence, and finally a provider-evidence envelope.
 * CanUseCurrentRecommendation first runs Validate. It then accepts only schema-5 results whose
 * executable path and hash still match the profile and whose envelope shows the recommended
 * preset's requested intent was fully covered.
 */
using Molds.Core.Benchmarking;

namespace Molds.Core.Gaming;

/// <summary>
/// Benchmark comparison and explicit recommendation.
/// </summary>
public sealed record GameModePresetBenchmarkResult
{
    /// <summary>
    /// Note that SchemaVersion defaults to 4, not this value. A record that never sets
    /// SchemaVersion therefore validates under schema-4 rules and is never accepted by
    /// CanUseCurrentRecommendation.
    /// </summary>
    private const int CurrentSchemaVersion = 5;

    /// <summary>Historical completed-pass result schemas.</summary>
    private const int LegacyResultSchemaVersion = 1;
    private const int AdaptiveResultSchemaVersion = 2;
    private const int MeasuredOrderResultSchemaVersion = 3;
    private const int EvidenceEnvelopeResultSchemaVersion = 4;

    public int SchemaVersion { get; init; } = EvidenceEnvelopeResultSchemaVersion;
    public required Guid BenchmarkId { get; init; }
    public required Guid ProfileId { get; init; }
    public required string ExecutablePath { get; init; }
    public required string ExecutableSha256 { get; init; }
    public required DateTimeOffset CompletedAtUtc { get; init; }
    public required GameModePresetBenchmarkVariantSummary Baseline { get; init; }
    public required GameModePresetBenchmarkVariantSummary Candidate { get; init; }
    public required BenchmarkEvaluationReport Evaluation { get; init; }
    public required GameModePresetBenchmarkRecommendation Recommendation { get; init; }
    public required string RecommendationLabel { get; init; }
    public required string Summary { get; init; }
    public IReadOnlyList<Guid> AcceptedCaptureIds { get; init; } = [];
    public IReadOnlyList<string> Limitations { get; init; } = [];

    /// <summary>True when fewer than five measured runs per preset were taken.</summary>
    public bool WasAdaptiveEarlyStop { get; init; }

    /// <summary>Non-empty for adaptive (schema-2+) results; distinguishes guardrail stop from confirmation.</summary>
    public string? AdaptiveDecisionReason { get; init; }

    public string? DecisionRuleVersion { get; init; }

    /// <summary>
    /// Schemas 1 and 2 must hold BaselineFirst here. From schema 3 it must be a defined enum value,
    /// and for schema 5 it also drives the rebuilt schedule.
    /// </summary>
    public GameModePresetBenchmarkMeasuredOrder MeasuredOrder { get; init; }

    /// <summary>
    /// From schema 3 this must equal Baseline.MeasuredRunCount, and it must be exactly 5 before the
    /// candidate can be recommended.
    /// </summary>
    public int FinalMeasuredRunsPerVariant { get; init; }

    /// <summary>
    /// From schema 3 this must be present, finite and within 0 to 1. A candidate recommendation
    /// also needs at least 0.75.
    /// </summary>
    public double? MinimumDirectionalAgreement { get; init; }

    /// <summary>Additive v0.67 provider-fingerprint binding; old results keep null without migration.</summary>
    public GameModeBenchmarkEvidenceEnvelope? EvidenceEnvelope { get; init; }

    /// <summary>
    /// Both paths go through Path.GetFullPath before comparing, so equivalent relative and absolute
    /// spellings match. Path and hash both compare case-insensitively, and the method throws on a
    /// null profile.
    /// </summary>
    public bool MatchesExecutableIdentity(GameModeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Path.GetFullPath(ExecutablePath).Equals(
                Path.GetFullPath(profile.ExecutablePath),
                StringComparison.OrdinalIgnoreCase) &&
               ExecutableSha256.Equals(
                profile.ExecutableSha256,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A benchmark is only a recommendation source while the executable identity still matches and
    /// the result carries current-schema evidence for the recommended preset.
    /// </summary>
    public bool CanUseCurrentRecommendation(GameModeProfile profile)
    {
        // Validate throws rather than returning false, so an inconsistent record surfaces here as
        // an exception instead of a quiet rejection.
        Validate();
        // Only schema-5 results with a schema-2 envelope qualify, and the envelope's requested
        // intents must still match the current preset definitions.
        if (!MatchesExecutableIdentity(profile) || SchemaVersion != CurrentSchemaVersion ||
            EvidenceEnvelope is null ||
            EvidenceEnvelope.SchemaVersion != 2 ||
            !GameModePresetBenchmarkConfigurationRules.MatchCurrentDefinitions(
                EvidenceEnvelope.RequestedVariantIntents))
            return false;

        // Any value other than UseFullPerformanceCandidate maps to the baseline ID, including
        // Inconclusive, which the next check rejects.
        var presetId = Recommendation == GameModePresetBenchmarkRecommendation.UseFullPerformanceCandidate
            ? "full-performance-candidate"
            : "supervised-baseline";
        if (Recommendation == GameModePresetBenchmarkRecommendation.Inconclusive)
            return false;

        var recommendedConfigurations = EvidenceEnvelope.CaptureConfigurations
            .Where(item => item.Binding.RequestedIntent.PresetId == presetId)
            .ToArray();
        // If the envelope holds no configuration for the recommended preset, nothing backs the
        // recommendation, so the method falls through to false.
        if (recommendedConfigurations.Length > 0)
        {
            return recommendedConfigurations.All(static item =>
                item.Binding.VerifiedConfiguration.CoversRequestedIntent(
                    item.Binding.RequestedIntent));
        }

        return false;
    }

    public void Validate()
    {
        // Versions 1 through 5 are accepted. Anything else, including 0 or 6, is rejected before
        // any other field is inspected.
        if (SchemaVersion is
                not (LegacyResultSchemaVersion or AdaptiveResultSchemaVersion
                    or MeasuredOrderResultSchemaVersion or EvidenceEnvelopeResultSchemaVersion
                    or CurrentSchemaVersion))
        {
            throw new InvalidDataException(
                "Unsupported Game Mode preset-benchmark result schema version.");
        }

        if (BenchmarkId == Guid.Empty || ProfileId == Guid.Empty)
            throw new ArgumentException("Game Mode preset-benchmark result identifiers are required.");

        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutableSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(RecommendationLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(Summary);
        // The hash must be exactly 64 hexadecimal characters in either case, which is the length
        // of a hex-encoded SHA-256 digest.
        if (!Path.IsPathFullyQualified(ExecutablePath) ||
            ExecutableSha256.Length != 64 ||
            ExecutableSha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException(
                "The Game Mode preset-benchmark result executable identity is invalid.");
        }

        // Each summary validates itself before its preset ID and run count are compared here.
        Baseline.Validate();
        Candidate.Validate();
        if (Baseline.PresetId != "supervised-baseline" ||
            Candidate.PresetId != "full-performance-candidate")
        {
            throw new InvalidDataException(
                "The benchmark result baseline/candidate preset identities are invalid.");
        }

        if (Baseline.MeasuredRunCount != Candidate.MeasuredRunCount)
        {
            throw new InvalidDataException(
                "The benchmark result requires the same measured-run count for both presets.");
        }
        if (Evaluation.Status != BenchmarkEvaluationStatus.Succeeded)
        {
            throw new InvalidDataException(
                "A saved Game Mode preset-benchmark result requires a successful benchmark evaluation.");
        }

        // With five runs per preset this gives 5 + 5 = 10, the only total schema 1 allows.
        var expectedMeasuredCaptures = Baseline.MeasuredRunCount + Candidate.MeasuredRunCount;
        if (SchemaVersion == LegacyResultSchemaVersion &&
            expectedMeasuredCaptures != 10)
        {
            throw new InvalidDataException(
                "A v0.65 benchmark result requires five measured runs per preset.");
        }

        // The list must have exactly one entry per measured run and no duplicates. For example,
        // ten IDs with one repeated fails even though the count is right.
        if (AcceptedCaptureIds.Count != expectedMeasuredCaptures ||
            AcceptedCaptureIds.Distinct().Count() != AcceptedCaptureIds.Count)
        {
            throw new InvalidDataException(
                "The benchmark result must reference every unique measured capture exactly once.");
        }

        if (SchemaVersion >= AdaptiveResultSchemaVersion)
        {
            if (string.IsNullOrWhiteSpace(AdaptiveDecisionReason))
            {
                throw new InvalidDataException(
                    "A v0.66 adaptive benchmark result requires its stop/confirmation reason.");
            }

            // Run counts are already known to be equal, so checking the baseline is enough. For
            // example, 3 runs each means the flag must be true, and 5 runs each means it must be
            // false.
            var expectedEarlyStop = Baseline.MeasuredRunCount < 5;
            if (WasAdaptiveEarlyStop != expectedEarlyStop)
            {
                throw new InvalidDataException(
                    "The adaptive early-stop flag does not match the measured-run count.");
            }
        }

        if (SchemaVersion < MeasuredOrderResultSchemaVersion &&
            MeasuredOrder != GameModePresetBenchmarkMeasuredOrder.BaselineFirst)
        {
            throw new InvalidDataException(
                "Historical Game Mode preset-benchmark results use the baseline-first measured order.");
        }

        if (SchemaVersion >= MeasuredOrderResultSchemaVersion)
        {
            if (!string.Equals(
                    DecisionRuleVersion,
                    "v0.66-conservative-repeatability-v2",
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "A schema-3+ result requires the conservative repeatability decision-rule version.");
            }
            if (!Enum.IsDefined(MeasuredOrder) ||
                FinalMeasuredRunsPerVariant != Baseline.MeasuredRunCount ||
                MinimumDirectionalAgreement is not { } agreement ||
                !double.IsFinite(agreement) ||
                agreement is < 0 or > 1)
            {
                throw new InvalidDataException(
                    "The schema-3 benchmark decision evidence is invalid.");
            }

            // For example, five runs with 0.8 agreement passes, while three runs or 0.7 agreement
            // throws. Baseline and inconclusive recommendations are not held to this threshold.
            if (Recommendation == GameModePresetBenchmarkRecommendation.UseFullPerformanceCandidate &&
                (FinalMeasuredRunsPerVariant != 5 ||
                 agreement < 0.75))
            {
                throw new InvalidDataException(
                    "The conservative rule may recommend Full Performance only after five measured runs per preset with repeatable direction.");
            }
        }

        // An empty limitations list is rejected for every schema version.
        if (Limitations.Count == 0)
        {
            throw new InvalidDataException(
                "The Game Mode preset-benchmark result must preserve its measurement limitations.");
        }

        if (SchemaVersion >= EvidenceEnvelopeResultSchemaVersion)
        {
            // The envelope validates itself before the cross-checks below. The null-conditional
            // call leaves the null case to the combined condition that follows.
            EvidenceEnvelope?.Validate();
            // The envelope must name the same executable, its measured count must equal the
            // accepted-ID count, and every accepted ID must appear in the envelope's own list.
            if (EvidenceEnvelope is null ||
                !Path.GetFullPath(EvidenceEnvelope.ExecutableIdentity.ExecutablePath)
                    .Equals(Path.GetFullPath(ExecutablePath),
                        StringComparison.OrdinalIgnoreCase) ||
                !EvidenceEnvelope.ExecutableIdentity.Sha256.Equals(
                    ExecutableSha256,
                    StringComparison.OrdinalIgnoreCase) ||
                EvidenceEnvelope.MeasuredCaptureCount !=
                    AcceptedCaptureIds.Count ||
                AcceptedCaptureIds.Any(id => !EvidenceEnvelope.AcceptedCaptureIds.Contains(id)))
            {
                throw new InvalidDataException(
                    "A v0.67 benchmark result requires a matching common provider-evidence envelope.");
            }

            if (SchemaVersion == CurrentSchemaVersion)
            {
                // The non-warmup configurations must list exactly the accepted capture IDs in the
                // same order, so a reordered but otherwise identical set still fails.
                if (EvidenceEnvelope.SchemaVersion != 2 ||
                    (EvidenceEnvelope.CaptureConfigurations.Count(static item => !item.IsWarmup) !=
                        AcceptedCaptureIds.Count) ||
                    !EvidenceEnvelope.CaptureConfigurations
                        .Where(static item => !item.IsWarmup)
                        .Select(static item => item.CaptureId)
                        .SequenceEqual(AcceptedCaptureIds))
                {
                    throw new InvalidDataException(
                        "A schema-5 result requires exact measured bundle evidence.");
                }
            }
            // Schema 4 is tied to envelope schema 1, so a record cannot be mixed with the newer
            // envelope format without also declaring schema 5.
            if (SchemaVersion == EvidenceEnvelopeResultSchemaVersion &&
                EvidenceEnvelope.SchemaVersion != 1)
            {
                throw new InvalidDataException(
                    "Legacy schema-4 results must retain their original evidence envelope.");
            }

            if (SchemaVersion == CurrentSchemaVersion)
            {
                // The expected schedule is rebuilt from the stored MeasuredOrder so that warmup
                // flags and preset IDs can be compared with the stored configurations position by
                // position.
                var schedule = GameModePresetBenchmarkSchedule.Create(
                    1,
                    5,
                    3,
                    MeasuredOrder);
                // The count test runs first and short-circuits, so schedule[index] is always in
                // range in the position check. Fewer configurations than the schedule holds are
                // allowed as long as each present position matches.
                if (EvidenceEnvelope.CaptureConfigurations.Count > schedule.Count ||
                    EvidenceEnvelope.CaptureConfigurations.Where((item, index) =>
                        item.Binding.ProfileId != ProfileId ||
                        item.IsWarmup != schedule[index].IsWarmup ||
                        item.Binding.RequestedIntent.PresetId !=
                            schedule[index].PresetId).Any())
                {
                    throw new InvalidDataException(
                        "Bundle evidence does not match the result profile and trusted schedule.");
                }

                // Every full-performance configuration, warmup ones included, must cover its
                // requested intent before the candidate can be recommended.
                if (Recommendation == GameModePresetBenchmarkRecommendation.UseFullPerformanceCandidate &&
                    EvidenceEnvelope.CaptureConfigurations.Where(item =>
                            item.Binding.RequestedIntent.PresetId ==
                                "full-performance-candidate")
                        .Any(item => !item.Binding.VerifiedConfiguration.CoversRequestedIntent(
                            item.Binding.RequestedIntent)))
                {
                    throw new InvalidDataException(
                        "A partial candidate configuration cannot endorse the complete preset.");
                }
            }
        }
        else if (EvidenceEnvelope is not null)
        {
            throw new InvalidDataException(
                "Historical benchmark results cannot contain a v0.67 provider-evidence envelope.");
        }
    }
}
