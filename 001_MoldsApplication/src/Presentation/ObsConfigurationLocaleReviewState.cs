/*
 * Lists the three review states for OBS configuration locale checks.
 */
namespace Molds.Application.Presentation;

public enum ObsConfigurationLocaleReviewState
{
    NotRequested,
    NoFilesObserved,
    RequirementsObserved
}
