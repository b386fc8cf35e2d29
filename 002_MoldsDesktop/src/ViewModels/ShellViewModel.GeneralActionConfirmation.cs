/*
 * Exposes the General action confirmation and restore-history state that the shell binds to. That
 * state covers a filtered history view with search text and a filter option, open flags for the
 * apply and restore confirmation modals, and a combined busy flag. It also covers the Explorer
 * refresh offer and the headline and description text for the pending card. Each setter stores its
 * value through SetProperty and, only when that call reports a change, raises notifications for
 * the computed properties that read it and re-evaluates command states. Changing the search text
 * or the filter calls RefreshGeneralRestoreHistoryView, and the visible-count and empty-result
 * properties read the view again on their next get. The description is chosen from the browser
 * memory preset choice first, then a BIOS/firmware branch, then an ordered switch over the pending
 * card's id.
 */
using System;
using System.Linq;
using System.Windows.Data;
using Molds.Core.Gpu;
using Molds.Core.Network;

namespace Molds.Desktop.ViewModels;

/// <summary>Main application workflow and current-user selection state.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>Gets confirmation command for the pending General restore.</summary>
    public System.Windows.Input.ICommand ConfirmGeneralRestoreCommand { get; private set; } = null!;
    /// <summary>Gets cancellation command for the pending General restore.</summary>
    public System.Windows.Input.ICommand CancelGeneralRestoreCommand { get; private set; } = null!;
    /// <summary>Gets the command that restarts Explorer after a General action.</summary>
    public System.Windows.Input.ICommand RestartExplorerForGeneralActionCommand { get; private set; } = null!;

    /// <summary>Gets the filtered view of the General restore history.</summary>
    public ListCollectionView GeneralSafeActionHistoryView { get; private set; } = null!;

    /// <summary>Gets or sets the restore text filter.</summary>
    public string GeneralRestoreSearchText
    {
        // Returns the stored text as is. A null passed to the setter is stored as string.Empty, so
        // a value read back after any set is never null.
        get => _generalRestoreSearchText;
        set
        {
            // Null is coerced to string.Empty before the comparison, so the history filter and the
            // IsNullOrWhiteSpace check below get a string. When SetProperty reports no change, for
            // example a binding assigning the same text again, neither the notification nor the
            // refresh runs.
            if (SetProperty(ref _generalRestoreSearchText, value ?? string.Empty))
            {
                // IsGeneralRestoreSearchEmpty is computed from this text and has no setter that
                // could announce itself. Its notification is raised here, or bindings to it would
                // keep showing the previous empty or non-empty state.
                OnPropertyChanged(nameof(IsGeneralRestoreSearchEmpty));
                // Runs only after the new text has been stored, so the refresh reads the updated
                // search value. The count label and visibility flags enumerate the view, so they
                // can only differ once the view itself has been refreshed.
                RefreshGeneralRestoreHistoryView();
            }
        }
    }

    /// <summary>Gets whether no restore search text has been entered.</summary>
    public bool IsGeneralRestoreSearchEmpty => string.IsNullOrWhiteSpace(GeneralRestoreSearchText);

    /// <summary>Gets or sets the selected restore history filter.</summary>
    public SelectionOptionViewModel SelectedGeneralRestoreFilter
    {
        // Returns the option most recently accepted by the setter. A null option is never stored
        // through it.
        get => _selectedGeneralRestoreFilter;
        set
        {
            // Null is rejected with ArgumentNullException before SetProperty runs. The previous
            // option therefore stays selected and the history view is not refreshed, but the
            // exception propagates to whoever assigned the value, such as a binding.
            ArgumentNullException.ThrowIfNull(value);
            // Selecting the option that is already current does nothing. Only a different option
            // triggers the refresh.
            if (SetProperty(ref _selectedGeneralRestoreFilter, value))
            {
                // The history view is refreshed after the field holds the new option, so the
                // refresh sees the new filter.
                RefreshGeneralRestoreHistoryView();
            }
        }
    }

    /// <summary>Gets whether any restore history exists.</summary>
    public bool HasGeneralRestoreHistory => GeneralSafeActionHistory.Count > 0;

    /// <summary>Gets whether any restore entry is visible after filters and search.</summary>
    public bool HasVisibleGeneralRestoreHistory =>
        GeneralSafeActionHistoryView is not null && GeneralSafeActionHistoryView.Cast<object>().Any();

    /// <summary>Gets whether history exists but its search/filter view is empty.</summary>
    public bool IsGeneralRestoreHistoryFilterEmpty => HasGeneralRestoreHistory && !HasVisibleGeneralRestoreHistory;

    /// <summary>Gets the current visible saved-change count.</summary>
    public string GeneralRestoreHistoryCountLabel
    {
        get
        {
            // Counts by enumerating every item the view currently exposes, so the label reflects
            // entries left after filter and search, not the full history. A view that has not been
            // assigned yet counts as zero. Each read walks the visible entries once.
            int count = GeneralSafeActionHistoryView is null ? 0 : GeneralSafeActionHistoryView.Cast<object>().Count();
            // The singular form is used only when the count is exactly one. For example, 1 gives
            // "1 change", while 0 gives "0 changes" and 4 gives "4 changes".
            return count == 1 ? $"{count} change" : $"{count} changes";
        }
    }

    /// <summary>Gets whether the pending General confirmation modal is open.</summary>
    public bool IsGeneralActionConfirmationOpen
    {
        get => _isGeneralActionConfirmationOpen;
        // The setter is private, so the modal's open state can be changed only from inside this
        // view model.
        private set
        {
            // The follow-up notifications run only when the flag actually flips between open and
            // closed.
            if (SetProperty(ref _isGeneralActionConfirmationOpen, value))
            {
                // CanCloseApplication is re-announced so anything bound to it re-reads its value
                // when the apply confirmation opens or closes.
                OnPropertyChanged(nameof(CanCloseApplication));
                // Command enabled states are re-evaluated after the flag is stored, so CanExecute
                // checks see the new modal state.
                RaiseGeneralSafeActionCommandStates();
            }
        }
    }

    /// <summary>Gets whether the pending restore confirmation is open.</summary>
    public bool IsGeneralRestoreConfirmationOpen
    {
        // Returns the stored flag for the restore confirmation modal, which is tracked separately
        // from the apply confirmation.
        get => _isGeneralRestoreConfirmationOpen;
        private set
        {
            // As with the apply modal, dependents are notified only when SetProperty reports a
            // real change.
            if (SetProperty(ref _isGeneralRestoreConfirmationOpen, value))
            {
                // CanCloseApplication is raised here too, so opening either confirmation modal
                // prompts bindings to re-read it.
                OnPropertyChanged(nameof(CanCloseApplication));
                // Command states are refreshed once the restore modal's new state is stored, so
                // buttons re-query CanExecute against it.
                RaiseGeneralSafeActionCommandStates();
            }
        }
    }

    /// <summary>Gets whether General apply or restore is running.</summary>
    public bool IsGeneralActionBusy
    {
        // Reports busy when the local apply/restore flag is set or when the DNS client cache
        // repair, SMB client cache or QoS stored-mappings workflow reports IsBusy. A null workflow
        // counts as not busy because of the null-conditional access compared with true. Those
        // workflow flags are read live on each get, so this can return true while the local field
        // is false.
        get => _isGeneralActionBusy || DnsClientCacheRepair?.IsBusy == true ||
            SmbClientCacheWorkflow?.IsBusy == true ||
            QosNetworkControlStoredMappingsWorkflow?.IsBusy == true;
        // The private setter writes only the local flag. It does not start, stop or change any of
        // the three workflows.
        private set
        {
            // Notifications fire only when the local flag changes. A workflow's IsBusy changing on
            // its own does not pass through this setter, so that change alone raises none of the
            // notifications below.
            if (SetProperty(ref _isGeneralActionBusy, value))
            {
                // Re-announces the properties listed as depending on the busy state, including
                // CanInteractWithGeneralTweakSurface, which is simply the negation of
                // IsGeneralActionBusy.
                OnPropertyChanged(nameof(CanCloseApplication));
                OnPropertyChanged(nameof(CanInteractWithGeneralTweakSurface));
                OnPropertyChanged(nameof(CanChangeBrowserMemoryPreset));
                // Command states are re-evaluated last, after the dependent properties have been
                // raised for the new busy value.
                RaiseGeneralSafeActionCommandStates();
            }
        }
    }

    /// <summary>Gets whether General cards and restore actions can accept input.</summary>
    public bool CanInteractWithGeneralTweakSurface => !IsGeneralActionBusy;

    /// <summary>Gets whether General execution left an Explorer-refresh offer.</summary>
    public bool ShowsExplorerRefreshPrompt => !string.IsNullOrWhiteSpace(_explorerRefreshTweakId);

    /// <summary>Gets whether the Explorer refresh is currently running.</summary>
    public bool IsExplorerRefreshRunning
    {
        // Returns whether an Explorer restart started from the refresh offer is currently in
        // progress.
        get => _isExplorerRefreshRunning;
        private set
        {
            // Only a real change updates the dependent availability flag and the restart command's
            // enabled state.
            if (SetProperty(ref _isExplorerRefreshRunning, value))
            {
                // CanRestartExplorerForGeneralAction combines the prompt flag with this one, so it
                // is raised here. The restart command's CanExecuteChanged is raised next. Because
                // of the as-cast with a null-conditional call, a command that is not a
                // RelayCommand is silently not notified.
                OnPropertyChanged(nameof(CanRestartExplorerForGeneralAction));
                (RestartExplorerForGeneralActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Gets whether the Explorer refresh offer can be used now.</summary>
    public bool CanRestartExplorerForGeneralAction => ShowsExplorerRefreshPrompt && !IsExplorerRefreshRunning;

    /// <summary>Gets the Explorer refresh status summary.</summary>
    public string ExplorerRefreshStatusMessage => _explorerRefreshStatusMessage;

    /// <summary>Gets the confirmation headline for the selected command.</summary>
    public string GeneralActionConfirmationTitle
    {
        get
        {
            // The pending card is read once into a local, so the null check and the BIOS/firmware
            // test both see the same instance.
            var card = _pendingGeneralActionCard;
            // BIOS/firmware cards get a distinct prefix that marks the headline as a firmware
            // change. For example, a card titled X shows "Confirm BIOS change · X".
            if (card is not null && card.IsBiosFirmwareCard)
            {
                return "Confirm BIOS change · " + card.DisplayTitle;
            }

            // Other cards show their own display title unchanged. When no card is pending, or the
            // title is null, the generic fallback headline is returned.
            return _pendingGeneralActionCard?.DisplayTitle ?? "Confirm General action";
        }
    }

    /// <summary>Gets the confirmation description for the pending General action.</summary>
    public string GeneralActionConfirmationDescription
    {
        get
        {
            // The browser memory preset choice takes precedence over any pending card. While it is
            // shown, none of the card-specific text below is built.
            if (ShowsBrowserMemoryPresetChoice)
            {
                return BrowserFixedChoiceDescription;
            }

            // With no pending card a generic review message is returned. Every branch after this
            // point dereferences the card without a null check.
            if (_pendingGeneralActionCard is null)
            {
                return "Review the detected state and exact restore boundary before applying this setting.";
            }

            // BIOS/firmware cards combine their warning text, a blank line and one of two backup
            // statements chosen by IsBiosScriptBound (saved setup-question blocks versus full UEFI
            // variable backups). A pending external-reset confirmation adds a note that turning
            // off selects a different option. Other cards use a switch on Id whose arms are tried
            // top to bottom. Exact ids usually append fixed scope text to DisplayDescription.
            // Guarded arms cover application optimization ids, ids starting with
            // "startup.disable." (case-insensitive), capability consent ids, network adapter
            // keyword and keyword-set definitions, GPU driver registry definitions, the ECC id and
            // the leftover service keys id.
            string suffix = _pendingGeneralActionCard.IsBiosFirmwareCard
                ? _pendingGeneralActionCard.AdamWarningText + "\n\n" + (_pendingGeneralActionCard.IsBiosScriptBound
                    ? "Before the first import, MOLDS saves and verifies each complete original setup-question block and any readable setup-variable buffers and attributes. Restore covers the selected question choices, not a complete firmware image or undocumented callback effects. Changes require a restart; no restart happens automatically."
                    : "Before the first write, MOLDS saves and verifies a full binary backup of each affected UEFI variable, including its attributes. Changes require a restart; no restart happens automatically. A variable backup is not a complete firmware recovery image.")
                + (_pendingExternalResetConfirmation ? " Turning off selects a different documented option; it does not restore an unknown original." : string.Empty)
                : _pendingGeneralActionCard.Id switch
                {
                    // Restore covers only the two current-user preference values, not saved device policy.
                    "molds.appearance.dark-mode" => _pendingGeneralActionCard.DisplayDescription + " Only two saved app and system theme preferences are changed; individual apps can select their own theme. Restore covers selected configuration, not theme files, accent colors or rendered effects. Visible behavior is not verified.",
                    "molds.appearance.disable-notification-center" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the two saved current-user and device policies, not earlier notifications or messages. Toast delivery is separate; effective behavior is not verified. No restart occurs automatically.",

                    // Grouped current-user privacy consents; effective behavior and data scope remain unverified.
                    "privacy.maximum-app-privacy" => _pendingGeneralActionCard.DisplayDescription + " This groups selected current-user consent and privacy preferences. Their effective behavior is not verified. Backups preserve selected preference originals, not earlier shared data, personalization contents or a previous Advertising ID. Camera, microphone, files and libraries, screen capture, and Bluetooth or Wi-Fi hardware remain outside this action. Affected apps may need to be reopened.",

                    "privacy.disable-windows-ads-suggestions" => _pendingGeneralActionCard.DisplayDescription + " It does not uninstall applications, delete content-delivery keys, disable Microsoft Store, or change Advertising ID and telemetry controls owned by other grouped actions.",

                    "background.disable-content-suggestions" => _pendingGeneralActionCard.DisplayDescription + " Restore covers four saved current-user preferences, not earlier suggestions or welcome prompts. No apps, content or keys are removed; visible behavior is not verified.",
                    "background.disable-automatic-storage-sense" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the saved current-user preference, not files already cleaned or disk contents. Device policy remains authoritative; effective cleanup is not verified.",
                    "background.disable-toast-notifications" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the saved current-user preference, not missed notifications. Application settings and the six observed notification policy values remain separate; relevant policy is checked again before manual Restore. Effective alert delivery is not verified.",

                    // Disables the current-user Game Bar launch flag; Game Bar, other Xbox and input-device settings remain separate.
                    "gaming.disable-controller-gamebar-launch" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the saved current-user preference, not application or input-device state. The Win+G shortcut and Game Bar installation remain separate; effective controller behavior is not verified.",

                    // Current-user consent flags only; clips, Game Bar installation and other policies remain separate.
                    "gaming.disable-game-capture" => _pendingGeneralActionCard.DisplayDescription + " Restore covers two saved current-user preferences, not existing clips, recording history or missed captures. Game Bar installation remains separate; effective recording is not verified.",

                    "privacy.disable-promoted-content-suggestions" => _pendingGeneralActionCard.DisplayDescription + " Restore covers twelve saved current-user preferences, not installed apps, earlier suggestions or completed setup actions. The four Windows tips values and device consumer policy are separate; visible behavior is not verified.",

                    "privacy.browser-privacy" => _pendingGeneralActionCard.DisplayDescription + " Only detected supported Microsoft Edge, Brave, and Google Chrome installations are included. For Edge, DiagnosticData is set to Required (1), which enables required diagnostic collection if it was previously Off (0). Optional diagnostic data remains disabled. Browser removal, profile deletion, extension blocking, update blocking, Safe Browsing or SmartScreen weakening, and user-data deletion are outside this action. Open browsers may need to be closed and reopened; Windows does not need to restart.",

                    "privacy.disable-device-location" => _pendingGeneralActionCard.DisplayDescription + " This sets the Turn off location policy to on. Effective location access is not verified; other technologies can still estimate location. Services, sensors, map updates, radios, camera, microphone, and stored location data are not changed. Restore covers only the saved policy, not earlier location data.",

                    "privacy.disable-find-my-device-policy" => _pendingGeneralActionCard.DisplayDescription + " This changes only AllowFindMyDevice. Lost-device lookup and digitizer last-use location may become unavailable. Policy restore cannot recreate missed location history or erase existing cloud data. Other location settings and the account remain separate.",

                    "privacy.disable-cross-device-experiences" => _pendingGeneralActionCard.DisplayDescription + " This changes only three policy values. Windows may unlink this PC from linked phones; restoring the values does not guarantee relinking. Eligible managed-device settings backup may stop. No packages, local clipboard history, network hardware, or user files are removed. Effective feature behavior is not verified. Restore covers only the saved policies; no restart occurs automatically.",

                    // One device clipboard policy only; content, roaming data, clients and network devices stay outside.
                    "privacy.disable-clipboard-history" => _pendingGeneralActionCard.DisplayDescription + " Restore covers only the saved policy configuration, not saved, pinned or cloud clipboard contents. Effective app behavior is not verified; no clipboard content is acquired.",

                    "gaming.enable-windowed-game-optimizations" => _pendingGeneralActionCard.DisplayDescription + " Only the global windowed-game preference is changed; unrelated graphics preferences are preserved. Compatible DirectX 10 and 11 windowed or borderless games may use flip model with lower frame latency, Auto HDR, and variable refresh rate. Per-game exceptions and Auto HDR settings affect applicability. Restart the affected game; its effective presentation path is not measured here.",

                    null => _pendingGeneralActionCard.DisplayDescription,
                    var id when IsApplicationOptimizationId(id) => $"{_pendingGeneralActionCard.DisplayDescription} Selected level: {SelectedApplicationOptimizationLevelLabel}. {SelectedApplicationOptimizationLevelSummary} {(_selectedApplicationOptimizationLevel == Molds.Platform.Windows.Apps.ApplicationOptimizationLevel.Maximum ? "Critical warning: " + ApplicationOptimizationMaximumWarning : SelectedApplicationOptimizationLevelImpact)} Startup entries are explicitly excluded because MOLDS owns them in a separate section.",

                    // One current-user background-app policy only; per-app rules, installed packages and app data remain separate.
                    "background.restrict-store-background-activity" => _pendingGeneralActionCard.DisplayDescription + " This changes only the background-app default policy. Per-app overrides remain unchanged; actual app activity is not verified. No package, application, service, task, permission database, or user data is removed. Notifications and synchronization may be interrupted. Restoring the policy does not recover missed notifications or past synchronization.",

                    var id when id.StartsWith("startup.disable.", StringComparison.OrdinalIgnoreCase) =>
                        _pendingGeneralActionCard.DisplayDescription + " Only the detected sign-in entry for the current user is removed. Its exact original configuration is backed up. The application is not terminated, uninstalled, modified, or prevented from being opened manually.",

                    "privacy.deny-app-email" => _pendingGeneralActionCard.DisplayDescription + " This changes only the current user's email capability consent. It does not remove mail apps, accounts, or messages. Restore covers only the saved consent preference, not earlier shared data; effective access is not verified.",
                    "privacy.deny-app-tasks" => _pendingGeneralActionCard.DisplayDescription + " This changes only the current user's task-data capability consent. It does not delete tasks or uninstall applications. Restore covers only the saved consent preference, not earlier shared data; effective access is not verified.",
                    "privacy.deny-app-voice-activation" => _pendingGeneralActionCard.DisplayDescription + " Microphone access, speech recognition, voice chat, and recording permissions remain separate. Restore covers only the saved consent preference, not earlier shared data; effective access is not verified.",
                    var id when IsCapabilityConsentAction(id) => _pendingGeneralActionCard.DisplayDescription + " Restore covers only the saved consent preference, not data, accounts, content or earlier sharing. Machine policy and per-app exceptions remain separate; effective app access is not verified.",

                    "privacy.disable-tailored-experiences" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the saved current-user preference, not earlier recommendations or account data. Effective personalization is not verified; policy and diagnostic-data level remain separate.",

                    // One current-user Advertising ID preference only; device policy and other ad controls stay unchanged.
                    "privacy.disable-advertising-id" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the saved current-user preference, not a previous Advertising ID. Effective app behavior is not verified; device policy and other advertising methods are separate.",

                    // Three current-user preference values only; example text, privacy acceptance and trained data stay separate.
                    "privacy.disable-inking-typing-personalization" => _pendingGeneralActionCard.DisplayDescription + " Restore covers three saved current-user preferences, not personalized words, contacts or trained data. Effective collection is not verified; the personalization privacy-acceptance preference is separate.",

                    "privacy.disable-input-tip-collection" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the saved current-user preference, not earlier collected input. Effective collection is not verified; keyboard, microphone, language and accessibility features remain separate.",

                    "privacy.disable-personalization-privacy-acceptance" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the saved current-user preference, not personalized words, contacts or trained data. Effective collection is not verified; app permissions remain separate.",

                    "privacy.disable-activity-feed" => _pendingGeneralActionCard.DisplayDescription + " Windows may show the related activity-history setting as managed because this is a documented device policy. Effective activity behavior is not verified. Restore covers only the saved policy, not missing or earlier activity data.",

                    "privacy.disable-timeline-sync" => _pendingGeneralActionCard.DisplayDescription + " Windows may show the related activity-history setting as managed because these are documented device policies. Activity Feed remains separate; effective publishing is not verified. Restore covers only the two saved policies, not missing or earlier activity data.",

                    // Current-user CEIP preference and device policy are separate; WER, services, telemetry levels and data deletion are excluded.
                    "privacy.disable-windows-ceip" => _pendingGeneralActionCard.DisplayDescription + " Restore covers only the saved CEIP preference, not earlier collected data or participation; effective participation is not verified. Active CEIP policy remains authoritative. Diagnostic data, WER, services, tasks and third-party analytics remain separate.",

                    "privacy.advanced-telemetry.device-name" => _pendingGeneralActionCard.DisplayDescription + " Restore covers only the saved policy value, not earlier diagnostic data or other identifiers. An absent policy is already private and receives no write. Effective uploads are not verified.",

                    "privacy.advanced-telemetry.diagnostic-limits" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the two saved policies, not existing logs, dumps or earlier uploads. Effective collection is not verified; troubleshooting data may be reduced. Normal WER reporting, independent LocalDumps, services and tasks remain separate.",

                    "privacy.restrict-diagnostic-data" => _pendingGeneralActionCard.DisplayDescription + " An existing policy value 0 is preserved; its meaning depends on the Windows edition. Effective collection is not verified. Restore covers only the saved policy, not earlier collected data or uploads; required data may still be sent.",

                    "privacy.disable-windows-error-reporting" => _pendingGeneralActionCard.DisplayDescription + " Restore covers only the saved policy, not missed reports, earlier queues or solution results. Effective reporting is not verified. Normal WER preferences, independent LocalDumps, services and tasks remain separate.",

                    // Device policy only; Feedback Hub app installation, diagnostic levels and other feedback paths remain separate.
                    "privacy.disable-feedback-hub" => _pendingGeneralActionCard.DisplayDescription + " Windows Settings may show the feedback control as managed because this is a documented device policy. Effective delivery is not verified. Restore covers only the saved policy; Feedback Hub installation, diagnostic-data level and earlier feedback remain separate.",

                    "privacy.disable-app-launch-tracking" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the saved current-user preference, not app-use history or previous suggestions. Effective most-used app behavior is not verified.",

                    "privacy.disable-website-language-personalization" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the saved current-user preference. Browser language settings, effective headers and previously sent language data are outside this restore.",

                    // One per-user Online Speech flag only; Microphone access, offline recognition, app speech and stored voice data remain separate.
                    "privacy.disable-online-speech" => _pendingGeneralActionCard.DisplayDescription + " Restore covers the saved current-user preference, not earlier voice data. Effective app speech behavior is not verified; microphone access and offline recognition remain separate.",

                    // Three local Personalization & Privacy value changes only; consumer validity, effective collection and stored data remain unproved.
                    "molds.privacy.disable-ink-collection" or
                    "molds.privacy.disable-typing-insights" or
                    "molds.privacy.disable-contact-harvesting" =>
                        _pendingGeneralActionCard.DisplayDescription + " Only the selected current-user preference values are changed. Current consumer eligibility and effective collection are not verified. Restore covers saved configuration, not typing statistics, personalized words, contacts or trained data.",

                    "molds.privacy.disable-feedback-prompts" => _pendingGeneralActionCard.DisplayDescription + " Effective prompting is not verified; diagnostic-data level and Feedback Hub installation remain unchanged. Restore covers saved configuration, not earlier feedback or prompt history.",

                    "molds.privacy.disable-tailored" => _pendingGeneralActionCard.DisplayDescription + " Effective personalization is not verified; recommendations may remain and diagnostic-data level is unchanged. Restore covers saved configuration, not earlier recommendations or account data.",

                    "qol.enable-long-paths" => _pendingGeneralActionCard.DisplayDescription + " Affected processes or Windows may need restarting; no restart occurs automatically. Effective application behavior is not verified. Restore covers only the saved device configuration, not files or completed operations.",
                    "qol.hide-start-recommended-section-policy" => _pendingGeneralActionCard.DisplayDescription + " Device management can override the user policy. Restore covers only the saved policy; installed apps, recommendations and earlier usage history are separate. The rendered menu is not verified.",
                    "qol.exclude-remote-jump-list-items" => _pendingGeneralActionCard.DisplayDescription + " Restore covers only the saved policy, not files, explicitly pinned entries or earlier Jump List history. The rendered menu and network benefit are not verified.",

                    "molds.privacy.disable-consumer-features" or
                    "molds.privacy.disable-cloud-content" =>
                        _pendingGeneralActionCard.DisplayDescription + " This changes only the selected device policy on supported Windows editions/builds. Existing apps, pinned items and user content are unchanged. Effective suggestions and first-run content are not verified; Restore covers only the saved policy value.",

                    "privacy.disable-windows-consumer-features" => _pendingGeneralActionCard.DisplayDescription + " Windows may show related controls as managed because this is a documented device policy.",

// Remote Assistance policies only; others and ended sessions untouched.
                    "privacy.disable-remote-assistance" => _pendingGeneralActionCard.DisplayDescription + " Windows may show Remote Assistance controls as managed. Effective session behavior is not verified. Restore covers only the two saved policies, not ended sessions; Remote Desktop and other remote-access tools remain separate.",

                    var id when _pendingExternalResetConfirmation && NetworkAdapterKeywordDefinitions.Find(id) is not null =>
                        "Already on outside MOLDS. Turning it off saves the current adapter values and resets the driver defaults. The network adapter restarts briefly (a few seconds) to apply this change; downloads, calls and online games disconnect during the restart. History keeps a receipt that can put the saved values back.",
                    var id when NetworkAdapterKeywordDefinitions.Find(id) is { } definition =>
                        _pendingGeneralActionCard.DisplayDescription + " " + definition.Warning +
                        " The network adapter restarts briefly (a few seconds) to apply this change; downloads, calls and online games disconnect during the restart." +
                        " Restore returns each adapter's saved setting and restarts it again.",

                    var id when _pendingExternalResetConfirmation && NetworkAdapterKeywordSetDefinitions.Find(id) is not null =>
                        "Already on outside MOLDS. Turning it off saves the current adapter values and resets the driver defaults; each adapter restarts once. The network adapter restarts briefly (a few seconds) to apply this change; downloads, calls and online games disconnect during the restart. History keeps a receipt that can put the saved values back.",
                    var id when NetworkAdapterKeywordSetDefinitions.Find(id) is { } definition =>
                        _pendingGeneralActionCard.DisplayDescription + " " + definition.Warning +
                        " Each changed adapter restarts once. " +
                        "The network adapter restarts briefly (a few seconds) to apply this change; downloads, calls and online games disconnect during the restart." +
                        " Restore returns each adapter's saved settings and restarts it again.",

                    // Per-vendor adapter registry parameters, one confirmation per action: the selected vendor's
                    // values on every adapter of that vendor, off restores the captured defaults. Restart Windows.
                    var id when _pendingExternalResetConfirmation
                        && GpuDriverRegistryDefinitions.Find(id) is { } defaultsDefinition =>
                        "Already on outside MOLDS. Turning it off saves the current " + defaultsDefinition.VendorName +
                        " driver values and removes them, so the driver default applies after a Windows restart. History keeps a receipt that can put the saved values back.",
                    var id when GpuDriverRegistryDefinitions.Find(id) is { } definition =>
                        _pendingGeneralActionCard.DisplayDescription +
                        $" MOLDS writes these {definition.VendorName} driver values on every {definition.VendorName} adapter and saves the exact originals first. Restart Windows to finish. Restore returns the saved values.",

                    var id when _pendingExternalResetConfirmation
                        && id == "molds.nvidia.disable-ecc" =>
                        "Already on outside MOLDS. Turning it off saves the current NVIDIA ECC setting and stores each GPU's factory default (ECC on), active after a Windows restart. History keeps a receipt that can put the saved setting back.",
                    "molds.nvidia.disable-ecc" =>
                        _pendingGeneralActionCard.DisplayDescription +
                        " MOLDS saves each GPU's stored ECC setting first and stores ECC off without the immediate flag. Restart Windows to finish. Restore returns the saved setting.",
                    var id when id == LeftoverServiceKeysId =>
                        _pendingGeneralActionCard.DisplayDescription +
                        " Only keys that hold a single Start value for a service Windows does not have are removed. MOLDS saves every key first, and Restore in History recreates them exactly.",

                    "privacy.disable-compatibility-telemetry" => _pendingGeneralActionCard.DisplayDescription,
                    "privacy.disable-advanced-telemetry" => _pendingGeneralActionCard.DisplayDescription,
                    _ => _pendingGeneralActionCard.DisplayDescription,
                };
            // Arm order decides the text. The null arm precedes every guarded arm, so a null id
            // never reaches those helpers. The email, task and voice-activation ids win over
            // IsCapabilityConsentAction. Each external-reset arm for adapter and GPU definitions,
            // and the ECC id, precedes its normal arm, so an already-on setting gets reset wording
            // without DisplayDescription. The application optimization arm shows the critical
            // warning only at Maximum, otherwise the level's impact text. The two telemetry ids
            // and the discard arm return DisplayDescription alone.
            return suffix;
        }
    }

    /// <summary>Gets the newly detected current state included in the confirmation.</summary>
    public string GeneralActionCurrentState => _pendingGeneralActionDetection?.Message ?? "Current state has not been detected.";

    /// <summary>Gets the pending advanced telemetry change summary; empty for other cards.</summary>
    public string GeneralActionPendingChangeLabel =>
        _pendingGeneralActionCard?.IsAdvancedTelemetry == true
            ? Molds.Core.Privacy.AdvancedTelemetryPresentation.ExtractPendingSummary(GeneralActionCurrentState)
            : string.Empty;

    /// <summary>Gets whether a pending change summary is shown.</summary>
    public bool ShowsGeneralActionPendingChange => !string.IsNullOrWhiteSpace(GeneralActionPendingChangeLabel);
}
