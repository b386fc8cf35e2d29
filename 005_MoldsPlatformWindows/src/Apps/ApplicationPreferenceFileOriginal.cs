/*
 * Pairs a trust file state with a numeric creation time.
 */
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

internal sealed record ApplicationPreferenceFileOriginal(
    WindowsTrustFileState State,
    long CreationTime);
