using Molds.Application.Presentation;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Reads OBS configuration facts for the application review workflow.
/// </summary>
public sealed class WindowsObsConfigurationReviewReader
{
    /// <summary>
    /// Passes the locale flag and token through to the native configuration review observation.
    /// </summary>
    public ObsConfigurationReviewObservation ObserveStandard(bool includeLocaleRequirements, CancellationToken token)
        => WindowsObsFileRecipeFactory.ObserveNativeConfigurationReview(includeLocaleRequirements, token);
}
