/*
 * Keeps each Game Mode profile's CPU set, power and network policy choices in step with a named
 * preset, saves them, and filters, sorts and counts the tweak cards on the shell's pages. Picking
 * a preset writes the three policy backing fields directly and then raises notifications. Changing
 * one policy works back to the matching preset, drops any prepared session draft and saves in the
 * background. Saves pass through per-document gates, and the "Safe" wrappers turn exceptions into
 * a GameModeSetupStatus message instead of letting them escape. Card filters first choose which
 * cards belong to the page, then apply search and the tier filter; General search also ranks each
 * match against the best score in its tab.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;
using Molds.Application.Presentation;
using Molds.Application.Experiments.Network;
using Molds.Application.Gaming;
using Molds.Core.Gaming;
using WpfListViewItem = System.Windows.Controls.ListViewItem;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfCursors = System.Windows.Input.Cursors;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfMouse = System.Windows.Input.Mouse;
using WpfDataTemplate = System.Windows.DataTemplate;
using WpfDependencyObject = System.Windows.DependencyObject;
using WpfEventManager = System.Windows.EventManager;
using WpfFrameworkElement = System.Windows.FrameworkElement;
using WpfHyperlink = System.Windows.Documents.Hyperlink;
using WpfHyperlinkNavigationEventArgs = System.Windows.Navigation.RequestNavigateEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfPoint = System.Windows.Point;
using WpfRoutedEvent = System.Windows.RoutedEvent;
using WpfRun = System.Windows.Documents.Run;
using WpfSystemColors = System.Windows.SystemColors;
using WpfTextPointer = System.Windows.Documents.TextPointer;
using WpfTextRange = System.Windows.Documents.TextRange;
using WpfUIElement = System.Windows.UIElement;
using WpfVisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using WpfWindow = System.Windows.Window;
using WpfWindowState = System.Windows.WindowState;

using Molds.Contracts.Presentation;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Copies a preset's three policy modes into the selected policy options. The Custom preset has
    /// no fixed modes, so selecting it leaves the current choices as they are.
    /// </summary>
    private void ApplyPresetDefinition(string presetId)
    {
        var definition = GameModePresetCatalog.GetRequired(presetId);
        if (definition.IsCustom)
        {
            return;
        }

        // The suppression flag is held while the backing fields are written and is cleared in the
        // finally block even if a lookup throws.
        _suppressGameModePolicyPersistence = true;
        try
        {
            // Each mode maps to one of two option values; any CPU set mode other than
            // PreferPerformanceCores maps to "windows-managed". First throws if no option carries
            // the mapped value, so the option lists must contain both values.
            _selectedGameModeCpuSetPolicy = GameModeCpuSetPolicyOptions.First(option =>
                option.Value.Equals(
                    definition.CpuSetPolicyMode == GameModeCpuSetPolicyMode.PreferPerformanceCores
                        ? "prefer-performance"
                        : "windows-managed",
                    StringComparison.Ordinal));
            _selectedGameModePowerPolicy = GameModePowerPolicyOptions.First(option =>
                option.Value.Equals(
                    definition.PowerPolicyMode == GameModePowerPolicyMode.MoldsPerformanceAc
                        ? "molds-performance-ac"
                        : "windows-managed",
                    StringComparison.Ordinal));
            _selectedGameModeNetworkPolicy = GameModeNetworkPolicyOptions.First(option =>
                option.Value.Equals(
                    definition.NetworkPolicyMode == GameModeNetworkPolicyMode.MoldsGameTrafficPriority
                        ? "molds-game-traffic-priority"
                        : "windows-managed",
                    StringComparison.Ordinal));
        }
        finally
        {
            _suppressGameModePolicyPersistence = false;
        }

        // Notifications are raised only after the flag is cleared. The description properties are
        // raised with their selections so their bound text reads the new values.
        OnPropertyChanged(nameof(SelectedGameModeCpuSetPolicy));
        OnPropertyChanged(nameof(SelectedGameModePowerPolicy));
        OnPropertyChanged(nameof(SelectedGameModeNetworkPolicy));
        OnPropertyChanged(nameof(GameModeSelectedCpuSetPolicyDescription));
        OnPropertyChanged(nameof(GameModeSelectedPowerPolicyDescription));
        OnPropertyChanged(nameof(GameModeSelectedNetworkPolicyDescription));
    }

    /// <summary>
    /// Runs after the user changes one policy directly. It returns at once while a preset or
    /// profile load is writing the fields, so those bulk updates do not trigger a detect-and-save
    /// pass.
    /// </summary>
    private void HandleIndividualGameModePolicyChanged()
    {
        if (_suppressGameModePolicyPersistence)
        {
            return;
        }

        // The detected id must be the value of an entry in GameModePresetOptions, or the First
        // call below throws.
        var presetId = GameModePresetCatalog.DetectPresetId(
            ResolveGameModeCpuSetPolicyMode(),
            ResolveGameModePowerPolicyMode(),
            ResolveGameModeNetworkPolicyMode());
        _selectedGameModePreset = GameModePresetOptions.First(option =>
            option.Value.Equals(presetId, StringComparison.Ordinal));
        OnPropertyChanged(nameof(SelectedGameModePreset));
        OnPropertyChanged(nameof(GameModeSelectedPresetDescription));
        // The draft is dropped before the save starts, so a session prepared under the old
        // policies is not kept after a change.
        InvalidatePreparedGameModeDraftForPolicyChange();
        // Fire-and-forget. The wrapper catches its own exceptions and reports them through
        // GameModeSetupStatus, so nothing is awaited here.
        _ = PersistSelectedGameModePolicySafeAsync();
    }

    /// <summary>
    /// Loads the stored policies for a profile into the selectors. A null profile is a no-op. A
    /// profile with no stored entry gets one built from "supervised-baseline", which is added to
    /// the in-memory map but not saved here.
    /// </summary>
    private void ApplyGameModeProfilePolicySettings(GameModeProfile? profile)
    {
        if (profile is null)
        {
            return;
        }

        if (!_gameModeProfilePolicies.TryGetValue(profile.ProfileId, out var settings))
        {
            // New profiles start from the supervised baseline preset.
            settings = GameModePresetCatalog.CreateSettings(
                profile.ProfileId,
                "supervised-baseline",
                DateTimeOffset.UtcNow);
            _gameModeProfilePolicies[profile.ProfileId] = settings;
        }

        _suppressGameModePolicyPersistence = true;
        try
        {
            // A stored preset id that matches no option falls back to the "custom" option rather
            // than throwing. A stored policy mode that matches no option still throws from First.
            _selectedGameModePreset = GameModePresetOptions.FirstOrDefault(option =>
                option.Value.Equals(settings.PresetId, StringComparison.Ordinal))
                ?? GameModePresetOptions.First(option => option.Value.Equals("custom", StringComparison.Ordinal));
            _selectedGameModeCpuSetPolicy = GameModeCpuSetPolicyOptions.First(option =>
                option.Value.Equals(
                    settings.CpuSetPolicyMode == GameModeCpuSetPolicyMode.PreferPerformanceCores
                        ? "prefer-performance"
                        : "windows-managed",
                    StringComparison.Ordinal));
            _selectedGameModePowerPolicy = GameModePowerPolicyOptions.First(option =>
                option.Value.Equals(
                    settings.PowerPolicyMode == GameModePowerPolicyMode.MoldsPerformanceAc
                        ? "molds-performance-ac"
                        : "windows-managed",
                    StringComparison.Ordinal));
            _selectedGameModeNetworkPolicy = GameModeNetworkPolicyOptions.First(option =>
                option.Value.Equals(
                    settings.NetworkPolicyMode == GameModeNetworkPolicyMode.MoldsGameTrafficPriority
                        ? "molds-game-traffic-priority"
                        : "windows-managed",
                    StringComparison.Ordinal));
        }
        finally
        {
            _suppressGameModePolicyPersistence = false;
        }

        // This method also switches the preset, so it raises the preset and its description along
        // with the three policies.
        OnPropertyChanged(nameof(SelectedGameModePreset));
        OnPropertyChanged(nameof(SelectedGameModeCpuSetPolicy));
        OnPropertyChanged(nameof(SelectedGameModePowerPolicy));
        OnPropertyChanged(nameof(SelectedGameModeNetworkPolicy));
        OnPropertyChanged(nameof(GameModeSelectedPresetDescription));
        OnPropertyChanged(nameof(GameModeSelectedCpuSetPolicyDescription));
        OnPropertyChanged(nameof(GameModeSelectedPowerPolicyDescription));
        OnPropertyChanged(nameof(GameModeSelectedNetworkPolicyDescription));
    }

    /// <summary>
    /// Builds the settings record for the selected profile from the current selectors, stamped with
    /// the current UTC time. It throws if no profile is selected, and any exception from Validate
    /// propagates to the caller.
    /// </summary>
    private GameModeProfilePolicySettings GetSelectedGameModePolicySettings()
    {
        var profile = SelectedGameProfile
            ?? throw new InvalidOperationException("A Game Mode profile must be selected.");
        var settings = new GameModeProfilePolicySettings
        {
            ProfileId = profile.ProfileId,
            PresetId = SelectedGameModePreset.Value,
            CpuSetPolicyMode = ResolveGameModeCpuSetPolicyMode(),
            PowerPolicyMode = ResolveGameModePowerPolicyMode(),
            NetworkPolicyMode = ResolveGameModeNetworkPolicyMode(),
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
        settings.Validate();
        return settings;
    }

    /// <summary>
    /// Writes every profile's policies as one document, ordered by ProfileId, so the stored order
    /// does not depend on dictionary insertion order. The gate lets only one save run at a time
    /// when fire-and-forget calls overlap. The store call gets CancellationToken.None, so a started
    /// save is not cancelled.
    /// </summary>
    private async Task SaveGameModeProfilePoliciesAsync()
    {
        await _gameModePolicySaveGate.WaitAsync();
        try
        {
            var document = new GameModeProfilePolicyDocument
            {
                Settings = _gameModeProfilePolicies.Values
                    .OrderBy(settings => settings.ProfileId)
                    .ToArray()
            };
            await _gameModeProfileStore.SaveProfilePoliciesAsync(document, CancellationToken.None);
        }
        finally
        {
            // Released in finally so that a failing store call does not leave the gate held and
            // block every later save.
            _gameModePolicySaveGate.Release();
        }
    }

    /// <summary>
    /// Saves the selected profile's policies without throwing. With no selected profile it does
    /// nothing.
    /// </summary>
    private async Task PersistSelectedGameModePolicySafeAsync()
    {
        try
        {
            if (SelectedGameProfile is null)
            {
                return;
            }

            var settings = GetSelectedGameModePolicySettings();
            // The in-memory map is updated before the save. If the save fails, the map still holds
            // the new settings and only the stored copy is stale.
            _gameModeProfilePolicies[settings.ProfileId] = settings;
            await SaveGameModeProfilePoliciesAsync();
        }
        catch (Exception exception)
        {
            // Only the exception type name reaches the status text, e.g. "(IOException)".
            GameModeSetupStatus =
                $"The selected per-game preset could not be saved ({exception.GetType().Name}).";
        }
    }

    /// <summary>
    /// Discards a prepared session only when one exists and neither a process session is running
    /// nor a recovery is pending. In those two cases the draft and the stored session state are
    /// kept.
    /// </summary>
    private void InvalidatePreparedGameModeDraftForPolicyChange()
    {
        if (_gameModeSessionDraft is null
            || IsGameModeProcessSessionRunning
            || HasPendingGameModeRecovery)
        {
            return;
        }

        // All three in-memory session fields are cleared together, and then the stored copies are
        // deleted in the background.
        _gameModeSessionDraft = null;
        _gameModeProcessSession = null;
        _gameModeProcessProgress = null;
        _ = DeleteGameModeSessionStateSafeAsync();
    }
    /// <summary>
    /// Saves the profile list together with the selected profile's id, which is null when nothing
    /// is selected. It uses its own gate, separate from the policy gate, so a profile save and a
    /// policy save can run at the same time, but two profile saves cannot.
    /// </summary>
    private async Task SaveGameModeProfilesAsync()
    {
        await _gameModeProfileSaveGate.WaitAsync();
        try
        {
            var document = new GameModeProfileDocument
            {
                SelectedProfileId = SelectedGameProfile?.ProfileId,
                Profiles = GameModeProfiles.ToArray()
            };
            await _gameModeProfileStore.SaveProfilesAsync(document, CancellationToken.None);
        }
        finally
        {
            _gameModeProfileSaveGate.Release();
        }
    }

    /// <summary>
    /// Wrapper for callers that do not await. A failed save becomes a status message instead of an
    /// unobserved exception.
    /// </summary>
    private async Task PersistGameModeProfilesSafeAsync()
    {
        try
        {
            await SaveGameModeProfilesAsync();
        }
        catch (Exception exception)
        {
            GameModeSetupStatus =
                $"The selected game profile could not be saved ({exception.GetType().Name}).";
        }
    }

    /// <summary>
    /// Deletes the stored draft, then the process session, then the recovery journal. If one delete
    /// throws, the later ones are skipped and the in-memory journal is kept.
    /// </summary>
    private async Task DeleteGameModeSessionStateSafeAsync()
    {
        try
        {
            await _gameModeProfileStore.DeleteSessionDraftAsync(CancellationToken.None);
            await _gameModeProfileStore.DeleteProcessSessionAsync(CancellationToken.None);
            await _gameModeProfileStore.DeleteRecoveryJournalAsync(CancellationToken.None);
            // The journal is cleared in memory only after all three deletes succeed.
            _gameModeRecoveryJournal = null;
        }
        catch (Exception exception)
        {
            GameModeSetupStatus =
                $"The previous Game Mode session state could not be removed ({exception.GetType().Name}).";
        }
    }

    /// <summary>
    /// Refreshes every Game Mode binding after a broad state change. It ends with the
    /// compatibility, preset-benchmark and command-state refreshes, so command availability is
    /// re-queried as well.
    /// </summary>
    private void RaiseGameModeProperties()
    {
        OnPropertyChanged(nameof(HasGameModeProfiles));
        OnPropertyChanged(nameof(HasSelectedGameProfile));
        OnPropertyChanged(nameof(HasPreparedGameModeSession));
        OnPropertyChanged(nameof(HasGameModeProcessSession));
        OnPropertyChanged(nameof(HasPendingGameModeRecovery));
        OnPropertyChanged(nameof(GameModeRecoveryJournalLabel));
        OnPropertyChanged(nameof(CanCancelGameModeMonitoring));
        OnPropertyChanged(nameof(IsGameModeProcessSessionIdle));
        OnPropertyChanged(nameof(CanSelectGameModeProfile));
        OnPropertyChanged(nameof(CanSelectGameModeCpuPolicy));
        OnPropertyChanged(nameof(GameModePresetLabel));
        OnPropertyChanged(nameof(GameModeDetectedGameLabel));
        OnPropertyChanged(nameof(GameModeSessionStateLabel));
        OnPropertyChanged(nameof(GameModeProcessIdentityLabel));
        OnPropertyChanged(nameof(GameModeElapsedLabel));
        OnPropertyChanged(nameof(GameModeCpuPolicyLabel));
        OnPropertyChanged(nameof(GameModeCpuSetPolicyLabel));
        OnPropertyChanged(nameof(GameModeTimerPolicyLabel));
        OnPropertyChanged(nameof(GameModePowerPolicyLabel));
        OnPropertyChanged(nameof(GameModeNetworkPolicyLabel));
        OnPropertyChanged(nameof(GameModeRestorePolicyLabel));
        OnPropertyChanged(nameof(GameModeProfilePathLabel));
        OnPropertyChanged(nameof(IsGameModeIdentityChecking));
        OnPropertyChanged(nameof(IsSelectedGameModeIdentityCurrent));
        OnPropertyChanged(nameof(GameModeIdentityStateLabel));
        OnPropertyChanged(nameof(GameModeIdentitySummaryLabel));
        OnPropertyChanged(nameof(CanConfirmSelectedGameIdentity));
        OnPropertyChanged(nameof(GameModeIdentityActionLabel));
        OnPropertyChanged(nameof(GameModeIdentityBenchmarkEvidenceLabel));
        OnPropertyChanged(nameof(GameModeSessionBadgeLabel));
        OnPropertyChanged(nameof(GameModeSessionBadgeSubLabel));
        OnPropertyChanged(nameof(GameModeQuickProcessLabel));
        OnPropertyChanged(nameof(GameModeQuickPriorityLabel));
        OnPropertyChanged(nameof(GameModeQuickCpuLabel));
        OnPropertyChanged(nameof(GameModeQuickTimerLabel));
        OnPropertyChanged(nameof(GameModeQuickPowerLabel));
        OnPropertyChanged(nameof(GameModeQuickNetworkLabel));
        OnPropertyChanged(nameof(GameModeQuickRecoveryLabel));
        OnPropertyChanged(nameof(GameModeSessionEvidenceLabel));
        OnPropertyChanged(nameof(GameModePerformanceEvidenceLabel));
        OnPropertyChanged(nameof(GameModeSessionEvidencePathLabel));
        OnPropertyChanged(nameof(GameModeFrameTelemetryCollectorLabel));
        OnPropertyChanged(nameof(GameModeFrameTelemetryCaptureLabel));
        OnPropertyChanged(nameof(GameModeFrameTelemetryCaptureButtonLabel));
        OnPropertyChanged(nameof(GameModeFrameTelemetryPathLabel));
        OnPropertyChanged(nameof(CanCaptureGameModeFrameTelemetry));
        OnPropertyChanged(nameof(GameModeSetupButtonLabel));
        OnPropertyChanged(nameof(GameModeMonitorButtonLabel));
        OnPropertyChanged(nameof(SelectedGameModePreset));
        OnPropertyChanged(nameof(GameModeSelectedPresetDescription));
        OnPropertyChanged(nameof(GameModePresetFoundationDescription));
        OnPropertyChanged(nameof(SelectedGameModeCpuSetPolicy));
        OnPropertyChanged(nameof(GameModeSelectedCpuSetPolicyDescription));
        OnPropertyChanged(nameof(SelectedGameModePowerPolicy));
        OnPropertyChanged(nameof(GameModeSelectedPowerPolicyDescription));
        OnPropertyChanged(nameof(SelectedGameModeNetworkPolicy));
        OnPropertyChanged(nameof(GameModeSelectedNetworkPolicyDescription));
        RaiseGameModeCompatibilityProperties();
        RaiseGameModePresetBenchmarkProperties();
        RaiseGameModeCommandStates();
    }

    /// <summary>
    /// Re-queries CanExecute on the Game Mode commands. Each command is cast to RelayCommand, and a
    /// command of any other type is silently skipped. This also refreshes the general safe-action
    /// commands and the Play properties.
    /// </summary>
    private void RaiseGameModeCommandStates()
    {
        OnPropertyChanged(nameof(CanAttemptGameModeRecovery));
        OnPropertyChanged(nameof(CanDispatchGameModeRecovery));
        (AddGameProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RemoveGameProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmGameModeIdentityCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PrepareGameModeSessionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (StartGameModeProcessSessionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelGameModeProcessSessionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RecoverGameModeSessionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CaptureGameModeFrameTelemetryCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelGameModeFrameTelemetryCommand as RelayCommand)?.RaiseCanExecuteChanged();
        RaiseGameModeCompatibilityCommandStates();
        RaiseGameModePresetBenchmarkCommandStates();
        RaiseGeneralSafeActionCommandStates();
        RaisePlayProperties();
    }

    /// <summary>
    /// When the Network EEE runner reports a pending recovery, the card with that id gets its
    /// contract replaced by the policy's recovery-adjusted version. If there is no pending recovery
    /// or no such card, nothing changes.
    /// </summary>
    private void ApplyPendingNetworkEeeRecoveryState()
    {
        if (!_networkEeeBenchmarkRunner.HasPendingRecovery
            || !_cardsById.TryGetValue("experiment.network-eee.eee-disabled", out var card))
        {
            return;
        }

        card.Update(
            NetworkEeeBenchmarkPresentationPolicy.ApplyPendingRecovery(card.Contract));
    }

    /// <summary>
    /// Filter for the main card view. With no navigation selected, every card is hidden.
    /// </summary>
    private bool FilterCard(object item)
    {
        if (SelectedNavigation is null)
        {
            return false;
        }

        return FilterCardFor(item, SelectedNavigation.Category, SearchText);
    }

    /// <summary>
    /// Convenience overload that applies the tier filter.
    /// </summary>
    private bool FilterCardFor(object item, UiCategory selectedCategory, string searchText)
    {
        return FilterCardFor(item, selectedCategory, searchText, ignoreTierFilter: false);
    }

    /// <summary>
    /// Decides whether a card belongs on a page. Source rules run first, then the surface-only
    /// exclusions, then search and the tier filter. With ignoreTierFilter set, the tier filter is
    /// skipped and the other rules still apply.
    /// </summary>
    private bool FilterCardFor(
        object item,
        UiCategory selectedCategory,
        string searchText,
        bool ignoreTierFilter)
    {
        // Non-card items in the collection are never shown.
        if (item is not TweakCardViewModel card)
        {
            return false;
        }

        // These pages take their cards by page placement rather than by the
        // card's own catalog category.
        var isMoldsSurfacePage = selectedCategory is UiCategory.Basic
            or UiCategory.Privacy
            or UiCategory.Power
            or UiCategory.Network
            or UiCategory.Advanced
            or UiCategory.Nvidia
            or UiCategory.Radeon
            or UiCategory.Mitigations
            or UiCategory.Services
            or UiCategory.Bios
            or UiCategory.Cleanup
            or UiCategory.Appearance;

        // The network repair action is hosted on the Advanced page while
        // it is in a warning state.
        var isPromotedNetworkRepair = selectedCategory == UiCategory.Advanced
            && (card.Id == "network.disable-interrupt-moderation"
                || MoldsPresentationPolicy.IsSupersededStoredConfigurationRow(card.Id) && card.HasOwnedRestorePoint)
            && card.State is TweakCardState.Failed or TweakCardState.RecoveryRequired;
        // On a surface page, a benchmark card can also show as a listed benchmark row, not only as
        // a promoted repair.
        var isShownBenchmarkRow = isMoldsSurfacePage
            && MoldsPresentationPolicy.IsShownBenchmarkRow(card.Id);

        // Three source rules apply. The Benchmarks page shows only benchmark-gated cards. Surface
        // pages match by page placement and keep benchmark cards only as promoted repair or shown
        // benchmark rows. Every other page matches by catalog category and excludes benchmark
        // cards.
        var sourceMatches = selectedCategory == UiCategory.Benchmarks
            ? card.RequiresBenchmark
            : isMoldsSurfacePage
                ? card.AdamPageCategory == selectedCategory
                    && (!card.RequiresBenchmark || isPromotedNetworkRepair || isShownBenchmarkRow)
                : card.Category == selectedCategory && !card.RequiresBenchmark;
        // Example: on Power, a card with AdamPageCategory Power and RequiresBenchmark false
        // passes. A benchmark card on Power passes only if it is a shown benchmark row. On
        // Benchmarks, any card with RequiresBenchmark true passes whatever its category.
        if (!sourceMatches)
        {
            return false;
        }

        // A superseded stored-configuration row is shown on surface pages only while the card owns
        // a restore point. This matches the condition under which it can be promoted as a repair
        // on Advanced.
        if (isMoldsSurfacePage
            && MoldsPresentationPolicy.IsSupersededStoredConfigurationRow(card.Id)
            && !card.HasOwnedRestorePoint)
        {
            return false;
        }

        // Standalone GPU preparation is never rendered or counted as an
        // available action.
        if (selectedCategory == UiCategory.Nvidia
            && card.Id.Equals("molds.nvidia.apply-nvpi", StringComparison.Ordinal))
        {
            return false;
        }

        // A card can belong to the page by placement and still be hidden from the surface through
        // its own visibility flag.
        if (isMoldsSurfacePage && !card.IsVisibleInMoldsSurface)
        {
            return false;
        }

        // A blank or whitespace-only search matches every card.
        var searchMatches = string.IsNullOrWhiteSpace(searchText) || card.MatchesSearch(searchText);

        // The tier filter always reads SelectedCardFilter, whichever page is selected.
        var tierMatches = ignoreTierFilter || MatchesTierFilter(card, SelectedCardFilter.Value);

        return searchMatches && tierMatches;
    }

    /// <summary>
    /// Filter for the General page. It needs a selected General section, and it applies the
    /// section, the legacy-row rule, the tier filter and then a relevance-based search.
    /// </summary>
    private bool FilterGeneralCard(object item)
    {
        if (item is not TweakCardViewModel card || SelectedGeneralSection is null)
        {
            return false;
        }

        // A card without a General top tab never appears on the General page.
        if (card.GeneralSection != SelectedGeneralSection.Section)
        {
            return false;
        }

        // Legacy app orchestrator rows stay hidden unless the card owns a restore point.
        if (MoldsPresentationPolicy.IsLegacyAppOrchestratorRow(card.Id)
            && !card.HasOwnedRestorePoint)
        {
            return false;
        }

        if (!MatchesTierFilter(card, SelectedGeneralFilter.Value))
        {
            return false;
        }

        // Search is scoped to the selected General top tab so results stay in
        // context; an empty query shows the whole tab.
        var query = GeneralSearchText;
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        // A relevance of zero or less means no match.
        var score = card.GetSearchRelevance(query);
        if (score <= 0)
        {
            return false;
        }

        // A match is kept only relative to the best score any card in this
        // tab reaches for the same query.
        var bestScore = GetBestGeneralSearchScore(query);
        return TweakCardSearchIndex.ShouldIncludeAtBestScore(score, bestScore);
    }

    /// <summary>
    /// Filter for product-area pages: section match, plain search match, then the tier filter.
    /// Unlike General, search here does not rank results.
    /// </summary>
    private bool FilterProductAreaCard(object item)
    {
        if (item is not TweakCardViewModel card || SelectedProductAreaSection is null)
        {
            return false;
        }

        if (card.ProductAreaSection != SelectedProductAreaSection.Section)
        {
            // An explicit `All` scope on the Memory & Storage page also shows
            // the cards of its other sections.
            if (!ShowsAllMemoryStorageSections || !IsMemoryStorageSection(card.ProductAreaSection))
            {
                return false;
            }
        }

        // Search is skipped when the query is blank, so an empty query keeps every card of the
        // section.
        if (!string.IsNullOrWhiteSpace(ProductAreaSearchText)
            && !card.MatchesSearch(ProductAreaSearchText))
        {
            return false;
        }

        // The tier filter for this view reads SelectedProductAreaFilter, not the main or General
        // filter.
        return MatchesTierFilter(card, SelectedProductAreaFilter.Value);
    }

    // Best relevance score any matching General card achieves for a query,
    // under the same section/filter scoping as FilterGeneralCard.
    private int GetBestGeneralSearchScore(string query)
    {
        // With no General section this returns 0. FilterGeneralCard already rejects every card in
        // that case, so it never reaches the score check.
        if (SelectedGeneralSection is null)
        {
            return 0;
        }

        // Starting from 0 means a negative relevance never lowers the best score. When nothing
        // matches, the best score stays 0.
        var best = 0;
        foreach (var card in Cards)
        {
            if (card.GeneralSection != SelectedGeneralSection.Section)
            {
                continue;
            }

            // The same legacy-row exclusion as FilterGeneralCard, so a hidden row cannot set the
            // best score.
            if (MoldsPresentationPolicy.IsLegacyAppOrchestratorRow(card.Id)
                && !card.HasOwnedRestorePoint)
            {
                continue;
            }

            if (!MatchesTierFilter(card, SelectedGeneralFilter.Value))
            {
                continue;
            }

            best = Math.Max(best, card.GetSearchRelevance(query));
        }

        return best;
    }

    /// <summary>
    /// Maps a filter value to a card test. Any value not listed, including an empty string, matches
    /// every card.
    /// </summary>
    private static bool MatchesTierFilter(TweakCardViewModel card, string filter)
    {
        return filter switch
        {
            "available" => !card.IsUnavailable,
            "active" => card.CountsAsActive,
            "owned" => card.IsChangedByMolds,
            "recommended" => card.RecommendationLevel == UiRecommendationLevel.Recommended,
            "optional" => card.RecommendationLevel == UiRecommendationLevel.Optional,
            "advanced" => card.RecommendationLevel == UiRecommendationLevel.Advanced,
            "experimental" => card.RecommendationLevel == UiRecommendationLevel.Experimental,
            "warnings" => card.State is TweakCardState.Failed
                or TweakCardState.RecoveryRequired
                || card.RiskLevel is UiRiskLevel.Advanced or UiRiskLevel.High
                || card.RequiresRestart
                || card.RecommendationLevel is UiRecommendationLevel.Advanced or UiRecommendationLevel.Experimental,
            _ => true
        };
    }

    /// <summary>
    /// A parameter that is not a General section is ignored.
    /// </summary>
    private void SelectGeneralSection(object? parameter)
    {
        if (parameter is GeneralSectionViewModel section)
        {
            SelectedGeneralSection = section;
        }
    }

    /// <summary>
    /// A section is accepted only if it belongs to the page that is currently selected, so a stale
    /// command parameter from another page does not change the section.
    /// </summary>
    private void SelectProductAreaSection(object? parameter)
    {
        if (parameter is ProductAreaSectionViewModel section
            && SelectedNavigation is not null
            && section.PageCategory == SelectedNavigation.Category)
        {
            SelectedProductAreaSection = section;
        }
    }

    /// <summary>
    /// Sorting is applied only when the view is a ListCollectionView. Refresh re-runs the filter as
    /// well as the sort.
    /// </summary>
    private void ApplyCardSort()
    {
        if (CardsView is ListCollectionView listView)
        {
            // A new comparer is built for each call, so it carries the current sort value and
            // search text at that moment.
            listView.CustomSort = new UnifiedCardComparer(SelectedCardSort.Value, SearchText);
            listView.Refresh();
        }
    }

    private void ApplyGeneralSort()
    {
        if (GeneralCardsView is ListCollectionView listView)
        {
            listView.CustomSort = new UnifiedCardComparer(SelectedGeneralSort.Value, GeneralSearchText);
            listView.Refresh();
        }
    }

    private void ApplyProductAreaSort()
    {
        if (ProductAreaCardsView is ListCollectionView listView)
        {
            // Only the product-area view groups by hardware.
            listView.CustomSort = new UnifiedCardComparer(
                SelectedProductAreaSort.Value,
                ProductAreaSearchText,
                byHardwareGroup: true);
            listView.Refresh();
        }
    }

    /// <summary>
    /// Section counts apply the same legacy-row rule as FilterGeneralCard, but they ignore search
    /// and the tier filter, so each count is the tab's total, not the visible total.
    /// </summary>
    private void RefreshGeneralSectionCounts()
    {
        foreach (var section in GeneralSections)
        {
            section.CardCount = Cards.Count(card =>
                card.GeneralSection == section.Section
                && (!MoldsPresentationPolicy.IsLegacyAppOrchestratorRow(card.Id)
                    || card.HasOwnedRestorePoint));
        }
    }

    private void RefreshProductAreaSectionCounts()
    {
        // These counts apply only section membership. They skip search, the tier filter and any
        // legacy-row rule.
        foreach (var section in ProductAreaSections)
        {
            // The GPU section count also includes GPU optimization cards shown on the simple
            // surface. For example, 3 visible GPU cards plus 5 catalog cards makes 8.
            section.CardCount = section.Section == ProductAreaSection.HardwareGpu
                ? GpuOptimizationCards.Count(card => card.IsVisibleInSimpleSurface)
                    + Cards.Count(card => card.ProductAreaSection == ProductAreaSection.HardwareGpu)
                : Cards.Count(card => card.ProductAreaSection == section.Section);
        }
    }

    /// <summary>
    /// Refreshes the bindings that summarise the main card view's visible results.
    /// </summary>
    private void RaiseCardViewProperties()
    {
        OnPropertyChanged(nameof(HasVisibleCards));
        OnPropertyChanged(nameof(VisibleCardCount));
        OnPropertyChanged(nameof(CardResultsLabel));
    }

    /// <summary>
    /// After a General view refresh, this also re-queries the General safe-action commands, which
    /// depend on what is visible.
    /// </summary>
    private void RaiseGeneralViewProperties()
    {
        OnPropertyChanged(nameof(HasVisibleGeneralCards));
        OnPropertyChanged(nameof(GeneralVisibleCount));
        OnPropertyChanged(nameof(GeneralResultsLabel));
        OnPropertyChanged(nameof(ShowsGeneralEmptyState));
        RaiseGeneralSafeActionCommandStates();
    }

    /// <summary>
    /// Product-area result changes also refresh the hardware view properties.
    /// </summary>
    private void RaiseProductAreaViewProperties()
    {
        OnPropertyChanged(nameof(HasVisibleProductAreaCards));
        OnPropertyChanged(nameof(ProductAreaVisibleCount));
        OnPropertyChanged(nameof(ProductAreaResultsLabel));
        RaiseHardwareViewProperties();
    }

    /// <summary>
    /// A parameter that is not a navigation item leaves the current page unchanged.
    /// </summary>
    private void Navigate(object? parameter)
    {
        if (parameter is NavigationItemViewModel item)
        {
            SelectedNavigation = item;
        }
    }

    /// <summary>
    /// A category with no navigation entry leaves the selection unchanged.
    /// </summary>
    private void NavigateToCategory(UiCategory category)
    {
        var navigationItem = Navigation.FirstOrDefault(item => item.Category == category);
        if (navigationItem is not null)
        {
            SelectedNavigation = navigationItem;
        }
    }
    /// <summary>
    /// ShowsSysMainDetailsSummary is raised only when SetProperty reports an actual change, so
    /// setting the same text again raises nothing.
    /// </summary>
    public string SysMainDetailsSummary
    {
        get => _sysMainDetailsSummary;
        private set
        {
            if (SetProperty(ref _sysMainDetailsSummary, value))
            {
                OnPropertyChanged(nameof(ShowsSysMainDetailsSummary));
            }
        }
    }
}
