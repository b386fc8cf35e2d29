/*
 * Restores a general safe-action backup after the user (or a caller skipping the dialog) confirms
 * it. The method snapshots the pending restore fields, then, while holding the general-action
 * gate, reloads persisted history to check that the source transaction still owns the setting and
 * the exact backup. It then either records a rejection or runs the restore engine, and persists
 * the resulting receipt. It then refreshes detection, history and the execution overlay. After the
 * busy flag and pending state are cleared, it may focus a card and run a Windows-default reset.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Molds.Application;
using Molds.Application.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Diagnostics;
using Molds.Core.Execution;
using Molds.Core.Gaming;
using Molds.Core.Storage;
using Molds.Core.Recovery;
using Molds.Platform.Windows.Recovery;
using GeneralSafeActionRestoreConfirmationContract = Molds.Application.Presentation.GeneralSafeActionRestoreConfirmationContract;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// When requireVisibleConfirmation is true, the restore proceeds only while the confirmation
    /// dialog is open, and the execution overlay is shown throughout; otherwise the overlay opens
    /// only for outcomes that need attention.
    /// </summary>
    private async Task RestoreGeneralBackupCoreAsync(TweakCardViewModel? excludedCard, bool requireVisibleConfirmation)
    {
        // Pending fields are copied to locals because the finally block clears them, while the
        // catch path and the focus step still need these values.
        ITweak? pendingTweak = _pendingGeneralRestoreTweak;
        BackupReference? pendingReference = _pendingGeneralRestoreBackupReference;
        GeneralSafeActionRestoreConfirmationContract? confirmation = _pendingGeneralRestoreConfirmation;
        TransactionReport? sourceReport = _pendingGeneralRestoreSourceReport;
        GeneralRestoreIntent intent = _pendingGeneralRestoreIntent;
        SystemProfile? profile = _currentSystemProfile;
        // Any missing piece, an action already in progress, or a closed dialog on the visible path
        // makes the call a silent no-op with no receipt.
        if (pendingTweak is null || pendingReference is null || confirmation is null ||
            sourceReport is null || profile is null || IsGeneralActionBusy ||
            (requireVisibleConfirmation && !IsGeneralRestoreConfirmationOpen))
        {
            return;
        }

        ClearExplorerRefreshPrompt();
        IsGeneralRestoreConfirmationOpen = false;
        IsGeneralActionBusy = true;
        IsExecutionOverlayOpen = requireVisibleConfirmation;
        // One operation id links the progress and outcome experiences of this restore.
        _executionOperationId = Guid.NewGuid();
        // Tells the catch block whether the restore engine may have touched the system (Failed) or
        // not (Rejected).
        bool effectStarted = false;
        TweakCardViewModel? focusCard = null;
        // Default wording for a card focused after a refused restore; the successful-but-still-on
        // branch overrides it.
        string focusMessage = "Original couldn't be restored";
        bool focusCurrentValue = false;
        try
        {
            // The gate is released when the try block ends, so the catch path runs without holding
            // it.
            await using var _ = await _generalActionOperationGate.AcquireAsync(CancellationToken.None);
            IReadOnlyList<GeneralSafeActionHistoryRecord> records = await LoadGeneralHistoryRecordsAsync();
            // SingleOrDefault throws if history holds two records for the transaction; that lands
            // in the catch with effectStarted still false, giving a Rejected receipt.
            GeneralSafeActionHistoryRecord? authoritativeRecord = records.SingleOrDefault(record =>
                record.Transaction.TransactionId == sourceReport.TransactionId);
            // The Google updater tweak is reloaded from the record only when the record still owns
            // the exact backup; otherwise the blocker check below rejects the restore anyway.
            if (authoritativeRecord is not null && authoritativeRecord.CanRestore &&
                authoritativeRecord.Result.Backup == pendingReference &&
                IsGoogleUpdaterStartup(authoritativeRecord.Result.TweakId))
            {
                pendingTweak = await ReloadGoogleUpdaterForRestoreAsync(authoritativeRecord);
            }

            IReadOnlyDictionary<Guid, ITweak> recordedGoogleTweaks =
                await LoadRecordedGoogleUpdaterOwnersAsync(records);
            // Ownership and backup identity are checked first; only when both hold is the
            // target-specific blocker evaluated.
            string? blocker = authoritativeRecord is null || !authoritativeRecord.CanRestore ||
                authoritativeRecord.Result.Backup != pendingReference
                ? "Restore was blocked before mutation because a newer transaction now owns this setting or the exact backup reference changed."
                : DescribeRestoreTargetBlockerCore(
                    pendingTweak,
                    profile,
                    authoritativeRecord,
                    records,
                    recordedGoogleTweaks);
            if (blocker is not null)
            {
                TweakRestoreReport rejectedReport = BuildGeneralRestoreRejection(
                    sourceReport.TransactionId,
                    pendingTweak.Metadata.Id,
                    blocker);
                _latestGeneralRestoreReport = rejectedReport;
                // History is refreshed only if the rejection receipt was written, so the list
                // never shows an unsaved entry.
                bool receiptPersisted = await TryPersistGeneralRestoreReportAsync(rejectedReport);
                if (receiptPersisted)
                {
                    await RefreshGeneralSafeActionHistoryAsync();
                }
                ExecutionExperience = _executionExperienceFactory.CreateGeneralRestoreOutcome(
                    _executionOperationId,
                    confirmation.Title,
                    receiptPersisted
                        ? rejectedReport
                        : rejectedReport with
                        {
                            Message = rejectedReport.Message +
                                " The rejected restore receipt could not be persisted."
                        });
                // A rejection always opens the overlay, even on the path without a visible
                // confirmation.
                IsExecutionOverlayOpen = true;
                return;
            }

            IsExecutionOverlayOpen = requireVisibleConfirmation;
            ExecutionExperience = _executionExperienceFactory.CreateGeneralRestoreProgress(
                _executionOperationId,
                confirmation.Title,
                pendingReference.TransactionId);
            // Set before the engine call so that any exception from here on is reported as a
            // failed, not rejected, restore.
            effectStarted = true;
            TweakRestoreReport report =
                await _generalActionRestoreEngine.RestoreAsync(
                    pendingTweak,
                    profile,
                    pendingReference,
                    properties: GeneralSafeActionPolicy.CreateCompareBeforeRestoreProperties());
            _latestGeneralRestoreReport = report;
            bool reportPersisted = await TryPersistGeneralRestoreReportAsync(report);
            var visibleReport = reportPersisted
                ? report
                : report with
                {
                    Message = report.Message +
                        " The restore receipt could not be persisted, so this result may not survive an application restart."
                };
            ExecutionExperience = _executionExperienceFactory.CreateGeneralRestoreOutcome(
                _executionOperationId,
                confirmation.Title,
                visibleReport);
            // The Explorer refresh prompt is configured for both outcomes; only the success flag
            // differs.
            ConfigureExplorerRefreshPrompt(
                pendingTweak.Metadata.Id,
                report.Status == RestoreStatus.Succeeded);
            try
            {
                await RefreshGeneralCardDetectionAsync(pendingTweak);
            }
            catch
            {
                // Detection is display state only; the persisted transaction
                // receipt and exact backup remain the recovery authority.
            }
            // Without a persisted receipt, the history list stays as is and only the
            // latest-transaction bindings are raised from the in-memory report.
            if (reportPersisted)
            {
                await RefreshGeneralSafeActionHistoryAsync();
            }
            else
            {
                RaiseLatestGeneralTransactionProperties();
            }

            // Refused restores are closed only when their receipt persisted, and never for ids
            // starting with "bios.nvram.".
            if (report.Status != RestoreStatus.Succeeded && reportPersisted &&
                !pendingTweak.Metadata.Id.StartsWith(
                    "bios.nvram.",
                    StringComparison.Ordinal))
            {
                TweakCardViewModel? refusedCard = await CloseRefusedRestoreAsync(
                    pendingTweak,
                    pendingReference,
                    report,
                    intent,
                    confirmation.Title);
                // A null card means nothing was closed, so the overlay is forced open; with
                // SwitchOn intent a returned card is not focused.
                if (refusedCard is null)
                {
                    IsExecutionOverlayOpen = true;
                }
                else if (intent != GeneralRestoreIntent.SwitchOn)
                {
                    focusCard = refusedCard;
                }
            }
            else if (report.Status == RestoreStatus.Succeeded && reportPersisted &&
                intent == GeneralRestoreIntent.SwitchOff && _cardsById.TryGetValue(
                    pendingTweak.Metadata.Id,
                    out TweakCardViewModel? restoredToggleCard) &&
                restoredToggleCard.ToggleIsOn &&
                !pendingTweak.Metadata.Id.StartsWith("bios.nvram.", StringComparison.Ordinal) &&
                ExternalResetCatalog.IsWindowsDefaultReset(pendingTweak.Metadata.Id))
            {
                focusCard = restoredToggleCard;
                focusMessage = "Still on after the restore";
                focusCurrentValue = true;
            }
            else if (!requireVisibleConfirmation &&
                (report.Status != RestoreStatus.Succeeded || !reportPersisted))
            {
                IsExecutionOverlayOpen = true;
            }
        }
        catch (Exception exception)
        {
            // Start and finish times are the same moment because the actual duration is unknown at
            // this point.
            var unresolvedReport = new TweakRestoreReport
            {
                RestoreTransactionId = Guid.NewGuid(),
                SourceTransactionId = sourceReport.TransactionId,
                TweakId = pendingTweak.Metadata.Id,
                Status = effectStarted ? RestoreStatus.Failed : RestoreStatus.Rejected,
                StartedAtUtc = DateTimeOffset.UtcNow,
                FinishedAtUtc = DateTimeOffset.UtcNow,
                Message = effectStarted
                    ? "Restore execution did not reach a verified terminal state (" +
                        exception.GetType().Name +
                        "). Recovery remains available from the exact saved backup."
                    : "Restore was blocked before mutation because transaction ownership or persisted evidence could not be re-verified (" +
                        exception.GetType().Name + ")."
            };
            _latestGeneralRestoreReport = unresolvedReport;
            bool receiptPersisted = await TryPersistGeneralRestoreReportAsync(unresolvedReport);
            if (receiptPersisted)
            {
                await RefreshGeneralSafeActionHistoryAsync();
            }
            ExecutionExperience = _executionExperienceFactory.CreateGeneralRestoreOutcome(
                _executionOperationId,
                confirmation.Title,
                receiptPersisted
                    ? unresolvedReport
                    : unresolvedReport with
                        {
                            Message = unresolvedReport.Message +
                                " The terminal restore receipt could not be persisted."
                        });
            // Without a persisted receipt, no card is closed and the overlay is opened instead.
            TweakCardViewModel? refusedCard = receiptPersisted
                ? await CloseRefusedRestoreAsync(
                    pendingTweak,
                    pendingReference,
                    unresolvedReport,
                    intent,
                    confirmation.Title)
                : null;
            if (refusedCard is null)
            {
                IsExecutionOverlayOpen = true;
            }
            else if (intent != GeneralRestoreIntent.SwitchOn)
            {
                focusCard = refusedCard;
            }

            RaiseLatestGeneralTransactionProperties();
        }
        finally
        {
            // Busy is cleared and the pending state dropped on every path, while the overlay keeps
            // whatever state the branches set.
            IsGeneralActionBusy = false;
            ClearPendingGeneralRestore(clearOverlay: false);
            RaiseExecutionExperienceProperties();
        }

        // Focus management is last, after all awaited completion/refusal truth
        // and the busy flag have converged.
        if (focusCard is not null && focusCurrentValue && !await ResetWouldChangeAsync(
                focusCard))
        {
            // Example: after the successful SwitchOff case, if a reset would not change the card,
            // the focus is dropped and nothing further happens.
            focusCard = null;
        }

        if (focusCard is not null)
        {
            if (requireVisibleConfirmation)
            {
                // Hides the restore overlay so the reset can show its own.
                IsExecutionOverlayOpen = false;
            }

            // When no reset is allowed for the card, the overlay is reopened for refusals and for
            // the visible path, but left as is for a still-on card on the silent path.
            if (CanResetAfterRestoreRefusal(focusCard))
            {
                // A focused reset will open its own execution explanation.
                await ResetToWindowsDefaultCoreAsync(
                    focusCard,
                    focusMessage);
                if (requireVisibleConfirmation)
                {
                    // Restores the visible overlay after the reset finishes.
                    IsExecutionOverlayOpen = true;
                }
            }
            else
            {
                if (!focusCurrentValue || requireVisibleConfirmation)
                {
                    IsExecutionOverlayOpen = true;
                }
            }
        }
    }
}
