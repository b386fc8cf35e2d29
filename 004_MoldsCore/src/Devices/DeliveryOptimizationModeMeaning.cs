namespace Molds.Core.Devices;

/// <summary>A registry-backed interpretation of one configured Delivery Optimization mode value.</summary>
/// <param name="IsKnown">True only for a documented Microsoft Learn mode.</param>
/// <param name="PeerSharingRequested">
/// The inspected configured mode, when recognized. This never proves a service is
/// running, peers are connected, or bytes have been shared.
/// </param>
/// <param name="DeprecatedOnWindows11">
/// True only for the documented deprecated DNON setting. A true value means the
/// host may ignore the configured mode rather than silently changing it.
/// </param>
public sealed record DeliveryOptimizationModeMeaning(
    bool IsKnown,
    bool? PeerSharingRequested,
    bool DeprecatedOnWindows11,
    string Summary);
