/*
 * Two async refresh routines on the shell view model: one re-detects the NVIDIA driver profile
 * surface and the maximum-profile tweak card, the other re-checks the selected game profile's
 * executable identity and loads or clears its compatibility state. The NVIDIA routine runs callers
 * one at a time through a gate and uses a generation counter, so a caller that waited behind a
 * finished batch can skip repeating the work. The identity routine inspects the executable and may
 * refresh and save the stored profile. After the inspection and after later awaits, it returns
 * early if another profile has been selected, so results for a deselected profile are dropped.
 */
using System.IO;
using System.Linq;
using Molds.Core.Contracts;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Gpu;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    private async Task<bool> RefreshNvidiaMaximumProfileStatusAsync(bool forceRefresh = false)
    {
        // Captured before waiting on the gate, so a batch that completes during the wait changes
        // the counter and marks this request as already served.
        var requestGeneration = _nvidiaProfileBatchGeneration;
        await _nvidiaProfileBatchDetectionGate.WaitAsync();
        try
        {
            var nvidiaCardAlreadyFresh = _cardsById.TryGetValue("molds.nvidia.apply-nvpi", out var nvidiaCard)
                && nvidiaCard.IsDetectionFresh;
            // Example: a non-forced call captures generation 3 and waits while a batch bumps it to
            // 4, so it returns false. A forced call in the same case still proceeds unless both
            // the status and the card are already fresh.
            if (requestGeneration != _nvidiaProfileBatchGeneration && (!forceRefresh || _isNvidiaProfileStatusFresh && nvidiaCardAlreadyFresh))
            {
                return false;
            }

            // With no generation change, a non-forced call skips only when both the profile status
            // and the card's detection are fresh.
            if (!forceRefresh && _isNvidiaProfileStatusFresh && nvidiaCardAlreadyFresh)
            {
                return false;
            }

            // With no NVIDIA GPU, the unavailable result counts as fresh and the batch is counted,
            // so non-forced callers that were waiting skip.
            if (!HasNvidiaGpu)
            {
                var noGpuResult = NvidiaFirstReleaseProfileSurfaceResult.NvidiaUnavailable();
                _isNvidiaProfileStatusFresh = true;
                UpdateNvidiaProfileSurface(noGpuResult);
                UpdateMoldsNvidiaCardForNoCompatibleGpu();
                _nvidiaProfileBatchGeneration++;
                return true;
            }

            // Cleared before the background detection so the projected UI shows the status as not
            // fresh while it runs.
            _isNvidiaProfileStatusFresh = false;
            ProjectNvidiaProfileUiState();
            // Detection runs on the thread pool while the gate stays held, so only one detection
            // batch runs at a time.
            var result = await Task.Run(
                _nvidiaProfileService.DetectFirstReleaseProfileSurface);
            // Freshness follows whether detection completed, so an incomplete run stays stale and
            // the next non-forced call retries it.
            _isNvidiaProfileStatusFresh = result.DetectionCompleted;
            UpdateNvidiaProfileSurface(result);
            UpdateMoldsNvidiaCardFromProfileState(result.MoldsHistoricalState);
            SetMoldsNvidiaCardDetectionFresh(result.DetectionCompleted);
            var maximumTweak = _tweaks.FirstOrDefault(
                tweak => tweak.Metadata.Id == "nvidia.drs.maximum-profile");
            // If the maximum-profile tweak is absent, the card refresh is skipped but the batch is
            // still counted.
            if (maximumTweak is not null)
            {
                await RefreshGeneralCardDetectionAsync(maximumTweak);
                NvidiaMaximumCard?.MarkDetectionFresh(true);
                // Re-project after card refresh so the identity/stale checks against
                // NvidiaMaximumCard.ObservedAssignedAction are applied (not just snapshot fields).
                ProjectNvidiaProfileUiState();
            }

            _nvidiaProfileBatchGeneration++;
            return true;
        }
        finally
        {
            // Released in finally so an exception during detection does not leave later callers
            // waiting forever.
            _nvidiaProfileBatchDetectionGate.Release();
        }
    }

    private async Task RefreshSelectedGameIdentityAsync(GameModeProfile? profile)
    {
        if (profile is null)
        {
            _selectedGameIdentityAssessment = null;
            ClearGameModeCompatibilityState();
            IsGameModeIdentityChecking = false;
            RaiseGameModeProperties();
            return;
        }

        var profileId = profile.ProfileId;
        IsGameModeIdentityChecking = true;
        try
        {
            var inspection = _gameExecutableInspector.Inspect(profile.ExecutablePath);
            // The result is discarded if the selection has moved to another profile. The same
            // check follows each later await.
            if (SelectedGameProfile?.ProfileId != profileId)
            {
                return;
            }

            var assessment = _gameModeProfilePlanner.AssessExecutableIdentity(
                profile,
                inspection);
            // An unchanged executable still triggers a stored-identity refresh when the profile is
            // below schema 2, has never been confirmed, or differs from the inspection in product,
            // company, platform kind or platform app id. The app id is compared case-insensitively
            // and the other text fields exactly.
            if (assessment.Kind == GameExecutableIdentityChangeKind.Unchanged
                && (profile.SchemaVersion < 2
                    || !profile.LastIdentityConfirmedAtUtc.HasValue
                    || !string.Equals(
                        profile.ProductName,
                        inspection.ProductName,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        profile.CompanyName,
                        inspection.CompanyName,
                        StringComparison.Ordinal)
                    || profile.PlatformKind != inspection.PlatformKind
                    || !string.Equals(
                        profile.PlatformAppId,
                        inspection.PlatformAppId,
                        StringComparison.OrdinalIgnoreCase)))
            {
                var refreshed = _gameModeProfilePlanner.RefreshVerifiedIdentity(
                    profile,
                    inspection,
                    DateTimeOffset.UtcNow);
                ReplaceGameModeProfile(profile, refreshed);
                profile = refreshed;
                await SaveGameModeProfilesAsync();
                if (SelectedGameProfile?.ProfileId != profileId)
                {
                    return;
                }

                // Reassessed against the refreshed profile so the kept assessment matches the
                // saved data.
                assessment = _gameModeProfilePlanner.AssessExecutableIdentity(
                    profile,
                    inspection);
            }

            _selectedGameIdentityAssessment = assessment;
            // Compatibility state is loaded only for an unchanged identity. Any other kind clears
            // it.
            if (assessment.Kind == GameExecutableIdentityChangeKind.Unchanged)
            {
                await LoadGameModeCompatibilityStateAsync(profile);
                if (SelectedGameProfile?.ProfileId != profileId)
                {
                    return;
                }
            }
            else
            {
                ClearGameModeCompatibilityState();
            }

            // The status text is left alone while a recovery is pending or a session process is
            // running.
            if (!HasPendingGameModeRecovery && !IsGameModeProcessSessionRunning)
            {
                GameModeSetupStatus = assessment.Kind == GameExecutableIdentityChangeKind.Unchanged
                    ? $"{profile.DisplayName} is verified. Prepare a session, then start monitoring before you launch the game."
                    : assessment.Summary;
            }
        }
        catch (FileNotFoundException)
        {
            // A missing executable gets the Missing assessment instead of the generic failure
            // below. This catch must come first because FileNotFoundException is also an
            // Exception.
            if (SelectedGameProfile?.ProfileId == profileId)
            {
                _selectedGameIdentityAssessment = GameExecutableIdentityAssessment.Missing(
                    profile.ExecutablePath);
                ClearGameModeCompatibilityState();
                GameModeSetupStatus = _selectedGameIdentityAssessment.Summary;
            }
        }
        catch (Exception exception)
        {
            if (SelectedGameProfile?.ProfileId == profileId)
            {
                // Any other failure blocks session preparation and cannot be confirmed as a new
                // identity. Only the exception's type name goes into the summary.
                _selectedGameIdentityAssessment = new GameExecutableIdentityAssessment
                {
                    Kind = GameExecutableIdentityChangeKind.ReviewRequired,
                    Title = "IDENTITY CHECK UNAVAILABLE",
                    Summary = "MOLDS could not complete the read-only executable identity check "
                        + $"({exception.GetType().Name}). Session preparation remains blocked.",
                    CanConfirmNewIdentity = false,
                    BlocksSessionPreparation = true
                };
                _selectedGameIdentityAssessment.Validate();
                ClearGameModeCompatibilityState();
                GameModeSetupStatus = _selectedGameIdentityAssessment.Summary;
            }
        }
        finally
        {
            // The checking flag is cleared only when this profile is still selected. Otherwise it
            // is left as it is.
            if (SelectedGameProfile?.ProfileId == profileId)
            {
                IsGameModeIdentityChecking = false;
                RaiseGameModeProperties();
            }
        }
    }
}
