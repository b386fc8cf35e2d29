/*
 * Pairs a tweak with its display name and control count.
 */
using Molds.Core.Contracts;

namespace Molds.Platform.Windows.Privacy;

internal sealed record MaximumAppPrivacyComponentDefinition(ITweak Tweak, string DisplayName, int ControlCount);
