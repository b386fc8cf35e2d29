using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

/// <summary>
/// Builds the tweak that sets the Automatic Updates detection frequency of a WSUS-managed client
/// to 20 hours (DetectionFrequencyEnabled 1 and DetectionFrequency 20 under the AU policy leaf).
/// The production tweak reads and writes the existing AU leaf through the retained Native WSUS
/// transport and records its resource evidence; schema-less historical originals are restored by a
/// separate context-free recovery tweak.
/// </summary>
internal static class WindowsWsusDetectionFrequencyPolicyFactory
{
    /// <summary>
    /// Both targets live on this single AU leaf.
    /// </summary>
    private const string AuPath = WsusDetectionFrequencyPolicyDefinition.KeyPath;

    internal static LocalMachineRegistryPreferenceTweak Create()
    {
        // A plain, context-free store over the same targets is built and handed to the evidence
        // wrapper as the recovery tweak.
        var legacyRecovery = CreateCore(new LocalMachineRegistryPreferenceGroupStore(Targets()), Qualification, GetUnsupportedReason);
        // The production store reads through AcquireNative and opens only an existing leaf for
        // write.
        return CreateCore(
                LocalMachineRegistryPreferenceGroupStore.CreateWsusNativeBound(
                    AcquireNative,
                    LocalMachineRegistryPreferenceGroupStore.OpenWsusExistingNativeForWrite),
                Qualification,
                GetUnsupportedReason)
            .WithNativeWsusResourceEvidence(legacyRecovery, testOnly: false);
    }

    /// <summary>Synthetic context-bound store and software resource evidence for tests.</summary>
    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> qualificationReason,
        Func<string?> unsupportedReason)
    {
        // Only the reason providers are checked here; the store builder receives the rest.
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateCore(
            LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(Targets(), capture, write, removeEmptyKey, readContext),
            qualificationReason,
            unsupportedReason);
    }

    /// <summary>
    /// Read on every query, so the pending reason is reported for as long as the definition holds
    /// it.
    /// </summary>
    private static string? Qualification() => WsusDetectionFrequencyPolicyDefinition.QualificationPendingReason;

    /// <summary>
    /// Order matters: AcquireNative indexes these targets, with [0] as the enabled flag and [1] as
    /// the hours. Reordering swaps the captured values.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets() =>
    [
        new(AuPath, WsusDetectionFrequencyPolicyDefinition.EnabledValueName, WsusDetectionFrequencyPolicyDefinition.EnabledDword),
        new(AuPath, WsusDetectionFrequencyPolicyDefinition.HoursValueName, WsusDetectionFrequencyPolicyDefinition.SelectedHours),
    ];

    /// <summary>
    /// The prerequisites of the policy, read under one Native WSUS context that must be unchanged
    /// after the reads: a Windows client, an edition and build in the reviewed policy scope, the
    /// intranet update service, Automatic Updates, and no device-management delivery of the same
    /// frequency.
    /// </summary>
    internal static WsusDetectionPrerequisiteFacts ReadPrerequisites(out int build)
    {
        // The context is taken before any fact is read and compared again afterwards.
        var context = NativeLocalMachineRegistryPreferenceContext.AcquireWsusPolicyRead();
        var (edition, readBuild) = WindowsUpdatePolicyEnvironment.ReadEditionAndBuild();
        // An unread build is reported as 0 through the out parameter.
        build = readBuild ?? 0;
        // An unread edition or build leaves policy support null rather than guessed.
        bool? policySupported = edition is null || readBuild is null
            ? null
            : WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
                edition, readBuild.Value, WsusDetectionFrequencyPolicyDefinition.ProductMinimumBuild,
                "WSUS detection frequency policy", null, productBuildFloor: true).IsSupported;
        var facts = new WsusDetectionPrerequisiteFacts(
            context,
            WindowsProductRoleReader.ObserveNative().IsWindowsClient,
            policySupported,
            WindowsUpdatePolicyEnvironment.IsIntranetUpdateServiceEnabled(),
            WindowsUpdatePolicyEnvironment.IsAutomaticUpdatesEnabled(),
            WindowsUpdatePolicyEnvironment.IsManagedByDeviceManagement(WsusDetectionFrequencyPolicyDefinition.HoursValueName));
        // A changed context throws instead of returning facts that mix two contexts.
        if (NativeLocalMachineRegistryPreferenceContext.AcquireWsusPolicyRead() != context)
            throw new InvalidDataException("The WSUS policy context changed while its prerequisites were read.");
        return facts;
    }

    private static string? GetUnsupportedReason()
    {
        // Every prerequisite is read on each call. A context change propagates as
        // InvalidDataException instead of producing a reason.
        var facts = ReadPrerequisites(out var build);
        var scope = WsusDetectionFrequencyPolicyDefinition.EvaluateCandidateScope(
            build,
            facts.IsWindowsClient,
            facts.PolicySupported,
            facts.IntranetUpdateServiceEnabled,
            facts.AutomaticUpdatesEnabled,
            facts.ManagementConflict);
        return scope.IsSupported ? null : scope.Message;
    }

    /// <summary>
    /// Reads the AU leaf in the 64-bit view under the Native Policies context. A missing leaf is
    /// opened a second time, so absence is reported only when both opens found none.
    /// </summary>
    private static WsusPolicyReadObservation AcquireNative()
    {
        // Both bitness checks must pass before any handle is opened.
        if (!Environment.Is64BitProcess || !Environment.Is64BitOperatingSystem)
            throw new PlatformNotSupportedException("The Native WSUS read requires a 64-bit process and OS.");
        // Start and end times bracket the read and are recorded in the observation.
        var started = DateTimeOffset.UtcNow;
        var context = NativeLocalMachineRegistryPreferenceContext.AcquireWsusPolicyRead();
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        LocalMachineRegistryKeyState state;
        int? secondStatus = null;
        int status;
        // The status of the first open is recorded whether or not the leaf was found.
        using (var leaf = NativeRegistryKeyNameReader.OpenReadOnly(root, AuPath, RegistryView.Registry64, out status))
        {
            if (leaf is not null)
            {
                // The managed key name must agree with the native name read through the same
                // handle before any value is captured.
                NativeLocalMachineRegistryPreferenceContext.ValidateWsusPolicyReadLeafName(
                    leaf.Name, NativeRegistryKeyNameReader.Read(leaf.Handle, CancellationToken.None));
                // Values are captured in Targets order: the enabled flag first, then the hours.
                state = new(AuPath, true, [Capture(leaf, Targets()[0].ValueName), Capture(leaf, Targets()[1].ValueName)]);
            }
            else
            {
                // A second open confirms absence. A leaf that appears now throws, and both open
                // statuses are recorded.
                using var again = NativeRegistryKeyNameReader.OpenReadOnly(root, AuPath, RegistryView.Registry64, out var second);
                secondStatus = second;
                if (again is not null)
                    throw new InvalidDataException("The WSUS policy leaf appeared while its absence was confirmed.");
                // With no leaf, both values are reported absent with no kind or data.
                state = new(AuPath, false,
                [
                    new(Targets()[0].ValueName, new RegistryValueSnapshot(false, null, null)),
                    new(Targets()[1].ValueName, new RegistryValueSnapshot(false, null, null)),
                ]);
            }
        }
        // The context must be unchanged across the whole read, or the observation is rejected.
        if (NativeLocalMachineRegistryPreferenceContext.AcquireWsusPolicyRead() != context)
            throw new InvalidDataException("The WSUS policy context changed during the read.");
        return new WsusPolicyReadObservation(context, new([state]), status, secondStatus, started, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Name lookup is case-insensitive. A present value goes through the round-trip-checked
    /// capture; an absent one gets an empty snapshot.
    /// </summary>
    private static LocalMachineRegistryValueState Capture(RegistryKey leaf, string name) =>
        new(name, leaf.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase)
            ? ExactRegistryValueStore.CaptureRoundTripChecked(leaf, name)
            : new RegistryValueSnapshot(false, null, null));

    /// <summary>
    /// Shared by production, recovery and test stores, so metadata and messages are identical
    /// across all three.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> qualificationReason,
        Func<string?> unsupportedReason) =>
        new(
            new TweakMetadata
            {
                Id = WsusDetectionFrequencyPolicyDefinition.Id,
                Name = "Check WSUS for updates every 20 hours",
                Description = "Configures the Automatic Updates detection frequency of a WSUS-managed client to 20 hours. Applies only with an intranet update service and Automatic Updates enabled; update servers and effective scheduling are separate and not verified.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence =
                [
                    WsusDetectionFrequencyPolicyDefinition.EvidenceUrl,
                    "Device policy DetectionFrequencyEnabled DWORD1 with DetectionFrequency DWORD20 (valid 1 to 22 hours) under the AU policy leaf; it has effect only with an intranet Microsoft update service location and Automatic Updates enabled.",
                    "The existing AU leaf is read and written through the retained Native WSUS transport with durable resource evidence and owned compare-before-restore; no container is created and no scan, refresh or restart is requested.",
                ],
            },
            store,
            compliantMessage: "The WSUS detection frequency policy is configured to 20 hours; effective scheduling is not verified.",
            applicableMessage: "The WSUS detection frequency policy is not configured to 20 hours.",
            appliedMessage: "The WSUS detection frequency policy was configured to 20 hours; effective scheduling is not verified.",
            unsupportedReasonProvider: unsupportedReason,
            qualificationUnavailableReasonProvider: qualificationReason);
}
