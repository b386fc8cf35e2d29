/*
 * Builds the fixed set of baseline recovery tweaks. Two are BCD reviews that receive lists of
 * element names, and three are Registry override tweaks that receive declared key and value
 * targets. Every factory starts from the shared Metadata defaults and then adjusts them. Find maps
 * a short alias to its full id and then searches a freshly built list. SystemResponsiveness alone
 * gets a custom detection function, which classifies its single DWord value.
 */
using System.Globalization;
using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recovery;

[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsBaselineRecoveryCatalog
{
    public const string BootMemoryPolicyId = "recovery.baseline.boot-memory-policy";
    public const string ProcessorLimitId = "recovery.baseline.processor-limit";
    public const string GpuTdrId = "recovery.baseline.gpu-tdr";
    public const string SystemResponsivenessId = "recovery.baseline.system-responsiveness";
    public const string InputQueuesId = "recovery.baseline.input-queues";
    private const string GraphicsDriversPath = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    private const string MultimediaSystemProfilePath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string MouseClassParametersPath = @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters";
    private const string KeyboardClassParametersPath = @"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters";
    /// <summary>
    /// Each tweak's metadata cites these strings as evidence, and the BCD tweaks add
    /// ResearchOpportunity.
    /// </summary>
    private const string AllowlistEvidence = "MOLDS v0.22 baseline-integrity audit allowlist.";
    private const string RecoveryGate = "Exact-state backup, post-apply verification, and reverse-order rollback are mandatory.";
    private const string ResearchOpportunity = "Read-only research opportunity; BCD entry identity, complete originals and recovery ownership remain unqualified.";

    /// <summary>
    /// New instances are built on every call, always in this order.
    /// </summary>
    public IReadOnlyList<ITweak> CreateAll() => [CreateBootMemoryPolicy(), CreateProcessorLimit(), CreateGpuTdr(), CreateSystemResponsiveness(), CreateInputQueues()];
    public ITweak? Find(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var canonical = ResolveAlias(id);
        // Builds all five tweaks on each lookup and returns null when no id matches.
        return CreateAll().FirstOrDefault(tweak => tweak.Metadata.Id.Equals(canonical, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Aliases match case-insensitively, so "GPU-TDR" maps to GpuTdrId. Any other input is returned
    /// unchanged, for example a full id, which Find then compares case-insensitively.
    /// </summary>
    public static string ResolveAlias(string id) => id.ToLowerInvariant() switch
    {
        "boot-memory-policy" => BootMemoryPolicyId,
        "processor-limit" => ProcessorLimitId,
        "gpu-tdr" => GpuTdrId,
        "system-responsiveness" => SystemResponsivenessId,
        "input-queues" => InputQueuesId,
        _ => id
    };

    /// <summary>
    /// Overrides the default Simple reversibility and description, and appends the research note to
    /// the evidence.
    /// </summary>
    private static ITweak CreateBootMemoryPolicy() => new BcdOverrideRecoveryTweak(Metadata(BootMemoryPolicyId,
        "Restore OS-managed BCD memory policy", "Removes only tracked generic memory-policy overrides after exact-state backup.", true) with
        {
            Reversibility = Reversibility.ComplexRecovery,
            Description = "Read-only review of tracked BCD memory-policy overrides. Automatic removal requires qualified entry identity, originals and recovery ownership.",
            Evidence = [AllowlistEvidence, RecoveryGate, ResearchOpportunity]
        }, ["truncatememory", "removememory", "firstmegabytepolicy", "nolowmem", "pae"]);

    private static ITweak CreateProcessorLimit() => new BcdOverrideRecoveryTweak(Metadata(ProcessorLimitId,
        "Remove explicit BCD processor limits", "Removes numproc and onecpu overrides so Windows can manage the detected topology.", true) with
        {
            Reversibility = Reversibility.ComplexRecovery,
            Description = "Read-only review of explicit BCD processor limits. Automatic removal requires qualified entry identity, originals and recovery ownership.",
            Evidence = [AllowlistEvidence, RecoveryGate, ResearchOpportunity]
        }, ["numproc", "onecpu"]);

    /// <summary>
    /// Six TDR values under one key. The Registry tweak constructor replaces this metadata's
    /// reversibility, restart flag and description.
    /// </summary>
    private static ITweak CreateGpuTdr() => new RegistryOverrideRecoveryTweak(Metadata(GpuTdrId,
        "Restore OS-managed GPU timeout recovery", "Removes only the tracked explicit TDR values after exact-state backup.", true), [
            new RegistryOverrideTarget(GraphicsDriversPath, "TdrLevel"), new RegistryOverrideTarget(GraphicsDriversPath, "TdrDelay"),
            new RegistryOverrideTarget(GraphicsDriversPath, "TdrDdiDelay"), new RegistryOverrideTarget(GraphicsDriversPath, "TdrDebugMode"),
            new RegistryOverrideTarget(GraphicsDriversPath, "TdrLimitTime"), new RegistryOverrideTarget(GraphicsDriversPath, "TdrLimitCount")]);

    /// <summary>
    /// Declares exactly one target, which the custom detection depends on when it calls Single().
    /// </summary>
    private static ITweak CreateSystemResponsiveness() => new RegistryOverrideRecoveryTweak(Metadata(SystemResponsivenessId,
        "Remove explicit MMCSS SystemResponsiveness", "Returns SystemResponsiveness to the OS-managed state after preserving its exact Registry representation.", true),
        [new RegistryOverrideTarget(MultimediaSystemProfilePath, "SystemResponsiveness")],
        detectionFactory: CreateSystemResponsivenessDetection);

    private static ITweak CreateInputQueues() => new RegistryOverrideRecoveryTweak(Metadata(InputQueuesId,
        "Remove explicit mouse and keyboard class queues", "Returns class-driver queue sizes to the OS-managed state after exact-state backup.", true), [
            new RegistryOverrideTarget(MouseClassParametersPath, "MouseDataQueueSize"), new RegistryOverrideTarget(KeyboardClassParametersPath, "KeyboardDataQueueSize")]);

    /// <summary>
    /// Single() throws unless the snapshot has exactly one entry.
    /// </summary>
    internal static TweakDetection CreateSystemResponsivenessDetection(RegistryOverrideSnapshot snapshot)
    {
        var capture = snapshot.Entries.Single();
        if (!capture.Snapshot.Existed)
        {
            if (capture.Snapshot.Kind is not null || capture.Snapshot.Value is not null)
                return TweakDetection.Blocked("The absent SystemResponsiveness snapshot has conflicting material.");
            return TweakDetection.AlreadyCompliant("No explicit MMCSS SystemResponsiveness override is present.");
        }

        RegistryCapturedValue? material = capture.Snapshot.Value;
        // Only a pure DWord with no other material qualifies. Its int is reinterpreted as uint, so
        // -1 becomes 4294967295, which lies outside 10..100 and is therefore Applicable.
        uint? value = capture.Snapshot.Kind == Microsoft.Win32.RegistryValueKind.DWord && material?.DWordValue is int doubleWord
            && material.StringValue is null && !material.QWordValue.HasValue && material.MultiStringValue is null && material.BinaryBase64 is null
            ? (uint)doubleWord : null;
        if (value is not uint current)
            return TweakDetection.NotApplicable("SystemResponsiveness exists in an unsupported representation and requires manual review.");
        // Multiples of ten from 10 to 90, except 20, are left alone. Values such as 100, 20, 0 or
        // 15 fall through to Applicable.
        if (current != 100 && current != 20 && current >= 10 && current <= 100 && current % 10 == 0)
            return TweakDetection.NotApplicable($"SystemResponsiveness={current} is an accepted custom value and remains benchmark-gated.");
        return TweakDetection.Applicable($"SystemResponsiveness={current} is eligible for exact-state override removal.",
            current.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Baseline defaults of SafeAndDocumented, Core and Simple reversibility, with the two shared
    /// evidence strings.
    /// </summary>
    private static TweakMetadata Metadata(string id, string name, string description, bool requiresRestart) => new()
    {
        Id = id, Name = name, Description = description, Classification = TweakClassification.SafeAndDocumented, Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple, RequiresRestart = requiresRestart, Evidence = [AllowlistEvidence, RecoveryGate]
    };
}
