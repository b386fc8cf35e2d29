/*
 * Refreshes a card after re-detecting its tweak, rebuilds scan totals, and clears the pending
 * action and restore confirmation state, notifying bound properties and commands. It also manages
 * the Explorer restart prompt shown after certain shell preference tweaks. It checks Google
 * updater history records before reuse: each active record's backup is reloaded and verified, and
 * the record is resolved back to its saved participant before the shared-target ownership check
 * runs. It exposes GPU lab and NVIDIA profile state to the view. Most methods here only write
 * view-model fields and then raise the matching change notifications, so bindings see the new
 * state.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Molds.Application.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gpu;
using Molds.Core.Recovery;
using Molds.Contracts.Presentation;
using Molds.Platform.Windows.Apps;
using Molds.Platform.Windows.Detection;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Recovery;
using Molds.Platform.Windows.Registry;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Re-runs detection for one tweak and pushes the result into its card. If no system profile
    /// has been captured yet, nothing happens, because the execution context needs one.
    /// </summary>
    private async Task RefreshGeneralCardDetectionAsync(ITweak tweak)
    {
        var profile = _currentSystemProfile;
        if (profile is null)
        {
            return;
        }

        // For a reset participant, prefer another registered tweak with the same Id
        // (case-insensitive) but a different instance. When none exists, the passed instance is
        // used as is.
        if (ExternalResetCatalog.IsResetParticipant(tweak))
        {
            var canonical = _tweaks.FirstOrDefault(candidate =>
                !ReferenceEquals(candidate, tweak)
                && string.Equals(candidate.Metadata.Id, tweak.Metadata.Id, StringComparison.OrdinalIgnoreCase));
            if (canonical is not null)
            {
                tweak = canonical;
            }
        }
        // Each refresh gets a fresh context Id and timestamp, so repeated refreshes are never tied
        // to one execution.
        var context = new TweakExecutionContext(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            profile,
            CreateGeneralActionProperties("desktop-general-refresh"));
        var tweakId = tweak.Metadata.Id;
        // The raw detection result is annotated for the tweak's Id before it reaches the card, so
        // the card sees the annotated form rather than the plain result.
        var detection = ApplicationTransportPresenceObserver.Annotate(
            tweakId,
            await tweak.DetectAsync(context, CancellationToken.None),
            CancellationToken.None);
        await RefreshGeneralCardAsync(tweak, detection);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. When no card is registered under the mapped
    /// row Id, nothing is updated.
    /// </summary>
    private Task RefreshGeneralCardAsync(ITweak tweak, TweakDetection detection)
    {
        // Cards are looked up by BrowserMemoryRowId of the tweak Id. The card found can therefore
        // carry a different Id from the tweak that was detected.
        if (_cardsById.TryGetValue(BrowserMemoryRowId(tweak.Metadata.Id), out var card))
        {
            // When the card Id differs from the tweak Id, the metadata comes from the single
            // registered tweak whose Id equals the card Id. Single throws if there are zero or
            // several such tweaks.
            var metadata = card.Id == tweak.Metadata.Id
                ? tweak.Metadata
                : _tweaks.Single(item => item.Metadata.Id == card.Id).Metadata;
            card.Update(new TweakCardContractFactory().Create(metadata, detection));
            // Either of these two NVIDIA card Ids changes the NVIDIA profile page state, so that
            // state is projected again from the updated cards.
            if (card.Id == "nvidia.drs.maximum-profile"
                || card.Id == NvidiaV3CompetitiveId)
            {
                ProjectNvidiaProfileUiState();
            }

            // Every other member of the card's ownership group is refreshed without awaiting.
            // These refreshes run alongside the remaining steps and may finish after this method
            // returns.
            foreach (var id in MoldsPresentationPolicy.OwnershipGroup(card.Id)
                .Where(id => !id.Equals(card.Id, StringComparison.OrdinalIgnoreCase)))
            {
                _ = RefreshOwnershipSiblingAsync(id);
            }
            // A card with an opposite game-mode entry also triggers a refresh of that opposite
            // card, again without awaiting.
            if (MoldsPresentationPolicy.OppositeGameModeId(card.Id) is { } oppositeGameModeId)
            {
                _ = RefreshOwnershipSiblingAsync(oppositeGameModeId);
            }

            // Summary and plan are rebuilt from all cards, not only the updated one, with one
            // shared timestamp. Elevation counts as false when no profile is present.
            var checkedAt = DateTimeOffset.UtcNow;
            ScanSummary = _scanSummaryFactory.Create(Cards.Select(item => item.Contract), checkedAt, _currentSystemProfile?.IsElevated ?? false);
            OptimizationPlan = _optimizationPlanFactory.Create(Cards.Select(item => item.Contract), checkedAt);
            // A view is refreshed only while its search text is non-blank or its filter is
            // "warnings". Under any other filter value the view is not re-evaluated here.
            if (!string.IsNullOrWhiteSpace(SearchText) || SelectedCardFilter.Value.Equals("warnings", StringComparison.OrdinalIgnoreCase))
            {
                CardsView.Refresh();
            }
            if (!string.IsNullOrWhiteSpace(GeneralSearchText) || SelectedGeneralFilter.Value.Equals("warnings", StringComparison.OrdinalIgnoreCase))
            {
                GeneralCardsView.Refresh();
            }
            if (!string.IsNullOrWhiteSpace(ProductAreaSearchText) || SelectedProductAreaFilter.Value.Equals("warnings", StringComparison.OrdinalIgnoreCase))
            {
                ProductAreaCardsView.Refresh();
            }
            // Count and label properties of all three views are raised whether or not the views
            // were refreshed.
            RaiseCardViewProperties();
            RaiseGeneralViewProperties();
            RaiseProductAreaViewProperties();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a one-tweak report for an action that stopped before any change was made. Start and
    /// finish share one timestamp, so the report shows zero duration.
    /// </summary>
    private static TransactionReport BuildDesktopBlockedReport(
        string tweakId,
        Exception exception)
    {
        var now = DateTimeOffset.UtcNow;
        return new()
        {
            TransactionId = Guid.NewGuid(),
            Status = TransactionStatus.FailedBeforeMutation,
            StartedAtUtc = now,
            FinishedAtUtc = now,
            RestartRequired = false,
            Summary = exception is GeneralHistoryAuthorityException
                or GeneralTargetOwnershipException
                ? exception.Message
                : $"Desktop execution failed before completion ({exception.GetType().Name}).",
            Tweaks =
            [
                new()
                {
                    TweakId = tweakId,
                    Applicability = Applicability.Blocked,
                    ApplyOutcome = StepOutcome.Blocked,
                    VerificationOutcome = StepOutcome.Skipped,
                    RollbackOutcome = StepOutcome.Skipped,
                    Message = "The desktop action did not complete."
                }
            ]
        };
    }

    /// <summary>
    /// Resets every pending restore field and sets the intent back to History. Passing false leaves
    /// the overlay flag untouched, but the bound properties are raised in both cases.
    /// </summary>
    private void ClearPendingGeneralRestore(bool clearOverlay = true)
    {
        _pendingGeneralRestoreTweak = null;
        _pendingGeneralRestoreBackupReference = null;
        _pendingGeneralRestoreConfirmation = null;
        _pendingGeneralRestoreSourceReport = null;
        _pendingGeneralRestoreIntent = GeneralRestoreIntent.History;
        if (clearOverlay)
        {
            IsGeneralRestoreConfirmationOpen = false;
        }

        RaiseGeneralRestoreConfirmationProperties();
    }

    private void RaiseGeneralRestoreConfirmationProperties()
    {
        OnPropertyChanged(nameof(GeneralRestoreCustomerCurrentState));
        OnPropertyChanged(nameof(GeneralRestoreCustomerSavedState));
        OnPropertyChanged(nameof(GeneralRestoreCustomerScope));
        OnPropertyChanged(nameof(GeneralRestoreConfirmationTitle));
        OnPropertyChanged(nameof(GeneralRestoreConfirmationDescription));
        OnPropertyChanged(nameof(GeneralRestoreCurrentState));
        OnPropertyChanged(nameof(GeneralRestoreSavedState));
        OnPropertyChanged(nameof(GeneralRestoreScopeLabel));
        OnPropertyChanged(nameof(GeneralRestoreSourceLabel));
        OnPropertyChanged(nameof(GeneralRestoreBoundaryLabel));
        OnPropertyChanged(nameof(GeneralRestoreConfirmButtonLabel));
    }

    /// <summary>
    /// Drops the pending action, its tweak and detection, and the browser memory preset selection.
    /// The reset-confirmation flag is cleared first.
    /// </summary>
    private void ClearPendingGeneralAction(bool clearOverlay = true)
    {
        _pendingExternalResetConfirmation = false;
        // This must be read before the card field is cleared below, or the application
        // optimization selection would never be cleared.
        var wasApplicationOptimization = _pendingGeneralActionCard is not null
            && IsApplicationOptimizationId(_pendingGeneralActionCard.Id);
        _pendingGeneralActionCard = null;
        _pendingGeneralActionTweak = null;
        _pendingGeneralActionDetection = null;
        ClearBrowserMemoryPresetSelection();

        if (clearOverlay)
        {
            IsGeneralActionConfirmationOpen = false;
        }
        if (wasApplicationOptimization)
        {
            ClearApplicationOptimizationActionSelection();
        }

        RaiseGeneralActionConfirmationProperties();
    }

    private void RaiseGeneralActionConfirmationProperties()
    {
        OnPropertyChanged(nameof(ShowsBrowserMemoryPresetChoice));
        OnPropertyChanged(nameof(BrowserMemoryPresetOptions));
        OnPropertyChanged(nameof(BrowserFixedChoiceLabel));
        OnPropertyChanged(nameof(CanChangeBrowserMemoryPreset));
        OnPropertyChanged(nameof(SelectedBrowserMemoryPreset));
        OnPropertyChanged(nameof(GeneralActionCustomerCurrentState));
        OnPropertyChanged(nameof(GeneralActionCustomerTargetState));
        OnPropertyChanged(nameof(GeneralActionCustomerScope));
        OnPropertyChanged(nameof(GeneralActionConfirmationTitle));
        OnPropertyChanged(nameof(GeneralActionConfirmationDescription));
        OnPropertyChanged(nameof(GeneralActionCurrentState));
        OnPropertyChanged(nameof(GeneralActionPendingChangeLabel));
        OnPropertyChanged(nameof(ShowsGeneralActionPendingChange));
        OnPropertyChanged(nameof(GeneralActionTargetState));
        OnPropertyChanged(nameof(GeneralActionScopeLabel));
        OnPropertyChanged(nameof(GeneralActionRiskLabel));
        OnPropertyChanged(nameof(GeneralActionRestoreLabel));
        OnPropertyChanged(nameof(GeneralActionConfirmButtonLabel));
        OnPropertyChanged(nameof(GeneralActionSafetyBadgeLabel));
        OnPropertyChanged(nameof(GeneralActionSafetyBadgeColor));
        OnPropertyChanged(nameof(GeneralActionBoundaryNotice));
    }

    private void RaiseLatestGeneralTransactionProperties()
    {
        OnPropertyChanged(nameof(HasGeneralRestoreHistory));
        OnPropertyChanged(nameof(HasVisibleGeneralRestoreHistory));
        OnPropertyChanged(nameof(IsGeneralRestoreHistoryFilterEmpty));
        OnPropertyChanged(nameof(GeneralRestoreHistoryCountLabel));
        OnPropertyChanged(nameof(HasLatestGeneralTransaction));
        OnPropertyChanged(nameof(LatestGeneralTransactionTitle));
        OnPropertyChanged(nameof(LatestGeneralTransactionIdLabel));
        OnPropertyChanged(nameof(LatestGeneralTransactionStatusLabel));
        OnPropertyChanged(nameof(LatestGeneralTransactionCompletedLabel));
        OnPropertyChanged(nameof(LatestGeneralTransactionSummary));
        OnPropertyChanged(nameof(GeneralRecoveryStatusLabel));
        OnPropertyChanged(nameof(GeneralRecoveryHeadline));
        OnPropertyChanged(nameof(GeneralRecoveryDescription));
        OnPropertyChanged(nameof(GeneralRecoveryStatusColor));
        OnPropertyChanged(nameof(HasGeneralActionRecoveryRequired));
        OnPropertyChanged(nameof(HasGeneralHistoryAuthorityIssue));
        OnPropertyChanged(nameof(CanRestoreLatestGeneralTransaction));
        OnPropertyChanged(nameof(CanCloseApplication));
        RaiseGeneralSafeActionCommandStates();
    }

    /// <summary>
    /// The switch matches strings exactly and is case-sensitive. A null Id, or any Id outside these
    /// eight, returns false.
    /// </summary>
    private static bool RequiresExplorerRefreshPrompt(string? tweakId) => tweakId switch
    {
        "qol.disable-snap-layouts-hover"
        or "qol.add-control-panel-shortcut"
        or "qol.classic-context-menu"
        or "qol.hide-taskbar-chat"
        or "qol.classic-alt-tab"
        or "qol.show-only-windows-alt-tab"
        or "qol.disable-snap-bar"
        or "qol.disable-snap-groups" => true,
        _ => false
    };

    /// <summary>
    /// A failed action, or any tweak outside the list, clears the prompt. Only a successful listed
    /// tweak stores its Id and message and enables the restart command.
    /// </summary>
    private void ConfigureExplorerRefreshPrompt(string tweakId, bool succeeded)
    {
        if (!succeeded || !RequiresExplorerRefreshPrompt(tweakId))
        {
            ClearExplorerRefreshPrompt();
            return;
        }

        _explorerRefreshTweakId = tweakId;
        _explorerRefreshStatusMessage =
            "Explorer refresh recommended. Open File Explorer windows may close. Restart Explorer now to load the shell preference immediately, or Continue to do it later.";
        OnPropertyChanged(nameof(ShowsExplorerRefreshPrompt));
        OnPropertyChanged(nameof(CanRestartExplorerForGeneralAction));
        OnPropertyChanged(nameof(ExplorerRefreshStatusMessage));
        (RestartExplorerForGeneralActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void ClearExplorerRefreshPrompt()
    {
        _explorerRefreshTweakId = null;
        _explorerRefreshStatusMessage = string.Empty;
        IsExplorerRefreshRunning = false;
        OnPropertyChanged(nameof(ShowsExplorerRefreshPrompt));
        OnPropertyChanged(nameof(CanRestartExplorerForGeneralAction));
        OnPropertyChanged(nameof(ExplorerRefreshStatusMessage));
    }

    /// <summary>
    /// Stops every explorer process in the current session, then starts a new one through the
    /// shell. Returns at once when a restart is not currently allowed.
    /// </summary>
    private void RestartExplorerForGeneralAction()
    {
        if (!CanRestartExplorerForGeneralAction)
        {
            return;
        }

        IsExplorerRefreshRunning = true;
        try
        {
            using var currentProcess = Process.GetCurrentProcess();
            var currentSessionId = currentProcess.SessionId;
            // Explorer processes in other sessions are skipped, so only the current user's shell
            // restarts. Each process object is disposed after use.
            foreach (var process in Process.GetProcessesByName("explorer"))
            {
                using (process)
                {
                    if (process.SessionId != currentSessionId)
                    {
                        continue;
                    }

                    process.Kill();
                    // Waits up to 3,000 ms for each process. A timeout throws, and the catch below
                    // turns it into a failure message.
                    if (!process.WaitForExit(3_000))
                    {
                        throw new TimeoutException("Explorer did not exit within the expected refresh window.");
                    }
                }
            }

            // Process.Start can return null when the shell reuses an existing process. That case
            // counts as a failure here.
            if (Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                UseShellExecute = true
            }) is null)
            {
                throw new InvalidOperationException("Windows did not return a process for the Explorer restart request.");
            }

            _explorerRefreshStatusMessage =
                "Explorer restart requested. The verified Registry transaction remains unchanged; the shell should now reload the preference.";
            // Clearing the Id only on success hides the prompt. On failure the Id stays set, so
            // the prompt remains with the failure message.
            _explorerRefreshTweakId = null;
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.ComponentModel.Win32Exception
            or NotSupportedException
            or TimeoutException
            or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            _explorerRefreshStatusMessage =
                $"Explorer could not be restarted automatically ({exception.GetType().Name}). The verified Registry transaction is still valid; sign out, restart Windows, or refresh Explorer later.";
        }
        finally
        {
            // Runs on success and on failure alike. It resets the running flag and raises the
            // prompt properties so the overlay reflects the outcome.
            IsExplorerRefreshRunning = false;
            OnPropertyChanged(nameof(ShowsExplorerRefreshPrompt));
            OnPropertyChanged(nameof(CanRestartExplorerForGeneralAction));
            OnPropertyChanged(nameof(ExplorerRefreshStatusMessage));
        }
    }

    /// <summary>
    /// Re-evaluates availability and CanExecute for the app-suite, cache, QoS, general action and
    /// restore commands after history or pending state changes.
    /// </summary>
    private void RaiseGeneralSafeActionCommandStates()
    {
        RaiseAppSuiteCommands();
        RefreshSmbClientCacheAvailability();
        RefreshQosNetworkControlStoredMappingsAvailability();
        (OpenObsConfigurationReviewCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmGeneralActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelGeneralActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SelectApplicationOptimizationLevelCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ContinueApplicationOptimizationLevelCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelApplicationOptimizationLevelCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RestoreLatestGeneralTransactionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RestoreGeneralHistoryTransactionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmGeneralRestoreCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelGeneralRestoreCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// True for either of the two Chrome update-service startup Ids, compared case-insensitively.
    /// </summary>
    private static bool IsGoogleUpdaterStartup(string id) =>
        id.Equals("apps.chrome.disable-current-update-service-startup", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.chrome.disable-current-update-internal-service-startup", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An updater record still owns its target while it can be restored or while its ownership is
    /// unresolved and needs recovery (an incomplete rollback or a failed restore).
    /// </summary>
    private static bool IsActiveGoogleUpdaterOwner(GeneralSafeActionHistoryRecord record)
    {
        return record.CanRestore
            || record.State is GeneralSafeActionHistoryState.RecoveryRequired;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when one Id is an updater startup Id and
    /// the other is "apps.optimize-chrome", in either order. Two updater Ids together give false.
    /// </summary>
    private static bool GoogleUpdaterMixedConflict(string left, string right)
    {
        return IsGoogleUpdaterStartup(left)
            && right.Equals("apps.optimize-chrome", StringComparison.OrdinalIgnoreCase)
            || IsGoogleUpdaterStartup(right)
                && left.Equals("apps.optimize-chrome", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only updater startup tweaks are resolved against the current target ownership context. Every
    /// other tweak is returned unchanged.
    /// </summary>
    private ITweak ResolveGoogleUpdaterForApply(ITweak tweak, SystemProfile profile)
    {
        if (tweak is not WindowsGoogleUpdaterStartupTweak updater)
        {
            return tweak;
        }

        return updater.ResolveForApply(
            CreateTargetOwnershipContext(profile),
            CancellationToken.None);
    }

    /// <summary>
    /// Turns a recorded updater action back into the exact participant saved in its backup. Records
    /// for other Ids return the tweak unchanged.
    /// </summary>
    private static ITweak ResolveGoogleUpdaterForRestore(
        ITweak tweak,
        GeneralSafeActionHistoryRecord record,
        BackupArtifact original)
    {
        if (!IsGoogleUpdaterStartup(record.Result.TweakId))
        {
            return tweak;
        }

        // The registered tweak must be an updater tweak, and the backup must belong to the same
        // tweak Id as the record. Otherwise the saved selection cannot be matched.
        if (tweak is not WindowsGoogleUpdaterStartupTweak updater
            || original.TweakId != record.Result.TweakId)
        {
            throw new InvalidDataException(
                "The saved updater selection has no matching canonical participant.");
        }

        var restored = updater.ResolveForRestore(original);
        // The resolved participant must keep the record's Id and expose mutation targets, so that
        // later ownership checks can inspect its targets.
        if (restored.Metadata.Id != record.Result.TweakId || restored is not IMutationTargetSource)
        {
            throw new InvalidDataException(
                "The saved updater participant differs from its source record.");
        }

        return restored;
    }

    /// <summary>
    /// Loads and verifies the backup that a record points to, then resolves the updater participant
    /// from it.
    /// </summary>
    private async Task<ITweak> ReloadGoogleUpdaterForRestoreAsync(GeneralSafeActionHistoryRecord record)
    {
        var reference = record.Result.Backup;
        // The reference must exist and match both the record's transaction Id and its tweak Id. A
        // backup from any other transaction or tweak is refused.
        if (reference is null
            || reference.TransactionId != record.Transaction.TransactionId
            || reference.TweakId != record.Result.TweakId)
        {
            throw new InvalidDataException("An active updater original is missing its exact backup reference.");
        }

        var original = await _generalActionBackupStore
            .LoadAndVerifyAsync(reference, CancellationToken.None);

        // If no registered tweak has this Id, null is passed on. For an updater Id that null fails
        // the type check and throws InvalidDataException. SingleOrDefault throws if several tweaks
        // share the Id.
        return ResolveGoogleUpdaterForRestore(
            _tweaks.SingleOrDefault(tweak => tweak.Metadata.Id == record.Result.TweakId)!,
            record,
            original);
    }

    /// <summary>
    /// Builds a map from transaction Id to the resolved updater participant, covering only updater
    /// records that can still be restored or need recovery.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, ITweak>> LoadRecordedGoogleUpdaterOwnersAsync(
        IEnumerable<GeneralSafeActionHistoryRecord> records)
    {
        var owners = new Dictionary<Guid, ITweak>();
        foreach (var record in records.Where(record =>
            IsGoogleUpdaterStartup(record.Result.TweakId) && IsActiveGoogleUpdaterOwner(record)))
        {
            // Backups are loaded one at a time. Add throws if two active records share a
            // transaction Id, and any load or resolve failure stops the whole map.
            owners.Add(record.Transaction.TransactionId, await ReloadGoogleUpdaterForRestoreAsync(record));
        }

        return owners;
    }

    /// <summary>
    /// Saved updater selections must be loaded before the ownership check. The core check then
    /// compares the candidate against the participants actually recorded, not their current
    /// resolution.
    /// </summary>
    private async Task EnsureNoSharedTargetOwnerUsingSavedSelectionsAsync(
        ITweak candidate,
        SystemProfile profile,
        IReadOnlyList<GeneralSafeActionHistoryRecord> records)
    {
        var ownersByTransaction = await LoadRecordedGoogleUpdaterOwnersAsync(records);
        EnsureNoSharedTargetOwnerCore(candidate, profile, records, ownersByTransaction);
    }

    public GpuLabContract GpuLab
    {
        get => _gpuLab;
        // Setting an equal value raises nothing. Only a real change re-raises the derived GPU lab
        // properties.
        private set
        {
            if (SetProperty(ref _gpuLab, value))
            {
                RaiseGpuLabProperties();
            }
        }
    }

    /// <summary>
    /// True only when the Hardware category is active and its GPU section is selected. A null
    /// navigation or section gives false.
    /// </summary>
    public bool IsGpuLabSelected =>
        SelectedNavigation?.Category == UiCategory.Hardware
        && SelectedProductAreaSection?.Section == ProductAreaSection.HardwareGpu;

    public bool IsFirstReleaseNvidiaProfilePageSelected =>
        SelectedNavigation?.Category == UiCategory.Nvidia;
    public bool IsRegularProductAreaSelected => !IsGpuLabSelected;

    public ListCollectionView GpuOptimizationCardsView { get; private set; } = null!;

    /// <summary>
    /// A changed search text re-filters the GPU view first and then raises the label, so the count
    /// reflects the new filter.
    /// </summary>
    public string GpuOptimizationSearchText
    {
        get => _gpuOptimizationSearchText;
        set
        {
            if (SetProperty(ref _gpuOptimizationSearchText, value))
            {
                GpuOptimizationCardsView.Refresh();
                OnPropertyChanged(nameof(GpuOptimizationResultsLabel));
            }
        }
    }

    public SelectionOptionViewModel SelectedGpuOptimizationFilter
    {
        get => _selectedGpuOptimizationFilter;
        set
        {
            if (SetProperty(ref _selectedGpuOptimizationFilter, value))
            {
                GpuOptimizationCardsView.Refresh();
                OnPropertyChanged(nameof(GpuOptimizationResultsLabel));
            }
        }
    }

    /// <summary>
    /// A changed sort choice re-applies the sort, but the results label is not raised, because
    /// sorting does not change the count.
    /// </summary>
    public SelectionOptionViewModel SelectedGpuOptimizationSort
    {
        get => _selectedGpuOptimizationSort;
        set
        {
            if (SetProperty(ref _selectedGpuOptimizationSort, value))
            {
                ApplyGpuOptimizationSort();
            }
        }
    }

    /// <summary>
    /// Enumerates the filtered view to count it. For example, a view showing 7 items gives "7
    /// tweaks".
    /// </summary>
    public string GpuOptimizationResultsLabel => $"{GpuOptimizationCardsView.Cast<object>().Count()} tweaks";

    /// <summary>
    /// The first NVIDIA adapter found wins. When no adapter is NVIDIA, a fixed fallback text is
    /// shown.
    /// </summary>
    public string NvidiaGpuLabel =>
        GpuLab.Adapters.FirstOrDefault(adapter => adapter.IsNvidia)?.Name
        ?? "NVIDIA GPU not detected";

    public string NvidiaDriverLabel
    {
        get
        {
            // The first NVIDIA adapter's driver label is searched for a token of 3–4 digits, a dot
            // and 1–2 digits. For example "552.22" gives "Driver 552.22", and a label without such
            // a token gives "Driver unavailable".
            var driverLabel = GpuLab.Adapters.FirstOrDefault(adapter => adapter.IsNvidia)?.DriverLabel ?? string.Empty;
            var match = System.Text.RegularExpressions.Regex.Match(driverLabel, @"\b\d{3,4}\.\d{1,2}\b");
            return match.Success ? $"Driver {match.Value}" : "Driver unavailable";
        }
    }

    public bool HasNvidiaGpu => GpuLab.Adapters.Any(adapter => adapter.IsNvidia);

    /// <summary>
    /// Opening or closing this warning re-evaluates the GPU commands, since their availability
    /// depends on it.
    /// </summary>
    public bool IsGpuDriverWarningOpen
    {
        get => _isGpuDriverWarningOpen;
        set
        {
            if (SetProperty(ref _isGpuDriverWarningOpen, value))
            {
                RaiseGpuCommandStates();
            }
        }
    }

    public bool IsGpuDduWarningOpen
    {
        get => _isGpuDduWarningOpen;
        private set
        {
            if (SetProperty(ref _isGpuDduWarningOpen, value))
            {
                RaiseGpuCommandStates();
            }
        }
    }
    internal NvidiaProfileFirstReleaseUiState NvidiaProfileUiState => _nvidiaProfileUiState;
    public string NvidiaProfileOverallStatus => _nvidiaProfileUiState.OverallStatus;
    /// <summary>
    /// While an NVIDIA profile operation is busy, its progress message replaces the stored overall
    /// message.
    /// </summary>
    public string NvidiaProfileOverallMessage => IsNvidiaProfileOperationBusy
        ? _nvidiaProfileOperationMessage
        : _nvidiaProfileUiState.OverallMessage;
    public string NvidiaOffStatus => _nvidiaProfileUiState.OffStatus;
    public string NvidiaSmartStatus => _nvidiaProfileUiState.SmartStatus;
    public string NvidiaMaximumStatus => _nvidiaProfileUiState.MaximumStatus;
    public bool IsNvidiaOffSelected => _nvidiaProfileUiState.IsOffSelected;
    public bool IsNvidiaSmartSelected => _nvidiaProfileUiState.IsSmartSelected;
    public bool CanApplySmartNvidiaProfile => _nvidiaProfileUiState.CanReviewSmart;
    public bool CanRestoreOriginalNvidiaProfile => _nvidiaProfileUiState.CanReviewRestoreOriginal;
    public string NvidiaSmartActionLabel => _nvidiaProfileUiState.SmartActionLabel;
    public string NvidiaOffActionLabel => _nvidiaProfileUiState.OffActionLabel;
    public string NvidiaMaximumActionLabel => _nvidiaProfileUiState.MaximumActionLabel;
    public string NvidiaMaximumUnavailableReason => _nvidiaProfileUiState.MaximumReason;
    public bool IsNvidiaMaximumEnabled => _nvidiaProfileUiState.IsMaximumEnabled;
    public ICommand RequestNvidiaMaximumCommand { get; private set; } = null!;

    /// <summary>
    /// Returns null when the card dictionary is null or has no card under the NVIDIA competitive
    /// Id.
    /// </summary>
    private TweakCardViewModel? NvidiaMaximumCard =>
        _cardsById is not null
        && _cardsById.TryGetValue(NvidiaV3CompetitiveId, out var card)
            ? card
            : null;

    /// <summary>
    /// Yields no state when the card is missing, its detection is not fresh, or it is unavailable.
    /// Otherwise it captures toggle, owned restore point and action availability.
    /// </summary>
    private NvidiaMaximumCardState? NvidiaMaximumCardState()
    {
        if (NvidiaMaximumCard is not { } card
            || !card.IsDetectionFresh
            || card.IsUnavailable)
        {
            return null;
        }

        return new NvidiaMaximumCardState(
            card.ToggleIsOn,
            card.HasOwnedRestorePoint,
            CanRequestCardAction(card));
    }

    /// <summary>
    /// Does nothing unless the card exists and the maximum option is currently enabled. Otherwise
    /// it goes through the normal card action request.
    /// </summary>
    private void RequestNvidiaMaximum()
    {
        if (NvidiaMaximumCard is { } card && IsNvidiaMaximumEnabled)
        {
            RequestCardAction(card);
        }
    }
}
