/*
 * Supplies the GPU Lab part of the shell view model: bindable state and commands for NVIDIA
 * profile actions, GPU optimization cards and their confirmation dialog, and the guided driver
 * reinstall workflow built on DDU and NVCleanstall. Each setter for a busy or dialog flag calls
 * RaiseGpuCommandStates when the value really changes, so every command's CanExecute predicate is
 * checked again and the dialogs and operations block one another. InitializeGpuLab must run before
 * any command is used, because the command properties hold null until it assigns them. The runtime
 * refresh and the NVIDIA profile status refresh are lazy and run separately. Each is skipped when
 * its freshness flag is set, and each is serialized by its own gate that is tried without waiting,
 * so a second concurrent request simply returns.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Input;
using Molds.Contracts.Presentation;
using Molds.Desktop.Services;
using Microsoft.Win32;
using Molds.Platform.Windows;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Services;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Reads the last projected UI state, not live detection, so it changes only after
    /// ProjectNvidiaProfileUiState runs.
    /// </summary>
    public bool ShowNvidiaProfileRecoveryWarning => _nvidiaProfileUiState.ShowRecoveryWarning;
    public bool IsNvidiaProfileOperationBusy
    {
        get => _isNvidiaProfileOperationBusy;
        private set
        {
            // SetProperty returns false when the value is unchanged, which skips the
            // re-projection, the message notification and the command refresh.
            if (SetProperty(ref _isNvidiaProfileOperationBusy, value))
            {
                // The profile UI state is projected again on each busy change so the projected
                // view is rebuilt with the new busy value.
                ProjectNvidiaProfileUiState();
                OnPropertyChanged(nameof(NvidiaProfileOverallMessage));
                RaiseGpuCommandStates();
            }
        }
    }
    public bool IsNvidiaProfileActionConfirmationOpen
    {
        get => _isNvidiaProfileActionConfirmationOpen;
        private set
        {
            if (SetProperty(ref _isNvidiaProfileActionConfirmationOpen, value))
            {
                RaiseGpuCommandStates();
            }
        }
    }

    internal NvidiaProfileUiPendingAction? PendingNvidiaProfileAction => _pendingNvidiaProfileAction;
    /// <summary>
    /// The title, description and confirm label all switch on the same pending action, and any
    /// other value, including null, gives an empty string.
    /// </summary>
    public string PendingNvidiaProfileActionTitle => _pendingNvidiaProfileAction switch
    {
        NvidiaProfileUiPendingAction.ApplySmart => "Apply NVIDIA SMART",
        NvidiaProfileUiPendingAction.RestoreOriginal => "Restore Original NVIDIA Profile",
        _ => string.Empty
    };
    public string PendingNvidiaProfileActionDescription => _pendingNvidiaProfileAction switch
    {
        NvidiaProfileUiPendingAction.ApplySmart =>
            "MOLDS selects the Desktop or Laptop variant automatically after fresh detection, captures the complete current Base Profile before any change, verifies the resulting state, and exposes Restore Original only when it owns that baseline. The approved SMART baseline contains Shader Cache On. No universal FPS or latency improvement is promised.",
        NvidiaProfileUiPendingAction.RestoreOriginal =>
            "Restores the first complete Base Profile captured before MOLDS Apply; it does not reset NVIDIA defaults. Compare-before-restore protects external changes, so Restore can be blocked when the profile no longer matches the state MOLDS applied.",
        _ => string.Empty
    };
    public string PendingNvidiaProfileConfirmLabel => _pendingNvidiaProfileAction switch
    {
        NvidiaProfileUiPendingAction.ApplySmart => "Apply SMART",
        NvidiaProfileUiPendingAction.RestoreOriginal => "Restore Original",
        _ => string.Empty
    };
    public bool IsGpuOptimizationConfirmationOpen
    {
        get => _isGpuOptimizationConfirmationOpen;
        private set
        {
            if (SetProperty(ref _isGpuOptimizationConfirmationOpen, value))
            {
                RaiseGpuCommandStates();
            }
        }
    }

    public GpuOptimizationCardViewModel? SelectedGpuOptimizationDetails
    {
        get => _selectedGpuOptimizationDetails;
        private set => SetProperty(ref _selectedGpuOptimizationDetails, value);
    }

    public bool IsGpuOptimizationDetailsOpen
    {
        get => _isGpuOptimizationDetailsOpen;
        private set
        {
            if (SetProperty(ref _isGpuOptimizationDetailsOpen, value))
            {
                RaiseGpuCommandStates();
            }
        }
    }

    public string GpuOptimizationConfirmationText
    {
        get => _gpuOptimizationConfirmationText;
        // The setter is public because the user types into it. Each change re-raises command
        // states because ConfirmGpuOptimizationCommand needs an exact ordinal "APPLY", so "apply"
        // or "APPLY " leaves it disabled.
        set
        {
            if (SetProperty(ref _gpuOptimizationConfirmationText, value))
            {
                RaiseGpuCommandStates();
            }
        }
    }

    /// <summary>
    /// When nothing is pending, the title falls back to a generic text while the warning and scope
    /// become empty.
    /// </summary>
    public string PendingGpuOptimizationTitle => _pendingGpuOptimization?.Title ?? "Experimental GPU change";
    public string PendingGpuOptimizationWarning => _pendingGpuOptimization?.Warning ?? string.Empty;
    /// <summary>
    /// Joins the pending optimization's scope, restart and risk labels with middle dots, for
    /// example "Scope · Restart · Risk".
    /// </summary>
    public string PendingGpuOptimizationScope => _pendingGpuOptimization is null
        ? string.Empty
        : $"{_pendingGpuOptimization.ScopeLabel} · {_pendingGpuOptimization.RestartLabel} · {_pendingGpuOptimization.RiskLabel}";

    public bool IsGpuToolBusy
    {
        // The getter is also true while the selected game's power inspection is busy. The setter
        // raises its notifications only when the backing field changes, so a change in the
        // inspection's busy state alone raises none of them here.
        get => _isGpuToolBusy || NvidiaSelectedGamePowerInspection?.IsBusy == true;
        private set
        {
            if (SetProperty(ref _isGpuToolBusy, value))
            {
                OnPropertyChanged(nameof(AdvancedNvidiaInstallerButtonLabel));
                OnPropertyChanged(nameof(CanInteractWithGpuOptimizationSurface));
                ProjectNvidiaProfileUiState();
                RaiseGpuCommandStates();
            }
        }
    }

    public bool IsGpuOptimizationOperationBusy
    {
        get => _isGpuOptimizationOperationBusy;
        private set
        {
            if (SetProperty(ref _isGpuOptimizationOperationBusy, value))
            {
                OnPropertyChanged(nameof(CanInteractWithGpuOptimizationSurface));
                RaiseGpuCommandStates();
            }
        }
    }

    /// <summary>
    /// Derived from both busy flags, and both of their setters raise a change notification for it.
    /// </summary>
    public bool CanInteractWithGpuOptimizationSurface => !IsGpuOptimizationOperationBusy && !IsGpuToolBusy;

    public string AdvancedNvidiaInstallerButtonLabel => IsGpuToolBusy ? "Preparing..." : "Open";

    public string GpuLabOperationStatus
    {
        get => _gpuLabOperationStatus;
        private set => SetProperty(ref _gpuLabOperationStatus, value);
    }
    public string NvCleanstallToolStatus
    {
        get => _nvCleanstallToolStatus;
        private set => SetProperty(ref _nvCleanstallToolStatus, value);
    }
    public string DduToolStatus
    {
        get => _dduToolStatus;
        private set => SetProperty(ref _dduToolStatus, value);
    }
    /// <summary>
    /// Shows only the last path segment, so a bundle at "C:\x\bundle-1" is labelled "Evidence
    /// bundle saved · bundle-1".
    /// </summary>
    public string GpuRecoveryBundleLabel => string.IsNullOrWhiteSpace(GpuRecoveryBundlePath)
        ? "Recovery bundle not prepared"
        : $"Evidence bundle saved · {Path.GetFileName(GpuRecoveryBundlePath)}";
    public string GpuRecoveryBundlePath
    {
        get => _gpuRecoveryBundlePath;
        private set
        {
            // A path change also refreshes command states, because the bundle-open command and the
            // preflight check depend on the path.
            if (SetProperty(ref _gpuRecoveryBundlePath, value))
            {
                OnPropertyChanged(nameof(GpuRecoveryBundleLabel));
                RaiseGpuCommandStates();
            }
        }
    }
    public bool GpuRecoveryKeyConfirmed
    {
        get => _gpuRecoveryKeyConfirmed;
        // The five preflight checkboxes all go through SetGpuConfirmation, with their own name
        // passed for notification.
        set => SetGpuConfirmation(ref _gpuRecoveryKeyConfirmed, value, nameof(GpuRecoveryKeyConfirmed));
    }
    public bool GpuPasswordConfirmed
    {
        get => _gpuPasswordConfirmed;
        set => SetGpuConfirmation(ref _gpuPasswordConfirmed, value, nameof(GpuPasswordConfirmed));
    }
    public bool GpuDriverDownloadedConfirmed
    {
        get => _gpuDriverDownloadedConfirmed;
        set => SetGpuConfirmation(ref _gpuDriverDownloadedConfirmed, value, nameof(GpuDriverDownloadedConfirmed));
    }
    public bool GpuStablePowerConfirmed
    {
        get => _gpuStablePowerConfirmed;
        set => SetGpuConfirmation(ref _gpuStablePowerConfirmed, value, nameof(GpuStablePowerConfirmed));
    }
    public bool GpuOfflinePlanConfirmed
    {
        get => _gpuOfflinePlanConfirmed;
        set => SetGpuConfirmation(ref _gpuOfflinePlanConfirmed, value, nameof(GpuOfflinePlanConfirmed));
    }
    public bool GpuDduCompletedConfirmed
    {
        get => _gpuDduCompletedConfirmed;
        set
        {
            // Setting true before MOLDS has recorded a DDU launch time is refused. The field stays
            // unchanged, a status message is set, and PropertyChanged is raised anyway so a bound
            // checkbox flips back to unchecked. Setting false is always passed through.
            if (value && _gpuDduLaunchedUtc is null)
            {
                GpuLabOperationStatus = "DDU completion cannot be confirmed before MOLDS launches the verified DDU package.";
                OnPropertyChanged(nameof(GpuDduCompletedConfirmed));
                return;
            }

            SetGpuConfirmation(ref _gpuDduCompletedConfirmed, value, nameof(GpuDduCompletedConfirmed));
        }
    }
    public bool GpuDriverInstallCompletedConfirmed
    {
        get => _gpuDriverInstallCompletedConfirmed;
        set
        {
            // Follows the same rule as DDU completion, keyed on the NVCleanstall launch time, so
            // an install cannot be confirmed before MOLDS launches the installer.
            if (value && _gpuNvCleanstallLaunchedUtc is null)
            {
                GpuLabOperationStatus = "Driver installation cannot be confirmed before MOLDS launches the verified NVCleanstall package.";
                OnPropertyChanged(nameof(GpuDriverInstallCompletedConfirmed));
                return;
            }

            SetGpuConfirmation(ref _gpuDriverInstallCompletedConfirmed, value, nameof(GpuDriverInstallCompletedConfirmed));
        }
    }
    /// <summary>
    /// The checks run from the latest step back to the earliest, so the most advanced step wins. If
    /// both DDU and the driver install are confirmed, the label shows the driver install stage.
    /// </summary>
    public string GpuWorkflowStageLabel => GpuDriverInstallCompletedConfirmed
        ? "Driver installed · rescan and complete post-install validation"
        : GpuDduCompletedConfirmed
            ? "DDU confirmed · ready for verified NVCleanstall"
            : _gpuDduLaunchedUtc is not null
                ? "DDU launched · waiting for clean/restart confirmation"
                : HasGpuPreflightConfirmation
                    ? "Preflight confirmed · ready for verified DDU"
                    : "Preparation and confirmations required";
    /// <summary>
    /// All five checkboxes and an existing bundle directory are required. Directory.Exists is
    /// checked on each evaluation, so deleting the bundle folder makes this false again. The DDU
    /// and driver install confirmations are not part of it.
    /// </summary>
    public bool HasGpuPreflightConfirmation => GpuRecoveryKeyConfirmed
        && GpuPasswordConfirmed
        && GpuDriverDownloadedConfirmed
        && GpuStablePowerConfirmed
        && GpuOfflinePlanConfirmed
        && !string.IsNullOrWhiteSpace(GpuRecoveryBundlePath)
        && Directory.Exists(GpuRecoveryBundlePath);
    /// <summary>
    /// Every command property is assigned in InitializeGpuLab and holds null until then, despite
    /// the null-forgiving initializer.
    /// </summary>
    public ICommand DownloadGpuToolCommand { get; private set; } = null!;
    public ICommand LaunchGpuToolCommand { get; private set; } = null!;
    public ICommand PrepareGpuRecoveryBundleCommand { get; private set; } = null!;
    public ICommand OpenGpuRecoveryBundleCommand { get; private set; } = null!;
    public ICommand OpenGpuResourceCommand { get; private set; } = null!;
    public ICommand OpenGpuToolsDirectoryCommand { get; private set; } = null!;
    public ICommand OpenMoldsUsefulProgramCommand { get; private set; } = null!;
    public ICommand ResetGpuWorkflowCommand { get; private set; } = null!;
    public ICommand ToggleGpuOptimizationCommand { get; private set; } = null!;
    public ICommand RefreshGpuOptimizationsCommand { get; private set; } = null!;
    public ICommand ConfirmGpuOptimizationCommand { get; private set; } = null!;
    public ICommand CancelGpuOptimizationCommand { get; private set; } = null!;
    public ICommand OpenGpuOptimizationDetailsCommand { get; private set; } = null!;
    public ICommand CloseGpuOptimizationDetailsCommand { get; private set; } = null!;
    public ICommand OpenAdvancedNvidiaInstallerCommand { get; private set; } = null!;
    public ICommand ConfirmAdvancedNvidiaInstallerCommand { get; private set; } = null!;
    public ICommand CancelAdvancedNvidiaInstallerCommand { get; private set; } = null!;
    public ICommand OpenDduToolCommand { get; private set; } = null!;
    public ICommand ConfirmDduToolCommand { get; private set; } = null!;
    public ICommand CancelDduToolCommand { get; private set; } = null!;

    public ICommand ReviewApplySmartNvidiaProfileCommand { get; private set; } = null!;
    public ICommand ReviewRestoreOriginalNvidiaProfileCommand { get; private set; } = null!;
    public ICommand ConfirmNvidiaProfileActionCommand { get; private set; } = null!;
    public ICommand CancelNvidiaProfileActionCommand { get; private set; } = null!;
    public ICommand RefreshNvidiaProfileStateCommand { get; private set; } = null!;

    /// <summary>
    /// Must run once before the GPU Lab page is used. It stores the contract, settles the NVIDIA
    /// detection state, builds the optimization cards with their filtered and grouped view, and
    /// assigns every GPU command.
    /// </summary>
    private void InitializeGpuLab(GpuLabContract contract)
    {
        GpuLab = contract;
        if (!HasNvidiaGpu)
        {
            // With no NVIDIA GPU, detection is replaced by the Smart part of the unavailable
            // result before the first projection, so profile actions are judged against an
            // explicit unavailable state.
            _nvidiaProfileDetection = NvidiaFirstReleaseProfileSurfaceResult.NvidiaUnavailable().Smart;
        }
        ProjectNvidiaProfileUiState();
        GpuOptimizationCards = new ObservableCollection<GpuOptimizationCardViewModel>(
            WindowsNvidiaOptimizationService.Definitions.Select(definition => new GpuOptimizationCardViewModel(definition)));
        // The view wraps the same collection, so its filter and grouping apply to the live cards.
        // Grouping uses each card's AdamSectionLabel.
        var optimizationView = new System.Windows.Data.ListCollectionView(GpuOptimizationCards);
        optimizationView.Filter = FilterGpuOptimization;
        GpuOptimizationCardsView = optimizationView;
        GpuOptimizationCardsView.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(GpuOptimizationCardViewModel.AdamSectionLabel)));
        GpuOptimizationFilterOptions = [
            new SelectionOptionViewModel("all", "All settings", IconGlyph: "\uE8D4"),
            new SelectionOptionViewModel("safe", "Recommended", IconGlyph: "\uE8D4"),
            new SelectionOptionViewModel("adaptive", "Optional", IconGlyph: "\uE8D4"),
            new SelectionOptionViewModel("diagnostic", "Diagnostics", IconGlyph: "\uE8D4"),
            new SelectionOptionViewModel("experimental", "Advanced", IconGlyph: "\uE8D4"),
            new SelectionOptionViewModel("critical", "Critical warnings", IconGlyph: "\uE8D4"),
            new SelectionOptionViewModel("active", "Optimized", IconGlyph: "\uE8D4")
        ];
        GpuOptimizationSortOptions = [
            new SelectionOptionViewModel("default", "Sort", IconGlyph: "\uE8D4"),
            new SelectionOptionViewModel("name", "Name A-Z", IconGlyph: "\uE8D4"),
            new SelectionOptionViewModel("risk", "Risk high-low", IconGlyph: "\uE8D4"),
            new SelectionOptionViewModel("class", "Class", IconGlyph: "\uE8D4")
        ];
        // The defaults are written to the backing fields rather than through the properties, so
        // the first options ("all" and "default") are selected and the sort is then applied once
        // explicitly.
        _selectedGpuOptimizationFilter = GpuOptimizationFilterOptions[0];
        _selectedGpuOptimizationSort = GpuOptimizationSortOptions[0];
        ApplyGpuOptimizationSort();

        // Download and launch both receive the raw command parameter, which GetGpuToolId converts
        // before the tool is acted on.
        DownloadGpuToolCommand = new RelayCommand(parameter => DownloadGpuToolAsync(GetGpuToolId(parameter)), parameter => CanDownloadGpuTool(parameter));
        LaunchGpuToolCommand = new RelayCommand(parameter => LaunchGpuToolAsync(GetGpuToolId(parameter)), parameter => CanLaunchGpuTool(parameter));
        PrepareGpuRecoveryBundleCommand = new RelayCommand(
            _ => PrepareGpuRecoveryBundleAsync(),
            _ => !IsGpuToolBusy && GpuLab.CanPrepareReinstall && _currentSystemProfile is not null);
        OpenGpuRecoveryBundleCommand = new RelayCommand(
            _ => WindowsGpuRecoveryBundleService.OpenDirectory(GpuRecoveryBundlePath),
            _ => !string.IsNullOrWhiteSpace(GpuRecoveryBundlePath) && Directory.Exists(GpuRecoveryBundlePath));
        OpenGpuResourceCommand = new RelayCommand(OpenGpuResource, CanOpenGpuResource);
        OpenGpuToolsDirectoryCommand = new RelayCommand(_ => _gpuToolService.OpenToolsDirectory());
        OpenMoldsUsefulProgramCommand = new RelayCommand(OpenMoldsUsefulProgram, CanOpenMoldsUsefulProgram);
        // This handler on the view model's own PropertyChanged refreshes the useful program copies
        // each time that page becomes active. Each call of this method adds another handler.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsUsefulProgramsPage) && IsUsefulProgramsPage)
            {
                RefreshUsefulProgramCopies();
            }
        };
        ResetGpuWorkflowCommand = new RelayCommand(_ => ResetGpuWorkflowAsync(), _ => !IsGpuToolBusy);
        ToggleGpuOptimizationCommand = new RelayCommand(parameter => RequestGpuOptimization(parameter as GpuOptimizationCardViewModel));
        ConfirmGpuOptimizationCommand = new RelayCommand(
            _ => ConfirmGpuOptimizationAsync(),
            _ => IsGpuOptimizationConfirmationOpen
                && _pendingGpuOptimization is not null
                && GpuOptimizationConfirmationText.Equals("APPLY", StringComparison.Ordinal));
        CancelGpuOptimizationCommand = new RelayCommand(_ =>
            {
                CloseGpuOptimizationConfirmation();
            },
            _ => IsGpuOptimizationConfirmationOpen && !IsGpuToolBusy);
        // Details can open only for a card parameter, and only while no tool work, optimization
        // confirmation or warning dialog is active.
        OpenGpuOptimizationDetailsCommand = new RelayCommand(
            parameter => OpenGpuOptimizationDetails(parameter as GpuOptimizationCardViewModel),
            parameter => parameter is GpuOptimizationCardViewModel
                && !IsGpuToolBusy
                && !IsGpuOptimizationConfirmationOpen
                && !IsGpuDriverWarningOpen
                && !IsGpuDduWarningOpen);
        CloseGpuOptimizationDetailsCommand = new RelayCommand(
            _ => CloseGpuOptimizationDetails(),
            _ => IsGpuOptimizationDetailsOpen);
        RefreshGpuOptimizationsCommand = new RelayCommand(
            _ => RefreshGpuOptimizationsAsync(),
            _ => !IsGpuToolBusy);
        OpenAdvancedNvidiaInstallerCommand = new RelayCommand(_ =>
            {
                // Opening the installer warning closes the details panel and the DDU warning, so
                // at most one of the two warnings is open. The DDU command below mirrors this.
                CloseGpuOptimizationDetails();
                IsGpuDduWarningOpen = false;
                IsGpuDriverWarningOpen = true;
            },
            _ => HasNvidiaGpu
                && !IsGpuToolBusy
                && !IsNvidiaProfileOperationBusy
                && !IsNvidiaProfileActionConfirmationOpen
                && !IsGpuDriverWarningOpen
                && !IsGpuDduWarningOpen
                && !IsGpuOptimizationConfirmationOpen);
        // Launching requires the warning to still be open and the NVIDIA profile surface to be
        // idle and unconfirmed, so a profile apply or restore cannot overlap a driver install.
        ConfirmAdvancedNvidiaInstallerCommand = new RelayCommand(
            _ => AcquireAndLaunchNvCleanstallAsync(),
            _ => IsGpuDriverWarningOpen
                && HasNvidiaGpu
                && !IsGpuToolBusy
                && !IsNvidiaProfileOperationBusy
                && !IsNvidiaProfileActionConfirmationOpen);
        CancelAdvancedNvidiaInstallerCommand = new RelayCommand(_ =>
            {
                IsGpuDriverWarningOpen = false;
            },
            _ => IsGpuDriverWarningOpen && !IsGpuToolBusy);
        OpenDduToolCommand = new RelayCommand(_ =>
            {
                CloseGpuOptimizationDetails();
                IsGpuDriverWarningOpen = false;
                IsGpuDduWarningOpen = true;
            },
            _ => HasNvidiaGpu
                && !IsGpuToolBusy
                && !IsNvidiaProfileOperationBusy
                && !IsNvidiaProfileActionConfirmationOpen
                && !IsGpuDduWarningOpen
                && !IsGpuDriverWarningOpen
                && !IsGpuOptimizationConfirmationOpen);
        ConfirmDduToolCommand = new RelayCommand(
            _ => AcquireAndLaunchDduAsync(),
            _ => IsGpuDduWarningOpen
                && HasNvidiaGpu
                && !IsGpuToolBusy
                && !IsNvidiaProfileOperationBusy
                && !IsNvidiaProfileActionConfirmationOpen);
        CancelDduToolCommand = new RelayCommand(_ =>
            {
                IsGpuDduWarningOpen = false;
            },
            _ => IsGpuDduWarningOpen && !IsGpuToolBusy);
        ReviewApplySmartNvidiaProfileCommand = new RelayCommand(
            _ => OpenNvidiaProfileAction(NvidiaProfileUiPendingAction.ApplySmart),
            _ => CanReviewNvidiaProfileAction(NvidiaProfileUiPendingAction.ApplySmart));
        // Assigned here alongside the profile commands, with its enablement taken entirely from
        // IsNvidiaMaximumEnabled.
        RequestNvidiaMaximumCommand = new RelayCommand(
            _ => RequestNvidiaMaximum(),
            _ => IsNvidiaMaximumEnabled);
        ReviewRestoreOriginalNvidiaProfileCommand = new RelayCommand(
            _ => OpenNvidiaProfileAction(NvidiaProfileUiPendingAction.RestoreOriginal),
            _ => CanReviewNvidiaProfileAction(NvidiaProfileUiPendingAction.RestoreOriginal));
        ConfirmNvidiaProfileActionCommand = new RelayCommand(
            _ => ConfirmNvidiaProfileActionAsync(),
            _ => CanConfirmNvidiaProfileAction());
        CancelNvidiaProfileActionCommand = new RelayCommand(
            _ => CloseNvidiaProfileAction(),
            _ => IsNvidiaProfileActionConfirmationOpen && !IsNvidiaProfileOperationBusy);
        // Passes true for a user-triggered refresh. The background refresh path passes false.
        RefreshNvidiaProfileStateCommand = new RelayCommand(
            _ => RefreshNvidiaProfileStatusAsync(true),
            _ => IsGpuLabSelected
                && !IsNvidiaProfileOperationBusy
                && !IsGpuToolBusy
                && !IsNvidiaProfileActionConfirmationOpen);
    }

    /// <summary>
    /// Clears both freshness flags and resets detection to its initial state, so the next GPU Lab
    /// selection re-reads everything. The null check allows this to run before any UI state has
    /// been projected, in which case only the flags and detection change.
    /// </summary>
    private void InvalidateGpuRuntimeFreshness()
    {
        _isGpuRuntimeFresh = false;
        _isNvidiaProfileStatusFresh = false;
        _nvidiaProfileDetection = CreateInitialNvidiaProfileDetection();
        SetMoldsNvidiaCardDetectionFresh(false);
        if (_nvidiaProfileUiState is not null)
        {
            ProjectNvidiaProfileUiState();
            RaiseGpuCommandStates();
        }
    }

    private void QueueGpuLabRuntimeRefreshIfNeeded()
    {
        // Does nothing unless the GPU Lab is the selected section, so hidden pages trigger no
        // hardware reads.
        if (!IsGpuLabSelected)
        {
            return;
        }

        if (!_isGpuRuntimeFresh)
        {
            // Both refreshes start fire-and-forget and independently, so a slow profile inspection
            // does not delay the runtime refresh. Each catches its own expected exceptions.
            _ = EnsureGpuLabRuntimeFreshAsync();
        }

        if (!_isNvidiaProfileStatusFresh)
        {
            _ = EnsureGpuLabNvidiaProfileStatusFreshAsync();
        }
    }

    private async System.Threading.Tasks.Task EnsureGpuLabRuntimeFreshAsync()
    {
        // A fresh hit is recorded only when the state is already fresh, not when the page is
        // merely unselected.
        if (_isGpuRuntimeFresh || !IsGpuLabSelected)
        {
            if (_isGpuRuntimeFresh)
            {
                _ = _onDemandDiagnostics.RecordFreshHitAsync(
                    "Hardware.GPU.Core",
                    "SectionSelection");
            }
            return;
        }
        // Tries the gate with a zero timeout. If another refresh holds it, this call returns at
        // once and records nothing.
        if (!await _gpuRuntimeRefreshGate.WaitAsync(0))
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        var outcome = "Completed";
        try
        {
            // Checks again after acquiring the gate, because a refresh holding the gate may have
            // finished in between. This return still runs the finally block, so the hit is logged
            // and the gate is released.
            if (_isGpuRuntimeFresh)
            {
                outcome = "FreshHit";
                return;
            }

            GpuLabOperationStatus = "Refreshing current GPU runtime state";
            await RefreshGpuLabRuntimeAsync();
            // The flag is set only after a successful refresh. On a caught exception it stays
            // false, so the next selection retries.
            _isGpuRuntimeFresh = true;
            // The final message depends on whether the parallel profile status refresh has already
            // completed.
            GpuLabOperationStatus = _isNvidiaProfileStatusFresh
                ? "GPU runtime state is current"
                : "GPU runtime ready · NVIDIA profile status is loading in background";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException or CryptographicException)
        {
            outcome = $"Failed:{exception.GetType().Name}";
            GpuLabOperationStatus = $"GPU runtime refresh was incomplete ({exception.GetType().Name}). Retry from this page.";
        }
        finally
        {
            stopwatch.Stop();
            // The diagnostics call is fire-and-forget, and its single stage time equals the total
            // elapsed time.
            _ = _onDemandDiagnostics.RecordAsync(
                "Hardware.GPU.Core",
                "SectionSelection",
                stopwatch.ElapsedMilliseconds,
                outcome,
                SharedAttempt: outcome is "FreshHit" or "SharedFreshHit",
                StageMilliseconds: new Dictionary<string, long>(StringComparer.Ordinal)
                {
                    ["WorkflowToolsAndOptimizations"] = stopwatch.ElapsedMilliseconds
                });
            // Released in finally after the diagnostics call, so early returns and failures both
            // free the gate before GPU Lab properties are re-raised.
            _gpuRuntimeRefreshGate.Release();
            RaiseGpuLabProperties();
        }
    }

    private async System.Threading.Tasks.Task EnsureGpuLabNvidiaProfileStatusFreshAsync()
    {
        // Uses the same fresh-check, zero-wait gate and re-check pattern as the runtime refresh,
        // with its own gate and flag.
        if (_isNvidiaProfileStatusFresh || !IsGpuLabSelected)
        {
            if (_isNvidiaProfileStatusFresh)
            {
                _ = _onDemandDiagnostics.RecordFreshHitAsync(
                    "Hardware.GPU.NvidiaProfiles",
                    "SectionSelection");
            }
            return;
        }
        if (!await _nvidiaProfileStatusRefreshGate.WaitAsync(0))
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        var outcome = "Completed";
        try
        {
            if (_isNvidiaProfileStatusFresh)
            {
                outcome = "FreshHit";
                return;
            }

            GpuLabOperationStatus = "Checking NVIDIA profile state in the background.";
            // Passes false for a background check. A false result is recorded as SharedFreshHit,
            // and the UI state is projected in either case.
            if (!await RefreshNvidiaProfileStatusAsync(false))
            {
                outcome = "SharedFreshHit";
            }
            ProjectNvidiaProfileUiState();
            // The status message is overwritten only when the runtime side is also fresh;
            // otherwise the background-check message remains.
            if (_isGpuRuntimeFresh)
            {
                GpuLabOperationStatus = "GPU runtime state is current";
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException or CryptographicException)
        {
            outcome = $"Failed:{exception.GetType().Name}";
            // On failure, detection is reset to its initial state and projected again, so no
            // profile action can rest on a partial read.
            _nvidiaProfileDetection = CreateInitialNvidiaProfileDetection();
            ProjectNvidiaProfileUiState();
            GpuLabOperationStatus = "Read-only NVIDIA profile detection was incomplete. No profile action is authorized.";
        }
        finally
        {
            stopwatch.Stop();
            _ = _onDemandDiagnostics.RecordAsync(
                "Hardware.GPU.NvidiaProfiles",
                "SectionSelection",
                stopwatch.ElapsedMilliseconds,
                outcome,
                SharedAttempt: string.Equals(outcome, "FreshHit", StringComparison.Ordinal),
                StageMilliseconds: new Dictionary<string, long>(StringComparer.Ordinal)
                {
                    ["NvapiDrsProfileInspection"] = stopwatch.ElapsedMilliseconds
                });
            // The gate is freed in finally, so a later selection can retry after a failed
            // inspection.
            _nvidiaProfileStatusRefreshGate.Release();
            RaiseGpuLabProperties();
        }
    }
}
