/*
 * Holds what a GPU lab view shows: three required text labels, six item collections and several
 * hardware and power flags. Validate checks the instance in stages. It requires non-blank labels
 * and non-null collections, then case-insensitively unique IDs in each collection, then each
 * item's own Validate. Last come rules that span items: unique workflow step numbers, at most one
 * default driver option, and no reinstall preparation while any readiness check blocks.
 */
using System.Linq;

namespace Molds.Contracts.Presentation;

public sealed record GpuLabContract
{
    public required string StatusLabel { get; init; }

    public required string Summary { get; init; }

    public required string DriverDecisionSummary { get; init; }

    /// <summary>
    /// Every collection starts as an empty array, so leaving one unset passes the null checks; only
    /// an explicit null assignment makes Validate throw.
    /// </summary>
    public IReadOnlyList<GpuAdapterContract> Adapters { get; init; } =
        Array.Empty<GpuAdapterContract>();

    public IReadOnlyList<GpuLabReadinessCheckContract> ReadinessChecks { get; init; } =
        Array.Empty<GpuLabReadinessCheckContract>();

    public IReadOnlyList<GpuDriverOptionContract> DriverOptions { get; init; } =
        Array.Empty<GpuDriverOptionContract>();

    public IReadOnlyList<GpuToolContract> Tools { get; init; } =
        Array.Empty<GpuToolContract>();

    public IReadOnlyList<GpuWorkflowStepContract> Workflow { get; init; } =
        Array.Empty<GpuWorkflowStepContract>();

    public IReadOnlyList<GpuOptimizationRecommendationContract> Recommendations { get; init; } =
        Array.Empty<GpuOptimizationRecommendationContract>();

    public bool HasNvidiaGpu { get; init; }

    public bool IsHybridGraphics { get; init; }

    /// <summary>
    /// These three flags can be null as well as true or false, and Validate sets no rule on them or
    /// on the other boolean flags.
    /// </summary>
    public bool? IsPortable { get; init; }

    public bool? HasBattery { get; init; }

    public bool? IsOnExternalPower { get; init; }

    public bool CanPrepareReinstall { get; init; }

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(StatusLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(Summary);
        ArgumentException.ThrowIfNullOrWhiteSpace(DriverDecisionSummary);
        ArgumentNullException.ThrowIfNull(Adapters);
        ArgumentNullException.ThrowIfNull(ReadinessChecks);
        ArgumentNullException.ThrowIfNull(DriverOptions);
        ArgumentNullException.ThrowIfNull(Tools);
        ArgumentNullException.ThrowIfNull(Workflow);
        ArgumentNullException.ThrowIfNull(Recommendations);

        // Uniqueness is checked before any item's own Validate runs, so a duplicate ID is reported
        // even when one of those items would also fail its own checks.
        ValidateUnique(Adapters.Select(item => item.Id), nameof(Adapters));
        ValidateUnique(ReadinessChecks.Select(item => item.Id), nameof(ReadinessChecks));
        ValidateUnique(DriverOptions.Select(item => item.Id), nameof(DriverOptions));
        ValidateUnique(Tools.Select(item => item.Id), nameof(Tools));
        ValidateUnique(Workflow.Select(item => item.Id), nameof(Workflow));
        ValidateUnique(Recommendations.Select(item => item.Id), nameof(Recommendations));

        foreach (var adapter in Adapters)
        {
            adapter.Validate();
        }

        foreach (var check in ReadinessChecks)
        {
            check.Validate();
        }

        foreach (var option in DriverOptions)
        {
            option.Validate();
        }

        foreach (var tool in Tools)
        {
            tool.Validate();
        }

        foreach (var step in Workflow)
        {
            step.Validate();
        }

        foreach (var recommendation in Recommendations)
        {
            recommendation.Validate();
        }

        // Step numbers are compared with default equality, so steps numbered 1, 2, 2 give two
        // distinct values against a count of three and throw.
        if (Workflow.Select(item => item.Number).Distinct().Count() != Workflow.Count)
        {
            throw new ArgumentException(
                "GPU workflow step numbers must be unique.",
                nameof(Workflow));
        }

        // Having no default option is allowed; only two or more defaults fail.
        if (DriverOptions.Count(item => item.IsDefault) > 1)
        {
            throw new ArgumentException(
                "Only one GPU driver lane can be the default.",
                nameof(DriverOptions));
        }

        // This throws when reinstall preparation is set and even one readiness check is blocking;
        // unlike the other checks, it gives no parameter name.
        if (CanPrepareReinstall && ReadinessChecks.Any(item => item.IsBlocking))
        {
            throw new ArgumentException("A blocked GPU Lab cannot prepare a reinstall.");
        }
    }

    private static void ValidateUnique(IEnumerable<string> values, string parameterName)
    {
        // The IDs are gathered into an array once, so the sequence is read a single time for both
        // the distinct count and the length; for example, "gpu-0" and "GPU-0" count as duplicates.
        var items = values.ToArray();
        if (items.Distinct(StringComparer.OrdinalIgnoreCase).Count() != items.Length)
        {
            throw new ArgumentException(
                "GPU Lab IDs must be unique inside each collection.",
                parameterName);
        }
    }
}
