
namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
///     One topology-guarded PnP observation packet for a native storage-port service assertion.
/// </summary>
/// <param name="StartedAtUtc">UTC timestamp before this observation pass.</param>
/// <param name="CompletedAtUtc">UTC timestamp after this observation pass.</param>
/// <param name="EnumerationCompleted">Whether the pass reached a successful enumeration boundary.</param>
/// <param name="Bindings">Native devices that were both public storage-port peers and observed-service members.</param>
public sealed record StoragePortServicePass(
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    bool EnumerationCompleted,
    IReadOnlyList<StoragePortServiceBinding> Bindings);

/// <summary>
///     A structured failure observed while attempting to prove a native storage-port service peer.
/// </summary>
/// <param name="Pass">One-based observation pass index.</param>
/// <param name="Index">Device index when the fault was local to a device, otherwise unavailable.</param>
/// <param name="Stage">Topology facts, inventory, metadata, or topology-guard validation.</param>
/// <param name="FailureCode">Stable machine-readable failure code.</param>
/// <param name="NativeError">Win32 or CfgMgr32 code when Windows exposed one.</param>
public sealed record StoragePortServiceReadIssue(
    int Pass,
    uint? Index,
    string Stage,
    string FailureCode,
    int? NativeError);

/// <summary>
///     Two independent observations around the PnP snapshot used to select native storage-port service bindings.
/// </summary>
/// <param name="StartedAtUtc">UTC timestamp at the beginning of the bracketed service assertion attempt.</param>
/// <param name="CompletedAtUtc">UTC timestamp at the end of the bracketed service assertion attempt.</param>
/// <param name="Before">First observation pass.</param>
/// <param name="After">Second observation pass.</param>
/// <param name="StableAcrossPasses">Whether equivalent service bindings were observed in both passes.</param>
/// <param name="Issues">All structured observation failures; one pass may yield several independent facts.</param>
public sealed record StoragePortServiceRead(
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    StoragePortServicePass Before,
    StoragePortServicePass After,
    bool StableAcrossPasses,
    IReadOnlyList<StoragePortServiceReadIssue> Issues)
{
    /// <summary>
    ///     Gets whether both bracketing PnP reads completed successfully.
    /// </summary>
    public bool EnumerationCompleted => Before.EnumerationCompleted && After.EnumerationCompleted;

    /// <summary>
    ///     Gets whether Windows proved a stable native port/service-parent join.
    ///     This is deliberately only one evidence tier, not disk ownership and not a QUALIFIED assertion.
    /// </summary>
    public bool HasStableServiceBindings =>
        EnumerationCompleted && StableAcrossPasses && Issues.Count == 0 && After.Bindings.Count > 0 &&
        After.Bindings.All(b => b.ReadStatus == "ObservedService" && (b.InterfaceFlags & (1u << 0)) != 0 && (b.InterfaceFlags & ~((1u << 0) | (1u << 1))) == 0);

    /// <summary>
    ///     Gets whether the same PnP snapshot also carried a stable INF identity.
    ///     This remains descriptive driver-package evidence, not a AssertionResult.QUALIFIED or native miniport exposure.
    /// </summary>
    public bool HasStableDriverInfBindings =>
        HasStableServiceBindings && After.Bindings.All(b => b.DriverInf?.ReadStatus == "ObservedPublishedInfName");

    /// <summary>
    ///     Gets whether the same PnP snapshot also carried stable signed install-section tokens.
    ///     Not a AssertionResult.QUALIFIED, miniport consumer proof, or disk ownership proof.
    /// </summary>
    public bool HasStableDriverInstallSectionBindings =>
        HasStableDriverInfBindings && After.Bindings.All(b =>
            b.DriverInfSection?.ReadStatus == "ObservedSectionToken" &&
            b.DriverInfSectionExtension?.ReadStatus == "ObservedSectionToken");

    /// <summary>
    ///     Gets whether the native read has established a qualified storage-port assertion.
    ///     Descriptive service topology remains necessary, but it is not a product-qualified safety claim.
    /// </summary>
    public bool NativeQualified => false;

    /// <summary>
    ///     Gets whether the read proves miniport exposure by the service binding.
    ///     A service binding is an inert Windows enumerator relation; it is not kernel consumer proof.
    /// </summary>
    public bool MiniportConsumerProven => false;

    /// <summary>
    ///     Gets whether this read acquired the disk-to-controller mapping needed for ownership decisions.
    /// </summary>
    public bool DiskToControllerMappingAcquired => false;

    /// <summary>
    ///     Gets whether this read authorized mutation.
    /// </summary>
    public bool MutationAuthorized => false;

    /// <summary>
    ///     Gets whether this packet represents an atomic crash snapshot.
    /// </summary>
    public bool Atomic => false;
}
