/*
 * Turns a General Safe Action history item into a restore. It picks the requested item or the
 * latest candidate, reloads history to confirm the transaction can still be restored, verifies its
 * backup, and rebuilds the tweak that will undo the change. It then stages the pending-restore
 * fields and a confirmation. Without auto-execute it opens the confirmation dialog; with
 * auto-execute it goes straight to RestorePendingGeneralTransactionCoreAsync. If a step fails
 * before anything changes, and the transaction and tweak are known, it records a rejection receipt
 * and shows the outcome, sometimes followed by a Windows-default reset. IsGeneralActionBusy is set
 * only for the verification stage.
 */
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using Molds.Application.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Recovery;
using Molds.Platform.Windows.Recovery;
using Molds.Platform.Windows.Services;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Security;
using Molds.Platform.Windows.Gaming;
using Molds.Platform.Windows.Startup;
using Molds.Platform.Windows.Power;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    private async Task RunGeneralHistoryRestoreCoreAsync(GeneralSafeActionHistoryItemViewModel? requestedItem, bool autoExecute)
    {
        // A null requestedItem falls back to the latest restorable history entry.
        var selectedItem = requestedItem ?? FindLatestGeneralRestoreCandidate();
        var requestedTransactionId = selectedItem?.TransactionId;
        var systemProfile = _currentSystemProfile;
        // Each of these guards returns quietly: no busy flag is set and no receipt is written.
        if (selectedItem is null
            || !IsGeneralRestoreCandidate(selectedItem)
            || requestedTransactionId is null
            || systemProfile is null
            || !CanStartGeneralRestore())
        {
            return;
        }

        // The intent follows a card that is partway through a toggle. A card moving to on gives
        // SwitchOn, one moving to off gives SwitchOff, and any other case gives History.
        var restoreIntent = _cardsById.TryGetValue(selectedItem.TweakId, out var intentCard)
            && intentCard.IsToggleTransitioning
            ? (intentCard.ToggleTransitionTargetIsOn ? GeneralRestoreIntent.SwitchOn : GeneralRestoreIntent.SwitchOff)
            : GeneralRestoreIntent.History;
        // Any previously staged restore is discarded before a new one is prepared.
        ClearPendingGeneralRestore(true);
        IsGeneralActionBusy = true;
        var beginResetWorkflow = false;
        TweakCardViewModel? restoreResetCard = null;
        // These start from the in-memory item, so the catch block can still write a rejection if
        // reloading the history fails.
        var sourceReport = selectedItem?.Transaction;
        var selectedTweak = selectedItem is null
            ? null
            : _tweaks.FirstOrDefault(candidate => string.Equals(candidate.Metadata.Id, selectedItem.TweakId, StringComparison.Ordinal));
        try
        {
            var records = await LoadGeneralHistoryRecordsAsync().ConfigureAwait(true);
            // SingleOrDefault throws if more than one record shares the id, and that throw also
            // lands in the catch block.
            var record = records.SingleOrDefault(candidate => candidate.Transaction.TransactionId == requestedTransactionId.Value);
            if (record is null || !record.CanRestore || record.Result.Backup is null)
            {
                throw new InvalidOperationException("The selected transaction is no longer eligible for exact restore.");
            }

            // The freshly loaded record replaces the view-model's copy of the report and tweak.
            sourceReport = record.Transaction;
            selectedTweak = _tweaks.FirstOrDefault(candidate =>
                string.Equals(candidate.Metadata.Id, record.Result.TweakId, StringComparison.Ordinal));
            // The policy is checked on the recorded tweak id before its backup is even loaded.
            if (!GeneralSafeActionPolicy.IsAllowed(record.Result.TweakId))
            {
                throw new InvalidOperationException("The selected transaction does not reference an audited General Safe Action.");
            }

            // The null-forgiving operator holds because a null Backup was already rejected above.
            var backup = await _generalActionBackupStore.LoadAndVerifyAsync(record.Result.Backup!, CancellationToken.None)
                .ConfigureAwait(true);
            selectedTweak = ResolveGoogleUpdaterForRestore(selectedTweak, record, backup);
            // A reset backup swaps in a reset-specific tweak, and a plain History restore is then
            // treated as SwitchOn.
            if (selectedTweak is not null
                && ExternalResetCatalog.IsResetBackup(backup))
            {
                selectedTweak = ExternalResetCatalog.CreateResetTweak(selectedTweak, backup);
                if (restoreIntent == GeneralRestoreIntent.History)
                {
                    restoreIntent = GeneralRestoreIntent.SwitchOn;
                }
            }

            // Startup-disable entries that have no catalogue tweak are rebuilt from the data
            // stored in their backup.
            if (selectedTweak is null
                && record.Result.TweakId.StartsWith(
                    "startup.disable.",
                    StringComparison.OrdinalIgnoreCase))
            {
                selectedTweak = DisableStartupRegistryEntryTweak.CreateFromBackup(backup);
            }

            // The rebuilt tweak is checked against the policy again, because reconstruction can
            // change which tweak is used.
            if (selectedTweak is null || !GeneralSafeActionPolicy.IsAllowed(selectedTweak.Metadata.Id))
            {
                throw new InvalidOperationException("The selected transaction cannot be reconstructed from its verified backup.");
            }

            // Each attempt gets a new context id, and the source tag tells a direct restore apart
            // from a confirmed one.
            var executionContext = new TweakExecutionContext(
                Guid.NewGuid(),
                DateTimeOffset.UtcNow,
                systemProfile,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["source"] = autoExecute
                        ? "desktop-general-direct-restore"
                        : "desktop-general-restore-confirmation",
                });
            var currentDetection = await selectedTweak.DetectAsync(executionContext, CancellationToken.None)
                .ConfigureAwait(true);
            // Reset participants refresh their card through a new detection; other tweaks reuse
            // the detection just taken.
            if (ExternalResetCatalog.IsResetParticipant(selectedTweak))
            {
                await RefreshGeneralCardDetectionAsync(selectedTweak).ConfigureAwait(true);
            }
            else
            {
                await RefreshGeneralCardAsync(selectedTweak, currentDetection).ConfigureAwait(true);
            }

            var displayName = _cardsById.TryGetValue(selectedTweak.Metadata.Id, out var displayedCard)
                ? displayedCard.DisplayTitle
                : selectedTweak.Metadata.Name;
            // These fields are staged together as one pending restore; ClearPendingGeneralRestore
            // wipes them again on the failure path.
            _pendingGeneralRestoreTweak = selectedTweak;
            _pendingGeneralRestoreBackupReference = record.Result.Backup;
            _pendingGeneralRestoreSourceReport = sourceReport!;
            _pendingGeneralRestoreIntent = restoreIntent;
            _pendingGeneralRestoreConfirmation = autoExecute
                ? _generalRestoreConfirmationFactory.CreateDirect(
                    selectedTweak.Metadata.Id,
                    displayName,
                    currentDetection.Message,
                    sourceReport!.TransactionId,
                    backup)
                : _generalRestoreConfirmationFactory.Create(
                    selectedTweak.Metadata.Id,
                    displayName,
                    currentDetection.Message,
                    sourceReport!.TransactionId,
                    backup);
            RaiseGeneralRestoreConfirmationProperties();
            IsDetailsOpen = false;
            // The direct restore is held back until after the finally block, so
            // IsGeneralActionBusy is already cleared when it runs.
            if (autoExecute)
            {
                beginResetWorkflow = true;
            }
            else
            {
                IsGeneralRestoreConfirmationOpen = true;
            }
        }
        catch (Exception exception)
        {
            // A partly staged restore is dropped so that it cannot be confirmed later.
            ClearPendingGeneralRestore(true);
            if (sourceReport is not null && selectedTweak is not null)
            {
                var rejectedReport = BuildGeneralRestoreRejection(
                    sourceReport.TransactionId,
                    selectedTweak.Metadata.Id,
                    "Restore was blocked before mutation because the exact backup, live state, or transaction ownership could not be verified (" +
                    exception.GetType().Name + ").");
                _latestGeneralRestoreReport = rejectedReport;
                // Only a receipt that was saved triggers a history refresh; an unsaved one gets a
                // note added to the message shown.
                var persisted = await TryPersistGeneralRestoreReportAsync(rejectedReport).ConfigureAwait(true);
                if (persisted)
                {
                    await RefreshGeneralSafeActionHistoryAsync().ConfigureAwait(true);
                }

                var title = _cardsById.TryGetValue(selectedTweak.Metadata.Id, out var card)
                    ? "Restore " + card.DisplayTitle
                    : "Restore " + selectedTweak.Metadata.Name;
                _executionOperationId = Guid.NewGuid();
                ExecutionExperience = _executionExperienceFactory.CreateGeneralRestoreOutcome(
                    _executionOperationId,
                    title,
                    persisted
                        ? rejectedReport
                        : rejectedReport with
                        {
                            Message = rejectedReport.Message + " The rejected restore receipt could not be persisted.",
                        });
                // The reset follow-up runs only when the receipt was saved, the card exists, the
                // intent is not SwitchOn, the id is not a bios.nvram one, and the tweak has a
                // Windows-default reset.
                if (persisted
                    && _cardsById.TryGetValue(selectedTweak.Metadata.Id, out var failedResetCard)
                    && restoreIntent != GeneralRestoreIntent.SwitchOn
                    && !selectedTweak.Metadata.Id.StartsWith("bios.nvram.", StringComparison.Ordinal)
                    && ExternalResetCatalog.IsWindowsDefaultReset(selectedTweak.Metadata.Id))
                {
                    restoreResetCard = failedResetCard;
                }
                else if (!persisted || restoreIntent != GeneralRestoreIntent.SwitchOn)
                {
                    IsExecutionOverlayOpen = true;
                }

                RaiseLatestGeneralTransactionProperties();
            }
        }
        finally
        {
            IsGeneralActionBusy = false;
        }

        // This runs after the finally block, so the reset starts with the busy flag already
        // released.
        if (restoreResetCard is not null)
        {
            if (CanResetAfterRestoreRefusal(restoreResetCard))
            {
                await ResetToWindowsDefaultCoreAsync(
                    restoreResetCard,
                    "Original couldn't be restored",
                    false).ConfigureAwait(true);
            }
            else
            {
                // When the reset after a refusal is not allowed, the rejection outcome is shown
                // instead.
                IsExecutionOverlayOpen = true;
            }
        }

        if (beginResetWorkflow)
        {
            await RestorePendingGeneralTransactionCoreAsync(false).ConfigureAwait(true);
        }
    }
}
