/*
 * Groups GPU presence, observation and ownership flags, an owned profile id, four profile state
 * snapshots and a detection backend into one immutable record with value equality.
 */
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Each positional parameter becomes an init-only property, and Lifecycle is declared nullable, so
/// it may be absent.
/// </summary>
internal sealed record NvidiaFirstReleaseProfileProjectionInput(
    bool HasNvidiaGpu,
    bool ObservationAvailable,
    bool ObservationIsComplete,
    bool OwnershipRootPresent,
    bool OwnershipStateValid,
    string OwnedProfileId,
    NvidiaProfileTransactionLifecycle? Lifecycle,
    NvidiaProfileStateSnapshot Current,
    NvidiaProfileStateSnapshot Applied,
    NvidiaProfileStateSnapshot SmartDesired,
    NvidiaProfileStateSnapshot MoldsDesired,
    NvidiaFirstReleaseProfileDetectionBackend DetectionBackend,
    string SanitizedDetailCode);
