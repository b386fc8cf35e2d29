/*
 * Holds the notification-center and NVIDIA clean-driver view state of the shell.
 * BuildNotifications creates the fixed notification items, fills each one from current state, and
 * hooks PropertyChanged so that later page, Pre-Flight and release-badge changes refresh the
 * matching item. RefreshNotificationSourcesAsync refreshes the licence item synchronously, then
 * runs the software-update, driver and Pre-Flight refreshes concurrently. Each refresh writes into
 * its own item through Update. The driver item is added to or removed from the shared collection
 * depending on the derived NVIDIA badge. The NVIDIA display properties all derive from the
 * imported package path, the fetched release and the feed-read flags, and an imported path takes
 * precedence over the release in every one of them.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Molds.Application.Licensing;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Gpu;
using WpfApplication = System.Windows.Application;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The view reads VisibleNotifications, which is computed from this filter, so a real change
    /// must also raise that property.
    /// </summary>
    public string SelectedNotificationFilter
    {
        get => _notificationFilter;
        set
        {
            if (SetProperty(ref _notificationFilter, value))
            {
                OnPropertyChanged(nameof(VisibleNotifications));
            }
        }
    }

    /// <summary>
    /// The "all" filter returns the live collection; any other filter returns a snapshot array,
    /// which the view only sees again when VisibleNotifications is raised.
    /// </summary>
    public IEnumerable<NotificationItemViewModel> VisibleNotifications =>
        _notificationFilter == NotificationFilterAll
            ? Notifications
            : Notifications.Where(item => item.FilterGroup == _notificationFilter).ToArray();

    /// <summary>
    /// Recomputed on every read, but bindings only update when this name is raised explicitly.
    /// </summary>
    public int UnreadNotificationCount => Notifications.Count(item => !item.IsRead);

    public bool HasNotifications => Notifications.Count > 0;

    public MoldsAppUpdateStatus AppUpdateStatus => _appUpdateStatus;

    public ICommand SelectNotificationFilterCommand =>
        _selectNotificationFilterCommand ??= new RelayCommand(parameter =>
        {
            // A null or non-string command parameter falls back to showing every notification.
            SelectedNotificationFilter = parameter as string ?? NotificationFilterAll;
        });

    public ICommand MarkAllNotificationsReadCommand =>
        _markAllNotificationsReadCommand ??= new RelayCommand(_ =>
        {
            foreach (var item in Notifications)
            {
                item.IsRead = true;
            }

            // Items are marked one at a time, and the shell-level count is derived, so it has to
            // be raised by hand afterwards.
            OnPropertyChanged(nameof(UnreadNotificationCount));
        });

    public ICommand RefreshNotificationsCommand =>
        _refreshNotificationsCommand ??= new RelayCommand(_ => _ = RefreshNotificationSourcesAsync());

    public ICommand CheckForUpdatesCommand =>
        _checkForUpdatesCommand ??= new RelayCommand(_ => _ = RefreshSoftwareUpdateNotificationAsync());

    /// <summary>
    /// Creates four items but starts the collection with only three: licence, update, Pre-Flight.
    /// The driver item is inserted later by UpdateDriverNotification, and only when an update
    /// qualifies.
    /// </summary>
    private ObservableCollection<NotificationItemViewModel> BuildNotifications()
    {
        var openAccount = new RelayCommand(_ => OpenWorkspace("Account"));

        _licenseNotification = new NotificationItemViewModel(
            "\uE8D7",
            "Checking your MOLDS licence",
            "MOLDS is reading the licence of this PC…",
            NotificationFilterAccount,
            "Open Account",
            openAccount,
            "info");

        _updateNotification = new NotificationItemViewModel(
            "\uE895",
            "MOLDS Software Update Status",
            "Checking the MOLDS website for a newer build…",
            NotificationFilterUpdates,
            "Check for Updates",
            CheckForUpdatesCommand,
            "info");

        _driverNotification = new NotificationItemViewModel(
            "\uE7F4",
            "MOLDS Driver Studio · Clean Driver Available",
            string.Empty,
            NotificationFilterUpdates,
            "Open Driver Studio",
            new RelayCommand(_ => OpenWorkspace("Nvidia")),
            "info");

        _preFlightNotification = new NotificationItemViewModel(
            "\uE7FC",
            "Pre-Flight Gaming Readiness",
            string.Empty,
            NotificationFilterAlerts,
            "Open Play",
            new RelayCommand(_ => OpenWorkspace("GameMode")),
            "info");

        var notifications = new ObservableCollection<NotificationItemViewModel>
        {
            _licenseNotification,
            _updateNotification,
            _preFlightNotification
        };
        // Assigned before the refresh calls below because UpdateDriverNotification returns early
        // while _notifications is null.
        _notifications = notifications;

        RefreshLicenseNotification();
        // Re-applies the current status so the update item's placeholder text is replaced straight
        // away.
        ApplyAppUpdateStatus(_appUpdateStatus);
        UpdatePreFlightNotification();
        UpdateDriverNotification();
        HookNotificationSources();

        return notifications;
    }

    private void HookNotificationSources()
    {
        // The flag keeps repeated builds from attaching a second PropertyChanged handler.
        if (_notificationSourcesHooked)
        {
            return;
        }

        _notificationSourcesHooked = true;
        PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                // Fires only when the notifications page becomes shown, not when it is left.
                case nameof(IsNotificationsPage) when IsNotificationsPage:
                    _ = RefreshNotificationSourcesAsync();
                    break;
                case nameof(PreFlightSummary):
                    UpdatePreFlightNotification();
                    break;
                case nameof(NvidiaStudioReleaseBadge):
                    UpdateDriverNotification();
                    break;
            }
        };
    }

    /// <summary>
    /// Refreshes independent notification sources concurrently. Software-update,
    /// Driver Studio and Pre-Flight requests sit on different endpoints/components.
    /// </summary>
    public async Task RefreshNotificationSourcesAsync()
    {
        // The property is read only for its getter's side effect; the value is discarded.
        _ = Notifications;
        RefreshLicenseNotification();

        // The three sources are independent; WhenAll finishes once every one of them has
        // completed.
        await Task.WhenAll(
            RefreshSoftwareUpdateNotificationAsync(),
            RefreshDriverNotificationAsync(),
            RefreshPreFlightNotificationAsync());
    }

    internal void RefreshLicenseNotification()
    {
        if (_licenseNotification is null || _account is null)
        {
            return;
        }

        var account = _account;
        var content = NotificationCenterText.ForLicence(
            account.LicenseStatus,
            account.LicensedTier,
            account.ServerNotice, account.IsLicenceExpired,
            account.LicensedSlots,
            account.AllControlsRoundedCount,
            account.PremiumControlsRoundedCount,
            MoldsTierPolicy.FreeTweakIds.Count);
        var openAccount = new RelayCommand(_ => OpenWorkspace("Account"));
        _licenseNotification.Update(content, openAccount);
    }

    internal async Task RefreshSoftwareUpdateNotificationAsync()
    {
        // Each check takes a new generation number, and its result is applied only if no later
        // check started meanwhile. Example: check A gets 1 and check B gets 2; if A finishes last,
        // 1 != 2, so A's result is dropped.
        var generation = ++_appUpdateGeneration;
        ApplyAppUpdateStatus(MoldsAppUpdateStatus.Checking);

        MoldsAppUpdateStatus status;
        try
        {
            // After 12 seconds the token cancels the check, and the resulting
            // OperationCanceledException is handled below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            status = await MoldsAppUpdateCheck.CheckAsync(cancellationToken: timeout.Token);
        }
        catch (Exception exception) when (exception is OperationCanceledException or HttpRequestException or InvalidOperationException)
        {
            // Only these three exception types become an Unavailable status; any other exception
            // propagates to the caller.
            status = new MoldsAppUpdateStatus(MoldsAppUpdateState.Unavailable, "0.85.0", null, null, null, null);
        }

        if (generation == _appUpdateGeneration)
        {
            ApplyAppUpdateStatus(status);
        }
    }

    internal void ApplyAppUpdateStatus(MoldsAppUpdateStatus status)
    {
        _appUpdateStatus = status;
        OnPropertyChanged(nameof(AppUpdateStatus));

        if (_updateNotification is null)
        {
            return;
        }

        var content = NotificationCenterText.ForAppUpdate(status);
        // Only an UpdateAvailable status with a non-null DownloadUri gets a download button. Every
        // other state makes the button rerun the check.
        ICommand action = status is { State: MoldsAppUpdateState.UpdateAvailable, DownloadUri: { } download }
            ? new RelayCommand(_ => OpenDownload(download))
            : CheckForUpdatesCommand;
        _updateNotification.Update(content, action);
    }

    /// <summary>
    /// Only opens a download address on an allowed MOLDS website; never launches an
    /// arbitrary URL supplied by the version feed.
    /// </summary>
    private static void OpenDownload(Uri download)
    {
        // If the address is rejected by IsAllowedBase, the method returns without opening
        // anything.
        if (!MoldsLicenseApiClient.IsAllowedBase(download))
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URL to the default browser instead of treating it as an
            // executable path.
            Process.Start(new ProcessStartInfo(download.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    }

    private async Task RefreshDriverNotificationAsync()
    {
        // Waits first so HasNvidiaGpu reflects detection rather than the state before inventory
        // finished.
        await WaitForStartupInventoryAsync();

        if (!HasNvidiaGpu)
        {
            UpdateDriverNotification();
            return;
        }

        try
        {
            // Feed errors are ignored; the notification below is computed from whatever release
            // state already exists.
            await EnsureNvidiaCleanDriverFeedAsync();
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
        }

        UpdateDriverNotification();
    }

    internal void UpdateDriverNotification()
    {
        if (_driverNotification is null || _notifications is null)
        {
            return;
        }

        // All four conditions must hold. An imported package, an unparsable target version, or any
        // badge other than "NEW RELEASE" hides the driver item.
        var hasUpdate = HasNvidiaGpu
            && _nvidiaCleanImportedPath is null
            && NvidiaStudioReleaseBadge == "NEW RELEASE"
            && NvidiaCleanDriverDefinitions.ParseVersion(NvidiaCleanTargetVersion) is not null;

        if (hasUpdate)
        {
            var content = NotificationCenterText.ForDriver(
                SelectedNvidiaCleanBranch.Label,
                NvidiaCleanTargetVersion,
                _nvidiaCleanRelease?.IsWhql == true,
                NvidiaGpuLabel);
            _driverNotification.Update(
                content,
                new RelayCommand(_ => OpenWorkspace("Nvidia")));

            if (!_notifications.Contains(_driverNotification))
            {
                // Places the item after licence and update. With three items the index is 2,
                // before Pre-Flight; with only one item it is 1, which appends it.
                _notifications.Insert(Math.Min(2, _notifications.Count), _driverNotification);
            }
        }
        else if (_notifications.Contains(_driverNotification))
        {
            _notifications.Remove(_driverNotification);
        }

        // Raised in every branch because the filtered snapshot and the counts depend on
        // membership.
        RaiseNotificationList();
    }

    private async Task RefreshPreFlightNotificationAsync()
    {
        // Clearing the flag shows in-progress text, unless the item already holds final content.
        // In that case UpdatePreFlightNotification keeps the old result until a new complete scan
        // replaces it.
        _isPreFlightNotificationScanned = false;
        UpdatePreFlightNotification();

        await WaitForStartupInventoryAsync();
        _ = PreFlightItems;

        // One 90-second deadline covers all passes together, not each pass separately.
        var scanDeadline = DateTime.UtcNow.AddSeconds(90);
        // Several startup surfaces can run slow reads concurrently. Refresh again after read
        // batches settle so Pre-Flight reflects current values without waiting for navigation.
        for (var pass = 0; pass < 3; pass++)
        {
            // Each pass starts reads, then polls every 200 ms until they stop or the deadline
            // passes. It stops early once nothing is pending, and otherwise waits 500 ms before
            // the next of at most three passes.
            await EnsurePreFlightReadsAsync();
            while (_isPreFlightReadRunning && DateTime.UtcNow < scanDeadline)
            {
                await Task.Delay(200);
            }

            RefreshPreFlight();
            if (PreFlightCounts().Pending == 0 || DateTime.UtcNow >= scanDeadline)
            {
                break;
            }

            await Task.Delay(500);
        }

        // Set even when the deadline was hit. In that case pending is still non-zero, so the item
        // is shown as incomplete.
        _isPreFlightNotificationScanned = true;
        UpdatePreFlightNotification();
    }

    public (int Shown, int Total, int Pending) PreFlightCounts()
    {
        if (_preFlightItems is null)
        {
            return (0, 0, 0);
        }

        // Excluded items and items whose status is "Unavailable" are left out. Example: five
        // items, one excluded, one Unavailable, two Ready and one Pending give (2, 3, 1).
        var relevant = _preFlightItems
            .Where(item => item.IsIncluded && item.StatusKey != "Unavailable")
            .ToArray();

        return (
            relevant.Count(item => item.StatusKey == "Ready"),
            relevant.Length,
            relevant.Count(item => item.StatusKey == "Pending"));
    }

    internal void UpdatePreFlightNotification()
    {
        if (_preFlightNotification is null)
        {
            return;
        }

        var (shown, total, pending) = PreFlightCounts();
        // Complete only after a finished scan with no pending items.
        var complete = _isPreFlightNotificationScanned && pending == 0;
        // Once final content is shown, partial results never overwrite it.
        if (!complete && _preFlightNotification.HasFinalContent)
        {
            return;
        }

        var content = NotificationCenterText.ForPreFlight(shown, total, complete);
        _preFlightNotification.Update(
            content,
            new RelayCommand(_ => OpenWorkspace("GameMode")));
        // Recorded after Update so the next partial refresh knows to leave this text alone.
        _preFlightNotification.HasFinalContent = complete;
    }

    private async Task WaitForStartupInventoryAsync()
    {
        // After 120 seconds the wait gives up and callers proceed with whatever profile state
        // exists.
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while ((_currentSystemProfile is null || !IsStartupInventorySettled) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(250);
        }
    }

    private void RaiseNotificationList()
    {
        OnPropertyChanged(nameof(VisibleNotifications));
        OnPropertyChanged(nameof(UnreadNotificationCount));
        OnPropertyChanged(nameof(HasNotifications));
    }

    public Func<int, CancellationToken, Task>? NvidiaInstallerAssistant { get; set; }
    public Func<TweakCardViewModel, Task<bool>>? NvidiaReapplyTweakApplier { get; set; }
    public Func<Task<string?>>? NvidiaInstalledVersionReader { get; set; }

    /// <summary>
    /// Built lazily once. The first entry, Game Ready, is the default branch.
    /// </summary>
    public IReadOnlyList<SelectionOptionViewModel> NvidiaCleanBranchOptions =>
        _nvidiaCleanBranchOptions ??=
        [
            new("GameReady", "Game Ready", "", "\uE8D4"),
            new("Studio", "Studio", "", "\uE8D4")
        ];

    public SelectionOptionViewModel SelectedNvidiaCleanBranch
    {
        get => _selectedNvidiaCleanBranch ??= NvidiaCleanBranchOptions[0];
        set
        {
            // Null is ignored, and so is the same instance. The check uses reference equality, so
            // a different but equal option still counts as a change.
            if (value is null || ReferenceEquals(value, _selectedNvidiaCleanBranch))
            {
                return;
            }

            _selectedNvidiaCleanBranch = value;
            OnPropertyChanged(nameof(SelectedNvidiaCleanBranch));
            // Switching branch discards any imported package and starts a new feed fetch for the
            // chosen branch.
            _nvidiaCleanImportedPath = null;
            RefreshNvidiaCleanDriverFeedAsync();
        }
    }

    private NvidiaDriverBranch NvidiaCleanBranch => SelectedNvidiaCleanBranch.Value == "Studio"
        ? NvidiaDriverBranch.Studio
        : NvidiaDriverBranch.GameReady;
    public string NvidiaCleanGpuTitle => HasNvidiaGpu
        ? $"{NvidiaGpuLabel} · {NvidiaCleanChassis}"
        : "NVIDIA GPU not detected";
    /// <summary>
    /// Case-insensitive whole-word match. "RTX 4070 Laptop GPU" gives LAPTOP, while "Notebooks"
    /// does not match.
    /// </summary>
    public string NvidiaCleanChassis =>
        Regex.IsMatch(NvidiaGpuLabel, @"\b(Laptop|Notebook)\b", RegexOptions.IgnoreCase) ? "LAPTOP" : "DESKTOP";
    private bool IsNvidiaLaptopGpu => NvidiaCleanChassis == "LAPTOP";
    public string NvidiaStudioGpuSubtitle => HasNvidiaGpu
        ? $"{NvidiaGpuLabel} · {(IsNvidiaLaptopGpu ? "Notebook" : "Desktop")} Architecture"
        : "NVIDIA GPU not detected";
    /// <summary>
    /// The version recorded after a run wins. Otherwise the first NVIDIA adapter's DriverLabel is
    /// parsed and shown as major.minor with the minor padded to two digits: major 551, minor 2
    /// gives "551.02". If there is no adapter or nothing parses, the result is "Unknown".
    /// </summary>
    public string NvidiaCleanInstalledVersion => _nvidiaInstalledVersionAfterRun
        ?? (NvidiaCleanDriverDefinitions.ParseVersion(
            GpuLab.Adapters.FirstOrDefault(adapter => adapter.IsNvidia)?.DriverLabel) is { } installed
            ? $"{installed.Major}.{installed.Minor:00}"
            : "Unknown");
    public string NvidiaCleanTargetCaption => _nvidiaCleanImportedPath is not null
        ? "SELECTED PACKAGE"
        : NvidiaCleanBranch == NvidiaDriverBranch.Studio
            ? "LATEST STUDIO"
            : "LATEST GAME READY";
    public string NvidiaStudioTargetCaption => _nvidiaCleanImportedPath is not null
        ? "SELECTED PACKAGE"
        : "LATEST CLEAN PACKAGE";
    /// <summary>
    /// Order of precedence: version from the imported file name, then the fetched release version,
    /// then "Not listed" after the feed was read, else "Checking…".
    /// </summary>
    public string NvidiaCleanTargetVersion => _nvidiaCleanImportedPath is not null
        ? WindowsNvidiaCleanDriverService.VersionFromFileName(_nvidiaCleanImportedPath) ?? "Read during preparation"
        : _nvidiaCleanRelease?.Version
            ?? (_isNvidiaCleanFeedRead ? "Not listed" : "Checking…");
    /// <summary>
    /// A folder import shows "Driver folder" instead of a file size. Without a release, a recorded
    /// feed issue is shown before the generic read-state text.
    /// </summary>
    public string NvidiaCleanTargetDetail => _nvidiaCleanImportedPath is not null
        ? Directory.Exists(_nvidiaCleanImportedPath) ? "Driver folder" : FormatPackageSize(_nvidiaCleanImportedPath)
        : _nvidiaCleanRelease is { } selectedRelease
            ? selectedRelease.SizeLabel + (string.IsNullOrWhiteSpace(selectedRelease.ReleaseDate) ? string.Empty : $" · {selectedRelease.ReleaseDate}")
            : _nvidiaCleanFeedIssue ?? (_isNvidiaCleanFeedRead
                ? $"NVIDIA lists no {SelectedNvidiaCleanBranch.Label} driver for this GPU"
                : "Reading NVIDIA's driver list");
    public string NvidiaCleanTargetSizeLabel
    {
        get
        {
            if (_nvidiaCleanImportedPath is { } importedPath)
            {
                return "(" + (Directory.Exists(importedPath) ? "driver folder" : FormatPackageSize(importedPath)) + ")";
            }

            // Wraps the size in parentheses. A release with no size gives an empty string, and no
            // release falls back to the detail text.
            return _nvidiaCleanRelease is { } release && !string.IsNullOrWhiteSpace(release.SizeLabel)
                ? $"({release.SizeLabel})"
                : _nvidiaCleanRelease is null
                    ? NvidiaCleanTargetDetail
                    : string.Empty;
        }
    }
    public string NvidiaStudioTargetDetail => _nvidiaCleanImportedPath is not null
        ? (Directory.Exists(_nvidiaCleanImportedPath) ? "Driver folder" : FormatPackageSize(_nvidiaCleanImportedPath))
        + " · NVIDIA signature checked when built"
        : _nvidiaCleanRelease is { } driverRelease
            ? (string.IsNullOrWhiteSpace(driverRelease.SizeLabel) ? "Size not listed" : driverRelease.SizeLabel) + " · " + (driverRelease.IsWhql == true ? "Official NVIDIA WHQL" : "Official NVIDIA package")
            : NvidiaCleanTargetDetail;
    /// <summary>
    /// Checked in order: an import gives READY TO STRIP, a newer release gives UPDATE AVAILABLE,
    /// and equal parsed versions give CURRENT. Everything else falls back to READY TO STRIP.
    /// </summary>
    public string NvidiaCleanBadge => _nvidiaCleanImportedPath is not null
        ? "READY TO STRIP"
        : NvidiaCleanDriverDefinitions.IsNewer(_nvidiaCleanRelease?.Version, NvidiaCleanInstalledVersion)
            ? "UPDATE AVAILABLE"
            : _nvidiaCleanRelease is not null
                && NvidiaCleanDriverDefinitions.ParseVersion(_nvidiaCleanRelease.Version)
                    == NvidiaCleanDriverDefinitions.ParseVersion(NvidiaCleanInstalledVersion)
                ? "CURRENT"
                : "READY TO STRIP";
    public bool IsNvidiaCleanUpdateAvailable => NvidiaCleanBadge == "UPDATE AVAILABLE";
    public string NvidiaStudioBadge => NvidiaCleanBadge switch
    {
        "UPDATE AVAILABLE" => $"UPDATE READY · {_nvidiaCleanRelease!.Version}",
        "CURRENT" => "UP TO DATE",
        _ when !_isNvidiaCleanFeedRead && _nvidiaCleanImportedPath is null => "CHECKING NVIDIA",
        _ => NvidiaCleanBadge
    };
    /// <summary>
    /// UpdateDriverNotification tests for "NEW RELEASE", and the hook refreshes the driver item
    /// when this property name is raised.
    /// </summary>
    public string NvidiaStudioReleaseBadge => NvidiaCleanBadge switch
    {
        "UPDATE AVAILABLE" => "NEW RELEASE",
        "CURRENT" => "INSTALLED",
        _ => string.Empty
    };
    public bool HasNvidiaStudioReleaseBadge => NvidiaStudioReleaseBadge.Length > 0;
    public bool IsNvidiaStudioDriverCurrent => NvidiaCleanBadge == "CURRENT";
    public string NvidiaStudioActionLabel =>
        NvidiaCleanDriverDefinitions.ParseVersion(NvidiaCleanTargetVersion) is null
            ? "Build & Clean Install"
            : $"Build & Clean Install {NvidiaCleanTargetVersion}";
    public bool ShowsNvidiaProfileRestoreNotice =>
        CanRestoreOriginalNvidiaProfile || ShowNvidiaProfileRecoveryWarning;
    /// <summary>
    /// The choices are replaced as a whole record copy through SetNvidiaCleanChoices rather than
    /// mutated in place.
    /// </summary>
    public bool NvidiaCleanKeepHdAudio { get => _nvidiaCleanChoices.KeepHdAudio; set => SetNvidiaCleanChoices(_nvidiaCleanChoices with { KeepHdAudio = value }); }
    public bool NvidiaCleanKeepPhysX { get => _nvidiaCleanChoices.KeepPhysX; set => SetNvidiaCleanChoices(_nvidiaCleanChoices with { KeepPhysX = value }); }
    public bool NvidiaCleanKeepNvidiaApp
    {
        get => _nvidiaCleanChoices.KeepNvidiaApp;
        set
        {
            // Turning the NVIDIA App off also clears ShadowPlay; turning it on leaves ShadowPlay
            // as it was.
            var choices = value
                ? _nvidiaCleanChoices with { KeepNvidiaApp = true }
                : _nvidiaCleanChoices with { KeepNvidiaApp = false, KeepShadowPlay = false };
            SetNvidiaCleanChoices(choices);
        }
    }
    public bool NvidiaCleanKeepShadowPlay { get => _nvidiaCleanChoices.KeepShadowPlay; set => SetNvidiaCleanChoices(_nvidiaCleanChoices with { KeepShadowPlay = value }); }
    public IReadOnlyList<string> NvidiaCleanRemovedComponents =>
        NvidiaCleanDriverDefinitions.Removed(_nvidiaCleanChoices)
            .Select(NvidiaDriverStudioText.StrippedLabel)
            .ToArray();
    public bool NvidiaCleanAutoRootInstall
    {
        get => _nvidiaCleanAutoRootInstall;
        set
        {
            // The confirmation's automation text reads this flag, so it is refreshed on change.
            if (SetProperty(ref _nvidiaCleanAutoRootInstall, value))
            {
                RaiseNvidiaCleanConfirmation();
            }
        }
    }
    public bool NvidiaCleanReapplyTweaks
    {
        get => _nvidiaCleanReapplyTweaks;
        set
        {
            if (SetProperty(ref _nvidiaCleanReapplyTweaks, value))
            {
                RaiseNvidiaCleanConfirmation();
            }
        }
    }
    public string NvidiaCleanStatus
    {
        get => _nvidiaCleanStatus;
        private set
        {
            if (SetProperty(ref _nvidiaCleanStatus, value))
            {
                // HasNvidiaCleanStatus is derived from the status text, so it is raised alongside
                // it.
                OnPropertyChanged(nameof(HasNvidiaCleanStatus));
            }
        }
    }
    public bool HasNvidiaCleanStatus => !string.IsNullOrWhiteSpace(_nvidiaCleanStatus);
    public bool IsNvidiaCleanBusy
    {
        get => _isNvidiaCleanBusy;
        private set
        {
            if (SetProperty(ref _isNvidiaCleanBusy, value))
            {
                // Busy state feeds command availability, so the commands are re-evaluated on each
                // change.
                RaiseNvidiaCleanCommands();
            }
        }
    }
    public bool IsNvidiaCleanConfirmOpen
    {
        get => _isNvidiaCleanConfirmOpen;
        private set
        {
            if (SetProperty(ref _isNvidiaCleanConfirmOpen, value))
            {
                RaiseNvidiaCleanCommands();
            }
        }
    }
    public string NvidiaCleanConfirmTitle => NvidiaCleanDriverDefinitions.ParseVersion(NvidiaCleanTargetVersion) is null
        ? "Ready to Build & Clean Install this driver?"
        : $"Ready to Build & Clean Install Driver {NvidiaCleanTargetVersion}?";
    /// <summary>
    /// The trailing separator is trimmed so a folder path still yields its name: "C:\pkg\driver\"
    /// gives "driver".
    /// </summary>
    public string NvidiaCleanConfirmPackage => _nvidiaCleanImportedPath is { } imported
        ? $"{Path.GetFileName(imported.TrimEnd(Path.DirectorySeparatorChar))} · your package (NVIDIA signature checked when built)"
        : _nvidiaCleanRelease is not null
            ? $"NVIDIA {SelectedNvidiaCleanBranch.Label} {_nvidiaCleanRelease.Version}{(string.IsNullOrWhiteSpace(_nvidiaCleanRelease.SizeLabel) ? string.Empty : $" ({_nvidiaCleanRelease.SizeLabel})")} · Official NVIDIA CDN"
            : "No package yet";
    public string NvidiaCleanConfirmIncluded => NvidiaDriverStudioText.Included(_nvidiaCleanChoices);
    public string NvidiaCleanConfirmAutomation => NvidiaDriverStudioText.Automation(_nvidiaCleanAutoRootInstall, _nvidiaCleanReapplyTweaks, NvidiaReapplyCandidates().Count);
    public string NvidiaCleanConfirmNote => "Your screen may flicker or go black briefly during driver replacement. Keep your PC plugged in.";
    /// <summary>
    /// Created once. Each stage is keyed by its NvidiaCleanStage value cast to int.
    /// </summary>
    public ObservableCollection<NvidiaCleanStageViewModel> NvidiaCleanStages =>
        _nvidiaCleanStages ??= new()
        {
            new((int)NvidiaCleanStage.Fetching, "Fetching Official Package"),
            new((int)NvidiaCleanStage.Stripping, "Stripping Telemetry & Bloat"),
            new((int)NvidiaCleanStage.Installing, "Automated Clean Root Install"),
            new((int)NvidiaCleanStage.Reapplying, "Re-Applying MOLDS GPU Tweaks")
        };
    public NvidiaCleanStage NvidiaCleanStage => _nvidiaCleanStage;
}
