/*
 * Runs a caller-supplied OBS configuration observer on a thread-pool thread and turns its result
 * into a review contract. ReviewAsync validates the selection and returns early for the unselected
 * and portable or custom cases without calling the observer. Otherwise it checks the returned
 * observation for internal consistency before describing it. Every outcome is built through the
 * local Result function, which stamps the selection, the locale flag and the start and completion
 * times. Cancellation propagates as an exception, while every other failure except out-of-memory
 * becomes an Unavailable contract.
 */
using Molds.Contracts.Presentation;

namespace Molds.Application.Presentation;

/// <summary>
/// Raw result of one observation pass; the coordinator checks that its counts and locale state
/// agree before using it.
/// </summary>
public sealed record ObsConfigurationReviewObservation(
    bool ReviewedCoreFilesMatched,
    int InstallationCount,
    ObsConfigurationLocaleReviewState LocaleState,
    int LocaleDirectoryCount);

public sealed class ObsConfigurationReviewCoordinator
{
    /// <summary>
    /// Observer called with the selection, the locale-request flag and the token; the constructor
    /// requires it to be non-null.
    /// </summary>
    private readonly Func<
        ObsConfigurationSelection,
        bool,
        CancellationToken,
        ObsConfigurationReviewObservation> _observe;

    public ObsConfigurationReviewCoordinator(
        Func<ObsConfigurationSelection, bool, CancellationToken, ObsConfigurationReviewObservation> observe)
    {
        _observe = observe ?? throw new ArgumentNullException(nameof(observe));
    }

    public async Task<ObsConfigurationReviewContract> ReviewAsync(
        ObsConfigurationSelection selection,
        bool includeLocaleRequirements,
        CancellationToken cancellationToken = default)
    {
        // Enum.IsDefined rejects numeric values cast to the enum that match no declared member.
        if (!Enum.IsDefined(selection))
        {
            throw new ArgumentOutOfRangeException(nameof(selection));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Captured before the early returns, so a contract returned without observing still
        // reports a start time.
        var started = DateTimeOffset.UtcNow;

        if (selection == ObsConfigurationSelection.Unselected)
        {
            return Result(
                ObsConfigurationReviewStatus.SelectionRequired,
                "Choose an OBS configuration",
                "Select the configuration to review. No application files have been read.");
        }

        if (selection == ObsConfigurationSelection.PortableOrCustom)
        {
            return Result(
                ObsConfigurationReviewStatus.Unavailable,
                "Separate configuration review required",
                "Portable and custom locations require their own qualified selection. The standard profile will not be substituted.");
        }

        try
        {
            // Task.Run keeps the synchronous observer off the caller's context. The token goes
            // both to the observer and to Task.Run, which does not start the delegate if the token
            // is already cancelled.
            var observation = await Task.Run(
                () => _observe(selection, includeLocaleRequirements, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            // Checked again so that a cancellation arriving while the observer ran ends in an
            // exception, not a contract.
            cancellationToken.ThrowIfCancellationRequested();

            // The core files must match, with one or two installations, a declared locale state
            // and 0 to 128 locale directories. If locales were not requested, the state must be
            // NotRequested with zero directories. If they were requested, the state must not be
            // NotRequested; NoFilesObserved needs zero directories and any other state needs at
            // least one. For example, requested with NoFilesObserved and 3 directories is
            // rejected.
            var valid = observation is not null
                && observation.ReviewedCoreFilesMatched
                && observation.InstallationCount is >= 1 and <= 2
                && Enum.IsDefined(observation.LocaleState)
                && observation.LocaleDirectoryCount is >= 0 and <= 128
                && (includeLocaleRequirements || (observation.LocaleState == ObsConfigurationLocaleReviewState.NotRequested
                    && observation.LocaleDirectoryCount == 0))
                && (!includeLocaleRequirements || (observation.LocaleState != ObsConfigurationLocaleReviewState.NotRequested
                    && (observation.LocaleState == ObsConfigurationLocaleReviewState.NoFilesObserved
                        ? observation!.LocaleDirectoryCount == 0
                        : observation!.LocaleDirectoryCount > 0)));
            if (!valid)
            {
                return Result(
                    ObsConfigurationReviewStatus.Unavailable,
                    "Configuration review unavailable",
                    "The selected consumer, configuration or language requirements could not be established completely. No settings were changed.");
            }

            // Validation limited InstallationCount to 1 or 2, so these two messages cover every
            // accepted count.
            var consumer = observation!.InstallationCount == 1
                ? "Reviewed core files match in one selected installation."
                : "Reviewed core files match in two selected installations.";
            // The default arm covers the remaining declared states, which validation paired with
            // at least one directory.
            var locale = observation.LocaleState switch
            {
                ObsConfigurationLocaleReviewState.NotRequested =>
                    "Locale resources are not selected for this review.",
                ObsConfigurationLocaleReviewState.NoFilesObserved =>
                    "No locale files matched the declared selection. Language dependencies were not acquired.",
                _ => "Configured language requirements were acquired for the selected locale directories.",
            };
            return Result(
                ObsConfigurationReviewStatus.Observed,
                "Standard configuration observed",
                "Sequential read-only observations do not verify launch mode, active modules or effective behavior. Apply remains unavailable.",
                consumer,
                locale);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation reaches the caller instead of being reported as
            // Unavailable. This catch must come before the general one, whose filter would
            // otherwise absorb it.
            throw;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Observer exceptions get the same Unavailable text as failed validation, so the two
            // cases look identical to the caller.
            return Result(
                ObsConfigurationReviewStatus.Unavailable,
                "Configuration review unavailable",
                "The selected consumer, configuration or language requirements could not be established completely. No settings were changed.");
        }

        // Local function that captures the selection, includeLocaleRequirements and started. The
        // completion time is read on each call, and consumer and locale default to empty strings
        // for results that were not observed.
        ObsConfigurationReviewContract Result(
            ObsConfigurationReviewStatus status,
            string summary,
            string detail,
            string consumer = "",
            string locale = "") =>
            new(
                status,
                selection,
                includeLocaleRequirements,
                started,
                DateTimeOffset.UtcNow,
                summary,
                detail,
                consumer,
                locale);
    }
}
