/*
 * Holds one power scheme's GUID, display name and whether it is active.
 */
using Molds.Core.Power;

namespace Molds.Platform.Windows.Power;

internal sealed record WindowsPowerScheme(Guid SchemeGuid, string FriendlyName, bool IsActive);
