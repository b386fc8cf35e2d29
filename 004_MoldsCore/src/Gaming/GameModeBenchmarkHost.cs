using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Molds.Core.Gaming;

/// <summary>
/// Durable evidence of one benchmark run: the requested variants, capture bindings, provider,
/// executable and environment snapshots, and the accepted and rejected captures.
/// </summary>
public sealed record GameModeBenchmarkEvidenceEnvelope
{
    /// <summary>The local evidence contract version (1 or 2).</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// The exact ordered intent vector. Legacy envelopes carry no intents.
    /// </summary>
    public IReadOnlyList<GameModeBundleIntent> RequestedVariantIntents { get; init; } =
        Array.Empty<GameModeBundleIntent>();

    /// <summary>
    /// The bundle binding for every accepted capture, including warmups, in acceptance order.
    /// </summary>
    public IReadOnlyList<GameModeBenchmarkCaptureConfigurationEvidence> CaptureConfigurations { get; init; } =
        Array.Empty<GameModeBenchmarkCaptureConfigurationEvidence>();

    /// <summary>Registered benchmark provider identifier.</summary>
    public required string ProviderId { get; init; }

    /// <summary>Provider version exactly as registered when the evidence was created.</summary>
    public required string ProviderVersion { get; init; }

    /// <summary>Identity snapshot of the benchmarked game executable.</summary>
    public required GameExecutableIdentitySnapshot ExecutableIdentity { get; init; }

    /// <summary>Host environment snapshot taken for the run.</summary>
    public required GameModeBenchmarkEnvironmentSnapshot Environment { get; init; }

    /// <summary>The verbatim accepted run order, including warmups.</summary>
    public IReadOnlyList<string> AcceptedRunOrder { get; init; } = Array.Empty<string>();

    /// <summary>Accepted capture IDs, in acceptance order.</summary>
    public IReadOnlyList<Guid> AcceptedCaptureIds { get; init; } = Array.Empty<Guid>();

    /// <summary>Capture attempts that were rejected.</summary>
    public IReadOnlyList<GameModeBenchmarkRejectedCaptureAttempt> RejectedCaptureAttempts { get; init; } =
        Array.Empty<GameModeBenchmarkRejectedCaptureAttempt>();

    public required int WarmupCaptureCount { get; init; }
    public required int MeasuredCaptureCount { get; init; }

    /// <summary>Explicit claim conditions.</summary>
    public IReadOnlyList<string> Conditions { get; init; } = Array.Empty<string>();

    /// <summary>Known limitations; at least one is required.</summary>
    public IReadOnlyList<string> Limitations { get; init; } = Array.Empty<string>();

    /// <summary>Rejects locally unusable or incomplete durable evidence.</summary>
    public void Validate()
    {
        if (SchemaVersion is not (1 or 2))
        {
            throw new InvalidDataException("Unsupported benchmark-evidence envelope schema version.");
        }

        // A version 2 envelope checks its bundle data before anything else, so a binding mismatch
        // is reported ahead of provider or snapshot problems.
        if (SchemaVersion == 2)
        {
            GameModePresetBenchmarkConfigurationRules.ValidateIntents(RequestedVariantIntents);
            ArgumentNullException.ThrowIfNull(CaptureConfigurations);
            // Every accepted capture, warmups included, needs exactly one binding. The bindings
            // must match AcceptedCaptureIds item by item and in the same order, so a reordered
            // list fails even when it holds the same IDs.
            if (CaptureConfigurations.Any(item => item is null || item.CaptureId == Guid.Empty)
                || !CaptureConfigurations.Select(item => item.CaptureId).SequenceEqual(AcceptedCaptureIds)
                || CaptureConfigurations.Count(item => item.IsWarmup) != WarmupCaptureCount)
            {
                throw new InvalidDataException("Bundle evidence does not match the accepted capture sequence.");
            }

            // This runs only after the sequence check above. The bindings passed here are
            // therefore non-null and already in acceptance order.
            GameModePresetBenchmarkConfigurationRules.ValidateBindings(
                RequestedVariantIntents,
                CaptureConfigurations.Select(item => item.Binding));
        }
        else if (RequestedVariantIntents is null
                 || CaptureConfigurations is null
                 || RequestedVariantIntents.Count != 0
                 || CaptureConfigurations.Count != 0)
        {
            // A version 1 envelope must carry no intents and no bindings. If bundle data turned up
            // while reading a legacy record, it would be provenance the record never had when it
            // was written.
            throw new InvalidDataException("Legacy envelopes cannot acquire new bundle provenance on read.");
        }

        var descriptor = GameModeBenchmarkProviderCatalog.GetRequired(ProviderId);
        // The provider version is compared ordinally, so a difference in case alone rejects the
        // evidence. A provider that is still registered but no longer Available also rejects
        // evidence recorded under it.
        if (!descriptor.ProviderVersion.Equals(ProviderVersion, StringComparison.Ordinal)
            || descriptor.Availability != GameModeBenchmarkProviderAvailability.Available)
        {
            throw new InvalidDataException(
                "The benchmark evidence requires a registered provider version that was available to create trusted evidence.");
        }

        // Both snapshots are declared required, but that only forces them to be set on init. They
        // can still be set to null, so they are checked here before their own Validate calls.
        if (ExecutableIdentity is null || Environment is null)
        {
            throw new InvalidDataException("Benchmark evidence requires executable-identity and environment snapshots.");
        }

        ExecutableIdentity.Validate();
        Environment.Validate();

        if (AcceptedRunOrder is null || AcceptedRunOrder.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidDataException("Accepted benchmark run-order labels cannot be null or blank.");
        }

        // Guid.Empty counts as a missing ID. Duplicates are found by comparing the count of
        // distinct IDs against the full count.
        if (AcceptedCaptureIds is null
            || AcceptedCaptureIds.Any(id => id == Guid.Empty)
            || AcceptedCaptureIds.Distinct().Count() != AcceptedCaptureIds.Count)
        {
            throw new InvalidDataException("Accepted benchmark capture IDs must be unique and non-empty.");
        }

        // Rejected IDs only need to be unique among themselves. Empty IDs and IDs that also appear
        // among accepted captures are not checked at this point.
        if (RejectedCaptureAttempts is null
            || RejectedCaptureAttempts.Select(attempt => attempt.CaptureId).Distinct().Count()
            != RejectedCaptureAttempts.Count)
        {
            throw new InvalidDataException("Rejected benchmark capture IDs must be unique.");
        }

        foreach (var attempt in RejectedCaptureAttempts)
        {
            attempt.Validate();
        }

        // Warmups plus measured captures must equal the number of accepted IDs, and there must be
        // one run-order label per ID. For example, 2 warmups and 5 measured captures need 7 IDs
        // and 7 labels. Either count being negative fails on its own, even when the sum would
        // match.
        if (WarmupCaptureCount < 0
            || MeasuredCaptureCount < 0
            || WarmupCaptureCount + MeasuredCaptureCount != AcceptedCaptureIds.Count
            || AcceptedRunOrder.Count != AcceptedCaptureIds.Count)
        {
            throw new InvalidDataException("Benchmark-evidence counts do not match the accepted capture sequence.");
        }

        // Conditions may be empty, but Limitations needs at least one entry. In both lists, no
        // entry may be null or blank.
        if (Conditions is null
            || Limitations is null
            || Conditions.Any(string.IsNullOrWhiteSpace)
            || Limitations.Any(string.IsNullOrWhiteSpace)
            || Limitations.Count == 0)
        {
            throw new InvalidDataException("Benchmark-evidence conditions and limitations must be explicit and non-blank.");
        }
    }
}

/// <summary>One classified compatibility fact: a stable machine code with
/// a human message and what it blocks.</summary>
public sealed record GameModeCompatibilityIssue
{
    /// <summary>How the fact constrains the compared variants.</summary>
    public required GameModeCompatibilityIssueKind Kind { get; init; }

    /// <summary>Stable machine code.</summary>
    public required string Code { get; init; }

    /// <summary>The human explanation.</summary>
    public required string Message { get; init; }

    /// <summary>Whether the issue forbids a benchmark claim.</summary>
    public required bool BlocksBenchmark { get; init; }

    /// <summary>Whether the issue forbids a supervised session.</summary>
    public required bool BlocksSupervisedSession { get; init; }

    /// <summary>Rejects an undefined kind and a blank code or message.</summary>
    public void Validate()
    {
        // Enum.IsDefined rejects values that were cast from an integer but have no named member in
        // the enum.
        if (!Enum.IsDefined(typeof(GameModeCompatibilityIssueKind), Kind))
        {
            throw new InvalidDataException("The Game Mode compatibility issue kind is invalid.");
        }

        // These checks throw ArgumentException rather than InvalidDataException, so a caller that
        // catches only InvalidDataException will not see a blank code or message.
        ArgumentException.ThrowIfNullOrWhiteSpace(Code);
        ArgumentException.ThrowIfNullOrWhiteSpace(Message);
    }
}
