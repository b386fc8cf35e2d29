/*
 * Runs single-card system actions for the General view: guards that decide whether a card's action
 * or reset may be offered, a request step that re-detects the tweak and either opens a
 * confirmation or applies at once, and apply and reset paths that execute one tweak through the
 * general transaction engine. Request and apply share the pending card, tweak and detection
 * fields, so apply must follow a request that stored them. Every mutation sets
 * IsGeneralActionBusy, takes the operation gate, loads history authority, executes, persists the
 * report and then refreshes card detection and history. The history loaders at the end supply the
 * authority records these mutations check against.
 */
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using Molds.Application;
using Molds.Application.Experiments.Network;
using Molds.Application.Licensing;
using Molds.Application.Presentation;
using Molds.Core;
using Molds.Contracts.Presentation;
using Molds.Core.Bios.Nvram;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gpu;
using Molds.Core.Network;
using Molds.Core.Recovery;
using Molds.Desktop.Services;
using Molds.Infrastructure;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Recovery;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    // Direct recoverable actions use one authoritative guard so a disabled
    // button and the command can never disagree about shared safety work.
    private bool CanRequestExternalMoldsReset(TweakCardViewModel card)
    {
        // A null card throws rather than returning false, so callers must pass a real card.
        ArgumentNullException.ThrowIfNull(card);
        // Card-level eligibility is checked first: a card without external-reset support, or
        // outside the safe-action policy, is never offered a reset, whatever the rest of the shell
        // state.
        if (!card.SupportsMoldsExternalReset)
        {
            return false;
        }

        if (!GeneralSafeActionPolicy.IsAllowed(card.Id))
        {
            return false;
        }

        // A stale detection means the card's shown state may not match the system, so a reset is
        // refused until detection is fresh again.
        if (!card.IsDetectionFresh)
        {
            return false;
        }

        // The reset path loads history authority and executes against the current profile, and it
        // returns early without either, so both must already be available here.
        if (!_isGeneralHistoryReady)
        {
            return false;
        }

        if (_currentSystemProfile is null)
        {
            return false;
        }

        // Only one general action may run at a time; ResetToWindowsDefaultCoreAsync sets
        // IsGeneralActionBusy for the whole transaction, which makes this check fail until it
        // finishes.
        if (IsGeneralActionBusy)
        {
            return false;
        }

        if (IsGeneralActionConfirmationOpen)
        {
            return false;
        }

        if (IsApplicationOptimizationLevelSelectorOpen ||
            IsGeneralRestoreConfirmationOpen)
        {
            return false;
        }

        // Validation is an audit transaction, not a mutation. While its
        // execution, report creation/presentation, or final disposition are
        // visible, general actions must stay unavailable so one validation
        // identity can never be attributed to another outcome.
        if (IsExecutionOverlayOpen)
        {
            return false;
        }

        // Benchmarks, pending network EEE recovery and every game mode activity below each block
        // the reset while they are running or pending.
        if (IsLiveBenchmarkRunning)
        {
            return false;
        }

        if (IsBenchmarkConsentOpen)
        {
            return false;
        }

        if (_networkEeeBenchmarkRunner.HasPendingRecovery)
        {
            return false;
        }

        if (IsGameModeSetupBusy)
        {
            return false;
        }

        if (IsGameModeProcessSessionRunning)
        {
            return false;
        }

        if (HasPendingGameModeRecovery)
        {
            return false;
        }

        if (IsGameModePresetBenchmarkActive)
        {
            return false;
        }

        if (IsGameModeCompatibilityCheckRunning)
        {
            return false;
        }

        if (IsGameModeFrameTelemetryRunning)
        {
            return false;
        }

        // When no activity blocks, the result depends only on whether the general history
        // currently has an authority issue.
        return !HasGeneralHistoryAuthorityIssue;
    }

    /// <summary>
    /// True for ids that need NVRAM risk confirmation, any network adapter keyword or keyword-set
    /// definition, any GPU driver registry definition, the NVIDIA ECC id and the leftover service
    /// keys id; RequestGeneralSafeActionAsync uses it to route these through the visible
    /// confirmation unless the click was a direct switch click.
    /// </summary>
    private static bool RequiresAdapterRestartConfirmation(string tweakId)
    {
        return NvramWarningDefinitions.RequiresRiskConfirmation(tweakId) ||
            NetworkAdapterKeywordDefinitions.Find(tweakId) is not null ||
            NetworkAdapterKeywordSetDefinitions.Find(tweakId) is not null ||
            GpuDriverRegistryDefinitions.Find(tweakId) is not null ||
            tweakId == "molds.nvidia.disable-ecc" ||
            tweakId == LeftoverServiceKeysId;
    }

    /// <summary>
    /// Runs the reset the user confirmed; for a BIOS firmware card it does nothing unless the
    /// confirmation dialog is still open, and it leaves the pending state untouched in that case.
    /// </summary>
    private async Task ConfirmPendingExternalResetAsync()
    {
        var card = _pendingGeneralActionCard;
        if (card?.IsBiosFirmwareCard == true && !IsGeneralActionConfirmationOpen)
        {
            return;
        }

        // The pending flag and action are cleared before the reset starts, so a second confirm
        // cannot run the same reset twice.
        _pendingExternalResetConfirmation = false;
        ClearPendingGeneralAction();
        if (card is not null)
        {
            // Passes true for biosRiskConfirmed because reaching this point means the confirmation
            // step was taken.
            await RunCardToggleTransitionAsync(card, targetIsOn: false,
                () => ResetExternalMoldsStateAsync(card, true));
        }
    }

    /// <summary>
    /// A null fallbackState makes the core path use CanRequestExternalMoldsReset as its guard; with
    /// the default biosRiskConfirmed of false a BIOS firmware card returns without doing anything.
    /// </summary>
    private Task ResetExternalMoldsStateAsync(
        TweakCardViewModel card,
        bool biosRiskConfirmed = false)
    {
        return ResetToWindowsDefaultCoreAsync(card, fallbackState: null, biosRiskConfirmed);
    }

    private async Task ResetToWindowsDefaultCoreAsync(
        TweakCardViewModel card,
        string? fallbackState,
        bool biosRiskConfirmed = false)
    {
        // BIOS firmware cards are reset only when the caller states that the risk was confirmed.
        if (card.IsBiosFirmwareCard && !biosRiskConfirmed)
        {
            return;
        }

        // The catalog tweak is matched by id without regard to case, the same way the request path
        // finds it.
        var original = _tweaks.FirstOrDefault(candidate =>
            string.Equals(candidate.Metadata.Id, card.Id, StringComparison.OrdinalIgnoreCase));
        var profile = _currentSystemProfile;
        // The guard depends on the caller: a null fallbackState means a normal external reset,
        // while a non-null one means a reset after a refused restore, which uses
        // CanResetAfterRestoreRefusal. The catalog must also know how to reset the id.
        if (original is null || profile is null ||
            !(fallbackState is null ? CanRequestExternalMoldsReset(card) : CanResetAfterRestoreRefusal(card)) ||
            !ExternalResetCatalog.CanReset(original.Metadata.Id))
        {
            return;
        }

        // NVRAM recipe and dual-mode BIOS tweaks count as firmware resets and take priority over
        // the Windows-default label when the properties are built below.
        var firmwareDefaultReset = original is NvramRecipeTweak or BiosDualModeTweak;
        var windowsDefaultReset = ExternalResetCatalog.IsWindowsDefaultReset(original.Metadata.Id);
        var resetTweak = ExternalResetCatalog.CreateResetTweak(original);
        // Busy is set and the overlay closed before any await, so the guards refuse other actions
        // at once while the gate is awaited; a fresh operation id ties the progress and outcome
        // experiences to this reset.
        IsGeneralActionBusy = true;
        IsExecutionOverlayOpen = false;
        _executionOperationId = Guid.NewGuid();
        ExecutionExperience = _executionExperienceFactory.CreateGeneralSafeActionProgress(
            _executionOperationId,
            card.DisplayTitle,
            fallbackState ?? "Active outside MOLDS",
            original.Metadata.Id.StartsWith("bios.nvram.", StringComparison.Ordinal)
                ? "Documented firmware OFF option"
                : "Windows default");
        try
        {
            // The gate lease is disposed asynchronously when the try block exits, including on
            // exceptions, so a failed reset never leaves the gate held.
            await using var operationLease = await _generalActionOperationGate.AcquireAsync(CancellationToken.None);
            // The reset is a recoverable system action: clearing visible
            // ownership still yields a transaction+backup receipt so the
            // action can be undone and audited.
            var historyAuthority = await EnsureGeneralMutationAuthorityAsync();
            // The ownership check uses the records from the authority snapshot just loaded, so it
            // sees history as it stands right before execution.
            await EnsureNoSharedTargetOwnerUsingSavedSelectionsAsync(original, profile, historyAuthority.Records);
            // Source and operation labels follow one precedence: firmware, then Windows default,
            // then plain external reset. For example, an NvramRecipeTweak gets
            // "desktop-firmware-option-reset" and "bios-documented-option-reset" even when the
            // catalog also lists its id as a Windows-default reset.
            var properties = new Dictionary<string, string>(
                CreateGeneralActionProperties(
                    firmwareDefaultReset
                        ? "desktop-firmware-option-reset"
                        : windowsDefaultReset
                            ? "desktop-windows-default-reset"
                            : "desktop-molds-external-reset"),
                StringComparer.Ordinal)
            {
                ["confirmedTweakId"] = original.Metadata.Id,
                ["operation"] = firmwareDefaultReset
                    ? "bios-documented-option-reset"
                    : windowsDefaultReset
                        ? "windows-default-reset"
                        : "molds-external-reset"
            };

            // The reset tweak runs alone as an apply with advanced consent, so the engine records
            // it as a normal transaction with its own backup.
            var report = await _generalActionTransactionEngine.ExecuteAsync(
                [resetTweak],
                profile,
                new ExecutionOptions
                {
                    Mode = ExecutionMode.Apply,
                    AdvancedConsent = true,
                    Properties = properties
                });
            // The transaction report becomes the latest general outcome and any earlier restore
            // report is dropped, so the UI shows only this result.
            _latestGeneralTransactionReport = report;
            _latestGeneralRestoreReport = null;
            var reportPersisted = await PersistGeneralTransactionReportAsync(report, resetTweak, profile);
            // Persisting may replace the stored latest report, so that stored value is read back
            // and used for the outcome.
            report = _latestGeneralTransactionReport ?? report;
            ExecutionExperience = _executionExperienceFactory.CreateGeneralSafeActionOutcome(
                _executionOperationId,
                card.DisplayTitle,
                report,
                reportPersisted);
            // Detection is refreshed from the original tweak, not the reset tweak, so the card
            // shows its own state after the reset.
            await RefreshGeneralCardDetectionAsync(original);

            // History is reloaded only when the receipt was saved; otherwise only the
            // latest-transaction bindings are raised, because stored history did not change.
            if (reportPersisted)
            {
                await RefreshGeneralSafeActionHistoryAsync();
            }
            else
            {
                RaiseLatestGeneralTransactionProperties();
            }

            // The overlay was closed at the start, so a successful, persisted reset stays silent;
            // a failure or an unsaved receipt opens it.
            if (report.Status != TransactionStatus.Succeeded || !reportPersisted)
            {
                IsExecutionOverlayOpen = true;
            }
        }
        catch (Exception exception)
        {
            // Any exception, including a history authority failure or a gate failure, becomes a
            // blocked report that is shown but never persisted.
            var report = BuildDesktopBlockedReport(
                original.Metadata.Id,
                exception);
            _latestGeneralTransactionReport = report;
            _latestGeneralRestoreReport = null;
            ExecutionExperience = _executionExperienceFactory.CreateGeneralSafeActionOutcome(
                _executionOperationId,
                card.DisplayTitle,
                report,
                reportPersisted: false);
            IsExecutionOverlayOpen = true;
            RaiseLatestGeneralTransactionProperties();
        }
        finally
        {
            // Busy is cleared first so that the command re-check triggered below sees the finished
            // state and can enable the card again.
            IsGeneralActionBusy = false;
            RaiseExecutionExperienceProperties();
            if (RequestCardActionCommand is RelayCommand command)
            {
                command.RaiseCanExecuteChanged();
            }
        }
    }

    private bool CanRequestGeneralSafeAction(TweakCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // The pattern binds before &&, so the card's state must be Available, Recommended or
        // Optional and, in addition, the review guard must pass.
        return card.State is TweakCardState.Available or TweakCardState.Recommended or TweakCardState.Optional &&
            CanReviewGeneralSafeAction(card);
    }

    private bool CanRechooseApplicationLevel(TweakCardViewModel card)
    {
        // Choosing another level is possible only for application optimization cards that allow
        // it, and it goes through the same review guard as a first request.
        return IsApplicationOptimizationId(card.Id) &&
            card.CanChooseAnotherApplicationLevel &&
            CanReviewGeneralSafeAction(card);
    }

    /// <summary>
    /// Holds the same state checks as CanRequestExternalMoldsReset, without requiring
    /// external-reset support, and also refuses once a runtime-protection close has been requested.
    /// </summary>
    private bool CanReviewGeneralSafeAction(TweakCardViewModel card)
    {
        if (_runtimeProtectionCloseRequested)
        {
            return false;
        }

        if (!GeneralSafeActionPolicy.IsAllowed(card.Id))
        {
            return false;
        }

        if (!card.IsDetectionFresh)
        {
            return false;
        }

        if (!_isGeneralHistoryReady)
        {
            return false;
        }

        if (_currentSystemProfile is null)
        {
            return false;
        }

        if (IsGeneralActionBusy)
        {
            return false;
        }

        if (IsGeneralActionConfirmationOpen)
        {
            return false;
        }

        if (IsApplicationOptimizationLevelSelectorOpen ||
            IsGeneralRestoreConfirmationOpen ||
            IsExecutionOverlayOpen || IsLiveBenchmarkRunning || IsBenchmarkConsentOpen ||
            _networkEeeBenchmarkRunner.HasPendingRecovery ||
            IsGameModeSetupBusy || IsGameModeProcessSessionRunning || HasPendingGameModeRecovery ||
            IsGameModePresetBenchmarkActive || IsGameModeCompatibilityCheckRunning ||
            IsGameModeFrameTelemetryRunning)
        {
            return false;
        }

        return !HasGeneralHistoryAuthorityIssue;
    }

    /// <summary>
    /// Re-detects the tweak right before acting, so a choice is always based on current system
    /// state rather than on the card's last refresh.
    /// </summary>
    private async Task RequestGeneralSafeActionAsync(TweakCardViewModel card)
    {
        var tweak = _tweaks.FirstOrDefault(candidate =>
            string.Equals(candidate.Metadata.Id, card.Id, StringComparison.OrdinalIgnoreCase));
        var profile = _currentSystemProfile;
        if (tweak is null || profile is null ||
            !GeneralSafeActionPolicy.IsAllowed(tweak.Metadata.Id))
        {
            return;
        }

        // Busy covers only detection and card refresh here; it is cleared in finally before the
        // apply starts.
        IsGeneralActionBusy = true;
        var shouldApply = false;
        try
        {
            // Each request uses a new context id and timestamp with the direct-toggle source,
            // separate from the later apply's transaction.
            var context = new TweakExecutionContext(
                Guid.NewGuid(),
                DateTimeOffset.UtcNow,
                profile,
                CreateGeneralActionProperties("desktop-general-direct-toggle"));
            var detection = await tweak.DetectAsync(context, CancellationToken.None);
            await RefreshGeneralCardAsync(tweak, detection);
            if (detection.Applicability == Applicability.Blocked &&
                IsApplicationOptimizationId(card.Id) &&
                string.Equals(
                    _selectedApplicationOptimizationId,
                    card.Id,
                    StringComparison.OrdinalIgnoreCase))
            {
                // A blocked level reverts just like an unsupported optimization:
                // the next selection is again a fresh compatibility choice.
                card.RememberApplicationLevelRefusal();
                ClearApplicationOptimizationActionSelection();
            }

            // Any result other than Applicable ends the request; the card has already been
            // refreshed to show why.
            if (detection.Applicability != Applicability.Applicable)
            {
                return;
            }

            // The card, tweak and detection are stored together as the pending action that the
            // apply path and the confirmation bindings read.
            _pendingGeneralActionCard = card;
            _pendingGeneralActionTweak = tweak;
            _pendingGeneralActionDetection = detection;
            RaiseGeneralActionConfirmationProperties();
            IsDetailsOpen = false;
            // Risky ids open the confirmation dialog and wait for the user, except when the click
            // was a direct switch click.
            if (RequiresAdapterRestartConfirmation(card.Id) && !IsDirectSwitchClick(card))
            {
                IsGeneralActionConfirmationOpen = true;
                return;
            }

            // This is set only as the last step of the try block, so any exception leaves it false
            // and nothing is applied.
            shouldApply = true;
        }
        catch
        {
            // Unexpected presentation or system-state failures may leave MOLDS in a partially
            // updated state. Rebuild the complete model before returning control to the user.
            await InitializeAsync();
        }
        finally
        {
            IsGeneralActionBusy = false;
        }

        // The apply runs after finally has cleared busy, because the apply core returns without
        // doing anything while IsGeneralActionBusy is true.
        if (shouldApply)
        {
            await ApplyPendingGeneralActionCoreAsync(requireVisibleConfirmation: false);
        }
    }

    /// <summary>
    /// The dialog path: it applies only while the confirmation dialog is still open.
    /// </summary>
    private async Task ApplyPendingGeneralActionAsync()
    {
        await ApplyPendingGeneralActionCoreAsync(requireVisibleConfirmation: true);
    }

    /// <summary>
    /// Applies the stored pending action; requireVisibleConfirmation chooses between the dialog
    /// flow with its overlay and the silent direct-toggle flow.
    /// </summary>
    private async Task ApplyPendingGeneralActionCoreAsync(bool requireVisibleConfirmation)
    {
        if (_runtimeProtectionCloseRequested)
        {
            return;
        }

        // A BIOS firmware card that was not direct-switch clicked applies only through the dialog
        // path while the dialog is open.
        if (_pendingGeneralActionCard is { IsBiosFirmwareCard: true } biosCard && !IsDirectSwitchClick(biosCard) &&
            (!requireVisibleConfirmation || !IsGeneralActionConfirmationOpen))
        {
            return;
        }

        // The pending action is kept after a tier lock, but the dialog closes and the upgrade view
        // opens instead.
        if (_pendingGeneralActionCard is { } lockedCard && IsTierLocked(lockedCard))
        {
            // A stale confirmation must never run a tweak across a tier the user no longer holds.
            IsGeneralActionConfirmationOpen = false;
            OpenUpgrade(lockedCard.RequiredTier, lockedCard.DisplayTitle);
            return;
        }

        // Paid tiers need a license confirmation; a decline closes the dialog and stops.
        if (_pendingGeneralActionCard is { RequiredTier: not MoldsTier.Free } paidCard &&
            !IsGeneralActionBusy)
        {
            var paidTweak = _pendingGeneralActionTweak;
            if (!await ConfirmLicensedTierAsync(paidCard.RequiredTier, paidCard.DisplayTitle))
            {
                IsGeneralActionConfirmationOpen = false;
                return;
            }

            // The license check awaits, and during it a different request may replace the pending
            // action. The card and tweak are compared by reference so that only the request that
            // was licensed continues.
            if (!ReferenceEquals(paidCard, _pendingGeneralActionCard) || !ReferenceEquals(paidTweak, _pendingGeneralActionTweak))
            {
                return;
            }
        }

        // These are the final preconditions: a full pending action and a profile, no other action
        // running, a confirmable browser memory preset whose choice matches this tweak when that
        // choice is shown, and an open dialog on the visible path.
        if (_pendingGeneralActionTweak is not { } tweak ||
            _pendingGeneralActionCard is not { } card ||
            _currentSystemProfile is not { } profile ||
            IsGeneralActionBusy ||
            (ShowsBrowserMemoryPresetChoice &&
             (!CanConfirmPendingGeneralAction ||
              PendingBrowserChoice?.Id != tweak.Metadata.Id)) ||
            (requireVisibleConfirmation && !IsGeneralActionConfirmationOpen))
        {
            return;
        }

        ClearExplorerRefreshPrompt();
        IsGeneralActionConfirmationOpen = false;
        IsGeneralActionBusy = true;
        // Only the dialog path shows the overlay while the action runs; direct toggles run without
        // it.
        IsExecutionOverlayOpen = requireVisibleConfirmation;
        _executionOperationId = Guid.NewGuid();
        ExecutionExperience = _executionExperienceFactory.CreateGeneralSafeActionProgress(
            _executionOperationId,
            card.DisplayTitle,
            GeneralActionCurrentState,
            GeneralActionTargetState);
        try
        {
            await using var operationLease = await _generalActionOperationGate.AcquireAsync(CancellationToken.None);
            var historyAuthority = await EnsureGeneralMutationAuthorityAsync();
            // The resolved tweak may differ from the pending one, and from here on ownership,
            // execution, the confirmed id and any blocked report all use it.
            tweak = ResolveGoogleUpdaterForApply(tweak, profile);
            // Check ownership immediately before the side-effecting apply, not
            // only when the request or confirmation is shown. This catches
            // foreign edits that occur while the modal is open.
            await EnsureNoSharedTargetOwnerUsingSavedSelectionsAsync(tweak, profile, historyAuthority.Records);
            // Looked up before execution from the same authority records, so the receipt can be
            // linked to an earlier owning transaction.
            var originalOwner = await FindReapplyOriginalOwnerAsync(tweak, historyAuthority.Records);
            var report = await _generalActionTransactionEngine.ExecuteAsync(
                [tweak],
                profile,
                new ExecutionOptions
                {
                    Mode = ExecutionMode.Apply,
                    AdvancedConsent = true,
                    Properties = new Dictionary<string, string>(
                        CreateGeneralActionProperties(
                            requireVisibleConfirmation
                                ? "desktop-general-safe-action"
                                : "desktop-general-direct-toggle"),
                        StringComparer.Ordinal)
                    {
                        ["confirmedTweakId"] = tweak.Metadata.Id
                    }
                });
            if (originalOwner is not null)
            {
                report = report with
                {
                    // A re-apply carries the original persisted owner anchor so
                    // a later Reset can trace the receipt back to it.
                    OriginalOwnerTransactionId = originalOwner.Transaction.TransactionId
                };
            }

            _latestGeneralTransactionReport = report;
            _latestGeneralRestoreReport = null;
            var reportPersisted = await PersistGeneralTransactionReportAsync(report, tweak, profile);
            report = _latestGeneralTransactionReport ?? report;
            ExecutionExperience = _executionExperienceFactory.CreateGeneralSafeActionOutcome(
                _executionOperationId,
                card.DisplayTitle,
                report,
                reportPersisted);
            // The Explorer refresh prompt is set for this tweak id, and whether it applies depends
            // on whether the transaction succeeded.
            ConfigureExplorerRefreshPrompt(
                tweak.Metadata.Id,
                report.Status == TransactionStatus.Succeeded);
            await RefreshGeneralCardDetectionAsync(tweak);

            if (reportPersisted)
            {
                await RefreshGeneralSafeActionHistoryAsync();
            }
            else
            {
                RaiseLatestGeneralTransactionProperties();
            }

            // A routine direct toggle succeeds silently.
            if (!requireVisibleConfirmation)
            {
                // The dialog path already shows the overlay; a direct toggle opens it only when it
                // fails or its receipt could not be saved.
                if (report.Status != TransactionStatus.Succeeded || !reportPersisted)
                {
                    IsExecutionOverlayOpen = true;
                }

            }
        }
        catch (Exception exception)
        {
            var report = BuildDesktopBlockedReport(
                tweak.Metadata.Id,
                exception);
            _latestGeneralTransactionReport = report;
            _latestGeneralRestoreReport = null;
            ExecutionExperience = _executionExperienceFactory.CreateGeneralSafeActionOutcome(
                _executionOperationId,
                card.DisplayTitle,
                report,
                reportPersisted: false);
            IsExecutionOverlayOpen = true;
            RaiseLatestGeneralTransactionProperties();
        }
        finally
        {
            IsGeneralActionBusy = false;
            // The pending action is always cleared, even on failure, but the overlay is left as it
            // is so the outcome stays visible.
            ClearPendingGeneralAction(clearOverlay: false);
            RaiseExecutionExperienceProperties();
        }
    }

    /// <summary>
    /// Restores through the visible confirmation dialog.
    /// </summary>
    private async Task RestorePendingGeneralTransactionAsync()
    {
        await RestorePendingGeneralTransactionCoreAsync(requireVisibleConfirmation: true);
    }

    /// <summary>
    /// Previews whether a Windows-default reset would change anything by detecting the reset tweak
    /// built from the card's own toggle tweak, which is never a reset participant. It returns false
    /// when the tweak, the profile or Windows-default reset support is missing.
    /// </summary>
    private async Task<bool> ResetWouldChangeAsync(TweakCardViewModel card)
    {
        var toggle = _tweaks.FirstOrDefault(candidate => string.Equals(
            candidate.Metadata.Id,
            card.Id,
            StringComparison.OrdinalIgnoreCase) && !ExternalResetCatalog.IsResetParticipant(candidate));
        if (toggle is not { } current || _currentSystemProfile is not { } profile ||
            !ExternalResetCatalog.IsWindowsDefaultReset(card.Id))
        {
            return false;
        }

        try
        {
            var context = new TweakExecutionContext(
                Guid.NewGuid(),
                DateTimeOffset.UtcNow,
                profile,
                CreateGeneralActionProperties("desktop-general-reset-preview"));
            var detection = await ExternalResetCatalog
                .CreateResetTweak(current)
                .DetectAsync(context, CancellationToken.None);
            // An Applicable detection means the system differs from the reset target, so a reset
            // would make a change.
            return detection.Applicability == Applicability.Applicable;
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException)
        {
            // An unexpected detection failure is reported as "no change"
            // rather than leaking into an unhandled background exception.
            return false;
        }
    }

    /// <summary>
    /// Handles a restore the user was refused: BIOS NVRAM ids are never handled here, and switching
    /// off is handled only for Windows-default reset ids. The card is returned so the caller can
    /// continue with it, or null when the closure receipt could not be saved.
    /// </summary>
    private async Task<TweakCardViewModel?> CloseRefusedRestoreAsync(
        ITweak tweak,
        BackupReference reference,
        TweakRestoreReport outcome,
        GeneralRestoreIntent intent,
        string title)
    {
        if (tweak.Metadata.Id.StartsWith("bios.nvram.", StringComparison.Ordinal))
        {
            return null;
        }

        // Turning on is the only intent that skips the Windows-default check below.
        var turningOn = intent == GeneralRestoreIntent.SwitchOn;
        if (!_cardsById.TryGetValue(tweak.Metadata.Id, out var card) ||
            !turningOn && !ExternalResetCatalog.IsWindowsDefaultReset(tweak.Metadata.Id))
        {
            return null;
        }

        // A closure receipt is written only for a Failed status. For other statuses the card is
        // still returned without writing a receipt.
        if (outcome.Status == RestoreStatus.Failed)
        {
            var closure = HistoricalReceiptPolicy.CreateClosure(
                outcome,
                await IsEarlierVersionReceiptAsync(reference),
                // Leaving a feature for MOLDS' normal default is an action the user
                // asked for; the restore safety veto does not protect it.
                resetFollows: !turningOn);
            // If the closure receipt cannot be saved, nothing is shown or refreshed and null is
            // returned.
            if (!await TryPersistGeneralRestoreReportAsync(closure))
            {
                return null;
            }

            _latestGeneralRestoreReport = closure;
            ExecutionExperience = _executionExperienceFactory.CreateGeneralRestoreOutcome(
                _executionOperationId,
                title,
                closure);
            await RefreshGeneralSafeActionHistoryAsync();
        }

        return card;
    }

    /// <summary>
    /// Loads and verifies the backup behind the receipt; read, format, access and JSON failures
    /// count as "not earlier version", and other exceptions propagate.
    /// </summary>
    private async Task<bool> IsEarlierVersionReceiptAsync(BackupReference reference)
    {
        try
        {
            var artifact = await _generalActionBackupStore.LoadAndVerifyAsync(reference, CancellationToken.None);
            return HistoricalReceiptPolicy.IsFromEarlierVersion(artifact);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or
            UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Guard for a reset that follows a refused restore: the card must be on, reversible, not
    /// externally controlled and a Windows-default reset. Of the benchmark and game mode states,
    /// only a running game mode process session is checked.
    /// </summary>
    private bool CanResetAfterRestoreRefusal(TweakCardViewModel card)
    {
        return card.ToggleIsOn &&
            card.IsReversible &&
            !card.IsExternallyControlled &&
            ExternalResetCatalog.IsWindowsDefaultReset(card.Id) &&
            GeneralSafeActionPolicy.IsAllowed(card.Id) &&
            card.IsDetectionFresh &&
            _isGeneralHistoryReady &&
            _currentSystemProfile is not null &&
            !IsGeneralActionBusy &&
            !IsGeneralActionConfirmationOpen &&
            !IsApplicationOptimizationLevelSelectorOpen &&
            !IsGeneralRestoreConfirmationOpen &&
            !IsExecutionOverlayOpen &&
            !IsGameModeProcessSessionRunning &&
            !HasGeneralHistoryAuthorityIssue;
    }

    /// <summary>
    /// Unlike EnsureGeneralMutationAuthorityAsync, an authority issue found here is thrown without
    /// being stored in _generalHistoryAuthorityIssue.
    /// </summary>
    private async Task<IReadOnlyList<GeneralSafeActionHistoryRecord>> LoadGeneralHistoryRecordsAsync()
    {
        var loadedHistory = await LoadGeneralHistorySnapshotAsync();
        var issue = DescribeGeneralHistoryAuthorityIssue(loadedHistory);
        if (issue is not null)
        {
            throw new GeneralHistoryAuthorityException(issue);
        }

        return loadedHistory.Records;
    }

    private async Task<GeneralSafeActionHistorySnapshot> LoadGeneralHistorySnapshotAsync()
    {
        // The tasks are created here and so start before anything is awaited.
        var transactionsTask = _transactionReportStore.LoadAllAsync(CancellationToken.None).AsTask();
        var restoresTask = _restoreReportStore.LoadAllAsync(CancellationToken.None).AsTask();
        // Without a configured journal reader the snapshot gets an Unavailable scan with a reason,
        // instead of failing the load.
        var journalTask = _generalHistoryJournalReader is null
            ? Task.FromResult(GeneralSafeActionJournalScan.Unavailable(
                "The General backup journal reader is not configured."))
            : _generalHistoryJournalReader(CancellationToken.None).AsTask();
        // The three loaders cover independent enumerations; start them
        // together, then await the already-running tasks in order.
        await Task.WhenAll(transactionsTask, restoresTask, journalTask);
        // After WhenAll the three awaits return results that are already complete; if any load
        // faulted, WhenAll has already thrown.
        return _generalHistoryPlanner.CreateSnapshot(
            await transactionsTask,
            await restoresTask,
            100,
            await journalTask);
    }

    /// <summary>
    /// Every mutation calls this first. A load failure or a snapshot issue is recorded in
    /// _generalHistoryAuthorityIssue and thrown as GeneralHistoryAuthorityException, which the
    /// apply and reset catch blocks turn into a blocked report.
    /// </summary>
    private async Task<GeneralSafeActionHistorySnapshot> EnsureGeneralMutationAuthorityAsync()
    {
        GeneralSafeActionHistorySnapshot snapshot;
        try
        {
            snapshot = await LoadGeneralHistorySnapshotAsync();
        }
        catch (Exception exception)
        {
            _generalHistoryAuthorityIssue = DescribeGeneralHistoryLoadFailure(exception);
            throw new GeneralHistoryAuthorityException(_generalHistoryAuthorityIssue);
        }

        var issue = DescribeGeneralHistoryAuthorityIssue(snapshot);
        if (issue is not null)
        {
            _generalHistoryAuthorityIssue = issue;
            throw new GeneralHistoryAuthorityException(issue);
        }

        return snapshot;
    }

    /// <summary>
    /// Synchronous form of the ownership check, passing null as the fourth argument to the shared
    /// core.
    /// </summary>
    private void EnsureNoSharedTargetOwner(
        ITweak candidate,
        SystemProfile profile,
        IReadOnlyList<GeneralSafeActionHistoryRecord> records)
    {
        EnsureNoSharedTargetOwnerCore(candidate, profile, records, null);
    }
}
