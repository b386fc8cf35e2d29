/*
 * Turns a collected snapshot of scheduler, GPU, boot-configuration and security settings into a
 * sorted report of findings. Assess checks the input, then calls four private collectors that each
 * append zero or more findings to one shared list through Create. It then sorts the list by
 * severity, category and id, and derives the per-status counts, a summary sentence and a Succeeded
 * or Partial status. Every collector only reads the input and adds findings; none writes settings.
 * Collection order does not matter, because the sort alone sets the order of the report.
 */
using System.Globalization;
using Molds.Core.Domain;

namespace Molds.Core.Assessment;

/// <summary>
/// Converts the exact provenance audit into technical assessments without turning
/// documented values into blanket performance promises.
/// </summary>
public sealed class PerformanceAssessmentEngine
{
    /// <summary>
    /// Reference strings passed into the evidence arrays of MMCSS, boot, TDR and VBS findings
    /// through Create; they are copied into the report and never fetched.
    /// </summary>
    private const string MmcssDocumentation =
        "https://learn.microsoft.com/windows/win32/procthread/multimedia-class-scheduler-service";
    private const string BcdDocumentation =
        "https://learn.microsoft.com/windows-hardware/drivers/devtest/bcdedit--set";
    private const string TdrDocumentation =
        "https://learn.microsoft.com/windows-hardware/drivers/display/tdr-registry-keys";
    private const string VbsDocumentation =
        "https://learn.microsoft.com/windows/security/hardware-security/enable-virtualization-based-protection-of-code-integrity";

    /// <summary>
    /// Builds the report in one pass: it validates, collects, sorts and counts. The same input
    /// always yields the same report, because the sort keys are ordinal and fully ordered through
    /// the Id tiebreak.
    /// </summary>
    public PerformanceAssessmentReport Assess(PerformanceAssessmentInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The processor count is only shown in the numproc finding, but zero or a negative count
        // is rejected up front so no partial report is built from such input.
        if (input.LogicalProcessorCount <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(input),
                "The logical processor count must be positive.");
        }

        // All four collectors append to this one list; none of them reads what another has added.
        var findings = new List<PerformanceFinding>();
        AddSchedulerFindings(input, findings);
        AddTdrFinding(input, findings);
        AddBootConfigurationFindings(input, findings);
        AddSecurityTradeoffFindings(input, findings);

        // Severity comes first, so stability risks lead the report. Ties are broken by category
        // and then id with ordinal comparison, so two findings with the same status list in the
        // same order whatever the culture or collection order.
        var ordered = findings
            .OrderBy(static finding => SeverityOrder(finding.Status))
            .ThenBy(static finding => finding.Category, StringComparer.Ordinal)
            .ThenBy(static finding => finding.Id, StringComparer.Ordinal)
            .ToArray();
        // Has one entry for every member of the status enum, keyed by its name, including members
        // with a count of zero, so a consumer can look up any status without checking the key
        // exists.
        var counts = Enum.GetValues<TechnicalFindingStatus>()
            .ToDictionary(
                status => status.ToString(),
                status => ordered.Count(finding => finding.Status == status),
                StringComparer.Ordinal);
        // Informational findings fall into neither summary count; they show only in FindingCounts.
        var ineffectiveOrRisk = ordered.Count(static finding =>
            finding.Status is TechnicalFindingStatus.IgnoredOrClamped
                or TechnicalFindingStatus.CompatibilityRisk
                or TechnicalFindingStatus.StabilityRisk);
        // Security trade-offs are counted with benchmark-gated findings rather than with risks,
        // matching the summary's wording about candidates.
        var benchmarkCandidates = ordered.Count(static finding =>
            finding.Status is TechnicalFindingStatus.BenchmarkRequired
                or TechnicalFindingStatus.SecurityTradeoff);

        // Succeeded needs a complete raw audit and a consistent read of both mitigation values.
        // For example, an override read as Acquired but carrying no value makes the whole report
        // Partial even if every other source was read.
        return new PerformanceAssessmentReport
        {
            Status = input.RawAuditComplete
                && PolicyReadComplete(
                    input.FeatureSettingsOverride,
                    input.FeatureSettingsOverrideReadStatus)
                && PolicyReadComplete(
                    input.FeatureSettingsOverrideMask,
                    input.FeatureSettingsOverrideMaskReadStatus)
                ? "Succeeded"
                : "Partial",
            Summary =
                $"Found {ineffectiveOrRisk} ineffective or risk-bearing state(s) and {benchmarkCandidates} benchmark-gated candidate(s).",
            Findings = ordered,
            FindingCounts = counts
        };
    }

    /// <summary>
    /// Each optional scheduler, network, timer and gaming value adds at most one finding when
    /// present; a null input property adds nothing. The MMCSS Games task values are handed to
    /// AddMmcssLegacyFinding, which may add several.
    /// </summary>
    private static void AddSchedulerFindings(
        PerformanceAssessmentInput input,
        ICollection<PerformanceFinding> findings)
    {
        // The detected value shows decimal and hex side by side; for example 38 is shown as "38
        // (0x26)".
        if (input.Win32PrioritySeparation is { } priority)
        {
            findings.Add(Create(
                "scheduler.win32-priority-separation",
                "Scheduler",
                "Win32 foreground scheduling policy",
                $"{priority} (0x{priority:X})",
                TechnicalFindingStatus.BenchmarkRequired,
                FindingConfidence.GuideCorroborated,
                "A foreground scheduling Registry value is present. Its effective quantum policy and workload benefit are unverified.",
                "Compare reviewed candidates with the acquired original in a controlled benchmark session.",
                TweakClassification.Experimental,
                ProductDecision.Advanced,
                Reversibility.SnapshotAndRestart,
                requiresRestart: true,
                "Supplied Win32PrioritySeparation guide: test multiple values instead of assuming one universal winner."));
        }

        // Decides the status as follows: 5 or 150 become IgnoredOrClamped, 100 becomes
        // StabilityRisk, 25 becomes IgnoredOrClamped because it is not a multiple of ten, and 30
        // becomes BenchmarkRequired.
        if (input.SystemResponsiveness is { } responsiveness)
        {
            // The range check must come before the equality and modulo checks. Otherwise 150, a
            // multiple of ten, would be labelled benchmark-gated instead of clamped.
            var status = responsiveness is < 10 or > 100
                ? TechnicalFindingStatus.IgnoredOrClamped
                : responsiveness == 100
                    ? TechnicalFindingStatus.StabilityRisk
                    : responsiveness % 10 != 0
                        ? TechnicalFindingStatus.IgnoredOrClamped
                        : TechnicalFindingStatus.BenchmarkRequired;
            // Uses the same branch order as the status above so that the assessment text always
            // matches the chosen status; the two ladders must be kept in step.
            var assessment = responsiveness is < 10 or > 100
                ? "Windows clamps values below 10 or above 100 to 20, so the configured value is not the effective value."
                : responsiveness == 100
                    ? "A value of 100 disables MMCSS instead of reserving zero CPU for background work."
                    : responsiveness % 10 != 0
                        ? "Windows rounds this value down to the nearest multiple of ten."
                        : "The value is accepted by MMCSS, but its gaming benefit remains workload dependent.";
            // Only the BenchmarkRequired case is marked Experimental and Advanced. Every clamped
            // or risk case is VersionSensitive and only Informational, so it is reported but not
            // offered as a tweak.
            findings.Add(Create(
                "scheduler.mmcss-system-responsiveness",
                "Scheduler",
                "MMCSS SystemResponsiveness",
                responsiveness.ToString(CultureInfo.InvariantCulture),
                status,
                FindingConfidence.Documented,
                assessment,
                status == TechnicalFindingStatus.BenchmarkRequired
                    ? "Keep it benchmark-gated."
                    : "Do not market the configured value as a latency improvement.",
                status == TechnicalFindingStatus.BenchmarkRequired
                    ? TweakClassification.Experimental
                    : TweakClassification.VersionSensitive,
                status == TechnicalFindingStatus.BenchmarkRequired
                    ? ProductDecision.Advanced
                    : ProductDecision.Informational,
                Reversibility.Simple,
                evidence: MmcssDocumentation));
        }

        // The Games task entries are checked in their own method, which can add up to four
        // findings.
        AddMmcssLegacyFinding(input, findings);

        if (input.NetworkThrottlingIndex is { } networkThrottling)
        {
            // uint.MaxValue is shown as its hex form with a note, rather than as a large decimal,
            // so the stored raw value is visible as it is.
            var displayValue = networkThrottling == uint.MaxValue
                ? "0xFFFFFFFF (stored raw value; effect not verified)"
                : networkThrottling.ToString(CultureInfo.InvariantCulture);
            // Always BenchmarkRequired and ReadOnly whatever the value; the value only changes the
            // display text and the wording of the assessment.
            findings.Add(Create(
                "network.multimedia-throttling",
                "Network",
                "Multimedia network throttling override",
                displayValue,
                TechnicalFindingStatus.BenchmarkRequired,
                FindingConfidence.Inferred,
                networkThrottling == 10
                    ? "The acquired value is 10. Its current-build consumer and effect are not verified."
                    : "This is an explicit stored value. Its current-build consumer and effect are not verified.",
                "Establish the supported Windows-build consumer first, then measure loaded latency and throughput before recommending a change.",
                TweakClassification.HardwareSpecific | TweakClassification.Experimental,
                ProductDecision.Advanced,
                Reversibility.ReadOnly));
        }

        // Any present value, including zero, produces the same benchmark-gated finding; the number
        // is only displayed.
        if (input.GlobalTimerResolutionRequests is { } timerRequests)
        {
            findings.Add(Create(
                "timers.global-resolution-requests",
                "Timers",
                "Global timer-resolution request behavior",
                timerRequests.ToString(CultureInfo.InvariantCulture),
                TechnicalFindingStatus.BenchmarkRequired,
                FindingConfidence.GuideCorroborated,
                "The override changes timer-request scope but does not prove lower end-to-end input latency.",
                "Compare frame-time and latency metrics with the OS-managed state.",
                TweakClassification.Experimental,
                ProductDecision.Advanced,
                Reversibility.Simple,
                evidence: "Supplied timer guides classify unconditional timer changes as benchmark dependent."));
        }

        // The GPU scheduling mode is not interpreted; whatever its value, only the raw number is
        // shown.
        if (input.HardwareAcceleratedGpuSchedulingMode is { } hags)
        {
            findings.Add(Create(
                "gaming.hags",
                "GPU",
                "Hardware-accelerated GPU scheduling",
                hags.ToString(CultureInfo.InvariantCulture),
                TechnicalFindingStatus.BenchmarkRequired,
                FindingConfidence.Inferred,
                "The setting is real, but results vary with the GPU, driver, game, and capture/overlay stack.",
                "Benchmark both enabled and disabled with the same driver and game scene.",
                TweakClassification.HardwareSpecific | TweakClassification.Experimental,
                ProductDecision.Advanced,
                Reversibility.SnapshotAndRestart,
                requiresRestart: true));
        }

        // The boolean is shown as Enabled or Disabled; both states lead to the same
        // benchmark-gated finding.
        if (input.AutoGameModeEnabled is { } gameMode)
        {
            findings.Add(Create(
                "gaming.game-mode",
                "Gaming",
                "Windows Game Mode",
                gameMode ? "Enabled" : "Disabled",
                TechnicalFindingStatus.BenchmarkRequired,
                FindingConfidence.Inferred,
                "Game Mode behavior is workload dependent and cannot be ranked from the Registry value alone.",
                "Compare both states using repeatable frame-time captures.",
                TweakClassification.HardwareSpecific | TweakClassification.Experimental,
                ProductDecision.Advanced,
                Reversibility.Simple));
        }

        // As with the other gaming overrides, the raw number is shown and no presentation mode is
        // derived from it.
        if (input.FullscreenOptimizationBehavior is { } fso)
        {
            findings.Add(Create(
                "gaming.fullscreen-optimization-behavior",
                "Gaming",
                "Fullscreen optimization override",
                fso.ToString(CultureInfo.InvariantCulture),
                TechnicalFindingStatus.BenchmarkRequired,
                FindingConfidence.Inferred,
                "The raw policy value alone does not establish which presentation path a specific game will use.",
                "Treat this as a per-game experiment and verify the actual presentation mode.",
                TweakClassification.HardwareSpecific | TweakClassification.Experimental,
                ProductDecision.Advanced,
                Reversibility.Simple));
        }
    }

    /// <summary>
    /// Reads named entries from the Games task value collection. It adds one finding for the unused
    /// GPU and SFIO entries, one each for Clock Rate and BackgroundPriority, and one combined
    /// finding for Priority and Scheduling Category.
    /// </summary>
    private static void AddMmcssLegacyFinding(
        PerformanceAssessmentInput input,
        ICollection<PerformanceFinding> findings)
    {
        // Matches names case-insensitively. It returns null when the name is absent, the value on
        // a single match, and a fixed marker text when the name occurs more than once.
        string? ValueOf(string name)
        {
            // Take(2) is enough to tell one match from several without scanning every duplicate.
            var matches = input.MmcssGamesTaskValues
                .Where(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToArray();
            // The marker text never parses as a number and is not a valid category. A duplicated
            // Clock Rate, BackgroundPriority, Priority or Scheduling Category therefore always
            // ends up as CompatibilityRisk through the parsing checks below.
            return matches.Length switch
            {
                0 => null,
                1 => matches[0].Value,
                _ => "Ambiguous duplicate field"
            };
        }

        // Builds "name=value" pairs only for the entries that are present. For example, a
        // duplicated GPU Priority and no SFIO Priority gives "GPU Priority=Ambiguous duplicate
        // field".
        var unusedValues = new[] { "GPU Priority", "SFIO Priority" }
            .Select(name => (Name: name, Value: ValueOf(name)))
            .Where(item => item.Value is not null)
            .Select(item => item.Name + "=" + item.Value)
            .ToArray();
        // Either unused entry alone is enough to add the Obsolete, Excluded finding.
        if (unusedValues.Length > 0)
        {
            findings.Add(Create(
                "scheduler.mmcss-games-legacy-values",
                "Scheduler",
                "MMCSS Games task unused values",
                string.Join(", ", unusedValues),
                TechnicalFindingStatus.IgnoredOrClamped,
                FindingConfidence.Documented,
                "GPU Priority and SFIO Priority are unused by MMCSS; their presence does not improve scheduling or latency.",
                "Keep the configured values visible for diagnosis and exclude these unused fields from performance claims.",
                TweakClassification.Obsolete,
                ProductDecision.Excluded,
                Reversibility.Simple,
                evidence: MmcssDocumentation));
        }

        // Clock Rate is only checked to be a parsable unsigned integer. No range is enforced, so
        // any DWORD-shaped value is Informational.
        if (ValueOf("Clock Rate") is { } clockRate)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 10000 "
            // counts as valid here. The parsed number itself is discarded.
            var valid = uint.TryParse(
                clockRate,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out _);
            findings.Add(Create(
                "scheduler.mmcss-games-clock-rate",
                "Scheduler",
                "MMCSS Games task clock-rate hint",
                clockRate,
                valid ? TechnicalFindingStatus.Informational : TechnicalFindingStatus.CompatibilityRisk,
                FindingConfidence.Documented,
                valid
                    ? "Clock Rate is a documented scheduling-granularity hint in 100-nanosecond units. Its guaranteed-rate behavior was removed in Windows 7; the configured hint does not prove an effective rate or latency benefit."
                    : "The clock-rate value could not be interpreted as a DWORD scheduling hint. No effective rate or benefit can be inferred.",
                "Preserve the hint for diagnosis; verify workload behavior instead of promising guaranteed scheduling frequency.",
                TweakClassification.Experimental,
                ProductDecision.Informational,
                Reversibility.Simple,
                evidence: MmcssDocumentation));
        }

        // BackgroundPriority must parse and lie in 1 through 8; anything else, including a
        // duplicate, is a CompatibilityRisk.
        if (ValueOf("BackgroundPriority") is { } backgroundPriority)
        {
            // NumberStyles.None is stricter than the Clock Rate parse. It accepts digits only, so
            // " 3" or "+3" is invalid here even though 3 is in range.
            var valid = uint.TryParse(
                    backgroundPriority,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var value)
                && value is >= 1 and <= 8;
            findings.Add(Create(
                "scheduler.mmcss-games-background-priority",
                "Scheduler",
                "MMCSS Games task background priority",
                backgroundPriority,
                valid ? TechnicalFindingStatus.Informational : TechnicalFindingStatus.CompatibilityRisk,
                FindingConfidence.Documented,
                valid
                    ? "BackgroundPriority is in the documented 1 through 8 range. Application thread enrollment, effective priority and workload benefit remain unverified."
                    : "BackgroundPriority must be a DWORD from 1 through 8. The acquired material is unsupported or ambiguous; effective priority, clamping and fallback behavior are not established.",
                "Preserve the acquired parameter for diagnosis; do not infer a default, a game-thread priority or a performance gain.",
                TweakClassification.Experimental,
                ProductDecision.Informational,
                Reversibility.ReadOnly,
                evidence: MmcssDocumentation));
        }

        // Priority and Scheduling Category are judged together because their valid combinations
        // depend on each other; if neither is present, no policy finding is added.
        var priority = ValueOf("Priority");
        var schedulingCategory = ValueOf("Scheduling Category");
        if (priority is null && schedulingCategory is null)
        {
            return;
        }

        // priorityValue is null both when Priority is missing and when it does not parse, so
        // validPriority below tells the two apart through the priority string itself.
        var priorityValue = priority is null
            ? (uint?)null
            : uint.TryParse(
                priority,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsedPriority)
            ? parsedPriority
            : null;
        // A missing Priority counts as valid; only a present value outside 1 through 8, or one
        // that does not parse, is invalid.
        var validPriority = priority is null || priorityValue is >= 1 and <= 8;
        // The category is trimmed before comparison, so " high " passes, while the detected value
        // still shows the text as it was found.
        var normalizedCategory = schedulingCategory?.Trim();
        // A missing category counts as valid; a present one must be High, Medium or Low, ignoring
        // case.
        var validCategory = normalizedCategory is null
            || new[] { "High", "Medium", "Low" }.Contains(
                normalizedCategory,
                StringComparer.OrdinalIgnoreCase);
        // uint.Parse is reached only after validPriority has confirmed a present value that parsed
        // into range. For example, Priority=6 with category High sets this flag, and Priority=2
        // with High does not.
        var hasImplausibleHighPerformancePriority =
            priority is not null
                && validPriority
                && string.Equals(normalizedCategory, "High", StringComparison.OrdinalIgnoreCase)
                && uint.Parse(priority, CultureInfo.InvariantCulture) != 2;
        // Examples: Priority=9 gives CompatibilityRisk; Low with no Priority gives Informational;
        // High with 6 gives IgnoredOrClamped; High with 2, or Medium with 6, gives
        // BenchmarkRequired.
        var status = !validPriority || !validCategory
            ? TechnicalFindingStatus.CompatibilityRisk
            : normalizedCategory is null || priority is null
                ? TechnicalFindingStatus.Informational
                : hasImplausibleHighPerformancePriority
                    ? TechnicalFindingStatus.IgnoredOrClamped
                    : TechnicalFindingStatus.BenchmarkRequired;
        // Follows the status ladder. Invalid input comes first, then a missing Priority, then a
        // missing category, then High, then any other valid category; each branch wording matches
        // the status chosen above.
        var assessment = !validPriority || !validCategory
            ? "MMCSS task Priority must be 1 through 8 and Scheduling Category must be High, Medium, or Low. Invalid or ambiguous fields do not establish an effective scheduling policy."
            : priority is null
                ? string.Equals(normalizedCategory, "High", StringComparison.OrdinalIgnoreCase)
                    ? "High is a documented category designed for Pro Audio and treats task Priority as 2. The configured Priority was not observed; no acquired or effective enrolled-thread priority is established."
                    : normalizedCategory + " is a documented scheduling category, but Priority was not observed. The configured and effective enrolled-thread priority remain unknown."
                : normalizedCategory is null
                    ? "The Priority value is in the documented range, but Scheduling Category was not observed. Its category-dependent treatment and the effective enrolled-thread behavior remain unknown."
                    : string.Equals(normalizedCategory, "High", StringComparison.OrdinalIgnoreCase)
                        ? "High is a documented category designed for Pro Audio. MMCSS treats its task Priority as 2; neither the category nor the configured priority proves a game-performance or latency gain."
                        : normalizedCategory + " is a documented scheduling category and Priority is a supported task field. The effect requires application thread enrollment in this task; configured values are not measured performance.";
        // The finding is always Advanced and Simple to reverse, even when its status is
        // Informational or a risk; only the status and the text change with the input.
        findings.Add(Create(
            "scheduler.mmcss-games-task-policy",
            "Scheduler",
            "MMCSS Games task scheduling policy",
            "Priority=" + (priority ?? "not observed")
                + "; Scheduling Category=" + (schedulingCategory ?? "not observed"),
            status,
            FindingConfidence.Documented,
            assessment,
            "Keep documented task controls workload-specific and benchmark-gated; do not assume an external game enrolls in this task.",
            TweakClassification.Experimental,
            ProductDecision.Advanced,
            Reversibility.Simple,
            evidence: MmcssDocumentation));
    }

    /// <summary>
    /// Adds at most one TDR finding. A bugcheck or unimplemented-recovery policy is handled first
    /// and returns early, so it is never also reported as explicitly disabled.
    /// </summary>
    private static void AddTdrFinding(
        PerformanceAssessmentInput input,
        ICollection<PerformanceFinding> findings)
    {
        // Any policy text other than the three matched here adds no finding.
        if (input.TdrPolicy is "BugcheckOnTimeout" or "UnimplementedVgaRecovery")
        {
            var bugcheck = input.TdrPolicy == "BugcheckOnTimeout";
            // Shows the raw "key=value" pairs when there are any; otherwise the policy name itself
            // serves as the detected value.
            var detected = input.TdrValues.Count == 0
                ? input.TdrPolicy
                : string.Join(", ", input.TdrValues.Select(pair => pair.Key + "=" + pair.Value));
            findings.Add(Create(
                bugcheck ? "gpu.tdr-bugcheck-on-timeout" : "gpu.tdr-vga-recovery-unimplemented",
                "GPU",
                bugcheck
                    ? "GPU timeout requests a bugcheck"
                    : "GPU timeout requests unimplemented VGA recovery",
                detected,
                bugcheck
                    ? TechnicalFindingStatus.StabilityRisk
                    : TechnicalFindingStatus.CompatibilityRisk,
                FindingConfidence.Documented,
                bugcheck
                    ? "TdrLevel1 requests a bugcheck when a GPU timeout is detected. This is a driver-development diagnostic behavior, not a demonstrated rendering-latency optimization."
                    : "TdrLevel2 selects the documented recover-to-VGA option, which is not implemented. The configured index does not establish supported GPU recovery or a performance benefit.",
                "Exclude this driver-diagnostic setting from performance presets. Review the exact acquired configuration before planning any change; no original or safe default is inferred.",
                TweakClassification.Experimental | TweakClassification.Excluded,
                ProductDecision.Excluded,
                Reversibility.ReadOnly,
                evidence: TdrDocumentation));
            // Returning here keeps the disabled check below from running for the two policies
            // already reported.
            return;
        }
        // The comparison is ordinal, so a policy string that differs only in case is treated as
        // not disabled.
        if (!input.TdrPolicy.Equals("ExplicitlyDisabled", StringComparison.Ordinal))
        {
            return;
        }

        // Without raw TDR values, a fixed description is shown instead of an empty string.
        var detectedDisabled = input.TdrValues.Count == 0
            ? "TDR recovery disabled"
            : string.Join(", ", input.TdrValues.Select(pair => pair.Key + "=" + pair.Value));
        // Unlike the bugcheck case, this finding is marked as needing a restart and a snapshot to
        // undo.
        findings.Add(Create(
            "gpu.tdr-disabled",
            "GPU",
            "GPU timeout detection and recovery disabled",
            detectedDisabled,
            TechnicalFindingStatus.StabilityRisk,
            FindingConfidence.Documented,
            "This changes GPU hang recovery behavior; it is not a demonstrated rendering-latency optimization and can turn a driver timeout into a frozen session.",
            "Exclude it from performance presets. If exposed at all, place it in a driver-development diagnostic section.",
            TweakClassification.Experimental | TweakClassification.Excluded,
            ProductDecision.Excluded,
            Reversibility.SnapshotAndRestart,
            requiresRestart: true,
            evidence: TdrDocumentation));
    }

    /// <summary>
    /// Looks up fixed groups of BCD option names in the boot configuration and adds one finding per
    /// group that has at least one present option.
    /// </summary>
    private static void AddBootConfigurationFindings(
        PerformanceAssessmentInput input,
        ICollection<PerformanceFinding> findings)
    {
        // Any one of these four options triggers the combined timer-override finding; each present
        // option is listed as name=value.
        var timerOverrideNames = new[]
        {
            "useplatformclock",
            "useplatformtick",
            "disabledynamictick",
            "tscsyncpolicy"
        };
        // Lookup uses the dictionary's own key comparer, so whether case-differing option names
        // match depends on how that dictionary was built.
        var timerOverrides = SelectSettings(input.BootConfiguration, timerOverrideNames);
        if (timerOverrides.Length > 0)
        {
            findings.Add(Create(
                "boot.timer-overrides",
                "Boot",
                "Explicit BCD timer overrides",
                string.Join(", ", timerOverrides),
                TechnicalFindingStatus.BenchmarkRequired,
                FindingConfidence.GuideCorroborated,
                "These boot-wide overrides are not a universal low-latency preset; useplatformtick is documented as a debugging option.",
                "Compare the exact current bundle with an OS-managed baseline in restart-separated benchmark sessions.",
                TweakClassification.HardwareSpecific | TweakClassification.Experimental,
                ProductDecision.Advanced,
                Reversibility.SnapshotAndRestart,
                requiresRestart: true,
                BcdDocumentation,
                "Supplied timer guides report regressions and inconsistent results from forced timer policies."));
        }

        // numproc is always a CompatibilityRisk; the parse only normalises the display. For
        // example, "+4" is shown as "4", and unparsable text is shown as it is.
        if (input.BootConfiguration.TryGetValue("numproc", out var numproc))
        {
            // Both branches append the detected processor count, which Assess has already required
            // to be positive.
            var namedValue = uint.TryParse(
                numproc,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsed)
                ? $"{parsed}; detected logical processors={input.LogicalProcessorCount}"
                : $"{numproc}; detected logical processors={input.LogicalProcessorCount}";
            findings.Add(Create(
                "boot.processor-limit",
                "Boot",
                "Explicit logical-processor boot limit",
                namedValue,
                TechnicalFindingStatus.CompatibilityRisk,
                FindingConfidence.Documented,
                "numproc is a maximum processor limit; it does not enable processors that Windows would otherwise leave disabled.",
                "Exclude this from generic performance profiles and restore OS-managed processor enumeration.",
                TweakClassification.Obsolete | TweakClassification.Excluded,
                ProductDecision.Excluded,
                Reversibility.SnapshotAndRestart,
                requiresRestart: true,
                evidence: BcdDocumentation));
        }

        // Any present memory option makes this a StabilityRisk with ComplexRecovery, the strictest
        // reversibility used for boot options here.
        var memoryPolicies = SelectSettings(
            input.BootConfiguration,
            ["firstmegabytepolicy", "nolowmem", "truncatememory", "removememory", "pae"]);
        if (memoryPolicies.Length > 0)
        {
            findings.Add(Create(
                "boot.memory-policy-overrides",
                "Boot",
                "Explicit BCD memory-policy overrides",
                string.Join(", ", memoryPolicies),
                TechnicalFindingStatus.StabilityRisk,
                FindingConfidence.Documented,
                "These options alter boot-time memory policy and do not form a safe generic gaming optimization.",
                "Exclude them from automatic presets; any future cleanup must snapshot the complete BCD state and verify the next boot.",
                TweakClassification.Experimental | TweakClassification.Excluded,
                ProductDecision.Excluded,
                Reversibility.ComplexRecovery,
                requiresRestart: true,
                evidence: BcdDocumentation));
        }

        // The interrupt options are benchmark-gated rather than excluded, unlike the memory and
        // processor-limit options.
        var interruptPolicies = SelectSettings(input.BootConfiguration, ["x2apicpolicy", "configaccesspolicy"]);
        if (interruptPolicies.Length > 0)
        {
            findings.Add(Create(
                "boot.interrupt-policy-overrides",
                "Boot",
                "Explicit BCD interrupt-policy overrides",
                string.Join(", ", interruptPolicies),
                TechnicalFindingStatus.BenchmarkRequired,
                FindingConfidence.GuideCorroborated,
                "The explicit values do not prove improved interrupt latency on the detected platform.",
                "Keep them benchmark-gated and hardware-specific.",
                TweakClassification.HardwareSpecific | TweakClassification.Experimental,
                ProductDecision.Advanced,
                Reversibility.SnapshotAndRestart,
                requiresRestart: true,
                BcdDocumentation,
                "Supplied guides debunk universal x2APIC performance claims."));
        }
    }

    /// <summary>
    /// Adds findings for running VBS, for incomplete mitigation-policy reads, for any present
    /// mitigation values and for explicitly disabled protections. Several of these can appear
    /// together.
    /// </summary>
    private static void AddSecurityTradeoffFindings(
        PerformanceAssessmentInput input,
        ICollection<PerformanceFinding> findings)
    {
        // Only status 2 adds the VBS finding; every other value, including a missing one, adds
        // nothing.
        if (input.VirtualizationBasedSecurityStatus == 2)
        {
            // An empty service list is shown as "none reported" rather than as an empty field.
            var services = input.SecurityServicesRunning.Count == 0
                ? "none reported"
                : string.Join(",", input.SecurityServicesRunning);
            findings.Add(Create(
                "security.vbs-runtime",
                "Security",
                "Virtualization-based security is running",
                "VBS status=2; running services=" + services
                    + "; HVCI=" + FormatNullable(input.HvciEnabled),
                TechnicalFindingStatus.SecurityTradeoff,
                FindingConfidence.Documented,
                "VBS is active even when Memory Integrity is off. Any performance effect is hardware and workload dependent.",
                "Offer a separate opt-in experiment only after checking Hyper-V, WSL, Sandbox, Credential Guard, and policy dependencies.",
                TweakClassification.HardwareSpecific | TweakClassification.Experimental,
                ProductDecision.Advanced,
                Reversibility.SnapshotAndRestart,
                requiresRestart: true,
                evidence: VbsDocumentation));
        }

        // Only an explicit false counts as reduced; a null, meaning the value was not read, is
        // never listed.
        var reducedProtections = new List<string>();
        if (input.EnableLua is false) reducedProtections.Add("UAC disabled");
        if (input.SmartScreenEnabled is false) reducedProtections.Add("SmartScreen disabled");
        if (input.HvciEnabled is false) reducedProtections.Add("Memory Integrity disabled");
        // Uses the same consistency test as the report status. So whenever this diagnostic is
        // added, the report is also Partial.
        if (!PolicyReadComplete(
                input.FeatureSettingsOverride,
                input.FeatureSettingsOverrideReadStatus)
            || !PolicyReadComplete(
                input.FeatureSettingsOverrideMask,
                input.FeatureSettingsOverrideMaskReadStatus))
        {
            findings.Add(Create(
                "security.cpu-mitigation-acquisition",
                "Security",
                "CPU mitigation policy acquisition",
                $"override={input.FeatureSettingsOverrideReadStatus};mask={input.FeatureSettingsOverrideMaskReadStatus}",
                TechnicalFindingStatus.Informational,
                FindingConfidence.Documented,
                "Incomplete or legacy acquisition does not demonstrate absent policy or effective protection.",
                "Obtain complete typed observations; no defaults, cleanup or mutation are authorized by this diagnostic.",
                TweakClassification.Experimental,
                ProductDecision.Informational,
                Reversibility.ComplexRecovery));
        }
        // Either value alone is enough. A missing half is shown as "not observed" so the pair is
        // always displayed together.
        if (input.FeatureSettingsOverride is not null
            || input.FeatureSettingsOverrideMask is not null)
        {
            // Evidence reference for the mitigation-values finding, passed positionally into
            // Create's evidence array.
            const string MicrosoftGuidance =
                "https://support.microsoft.com/en-us/help/4073119";
            findings.Add(Create(
                "security.cpu-mitigation-policy",
                "Security",
                "CPU mitigation policy values",
                "override=" + (input.FeatureSettingsOverride?.ToString(
                    CultureInfo.InvariantCulture) ?? "not observed")
                    + ";mask=" + (input.FeatureSettingsOverrideMask?.ToString(
                        CultureInfo.InvariantCulture) ?? "not observed"),
                TechnicalFindingStatus.Informational,
                FindingConfidence.Documented,
                "These values express mitigation policy intent, not effective protection. "
                    + "Mask 3 accompanies both enabled and disabled configurations. CPU, Windows, microcode, combined flags and runtime verification are required; "
                    + "value presence alone does not establish reduced protection or gaming benefit.",
                "Preserve the complete pair and obtain an authoritative effective-protection assessment before offering a workload-specific security trade-off.",
                TweakClassification.HardwareSpecific
                    | TweakClassification.Experimental
                    | TweakClassification.VersionSensitive,
                ProductDecision.Informational,
                Reversibility.SnapshotAndRestart,
                requiresRestart: true,
                MicrosoftGuidance));
        }
        // This finding is added last, but the sort in Assess sets its final place.
        if (reducedProtections.Count > 0)
        {
            findings.Add(Create(
                "security.reduced-protection-state",
                "Security",
                "Reduced Windows protection state",
                string.Join(", ", reducedProtections),
                TechnicalFindingStatus.Informational,
                FindingConfidence.Documented,
                "These are security trade-offs. Their presence does not by itself prove a measurable gaming improvement.",
                "Show them in a dedicated Security category and never silently include them in a safe profile.",
                TweakClassification.Experimental,
                ProductDecision.Advanced,
                Reversibility.SnapshotAndRestart,
                requiresRestart: true));
        }
    }

    /// <summary>
    /// A read is consistent only when Acquired comes with a value or Absent comes without one. Any
    /// other status, or a status that disagrees with the value, returns false.
    /// </summary>
    private static bool PolicyReadComplete(uint? value, Recovery.InputQueueReadStatus status)
        => status == Recovery.InputQueueReadStatus.Acquired && value.HasValue
            || status == Recovery.InputQueueReadStatus.Absent && !value.HasValue;

    /// <summary>
    /// The output follows the order of the given names, not the dictionary's order, and names
    /// without an entry are skipped.
    /// </summary>
    private static string[] SelectSettings(
        IReadOnlyDictionary<string, string> settings,
        IEnumerable<string> names)
        => names
            .Where(settings.ContainsKey)
            .Select(name => name + "=" + settings[name])
            .ToArray();

    /// <summary>
    /// Builds one finding. Evidence entries that are null, empty or only whitespace are dropped, so
    /// a caller passing no evidence gets an empty array.
    /// </summary>
    private static PerformanceFinding Create(
        string id,
        string category,
        string title,
        string detectedValue,
        TechnicalFindingStatus status,
        FindingConfidence confidence,
        string assessment,
        string recommendedAction,
        TweakClassification classification,
        ProductDecision decision,
        Reversibility reversibility,
        bool requiresRestart = false,
        params string[] evidence)
        => new()
        {
            Id = id,
            Category = category,
            Title = title,
            DetectedValue = detectedValue,
            Status = status,
            Confidence = confidence,
            Assessment = assessment,
            RecommendedAction = recommendedAction,
            Classification = classification,
            Decision = decision,
            Reversibility = reversibility,
            RequiresRestart = requiresRestart,
            Evidence = evidence.Where(static item => !string.IsNullOrWhiteSpace(item)).ToArray(),
        };

    /// <summary>
    /// Lower numbers sort first. Informational and any member not listed share the last rank, 6,
    /// and are then ordered by category and id.
    /// </summary>
    private static int SeverityOrder(TechnicalFindingStatus status) => status switch
    {
        TechnicalFindingStatus.StabilityRisk => 0,
        TechnicalFindingStatus.CompatibilityRisk => 1,
        TechnicalFindingStatus.IgnoredOrClamped => 2,
        TechnicalFindingStatus.SecurityTradeoff => 3,
        TechnicalFindingStatus.BenchmarkRequired => 4,
        TechnicalFindingStatus.Effective => 5,
        _ => 6
    };

    /// <summary>
    /// Maps the tri-state HVCI flag into the VBS detected-value text, with a null value shown as
    /// Unknown.
    /// </summary>
    private static string FormatNullable(bool? value) => value switch
    {
        true => "Enabled",
        false => "Disabled",
        null => "Unknown"
    };
}
