/*
 * Turns a captured snapshot of boot configuration entries and selected registry reads into a
 * ranked report of tracked overrides and a proposed recovery plan, without changing anything
 * itself. Assess validates the input, then calls one Add helper per control, and each helper
 * appends exactly one item, so a report always holds fifteen items with distinct Ids. A helper
 * emits one of three things: an OS-managed placeholder when nothing tracked is present, an Unknown
 * item when a read was incomplete, or a classified item with state, priority and disposition.
 * Assess then sorts the items, numbers the actionable ones into plan steps, and derives the status
 * and counts from that same sorted array.
 */
using System.Globalization;

namespace Molds.Core.Recovery;

/// <summary>
/// Holds no instance fields, and every helper is static and reads only the readonly name arrays
/// below, so an instance carries no state from one Assess call to the next.
/// </summary>
public sealed class BaselineIntegrityEngine
{
    /// <summary>
    /// These element-name arrays feed SelectBootSettings. A name matches only when the boot
    /// configuration dictionary contains it under that dictionary's own key comparer. Each array
    /// must stay free of duplicates, because SelectBootSettings builds a dictionary keyed by these
    /// names and would throw on a repeat.
    /// </summary>
    private static readonly string[] CodeIntegrityElements = ["testsigning", "nointegritychecks", "disableelamdrivers"];
    private static readonly string[] ProcessorLimitElements = ["numproc", "onecpu"];
    private static readonly string[] ProcessorTopologyElements = ["groupsize", "groupaware", "maxgroup"];
    private static readonly string[] MemoryPolicyElements = ["truncatememory", "removememory", "firstmegabytepolicy", "nolowmem", "pae"];
    private static readonly string[] TimerElements = ["useplatformclock", "useplatformtick", "disabledynamictick", "tscsyncpolicy"];
    private static readonly string[] InterruptPolicyElements = ["x2apicpolicy", "configaccesspolicy"];
    private static readonly string[] VirtualizationElements =
        ["hypervisorlaunchtype", "vsmlaunchtype", "isolatedcontext"];
    /// <summary>
    /// A one-element group still goes through AddBootGroup, so a present nx entry on its own is
    /// enough to make the exploit-mitigation item Customized.
    /// </summary>
    private static readonly string[] ExploitMitigationElements = ["nx"];

    /// <summary>
    /// Builds the report in three passes: collect one candidate per control, order them, then
    /// project the plan, status and counts from the ordered array. Items, the plan and every count
    /// all come from that one ordered array, so they always agree with one another.
    /// </summary>
    public BaselineIntegrityReport Assess(BaselineIntegrityInput input)
    {
        // A null TdrPolicy would fail later in AddTdr's Equals call, so it is rejected here
        // together with empty and whitespace-only text. Every other field is read as supplied.
        ArgumentNullException.ThrowIfNull(input);
        if (string.IsNullOrWhiteSpace(input.TdrPolicy))
        {
            throw new ArgumentException("The TDR policy state is required.", nameof(input));
        }

        // Receives exactly one item from each call below. The call order only sets insertion
        // order, because the final order comes from the sort further down.
        var candidates = new List<BaselineIntegrityItem>();
        AddCodeIntegrity(input, candidates);
        AddProcessorLimits(input, candidates);
        // Processor topology is Recommended but gated on a benchmark and not eligible for
        // transactional recovery. Memory policy below, by contrast, is Urgent, restored directly
        // and marked eligible.
        AddBootGroup(input, candidates,
            "baseline.boot.processor-topology",
            "Boot",
            "BCD processor topology overrides",
            ProcessorTopologyElements,
            BaselineRecoveryPriority.Recommended,
            BaselineRecoveryDisposition.BenchmarkAgainstOsManaged,
            "Forced processor-group topology is hardware-specific and is not a universal latency preset.",
            "Compare the exact override bundle with an OS-managed baseline in restart-separated captures before deciding whether to retain it.",
            futureTransactionalRecoveryEligible: false);
        AddBootGroup(input, candidates,
            "baseline.boot.memory-policy",
            "Boot",
            "BCD memory-policy overrides",
            MemoryPolicyElements,
            BaselineRecoveryPriority.Urgent,
            BaselineRecoveryDisposition.RestoreOsManagedState,
            "These boot-time memory overrides are not a safe generic performance profile and can reduce usable memory or alter boot behavior.",
            "Restore OS-managed BCD memory policy only from an exact snapshot, restart, and verify available memory and boot health.",
            futureTransactionalRecoveryEligible: true);
        // The timer, interrupt, virtualization and exploit-mitigation groups are all Observe.
        // Timers and interrupts ask for a benchmark, while virtualization and exploit mitigation
        // ask for a manual dependency review.
        AddBootGroup(input, candidates,
            "baseline.boot.timer-policy",
            "Timers",
            "BCD timer overrides",
            TimerElements,
            BaselineRecoveryPriority.Observe,
            BaselineRecoveryDisposition.BenchmarkAgainstOsManaged,
            "Forced timer policies produce hardware- and workload-dependent results; repeated community guidance does not establish one universal bundle.",
            "Keep the current bundle only if it beats an OS-managed baseline in repeated, restart-separated frame-time and latency captures.",
            futureTransactionalRecoveryEligible: false);
        AddBootGroup(input, candidates,
            "baseline.boot.interrupt-policy",
            "Interrupts",
            "BCD interrupt-policy overrides",
            InterruptPolicyElements,
            BaselineRecoveryPriority.Observe,
            BaselineRecoveryDisposition.BenchmarkAgainstOsManaged,
            "Explicit interrupt-policy values may change platform behavior but cannot be ranked without hardware-specific measurements.",
            "Benchmark the complete current state against the OS-managed state and retain only a repeatable improvement.",
            futureTransactionalRecoveryEligible: false);
        AddBootGroup(input, candidates,
            "baseline.boot.virtualization-policy",
            "Security",
            "BCD virtualization and isolation overrides",
            VirtualizationElements,
            BaselineRecoveryPriority.Observe,
            BaselineRecoveryDisposition.ManualDependencyReview,
            "These boot values can alter Hyper-V, VBS, Credential Guard, WSL, Sandbox, and anti-cheat behavior; they are not a universal gaming preset.",
            "Resolve feature and policy dependencies before changing the BCD state, then benchmark the reviewed baseline with restart-separated captures.",
            futureTransactionalRecoveryEligible: false);
        AddBootGroup(input, candidates,
            "baseline.boot.exploit-mitigation",
            "Security",
            "BCD exploit-mitigation override",
            ExploitMitigationElements,
            BaselineRecoveryPriority.Observe,
            BaselineRecoveryDisposition.ManualDependencyReview,
            "An explicit NX policy is a security/compatibility choice and cannot be treated as a silent performance cleanup.",
            "Keep the value visible in Security Trade-offs and require dependency review plus exact rollback before any change.",
            futureTransactionalRecoveryEligible: false);
        // Relies on the TdrPolicy check at the top of this method, since AddTdr compares that
        // string without a null guard.
        AddTdr(input, candidates);
        AddSystemResponsiveness(input, candidates);
        AddGlobalTimerResolutionRequests(input, candidates);
        // The mouse and keyboard queues share one classifier. Only the Id, the title and the pair
        // of value and read status differ between the two calls.
        AddInputQueue(candidates,
            "baseline.input.mouse-queue",
            "Mouse class input queue",
            input.MouseDataQueueSize,
            input.MouseDataQueueReadStatus);
        AddInputQueue(candidates,
            "baseline.input.keyboard-queue",
            "Keyboard class input queue",
            input.KeyboardDataQueueSize,
            input.KeyboardDataQueueReadStatus);
        // The service-host threshold and the kernel mitigation values both use the same
        // completeness rule that the Status expression checks below.
        AddSvcHostSplitThreshold(input, candidates);
        AddKernelMitigationOverrides(input, candidates);

        // Sorts by priority rank (Urgent 0, Recommended 1, Observe 2, None 3), then category, then
        // Id, all ordinal, so the output order is deterministic. Because Ids are distinct, the
        // last key breaks every tie. For example, an Urgent Security item precedes a Recommended
        // Boot item, and between two Observe items, Input sorts before Security.
        var ordered = candidates
            .OrderBy(item => PriorityOrder(item.Priority))
            .ThenBy(item => item.Category, StringComparer.Ordinal)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .ToArray();
        // Drops only NoAction items, which come only from OsManaged, and numbers the rest.
        // Select's index is taken after the Where, so Order runs 1, 2, 3 without gaps. With three
        // actionable items and twelve OS-managed ones, the plan has Orders 1 to 3 in priority
        // order.
        var recoveryPlan = ordered.Where(item => item.Disposition != BaselineRecoveryDisposition.NoAction)
            .Select((item, index) => new BaselineRecoveryStep
            {
                Order = index + 1,
                ItemId = item.Id,
                Priority = item.Priority,
                Disposition = item.Disposition,
                RecoveryIntent = item.ProposedRecovery,
                RequiresRestart = item.RequiresRestart,
                FutureTransactionalRecoveryEligible = item.FutureTransactionalRecoveryEligible
            })
            .ToArray();
        // All three counts use the full ordered array. benchmarkGateCount counts items, so each
        // input queue and a benchmark-gated SystemResponsiveness value each add one.
        var urgentCount = ordered.Count(item => item.Priority == BaselineRecoveryPriority.Urgent);
        var recommendedCount = ordered.Count(item => item.Priority == BaselineRecoveryPriority.Recommended);
        var benchmarkGateCount = ordered.Count(item =>
            item.Disposition == BaselineRecoveryDisposition.BenchmarkAgainstOsManaged);
        // Succeeded requires the raw audit flag plus a complete read for every tracked registry
        // value, where complete means Acquired with a value or Absent without one. A null
        // SystemResponsiveness status skips that one check. Any other combination, such as
        // Acquired with no value, yields Partial while the item list stays full. StateCounts and
        // PriorityCounts list every enum member, including zero counts, keyed by member name.
        return new BaselineIntegrityReport
        {
            Status = input.RawAuditComplete
                && (!input.SystemResponsivenessReadStatus.HasValue
                    || InputQueueReadComplete(input.SystemResponsiveness, input.SystemResponsivenessReadStatus.Value))
                && InputQueueReadComplete(input.MouseDataQueueSize, input.MouseDataQueueReadStatus)
                && InputQueueReadComplete(input.KeyboardDataQueueSize, input.KeyboardDataQueueReadStatus)
                && InputQueueReadComplete(input.SvcHostSplitThresholdInKb, input.SvcHostSplitThresholdReadStatus)
                && InputQueueReadComplete(input.FeatureSettingsOverride, input.FeatureSettingsOverrideReadStatus)
                && InputQueueReadComplete(input.FeatureSettingsOverrideMask, input.FeatureSettingsOverrideMaskReadStatus)
                && ((input.DisableExceptionChainValidationReadStatus == InputQueueReadStatus.Acquired
                        && input.DisableExceptionChainValidation.HasValue)
                    || (input.DisableExceptionChainValidationReadStatus == InputQueueReadStatus.Absent
                        && !input.DisableExceptionChainValidation.HasValue))
                ? "Succeeded" : "Partial",
            Summary = $"Detected {urgentCount} urgent recovery candidate(s), {recommendedCount} recommended cleanup candidate(s), and {benchmarkGateCount} benchmark-gated override group(s).",
            Items = ordered,
            ProposedRecoveryPlan = recoveryPlan,
            StateCounts = Enum.GetValues<BaselineControlState>().ToDictionary(
                value => value.ToString(),
                value => ordered.Count(item => item.State == value),
                StringComparer.Ordinal),
            PriorityCounts = Enum.GetValues<BaselineRecoveryPriority>().ToDictionary(
                value => value.ToString(),
                value => ordered.Count(item => item.Priority == value),
                StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Any enabled element marks the group as weakening protection. For example, testsigning=Yes
    /// with nointegritychecks=No gives Customized and Urgent, while present but disabled values
    /// only give OverrideRemains and Recommended. In every case the disposition is manual review
    /// and the item is not eligible for transactional recovery.
    /// </summary>
    private static void AddCodeIntegrity(
        BaselineIntegrityInput input,
        ICollection<BaselineIntegrityItem> items)
    {
        // An empty selection means none of the three code-integrity elements appears in the
        // capture, which yields the placeholder under the same Id.
        var settings = SelectBootSettings(input.BootConfiguration, CodeIntegrityElements);
        if (settings.Count == 0)
        {
            items.Add(OsManaged("baseline.boot.code-integrity", "Security", "BCD code-integrity overrides"));
            return;
        }

        var weakens = settings.Any(setting => IsEnabled(setting.Value));
        items.Add(new BaselineIntegrityItem
        {
            Id = "baseline.boot.code-integrity",
            Category = "Security",
            Title = "BCD code-integrity overrides",
            DetectedValue = FormatSettings(settings),
            State = weakens ? BaselineControlState.Customized : BaselineControlState.OverrideRemains,
            Priority = weakens ? BaselineRecoveryPriority.Urgent : BaselineRecoveryPriority.Recommended,
            Disposition = BaselineRecoveryDisposition.ManualDependencyReview,
            Assessment = weakens
                ? "One or more boot settings weaken driver-signature, integrity, or early-launch protection. A modified driver may depend on this state."
                : "Redundant explicit code-integrity values remain in BCD even though they do not currently request a weakened state.",
            ProposedRecovery = "Identify any unsigned or modified driver dependency, preserve the exact BCD state, remove only the reviewed override elements, restart, and verify driver and anti-cheat compatibility.",
            RequiresRestart = true,
            FutureTransactionalRecoveryEligible = false,
            Evidence =
            [
                "Supplied archived custom-NIC guide requires testsigning and nointegritychecks, which makes the dependency explicit.",
                "MOLDS policy: security/performance trade-offs must never be silently included in a normal profile."
            ]
        });
    }

    private static void AddProcessorLimits(
        BaselineIntegrityInput input,
        ICollection<BaselineIntegrityItem> items)
    {
        var settings = SelectBootSettings(input.BootConfiguration, ProcessorLimitElements);
        if (settings.Count == 0)
        {
            items.Add(OsManaged("baseline.boot.processor-limit", "Boot", "BCD processor limits"));
            return;
        }

        // onecpu counts as a limit only when its value passes IsEnabled. The lookup ignores case
        // because SelectBootSettings returns an OrdinalIgnoreCase dictionary.
        var oneCpu = settings.TryGetValue("onecpu", out var oneCpuValue) && IsEnabled(oneCpuValue);
        // TryParse leaves processorCount at 0 when numproc is missing or not an integer, and
        // numProc then stays false, so that zero is never compared against the detected count.
        var processorCount = 0;
        var numProc = settings.TryGetValue("numproc", out var numProcValue)
            && int.TryParse(numProcValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out processorCount);
        var logical = input.LogicalProcessorCount;
        // A limit needs a positive detected count to compare against. With 8 logical processors,
        // numproc=4 is limited and Urgent, and numproc=8 is an explicit match and Recommended.
        // numproc=16 or an unparsable value falls to the cannot-compare text, also Recommended.
        var limited = oneCpu || (numProc && logical.HasValue && logical.Value > 0 && processorCount < logical.Value);
        var explicitMatchingCount = !oneCpu && numProc && logical.HasValue
            && logical.Value > 0
            && processorCount == logical.Value;
        var priority = limited ? BaselineRecoveryPriority.Urgent : BaselineRecoveryPriority.Recommended;
        var assessment = limited
            ? "The explicit BCD processor limit is below the detected logical-processor count and can prevent Windows and games from using the complete processor topology."
            : explicitMatchingCount
                ? "The explicit numproc value matches the currently detected logical-processor count, so it does not add performance and can become an accidental limit after a topology or firmware change."
                : "An explicit processor-count override is present. Its effective impact cannot be ranked because the detected topology or value could not be compared reliably.";
        // State and disposition do not depend on the comparison: every present processor override
        // is Customized and proposed for restore after a restart.
        items.Add(new BaselineIntegrityItem
        {
            Id = "baseline.boot.processor-limit",
            Category = "Boot",
            Title = "BCD processor limits",
            DetectedValue = FormatSettings(settings),
            State = BaselineControlState.Customized,
            Priority = priority,
            Disposition = BaselineRecoveryDisposition.RestoreOsManagedState,
            Assessment = assessment,
            ProposedRecovery = "Remove the explicit limit only after snapshotting the complete tracked BCD state, then restart and verify the visible logical-processor count.",
            RequiresRestart = true,
            FutureTransactionalRecoveryEligible = true,
            Evidence =
            [
                "Read-only BCDEdit allowlist capture.",
                logical.HasValue && logical.Value > 0
                    ? "Detected logical processors: " + logical.Value.ToString(CultureInfo.InvariantCulture) + "."
                    : "The logical-processor count was unavailable, so the override is treated conservatively."
            ]
        });
    }

    /// <summary>
    /// Shared classifier for groups whose priority, disposition and eligibility are fixed by the
    /// caller, not derived from the values found. The presence of any listed element is enough to
    /// mark the group Customized, and every such item requires a restart.
    /// </summary>
    private static void AddBootGroup(
        BaselineIntegrityInput input,
        ICollection<BaselineIntegrityItem> items,
        string id,
        string category,
        string title,
        IReadOnlyList<string> names,
        BaselineRecoveryPriority priority,
        BaselineRecoveryDisposition disposition,
        string assessment,
        string proposedRecovery,
        bool futureTransactionalRecoveryEligible)
    {
        var settings = SelectBootSettings(input.BootConfiguration, names);
        if (settings.Count == 0)
        {
            items.Add(OsManaged(id, category, title));
            return;
        }

        items.Add(new BaselineIntegrityItem
        {
            Id = id,
            Category = category,
            Title = title,
            DetectedValue = FormatSettings(settings),
            State = BaselineControlState.Customized,
            Priority = priority,
            Disposition = disposition,
            Assessment = assessment,
            ProposedRecovery = proposedRecovery,
            RequiresRestart = true,
            FutureTransactionalRecoveryEligible = futureTransactionalRecoveryEligible,
            Evidence =
            [
                "Read-only BCDEdit allowlist capture.",
                "Supplied tweak guides and debunking notes require these settings to be evaluated as bundles rather than universal defaults."
            ]
        });
    }

    private static void AddTdr(
        BaselineIntegrityInput input,
        ICollection<BaselineIntegrityItem> items)
    {
        // Only WindowsDefault with no captured TDR values counts as OS-managed. WindowsDefault
        // with values falls through to the generic branch and becomes OverrideRemains, Recommended
        // and restorable.
        if (input.TdrPolicy.Equals("WindowsDefault", StringComparison.Ordinal)
            && input.TdrValues.Count == 0)
        {
            items.Add(OsManaged("baseline.gpu.tdr", "GPU", "GPU timeout detection and recovery"));
            return;
        }

        // Contradictory and diagnostic TDR policies are reviewed manually instead of
        // following the generic restore rule below.
        if (input.TdrPolicy is "Unknown" or "UnimplementedVgaRecovery" or "BugcheckOnTimeout")
        {
            // Unknown maps to state Unknown, BugcheckOnTimeout to Customized and Urgent, and
            // UnimplementedVgaRecovery to OverrideRemains and Observe. None of the three needs a
            // restart or is eligible for transactional recovery.
            var contradictory = input.TdrPolicy == "Unknown";
            var bugcheckOnTimeout = input.TdrPolicy == "BugcheckOnTimeout";
            items.Add(new BaselineIntegrityItem
            {
                Id = "baseline.gpu.tdr",
                Category = "GPU",
                Title = "GPU timeout detection and recovery",
                DetectedValue = input.TdrValues.Count == 0 ? input.TdrPolicy : input.TdrPolicy + "; " + FormatSettings(input.TdrValues),
                State = contradictory ? BaselineControlState.Unknown
                    : bugcheckOnTimeout ? BaselineControlState.Customized : BaselineControlState.OverrideRemains,
                Priority = bugcheckOnTimeout ? BaselineRecoveryPriority.Urgent : BaselineRecoveryPriority.Observe,
                Disposition = BaselineRecoveryDisposition.ManualDependencyReview,
                Assessment = contradictory
                    ? "The acquired TDR policy is incomplete, unsupported or contradictory. Neither effective recovery behavior nor a removable override is established."
                    : bugcheckOnTimeout
                        ? "TdrLevel1 requests a bugcheck on a detected GPU timeout. This driver-diagnostic behavior does not enable ordinary timeout recovery or demonstrate a performance benefit."
                        : "TdrLevel2 requests recover-to-VGA behavior, which Microsoft documents as not implemented. This is a customized diagnostic selection, not established supported recovery.",
                ProposedRecovery = contradictory
                    ? "Acquire complete, consistent typed TDR observations before reviewing dependencies or planning recovery. No original, default, removal or automatic restoration is inferred."
                    : "Review the exact acquired driver-diagnostic configuration and dependencies manually. Any future change requires a separate verified original and recovery contract; no automatic cleanup or default is inferred.",
                RequiresRestart = false,
                FutureTransactionalRecoveryEligible = false,
                Evidence =
                [
                    "Read-only GraphicsDrivers allowlist capture.",
                    "https://learn.microsoft.com/windows-hardware/drivers/display/tdr-registry-keys"
                ]
            });
            return;
        }

        // Any policy outside the special names reaches here, matched ordinally and
        // case-sensitively. Only ExplicitlyDisabled is Urgent. Every other string is treated as an
        // explicit override to restore, and DetectedValue appends '; ' and the formatted pairs
        // when values exist.
        var disabled = input.TdrPolicy.Equals("ExplicitlyDisabled", StringComparison.Ordinal);
        items.Add(new BaselineIntegrityItem
        {
            Id = "baseline.gpu.tdr",
            Category = "GPU",
            Title = "GPU timeout detection and recovery",
            DetectedValue = input.TdrValues.Count == 0 ? input.TdrPolicy : input.TdrPolicy + "; " + FormatSettings(input.TdrValues),
            State = disabled ? BaselineControlState.Customized : BaselineControlState.OverrideRemains,
            Priority = disabled ? BaselineRecoveryPriority.Urgent : BaselineRecoveryPriority.Recommended,
            Disposition = BaselineRecoveryDisposition.RestoreOsManagedState,
            Assessment = disabled
                ? "TDR recovery is explicitly disabled. This can turn a recoverable GPU timeout into a frozen session and is not a demonstrated rendering-latency optimization."
                : "Explicit TDR delay or debug values change GPU hang recovery and must not be inherited blindly from a tweak pack.",
            ProposedRecovery = "Snapshot every tracked GraphicsDrivers value, remove only the explicit TDR overrides, restart, and stress-test the GPU before exposing an automatic recovery action.",
            RequiresRestart = true,
            FutureTransactionalRecoveryEligible = true,
            Evidence =
            [
                "Read-only GraphicsDrivers allowlist capture.",
                "Supplied tweak-source audit classifies disabling TDR as a stability risk rather than a latency optimization."
            ]
        });
    }

    /// <summary>
    /// Classifies the MMCSS value in a fixed order: incomplete read first, then absent value, then
    /// the range and multiple-of-ten rules, with 100 handled separately.
    /// </summary>
    private static void AddSystemResponsiveness(
        BaselineIntegrityInput input,
        ICollection<BaselineIntegrityItem> items)
    {
        // A null read status means no status was supplied, so only a supplied status that is not a
        // complete read produces the Unknown item. Absent with no value and a null status with no
        // value both reach the OS-managed case below.
        if (input.SystemResponsivenessReadStatus is { } status && !InputQueueReadComplete(input.SystemResponsiveness, status))
        {
            items.Add(new BaselineIntegrityItem
            {
                Id = "baseline.scheduler.system-responsiveness",
                Category = "Scheduler",
                Title = "MMCSS SystemResponsiveness",
                DetectedValue = $"ReadStatus={status}; scalar={input.SystemResponsiveness?.ToString(CultureInfo.InvariantCulture) ?? "not observed"}",
                State = BaselineControlState.Unknown,
                Priority = BaselineRecoveryPriority.Observe,
                Disposition = BaselineRecoveryDisposition.ManualDependencyReview,
                Assessment = "SystemResponsiveness acquisition is incomplete, unsupported or inconsistent. A missing scalar is not acquired absence; no effective reservation or removable override is established.",
                ProposedRecovery = "Acquire complete, consistent typed SystemResponsiveness observations and review dependencies before planning any change. No default, exact original, removal or automatic restoration is inferred.",
                RequiresRestart = false,
                FutureTransactionalRecoveryEligible = false,
                Evidence =
                [
                    "Existing MOLDS typed MMCSS acquisition and assessment boundary.",
                    "https://learn.microsoft.com/windows/win32/procthread/multimedia-class-scheduler-service"
                ]
            });
            return;
        }

        if (input.SystemResponsiveness is not { } value)
        {
            items.Add(OsManaged("baseline.scheduler.system-responsiveness", "Scheduler", "MMCSS SystemResponsiveness"));
            return;
        }

        // Only exactly 20 counts as not customized. It still yields an OverrideRemains item rather
        // than OS-managed, because the value is explicitly present.
        var customized = value != 20;
        var priority = value is >= 10 and <= 100 && value % 10 is 0
            ? (value == 20 ? BaselineRecoveryPriority.Observe : BaselineRecoveryPriority.Observe)
            : BaselineRecoveryPriority.Recommended;
        var disposition = value is >= 10 and <= 100 && value % 10 is 0
            ? (value == 20
                ? BaselineRecoveryDisposition.RemoveOverride
                : BaselineRecoveryDisposition.RemoveOverride)
            : BaselineRecoveryDisposition.RemoveOverride;
        // 100 overrides the range-based result and becomes Urgent with a restore disposition, even
        // though it is an accepted multiple of ten.
        if (value is 100)
        {
            priority = BaselineRecoveryPriority.Urgent;
            disposition = BaselineRecoveryDisposition.RestoreOsManagedState;
        }
        // Text is chosen in this order: 100 first, then out-of-range values such as 0 or 150, then
        // in-range values that are not multiples of ten such as 35, then 20, then the remaining
        // accepted values.
        var assessment = value == 100
            ? "A value of 100 disables MMCSS and is not a zero-background-reservation gaming preset."
            : value is < 10 or > 100 || value % 10 is not 0
                ? "The " + (value is < 10 or > 100 ? "configured value is outside the effective accepted range and is treated as 20, so the apparent tweak is not the effective state."
                    : "configured value is rounded down to a multiple of ten, so the written value is not the effective value.")
                : value == 20
                    ? "The explicit value matches the normal effective baseline and is redundant unless a policy owner requires it."
                    : "The value is accepted, but its benefit is workload-dependent and must be compared with the OS-managed baseline.";
        // Only accepted values other than 20 and 100, such as 10, 30 or 90, are benchmark-gated.
        // This disposition also switches the proposed recovery text and clears transactional
        // eligibility.
        if (value is >= 10 and <= 100 && value % 10 is 0 && value != 20 && value != 100)
        {
            disposition = BaselineRecoveryDisposition.BenchmarkAgainstOsManaged;
        }

        // Traced outcomes: 20 gives OverrideRemains, Observe and RemoveOverride, and 50 gives
        // Customized, Observe and BenchmarkAgainstOsManaged. 35 or 0 give Customized, Recommended
        // and RemoveOverride, and 100 gives Customized, Urgent and RestoreOsManagedState.
        items.Add(new BaselineIntegrityItem
        {
            Id = "baseline.scheduler.system-responsiveness",
            Category = "Scheduler",
            Title = "MMCSS SystemResponsiveness",
            DetectedValue = value.ToString(CultureInfo.InvariantCulture),
            State = customized ? BaselineControlState.Customized : BaselineControlState.OverrideRemains,
            Priority = priority,
            Disposition = disposition,
            Assessment = assessment,
            ProposedRecovery = disposition == BaselineRecoveryDisposition.BenchmarkAgainstOsManaged
                ? "Run restart-separated baseline/candidate captures; retain the explicit value only after a repeatable improvement."
                : "Preserve the exact Registry value state, remove the explicit override, and verify the effective MMCSS state after restart.",
            RequiresRestart = true,
            FutureTransactionalRecoveryEligible = disposition != BaselineRecoveryDisposition.BenchmarkAgainstOsManaged,
            Evidence =
            [
                "Existing MOLDS performance assessment rules for MMCSS clamping and disable semantics.",
                "Supplied tweak guides independently flag common SystemResponsiveness=0 claims as misleading."
            ]
        });
    }

    private static void AddGlobalTimerResolutionRequests(
        BaselineIntegrityInput input,
        ICollection<BaselineIntegrityItem> items)
    {
        // Presence alone decides. Any value, including 0, yields a Customized, Recommended item
        // proposing removal, and null yields the OS-managed placeholder.
        if (input.GlobalTimerResolutionRequests is not { } value)
        {
            items.Add(OsManaged("baseline.timers.global-resolution-requests", "Timers", "GlobalTimerResolutionRequests override"));
            return;
        }

        items.Add(new BaselineIntegrityItem
        {
            Id = "baseline.timers.global-resolution-requests",
            Category = "Timers",
            Title = "GlobalTimerResolutionRequests override",
            DetectedValue = value.ToString(CultureInfo.InvariantCulture),
            State = BaselineControlState.Customized,
            Priority = BaselineRecoveryPriority.Recommended,
            Disposition = BaselineRecoveryDisposition.RemoveOverride,
            Assessment = "The explicit Registry value is repeatedly copied by tweak packs, while the supplied recent guide classifies it as placebo. It is not a measured timer request from a workload.",
            ProposedRecovery = "Snapshot and remove the explicit Registry value, then measure timer behavior through the actual game or latency tool rather than a global Registry claim.",
            FutureTransactionalRecoveryEligible = true,
            Evidence =
            [
                "Supplied 2026 Tweak Zone resources explicitly classify GlobalTimerResolutionRequests=1 as placebo."
            ]
        });
    }

    /// <summary>
    /// There are three outcomes from the pair of value and read status. Absent with no value is
    /// OS-managed, any other status or a missing value is Unknown with no change proposed, and
    /// Acquired with a value is Customized and benchmark-gated. Absent paired with a value is
    /// inconsistent and lands in the Unknown branch.
    /// </summary>
    private static void AddInputQueue(
        ICollection<BaselineIntegrityItem> items,
        string id,
        string title,
        uint? value,
        InputQueueReadStatus readStatus)
    {
        if (readStatus == InputQueueReadStatus.Absent && value is null)
        {
            items.Add(OsManaged(id, "Input", title));
            return;
        }

        if (readStatus != InputQueueReadStatus.Acquired || value is null)
        {
            items.Add(new BaselineIntegrityItem
            {
                Id = id,
                Category = "Input",
                Title = title,
                DetectedValue = $"Unknown ({readStatus})",
                State = BaselineControlState.Unknown,
                Priority = BaselineRecoveryPriority.Observe,
                Disposition = BaselineRecoveryDisposition.ManualDependencyReview,
                Assessment = "The allowlisted queue value was not acquired as a complete DWORD or confirmed absent. Unknown data does not prove OS-managed state.",
                ProposedRecovery = "Resolve the read or type failure before making a configuration or recovery decision; no mutation is proposed.",
                FutureTransactionalRecoveryEligible = false
            });
            return;
        }

        // The number itself is never judged: any acquired size, large or small, gets the same
        // Observe priority and benchmark disposition.
        items.Add(new BaselineIntegrityItem
        {
            Id = id,
            Category = "Input",
            Title = title,
            DetectedValue = value.Value.ToString(CultureInfo.InvariantCulture),
            State = BaselineControlState.Customized,
            Priority = BaselineRecoveryPriority.Observe,
            Disposition = BaselineRecoveryDisposition.BenchmarkAgainstOsManaged,
            Assessment = "An explicit class-driver queue capacity is configured. Its number alone establishes neither the active driver capacity, a universal default, nor an input-latency improvement.",
            ProposedRecovery = "Retain for conditional Input Lab review: compare event loss, scheduling delay, CPU load and latency under the actual input workload. Any future change requires a separate exact-state recovery contract and driver activation verification.",
            FutureTransactionalRecoveryEligible = false,
            Evidence =
            [
                "Microsoft class-driver documentation describes MouseDataQueueSize as capacity in events and nonpaged-buffer allocation, not a universal latency recommendation.",
                "Historical recipes and negative reports use competing sizes; they do not establish a current universal default or measured benefit."
            ]
        });
    }

    /// <summary>
    /// Shared completeness rule, also used for SystemResponsiveness, the service-host threshold and
    /// the feature-setting values: value and status must agree. Acquired with 0 is complete, but
    /// Absent with 0, Acquired with null, or any other status is not.
    /// </summary>
    private static bool InputQueueReadComplete(uint? value, InputQueueReadStatus status) =>
        (status == InputQueueReadStatus.Acquired && value is not null)
        || (status == InputQueueReadStatus.Absent && value is null);

    /// <summary>
    /// Even a complete read with a value stays Unknown with manual review, since the stored number
    /// is never compared with anything. Only confirmed absence yields OS-managed.
    /// </summary>
    private static void AddSvcHostSplitThreshold(
        BaselineIntegrityInput input,
        ICollection<BaselineIntegrityItem> items)
    {
        // The completeness check must run first, because a null value alone cannot tell confirmed
        // absence from a failed read.
        if (!InputQueueReadComplete(input.SvcHostSplitThresholdInKb, input.SvcHostSplitThresholdReadStatus))
        {
            items.Add(new BaselineIntegrityItem
            {
                Id = "baseline.services.svchost-split-threshold",
                Category = "Services",
                Title = "SvcHost split threshold",
                DetectedValue = "Not observed",
                State = BaselineControlState.Unknown,
                Priority = BaselineRecoveryPriority.Observe,
                Disposition = BaselineRecoveryDisposition.ManualDependencyReview,
                Assessment = "Acquisition did not establish a DWORD value or confirmed absence. Legacy scalar material alone cannot establish its type or completeness.",
                ProposedRecovery = "Read the selected value with complete names and type information; do not delete or reset it from missing or failed evidence.",
                FutureTransactionalRecoveryEligible = false,
                Evidence =
                [
                    "Missing, invalid and unavailable acquisition states are distinct from confirmed value absence."
                ]
            });
            return;
        }

        if (input.SvcHostSplitThresholdInKb is not { } value)
        {
            items.Add(OsManaged("baseline.services.svchost-split-threshold", "Services", "SvcHost split threshold"));
            return;
        }

        items.Add(new BaselineIntegrityItem
        {
            Id = "baseline.services.svchost-split-threshold",
            Category = "Services",
            Title = "SvcHost split threshold",
            DetectedValue = value.ToString(CultureInfo.InvariantCulture) + " KB",
            State = BaselineControlState.Unknown,
            Priority = BaselineRecoveryPriority.Observe,
            Disposition = BaselineRecoveryDisposition.ManualDependencyReview,
            Assessment = "The stored service-host grouping preference does not establish effective grouping on this build or whether it comes from an OEM, default or tweak pack.",
            ProposedRecovery = "Record the operating-system build and service layout, compare against a clean installation of the same build, and never delete this value solely because it exists.",
            FutureTransactionalRecoveryEligible = false,
            Evidence =
            [
                "MOLDS rule: absence, default, and custom state must not be guessed from a single Registry read."
            ]
        });
    }

    /// <summary>
    /// Collects every value that is present regardless of its read status, then decides. With
    /// nothing present, OS-managed requires all three statuses to be Absent, and anything else is
    /// Unknown. With something present, only an acquired true DisableExceptionChainValidation makes
    /// the state Customized.
    /// </summary>
    private static void AddKernelMitigationOverrides(
        BaselineIntegrityInput input,
        ICollection<BaselineIntegrityItem> items)
    {
        var present = new List<string>();
        if (input.FeatureSettingsOverride is { } featureSettings)
        {
            present.Add("FeatureSettingsOverride=" + featureSettings.ToString(CultureInfo.InvariantCulture));
        }
        if (input.FeatureSettingsOverrideMask is { } featureMask)
        {
            present.Add("FeatureSettingsOverrideMask=" + featureMask.ToString(CultureInfo.InvariantCulture));
        }
        if (input.DisableExceptionChainValidation is { } exceptionChainValidation)
        {
            // The flag is rendered as 1 or 0 to match the numeric form of the other two entries in
            // the joined text.
            present.Add($"DisableExceptionChainValidation={(exceptionChainValidation ? 1 : 0)}");
        }
        if (present.Count == 0)
        {
            if (input.FeatureSettingsOverrideReadStatus == InputQueueReadStatus.Absent
                && input.FeatureSettingsOverrideMaskReadStatus == InputQueueReadStatus.Absent
                && input.DisableExceptionChainValidationReadStatus == InputQueueReadStatus.Absent)
            {
                items.Add(OsManaged("baseline.security.kernel-mitigations", "Security", "Kernel mitigation overrides"));
            }
            else
            {
                items.Add(new BaselineIntegrityItem
                {
                    Id = "baseline.security.kernel-mitigations",
                    Category = "Security",
                    Title = "Kernel mitigation overrides",
                    DetectedValue = "Tracked policy acquisition is incomplete",
                    State = BaselineControlState.Unknown,
                    Priority = BaselineRecoveryPriority.Observe,
                    Disposition = BaselineRecoveryDisposition.ManualDependencyReview,
                    Assessment = "Missing or invalid reads do not demonstrate absent policy values or effective protection.",
                    ProposedRecovery = "Obtain complete typed observations before interpreting this policy; no cleanup or recovery is authorized.",
                    FutureTransactionalRecoveryEligible = false
                });
            }
            return;
        }

        // Example: FeatureSettingsOverride=0 and FeatureSettingsOverrideMask=3 with
        // DisableExceptionChainValidation absent give state Unknown. Adding an acquired true flag
        // turns the state Customized, while priority stays Observe in both cases.
        var exceptionChainValidationDisablesProtection =
            input.DisableExceptionChainValidationReadStatus == InputQueueReadStatus.Acquired
            && input.DisableExceptionChainValidation == true;
        items.Add(new BaselineIntegrityItem
        {
            Id = "baseline.security.kernel-mitigations",
            Category = "Security",
            Title = "Kernel mitigation overrides",
            DetectedValue = string.Join(", ", present),
            State = exceptionChainValidationDisablesProtection
                ? BaselineControlState.Customized
                : BaselineControlState.Unknown,
            Priority = BaselineRecoveryPriority.Observe,
            Disposition = BaselineRecoveryDisposition.ManualDependencyReview,
            Assessment = exceptionChainValidationDisablesProtection
                ? "DisableExceptionChainValidation requests disabled exception-chain validation, separate from CPU mitigation policy. These stored values express policy intent, not effective protection or a measured gaming gain."
                : "These stored values express policy intent, not effective protection. Mask 3 accompanies both enabled and disabled CPU configurations. Zero values do not establish defaults or redundancy; CPU, Windows, microcode and runtime verification remain necessary.",
            ProposedRecovery = "Preserve all observed values and obtain an authoritative effective-protection assessment. Any later change requires dependency review, exact originals and ownership; neither zero nor value presence authorizes removal.",
            RequiresRestart = true,
            FutureTransactionalRecoveryEligible = false,
            Evidence =
            [
                "Existing MOLDS post-tweak audit and performance assessment security boundary.",
                "https://support.microsoft.com/en-us/help/4073119"
            ]
        });
    }

    /// <summary>
    /// Placeholder used whenever a probe finds no tracked override. Its None priority sorts last,
    /// and its NoAction disposition keeps it out of the recovery plan.
    /// </summary>
    private static BaselineIntegrityItem OsManaged(string id, string category, string title) => new()
    {
        Id = id,
        Category = category,
        Title = title,
        DetectedValue = "No tracked explicit override",
        State = BaselineControlState.OsManaged,
        Priority = BaselineRecoveryPriority.None,
        Disposition = BaselineRecoveryDisposition.NoAction,
        Assessment = "No tracked explicit override was detected by the current allowlisted probe.",
        ProposedRecovery = "No recovery action is proposed.",
        FutureTransactionalRecoveryEligible = false
    };

    /// <summary>
    /// Keeps the listed names that the source contains and copies their values under the listed
    /// spelling. Matching uses the source's own comparer, while the returned dictionary ignores
    /// case, so later lookups such as onecpu match regardless of case.
    /// </summary>
    private static IReadOnlyDictionary<string, string> SelectBootSettings(
        IReadOnlyDictionary<string, string> source,
        IReadOnlyList<string> names) => names.Where(source.ContainsKey)
            .ToDictionary(name => name, name => source[name], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// After trimming, '1' or yes, on, true, enable and enabled in any case count as enabled.
    /// Everything else, such as '0', 'No' or 'off', counts as not enabled. '1' is compared exactly,
    /// so ' 1 ' passes only because of the trim.
    /// </summary>
    private static bool IsEnabled(string value)
    {
        var normalized = value.Trim();
        return normalized == "1"
            || normalized.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("on", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("enable", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("enabled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Renders each pair as name=value and joins them with ', ' in enumeration order, for example
    /// numproc=4 and onecpu=Yes become 'numproc=4, onecpu=Yes'. Used for both boot settings and TDR
    /// values.
    /// </summary>
    private static string FormatSettings(IEnumerable<KeyValuePair<string, string>> settings) =>
        string.Join(", ", settings.Select(pair => pair.Key + "=" + pair.Value));

    /// <summary>
    /// Maps priorities to sort ranks. Any value outside the four named members ranks 4, after None.
    /// </summary>
    private static int PriorityOrder(BaselineRecoveryPriority priority) => priority switch
    {
        BaselineRecoveryPriority.Urgent => 0,
        BaselineRecoveryPriority.Recommended => 1,
        BaselineRecoveryPriority.Observe => 2,
        BaselineRecoveryPriority.None => 3,
        _ => 4
    };
}
