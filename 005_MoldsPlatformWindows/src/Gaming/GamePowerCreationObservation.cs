/*
 * Immutable record of one observation of a game power-scheme creation: source and temporary scheme
 * identities, the active scheme, source content and timing window.
 */
namespace Molds.Platform.Windows.Gaming;

internal sealed record
    GamePowerCreationObservation
(
    GamePowerCreationContext Context,
    System.Guid SourceGuid,
    System.Guid TemporaryGuid,
    string SourceInstanceSha256,
    System.Guid ActiveSchemeGuid,
    Molds.Platform.Windows.Power
        .PowerSchemeContentObservation
    Source,
    GamePowerCreatedObject Temporary,
    System.DateTimeOffset StartedUtc,
    System.DateTimeOffset EndedUtc
);
