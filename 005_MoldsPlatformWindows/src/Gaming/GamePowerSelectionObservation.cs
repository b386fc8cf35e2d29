/*
 * Bundles a creation frame and a scheme selection with start and end timestamps.
 */
using System;
using Molds.Core.Power;

namespace Molds.Platform.Windows.Gaming;

internal sealed record GamePowerSelectionObservation(
    GamePowerCreationObservation Frame,
    PowerSchemeSelectionObservation Selection,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc);
