/*
 * Record pairing a tweak with its display name and control count.
 */
using Molds.Core.Contracts;
using Molds.Core.Privacy;

namespace Molds.Platform.Windows.Privacy;

internal sealed record BrowserPrivacyComponentDefinition(
    ITweak Tweak,
    string DisplayName,
    int ControlCount);
