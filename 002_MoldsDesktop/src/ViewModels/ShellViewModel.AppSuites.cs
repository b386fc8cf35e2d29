/*
 * Runs app suites and the browser fixed-choice flow. An app suite is a group of tweak cards that
 * is applied or restored as one user action after a confirmation step. The request commands store
 * `_pendingAppSuite` and the restore flag. The confirm command takes a copy of both, clears them,
 * and hands the suite to `RunAppSuiteAsync`. That method works through the members one at a time,
 * and `_isAppSuiteRunning` blocks `CanStartAppSuite` until it finishes. In the browser flow, the
 * first confirm runs a fresh detection for the chosen variant and the second confirm applies it.
 * Changing the selection throws that detection away, and history ownership checks stop a second
 * variant from being applied over an existing one.
 */
using Molds.Application.Licensing;
using Molds.Contracts.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Recovery;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Lists the pending suite's members whose state is Unavailable or Blocked, so the dialog shows
    /// what will be skipped. It is always empty in restore mode. For example, members A (Pending)
    /// and B (Blocked) give "Not included (…): B.".
    /// </summary>
    public string AppSuiteConfirmationExcluded
    {
        get
        {
            if (_pendingAppSuite is null || _pendingAppSuiteRestores)
            {
                return string.Empty;
            }

            string[] unavailable = _pendingAppSuite.Members
                .Where(card => AppSuiteMembers.StateOf(card) is AppSuiteMemberState.Unavailable or AppSuiteMemberState.Blocked)
                .Select(card => card.DisplayTitle)
                .ToArray();
            return unavailable.Length == 0
                ? string.Empty
                : "Not included (not available here or held by another change): " + string.Join(", ", unavailable) + ".";
        }
    }
    /// <summary>
    /// Builds the excluded text again on every read; the getter keeps no cached value.
    /// </summary>
    public bool HasAppSuiteConfirmationExcluded => !string.IsNullOrEmpty(AppSuiteConfirmationExcluded);

    public string AppSuiteConfirmButtonLabel
    {
        get
        {
            // Uses the count to pick both the verb and the plural: 1 item to apply gives "Apply 1
            // change", and 3 items to restore give "Restore 3 changes".
            int count = AppSuiteConfirmationItems.Count;
            string noun = count == 1 ? "change" : "changes";
            return _pendingAppSuiteRestores ? $"Restore {count} {noun}" : $"Apply {count} {noun}";
        }
    }

    /// <summary>
    /// Each command is created on first read and then reused. This one picks restore mode when the
    /// suite's `ActionRestores` is true, so one button can go either way.
    /// </summary>
    public System.Windows.Input.ICommand RequestAppSuiteCommand => _requestAppSuiteCommand ??= new RelayCommand(
        parameter => OpenAppSuiteConfirmation(parameter as AppSuiteViewModel, (parameter as AppSuiteViewModel)?.ActionRestores == true),
        parameter => parameter is AppSuiteViewModel suite && suite.CanRun && CanStartAppSuite());
    /// <summary>
    /// Always opens in restore mode. It is enabled only while the suite has restorable changes, is
    /// not running and has no member checks in progress (`CheckingCount` is 0).
    /// </summary>
    public System.Windows.Input.ICommand RequestAppSuiteRestoreCommand => _requestAppSuiteRestoreCommand ??= new RelayCommand(
        parameter => OpenAppSuiteConfirmation(parameter as AppSuiteViewModel, true),
        parameter => parameter is AppSuiteViewModel suite && suite.HasRestorableChanges && !suite.IsRunning && suite.CheckingCount == 0 && CanStartAppSuite());
    /// <summary>
    /// Starts the run without awaiting it, so the command returns at once while the suite runs
    /// asynchronously.
    /// </summary>
    public System.Windows.Input.ICommand ConfirmAppSuiteCommand => _confirmAppSuiteCommand ??= new RelayCommand(
        _ => _ = RunPendingAppSuiteAsync(),
        _ => IsAppSuiteConfirmationOpen && CanStartAppSuite());
    public System.Windows.Input.ICommand CancelAppSuiteCommand => _cancelAppSuiteCommand ??= new RelayCommand(
        _ => CloseAppSuiteConfirmation(),
        _ => IsAppSuiteConfirmationOpen);

    /// <summary>
    /// One gate shared by every suite command and by `OpenAppSuiteConfirmation`. A running suite,
    /// unready history, no system profile, another general action or confirmation, the execution
    /// overlay, a history authority issue or a running game mode session each block a new suite.
    /// </summary>
    private bool CanStartAppSuite() => !_isAppSuiteRunning && _isGeneralHistoryReady && _currentSystemProfile is not null &&
        !IsGeneralActionBusy && !IsGeneralActionConfirmationOpen && !IsGeneralRestoreConfirmationOpen && !IsExecutionOverlayOpen && !HasGeneralHistoryAuthorityIssue && !IsGameModeProcessSessionRunning;

    private void OpenAppSuiteConfirmation(AppSuiteViewModel? suite, bool restore)
    {
        // Apply mode needs at least one pending member and restore mode needs restorable changes.
        // When `OpenUpgradeIfBelow` returns true for Premium, the confirmation stays closed.
        if (suite is null || !CanStartAppSuite() || (restore ? !suite.HasRestorableChanges : suite.PendingCount == 0) ||
            OpenUpgradeIfBelow(MoldsTier.Premium, suite.Title))
        {
            return;
        }

        _pendingAppSuite = suite;
        _pendingAppSuiteRestores = restore;
        // Closes the details panel so the confirmation is not opened on top of it.
        IsDetailsOpen = false;
        // Storing the pending fields does not notify bindings, so each derived confirmation
        // property and command state is raised here.
        RaiseAppSuiteConfirmationProperties();
    }

    private void CloseAppSuiteConfirmation()
    {
        _pendingAppSuite = null;
        _pendingAppSuiteRestores = false;
        RaiseAppSuiteConfirmationProperties();
    }

    private async Task RunPendingAppSuiteAsync()
    {
        // Takes copies of the pending suite and mode first, because `CloseAppSuiteConfirmation`
        // sets both back to null and false.
        AppSuiteViewModel? suite = _pendingAppSuite;
        bool restore = _pendingAppSuiteRestores;
        CloseAppSuiteConfirmation();
        // Checks again after the dialog has closed, in case a run started between opening the
        // dialog and confirming it.
        if (suite is null || _isAppSuiteRunning)
        {
            return;
        }

        await RunAppSuiteAsync(suite, restore);
    }

    private async Task RunAppSuiteAsync(AppSuiteViewModel suite, bool restore)
    {
        // Restore walks the restorable members from last to first, while apply takes the pending
        // members in their given order. Arrays are built now, so later state changes do not alter
        // the list during the run.
        TweakCardViewModel[] members = restore ? suite.RestorableMembers.Reverse().ToArray() : suite.PendingMembers.ToArray();
        if (members.Length == 0)
        {
            return;
        }

        // Sets the flag before the first await and refreshes the commands, so the buttons turn off
        // for the whole run.
        _isAppSuiteRunning = true;
        RaiseAppSuiteCommands();
        int done = 0;
        int kept = 0;
        bool stopped = false;
        try
        {
            for (int index = 0; index < members.Length; index++)
            {
                // The loop checks for the execution overlay before each member. If it has opened,
                // the remaining members are left untouched and the `stopped` note is added to the
                // status.
                if (IsExecutionOverlayOpen)
                {
                    stopped = true;
                    break;
                }

                // Shows 1-based progress: the first of three members gives "Optimizing 1 of 3…".
                suite.SetRunning($"{(restore ? "Restoring" : "Optimizing")} {index + 1} of {members.Length}…");
                AppSuiteStatus = $"{suite.Title}: {members[index].DisplayTitle}…";
                // Members run strictly one after another. A true result counts as done, and
                // anything else, including a member that was skipped, counts as kept.
                if (restore ? await RestoreAppSuiteMemberAsync(members[index]) : await ApplyAppSuiteMemberAsync(members[index]))
                {
                    done++;
                }
                else
                {
                    kept++;
                }
            }

            // Worked example for apply: 5 members, 3 succeed and 2 are kept give "Title: 3 of 5
            // settings applied. 2 kept as they were; open the preview to see why.". For restore, 1
            // success gives "1 setting restored.".
            string noun = done == 1 ? "setting" : "settings";
            string outcome = restore
                ? done == 0 ? "nothing was restored." : $"{done} {noun} restored."
                : done == 0 ? "nothing was applied." : $"{done} of {members.Length} {(members.Length == 1 ? "setting" : "settings")} applied.";
            AppSuiteStatus = $"{suite.Title}: {outcome}" + (kept > 0 ? $" {kept} kept as {(kept == 1 ? "it was" : "they were")}; open the preview to see why." : "") +
                (stopped ? " Stopped at a change that needs your attention." : "");
        }
        finally
        {
            // Runs even if a member throws, so the suite never stays marked as running and the
            // commands are enabled again.
            suite.SetRunning(null);
            _isAppSuiteRunning = false;
            RaiseAppSuiteCommands();
        }
    }

    private async Task<bool> ApplyAppSuiteMemberAsync(TweakCardViewModel card)
    {
        // Only members still in the Pending state and allowed by the general safe-action checks
        // are applied; the rest report false and are counted as kept.
        if (AppSuiteMembers.StateOf(card) != AppSuiteMemberState.Pending || !CanRequestGeneralSafeAction(card))
        {
            return false;
        }

        await RunCardToggleTransitionAsync(card, true, () => RequestGeneralSafeActionAsync(card));
        // Success is read from the card's toggle after the transition, not from the request's own
        // result.
        return card.ToggleIsOn;
    }

    private async Task<bool> RestoreAppSuiteMemberAsync(TweakCardViewModel card)
    {
        // The restore kind picks the route. Original restores from the card's saved history
        // record. WindowsDefault resets the external state. Any other kind returns false and
        // counts as kept.
        switch (AppSuiteMembers.RestoreOf(card))
        {
            case AppSuiteRestoreKind.Original:
                GeneralSafeActionHistoryItemViewModel? item = FindRestorableHistoryForCard(card);
                if (item is null || !CanRequestInlineGeneralRestore(card))
                {
                    return false;
                }

                await RunCardToggleTransitionAsync(card, false, () => RequestGeneralRestoreAsync(item, true));
                // Counts as restored only when the toggle ends up off.
                return !card.ToggleIsOn;
            case AppSuiteRestoreKind.WindowsDefault:
                if (!CanRequestExternalMoldsReset(card))
                {
                    return false;
                }

                await RunCardToggleTransitionAsync(card, false, () => ResetExternalMoldsStateAsync(card, false));
                return !card.ToggleIsOn;
            default:
                return false;
        }
    }

    /// <summary>
    /// A re-entry guard stops a second presence scan from overlapping one that is still running.
    /// The lookups run on the thread pool, and the results are written back after the await.
    /// </summary>
    private async Task EnsureAppSuitePresenceAsync()
    {
        if (_isAppSuitePresenceRunning)
        {
            return;
        }

        _isAppSuitePresenceRunning = true;
        try
        {
            // Takes one list reference, so the result array and the write-back loop use the same
            // indices.
            IReadOnlyList<AppSuiteViewModel> suites = AppSuites;
            // A suite with no `PresenceId` gets null, which leaves its installed state unknown
            // instead of false.
            bool?[] installed = await Task.Run(() => suites.Select(suite =>
                suite.Definition.PresenceId is { } id
                    ? Molds.Platform.Windows.Apps.ApplicationTransportPresenceObserver.ObserveInstalled(id)
                    : (bool?)null).ToArray());
            for (int index = 0; index < suites.Count; index++)
            {
                suites[index].Installed = installed[index];
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
        finally
        {
            _isAppSuitePresenceRunning = false;
        }
    }

    /// <summary>
    /// Removes a leading "Optimize " (ordinal, so case-sensitive): "Optimize Editor" gives
    /// "Editor", and other titles are returned unchanged.
    /// </summary>
    private static string AppName(AppSuiteViewModel suite) =>
        suite.Title.StartsWith("Optimize ", StringComparison.Ordinal) ? suite.Title["Optimize ".Length..] : suite.Title;

    private void RaiseAppSuitePageProperties()
    {
        OnPropertyChanged(nameof(ShowsGeneralCardList));
        OnPropertyChanged(nameof(ShowsGeneralEmptyState));
        RaiseAppSuiteFilterProperties();
    }

    /// <summary>
    /// Raises change notices for each confirmation-derived property, then refreshes the command
    /// states through `RaiseAppSuiteCommands`.
    /// </summary>
    private void RaiseAppSuiteConfirmationProperties()
    {
        OnPropertyChanged(nameof(IsAppSuiteConfirmationOpen));
        OnPropertyChanged(nameof(AppSuiteConfirmationTitle));
        OnPropertyChanged(nameof(AppSuiteConfirmationDescription));
        OnPropertyChanged(nameof(AppSuiteConfirmationItems));
        OnPropertyChanged(nameof(AppSuiteConfirmationWarnings));
        OnPropertyChanged(nameof(HasAppSuiteConfirmationWarnings));
        OnPropertyChanged(nameof(AppSuiteConfirmationExcluded));
        OnPropertyChanged(nameof(HasAppSuiteConfirmationExcluded));
        OnPropertyChanged(nameof(AppSuiteConfirmButtonLabel));
        RaiseAppSuiteCommands();
    }

    /// <summary>
    /// The command fields stay null until each command property is first read, which is why the
    /// calls use `?.`.
    /// </summary>
    private void RaiseAppSuiteCommands()
    {
        OnPropertyChanged(nameof(HasAppSuiteStatus));
        _requestAppSuiteCommand?.RaiseCanExecuteChanged();
        _requestAppSuiteRestoreCommand?.RaiseCanExecuteChanged();
        _confirmAppSuiteCommand?.RaiseCanExecuteChanged();
        _cancelAppSuiteCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Built once for the type: one option per `BrowserMemoryPreset` value, with the enum name as
    /// the option value.
    /// </summary>
    public static IReadOnlyList<SelectionOptionViewModel> BrowserMemoryPresetChoices { get; } = Enum.GetValues<BrowserMemoryPreset>().Select(preset =>
    {
        BrowserBalancedMemoryPolicyDefinition definition = BrowserBalancedMemoryPolicyDefinition.For(BrowserBalancedMemoryPolicy.Chrome, preset);
        // The label shows the DWORD pair each preset writes, taken from the Chrome definition,
        // whose values Brave shares; it is used only for display.
        return new SelectionOptionViewModel(preset.ToString(), $"{preset} ({definition.EnableDword}/{definition.ModeDword})");
    }).ToArray();

    /// <summary>
    /// The option value is `ManualOnly` for that mode and `Disabled` for every other mode; the
    /// label adds the DWORD that the mode requests.
    /// </summary>
    public static IReadOnlyList<SelectionOptionViewModel> EdgeChannelUpdateChoices { get; } = Enum.GetValues<EdgeChannelUpdateMode>().Select(mode =>
    {
        EdgeChannelUpdatePolicySelection definition = EdgeManualUpdatePolicyDefinition.For(mode);
        return new SelectionOptionViewModel(mode == EdgeChannelUpdateMode.ManualOnly ? nameof(EdgeChannelUpdateMode.ManualOnly) : nameof(EdgeChannelUpdateMode.Disabled), $"{mode} ({definition.DesiredDword})");
    }).ToArray();
    /// <summary>
    /// Matches the two fixed Edge update variant ids, ignoring case; a null id matches neither.
    /// </summary>
    private static bool IsEdgeChannelChoice(string? id) => string.Equals(id, "apps.edge.manual-channel-updates-policy", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(id, "apps.edge.disable-channel-updates-policy", StringComparison.OrdinalIgnoreCase);
    private static bool IsBrowserFixedChoice(string id) => IsEdgeChannelChoice(id) || TryBrowserMemoryPolicy(id, out _);
    /// <summary>
    /// The same picker serves both flows, so its options, label and description switch on whether
    /// the pending card is an Edge channel variant.
    /// </summary>
    public IReadOnlyList<SelectionOptionViewModel> BrowserMemoryPresetOptions => IsEdgeChannelChoice(_pendingGeneralActionCard?.Id) ? EdgeChannelUpdateChoices : BrowserMemoryPresetChoices;
    public string BrowserFixedChoiceLabel => IsEdgeChannelChoice(_pendingGeneralActionCard?.Id) ? "Choose update mode" : "Choose preset";
    public string BrowserFixedChoiceDescription => IsEdgeChannelChoice(_pendingGeneralActionCard?.Id)
        ? "Choose a channel-default update request, then review fresh eligibility before applying. Manual updates only (2) can delay security updates. Disabled (0) blocks channel-default automatic and manual updates, including security fixes. Per-channel overrides and other update routes are separate. Restore a MOLDS-owned mode before changing modes. Effective update delivery and manual update availability are not verified."
        : "Choose Balanced or Maximum, then review the freshly observed policy pair before applying. Restore an existing MOLDS preset first. Inactive tabs may reload; background work and responsiveness can change. Close and reopen the browser manually. Effective browser behavior and memory savings are not verified.";

    public bool ShowsBrowserMemoryPresetChoice => _isBrowserMemoryPresetSelection;
    public bool CanChangeBrowserMemoryPreset => ShowsBrowserMemoryPresetChoice && !IsGeneralActionBusy;
    /// <summary>
    /// The setter looks the incoming value up in the current options by `Value`, so the stored
    /// instance is always one of those options, or null when nothing matches.
    /// </summary>
    public SelectionOptionViewModel? SelectedBrowserMemoryPreset
    {
        get => _selectedBrowserMemoryPreset;
        set
        {
            SelectionOptionViewModel? option = BrowserMemoryPresetOptions.FirstOrDefault(item => item.Value == value?.Value);
            if (!SetProperty(ref _selectedBrowserMemoryPreset, option))
            {
                return;
            }

            // A new selection invalidates any earlier review, so the next confirm runs detection
            // again for the new variant.
            _pendingGeneralActionTweak = null;
            _pendingGeneralActionDetection = null;
            RaiseGeneralActionConfirmationProperties();
            RaiseGeneralSafeActionCommandStates();
        }
    }

    /// <summary>
    /// Searches every browser and preset pair for a definition id equal to `id`, ignoring case, and
    /// returns the browser of the first match.
    /// </summary>
    private static bool TryBrowserMemoryPolicy(string? id, out BrowserBalancedMemoryPolicy browser)
    {
        foreach (BrowserBalancedMemoryPolicy policy in Enum.GetValues<BrowserBalancedMemoryPolicy>())
        {
            foreach (BrowserMemoryPreset value in Enum.GetValues<BrowserMemoryPreset>())
            {
                if (string.Equals(id, BrowserBalancedMemoryPolicyDefinition.For(policy, value).Id, StringComparison.OrdinalIgnoreCase))
                {
                    browser = policy;
                    return true;
                }
            }
        }

        browser = default;
        return false;
    }
    /// <summary>
    /// Maps any variant to its row id. Both Edge ids map to the manual-updates id, and any memory
    /// preset id maps to its browser's base definition id. Ownership is therefore checked per row:
    /// Balanced and Maximum for one browser share one owner.
    /// </summary>
    private static string BrowserMemoryRowId(string id) => IsEdgeChannelChoice(id)
        ? "apps.edge.manual-channel-updates-policy"
        : TryBrowserMemoryPolicy(id, out BrowserBalancedMemoryPolicy browser)
            ? BrowserBalancedMemoryPolicyDefinition.For(browser).Id
            : id;
    /// <summary>
    /// Returns null unless the picker is showing and the selected value fits the card's kind.
    /// Otherwise it gives the id of the chosen variant and the summary shown to the user.
    /// </summary>
    private (string Id, string TargetSummary)? PendingBrowserChoice
    {
        get
        {
            if (!ShowsBrowserMemoryPresetChoice)
            {
                return null;
            }

            if (IsEdgeChannelChoice(_pendingGeneralActionCard?.Id) && _selectedBrowserMemoryPreset is { Value: nameof(EdgeChannelUpdateMode.ManualOnly) or nameof(EdgeChannelUpdateMode.Disabled) } edge)
            {
                // Any Edge value other than Disabled is treated as ManualOnly.
                EdgeChannelUpdatePolicySelection definition = EdgeManualUpdatePolicyDefinition.For(edge.Value == nameof(EdgeChannelUpdateMode.Disabled) ? EdgeChannelUpdateMode.Disabled : EdgeChannelUpdateMode.ManualOnly);
                return (definition.Id, $"Selected request: {edge.Label}. Edge UpdateDefault channel policy configured to {definition.DesiredDword}; per-channel overrides are separate. Effective update delivery and manual update availability are not verified.");
            }
            else if (TryBrowserMemoryPolicy(_pendingGeneralActionCard?.Id, out BrowserBalancedMemoryPolicy browser) && _selectedBrowserMemoryPreset is { Value: nameof(BrowserMemoryPreset.Balanced) or nameof(BrowserMemoryPreset.Maximum) } preset)
            {
                // Any memory preset value other than Maximum is treated as Balanced.
                BrowserMemoryPreset value = preset.Value == nameof(BrowserMemoryPreset.Maximum) ? BrowserMemoryPreset.Maximum : BrowserMemoryPreset.Balanced;
                BrowserBalancedMemoryPolicyDefinition selected = BrowserBalancedMemoryPolicyDefinition.For(browser, value);
                return (selected.Id, $"Selected request: {selected.Preset}. {selected.BrowserName} {selected.EnableValueName} configured to {selected.EnableDword} and {selected.ModeValueName} to {selected.ModeDword}; effective savings are not verified.");
            }
            return null;
        }
    }
    /// <summary>
    /// Prefers the reviewed tweak's id, so after review it names the chosen variant and not the
    /// card's row id.
    /// </summary>
    private string? PendingGeneralActionId => _pendingGeneralActionTweak?.Metadata.Id ?? _pendingGeneralActionCard?.Id;

    /// <summary>
    /// A record still counts as an owner when it cannot be restored but is Applied, needs recovery
    /// or had its restore rejected. That keeps a second variant from being applied over a
    /// half-finished one.
    /// </summary>
    private GeneralSafeActionHistoryItemViewModel[] BrowserMemoryOwners(string id) => GeneralSafeActionHistory
        .Where(item => BrowserMemoryRowId(item.TweakId).Equals(BrowserMemoryRowId(id), StringComparison.OrdinalIgnoreCase) &&
            (item.CanRestore || item.Record.State is GeneralSafeActionHistoryState.Applied or GeneralSafeActionHistoryState.RecoveryRequired or GeneralSafeActionHistoryState.RestoreRejected))
        .ToArray();
    /// <summary>
    /// Two or more owners, or one owner that cannot be restored, give a message. No owner, or one
    /// restorable owner, gives null.
    /// </summary>
    private string? BrowserMemoryOwnerIssue(string id)
    {
        GeneralSafeActionHistoryItemViewModel[] owners = BrowserMemoryOwners(id);
        if (owners.Length > 1)
        {
            return "Multiple saved owners need review. Restore is unavailable until ownership is resolved; no configuration was changed.";
        }
        return owners.Length == 1 && !owners[0].CanRestore
            ? "A previous configuration operation needs recovery review. No alternative can be selected until its ownership is resolved."
            : null;
    }

    /// <summary>
    /// If exactly one restorable owner exists, the request becomes a restore of that owner in place
    /// of choosing a variant. Other ownership issues return without opening anything.
    /// </summary>
    private void RequestBrowserMemoryPreset(TweakCardViewModel card)
    {
        if (!CanReviewGeneralSafeAction(card))
        {
            return;
        }

        GeneralSafeActionHistoryItemViewModel[] owners = BrowserMemoryOwners(card.Id);
        if (owners.Length == 1 && owners[0].CanRestore)
        {
            _ = RequestGeneralRestoreAsync(owners[0], false);
            return;
        }
        if (BrowserMemoryOwnerIssue(card.Id) is not null)
        {
            return;
        }

        _pendingGeneralActionCard = card;
        _pendingGeneralActionTweak = null;
        _pendingGeneralActionDetection = null;
        _isBrowserMemoryPresetSelection = true;
        // Starts on the first option (the first enum value), and any stale review is cleared
        // above.
        _selectedBrowserMemoryPreset = BrowserMemoryPresetOptions[0];
        IsDetailsOpen = false;
        IsGeneralActionConfirmationOpen = true;
        RaiseGeneralActionConfirmationProperties();
    }

    /// <summary>
    /// Confirmations outside the browser flow only need to be open and not busy. A browser choice
    /// also needs a valid selection, a fresh detection on the card and no owner of the row. Then
    /// either no review has been done yet (this press starts one), or the review is for the
    /// selected id and found it Applicable.
    /// </summary>
    private bool CanConfirmPendingGeneralAction
    {
        get
        {
            if (!IsGeneralActionConfirmationOpen || IsGeneralActionBusy)
            {
                return false;
            }

            if (!ShowsBrowserMemoryPresetChoice)
            {
                return true;
            }

            (string Id, string TargetSummary)? selected = PendingBrowserChoice;
            return selected is not null &&
                _pendingGeneralActionCard is { IsDetectionFresh: true } &&
                BrowserMemoryOwners(selected.Value.Id).Length == 0 &&
                (_pendingGeneralActionDetection is null ||
                    (_pendingGeneralActionTweak?.Metadata.Id == selected.Value.Id &&
                        _pendingGeneralActionDetection.Applicability == Applicability.Applicable));
        }
    }

    /// <summary>
    /// The order sets what a press does: a pending external reset comes first, then an unreviewed
    /// browser choice is reviewed, and only after that is the action applied. A browser choice
    /// therefore takes two confirms.
    /// </summary>
    private async Task ConfirmPendingGeneralActionAsync()
    {
        if (!CanConfirmPendingGeneralAction)
        {
            return;
        }
        if (_pendingExternalResetConfirmation)
        {
            await ConfirmPendingExternalResetAsync();
            return;
        }
        if (ShowsBrowserMemoryPresetChoice && _pendingGeneralActionDetection is null)
        {
            await PrepareBrowserMemoryPresetAsync();
            return;
        }
        await ApplyPendingGeneralActionAsync();
    }

    /// <summary>
    /// Checks the confirm preconditions again because the state may have changed since the button
    /// was enabled.
    /// </summary>
    private async Task PrepareBrowserMemoryPresetAsync()
    {
        (string Id, string TargetSummary)? selection = PendingBrowserChoice;
        SystemProfile? profile = _currentSystemProfile;
        if (selection is null || profile is null || _pendingGeneralActionCard is not { IsDetectionFresh: true } ||
            BrowserMemoryOwners(selection.Value.Id).Length != 0 || HasGeneralHistoryAuthorityIssue)
        {
            return;
        }

        string selectedId = selection.Value.Id;
        ITweak? tweak = _tweaks.SingleOrDefault(item => item.Metadata.Id == selectedId);
        if (tweak is null)
        {
            return;
        }

        IsGeneralActionBusy = true;
        try
        {
            // Each review gets a new id and UTC timestamp and cannot be cancelled.
            TweakDetection detection = await tweak.DetectAsync(new TweakExecutionContext(
                Guid.NewGuid(),
                DateTimeOffset.UtcNow,
                profile,
                CreateGeneralActionProperties("desktop-browser-preset-review")), CancellationToken.None);
            // The result is dropped if the dialog closed or the selection changed while detection
            // was running.
            if (!IsGeneralActionConfirmationOpen || PendingBrowserChoice?.Id != selectedId)
            {
                return;
            }

            _pendingGeneralActionTweak = tweak;
            _pendingGeneralActionDetection = detection;
        }
        catch (Exception exception)
        {
            if (IsGeneralActionConfirmationOpen && PendingBrowserChoice?.Id == selectedId)
            {
                _pendingGeneralActionTweak = null;
                // A failure is stored as a blocked detection that names the exception type, so the
                // dialog can show the reason instead of the error escaping.
                _pendingGeneralActionDetection = TweakDetection.Blocked($"Preset review failed ({exception.GetType().Name}). No setting was changed.");
            }
        }
        finally
        {
            // Clears busy and raises the properties on every path, so the dialog becomes usable
            // again after the review.
            IsGeneralActionBusy = false;
            RaiseGeneralActionConfirmationProperties();
        }
    }

    private void ClearBrowserMemoryPresetSelection()
    {
        _isBrowserMemoryPresetSelection = false;
        _selectedBrowserMemoryPreset = null;
    }

    /// <summary>
    /// Fallback text shown while no valid selection exists.
    /// </summary>
    private string BrowserMemorySelectedTarget => PendingBrowserChoice?.TargetSummary ?? "Choose one fixed configuration; no request has been prepared.";

    /// <summary>
    /// Each page list is created on first read and cached in its field.
    /// </summary>
    public IReadOnlyList<CardPageViewModel> TuneCardPages => _tuneCardPages ??= TuneCardPageCategories.Select(category => new CardPageViewModel(category, true, null)).ToArray();
    public CardPageViewModel NvidiaCardPage => _nvidiaCardPage ??= new CardPageViewModel(UiCategory.Nvidia, true, null);
    public IReadOnlyList<CardPageViewModel> GeneralCardPages => _generalCardPages ??= System.Enum.GetValues<GeneralSection>().Select(section => new CardPageViewModel(section, false, null)).ToArray();
    /// <summary>
    /// HardwareGpu is left out here because it has its own `HardwareGpuCardPage`. CPU, memory,
    /// peripherals and storage are flagged true and share "HardwareGroupLabel".
    /// </summary>
    public IReadOnlyList<CardPageViewModel> ProductAreaCardPages => _productAreaCardPages ??= System.Enum.GetValues<ProductAreaSection>().Where(section => section != ProductAreaSection.HardwareGpu).Select(section => section is ProductAreaSection.HardwareCpu or ProductAreaSection.HardwareMemory or ProductAreaSection.HardwarePeripherals or ProductAreaSection.HardwareStorage ? new CardPageViewModel(section, true, "HardwareGroupLabel") : new CardPageViewModel(section, false, null)).ToArray();
    public CardPageViewModel HardwareGpuCardPage => _hardwareGpuCardPage ??= new CardPageViewModel(ProductAreaSection.HardwareGpu, true, "HardwareGroupLabel");

    /// <summary>
    /// Builds a new list on each read: tune pages, then the NVIDIA page, general pages, product
    /// area pages and finally the GPU page.
    /// </summary>
    public IEnumerable<CardPageViewModel> AllCardPages
    {
        get
        {
            List<CardPageViewModel> pages = [];
            pages.AddRange(TuneCardPages);
            pages.Add(NvidiaCardPage);
            pages.AddRange(GeneralCardPages);
            pages.AddRange(ProductAreaCardPages);
            pages.Add(HardwareGpuCardPage);
            return pages;
        }
    }

    /// <summary>
    /// Returns the tune page whose key equals the category, or null when no page has that key.
    /// </summary>
    public CardPageViewModel? TuneCardPageFor(UiCategory category) => TuneCardPages.FirstOrDefault(page => page.Key is UiCategory key && key == category);
}
