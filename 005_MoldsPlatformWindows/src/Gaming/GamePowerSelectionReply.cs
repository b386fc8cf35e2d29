/*
 * Holds before and after observations, whether the setter was entered, and an optional status and
 * error type.
 */
namespace Molds.Platform.Windows.Gaming;

internal sealed record GamePowerSelectionReply(
    GamePowerSelectionObservation Before,
    GamePowerSelectionObservation After,
    bool SetterEntered,
    uint? Status,
    string? ErrorType);
