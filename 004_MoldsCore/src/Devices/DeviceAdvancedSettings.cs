/*
 * Enums for device and network-adapter advanced settings: a power recommendation, a decision for
 * each network setting, and the kinds of network setting considered.
 */
namespace Molds.Core.Devices;

/// <summary>
/// Both recommendation enums put Preserve at zero, so an unset value defaults to Preserve.
/// </summary>
public enum DevicePowerRecommendation
{
    Preserve = 0,
    Observe = 1,
    ReviewOnAcOnly = 2,
    ReviewForStability = 3,
    ManualReview = 4,
}

public enum NetworkAdvancedSettingDecision
{
    Preserve = 0,
    Observe = 1,
    BenchmarkOnly = 2,
    ReviewForStability = 3,
    ManualReview = 4,
}

public enum NetworkAdvancedSettingKind
{
    ReceiveSideScaling = 0,
    ReceiveSegmentCoalescing = 1,
    LargeSendOffload = 2,
    ChecksumOffload = 3,
    EnergyEfficientEthernet = 4,
    InterruptModeration = 5,
    FlowControl = 6,
    JumboPacket = 7,
    ReceiveBuffers = 8,
    TransmitBuffers = 9,
    VendorPowerSaving = 10,
}
