/*
 * Runs the shell's on-demand detection: opening a card's details or entering a page starts
 * background reads only for what that view needs, and results are published only if the view is
 * still the one that asked. Each detail read is paired with its own CancellationTokenSource held
 * in _sysMainDetailsCancellation. Every publish checks that source, the selected card and
 * _currentSystemProfile by reference. Page refreshes go through
 * QueueOnDemandRefreshForCurrentPage, which fires per-category Ensure methods; most skip work when
 * their cards are already fresh, take their own gate with a zero wait, record timings to
 * _onDemandDiagnostics and restore ScanStatus only if their page is still shown. The privacy fast
 * audit chains into the deep audit once it succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Threading.Channels;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Diagnostics;
using System.Windows.Threading;
using System.Net.Http;
using Molds.Contracts.Presentation;
using Molds.Platform.Windows.Privacy;
using Molds.Application.Presentation;
using Molds.Core.Domain;
using Molds.Platform.Windows.Detection;
using Molds.Platform.Windows.Startup;
using Molds.Platform.Windows;
using Molds.Core.Contracts;
using System.Threading;
using System.Threading.Tasks;
using Molds.Desktop.Services;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// True only when a summary string is set; CancelSysMainDetailsObservation clears it to empty,
    /// which turns this false.
    /// </summary>
    public bool ShowsSysMainDetailsSummary { get => !string.IsNullOrEmpty(SysMainDetailsSummary); }

    /// <summary>
    /// Stops any in-flight detail read and clears its text. Cancelling before nulling the field
    /// means the running ReadSysMainDetailsAsync both sees a cancelled token and no longer matches
    /// _sysMainDetailsCancellation, so neither its result nor its superseded-profile message is
    /// published; that method, not this one, disposes the source.
    /// </summary>
    private void CancelSysMainDetailsObservation()
    {
        _sysMainDetailsCancellation?.Cancel();
        _sysMainDetailsCancellation = null;
        SysMainDetailsSummary = string.Empty;
    }

    private async Task ReadSysMainDetailsAsync(
        TweakCardViewModel card,
        SystemProfile profile,
        CancellationTokenSource cancellation)
    {
        // The stopwatch starts before ReadAsync waits on _onDemandDetectionGate, so the recorded
        // timing includes time spent queued behind other on-demand work, as the IncludingQueue
        // stage names say.
        var watch = Stopwatch.StartNew();
        var outcome = "Completed";
        // The three cleanup preview ids only change which diagnostics category and names are
        // recorded; the read itself is the same call for every supported id.
        var isLogPreview = card.Id == "molds.cleanup.logs";
        var isTempPreview = card.Id == "molds.cleanup.temp";
        var isRecyclePreview = card.Id == "molds.cleanup.recycle-bin";
        try
        {
            // _tweaks.Single throws if the card id matches no tweak or more than one; that
            // exception lands in the generic catch below and is reported as a failure.
            var observed = await SysMainDetailsObservation.ReadAsync(
                _tweaks.Single(item => item.Metadata.Id == card.Id),
                profile,
                _onDemandDetectionGate,
                cancellation.Token);
            // The second argument is true only while this request is still the live one: the same
            // cancellation source, the same selected card instance and the same profile instance.
            // Reference comparison matters because reopening the same card creates a new source,
            // so an older read for that card cannot overwrite a newer one.
            if (SysMainDetailsObservation.CanPublish(
                SelectedCard?.Id,
                ReferenceEquals(_sysMainDetailsCancellation, cancellation)
                    && ReferenceEquals(SelectedCard, card)
                    && ReferenceEquals(_currentSystemProfile, profile),
                IsDetailsOpen,
                cancellation.Token))
            {
                SysMainDetailsSummary = observed;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only a cancellation of this request's own source counts as Cancelled; an
            // OperationCanceledException raised for any other reason falls through to the generic
            // catch and is reported as a failure.
            outcome = "Cancelled";
        }
        catch (Exception ex)
        {
            // Failures use the same publish check as success, so an error from a stale request
            // never replaces the text of a newer one; the message shows only the exception type
            // name.
            outcome = $"Failed:{ex.GetType().Name}";
            if (SysMainDetailsObservation.CanPublish(
                SelectedCard?.Id,
                ReferenceEquals(_sysMainDetailsCancellation, cancellation)
                    && ReferenceEquals(SelectedCard, card)
                    && ReferenceEquals(_currentSystemProfile, profile),
                IsDetailsOpen,
                cancellation.Token))
            {
                SysMainDetailsSummary =
                    $"Read-only observation unavailable ({ex.GetType().Name}). No state or recovery inferred.";
            }
        }
        finally
        {
            watch.Stop();
            // Catches a read that finished for the still-open, still-selected card but against a
            // profile that has since been replaced. It runs after the try/catch, so it overrides a
            // Completed or Failed outcome and any summary just published, and tells the user to
            // reopen details.
            if (ReferenceEquals(_sysMainDetailsCancellation, cancellation)
                && ReferenceEquals(SelectedCard, card)
                && IsDetailsOpen
                && !cancellation.IsCancellationRequested
                && !ReferenceEquals(_currentSystemProfile, profile))
            {
                outcome = "SupersededProfile";
                SysMainDetailsSummary =
                    "Observation discarded because the system scan changed. "
                    + "Reopen details to request a fresh observation.";
            }

            // Recorded fire-and-forget so diagnostics never hold up the finally block. Example:
            // for card id molds.cleanup.temp the category is Debloat, the name
            // TemporaryFilePreviewDetails and the single stage key FileMetadataIncludingQueue; an
            // id outside the three previews records General, SysMainDetails and
            // SCMObservationIncludingQueue.
            _ = _onDemandDiagnostics.RecordAsync(
                isLogPreview || isTempPreview || isRecyclePreview ? "Debloat" : "General",
                isLogPreview
                    ? "LogFilePreviewDetails"
                    : isTempPreview
                        ? "TemporaryFilePreviewDetails"
                        : isRecyclePreview
                            ? "RecycleBinTotalsDetails"
                            : "SysMainDetails",
                watch.ElapsedMilliseconds,
                outcome,
                false,
                new Dictionary<string, long>(StringComparer.Ordinal)
                {
                    [isRecyclePreview
                        ? "ShellQueryIncludingQueue"
                        : (isLogPreview || isTempPreview)
                            ? "FileMetadataIncludingQueue"
                            : "SCMObservationIncludingQueue"] = watch.ElapsedMilliseconds
                });
            // Clear the shared field only if it still points at this request; a newer request
            // started by OpenDetails must keep its own source.
            if (ReferenceEquals(_sysMainDetailsCancellation, cancellation))
            {
                _sysMainDetailsCancellation = null;
            }

            // This method owns the source created in OpenDetails and disposes it on every path,
            // which is why CancelSysMainDetailsObservation only cancels and drops its reference.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Opens the details panel for a card passed as the command parameter; any other parameter type
    /// is ignored.
    /// </summary>
    private void OpenDetails(object? parameter)
    {
        if (parameter is TweakCardViewModel card)
        {
            // Cancel the previous observation before changing SelectedCard so its pending read
            // fails the publish checks and the old summary is gone before the new card shows.
            CancelSysMainDetailsObservation();
            IsDetailsTechnicalInventoryExpanded = false;
            SelectedCard = card;
            SelectedCardTechnicalDetails = ReadTechnicalDetails(card);
            IsDetailsOpen = true;
            // Only ids that SysMainDetailsObservation supports start a read; for other cards the
            // summary stays empty after the cancel above.
            if (SysMainDetailsObservation.SupportsId(card.Id))
            {
                // Without a completed initial scan there is no profile to read against, so a fixed
                // message is shown and no read starts.
                if (_currentSystemProfile is null)
                {
                    SysMainDetailsSummary =
                        "Read-only observation unavailable until the initial system scan completes.";
                    return;
                }

                // Placeholder text shown until the background read publishes; the default arm
                // covers every supported id other than the three cleanup previews.
                SysMainDetailsSummary = card.Id switch
                {
                    "molds.cleanup.logs"
                        => "Reading bounded log-file names and attributes…",
                    "molds.cleanup.temp"
                        => "Reading bounded temporary-file names and attributes…",
                    "molds.cleanup.recycle-bin"
                        => "Reading Recycle Bin totals on the Windows system drive…",
                    _
                        => "Reading service configuration and runtime status…"
                };
                // The source is stored in _sysMainDetailsCancellation before the read starts so
                // the read's reference checks match from the start; the task is not awaited, so
                // the command returns at once.
                var cancellation = new CancellationTokenSource();
                _sysMainDetailsCancellation = cancellation;
                _ = ReadSysMainDetailsAsync(card, _currentSystemProfile, cancellation);
            }
        }
    }

    /// <summary>
    /// Runs after the selected page changes: closes the user menu, refreshes the card filter and
    /// raises every page-dependent property so bindings re-evaluate, then resets per-page state and
    /// queues on-demand detection.
    /// </summary>
    private void OnPageChanged()
    {
        IsUserMenuOpen = false;
        CardsView.Refresh();
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageDescription));
        OnPropertyChanged(nameof(IsDashboardPage));
        OnPropertyChanged(nameof(IsGameModePage));
        OnPropertyChanged(nameof(IsGeneralPage));
        OnPropertyChanged(nameof(IsAppsPage));
        OnPropertyChanged(nameof(ShowsGeneralSectionTabs));
        OnPropertyChanged(nameof(GeneralPageTitle));
        OnPropertyChanged(nameof(GeneralPageLead));
        OnPropertyChanged(nameof(IsProductAreaPage));
        OnPropertyChanged(nameof(IsNvidiaPage));
        OnPropertyChanged(nameof(IsFirstReleaseNvidiaProfilePageSelected));
        OnPropertyChanged(nameof(IsRadeonPage));
        OnPropertyChanged(nameof(IsBiosPage));
        OnPropertyChanged(nameof(IsCleanupPage));
        OnPropertyChanged(nameof(ShowsCategoryCardList));
        OnPropertyChanged(nameof(ShowsCardListEmptyState));
        OnPropertyChanged(nameof(IsUsefulProgramsPage));
        OnPropertyChanged(nameof(IsProfilesPage));
        OnPropertyChanged(nameof(IsNotificationsPage));
        OnPropertyChanged(nameof(IsAccountPage));
        OnPropertyChanged(nameof(IsRestorePage));
        OnPropertyChanged(nameof(IsSettingsPage));
        OnPropertyChanged(nameof(IsTweakListPage));
        OnPropertyChanged(nameof(IsPlaceholderPage));
        RaiseCardViewProperties();
        OnPropertyChanged(nameof(CurrentProductAreaSections));
        OnPropertyChanged(nameof(IsGpuLabSelected));
        OnPropertyChanged(nameof(IsRegularProductAreaSelected));

        // Entering a product-area page clears its search and selects its first section;
        // FirstOrDefault yields null when the page has no sections.
        if (IsProductAreaPage)
        {
            ProductAreaSearchText = string.Empty;
            SelectedProductAreaSection = CurrentProductAreaSections.FirstOrDefault();
            ProductAreaCardsView.Refresh();
        }

        if (IsAppsPage)
        {
            GeneralSearchText = string.Empty;
            ResetAppSuiteFilters();
            // If GeneralSections has no Apps entry, the current selection is kept instead of being
            // set to null.
            SelectedGeneralSection = GeneralSections.FirstOrDefault(section => section.Section == GeneralSection.Apps) ?? SelectedGeneralSection;
        }

        // These run after the section resets above so the raised values reflect the new selection.
        RaiseGeneralViewProperties();
        RaiseAppSuitePageProperties();
        RaiseProductAreaViewProperties();

        QueueOnDemandRefreshAfterEntrance();
    }

    /// <summary>
    /// Starts the background refreshes the current page needs, each fire-and-forget so navigation
    /// is never blocked. Example: Home starts the detailed hardware and storage inventories;
    /// Hardware starts those plus the memory-agent refresh, and the peripheral inventory when its
    /// peripherals section is selected; Bios starts only the detailed inventory.
    /// </summary>
    private void QueueOnDemandRefreshForCurrentPage()
    {
        if (SelectedNavigation?.Category == UiCategory.Nvidia)
        {
            _ = EnsureLiveNvidiaProfileCardStateAsync();
            _ = EnsureNvidiaCleanDriverFeedAsync();
        }

        if (SelectedNavigation?.Category == UiCategory.Cleanup)
        {
            _ = EnsureDeferredPrivacyAuditsAsync();
        }

        if (SelectedNavigation?.Category == UiCategory.Network)
        {
            _ = EnsureDeferredNetworkProcessStateAsync();
        }

        if (SelectedNavigation?.Category == UiCategory.Advanced)
        {
            _ = EnsureDeferredAdvancedMMAgentAsync();
        }

        if (SelectedNavigation?.Category == UiCategory.Apps)
        {
            _ = EnsureAppSuitePresenceAsync();
        }

        // The Hardware page's memory section also shows the memory-agent rows. The non-blocking
        // gate inside lets only one refresh run at a time.
        if (SelectedNavigation?.Category == UiCategory.Hardware)
        {
            _ = EnsureDeferredAdvancedMMAgentAsync();
        }

        // Bios needs the detailed hardware inventory but not the storage inventory, which is why it
        // is absent from the next check.
        if (SelectedNavigation?.Category is UiCategory.Home or UiCategory.Hardware or UiCategory.Bios)
        {
            _ = EnsureDetailedHardwareInventoryAsync();
        }

        if (SelectedNavigation?.Category is UiCategory.Home or UiCategory.Hardware)
        {
            _ = EnsureStorageInventoryDetectionAsync();
        }

        if (SelectedNavigation?.Category == UiCategory.Hardware && SelectedProductAreaSection?.Section == ProductAreaSection.HardwarePeripherals)
        {
            _ = EnsurePeripheralInventoryAsync();
        }

        // These two calls are made on every page, whatever its category.
        QueueGpuLabRuntimeRefreshIfNeeded();
        QueueToolPanelRefresh();
    }

    private bool IsCurrentPage(UiCategory category) => SelectedNavigation?.Category == category;

    /// <summary>
    /// Touches ScanStatus only if the user is still on the page that started the refresh, so a
    /// finished background job does not overwrite another page's status; the text depends on
    /// whether the background inventory is still running.
    /// </summary>
    private void RestoreOnDemandScanStatusIfCurrent(UiCategory category)
    {
        if (!IsCurrentPage(category))
        {
            return;
        }

        ScanStatus = IsBackgroundInventoryRunning
            ? "Core controls ready · finishing external-process states"
            : CoreScanCompleteOnDemandStatus;
    }

    /// <summary>
    /// Refreshes the stale deferred privacy audit cards in fast mode when Cleanup is shown, then
    /// starts the deep audit if that pass succeeded.
    /// </summary>
    private async Task EnsureDeferredPrivacyAuditsAsync()
    {
        if (_currentSystemProfile is null)
        {
            return;
        }

        // If every deferred-audit card is already fresh, only a fresh hit is recorded and no
        // detection runs; tweaks with no entry in _cardsById never count as stale.
        if (!_tweaks.Any(tweak => IsDeferredStartupAudit(tweak)
            && _cardsById.TryGetValue(tweak.Metadata.Id, out var card)
            && !card.IsDetectionFresh))
        {
            _ = _onDemandDiagnostics.RecordFreshHitAsync(
                "Privacy.Diagnostics",
                "Navigation");
            return;
        }

        // With a zero timeout the wait returns false at once when another refresh holds the gate,
        // so an overlapping request is dropped, not queued.
        if (!await _deferredAuditDetectionGate.WaitAsync(0))
        {
            return;
        }

        var watch = Stopwatch.StartNew();
        var diagnostics = new StartupScanDiagnostics();
        var outcome = "Completed";
        var startDeepAudit = false;
        try
        {
            // The profile is read again after acquiring the gate and captured in a local so the
            // whole detection uses one profile. Returning here still runs the finally block, which
            // records ProfileUnavailable and releases the gate.
            if (_currentSystemProfile is not { } profile)
            {
                outcome = "ProfileUnavailable";
                return;
            }

            // The filter repeats the freshness test of the early check; progress is published only
            // while Cleanup is the current page, and the override asks the infrastructure audit
            // for its fast mode.
            await DetectTweakStatesAsync(
                profile,
                diagnostics,
                CancellationToken.None,
                tweak => IsDeferredStartupAudit(tweak)
                    && _cardsById.TryGetValue(tweak.Metadata.Id, out var card)
                    && !card.IsDetectionFresh,
                "Refreshing privacy diagnostics",
                maxParallelism: 2,
                GetStartupDetectionConcurrencyKey,
                () => IsCurrentPage(UiCategory.Cleanup),
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["molds.privacy-infrastructure-audit-mode"] = "fast"
                });
            // Set only when detection finishes without throwing, so a failed fast pass never
            // starts the deep audit.
            startDeepAudit = true;
        }
        catch (Exception ex)
        {
            outcome = $"Failed:{ex.GetType().Name}";
            ScanStatus = $"Privacy diagnostics unavailable ({ex.GetType().Name})";
        }
        finally
        {
            watch.Stop();
            // The stage table copies the infrastructure audit's last recorded stages and adds the
            // total time as PrivacyInitialActionableReady, overwriting any stage of that name.
            _ = _onDemandDiagnostics.RecordAsync(
                "Privacy.Diagnostics",
                "Navigation",
                watch.ElapsedMilliseconds,
                outcome,
                false,
                new Dictionary<string, long>(WindowsPrivacyInfrastructureAuditTweak
                    .GetLastPerformanceStages(),
                    StringComparer.Ordinal)
                {
                    ["PrivacyInitialActionableReady"] = watch.ElapsedMilliseconds
                },
                diagnostics);
            RestoreOnDemandScanStatusIfCurrent(UiCategory.Cleanup);
            // The gate is released before the deep audit starts, and the deep audit has its own
            // gate, so a new fast refresh can begin while the deep audit is still running.
            _deferredAuditDetectionGate.Release();
            if (startDeepAudit)
            {
                _ = EnsurePrivacyInfrastructureDeepAuditAsync();
            }
        }
    }

    /// <summary>
    /// Runs the deep mode of the privacy infrastructure audit alone, with parallelism 1 and its own
    /// zero-wait gate. Unlike the fast pass, a failure only records the outcome and leaves
    /// ScanStatus to the restore call.
    /// </summary>
    private async Task EnsurePrivacyInfrastructureDeepAuditAsync()
    {
        if (_currentSystemProfile is null)
        {
            return;
        }

        if (!await _privacyInfrastructureDeepAuditGate.WaitAsync(0))
        {
            return;
        }

        var watch = Stopwatch.StartNew();
        var diagnostics = new StartupScanDiagnostics();
        var outcome = "Completed";
        try
        {
            if (_currentSystemProfile is not { } profile)
            {
                outcome = "ProfileUnavailable";
                return;
            }

            // Deliberately do not filter through IsDetectionFresh.
            await DetectTweakStatesAsync(
                profile,
                diagnostics,
                CancellationToken.None,
                tweak => tweak.Metadata.Id.Equals(
                    "privacy.infrastructure-audit",
                    StringComparison.OrdinalIgnoreCase),
                "Completing privacy infrastructure deep audit",
                maxParallelism: 1,
                GetStartupDetectionConcurrencyKey,
                () => IsCurrentPage(UiCategory.Cleanup),
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["molds.privacy-infrastructure-audit-mode"] = "deep"
                });
        }
        catch (Exception ex)
        {
            outcome = $"Failed:{ex.GetType().Name}";
        }
        finally
        {
            watch.Stop();
            _ = _onDemandDiagnostics.RecordAsync(
                "Privacy.Diagnostics.DeepAudit",
                "LazyDeepAudit",
                watch.ElapsedMilliseconds,
                outcome,
                false,
                new Dictionary<string, long>(WindowsPrivacyInfrastructureAuditTweak
                    .GetLastPerformanceStages(),
                    StringComparer.Ordinal)
                {
                    ["PrivacyDeepAuditCompletion"] = watch.ElapsedMilliseconds
                },
                diagnostics);
            RestoreOnDemandScanStatusIfCurrent(UiCategory.Cleanup);
            _privacyInfrastructureDeepAuditGate.Release();
        }
    }

    /// <summary>
    /// Refreshes stale deferred network cards with up to three detections in parallel, following
    /// the same skip-if-fresh, zero-wait gate, record-and-restore steps as the privacy refresh.
    /// </summary>
    private async Task EnsureDeferredNetworkProcessStateAsync()
    {
        if (_currentSystemProfile is null)
        {
            return;
        }

        if (!_tweaks.Any(tweak => IsDeferredNetworkProcessDetection(tweak)
            && _cardsById.TryGetValue(tweak.Metadata.Id, out var card)
            && !card.IsDetectionFresh))
        {
            _ = _onDemandDiagnostics.RecordFreshHitAsync("Network.HeavyState", "Navigation");
            return;
        }

        if (!await _networkDetectionGate.WaitAsync(0))
        {
            return;
        }

        var watch = Stopwatch.StartNew();
        var diagnostics = new StartupScanDiagnostics();
        var outcome = "Completed";
        try
        {
            if (_currentSystemProfile is not { } profile)
            {
                outcome = "ProfileUnavailable";
                return;
            }

            await DetectTweakStatesAsync(
                profile,
                diagnostics,
                CancellationToken.None,
                tweak => IsDeferredNetworkProcessDetection(tweak)
                    && _cardsById.TryGetValue(tweak.Metadata.Id, out var card)
                    && !card.IsDetectionFresh,
                "Refreshing Network state",
                maxParallelism: 3,
                concurrencyKeySelector: GetStartupDetectionConcurrencyKey,
                shouldPublishProgress: () => IsCurrentPage(UiCategory.Network));
        }
        catch (Exception ex)
        {
            outcome = $"Failed:{ex.GetType().Name}";
            ScanStatus = $"Network state refresh unavailable ({ex.GetType().Name})";
        }
        finally
        {
            watch.Stop();
            // Stage timings come from WindowsNetworkDetectionDiagnostics, plus the overall time
            // under SharedNetworkSnapshotAndResolution.
            _ = _onDemandDiagnostics.RecordAsync(
                "Network.HeavyState",
                "Navigation",
                watch.ElapsedMilliseconds,
                outcome,
                false,
                new Dictionary<string, long>(
                        WindowsNetworkDetectionDiagnostics.GetLastStages(),
                        StringComparer.Ordinal)
                    {
                        ["SharedNetworkSnapshotAndResolution"] = watch.ElapsedMilliseconds
                    },
                diagnostics);
            RestoreOnDemandScanStatusIfCurrent(UiCategory.Network);
            _networkDetectionGate.Release();
        }
    }

    /// <summary>
    /// Refreshes stale memory-agent cards one at a time. It is started from both the Advanced and
    /// Hardware pages, but progress publishing and the final status restore are tied to Advanced
    /// only.
    /// </summary>
    private async Task EnsureDeferredAdvancedMMAgentAsync()
    {
        if (_currentSystemProfile is null)
        {
            return;
        }

        if (!_tweaks.Any(tweak => IsDeferredAdvancedMMAgentDetection(tweak)
            && _cardsById.TryGetValue(tweak.Metadata.Id, out var card)
            && !card.IsDetectionFresh))
        {
            _ = _onDemandDiagnostics.RecordFreshHitAsync("Advanced.MMAgent", "Navigation");
            return;
        }

        if (!await _advancedMemoryDetectionGate.WaitAsync(0))
        {
            return;
        }

        var watch = Stopwatch.StartNew();
        var diagnostics = new StartupScanDiagnostics();
        var outcome = "Completed";
        try
        {
            if (_currentSystemProfile is not { } profile)
            {
                outcome = "ProfileUnavailable";
                return;
            }

            await DetectTweakStatesAsync(
                profile,
                diagnostics,
                CancellationToken.None,
                tweak => IsDeferredAdvancedMMAgentDetection(tweak)
                    && _cardsById.TryGetValue(tweak.Metadata.Id, out var card)
                    && !card.IsDetectionFresh,
                "Refreshing Advanced memory state",
                maxParallelism: 1,
                concurrencyKeySelector: GetStartupDetectionConcurrencyKey,
                shouldPublishProgress: () => IsCurrentPage(UiCategory.Advanced));
        }
        catch (Exception ex)
        {
            outcome = $"Failed:{ex.GetType().Name}";
            // A failure sets ScanStatus whichever page is shown, including when the run was
            // started from Hardware.
            ScanStatus = $"Advanced memory state unavailable ({ex.GetType().Name})";
        }
        finally
        {
            watch.Stop();
            _ = _onDemandDiagnostics.RecordAsync(
                "Advanced.MMAgent",
                "Navigation",
                watch.ElapsedMilliseconds,
                outcome,
                false,
                new Dictionary<string, long>(StringComparer.Ordinal)
                {
                    ["SharedMMAgentSnapshotAndResolution"] = watch.ElapsedMilliseconds
                },
                diagnostics);
            RestoreOnDemandScanStatusIfCurrent(UiCategory.Advanced);
            _advancedMemoryDetectionGate.Release();
        }
    }

    /// <summary>
    /// Merges peripheral details into the current profile until _isPeripheralInventoryFresh is set.
    /// The conditions short-circuit left to right, so the gate is taken only when the flag is false
    /// and a profile exists, which keeps the finally release paired with a successful wait.
    /// </summary>
    private async Task EnsurePeripheralInventoryAsync()
    {
        if (_isPeripheralInventoryFresh || _currentSystemProfile is not { } sourceProfile
            || !await _peripheralInventoryGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Detection runs on the thread pool with no cancellation, starting from the captured
            // profile.
            var mergedProfile = await Task.Run(() => _systemDetector
                .DetectPeripheralDetails(sourceProfile, CancellationToken.None));
            // If a new scan replaced the profile meanwhile, the merged result rests on old data
            // and is dropped; the flag stays false so a later visit retries.
            if (!ReferenceEquals(_currentSystemProfile, sourceProfile))
            {
                return;
            }

            // Replacing the profile instance also makes reference checks against the old one fail,
            // so an open detail read started before this point ends with the superseded-profile
            // message.
            _currentSystemProfile = mergedProfile;
            _isPeripheralInventoryFresh = true;
            SystemOverview = _shellCatalog.CreateSystemOverview(mergedProfile);
        }
        catch (Exception)
        {
        }
        finally
        {
            _peripheralInventoryGate.Release();
        }
    }

    /// <summary>
    /// Chooses which detailed inventory the visible view needs. Bios is checked before the
    /// dashboard, and the Hardware section only after both. Example: Hardware with HardwareStorage
    /// selected gives Storage; Hardware with the peripherals section gives None.
    /// </summary>
    private DetailedInventoryRequirement GetCurrentDetailedInventoryRequirement()
    {
        if (SelectedNavigation?.Category == UiCategory.Bios)
        {
            return DetailedInventoryRequirement.Firmware;
        }

        if (IsDashboardPage)
        {
            return DetailedInventoryRequirement.Overview;
        }

        // Outside the Hardware page, only the BIOS and dashboard pages need detailed inventory; on
        // it, the processor and memory sections need the SMART/system inventory and the storage
        // section the storage inventory.
        return SelectedNavigation?.Category != UiCategory.Hardware
            ? DetailedInventoryRequirement.None
            : SelectedProductAreaSection?.Section switch
            {
                ProductAreaSection.HardwareCpu or ProductAreaSection.HardwareMemory => DetailedInventoryRequirement.SmartSystem,
                ProductAreaSection.HardwareStorage => DetailedInventoryRequirement.Storage,
                _ => DetailedInventoryRequirement.None
            };
    }

    /// <summary>
    /// Firmware is satisfied by either the firmware or the SMART/system inventory, while Overview
    /// needs both SMART/system and storage; None and any other value count as fresh, so nothing is
    /// loaded for them.
    /// </summary>
    private bool IsDetailedInventoryRequirementFresh(DetailedInventoryRequirement requirement) =>
        requirement switch
        {
            DetailedInventoryRequirement.Firmware => _isFirmwareInventoryFresh || _isSmartSystemInventoryFresh,
            DetailedInventoryRequirement.SmartSystem => _isSmartSystemInventoryFresh,
            DetailedInventoryRequirement.Storage => _isStorageInventoryFresh,
            DetailedInventoryRequirement.Overview => _isSmartSystemInventoryFresh && _isStorageInventoryFresh,
            _ => true
        };

    /// <summary>
    /// Any page not listed maps to the Hardware category.
    /// </summary>
    private UiCategory ResolveDetailedInventoryStatusCategory() => SelectedNavigation?.Category switch
    {
        UiCategory.Home => UiCategory.Home,
        UiCategory.Bios => UiCategory.Bios,
        _ => UiCategory.Hardware
    };
}
