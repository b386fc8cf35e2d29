/*
 * Builds the QoS Network Control stored-mapping tweak and the SMB client stored-cache tweak over
 * local-machine registry preference stores. Each factory has a native path and a testing path. The
 * native path gives the tweak a store bound to the real registry, a fixed pending-qualification
 * reason and no support reason. The testing path swaps in caller-supplied capture, write,
 * key-removal and context delegates together with both reasons. In both paths the tweak receives a
 * lambda that maps a selected request to registry targets through Targets before building its
 * store.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Tweaks;

public static class WindowsQosNetworkControlStoredMappingsFactory
{
    /// <summary>
    /// Returned by the native tweak's qualification-reason callback and also exposed publicly
    /// through NativeQualificationPendingReason.
    /// </summary>
    private const string NativeQualificationReason = "Network Control QoS stored mappings require target-Windows applicability, exact mutation/recovery and activation qualification. No value will be changed.";

    public static string NativeQualificationPendingReason => NativeQualificationReason;

    /// <summary>
    /// A null request creates the tweak without a request, skipping validation; any other request
    /// must pass Validate first.
    /// </summary>
    public static IQosNetworkControlStoredMappingsParticipant CreateParticipant(QosNetworkControlStoredMappingsRequest? request = null) =>
        request is null ? Create() : Create(request);

    internal static QosNetworkControlStoredMappingsTweak Create() => CreateNative(null);

    internal static QosNetworkControlStoredMappingsTweak Create(QosNetworkControlStoredMappingsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        return CreateNative(request);
    }

    /// <summary>
    /// Arguments in order are the request (possibly null), a store factory run on a selected
    /// request, a constant qualification reason, a support reason that is always null, and false
    /// where the testing path passes true.
    /// </summary>
    private static QosNetworkControlStoredMappingsTweak CreateNative(QosNetworkControlStoredMappingsRequest? request) => new(
        request,
        selected => LocalMachineRegistryPreferenceGroupStore.CreateQosNetworkControlNativeBound(Targets(selected)),
        () => NativeQualificationReason,
        () => null,
        false);

    internal static QosNetworkControlStoredMappingsTweak CreateContextBoundForTesting(
        QosNetworkControlStoredMappingsRequest request,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> qualificationReason,
        Func<string?> supportOrManagementReason)
    {
        // The request is validated before the delegate null checks, so an invalid request throws
        // its validation error even when a delegate is also null.
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(supportOrManagementReason);
        return new QosNetworkControlStoredMappingsTweak(
            request,
            selected => LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(
                Targets(selected),
                capture,
                write,
                removeEmptyKey,
                readContext),
            qualificationReason,
            supportOrManagementReason,
            true);
    }

    /// <summary>
    /// Target selection for QoS is handed off entirely to QosNetworkControlStoredMappingsSelection.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTarget[] Targets(QosNetworkControlStoredMappingsRequest request) =>
        QosNetworkControlStoredMappingsSelection.Targets(request);
}

public static class WindowsSmbClientStoredCacheConfigurationFactory
{
    private const string NativeQualificationReason = "SMB stored cache configuration requires target-Windows context, exact mutation/recovery and activation qualification. No value will be changed.";

    public static string NativeQualificationPendingReason => NativeQualificationReason;

    /// <summary>
    /// Same contract as the QoS factory: a null request skips validation, while a non-null one is
    /// validated before construction.
    /// </summary>
    public static ISmbClientStoredCacheConfigurationParticipant CreateParticipant(SmbClientStoredCacheRequest? request = null) =>
        request is null ? Create() : Create(request);

    internal static SmbClientStoredCacheConfigurationTweak Create() => CreateNative(null);

    internal static SmbClientStoredCacheConfigurationTweak Create(SmbClientStoredCacheRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        return CreateNative(request);
    }

    /// <summary>
    /// Mirrors the QoS native path, but with the SMB-specific native-bound store and its own reason
    /// text.
    /// </summary>
    private static SmbClientStoredCacheConfigurationTweak CreateNative(SmbClientStoredCacheRequest? request) => new(
        request,
        selected => LocalMachineRegistryPreferenceGroupStore.CreateSmbStoredCacheNativeBound(Targets(selected)),
        () => NativeQualificationReason,
        () => null,
        false);

    /// <summary>
    /// Beyond its SMB types, this follows the same order as the QoS testing factory: validate the
    /// request, null-check every delegate, then pass true as the final flag.
    /// </summary>
    internal static SmbClientStoredCacheConfigurationTweak CreateContextBoundForTesting(
        SmbClientStoredCacheRequest request,
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey,
        Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> qualificationReason,
        Func<string?> supportOrManagementReason)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(supportOrManagementReason);
        return new SmbClientStoredCacheConfigurationTweak(
            request,
            selected => LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(
                Targets(selected),
                capture,
                write,
                removeEmptyKey,
                readContext),
            qualificationReason,
            supportOrManagementReason,
            true);
    }

    /// <summary>
    /// Validates again because it is reachable both directly and through the store-factory lambda,
    /// so an invalid request throws here too. It produces three DWORD-style integer values, all
    /// under the same workstation service Parameters key.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTarget[] Targets(SmbClientStoredCacheRequest request)
    {
        request.Validate();
        return
        [
            new(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "FileInfoCacheEntriesMax", checked((int)request.FileInfoCacheEntriesMax)),
            new(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "DirectoryCacheEntriesMax", checked((int)request.DirectoryCacheEntriesMax)),
            new(@"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters", "FileNotFoundCacheEntriesMax", checked((int)request.FileNotFoundCacheEntriesMax))
        ];
    }
}
