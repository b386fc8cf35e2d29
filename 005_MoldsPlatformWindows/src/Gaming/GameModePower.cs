/*
 * Declares two immutable records: a context of four digest strings, and a created object holding
 * three digest strings plus observed public power scheme content.
 */
using Molds.Platform.Windows.Power;

namespace Molds.Platform.Windows.Gaming;

internal sealed record GamePowerCreationContext(
    string MachineSha256,
    string ActorSha256,
    string BootSha256,
    string NamespaceSha256);

internal sealed record GamePowerCreatedObject(
    string InstanceSha256,
    string SecuritySha256,
    string BackingStateSha256,
    PowerSchemeContentObservation PublicContent);
