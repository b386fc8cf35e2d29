/*
 * Drives the General Safe Actions part of the shell: card switch clicks, apply and restore
 * confirmations, and the filtered history of transaction receipts. Read-only properties build
 * labels and recovery flags from the latest transaction report, the latest restore report and the
 * history collection. InitializeGeneralSafeActions must run first. It stores the engines and
 * stores, builds the history view and its filter, and creates commands whose can-execute checks
 * read the same state. RequestCardAction picks one action per click by fixed priority, and
 * RunDirectSwitchAsync compares the reports from before and after a switch-started action to
 * decide the row notice.
 */
using Molds.Application.Experiments.Network;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Recovery;
using Molds.Desktop.Controls;
using Molds.Desktop.Services;
using Molds.Desktop.Views;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Recovery;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The six GeneralRestore labels read the pending restore confirmation and fall back to fixed
    /// placeholder text while no confirmation is pending.
    /// </summary>
    public string GeneralRestoreCurrentState => _pendingGeneralRestoreConfirmation?.CurrentState ?? "The live Windows state has not been re-detected.";

    public string GeneralRestoreSavedState => _pendingGeneralRestoreConfirmation?.SavedPreviousState ?? "The exact saved state has not been loaded and verified.";

    public string GeneralRestoreScopeLabel => _pendingGeneralRestoreConfirmation?.ScopeLabel ?? "Current user";

    public string GeneralRestoreSourceLabel => _pendingGeneralRestoreConfirmation?.SourceLabel ?? "No verified source transaction";

    public string GeneralRestoreBoundaryLabel => _pendingGeneralRestoreConfirmation?.RestoreBoundaryLabel ?? "No restore write is allowed until the saved backup and current ownership boundary are verified.";

    public string GeneralRestoreConfirmButtonLabel => _pendingGeneralRestoreConfirmation?.ConfirmButtonLabel ?? "Confirm exact restore";

    public bool HasLatestGeneralTransaction => _latestGeneralTransactionReport != null;

    /// <summary>
    /// The title comes from LatestGeneralTransactionResult, the one tweak result in the latest
    /// report whose id the policy allows; with no such result the fallback text is shown.
    /// </summary>
    public string LatestGeneralTransactionTitle => LatestGeneralTransactionResult?.TweakId is { } id
        ? GetGeneralActionTitle(id)
        : "No General transaction available";

    public string LatestGeneralTransactionIdLabel => _latestGeneralTransactionReport is null
        ? "No persisted transaction"
        : $"Transaction {_latestGeneralTransactionReport.TransactionId:N}";

    public string LatestGeneralTransactionStatusLabel
    {
        get
        {
            // A restore report takes precedence over the transaction status, so once an applied
            // change is restored the restore outcome is shown instead of the apply outcome.
            if (_latestGeneralRestoreReport is { } restore)
            {
                if (GeneralSafeActionPolicy.IsRetryableNoWriteRestoreBlock(restore))
                {
                    return "Restore blocked · retry available";
                }

                // A succeeded restore whose message begins with "Restore skipped" is labelled as
                // skipped. The prefix check is ordinal, so the report wording must match exactly.
                return restore.Status == RestoreStatus.Succeeded
                    ? restore.Message.StartsWith("Restore skipped", StringComparison.Ordinal)
                        ? "Restore skipped · external change preserved"
                        : "Exact previous state restored"
                    : "Recovery required";
            }

            // With no report the switch sees a null status and falls through to the default arm.
            return _latestGeneralTransactionReport?.Status switch
            {
                TransactionStatus.Succeeded => "Applied and verified",
                TransactionStatus.NoChangesRequired => "No change required",
                TransactionStatus.FailedAndRolledBack or TransactionStatus.CancelledAndRolledBack => "Failed · original state restored",
                TransactionStatus.RollbackIncomplete => "Recovery required",
                TransactionStatus.Rejected or TransactionStatus.FailedBeforeMutation => "Blocked before mutation",
                _ => "No General transaction"
            };
        }
    }

    public string LatestGeneralTransactionCompletedLabel => _latestGeneralTransactionReport is null
        ? "No saved completion time"
        : $"Completed {_latestGeneralTransactionReport.FinishedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}";

    /// <summary>
    /// The restore message wins over the transaction summary, matching the precedence used by the
    /// status label.
    /// </summary>
    public string LatestGeneralTransactionSummary => _latestGeneralRestoreReport?.Message
        ?? _latestGeneralTransactionReport?.Summary
        ?? "Apply one connected General Safe Action to create an exact-state restore point.";

    /// <summary>
    /// A history authority issue outranks recovery-required in this label, the headline and the
    /// description, so an unverified history is never described as merely needing recovery.
    /// </summary>
    public string GeneralRecoveryStatusLabel => HasGeneralHistoryAuthorityIssue
        ? "History needs review"
        : HasGeneralActionRecoveryRequired
            ? "Recovery needed"
            : "Nothing needs recovery";

    public string GeneralRecoveryHeadline => HasGeneralHistoryAuthorityIssue
        ? "Your change history couldn't be verified"
        : HasGeneralActionRecoveryRequired
            ? "A change needs recovery"
            : "Your saved originals are protected";

    /// <summary>
    /// When there is an authority issue, its own text becomes the description.
    /// </summary>
    public string GeneralRecoveryDescription => _generalHistoryAuthorityIssue
        ?? (HasGeneralActionRecoveryRequired
            ? "A change couldn't be confirmed as restored. Turn its switch off again or retry its entry below; when its original can't be restored, MOLDS resets the setting to the Windows default. Every other setting stays available."
        : "Each change is recorded with the original it replaced, outside the app folder, so updating MOLDS keeps them.");

    /// <summary>
    /// The first colour value is used only when there is neither an authority issue nor a required
    /// recovery; either condition selects the second.
    /// </summary>
    public string GeneralRecoveryStatusColor => !HasGeneralHistoryAuthorityIssue && !HasGeneralActionRecoveryRequired
        ? "#5CE1A6"
        : "#F5C15D";

    public bool HasGeneralHistoryAuthorityIssue => _generalHistoryAuthorityIssue is not null;

    /// <summary>
    /// Any one condition is enough: either network workflow asks for review, any history record is
    /// in RecoveryRequired, the latest restore failed without being a retryable no-write block, or
    /// a rollback stayed incomplete and no successful restore followed. The == true comparisons
    /// make a workflow that does not exist count as needing nothing.
    /// </summary>
    public bool HasGeneralActionRecoveryRequired =>
        SmbClientCacheWorkflow?.RequiresRecoveryReview == true
        || QosNetworkControlStoredMappingsWorkflow?.RequiresRecoveryReview == true
        || GeneralSafeActionHistory.Any(item => item.Record.State == GeneralSafeActionHistoryState.RecoveryRequired)
        || (_latestGeneralRestoreReport?.Status == RestoreStatus.Failed
            && !GeneralSafeActionPolicy.IsRetryableNoWriteRestoreBlock(_latestGeneralRestoreReport))
        || ((_latestGeneralTransactionReport?.Status == TransactionStatus.RollbackIncomplete)
            && _latestGeneralRestoreReport?.Status != RestoreStatus.Succeeded);

    /// <summary>
    /// Repeats only the two report-based conditions of HasGeneralActionRecoveryRequired, so it
    /// ignores the workflows and persisted history records and reflects just the reports held in
    /// this session.
    /// </summary>
    public bool HasGeneralRecoveryFromThisSession =>
        _latestGeneralRestoreReport?.Status == RestoreStatus.Failed && !GeneralSafeActionPolicy.IsRetryableNoWriteRestoreBlock(_latestGeneralRestoreReport)
        || (_latestGeneralTransactionReport?.Status == TransactionStatus.RollbackIncomplete && _latestGeneralRestoreReport?.Status != RestoreStatus.Succeeded);

    /// <summary>
    /// Takes the first restorable item in history order and then applies the same start gate used
    /// for single history entries.
    /// </summary>
    public bool CanRestoreLatestGeneralTransaction => FindLatestGeneralRestoreCandidate() is { } item && CanRestoreGeneralHistoryItem(item);

    /// <summary>
    /// SingleOrDefault expects at most one allowed tweak per General transaction.
    /// </summary>
    private TweakExecutionResult? LatestGeneralTransactionResult =>
        _latestGeneralTransactionReport?.Tweaks.SingleOrDefault(result => GeneralSafeActionPolicy.IsAllowed(result.TweakId));

    private void InitializeGeneralSafeActions(
        TweakTransactionEngine transactionEngine,
        TweakRestoreEngine restoreEngine,
        IBackupStore backupStore,
        ITransactionReportStore transactionReportStore,
        IRestoreReportStore restoreReportStore,
        IGeneralSafeActionOperationGate generalActionOperationGate)
    {
        // Arguments are checked in order, so a null later argument throws after the earlier fields
        // have already been assigned.
        _generalActionTransactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
        _generalActionRestoreEngine = restoreEngine ?? throw new ArgumentNullException(nameof(restoreEngine));
        _generalActionBackupStore = backupStore ?? throw new ArgumentNullException(nameof(backupStore));
        _transactionReportStore = transactionReportStore ?? throw new ArgumentNullException(nameof(transactionReportStore));
        _restoreReportStore = restoreReportStore ?? throw new ArgumentNullException(nameof(restoreReportStore));
        _generalActionOperationGate = generalActionOperationGate ?? throw new ArgumentNullException(nameof(generalActionOperationGate));
        GeneralRestoreFilterOptions =
        [
            new SelectionOptionViewModel("all", "All history", "", "\uE8D4"),
            new SelectionOptionViewModel("restorable", "Restorable", "", "\uE8D4"),
            new SelectionOptionViewModel("restored", "Restored", "", "\uE8D4"),
            new SelectionOptionViewModel("attention", "Needs attention", "", "\uE8D4")
        ];
        // The first option, "all", is the default, so the full history shows until the user
        // filters.
        _selectedGeneralRestoreFilter = GeneralRestoreFilterOptions[0];
        // The view filter runs on items as they are added, but a change to the search text or the
        // selected filter needs RefreshGeneralRestoreHistoryView to run it again.
        GeneralSafeActionHistoryView = new System.Windows.Data.ListCollectionView(GeneralSafeActionHistory);
        GeneralSafeActionHistoryView.Filter = item => item is GeneralSafeActionHistoryItemViewModel historyItem
            && FilterGeneralRestoreHistory(historyItem);
        RequestCardActionCommand = new RelayCommand(RequestCardAction);
        // The async confirm is started and its task discarded, so the command returns at once;
        // IsGeneralActionBusy and the can-execute checks keep a second confirm from starting
        // meanwhile.
        ConfirmGeneralActionCommand = new RelayCommand(_ => _ = ConfirmPendingGeneralActionAsync(), _ => CanConfirmPendingGeneralAction);
        CancelGeneralActionCommand = new RelayCommand(_ => ClearPendingGeneralAction(clearOverlay: true), _ => IsGeneralActionConfirmationOpen && !IsGeneralActionBusy);
        RestoreLatestGeneralTransactionCommand = new RelayCommand(_ => _ = RequestGeneralRestoreAsync(null), _ => CanRestoreLatestGeneralTransaction);
        RestoreGeneralHistoryTransactionCommand = new RelayCommand(
            parameter => RequestGeneralRestoreAsync(parameter as GeneralSafeActionHistoryItemViewModel),
            parameter => parameter is GeneralSafeActionHistoryItemViewModel item && CanRestoreGeneralHistoryItem(item));
        ConfirmGeneralRestoreCommand = new RelayCommand(_ => _ = RestorePendingGeneralTransactionAsync(), _ => IsGeneralRestoreConfirmationOpen && !IsGeneralActionBusy);
        CancelGeneralRestoreCommand = new RelayCommand(_ => ClearPendingGeneralRestore(clearOverlay: true), _ => IsGeneralRestoreConfirmationOpen && !IsGeneralActionBusy);
        RestartExplorerForGeneralActionCommand = new RelayCommand(_ => RestartExplorerForGeneralAction(), _ => CanRestartExplorerForGeneralAction);
        // The other feature sections are initialized after the General commands exist.
        InitializeApplicationOptimizationLevelCommands();
        InitializeSupportReceiptExport();
        InitializeSmbClientCacheWorkflow();
        InitializeQosNetworkControlStoredMappingsWorkflow();
    }

    private bool CanRestoreGeneralHistoryItem(GeneralSafeActionHistoryItemViewModel item)
    {
        // The result needs both the item's own restorability under the policy and the shell-wide
        // gate in CanStartGeneralRestore.
        ArgumentNullException.ThrowIfNull(item);
        return IsGeneralRestoreCandidate(item) && CanStartGeneralRestore();
    }

    private static bool IsGeneralRestoreCandidate(GeneralSafeActionHistoryItemViewModel item) =>
        GeneralSafeActionPolicy.IsAllowed(item.TweakId) && item.CanRestore;

    private GeneralSafeActionHistoryItemViewModel? FindLatestGeneralRestoreCandidate() =>
        GeneralSafeActionHistory.FirstOrDefault(IsGeneralRestoreCandidate);

    /// <summary>
    /// A restore may start only when a system profile is loaded and the history has loaded without
    /// an authority issue. Any open overlay or confirmation, running benchmark, pending recovery or
    /// Game Mode activity blocks it.
    /// </summary>
    private bool CanStartGeneralRestore() =>
        _currentSystemProfile is not null
        && !IsGeneralActionBusy
        && !IsGeneralActionConfirmationOpen
        && !IsApplicationOptimizationLevelSelectorOpen
        && !IsGeneralRestoreConfirmationOpen
        && !IsExecutionOverlayOpen
        && !IsLiveBenchmarkRunning
        && !IsBenchmarkConsentOpen
        && !_networkEeeBenchmarkRunner.HasPendingRecovery
        && _isGeneralHistoryReady
        && !HasGeneralHistoryAuthorityIssue
        && !IsGameModeProcessSessionRunning
        && !HasPendingGameModeRecovery
        && !IsGameModePresetBenchmarkActive
        && !IsGameModeCompatibilityCheckRunning
        && !IsGameModeSetupBusy
        && !IsGameModeFrameTelemetryRunning;

    private bool FilterGeneralRestoreHistory(GeneralSafeActionHistoryItemViewModel item)
    {
        // The query is trimmed, so whitespace-only search text behaves like no search.
        var query = GeneralRestoreSearchText.Trim();
        // An item is hidden by search when none of its four display texts contains the query,
        // ignoring case; the filter selection is not checked for hidden items.
        if (query.Length > 0
            && !item.DisplayTitle.Contains(query, StringComparison.OrdinalIgnoreCase)
            && !item.StatusLabel.Contains(query, StringComparison.OrdinalIgnoreCase)
            && !item.Summary.Contains(query, StringComparison.OrdinalIgnoreCase)
            && !item.TransactionIdLabel.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // An unknown filter value shows everything. "Restored" also counts restores that kept a
        // newer change made outside MOLDS.
        return SelectedGeneralRestoreFilter.Value switch
        {
            "restorable" => item.CanRestore,
            "restored" => item.Record.State is GeneralSafeActionHistoryState.Restored or GeneralSafeActionHistoryState.ExternalChangePreserved,
            "attention" => item.NeedsAttention,
            _ => true
        };
    }

    /// <summary>
    /// The count, empty and visibility properties depend on the filtered view, so they are raised
    /// after the view has been refreshed. The null-conditional call covers a refresh that happens
    /// before initialization.
    /// </summary>
    private void RefreshGeneralRestoreHistoryView()
    {
        GeneralSafeActionHistoryView?.Refresh();
        RaiseRestoreAllCommands();
        OnPropertyChanged(nameof(HasVisibleGeneralRestoreHistory));
        OnPropertyChanged(nameof(IsGeneralRestoreHistoryFilterEmpty));
        OnPropertyChanged(nameof(GeneralRestoreHistoryCountLabel));
    }

    private bool CanRequestCardAction(object? parameter)
    {
        // Mirrors the branches of RequestCardAction so the switch is enabled only when a click
        // would lead to an action.
        if (parameter is not TweakCardViewModel card)
        {
            return false;
        }

        if (IsBrowserFixedChoice(card.Id))
        {
            return CanReviewGeneralSafeAction(card) && BrowserMemoryOwnerIssue(card.Id) is null;
        }

        if (string.Equals(card.Id, "experiment.network-eee.eee-disabled", StringComparison.OrdinalIgnoreCase))
        {
            return CanRequestNetworkEeeBenchmark(card);
        }

        return CanRequestInlineGeneralRestore(card)
            || FindOppositeRestoreForCard(card) is not null
            || CanRequestExternalMoldsReset(card)
            || CanRechooseApplicationLevel(card)
            || CanRequestGeneralSafeAction(card);
    }

    // The restorable history entry of the opposite Game Mode row, for a card that is switched off.
    private GeneralSafeActionHistoryItemViewModel? FindOppositeRestoreForCard(TweakCardViewModel card)
    {
        // Example: a switched-off Game Mode card whose opposite id has a restorable history entry
        // that passes the start gate returns that entry, and clicking the card restores it.
        ArgumentNullException.ThrowIfNull(card);

        // This pairing is Game Mode rows only.
        if (card.ToggleIsOn
            || !card.IsDetectionFresh
            || MoldsPresentationPolicy.OppositeGameModeId(card.Id) is not { } opposite
            || !MoldsPresentationPolicy.IsOppositeGameModeRow(opposite))
        {
            return null;
        }

        // Only the first restorable entry for the opposite id is considered; if it fails the gate
        // the result is null, even when an older entry exists.
        var item = GeneralSafeActionHistory.FirstOrDefault(candidate =>
            candidate.CanRestore
            && string.Equals(candidate.TweakId, opposite, StringComparison.OrdinalIgnoreCase));

        return item is not null && CanRestoreGeneralHistoryItem(item) ? item : null;
    }

    /// <summary>
    /// The branches form a priority order and the first match wins: tier lock, browser preset,
    /// network EEE benchmark, inline restore that turns the switch off, opposite Game Mode restore,
    /// turning on over an open receipt, external reset, choosing the level again, then a plain
    /// apply. Switch-started tasks are kept in _lastCardSwitch.
    /// </summary>
    private void RequestCardAction(object? parameter)
    {
        if (parameter is not TweakCardViewModel card)
        {
            return;
        }

        // A card whose minimum tier is above the current plan opens the plan page
        // instead of acting.
        if (IsTierLocked(card))
        {
            OpenUpgrade(card.RequiredTier, card.DisplayTitle);
            return;
        }

        if (IsBrowserFixedChoice(card.Id))
        {
            RequestBrowserMemoryPreset(card);
            return;
        }

        if (string.Equals(card.Id, "experiment.network-eee.eee-disabled", StringComparison.OrdinalIgnoreCase))
        {
            RequestNetworkEeeBenchmark(card);
            return;
        }

        // When a card has a restorable receipt and may be restored inline, the click turns it off
        // by restoring that receipt, with the card switch standing in for the confirmation.
        if (FindRestorableHistoryForCard(card) is { } restoreItem && CanRequestInlineGeneralRestore(card))
        {
            _lastCardSwitch = RunDirectSwitchAsync(card, targetIsOn: false, () => RequestGeneralRestoreAsync(restoreItem, confirmedFromCardSwitch: true));
            return;
        }

        if (FindOppositeRestoreForCard(card) is { } oppositeRestore)
        {
            _lastCardSwitch = RunDirectSwitchAsync(card, targetIsOn: true, () => RequestGeneralRestoreAsync(oppositeRestore, confirmedFromCardSwitch: true));
            return;
        }

        // A switched-off card that still has an open receipt is turned on through
        // TurnOnOverOpenReceiptAsync, which first decides whether that receipt must be restored.
        // Application optimization cards are excluded here and reach the level selector below.
        if (!card.ToggleIsOn
            && FindRestorableHistoryForCard(card) is { } openReceipt
            && !IsApplicationOptimizationId(card.Id)
            && (CanRequestGeneralSafeAction(card) || CanTurnOnThroughResetReceipt(card, openReceipt)))
        {
            _lastCardSwitch = RunDirectSwitchAsync(card, targetIsOn: true, () => TurnOnOverOpenReceiptAsync(card, openReceipt));
            return;
        }

        if (CanRequestExternalMoldsReset(card))
        {
            // BIOS firmware cards also pass whether the click came from their own switch, which
            // the other reset path does not take.
            _lastCardSwitch = RunDirectSwitchAsync(
                card,
                false,
                () => card.IsBiosFirmwareCard ? ResetExternalMoldsStateAsync(card, IsDirectSwitchClick(card)) : ResetExternalMoldsStateAsync(card));
            return;
        }

        if (CanRechooseApplicationLevel(card))
        {
            OpenApplicationOptimizationLevelSelector(card);
            return;
        }

        if (CanRequestGeneralSafeAction(card))
        {
            // Application optimization cards apply only after a level is chosen, so they open the
            // selector instead of applying at once.
            if (IsApplicationOptimizationId(card.Id))
            {
                OpenApplicationOptimizationLevelSelector(card);
                return;
            }

            _lastCardSwitch = RunDirectSwitchAsync(card, true, () => RequestGeneralSafeActionAsync(card));
        }
    }

    private static async Task RunCardToggleTransitionAsync(TweakCardViewModel card, bool targetIsOn, Func<Task> operation)
    {
        // The finally block ends the transition even when the operation throws, so the card never
        // stays in its in-between state.
        card.BeginToggleTransition(targetIsOn);
        try
        {
            await operation();
        }
        finally
        {
            card.EndToggleTransition();
        }
    }

    // Whether the running operation was started by this card's own switch.
    private bool IsDirectSwitchClick(TweakCardViewModel? card) =>
        card is not null && _directSwitchCard == card;

    // Marks the current switch outcome as reported by another surface.
    private bool SuppressesExecutionOverlayForSwitch()
    {
        // With no switch-started operation running this returns false, so the caller reports the
        // outcome itself. Otherwise it records the suppression, which RunDirectSwitchAsync reads
        // when the operation ends.
        if (_directSwitchCard is null)
        {
            return false;
        }

        _directSwitchOutcomeSuppressed = true;
        return true;
    }

    // Runs a click the switch itself started, and shows that row's notice from
    // the reports the click produced.
    private async Task RunDirectSwitchAsync(TweakCardViewModel? card, bool targetIsOn, Func<Task> operation)
    {
        // The previous card is saved so that a nested switch run restores the outer one. The two
        // reports are kept to detect, by reference, whether this operation produced new ones.
        var previousCard = _directSwitchCard;
        var transactionBefore = _latestGeneralTransactionReport;
        var restoreBefore = _latestGeneralRestoreReport;
        _directSwitchCard = card;
        _directSwitchOutcomeSuppressed = false;
        try
        {
            await RunCardToggleTransitionAsync(card!, targetIsOn, operation);
        }
        finally
        {
            // The suppression flag is read before it is reset, because the reset must happen
            // before the notice is built.
            var suppressed = _directSwitchOutcomeSuppressed;
            _directSwitchCard = previousCard;
            _directSwitchOutcomeSuppressed = false;
            // A report unchanged by reference becomes null, so a report left over from an earlier
            // click cannot produce a notice for this one.
            card?.ShowSwitchOutcomeNotice(DescribeDirectSwitchOutcome(
                card,
                targetIsOn,
                suppressed,
                ReferenceEquals(_latestGeneralTransactionReport, transactionBefore) ? null : _latestGeneralTransactionReport,
                ReferenceEquals(_latestGeneralRestoreReport, restoreBefore) ? null : _latestGeneralRestoreReport));
        }
    }

    // A notice is shown when the switch did not land where the click aimed, or
    // when another surface reported the outcome and the transaction still needs History.
    private static string? DescribeDirectSwitchOutcome(TweakCardViewModel? card, bool targetIsOn, bool suppressed, TransactionReport? transaction, TweakRestoreReport? restore)
    {
        // There is no notice when the switch reached its target and no other surface reported the
        // outcome.
        if (card is null || card.ToggleIsOn == targetIsOn && !suppressed)
        {
            return null;
        }

        var restoreNotice = SwitchOutcomeNotices.ForRestore(restore);
        var transactionNotice = SwitchOutcomeNotices.ForTransaction(transaction);
        // When the switch landed but another surface reported, only the two transaction notices
        // that point to History are repeated on the row.
        if (card.ToggleIsOn == targetIsOn)
        {
            return transactionNotice is "Changed, but its receipt couldn't be saved · open History" or "Couldn't finish this change · open History to restore it"
                ? transactionNotice
                : null;
        }

        // Turning on prefers the transaction notice and turning off prefers the restore notice.
        // Example: target on, no transaction notice, restore notice present gives the restore
        // notice.
        var notice = targetIsOn ? (transactionNotice ?? restoreNotice) : (restoreNotice ?? transactionNotice);
        // Without any report, a row that has no state line of its own still gets a notice.
        return notice ?? (!card.ShowsRowStateLine ? "Couldn't change this setting · nothing was changed" : null);
    }

    /// <summary>
    /// A receipt holding a Windows default reset is restored first. A direct switch click counts as
    /// confirmation, and other callers skip confirmation unless the adapter needs a restart
    /// confirmation. If the card is on afterwards or can no longer be applied, it stops; otherwise,
    /// and for an original receipt, it applies when allowed.
    /// </summary>
    private async Task TurnOnOverOpenReceiptAsync(TweakCardViewModel card, GeneralSafeActionHistoryItemViewModel openReceipt)
    {
        if (await ReadReceiptKindAsync(openReceipt.Record) == OpenReceiptKind.WindowsDefaultReset)
        {
            if (IsDirectSwitchClick(card))
            {
                await RequestGeneralRestoreAsync(openReceipt, confirmedFromCardSwitch: true);
            }
            else
            {
                await RequestGeneralRestoreAsync(openReceipt, confirmedFromCardSwitch: !RequiresAdapterRestartConfirmation(card.Id));
            }

            if (card.ToggleIsOn || !CanRequestGeneralSafeAction(card))
            {
                return;
            }
        }

        if (CanRequestGeneralSafeAction(card))
        {
            await RequestGeneralSafeActionAsync(card);
        }
    }

    /// <summary>
    /// Only reset-catalog cards with fresh detection, whose receipt passes the restore gate, may
    /// turn on through a reset receipt.
    /// </summary>
    private bool CanTurnOnThroughResetReceipt(TweakCardViewModel card, GeneralSafeActionHistoryItemViewModel openReceipt) =>
        ExternalResetCatalog.IsWindowsDefaultReset(card.Id)
        && card.IsDetectionFresh
        && CanRestoreGeneralHistoryItem(openReceipt);

    private async Task<OpenReceiptKind> ReadReceiptKindAsync(GeneralSafeActionHistoryRecord record)
    {
        var backup = record.Result.Backup;
        // A record without a backup cannot be classified, so it is reported as Unreadable rather
        // than as an original.
        if (backup is null)
        {
            return OpenReceiptKind.Unreadable;
        }

        try
        {
            // The backup is loaded and verified before classification. Any failure other than
            // cancellation yields Unreadable, which callers treat as neither a reset nor an
            // original.
            return ExternalResetCatalog.IsResetBackup(await _generalActionBackupStore!.LoadAndVerifyAsync(backup, CancellationToken.None))
                ? OpenReceiptKind.WindowsDefaultReset
                : OpenReceiptKind.Original;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return OpenReceiptKind.Unreadable;
        }
    }

    // The newest restorable receipt for the candidate's own id whose backup holds an original.
    private async Task<GeneralSafeActionHistoryRecord?> FindReapplyOriginalOwnerAsync(ITweak candidate, IReadOnlyList<GeneralSafeActionHistoryRecord> records)
    {
        // Application optimization ids never take part in reapply ownership.
        if (IsApplicationOptimizationId(candidate.Metadata.Id))
        {
            return null;
        }

        // An owner must be restorable, have a backup, not point to another original owner, match
        // the candidate id ignoring case, and be Applied, Reapplied or RecoveryRequired; the
        // newest finish time wins.
        var owner = records
            .Where(record => record.CanRestore
                && record.Result.Backup is not null
                && record.Transaction.OriginalOwnerTransactionId is null
                && string.Equals(record.Result.TweakId, candidate.Metadata.Id, StringComparison.OrdinalIgnoreCase)
                && record.State is GeneralSafeActionHistoryState.Applied
                    or GeneralSafeActionHistoryState.Reapplied
                    or GeneralSafeActionHistoryState.RecoveryRequired)
            .OrderByDescending(record => record.Transaction.FinishedAtUtc)
            .FirstOrDefault();

        // If the newest match holds a reset backup or cannot be read, the result is null, and
        // older matches are not tried.
        return owner is not null && await ReadReceiptKindAsync(owner) == OpenReceiptKind.Original ? owner : null;
    }

    // The restorable receipt for a card: its own id first, then any id of its ownership group.
    private GeneralSafeActionHistoryItemViewModel? FindRestorableHistoryForCard(TweakCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);

        if (IsBrowserFixedChoice(card.Id))
        {
            // A browser fixed choice uses its owners only when there is exactly one and it can be
            // restored; zero or several owners give null.
            var owners = BrowserMemoryOwners(card.Id);
            return owners.Length == 1 && owners[0].CanRestore ? owners[0] : null;
        }

        // The card's own id is searched first, so an exact match wins over a restorable entry of a
        // sibling in the same ownership group.
        var group = MoldsPresentationPolicy.OwnershipGroup(card.Id);
        return GeneralSafeActionHistory.FirstOrDefault(item =>
                   item.CanRestore && string.Equals(item.TweakId, card.Id, StringComparison.OrdinalIgnoreCase))
               ?? GeneralSafeActionHistory.FirstOrDefault(item =>
                   item.CanRestore && group.Contains(item.TweakId, StringComparer.OrdinalIgnoreCase));
    }

    private bool CanRequestInlineGeneralRestore(TweakCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);

        // Inline restore needs a card that is applied, already optimized or holding an owned
        // restore point, plus reversibility, fresh detection and a receipt that passes the restore
        // gate.
        return (card.State is TweakCardState.Applied or TweakCardState.AlreadyOptimized
                || card.HasOppositeOwnedRestorePoint
                || card.HasOwnedReceiptOutsideEdition)
            && card.IsReversible
            && card.IsDetectionFresh
            && FindRestorableHistoryForCard(card) is { } item
            && CanRestoreGeneralHistoryItem(item);
    }
}
