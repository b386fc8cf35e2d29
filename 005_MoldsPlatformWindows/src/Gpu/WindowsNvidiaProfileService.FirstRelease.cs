using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    private const string HistoricalMoldsProfileId = "molds";

    /// <summary>
    /// Reads the NVIDIA global Base Profile and the protected MOLDS ownership state, and returns
    /// the first-release SMART surface together with the historical MOLDS profile state. Nothing is
    /// written: an interrupted transaction is reported as RecoveryRequired and left for the
    /// elevated worker to adjudicate.
    /// </summary>
    public NvidiaFirstReleaseProfileSurfaceResult DetectFirstReleaseProfileSurface()
    {
        // The display routing read is a presence check only: false means displays are attached
        // and none is NVIDIA. Null (nothing could be read) falls through to the DRS read, which
        // decides on its own whether NVAPI answers.
        if (WindowsDisplayRoutingReader.NvidiaDrivesDisplay() == false && !NvidiaAdapterPresentInRegistry())
        {
            return NvidiaFirstReleaseProfileSurfaceResult.NvidiaUnavailable();
        }

        try
        {
            using var operation = WindowsNvidiaProfileOperationGate.AcquireForDetection();
            lock (InspectorOperationSync)
            {
                return DetectFirstReleaseProfileSurfaceCore();
            }
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            LastDetectionBackend = "NvidiaProfileGateUnavailable";
            return CreateIncompleteSurface(
                "NvidiaProfileGateUnavailable",
                CreateDeferredDetectionResults([HistoricalMoldsProfileId], exception)[HistoricalMoldsProfileId]);
        }
    }

    private NvidiaFirstReleaseProfileSurfaceResult DetectFirstReleaseProfileSurfaceCore()
    {
        var historical = DetectManyCore([HistoricalMoldsProfileId])[HistoricalMoldsProfileId];
        var smartDesired = CreateCanonicalSmartDesiredSnapshot();

        ProfileStateDocument? state;
        try
        {
            state = LoadState();
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            // A present but unreadable or unprovable ownership document is never treated as
            // absent: that would offer SMART over state MOLDS may still owe a restore for.
            LastDetectionBackend = "ProtectedStateInvalid";
            var invalid = NvidiaFirstReleaseProfileProjection.Project(new NvidiaFirstReleaseProfileProjectionInput(
                HasNvidiaGpu: true,
                ObservationAvailable: true,
                ObservationIsComplete: true,
                OwnershipRootPresent: true,
                OwnershipStateValid: false,
                OwnedProfileId: string.Empty,
                Lifecycle: null,
                Current: EmptySnapshot,
                Applied: EmptySnapshot,
                SmartDesired: smartDesired,
                MoldsDesired: EmptySnapshot,
                DetectionBackend: NvidiaFirstReleaseProfileDetectionBackend.None,
                SanitizedDetailCode: "ProtectedStateInvalid"));
            return new NvidiaFirstReleaseProfileSurfaceResult(invalid, historical, DetectionCompleted: true);
        }

        NvidiaProfileStateSnapshot applied = EmptySnapshot;
        if (state is not null && File.Exists(GetAppliedSnapshotPath()))
        {
            try
            {
                applied = ReadSnapshot(GetAppliedSnapshotPath());
            }
            catch (Exception exception) when (IsExpectedFailure(exception))
            {
                applied = EmptySnapshot;
            }
        }

        // With ownership present the probe reads the complete customized Base Profile, so an
        // extra setting added outside MOLDS also breaks the exact ownership comparison.
        var relevant = smartDesired.Settings.Keys.Concat(applied.Settings.Keys).Distinct().ToArray();
        if (!WindowsNvidiaDrsFastProbe.TryReadCustomizedBaseProfile(
                relevant,
                requireCompleteCustomizedState: state is not null,
                out var settings,
                out _))
        {
            LastDetectionBackend = "NvapiDrsUnavailable";
            return CreateIncompleteSurface("NvapiDrsUnavailable", historical);
        }

        LastDetectionBackend = state is not null
            ? "NvapiDrsFastProbeCompleteOwnership"
            : "NvapiDrsFastProbeTargeted";
        var current = new NvidiaProfileStateSnapshot(settings.ToDictionary(
            static pair => pair.Key,
            static pair => new NvidiaProfileSettingState(pair.Value.SettingId, pair.Value.ValueType, pair.Value.Value)));
        var smart = NvidiaFirstReleaseProfileProjection.Project(new NvidiaFirstReleaseProfileProjectionInput(
            HasNvidiaGpu: true,
            ObservationAvailable: true,
            ObservationIsComplete: true,
            OwnershipRootPresent: state is not null,
            OwnershipStateValid: state is not null,
            OwnedProfileId: state?.ProfileId ?? string.Empty,
            Lifecycle: state?.Lifecycle,
            Current: current,
            Applied: applied,
            SmartDesired: smartDesired,
            MoldsDesired: applied,
            DetectionBackend: NvidiaFirstReleaseProfileDetectionBackend.CurrentKnownTypeCandidate,
            SanitizedDetailCode: LastDetectionBackend));
        return new NvidiaFirstReleaseProfileSurfaceResult(smart, historical, DetectionCompleted: true);
    }

    private static NvidiaFirstReleaseProfileSurfaceResult CreateIncompleteSurface(
        string detailCode,
        NvidiaProfileDetectionResult historical)
    {
        var smart = NvidiaFirstReleaseProfileProjection.Project(new NvidiaFirstReleaseProfileProjectionInput(
            HasNvidiaGpu: true,
            ObservationAvailable: false,
            ObservationIsComplete: false,
            OwnershipRootPresent: false,
            OwnershipStateValid: false,
            OwnedProfileId: string.Empty,
            Lifecycle: null,
            Current: EmptySnapshot,
            Applied: EmptySnapshot,
            SmartDesired: EmptySnapshot,
            MoldsDesired: EmptySnapshot,
            DetectionBackend: NvidiaFirstReleaseProfileDetectionBackend.None,
            SanitizedDetailCode: detailCode));
        return new NvidiaFirstReleaseProfileSurfaceResult(smart, historical, DetectionCompleted: false);
    }

    private static NvidiaProfileStateSnapshot EmptySnapshot { get; } =
        new(new Dictionary<uint, NvidiaProfileSettingState>());

    /// <summary>
    /// True when the display class lists an NVIDIA device (VEN_10DE) even though it drives no
    /// attached display, as on hybrid laptops where the integrated GPU owns the panel; the DRS
    /// global profile still applies there.
    /// </summary>
    private static bool NvidiaAdapterPresentInRegistry()
    {
        const string displayClass =
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        try
        {
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(displayClass);
            if (root is null)
            {
                return false;
            }

            foreach (var name in root.GetSubKeyNames())
            {
                using var adapter = root.OpenSubKey(name);
                if (adapter?.GetValue("MatchingDeviceId") is string id
                    && id.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // An unreadable class key proves nothing either way; the DRS read decides.
            return true;
        }

        return false;
    }
}

/// <summary>
/// Turns one observation of the Base Profile and the MOLDS ownership state into the first-release
/// SMART detection. Every branch yields exactly one of the shapes the result's constructor accepts.
/// </summary>
internal static class NvidiaFirstReleaseProfileProjection
{
    public static NvidiaFirstReleaseProfileDetectionResult Project(NvidiaFirstReleaseProfileProjectionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!input.HasNvidiaGpu)
        {
            return NvidiaFirstReleaseProfileSurfaceResult.NvidiaUnavailable().Smart;
        }

        if (!input.ObservationAvailable || !input.ObservationIsComplete)
        {
            return Create(input, NvidiaFirstReleaseProfileDetectionStatus.DetectionUnavailable, smartValuesMatch: false);
        }

        var smartValuesMatch = input.SmartDesired.Settings.Count > 0
            && Contains(input.Current, input.SmartDesired);
        if (!input.OwnershipRootPresent)
        {
            return Create(
                input,
                smartValuesMatch
                    ? NvidiaFirstReleaseProfileDetectionStatus.SmartMatchedExternally
                    : NvidiaFirstReleaseProfileDetectionStatus.OriginalUnowned,
                smartValuesMatch);
        }

        // An invalid document, or any lifecycle short of Active (preparing, applying, restoring,
        // or already marked for recovery), means an interrupted transaction: only recovery is
        // offered.
        if (!input.OwnershipStateValid
            || input.Lifecycle != NvidiaProfileTransactionLifecycle.Active
            || input.Applied.Settings.Count == 0)
        {
            return Create(input, NvidiaFirstReleaseProfileDetectionStatus.RecoveryRequired, smartValuesMatch);
        }

        // Ownership holds only while the live profile equals the applied snapshot exactly.
        var ownedUnchanged = input.Current.Settings.Count == input.Applied.Settings.Count
            && Contains(input.Current, input.Applied);
        if (!ownedUnchanged)
        {
            return Create(input, NvidiaFirstReleaseProfileDetectionStatus.ChangedExternally, smartValuesMatch);
        }

        var planId = input.OwnedProfileId switch
        {
            WindowsNvidiaProfileService.SmartDesktopProfileId => NvidiaProfilePlanId.SmartDesktop,
            WindowsNvidiaProfileService.SmartLaptopProfileId => NvidiaProfilePlanId.SmartLaptop,
            _ => (NvidiaProfilePlanId?)null
        };
        return planId is not null && smartValuesMatch
            ? Create(input, NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable, smartValuesMatch, planId)
            : Create(input, NvidiaFirstReleaseProfileDetectionStatus.LegacyActiveRestorable, smartValuesMatch);
    }

    private static NvidiaFirstReleaseProfileDetectionResult Create(
        NvidiaFirstReleaseProfileProjectionInput input,
        NvidiaFirstReleaseProfileDetectionStatus status,
        bool smartValuesMatch,
        NvidiaProfilePlanId? planId = null)
    {
        var owned = status is NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable
            or NvidiaFirstReleaseProfileDetectionStatus.LegacyActiveRestorable;
        return new NvidiaFirstReleaseProfileDetectionResult(
            status,
            smartValuesMatch: status switch
            {
                NvidiaFirstReleaseProfileDetectionStatus.SmartMatchedExternally or
                NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable => true,
                NvidiaFirstReleaseProfileDetectionStatus.LegacyActiveRestorable or
                NvidiaFirstReleaseProfileDetectionStatus.ChangedExternally or
                NvidiaFirstReleaseProfileDetectionStatus.RecoveryRequired => smartValuesMatch,
                _ => false
            },
            isMoldsOwned: owned,
            isSmartOwnedActive: status == NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable,
            activeSmartPlanId: planId,
            canApplySmart: status == NvidiaFirstReleaseProfileDetectionStatus.OriginalUnowned,
            canRestoreOriginal: owned,
            requiresRestoreBeforeSmart: status == NvidiaFirstReleaseProfileDetectionStatus.LegacyActiveRestorable,
            recoveryRequired: status == NvidiaFirstReleaseProfileDetectionStatus.RecoveryRequired,
            detectionBackend: status is NvidiaFirstReleaseProfileDetectionStatus.DetectionUnavailable
                ? NvidiaFirstReleaseProfileDetectionBackend.None
                : input.DetectionBackend,
            sanitizedDetailCode: string.IsNullOrWhiteSpace(input.SanitizedDetailCode)
                ? status.ToString()
                : input.SanitizedDetailCode);
    }

    /// <summary>
    /// Value types compare ignoring case (the DRS probe and the NIP files spell them differently);
    /// values compare exactly. Settings in current that expected does not name are ignored.
    /// </summary>
    private static bool Contains(NvidiaProfileStateSnapshot current, NvidiaProfileStateSnapshot expected) =>
        expected.Settings.All(pair =>
            current.Settings.TryGetValue(pair.Key, out var actual)
            && string.Equals(actual.ValueType, pair.Value.ValueType, StringComparison.OrdinalIgnoreCase)
            && string.Equals(actual.Value, pair.Value.Value, StringComparison.Ordinal));
}
