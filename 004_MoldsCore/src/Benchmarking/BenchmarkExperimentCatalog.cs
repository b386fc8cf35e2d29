/*
 * Holds a fixed static set of benchmark experiment definitions and hands them out three ways:
 * filtered by assessment finding IDs, looked up by ID, or wrapped in a fresh session template. Two
 * shared metric lists back the definitions: frame metrics for those built through Create and
 * network metrics for those built through CreateNetwork. Static field initializers run in
 * declaration order, so FrameMetrics and NetworkMetrics must stay above All, or the factories
 * would read null. The instance methods keep no state of their own and only read these static
 * lists.
 */
using Molds.Core.Assessment;

namespace Molds.Core.Benchmarking;

/// <summary>
/// Catalog instances carry no fields, so any number of them share the same static definitions, and
/// callers receive the same definition objects held in All.
/// </summary>
public sealed class BenchmarkExperimentCatalog
{
    /// <summary>
    /// Shared frame metrics: average fps is better when it rises, and the two percentile frame
    /// times are better when they fall. Each definition built by Create references this same list
    /// instance.
    /// </summary>
    private static readonly IReadOnlyList<BenchmarkMetricDefinition> FrameMetrics =
    [
        new()
        {
            // At a 100 fps baseline the 2 percent threshold works out to 2 fps; the p95 and p99
            // entries use 3 percent, so a 10 ms frame time maps to 0.3 ms.
            Id = "average-fps",
            Name = "Average frame rate",
            Unit = "fps",
            Direction = BenchmarkMetricDirection.HigherIsBetter,
            MeaningfulChangePercent = 2
        },
        new()
        {
            Id = "p95-frame-time",
            Name = "95th-percentile frame time",
            Unit = "ms",
            Direction = BenchmarkMetricDirection.LowerIsBetter,
            MeaningfulChangePercent = 3
        },
        new()
        {
            Id = "p99-frame-time",
            Name = "99th-percentile frame time",
            Unit = "ms",
            Direction = BenchmarkMetricDirection.LowerIsBetter,
            MeaningfulChangePercent = 3
        }
    ];

    /// <summary>
    /// Shared latency-quality metrics for definitions built by CreateNetwork. Four of the five keep
    /// the default Required = true; only throughput opts out, since it needs a controlled endpoint
    /// according to the template notes.
    /// </summary>
    private static readonly IReadOnlyList<BenchmarkMetricDefinition> NetworkMetrics =
    [
        new()
        {
            // Every latency entry is better when lower. Delivery rate has the smallest threshold,
            // 0.5 percent, so at a 99 percent delivery baseline the mark is about 0.5 points.
            Id = "median-rtt",
            Name = "Median round-trip latency",
            Unit = "ms",
            Direction = BenchmarkMetricDirection.LowerIsBetter,
            MeaningfulChangePercent = 3
        },
        new()
        {
            Id = "p95-rtt",
            Name = "95th-percentile round-trip latency",
            Unit = "ms",
            Direction = BenchmarkMetricDirection.LowerIsBetter,
            MeaningfulChangePercent = 5
        },
        new()
        {
            Id = "successive-jitter",
            Name = "Mean successive latency variation",
            Unit = "ms",
            Direction = BenchmarkMetricDirection.LowerIsBetter,
            MeaningfulChangePercent = 5
        },
        new()
        {
            Id = "delivery-rate",
            Name = "Packet delivery rate",
            Unit = "%",
            Direction = BenchmarkMetricDirection.HigherIsBetter,
            MeaningfulChangePercent = 0.5
        },
        new()
        {
            Id = "throughput",
            Name = "Controlled-path throughput",
            Unit = "Mbps",
            Direction = BenchmarkMetricDirection.HigherIsBetter,
            MeaningfulChangePercent = 3,
            Required = false
        }
    ];

    /// <summary>
    /// Full catalog in a fixed order, which CreateRecommended preserves and which decides the first
    /// match Find returns. Win32, HAGS, BCD timer and VBS entries require a restart between
    /// variants; Game Mode and the MOLDS presets do not. Create entries default to two warmup and
    /// five measured runs: Game Mode passes those same values explicitly, and the MOLDS preset
    /// entry lowers them to one warmup and three measured runs.
    /// </summary>
    private static readonly IReadOnlyList<BenchmarkExperimentDefinition> All =
    [
        Create(
            "experiment.win32-priority-separation",
            "Win32 foreground scheduling comparison",
            "Compares the OS-managed scheduling state with the currently selected foreground policy.",
            "os-managed",
            "OS-managed baseline",
            "No explicit MOLDS scheduler override.",
            "current-candidate",
            "Current explicit candidate",
            "The currently detected Win32PrioritySeparation value.",
            true,
            warnings: ["Keep the same background-process set and game scene between variants."]),
        Create(
            "experiment.hags",
            "Hardware-accelerated GPU scheduling comparison",
            "Measures GPU scheduling behavior with the same driver and workload.",
            "disabled",
            "HAGS disabled",
            "Windows hardware GPU scheduling disabled.",
            "enabled",
            "HAGS enabled",
            "Windows hardware GPU scheduling enabled.",
            true,
            warnings: ["Overlays, capture tools, and driver versions must remain identical."]),
        Create(
            "experiment.game-mode",
            "Windows Game Mode comparison",
            "Measures Game Mode using repeatable frame-time captures.",
            "disabled",
            "Game Mode disabled",
            "Automatic Game Mode disabled.",
            "enabled",
            "Game Mode enabled",
            "Automatic Game Mode enabled.",
            false,
            ["The workload, scene, graphics settings, frame cap, capture tool, and background-process set are fixed.", "The visible Windows Game Mode Settings toggle is checked after each variant change."],
            ["The tested game must be closed and relaunched after changing variants.", "Registry verification confirms configured values, not that the runtime scheduling path changed."],
            2,
            5),
        Create(
            "experiment.molds-game-mode-presets",
            "MOLDS Game Mode preset comparison",
            "Compares the supervised Windows-managed baseline with the full validated MOLDS Game Mode policy bundle using repeatable frame-time observations.",
            "supervised-baseline",
            "Supervised Baseline",
            "Exact-process supervision with the timer and safe AboveNormal foundation while optional CPU Set, power, and network policies remain Windows-managed.",
            "full-performance-candidate",
            "Full Performance Candidate",
            "Exact-process supervision with Prefer Performance Cores, the temporary AC-only performance plan, and exact-path DSCP 46 QoS candidate enabled when compatible.",
            false,
            [
                "Use the exact same game executable, scene, resolution, graphics settings, frame cap, driver, power source, overlays, and background-process set for both presets.",
                "Complete and verify restoration before switching between Supervised Baseline and Full Performance Candidate; repeated samples may share one exact-process session only while the preset remains unchanged.",
                "Use MOLDS exact-PID PresentMon frame telemetry and the trusted adaptive schedule; session mechanics alone are never treated as performance evidence."
            ],
            [
                "A policy being applied successfully is not evidence of a performance improvement.",
                "Keep the supervised baseline when required frame metrics do not show a repeatable improvement or any required metric regresses.",
                "The adaptive schedule stores a mirrored ABBA-style order before capture. A repeatable required regression may stop at three or four runs per preset, but an experimental candidate recommendation requires the complete five-run set. The 75% direction gate is a deterministic repeatability rule, not a formal confidence level; MOLDS still cannot prove that the user repeated an identical in-game scene or thermal/background state."
            ],
            1,
            3),
        Create(
            "experiment.bcd-timer-baseline",
            "BCD timer override comparison",
            "Compares the current boot-wide timer bundle with OS-managed timer selection.",
            "os-managed",
            "OS-managed timers",
            "Explicit timer-related BCD values removed after exact backup.",
            "current-overrides",
            "Current timer overrides",
            "The exact timer-related BCD bundle detected before the experiment.",
            true,
            [
                "A complete BCD export and per-element snapshot exists.",
                "BitLocker recovery readiness is confirmed.",
                "The next boot is verified before a benchmark run is accepted."
            ],
            [
                "A failed boot requires assisted recovery; this experiment is never part of a one-click safe profile."
            ]),
        CreateNetwork(
            "experiment.network-eee",
            "Energy-Efficient Ethernet comparison",
            "Compares the active adapter with Energy-Efficient Ethernet enabled and disabled using repeated latency-quality samples.",
            "eee-enabled",
            "EEE enabled",
            "The adapter-specific Energy-Efficient Ethernet property is enabled.",
            "eee-disabled",
            "EEE disabled",
            "The exact same adapter is measured with Energy-Efficient Ethernet disabled.",
            [
                "Use AC power on portable systems and keep the same cable, port, router, target, and background traffic.",
                "The network link may reset when a future transactional variant is applied."
            ]),
        CreateNetwork(
            "experiment.network-flow-control",
            "Ethernet flow-control comparison",
            "Compares the active adapter with flow control enabled and disabled on the same end-to-end network path.",
            "flow-control-enabled",
            "Flow control enabled",
            "Receive/transmit flow control remains enabled as detected.",
            "flow-control-disabled",
            "Flow control disabled",
            "The adapter is measured with flow control disabled after exact-state backup.",
            [
                "Results depend on the switch or router, congestion, and traffic pattern.",
                "Do not generalize one local-network result to every network."
            ]),
        CreateNetwork(
            "experiment.network-lso",
            "Large Send Offload comparison",
            "Compares the active adapter with IPv4/IPv6 Large Send Offload enabled and disabled.",
            "lso-enabled",
            "LSO enabled",
            "IPv4 and IPv6 Large Send Offload remain enabled.",
            "lso-disabled",
            "LSO disabled",
            "IPv4 and IPv6 Large Send Offload are disabled after exact-state backup.",
            [
                "Keep CPU load and throughput traffic identical between variants.",
                "A latency-only result is incomplete when CPU use or throughput changes materially."
            ]),
        Create(
            "experiment.vbs-secure-launch",
            "VBS and Secure Launch performance comparison",
            "Measures the optional security/performance trade-off on compatible systems.",
            "current-security-state",
            "Current VBS state",
            "The complete currently detected virtualization-security state.",
            "vbs-off-candidate",
            "VBS-off candidate",
            "VBS, Secure Launch, and dependent hypervisor state disabled only after compatibility checks.",
            true,
            [
                "Hyper-V, WSL, Windows Sandbox, Credential Guard, and policy dependencies are inventoried.",
                "The exact Registry, optional-feature, and BCD state is backed up."
            ],
            [
                "This is a security trade-off and must remain separate from safe performance profiles."
            ])
    ];

    /// <summary>
    /// Returns only experiments whose triggering finding appears in the assessment. Four experiment
    /// IDs map to one finding ID each; every other entry, including Game Mode, the MOLDS presets
    /// and all network experiments, falls to the discard arm and is never recommended here. For
    /// example, findings "gaming.hags" and "boot.timer-overrides" yield the HAGS and BCD timer
    /// definitions, in catalog order. An assessment with no findings yields an empty array.
    /// </summary>
    public IReadOnlyList<BenchmarkExperimentDefinition> CreateRecommended(
        PerformanceAssessmentReport assessment)
    {
        // Fails fast on a null report before Findings is read.
        ArgumentNullException.ThrowIfNull(assessment);

        // An ordinal, case-sensitive set turns each lookup below into a hash check. Duplicate
        // finding IDs collapse into one entry, and a finding ID that differs only in letter case
        // will not match.
        var findingIds = assessment.Findings
            .Select(static finding => finding.Id)
            .ToHashSet(StringComparer.Ordinal);

        // ToArray materializes the result, so the returned list does not re-run the filter against
        // the captured set each time it is enumerated.
        return All
            .Where(experiment => experiment.Id switch
            {
                "experiment.win32-priority-separation" =>
                    findingIds.Contains("scheduler.win32-priority-separation"),
                "experiment.hags" => findingIds.Contains("gaming.hags"),
                "experiment.bcd-timer-baseline" => findingIds.Contains("boot.timer-overrides"),
                "experiment.vbs-secure-launch" => findingIds.Contains("security.vbs-runtime"),
                _ => false
            })
            .ToArray();
    }

    /// <summary>
    /// Matches IDs ignoring case, so "Experiment.HAGS" finds "experiment.hags". Returns the first
    /// match in catalog order, or null when nothing matches, including when id is null, because
    /// string.Equals returns false for a null argument.
    /// </summary>
    public BenchmarkExperimentDefinition? Find(string id) =>
        All.FirstOrDefault(experiment => experiment.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a new session around a catalog definition with a fresh random session GUID, the
    /// caller-supplied creation time stored as given, and an empty observation list. Context
    /// placeholders are chosen by ID prefix: network experiments get workload, target, adapter,
    /// power and notes hints, and every other experiment gets workload, driver-version and notes
    /// hints.
    /// </summary>
    public BenchmarkSessionDocument CreateTemplate(string experimentId, DateTimeOffset createdAtUtc)
    {
        // Throws ArgumentException for an unknown ID instead of returning null, so a returned
        // template always carries a catalog definition; the lookup is case-insensitive through
        // Find.
        var experiment = Find(experimentId) ??
            throw new ArgumentException(
                $"Unknown benchmark experiment ID: {experimentId}",
                nameof(experimentId));

        // The prefix check reads the catalog's stored ID, not the caller's input, so a differently
        // cased request such as "EXPERIMENT.NETWORK-EEE" still gets the network placeholders. Each
        // call creates its own dictionary and observation list, so editing one session's context
        // never touches another's.
        return new BenchmarkSessionDocument
        {
            SessionId = Guid.NewGuid(),
            CreatedAtUtc = createdAtUtc,
            Experiment = experiment,
            Context = experiment.Id.StartsWith("experiment.network-", StringComparison.Ordinal)
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["workload"] = "Replace with the exact adapter, target, route, cable or Wi-Fi band, and traffic conditions.",
                    ["target"] = "Replace with a stable gateway or controlled host used for every sample.",
                    ["adapter"] = "Replace with the active physical adapter name and driver version.",
                    ["power"] = "Use AC power for portable-system adapter experiments.",
                    ["notes"] = "Collect at least five aggregated samples per variant; optional throughput requires a controlled endpoint."
                }
                : new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["workload"] = "Replace with the game, benchmark, and scene.",
                    ["driverVersion"] = "Replace with the tested GPU driver version.",
                    ["notes"] = "Use identical settings and discard warmup runs."
                },
            Observations = []
        };
    }

    /// <summary>
    /// Gives every network experiment the same settings: the shared network metrics, one warmup
    /// run, at least five measured runs, no restart between variants and the same three
    /// preconditions. Only the warnings vary per call, and a null warnings argument becomes an
    /// empty list, so consumers never see null there.
    /// </summary>
    private static BenchmarkExperimentDefinition CreateNetwork(
        string id,
        string name,
        string description,
        string baselineId,
        string baselineName,
        string baselineDescription,
        string candidateId,
        string candidateName,
        string candidateDescription,
        IReadOnlyList<string>? warnings = null) =>
        new()
        {
            Id = id,
            Name = name,
            Description = description,
            Baseline = new BenchmarkVariantDefinition(baselineId, baselineName, baselineDescription),
            Candidate = new BenchmarkVariantDefinition(candidateId, candidateName, candidateDescription),
            Metrics = NetworkMetrics,
            WarmupRuns = 1,
            MinimumMeasuredRuns = 5,
            RequiresRestartBetweenVariants = false,
            Preconditions = [
                "Use the same active physical adapter, route, target, power state, cable or Wi-Fi band, and background-traffic conditions.",
                "Collect one aggregated sample at a time with the MOLDS network benchmark sampler.",
                "Do not accept a candidate when packet delivery, stability, CPU use, or throughput regresses materially."
            ],
            Warnings = warnings ?? []
        };

    /// <summary>
    /// General factory for frame-time experiments. The caller chooses the restart requirement,
    /// preconditions, warnings and run counts, while Metrics always points to the shared frame
    /// list. Null preconditions or warnings become empty lists; entries that pass only warnings by
    /// name, such as Win32 and HAGS, therefore end up with no preconditions.
    /// </summary>
    private static BenchmarkExperimentDefinition Create(
        string id,
        string name,
        string description,
        string baselineId,
        string baselineName,
        string baselineDescription,
        string candidateId,
        string candidateName,
        string candidateDescription,
        bool restart,
        IReadOnlyList<string>? preconditions = null,
        IReadOnlyList<string>? warnings = null,
        int warmupRuns = 2,
        int minimumMeasuredRuns = 5) =>
        new()
        {
            Id = id,
            Name = name,
            Description = description,
            Baseline = new BenchmarkVariantDefinition(baselineId, baselineName, baselineDescription),
            Candidate = new BenchmarkVariantDefinition(candidateId, candidateName, candidateDescription),
            Metrics = FrameMetrics,
            WarmupRuns = warmupRuns,
            MinimumMeasuredRuns = minimumMeasuredRuns,
            RequiresRestartBetweenVariants = restart,
            Preconditions = preconditions ?? [],
            Warnings = warnings ?? []
        };
}
