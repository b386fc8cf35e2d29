/*
 * Builds a read-only preview of NVIDIA profile plans from one SystemProfile. CreatePreview first
 * collects the facts: power, identity, graphics adapters, the system volume and the NVIDIA driver
 * version. It ORs each evaluation's diagnostic flags into one value and packs everything into a
 * single evidence record. Plans are resolved only when adapter enumeration is Complete. In that
 * case the resolver runs once for the Smart tier and once for the Maximum tier, and the
 * recommendation comes from the Smart result. All helpers are static and share no state, so one
 * instance can serve many calls.
 */
using Molds.Core.Domain;
using Molds.Core.Gpu;

namespace Molds.Application.Presentation;

/// <summary>
/// Creates backend-owned preview facts from runtime workstation evidence.
/// This type is not an HTTP endpoint and does not mutate workstation state.
/// </summary>
public sealed class NvidiaProfilePlanPreviewFactory
{
    /// <summary>
    /// Capability key read from profile.Capabilities. When it is present, graphics evidence takes
    /// the structured path and the legacy probe key is ignored.
    /// </summary>
    public const string GraphicsAdapterEnumerationStatusCapability = "GraphicsAdapterEnumerationStatus";
    /// <summary>
    /// Legacy probe key. It is read only when the structured enumeration key is absent.
    /// </summary>
    private const string SmartSystemProbeStatusCapability = "SmartSystemProbeStatus";

    /// <summary>
    /// Throws for a null profile. It returns a Resolved preview only when graphics enumeration is
    /// Complete, and an evidence-only preview otherwise.
    /// </summary>
    public NvidiaProfilePlanPreview CreatePreview(SystemProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // This is null both when ComputerIdentity is missing and when IsPortable itself is
        // unknown. The null is passed unchanged into the evidence and into both resolver inputs.
        var isPortable = profile.ComputerIdentity?.IsPortable;
        var powerEvidence = SystemPowerEvidenceContract.ProjectCapabilities(profile.Capabilities, profile.PowerSource);
        var hasBattery = powerEvidence.HasBattery;
        var isOnExternalPower = powerEvidence.IsOnExternalPower;
        // Diagnostics start with the system-level flags. Graphics, storage and driver flags are
        // ORed in afterwards, so no evaluation can clear another's flags.
        var diagnostics = CreateSystemFactDiagnostics(profile, isPortable, powerEvidence);
        var graphics = EvaluateGraphicsAdapters(profile);
        var storage = EvaluateSystemVolume(profile.StorageVolumes);
        // The driver is read only from a Complete evaluation, because every other graphics result
        // carries an empty adapter array. NotEvaluated adds no diagnostic flags.
        var driver = graphics.Status == GraphicsAdapterEnumerationStatus.Complete
            ? EvaluateNvidiaDriverVersion(graphics.Adapters)
            : DriverEvaluation.NotEvaluated;
        diagnostics |= graphics.Diagnostics | storage.Diagnostics | driver.Diagnostics;
        // The evidence is built before the branch so that resolved and unavailable previews carry
        // identical facts and diagnostics.
        var evidence = new NvidiaProfilePlanResolverEvidence(
            isPortable,
            hasBattery,
            isOnExternalPower,
            graphics.Status,
            graphics.HasNvidiaGpu,
            graphics.HasMultipleGpuVendorFamilies,
            graphics.RelevantGpuVendorFamilies,
            graphics.GraphicsAdapterCount,
            graphics.NvidiaAdapterCount,
            storage.Status,
            storage.FreeSystemDiskBytes,
            driver.Status,
            driver.Version,
            diagnostics);

        if (graphics.Status != GraphicsAdapterEnumerationStatus.Complete)
        {
            return CreateUnavailablePreview(evidence, graphics.Status);
        }

        var smartInput = new NvidiaProfilePlanResolverInput(
            isPortable,
            hasBattery,
            isOnExternalPower,
            graphics.HasMultipleGpuVendorFamilies!.Value,
            graphics.HasNvidiaGpu!.Value,
            storage.FreeSystemDiskBytes,
            driver.Version,
            NvidiaProfileRequestedTier.Smart);
        // This input is the same as the Smart input except for the requested tier.
        var maximumInput = new NvidiaProfilePlanResolverInput(
            isPortable,
            hasBattery,
            isOnExternalPower,
            graphics.HasMultipleGpuVendorFamilies!.Value,
            graphics.HasNvidiaGpu!.Value,
            storage.FreeSystemDiskBytes,
            driver.Version,
            NvidiaProfileRequestedTier.Maximum);
        var smart = NvidiaProfilePlanResolver.Resolve(smartInput);
        var maximum = NvidiaProfilePlanResolver.Resolve(maximumInput);
        // The reported fallback tier and plan come from the Smart result alone. The Maximum
        // result is still returned so callers can show both.
        var smartAvailable = smart.IsEligible;

        // PreferredTier is always the resolver's recommended tier. Recommended tier and plan are
        // null when Smart is ineligible, yet the preview status stays Resolved.
        return new NvidiaProfilePlanPreview(
            evidence,
            smartInput,
            maximumInput,
            smart,
            maximum,
            NvidiaProfilePlanResolver.RecommendedTier,
            smartAvailable ? NvidiaProfileRequestedTier.Smart : null,
            smartAvailable ? smart.SelectedPlanId : null,
            smartAvailable ? NvidiaProfilePlanRecommendationStatus.Eligible : NvidiaProfilePlanRecommendationStatus.Ineligible,
            NvidiaProfilePlanPreviewStatus.Resolved,
            NvidiaProfilePlanPreviewAuthority.PreviewOnly);
    }

    /// <summary>
    /// Incomplete maps to incomplete and Ambiguous to ambiguous. Missing, DetectionError and any
    /// other status map to unavailable, and no resolver input or result is produced.
    /// </summary>
    private static NvidiaProfilePlanPreview CreateUnavailablePreview(
        NvidiaProfilePlanResolverEvidence evidence,
        GraphicsAdapterEnumerationStatus graphicsStatus)
    {
        // The default arm also covers Complete, but the caller returns here only for non-Complete
        // statuses.
        var status = graphicsStatus switch
        {
            GraphicsAdapterEnumerationStatus.Incomplete => NvidiaProfilePlanPreviewStatus.EvidenceIncomplete,
            GraphicsAdapterEnumerationStatus.Ambiguous => NvidiaProfilePlanPreviewStatus.EvidenceAmbiguous,
            _ => NvidiaProfilePlanPreviewStatus.EvidenceUnavailable
        };

        // The preferred tier is reported even without usable evidence, while every resolver input
        // and result is null.
        return new NvidiaProfilePlanPreview(
            evidence,
            SmartResolverInput: null,
            MaximumResolverInput: null,
            SmartResolution: null,
            MaximumResolution: null,
            PreferredTier: NvidiaProfilePlanResolver.RecommendedTier,
            RecommendedTier: null,
            RecommendedPlanId: null,
            NvidiaProfilePlanRecommendationStatus.EvidenceUnavailable,
            status,
            NvidiaProfilePlanPreviewAuthority.PreviewOnly);
    }

    /// <summary>
    /// Sets identity and portability flags, exactly one power-status mapping and an optional
    /// legacy-conflict flag. For example, a null ComputerIdentity also makes isPortable null, so
    /// both ComputerIdentityMissing and PortableStateUnknown are set.
    /// </summary>
    private static NvidiaProfilePlanEvidenceDiagnostic CreateSystemFactDiagnostics(
        SystemProfile profile,
        bool? isPortable,
        SystemPowerEvidenceProjection powerEvidence)
    {
        var diagnostics = NvidiaProfilePlanEvidenceDiagnostic.None;
        if (profile.ComputerIdentity is null)
        {
            diagnostics |= NvidiaProfilePlanEvidenceDiagnostic.ComputerIdentityMissing;
        }

        if (isPortable is null)
        {
            diagnostics |= NvidiaProfilePlanEvidenceDiagnostic.PortableStateUnknown;
        }

        // Missing maps to two flags. Any status this switch does not list is reported as
        // PowerAmbiguous.
        diagnostics |= powerEvidence.EffectiveStatus switch
        {
            SystemPowerEvidenceStatus.Complete => NvidiaProfilePlanEvidenceDiagnostic.PowerComplete,
            SystemPowerEvidenceStatus.Partial => NvidiaProfilePlanEvidenceDiagnostic.PowerPartial,
            SystemPowerEvidenceStatus.Unknown => NvidiaProfilePlanEvidenceDiagnostic.PowerUnknown,
            SystemPowerEvidenceStatus.Missing => NvidiaProfilePlanEvidenceDiagnostic.PowerSourceMissing | NvidiaProfilePlanEvidenceDiagnostic.PowerMissing,
            SystemPowerEvidenceStatus.Ambiguous => NvidiaProfilePlanEvidenceDiagnostic.PowerAmbiguous,
            SystemPowerEvidenceStatus.DetectionError => NvidiaProfilePlanEvidenceDiagnostic.PowerDetectionError,
            _ => NvidiaProfilePlanEvidenceDiagnostic.PowerAmbiguous
        };

        // The legacy conflict is independent of the effective status and is added on top of it.
        if (powerEvidence.HasLegacyConflict)
        {
            diagnostics |= NvidiaProfilePlanEvidenceDiagnostic.LegacyPowerConflict;
        }

        return diagnostics;
    }

    /// <summary>
    /// Null capabilities or an absent structured key fall back to the legacy probe. A present but
    /// unparseable value is reported as Ambiguous with the malformed flag.
    /// </summary>
    private static GraphicsEvaluation EvaluateGraphicsAdapters(SystemProfile profile)
    {
        var adapters = profile.GraphicsAdapters;
        var capabilities = profile.Capabilities;
        if (capabilities is null ||
            !capabilities.TryGetValue(GraphicsAdapterEnumerationStatusCapability, out var statusText))
        {
            return EvaluateLegacyGraphicsEvidence(adapters, capabilities);
        }

        if (!GraphicsAdapterEnumerationStatusContract.TryParse(statusText, out var structuredStatus))
        {
            return GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Ambiguous,
                NvidiaProfilePlanEvidenceDiagnostic.GraphicsEnumerationStatusMalformed);
        }

        // Only Complete inspects the adapter list. Every other status returns no adapter facts,
        // and an enum value this switch does not list is treated as malformed.
        return structuredStatus switch
        {
            GraphicsAdapterEnumerationStatus.Complete => EvaluateCompleteGraphicsAdapters(adapters),
            GraphicsAdapterEnumerationStatus.Missing => GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Missing,
                NvidiaProfilePlanEvidenceDiagnostic.GraphicsAdaptersMissing),
            GraphicsAdapterEnumerationStatus.Incomplete => GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Incomplete,
                NvidiaProfilePlanEvidenceDiagnostic.GraphicsEnumerationDeferred),
            GraphicsAdapterEnumerationStatus.Ambiguous => GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Ambiguous,
                NvidiaProfilePlanEvidenceDiagnostic.GraphicsAdapterDataConflicting),
            GraphicsAdapterEnumerationStatus.DetectionError => GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.DetectionError,
                NvidiaProfilePlanEvidenceDiagnostic.GraphicsEnumerationDetectionError),
            _ => GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Ambiguous,
                NvidiaProfilePlanEvidenceDiagnostic.GraphicsEnumerationStatusMalformed)
        };
    }

    /// <summary>
    /// The legacy path never yields Complete, so no preview resolves plans from legacy evidence
    /// alone. When the adapter list is null, GraphicsAdaptersMissing is added to every outcome.
    /// </summary>
    private static GraphicsEvaluation EvaluateLegacyGraphicsEvidence(
        IReadOnlyList<HardwareDevice>? adapters,
        IReadOnlyDictionary<string, string>? capabilities)
    {
        var missingAdapterDiagnostic = adapters is null
            ? NvidiaProfilePlanEvidenceDiagnostic.GraphicsAdaptersMissing
            : NvidiaProfilePlanEvidenceDiagnostic.None;
        if (capabilities is null ||
            !capabilities.TryGetValue(SmartSystemProbeStatusCapability, out var probeStatus) ||
            string.IsNullOrWhiteSpace(probeStatus))
        {
            return GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Missing,
                missingAdapterDiagnostic | NvidiaProfilePlanEvidenceDiagnostic.GraphicsCompletionProofMissing);
        }

        // Comparison ignores case, so "deferred" also maps to Incomplete.
        if (probeStatus.Equals("Deferred", StringComparison.OrdinalIgnoreCase))
        {
            return GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Incomplete,
                missingAdapterDiagnostic | NvidiaProfilePlanEvidenceDiagnostic.GraphicsEnumerationDeferred);
        }

        // A succeeded probe still proves no completed enumeration, so it maps to Missing with the
        // completion-proof flag.
        if (probeStatus.Equals("Succeeded", StringComparison.OrdinalIgnoreCase))
        {
            return GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Missing,
                missingAdapterDiagnostic | NvidiaProfilePlanEvidenceDiagnostic.GraphicsCompletionProofMissing);
        }

        // Any remaining non-blank string is split here. Known failure patterns map to
        // DetectionError and everything else maps to Ambiguous. For example, "CommandFailed: exit
        // 1" is a detection error, while "Pending" is malformed.
        return IsLegacyDetectionFailure(probeStatus)
            ? GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.DetectionError,
                missingAdapterDiagnostic | NvidiaProfilePlanEvidenceDiagnostic.GraphicsEnumerationDetectionError)
            : GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Ambiguous,
                missingAdapterDiagnostic | NvidiaProfilePlanEvidenceDiagnostic.GraphicsEnumerationStatusMalformed);
    }

    /// <summary>
    /// UnrecognizedOutput must match exactly. The other two are prefixes that include the colon, so
    /// "CommandFailed" without a colon is not a failure and falls through to malformed.
    /// </summary>
    private static bool IsLegacyDetectionFailure(string status)
    {
        return status.Equals("UnrecognizedOutput", StringComparison.OrdinalIgnoreCase)
            || status.StartsWith("CommandFailed:", StringComparison.OrdinalIgnoreCase)
            || status.StartsWith("Unavailable:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A Complete claim with a null list is treated as conflicting. One null adapter or one
    /// ambiguous classification rejects the whole list. An empty list yields Complete with zero
    /// adapters, no NVIDIA GPU and no multiple families.
    /// </summary>
    private static GraphicsEvaluation EvaluateCompleteGraphicsAdapters(IReadOnlyList<HardwareDevice>? adapters)
    {
        if (adapters is null)
        {
            return GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Ambiguous,
                NvidiaProfilePlanEvidenceDiagnostic.GraphicsAdaptersMissing |
                NvidiaProfilePlanEvidenceDiagnostic.GraphicsAdapterDataConflicting);
        }

        // Classifications are kept by index so that the duplicate check can pair each adapter with
        // its own vendor label.
        var classifications = new GpuVendorClassification[adapters.Count];
        for (var index = 0; index < adapters.Count; index++)
        {
            var adapter = adapters[index];
            if (adapter is null)
            {
                return GraphicsEvaluation.Unavailable(
                    GraphicsAdapterEnumerationStatus.Ambiguous,
                    NvidiaProfilePlanEvidenceDiagnostic.GraphicsAdapterDataConflicting);
            }

            classifications[index] = GpuVendorFamilyClassifier.Classify(adapter);

            if (classifications[index].IsAmbiguous)
            {
                return GraphicsEvaluation.Unavailable(
                    GraphicsAdapterEnumerationStatus.Ambiguous,
                    NvidiaProfilePlanEvidenceDiagnostic.GraphicsAdapterDataConflicting);
            }
        }

        // This runs only after every adapter has been classified, because the check compares
        // labels across all pairs.
        if (HasConflictingDuplicateIdentity(adapters, classifications))
        {
            return GraphicsEvaluation.Unavailable(
                GraphicsAdapterEnumerationStatus.Ambiguous,
                NvidiaProfilePlanEvidenceDiagnostic.GraphicsAdapterDataConflicting);
        }

        // Other adapters set no family bit. They still count toward GraphicsAdapterCount and raise
        // the vendor-unresolved diagnostic.
        var families = NvidiaGpuVendorFamilies.None;
        var nvidiaAdapterCount = 0;
        var hasOtherAdapter = false;
        foreach (var classification in classifications)
        {
            switch (classification.Family)
            {
                case GpuVendorFamily.Nvidia:
                    families |= NvidiaGpuVendorFamilies.Nvidia;
                    nvidiaAdapterCount++;
                    break;
                case GpuVendorFamily.Intel:
                    families |= NvidiaGpuVendorFamilies.Intel;
                    break;
                case GpuVendorFamily.Amd:
                    families |= NvidiaGpuVendorFamilies.Amd;
                    break;
                case GpuVendorFamily.Other:
                    hasOtherAdapter = true;
                    break;
            }
        }

        var hasNvidiaGpu = nvidiaAdapterCount > 0;
        // Example: one Intel and two NVIDIA adapters give families Nvidia|Intel, so multiple is
        // true, adapter count is 3 and NVIDIA count is 2.
        return new GraphicsEvaluation(
            GraphicsAdapterEnumerationStatus.Complete,
            adapters,
            hasNvidiaGpu,
            CountRelevantFamilies(families) > 1,
            families,
            adapters.Count,
            nvidiaAdapterCount,
            hasOtherAdapter ? NvidiaProfilePlanEvidenceDiagnostic.GraphicsAdapterVendorUnresolved : NvidiaProfilePlanEvidenceDiagnostic.None);
    }

    /// <summary>
    /// Compares every pair once. An adapter with a blank Id is skipped as the left side. Ids are
    /// compared without regard to case. A repeated Id with the same vendor label is allowed, and
    /// only differing labels count as a conflict.
    /// </summary>
    private static bool HasConflictingDuplicateIdentity(
        IReadOnlyList<HardwareDevice> adapters,
        IReadOnlyList<GpuVendorClassification> classifications)
    {
        for (var left = 0; left < adapters.Count; left++)
        {
            if (string.IsNullOrWhiteSpace(adapters[left].Id))
            {
                continue;
            }

            for (var right = left + 1; right < adapters.Count; right++)
            {
                if (adapters[left].Id.Equals(adapters[right].Id, StringComparison.OrdinalIgnoreCase) &&
                    !classifications[left].GpuLabVendorLabel.Equals(
                        classifications[right].GpuLabVendorLabel,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Counts only the Nvidia, Intel and Amd bits. For example, Nvidia|Amd gives 2, while a lone
    /// Other adapter gives 0.
    /// </summary>
    private static int CountRelevantFamilies(NvidiaGpuVendorFamilies families)
    {
        var count = 0;
        count += (families & NvidiaGpuVendorFamilies.Nvidia) != 0 ? 1 : 0;
        count += (families & NvidiaGpuVendorFamilies.Intel) != 0 ? 1 : 0;
        count += (families & NvidiaGpuVendorFamilies.Amd) != 0 ? 1 : 0;
        return count;
    }

    /// <summary>
    /// A null list or zero system volumes gives Missing. A null entry gives Ambiguous at once,
    /// without scanning the rest, and so do two or more system volumes. Only exactly one system
    /// volume yields a byte count.
    /// </summary>
    private static StorageEvaluation EvaluateSystemVolume(IReadOnlyList<StorageVolumeProfile>? volumes)
    {
        if (volumes is null)
        {
            return StorageEvaluation.Missing;
        }

        var systemVolumeCount = 0;
        StorageVolumeProfile? systemVolume = null;
        foreach (var volume in volumes)
        {
            if (volume is null)
            {
                return StorageEvaluation.Ambiguous;
            }

            if (volume.IsSystemVolume)
            {
                systemVolumeCount++;
                systemVolume = volume;
            }
        }

        if (systemVolumeCount == 0)
        {
            return StorageEvaluation.Missing;
        }

        if (systemVolumeCount > 1)
        {
            return StorageEvaluation.Ambiguous;
        }

        // A value above long.MaxValue cannot fit the long byte field, so it is reported as
        // OutOfRange with no count. A value of exactly long.MaxValue passes.
        if (systemVolume!.SizeRemainingBytes > long.MaxValue)
        {
            return new StorageEvaluation(
                NvidiaSystemVolumeEvidenceStatus.OutOfRange,
                null,
                NvidiaProfilePlanEvidenceDiagnostic.SystemVolumeFreeSpaceOutOfRange);
        }

        return new StorageEvaluation(
            NvidiaSystemVolumeEvidenceStatus.Known,
            (long)systemVolume.SizeRemainingBytes,
            NvidiaProfilePlanEvidenceDiagnostic.None);
    }

    /// <summary>
    /// Classifies each adapter again and reads only NVIDIA ones. Malformed outranks Missing, which
    /// outranks Conflicting, but both flags are set when both faults occur. Version.TryParse needs
    /// at least major.minor, so "551" counts as malformed.
    /// </summary>
    private static DriverEvaluation EvaluateNvidiaDriverVersion(IReadOnlyList<HardwareDevice> adapters)
    {
        var versions = new List<Version>();
        var nvidiaAdapterCount = 0;
        var hasMissing = false;
        var hasMalformed = false;

        foreach (var adapter in adapters)
        {
            if (GpuVendorFamilyClassifier.Classify(adapter).Family != GpuVendorFamily.Nvidia)
            {
                continue;
            }

            nvidiaAdapterCount++;
            if (string.IsNullOrWhiteSpace(adapter.DriverVersion))
            {
                hasMissing = true;
            }
            else if (Version.TryParse(adapter.DriverVersion, out var version))
            {
                versions.Add(version);
            }
            else
            {
                hasMalformed = true;
            }
        }

        // No NVIDIA adapter means there is no driver to judge, so the result adds no diagnostics.
        if (nvidiaAdapterCount == 0)
        {
            return DriverEvaluation.NotEvaluated;
        }

        var diagnostics = NvidiaProfilePlanEvidenceDiagnostic.None;
        if (hasMissing) diagnostics |= NvidiaProfilePlanEvidenceDiagnostic.NvidiaDriverVersionMissing;
        if (hasMalformed) diagnostics |= NvidiaProfilePlanEvidenceDiagnostic.NvidiaDriverVersionMalformed;
        if (hasMalformed) return new DriverEvaluation(NvidiaDriverVersionEvidenceStatus.Malformed, null, diagnostics);
        if (hasMissing) return new DriverEvaluation(NvidiaDriverVersionEvidenceStatus.Missing, null, diagnostics);

        // The list is non-empty here, since at least one NVIDIA adapter was seen and none was
        // missing or malformed. System.Version compares component by component, so "1.2" and
        // "1.2.0" count as conflicting.
        var firstVersion = versions[0];
        if (versions.Any(version => !version.Equals(firstVersion)))
        {
            return new DriverEvaluation(
                NvidiaDriverVersionEvidenceStatus.Conflicting,
                null,
                NvidiaProfilePlanEvidenceDiagnostic.NvidiaDriverVersionConflicting);
        }

        return new DriverEvaluation(NvidiaDriverVersionEvidenceStatus.Known, firstVersion, NvidiaProfilePlanEvidenceDiagnostic.None);
    }

    /// <summary>
    /// Every nullable fact is null unless Status is Complete. Adapters is never null, so reading it
    /// needs no null check.
    /// </summary>
    private readonly record struct GraphicsEvaluation(
        GraphicsAdapterEnumerationStatus Status,
        IReadOnlyList<HardwareDevice> Adapters,
        bool? HasNvidiaGpu,
        bool? HasMultipleGpuVendorFamilies,
        NvidiaGpuVendorFamilies? RelevantGpuVendorFamilies,
        int? GraphicsAdapterCount,
        int? NvidiaAdapterCount,
        NvidiaProfilePlanEvidenceDiagnostic Diagnostics)
    {
        /// <summary>
        /// Used for every non-Complete outcome. It pairs the given status and flags with an empty
        /// adapter array and null facts.
        /// </summary>
        public static GraphicsEvaluation Unavailable(
            GraphicsAdapterEnumerationStatus status,
            NvidiaProfilePlanEvidenceDiagnostic diagnostics) =>
            new(status, Array.Empty<HardwareDevice>(), null, null, null, null, null, diagnostics);
    }

    private readonly record struct StorageEvaluation(
        NvidiaSystemVolumeEvidenceStatus Status,
        long? FreeSystemDiskBytes,
        NvidiaProfilePlanEvidenceDiagnostic Diagnostics)
    {
        /// <summary>
        /// Each access builds a new value, with no byte count and the matching storage diagnostic.
        /// </summary>
        public static StorageEvaluation Missing => new(NvidiaSystemVolumeEvidenceStatus.Missing, null, NvidiaProfilePlanEvidenceDiagnostic.SystemVolumeMissing);
        public static StorageEvaluation Ambiguous => new(NvidiaSystemVolumeEvidenceStatus.Ambiguous, null, NvidiaProfilePlanEvidenceDiagnostic.SystemVolumeAmbiguous);
    }

    private readonly record struct DriverEvaluation(
        NvidiaDriverVersionEvidenceStatus Status,
        Version? Version,
        NvidiaProfilePlanEvidenceDiagnostic Diagnostics)
    {
        /// <summary>
        /// Used when graphics enumeration is not Complete or no NVIDIA adapter exists.
        /// </summary>
        public static DriverEvaluation NotEvaluated => new(NvidiaDriverVersionEvidenceStatus.NotEvaluated, null, NvidiaProfilePlanEvidenceDiagnostic.None);
    }
}
