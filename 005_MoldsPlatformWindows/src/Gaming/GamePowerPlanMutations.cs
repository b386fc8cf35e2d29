/*
 * Declares the transport seams for changing game power plans: selecting a plan, duplicating and
 * removing a created plan, and editing one setting. Each mutating call takes an observation named
 * expected, plus beforeDispatch and entered callbacks and a cancellation token, and returns a
 * reply. The creation and edit transports inherit Observe from a shared observation interface.
 * Selection has its own observation type built from the same source and temporary GUIDs.
 */
namespace Molds.Platform.Windows.Gaming;

internal interface IGamePowerPlanSelectionTransport
{
    GamePowerSelectionObservation Observe(Guid source, Guid temporary, CancellationToken token);

    GamePowerSelectionReply Select(
        GamePowerSelectionObservation expected,
        Guid target,
        Action beforeDispatch,
        Action entered,
        CancellationToken token);
}

internal interface IGamePowerPlanObservationTransport
{
    GamePowerCreationObservation Observe(Guid source, Guid temporary, CancellationToken token);
}

internal interface IGamePowerPlanCreationTransport : IGamePowerPlanObservationTransport
{
    GamePowerCreationReply Duplicate(
        GamePowerCreationObservation expected,
        Action beforeDispatch,
        Action entered,
        CancellationToken token);

    GamePowerCreationReply RemoveCreated(
        GamePowerCreationObservation expected,
        Action beforeDispatch,
        Action entered,
        CancellationToken token);
}

internal interface IGamePowerPlanEditTransport : IGamePowerPlanObservationTransport
{
    GamePowerCreationReply Edit(
        GamePowerCreationObservation expected,
        GamePowerEditField field,
        Power.PowerPolicyRawValue value,
        Action beforeDispatch,
        Action entered,
        CancellationToken token);
}
