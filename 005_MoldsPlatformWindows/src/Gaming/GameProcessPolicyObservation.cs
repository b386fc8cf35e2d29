/*
 * Immutable records that group one observation of a game process policy: the session and process
 * identity, three SHA-256 context strings, and the observed priority and CPU set ids. Priority is
 * nullable, and CpuSets is a read-only list of ids.
 */
using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

internal sealed record GameProcessPolicyContext(
    string ActorSha256,
    string BootSha256,
    string ObjectSha256);

internal sealed record GameProcessPolicyIdentity(
    Guid SessionId,
    Guid DraftId,
    Guid ProfileId,
    int ProcessId,
    DateTimeOffset ProcessStartUtc,
    string ExecutablePath,
    string ExecutableSha256);

internal sealed record GameProcessPolicyValue(
    GameModeProcessPriorityClass? Priority,
    IReadOnlyList<uint> CpuSets);

internal sealed record GameProcessPolicyObservation(
    GameProcessPolicyIdentity Identity,
    GameProcessPolicyContext Context,
    GameProcessPolicyValue Value);
