/*
 * Maps tweak cards to global search results, ends a play-boost session, launches NVIDIA Profile
 * Inspector, reloads the general safe-action history, persists transaction reports and recovers
 * boosts left from an interrupted session. The NVIDIA launch paths share the busy flags and the
 * cached profile detection, so each first invalidates that detection and then holds IsGpuToolBusy
 * while the launch runs. History reload and report persistence both write
 * _latestGeneralTransactionReport and _latestGeneralRestoreReport, which the transaction
 * properties raised after reload read. Ending or recovering boosts always finishes by reconciling
 * launch boosts, so per-launch state is rebuilt after the engine restores.
 */
using System.IO;
using Molds.Contracts.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gaming;
using Molds.Core.Tools;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    private static bool MatchesGlobalSearch((TweakCardViewModel Card, UiCategory? Category) hit, string trimmed)
        => hit.Card.MatchesSearch(trimmed);

    private static int GlobalSearchRelevance((TweakCardViewModel Card, UiCategory? Category) hit, string trimmed)
        => hit.Card.GetSearchRelevance(trimmed);

    /// <summary>
    /// The subtitle is the area title joined to the card description by " · ". Apps hits use the
    /// library title instead of a navigation lookup. Hits outside Apps must carry a category,
    /// because Category.Value throws on null.
    /// </summary>
    private GlobalSearchResultViewModel ToGlobalSearchResult(
        (TweakCardViewModel Card, UiCategory? Category) hit,
        IEnumerable<NavigationItemViewModel> navigation)
        => new(
            hit.Card.DisplayTitle,
            (hit.Category == UiCategory.Apps ? AppsLibraryTitle : AreaTitle(navigation, hit.Category.Value))
                + " · " + hit.Card.DisplayDescription,
            hit.Category.Value,
            hit.Card.DisplayTitle,
            false);

    /// <summary>
    /// Passing an empty search string makes the filter judge category membership alone.
    /// </summary>
    private bool IsCardInCategory(TweakCardViewModel card, UiCategory category)
        => FilterCardFor(card, category, string.Empty);

    private bool IsCardInProductAreaSection(TweakCardViewModel card, ProductAreaSection section)
        => card.ProductAreaSection == section
           && MatchesTierFilter(card, SelectedProductAreaFilter.Value);

    /// <summary>
    /// The active flag is cleared before any await, so a second call made while restores are
    /// running returns at once. The game process is recorded as handled by both id and executable
    /// path. The background state is restored before the idle hold, and launch boosts are
    /// reconciled last.
    /// </summary>
    private async Task EndPlayBoostSessionAsync()
    {
        if (!_playBoostSessionActive)
        {
            return;
        }
        _playBoostSessionActive = false;
        _windowsKeyShield?.Stop();
        if (_gameModeProcessSession is { ProcessId: int processId, ExecutablePath: { } executablePath })
        {
            _autoBoostHandled.Add((processId, executablePath));
        }
        _playBoostAttachedProcessId = 0;
        // With no engine, an empty Done outcome makes every item fall back to the generic label
        // below.
        var backgroundOutcome = _playBoostEngine is { } engine
            ? await RunBoostAsync(engine.RestoreBackground)
            : PlayBoostOutcome.Done(string.Empty);
        if (_playBoostEngine is { } idleEngine)
        {
            await RunBoostAsync(idleEngine.RestoreIdleHold);
        }
        await ReconcileLaunchBoostsAsync();
        // Only items that showed a state during the session are relabelled; the
        // background-efficiency item shows the engine's restore message when there is one.
        foreach (var item in PlayBoostItems.Where(item => item.StateLabel.Length > 0))
        {
            item.StateLabel = item.Id == "background-efficiency" && backgroundOutcome.Message.Length > 0
                ? backgroundOutcome.Message
                : "Put back when the session ended";
        }
    }

    /// <summary>
    /// Returns a launch result instead of only updating the status text. While another NVIDIA or
    /// GPU operation or a confirmation is open, it reports Failed without launching.
    /// </summary>
    private async Task<UsefulProgramLaunchResult> LaunchNvidiaProfileInspectorAsync(UsefulProgramDefinition definition)
    {
        if (IsNvidiaProfileOperationBusy || IsGpuToolBusy || IsGpuOptimizationOperationBusy
            || IsNvidiaProfileActionConfirmationOpen)
        {
            return new UsefulProgramLaunchResult(
                definition.Id,
                UsefulProgramOutcome.Failed,
                false,
                definition.Version,
                null,
                "NVIDIA Profile Inspector waits until the current NVIDIA operation finishes.");
        }
        // Marking the detection stale and resetting it to its initial value makes the UI stop
        // trusting profile state the inspector may change.
        _isNvidiaProfileStatusFresh = false;
        _nvidiaProfileDetection = CreateInitialNvidiaProfileDetection();
        SetMoldsNvidiaCardDetectionFresh(false);
        ProjectNvidiaProfileUiState();
        IsGpuToolBusy = true;
        GpuLabOperationStatus = "Opening verified NVIDIA Profile Inspector...";
        try
        {
            // The launch runs on a worker thread; if it throws, the finally block still clears the
            // busy flag and the exception reaches the caller.
            var result = await Task.Run(_nvidiaProfileService.LaunchInspector);
            GpuLabOperationStatus = result.Message;
            return new UsefulProgramLaunchResult(
                definition.Id,
                result.Succeeded ? UsefulProgramOutcome.Launched : UsefulProgramOutcome.Failed,
                false,
                definition.Version,
                null,
                result.Succeeded
                    ? UsefulProgramRules.LaunchedNotice(definition.DisplayName, false)
                    : result.Message);
        }
        finally
        {
            IsGpuToolBusy = false;
        }
    }

    /// <summary>
    /// Same flow as the launcher above, but busy states return silently and only the status text
    /// reports the outcome.
    /// </summary>
    private async Task OpenNvidiaProfileInspectorAsync()
    {
        if (IsNvidiaProfileOperationBusy || IsGpuToolBusy || IsGpuOptimizationOperationBusy
            || IsNvidiaProfileActionConfirmationOpen)
        {
            return;
        }
        _isNvidiaProfileStatusFresh = false;
        _nvidiaProfileDetection = CreateInitialNvidiaProfileDetection();
        SetMoldsNvidiaCardDetectionFresh(false);
        ProjectNvidiaProfileUiState();
        IsGpuToolBusy = true;
        GpuLabOperationStatus = "Opening verified NVIDIA Profile Inspector...";
        try
        {
            var result = await Task.Run(_nvidiaProfileService.LaunchInspector);
            GpuLabOperationStatus = result.Message;
        }
        finally
        {
            IsGpuToolBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds the history list from a fresh snapshot, taking the snapshot's first record as the
    /// latest report. An empty snapshot sets both latest reports to null.
    /// </summary>
    private async Task RefreshGeneralSafeActionHistoryAsync()
    {
        try
        {
            var snapshot = await LoadGeneralHistorySnapshotAsync();
            _generalHistoryAuthorityIssue = DescribeGeneralHistoryAuthorityIssue(snapshot);
            GeneralSafeActionHistory.Clear();
            foreach (var record in snapshot.PresentedRecords)
            {
                GeneralSafeActionHistory.Add(new GeneralSafeActionHistoryItemViewModel(
                    record,
                    GetGeneralActionTitle(record.Result.TweakId)));
            }
            var latest = snapshot.Records.FirstOrDefault();
            _latestGeneralTransactionReport = latest?.Transaction;
            _latestGeneralRestoreReport = latest?.LatestRestore;
            SmbClientCacheWorkflow?.UpdateHistory(snapshot);
            QosNetworkControlStoredMappingsWorkflow?.UpdateHistory(snapshot);
        }
        catch (Exception exception)
        {
            GeneralSafeActionHistory.Clear();
            _generalHistoryAuthorityIssue = DescribeGeneralHistoryLoadFailure(exception);
            SmbClientCacheWorkflow?.SetHistoryUnavailable();
            QosNetworkControlStoredMappingsWorkflow?.SetHistoryUnavailable();
        }
        // History counts as ready even after a failure, so dependent views and command states
        // refresh in both cases.
        _isGeneralHistoryReady = true;
        RefreshCardRestoreOwnership();
        RefreshGeneralRestoreHistoryView();
        OnPropertyChanged(nameof(HasGeneralRestoreHistory));
        RaiseLatestGeneralTransactionProperties();
        RaiseGeneralSafeActionCommandStates();
    }

    /// <summary>
    /// Returns true only when the report is saved. On a save failure it rewrites the latest report
    /// in memory and returns false. Failed transactions get a note, a succeeded one without a
    /// backup becomes RollbackIncomplete, and otherwise the setting is restored at once.
    /// </summary>
    private async Task<bool> PersistGeneralTransactionReportAsync(
        TransactionReport report,
        ITweak tweak,
        SystemProfile profile)
    {
        Exception persistenceFailure;
        try
        {
            await _transactionReportStore.SaveAsync(report, CancellationToken.None);
            return true;
        }
        catch (Exception exception)
        {
            persistenceFailure = exception;
        }

        var failureName = persistenceFailure.GetType().Name;
        // SingleOrDefault throws if the report holds more than one allowed tweak, so at most one
        // is expected here.
        var result = report.Tweaks.SingleOrDefault(item => GeneralSafeActionPolicy.IsAllowed(item.TweakId));
        if (report.Status != TransactionStatus.Succeeded)
        {
            _latestGeneralTransactionReport = report with
            {
                Summary = $"{report.Summary} The transaction report could not be persisted ({failureName}); no additional Windows mutation was attempted."
            };
            return false;
        }
        // With nothing to restore from, the report is raised to RollbackIncomplete (recovery
        // required) instead of attempting a write.
        if (result?.Backup is null)
        {
            _latestGeneralTransactionReport = report with
            {
                Status = TransactionStatus.RollbackIncomplete,
                Summary = $"The setting was applied and verified, but its transaction report could not be persisted ({failureName}) and no verified backup reference was available for immediate restoration. Recovery is required before the application can close."
            };
            return false;
        }

        // The restore compares current state before writing and cannot be cancelled, so it either
        // completes or reports its status.
        var restore = await _generalActionRestoreEngine.RestoreAsync(
            tweak,
            profile,
            result.Backup,
            CancellationToken.None,
            GeneralSafeActionPolicy.CreateCompareBeforeRestoreProperties());
        _latestGeneralRestoreReport = restore;
        var restored = restore.Status == RestoreStatus.Succeeded;
        // A successful restore whose message starts with "Restore skipped" means the state had
        // been changed externally and nothing was written; the summary says so.
        var restoreSkipped = restored
            && restore.Message.StartsWith("Restore skipped", StringComparison.Ordinal);
        _latestGeneralTransactionReport = report with
        {
            Status = restored ? TransactionStatus.FailedAndRolledBack : TransactionStatus.RollbackIncomplete,
            Summary = restored
                ? restoreSkipped
                    ? $"The setting was applied and verified, but its transaction report could not be persisted ({failureName}). A later external change had already replaced the MOLDS-applied state, so MOLDS preserved that external state and performed no restore write."
                    : $"The setting was applied and verified, but its transaction report could not be persisted ({failureName}). The exact previous state was restored and verified immediately."
                : $"The setting was applied and verified, but its transaction report could not be persisted ({failureName}) and automatic restoration could not be verified. Recovery is required before the application can close."
        };
        return false;
    }

    /// <summary>
    /// Without an engine there is nothing to recover. Only the listed I/O, access, data and
    /// operation errors become a status message; any other exception propagates and skips the
    /// reconcile.
    /// </summary>
    private async Task RecoverInterruptedPlayBoostsAsync()
    {
        if (_playBoostEngine is not { } engine)
        {
            return;
        }
        try
        {
            await Task.Run(engine.RecoverInterrupted);
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or InvalidDataException)
        {
            AutoBoostStatus = $"The last session's boosts could not all be put back: {exception.Message}";
        }
        // Reconcile runs after both a full recovery and a caught failure, so launch boosts match
        // what was actually put back.
        await ReconcileLaunchBoostsAsync();
    }
}
