/*
 * Immutable record grouping network binding states with the receive side scaling and TCP
 * auto-tuning snapshots.
 */
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Recipes;

namespace Molds.Platform.Windows.Startup;

internal sealed record WindowsStartupDetectionSnapshot(
    IReadOnlyList<MoldsNetworkBindingState> NetworkBindings,
    ReceiveSideScalingSnapshot ReceiveSideScaling,
    TcpAutoTuningSnapshot TcpAutoTuning);
