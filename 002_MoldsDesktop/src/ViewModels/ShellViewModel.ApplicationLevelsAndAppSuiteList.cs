/*
 * Supplies the Settings page's security and licence text, the level selector that precedes an
 * application optimization, and the Applications page's suite list with its filter, search,
 * activity count and confirmation text. A card opens the selector, the Select command records a
 * level, and Continue closes the selector and passes the card to the general safe-action flow.
 * Cancel instead drops every pending value. The selector state is held in four fields: the pending
 * card, the remembered id, the level and the review-only flag. After any of them changes,
 * RaiseApplicationOptimizationLevelProperties must run, because every dependent property is
 * computed from them and raises nothing itself. The suite list, its view and the snapshot of
 * visible keys are each built on first read and refreshed together after that.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Molds.Application.Presentation;
using Molds.Application.Licensing;
using Molds.Application.Storage;
using Molds.Core.Contracts;
using Molds.Platform.Windows.Security;
using Molds.Platform.Windows.Apps;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The status is fetched once and cached in _securityStatus. Every security label below is
    /// therefore derived from that first result for the life of this view model.
    /// </summary>
    public MoldsSecurityStatus SecurityStatus =>
        _securityStatus ??= MoldsSecurityShield.GetStatus();

    public string SecurityShieldTitle => "Security & Integrity Shield";

    /// <summary>
    /// Only Verified and Unverifiable get their own wording. Every other integrity value, including
    /// any added later, shows the failure text.
    /// </summary>
    public string SecurityStatusLabel => SecurityStatus.ReleaseIntegrity switch
    {
        MoldsReleaseIntegrity.Verified => "Verified & Protected",
        MoldsReleaseIntegrity.Unverifiable => "Verifying integrity",
        _ => "Integrity check failed",
    };

    public bool IsSecurityVerified => SecurityStatus.IntegrityVerified;

    public string SecurityShieldSubtitle =>
        "Checks selected installation files against the signed MOLDS release manifest.";

    public string SecurityShieldDetail
    {
        get
        {
            // The default arm covers every value not listed, so an unknown result reads as
            // unreadable release files rather than as a pass.
            string release = SecurityStatus.ReleaseIntegrity switch
            {
                MoldsReleaseIntegrity.Verified => "The checked files on disk match the signed manifest.",
                MoldsReleaseIntegrity.Unverifiable => "This build has no release verification key.",
                MoldsReleaseIntegrity.MissingManifest => "The release manifest or its signature is missing.",
                MoldsReleaseIntegrity.InvalidManifest => "The release manifest or its signature is invalid.",
                MoldsReleaseIntegrity.TamperedFile => "A file is missing or differs from the signed release.",
                _ => "The release files could not be read.",
            };
            // The debugger note starts with a space so it reads as a second sentence. When no
            // debugger is attached, an empty string is appended and the release text stands alone.
            return release + (SecurityStatus.DebuggerAttached
                ? " A debugger is attached to this session."
                : string.Empty);
        }
    }

    public string LicensingRowTitle => "Licensing, HWID & Profile Vault";

    public string LicensingRowSubtitle
    {
        get
        {
            // Any tier other than Free, Premium or Elite alike, counts as licensed here, which
            // matches IsLicensingActive.
            if (EffectiveTier != MoldsTier.Free)
            {
                return "Bound to this PC (HWID Verified) · Anti-Sharing Protection Active · Profile Vault ready";
            }
            return "No licence is linked on this PC · activate a Premium or Elite key in Account. Anti-sharing protection covers every key.";
        }
    }

    public string LicensingStatusLabel
    {
        get
        {
            // This compares the underlying numeric values of the two tiers. When the effective
            // tier's value is lower than the account's licensed tier, each label gains "Preview"
            // instead of "Active".
            bool preview = (int)EffectiveTier < (int)Account.LicensedTier;
            return EffectiveTier switch
            {
                MoldsTier.Premium => preview ? "MOLDS Premium · Preview" : "MOLDS Premium · Active",
                MoldsTier.Elite => preview ? "MOLDS Elite · Preview" : "MOLDS Elite · Active",
                _ => preview ? "MOLDS Free · Preview" : "MOLDS Free",
            };
        }
    }

    public bool IsLicensingActive => EffectiveTier != MoldsTier.Free;

    /// <summary>
    /// LicensingRowSubtitle, LicensingBadge, LicensingStatusLabel and IsLicensingActive are all
    /// computed from EffectiveTier and raise no change of their own, so a tier change reaches the
    /// bound text only when this runs. The names are plain strings, so renaming one of those
    /// properties without updating this list leaves its binding stale.
    /// </summary>
    private void RaiseSettingsLicenceProperties()
    {
        foreach (var name in new[] { "LicensingRowSubtitle", "LicensingBadge", "LicensingStatusLabel", "IsLicensingActive" })
        {
            OnPropertyChanged(name);
        }
    }

    public string LicensingBadge => EffectiveTier switch
    {
        MoldsTier.Premium => "PREMIUM ACTIVE",
        MoldsTier.Elite => "ELITE ACTIVE",
        _ => "FREE",
    };

    public string AboutVersionLabel =>
        "v0.85 Release · Windows 10 & 11 x64";

    /// <summary>
    /// The command is built on first read and cached in its field, so every binding shares one
    /// instance.
    /// </summary>
    public ICommand OpenAccountFromSettingsCommand =>
        _openAccountFromSettingsCommand ??= new RelayCommand(_ => OpenWorkspace("Account"));

    /// <summary>
    /// Records the consumer-level choice without selecting rows or changing
    /// the scope shown before Apply.
    /// </summary>
    public ICommand SelectApplicationOptimizationLevelCommand { get; private set; } = null!;

    /// <summary>
    /// Continues from the second step at the single governed action boundary.
    /// </summary>
    public ICommand ContinueApplicationOptimizationLevelCommand { get; private set; } = null!;

    /// <summary>
    /// Leaves the application untouched and removes the pending selection.
    /// </summary>
    public ICommand CancelApplicationOptimizationLevelCommand { get; private set; } = null!;

    /// <summary>
    /// Displays the OBS group's fail-closed gates without making them eligible.
    /// </summary>
    public ICommand OpenObsConfigurationReviewCommand { get; private set; } = null!;

    /// <summary>
    /// The entry point appears only while an OBS review object exists and the selected card's id is
    /// the OBS optimization id, compared without regard to case.
    /// </summary>
    public bool ShowsObsConfigurationReviewEntry =>
        ObsConfigurationReview is not null &&
        string.Equals(
            SelectedCard?.Id,
            "apps.optimize-obs",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike the entry, this checks CurrentApplicationOptimizationId, so the review panel follows
    /// the card pending in the selector rather than the card selected in the list.
    /// </summary>
    public bool ShowsObsConfigurationReview =>
        ObsConfigurationReview is not null &&
        string.Equals(
            CurrentApplicationOptimizationId,
            "apps.optimize-obs",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Must run before any binding reads the four level commands, because those properties start as
    /// null.
    /// </summary>
    private void InitializeApplicationOptimizationLevelCommands()
    {
        OpenObsConfigurationReviewCommand = new RelayCommand(
            _ =>
            {
                // The gate is checked again at execution time because a CanExecute result can be
                // stale by the time the command is invoked.
                if (!CanOpenObsConfigurationReview() || SelectedCard is not { } card)
                {
                    return;
                }

                // reviewOnly puts the selector in read-only mode, which the Continue command's
                // CanExecute then refuses.
                OpenApplicationOptimizationLevelSelector(card, reviewOnly: true);
            },
            _ => CanOpenObsConfigurationReview());

        // The command parameter is expected to be the level name as a string;
        // SelectApplicationOptimizationLevel ignores anything else.
        SelectApplicationOptimizationLevelCommand = new RelayCommand(
            SelectApplicationOptimizationLevel,
            _ => IsApplicationOptimizationLevelSelectorOpen && !IsGeneralActionBusy);

        // Continue needs an open selector, a pending card, a session that is not review-only and
        // no busy action. Any one missing keeps it disabled.
        ContinueApplicationOptimizationLevelCommand = new RelayCommand(
            _ => ContinueApplicationOptimizationLevel(),
            _ => IsApplicationOptimizationLevelSelectorOpen &&
                 _pendingApplicationOptimizationCard is not null &&
                 !_isApplicationOptimizationReviewOnly &&
                 !IsGeneralActionBusy);

        CancelApplicationOptimizationLevelCommand = new RelayCommand(
            _ => ClearApplicationOptimizationLevelSelector(),
            _ => IsApplicationOptimizationLevelSelectorOpen && !IsGeneralActionBusy);
    }

    /// <summary>
    /// The read-only review opens only from an open details panel on the OBS card. Every condition
    /// must hold: no other confirmation, selector, overlay, benchmark, consent dialog or Game Mode
    /// activity may be open or running.
    /// </summary>
    private bool CanOpenObsConfigurationReview() =>
        ShowsObsConfigurationReviewEntry &&
        IsDetailsOpen &&
        !IsGeneralActionBusy &&
        !IsGeneralActionConfirmationOpen &&
        !IsApplicationOptimizationLevelSelectorOpen &&
        !IsGeneralRestoreConfirmationOpen &&
        !IsExecutionOverlayOpen &&
        !IsLiveBenchmarkRunning &&
        !IsBenchmarkConsentOpen &&
        !IsGameModeSetupBusy &&
        !IsGameModeProcessSessionRunning &&
        !IsGameModePresetBenchmarkActive &&
        !IsGameModeCompatibilityCheckRunning &&
        !IsGameModeFrameTelemetryRunning;

    public bool IsApplicationOptimizationReviewOnly => _isApplicationOptimizationReviewOnly;

    public bool ShowsApplicationOptimizationForwardReview =>
        !_isApplicationOptimizationReviewOnly;

    /// <summary>
    /// Review-only mode states that no Apply is possible. The normal mode warns that the chosen
    /// level is checked again before anything changes.
    /// </summary>
    public string ApplicationOptimizationReviewNotice =>
        _isApplicationOptimizationReviewOnly
            ? "Read-only review. OBS changes remain unavailable; no Apply is admitted here."
            : "The chosen level is checked again before anything changes.";

    public bool IsApplicationOptimizationLevelSelectorOpen
    {
        get => _isApplicationOptimizationLevelSelectorOpen;
        private set
        {
            // SetProperty returns true only when the value actually changes. That means the side
            // effects below run once for each open or close, not on every assignment.
            if (SetProperty(ref _isApplicationOptimizationLevelSelectorOpen, value))
            {
                // CanCloseApplication depends on whether the selector is open, so its binding is
                // refreshed here.
                OnPropertyChanged(nameof(CanCloseApplication));
                // Closing the selector invalidates any OBS review already computed, so a stale
                // review is not shown the next time it opens.
                if (!value)
                {
                    ObsConfigurationReview?.Invalidate();
                }
                // Other general-action commands consult this flag, so their enabled state is
                // refreshed on each transition.
                RaiseGeneralSafeActionCommandStates();
            }
        }
    }

    public string ApplicationOptimizationSelectorTitle =>
        _pendingApplicationOptimizationCard?.DisplayTitle ?? "Application optimization";

    /// <summary>
    /// A level outside the three defined values falls back to BALANCED, matching the default the
    /// selector starts from. The colour property below falls back the same way.
    /// </summary>
    public string SelectedApplicationOptimizationLevelLabel =>
        _selectedApplicationOptimizationLevel switch
        {
            ApplicationOptimizationLevel.Balanced => "BALANCED",
            ApplicationOptimizationLevel.Aggressive => "AGGRESSIVE",
            ApplicationOptimizationLevel.Maximum => "MAXIMUM",
            _ => "BALANCED",
        };

    public string SelectedApplicationOptimizationLevelColor =>
        _selectedApplicationOptimizationLevel switch
        {
            ApplicationOptimizationLevel.Balanced => "#51D88A",
            ApplicationOptimizationLevel.Aggressive => "#F5C15D",
            ApplicationOptimizationLevel.Maximum => "#FF657A",
            _ => "#51D88A",
        };

    /// <summary>
    /// With no current id, generic wording is shown. Otherwise the catalog supplies text for that
    /// id and the chosen level.
    /// </summary>
    public string SelectedApplicationOptimizationLevelSummary =>
        CurrentApplicationOptimizationId is null
            ? "Only audited targets detected for this application are included."
            : WindowsApplicationOptimizationCatalog.GetLevelSummary(
                CurrentApplicationOptimizationId,
                _selectedApplicationOptimizationLevel);

    public string ApplicationOptimizationMaximumWarning =>
        CurrentApplicationOptimizationId is null
            ? "Application features can stop until exact restore."
            : WindowsApplicationOptimizationCatalog.GetMaximumWarning(CurrentApplicationOptimizationId);

    public string SelectedApplicationOptimizationLevelImpact =>
        CurrentApplicationOptimizationId is null
            ? "Only audited targets detected for this application are included."
            : WindowsApplicationOptimizationCatalog.GetLevelImpact(
                CurrentApplicationOptimizationId,
                _selectedApplicationOptimizationLevel);

    public bool IsBalancedApplicationOptimizationSelected =>
        _selectedApplicationOptimizationLevel == ApplicationOptimizationLevel.Balanced;

    public bool IsAggressiveApplicationOptimizationSelected =>
        _selectedApplicationOptimizationLevel == ApplicationOptimizationLevel.Aggressive;

    public bool IsMaximumApplicationOptimizationSelected =>
        _selectedApplicationOptimizationLevel == ApplicationOptimizationLevel.Maximum;

    public bool ShowsApplicationOptimizationCriticalWarning =>
        _selectedApplicationOptimizationLevel == ApplicationOptimizationLevel.Maximum;

    /// <summary>
    /// The badge changes only while the pending general action is an application optimization.
    /// Aggressive shows as ADVANCED and Maximum as CRITICAL, not under their level names.
    /// </summary>
    public string GeneralActionSafetyBadgeLabel =>
        IsPendingApplicationOptimization
            ? GetApplicationOptimizationReviewBadge(_selectedApplicationOptimizationLevel)
            : "SAFE · REVERSIBLE";

    public string GeneralActionSafetyBadgeColor =>
        IsPendingApplicationOptimization
            ? SelectedApplicationOptimizationLevelColor
            : "#51D88A";

    public string GeneralActionBoundaryNotice =>
        IsPendingApplicationOptimization
            ? GetApplicationOptimizationReviewBoundary(
                CurrentApplicationOptimizationId,
                _selectedApplicationOptimizationLevel)
            : "Only this one action and its documented preference set will be changed. No Apply all, driver, BCD, power-plan, or forced reboot action is included.";

    /// <summary>
    /// Any value outside the three defined levels gets the UNAVAILABLE label instead of falling
    /// back to Balanced.
    /// </summary>
    private static string GetApplicationOptimizationReviewBadge(
        ApplicationOptimizationLevel level) =>
        level switch
        {
            ApplicationOptimizationLevel.Balanced => "BALANCED",
            ApplicationOptimizationLevel.Aggressive => "ADVANCED",
            ApplicationOptimizationLevel.Maximum => "CRITICAL",
            _ => "APPLICATION · UNAVAILABLE",
        };

    /// <summary>
    /// A null id reaches the catalog as an empty string. The fixed text that follows begins with ".
    /// ", so the declared scope is joined as the first sentence of the notice.
    /// </summary>
    private static string GetApplicationOptimizationReviewBoundary(
        string? id,
        ApplicationOptimizationLevel level) =>
        WindowsApplicationOptimizationCatalog.GetDeclaredScope(
            id ?? string.Empty,
            level) +
        ". Changes require a fresh check of the selected files and settings. " +
        "Recovery is limited to backed-up targets; it cannot recover closed sessions or unsaved work.";

    /// <summary>
    /// True only when a general action is pending and the catalog recognises its card id as an
    /// application optimization.
    /// </summary>
    private bool IsPendingApplicationOptimization =>
        _pendingGeneralActionCard is not null &&
        IsApplicationOptimizationId(_pendingGeneralActionCard.Id);

    /// <summary>
    /// The card pending in the selector wins, then the pending general action card, then the
    /// remembered id. Continue clears the selector card but keeps the remembered id, so the labels
    /// still resolve after the selector closes.
    /// </summary>
    private string? CurrentApplicationOptimizationId =>
        _pendingApplicationOptimizationCard?.Id ??
        _pendingGeneralActionCard?.Id ??
        _selectedApplicationOptimizationId;

    /// <summary>
    /// Blank or whitespace ids are rejected before the catalog is consulted.
    /// </summary>
    private static bool IsApplicationOptimizationId(string? id) =>
        !string.IsNullOrWhiteSpace(id) &&
        WindowsApplicationOptimizationCatalog.IsApplicationOptimizationId(id);

    /// <summary>
    /// Admits only the explicit option. The OBS preview is never the first
    /// visible boundary for a general application-optimization card.
    /// </summary>
    private void OpenApplicationOptimizationLevelSelector(
        TweakCardViewModel card,
        bool reviewOnly = false)
    {
        // The previous review state is reset first so nothing from an earlier card carries into
        // this one.
        ObsConfigurationReview?.Reset();
        _isApplicationOptimizationReviewOnly = reviewOnly;
        _pendingApplicationOptimizationCard = card;
        _selectedApplicationOptimizationId = card.Id;
        // Every opening starts at Balanced, whatever level was chosen last time.
        _selectedApplicationOptimizationLevel = ApplicationOptimizationLevel.Balanced;
        // Properties are raised before the selector opens, so its first render already shows this
        // card's title and summaries.
        RaiseApplicationOptimizationLevelProperties();
        IsDetailsOpen = false;
        // Setting this last also refreshes the command states, now that the pending card is set.
        IsApplicationOptimizationLevelSelectorOpen = true;
    }

    private void SelectApplicationOptimizationLevel(object? parameter)
    {
        // The parameter must be a string naming a defined level. Enum.TryParse also accepts
        // numeric strings such as "7", which parse to an undefined value, so the IsDefined check
        // rejects them.
        if (parameter is not string rawLevel ||
            !Enum.TryParse(rawLevel, ignoreCase: true, out ApplicationOptimizationLevel level) ||
            !Enum.IsDefined(level))
        {
            return;
        }

        _selectedApplicationOptimizationLevel = level;
        // Changing the level invalidates the OBS review, since its gates were evaluated for the
        // previous level.
        ObsConfigurationReview?.Invalidate();
        if (ObsConfigurationReview is not null)
        {
            // Locale requirements are part of the review only at Maximum. Switching to any other
            // level turns them off again.
            ObsConfigurationReview.IncludeLocaleRequirements =
                level == ApplicationOptimizationLevel.Maximum;
        }
        RaiseApplicationOptimizationLevelProperties();
    }

    /// <summary>
    /// Builds the real backend change request after explicit consent and level
    /// confirmation, then reuses the normal Execution Overlay.
    /// </summary>
    private void ContinueApplicationOptimizationLevel()
    {
        // These checks repeat the command's CanExecute because the method can be reached even when
        // the button's enabled state is out of date.
        if (_pendingApplicationOptimizationCard is not { } card ||
            !IsApplicationOptimizationLevelSelectorOpen ||
            _isApplicationOptimizationReviewOnly)
        {
            return;
        }

        // Closing the selector first refreshes the command states before the action starts. The
        // remembered id and level are kept so CreateGeneralActionProperties can still stamp the
        // chosen level on the request.
        IsApplicationOptimizationLevelSelectorOpen = false;
        _pendingApplicationOptimizationCard = null;
        RequestGeneralSafeActionAsync(card);
    }

    /// <summary>
    /// Cancel performs a full reset: unlike Continue, it also forgets the id, the level and the
    /// review-only flag.
    /// </summary>
    private void ClearApplicationOptimizationLevelSelector()
    {
        IsApplicationOptimizationLevelSelectorOpen = false;
        _pendingApplicationOptimizationCard = null;
        _selectedApplicationOptimizationId = null;
        _selectedApplicationOptimizationLevel = ApplicationOptimizationLevel.Balanced;
        _isApplicationOptimizationReviewOnly = false;
        ObsConfigurationReview?.Reset();
        RaiseApplicationOptimizationLevelProperties();
    }

    /// <summary>
    /// Builds the property map sent with a general action, with "source" always present.
    /// </summary>
    private Dictionary<string, string> CreateGeneralActionProperties(string source)
    {
        var properties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["source"] = source
        };

        // The level is attached when an id was remembered from the selector, when the pending card
        // is an application optimization, or when the pending tweak's metadata id is one. For
        // example, Aggressive adds "apps.optimization-level" = "Aggressive", since enum ToString
        // gives the member name.
        if (_selectedApplicationOptimizationId is not null ||
            IsPendingApplicationOptimization ||
            (_pendingGeneralActionTweak is not null &&
             IsApplicationOptimizationId(_pendingGeneralActionTweak.Metadata.Id)))
        {
            properties["apps.optimization-level"] =
                _selectedApplicationOptimizationLevel.ToString();
        }

        return properties;
    }

    /// <summary>
    /// Performs the same reset as Cancel but leaves the selector's open state untouched, for use
    /// after an action has consumed the selection.
    /// </summary>
    private void ClearApplicationOptimizationActionSelection()
    {
        ObsConfigurationReview?.Reset();
        _isApplicationOptimizationReviewOnly = false;
        _pendingApplicationOptimizationCard = null;
        _selectedApplicationOptimizationId = null;
        _selectedApplicationOptimizationLevel = ApplicationOptimizationLevel.Balanced;
        RaiseApplicationOptimizationLevelProperties();
    }

    /// <summary>
    /// Every property listed here derives from the selector fields, so each field change must be
    /// followed by this call.
    /// </summary>
    private void RaiseApplicationOptimizationLevelProperties()
    {
        OnPropertyChanged(nameof(ApplicationOptimizationSelectorTitle));
        OnPropertyChanged(nameof(ShowsObsConfigurationReview));
        OnPropertyChanged(nameof(IsApplicationOptimizationReviewOnly));
        OnPropertyChanged(nameof(ShowsApplicationOptimizationForwardReview));
        OnPropertyChanged(nameof(ApplicationOptimizationReviewNotice));
        OnPropertyChanged(nameof(SelectedApplicationOptimizationLevelLabel));
        OnPropertyChanged(nameof(SelectedApplicationOptimizationLevelColor));
        OnPropertyChanged(nameof(SelectedApplicationOptimizationLevelSummary));
        OnPropertyChanged(nameof(ApplicationOptimizationMaximumWarning));
        OnPropertyChanged(nameof(SelectedApplicationOptimizationLevelImpact));
        OnPropertyChanged(nameof(IsBalancedApplicationOptimizationSelected));
        OnPropertyChanged(nameof(IsAggressiveApplicationOptimizationSelected));
        OnPropertyChanged(nameof(IsMaximumApplicationOptimizationSelected));
        OnPropertyChanged(nameof(ShowsApplicationOptimizationCriticalWarning));
        OnPropertyChanged(nameof(GeneralActionSafetyBadgeLabel));
        OnPropertyChanged(nameof(GeneralActionSafetyBadgeColor));
        OnPropertyChanged(nameof(GeneralActionBoundaryNotice));
        // The type test also skips a command that is still null, which happens before
        // InitializeApplicationOptimizationLevelCommands has run.
        if (SelectApplicationOptimizationLevelCommand is RelayCommand selectCommand)
        {
            selectCommand.RaiseCanExecuteChanged();
        }
        if (ContinueApplicationOptimizationLevelCommand is RelayCommand continueCommand)
        {
            continueCommand.RaiseCanExecuteChanged();
        }
        if (CancelApplicationOptimizationLevelCommand is RelayCommand cancelCommand)
        {
            cancelCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The suites are created once on first read and kept in _appSuites.
    /// </summary>
    public IReadOnlyList<AppSuiteViewModel> AppSuites =>
        _appSuites ??= CreateAppSuites();

    private IReadOnlyList<AppSuiteViewModel> CreateAppSuites()
    {
        // One view model is built for each definition, in the definitions' order, which is also
        // the order of the visible keys.
        var suites = AppSuiteDefinitions.All
            .Select(definition => new AppSuiteViewModel(definition))
            .ToArray();
        foreach (AppSuiteViewModel suite in suites)
        {
            // Each suite resolves its member cards by id through this lookup. It returns null
            // while _cardsById is not yet built or when the id is unknown.
            suite.Attach(id => _cardsById is not null && _cardsById.TryGetValue(id, out TweakCardViewModel? card) ? card : null);
            // Any suite change refreshes the suite commands, updates the filtered view only if its
            // visible set changed, and recounts the page activity.
            suite.Changed += (_, _) =>
            {
                RaiseAppSuiteCommands();
                RefreshAppSuitesViewIfChanged();
                RecountAppsPageActivity();
            };
        }
        return suites;
    }

    /// <summary>
    /// The Applications page's activity report (<see cref="PageActivityViewModel"/>):
    /// how many of the distinct settings behind the visible suites are modified.
    /// Created on first read and recounted in step with the cards' own state and
    /// every view rebuild, so it always describes what the user can see.
    /// </summary>
    public PageActivityViewModel AppsPageActivity
    {
        get
        {
            if (_appsPageActivity is null)
            {
                _appsPageActivity = new PageActivityViewModel();
                // Reading AppSuites forces the suites to exist, otherwise RecountAppsPageActivity
                // would return early and leave the report at its initial values.
                _ = AppSuites;
                RecountAppsPageActivity();
            }

            return _appsPageActivity;
        }
    }

    /// <summary>
    /// Counts the distinct settings behind installed suites. Only Pending and Active members count
    /// as configurable, and only Active ones count as changed. It does nothing until both the
    /// report and the suites exist.
    /// </summary>
    internal void RecountAppsPageActivity()
    {
        if (_appsPageActivity is null || _appSuites is null)
        {
            return;
        }

        // Reference equality means a card shared by two suites is counted once. For example, if
        // suites A and B both hold active card X and A also holds pending card Y, the set ends as
        // {X, Y} and Update receives (1, 2).
        var members = new HashSet<TweakCardViewModel>(ReferenceEqualityComparer.Instance);
        int changed = 0;
        foreach (AppSuiteViewModel suite in _appSuites)
        {
            if (suite.IsNotInstalled)
            {
                continue;
            }

            foreach (TweakCardViewModel member in suite.Members)
            {
                AppSuiteMemberState state = AppSuiteMembers.StateOf(member);
                bool configurable = state is AppSuiteMemberState.Pending
                    or AppSuiteMemberState.Active;
                // Because && short-circuits, a card that was already added fails Add, so it is
                // never counted as changed twice.
                if (configurable && members.Add(member) && state == AppSuiteMemberState.Active)
                {
                    changed++;
                }
            }
        }

        _appsPageActivity.Update(changed, members.Count);
    }

    public ICollectionView AppSuitesView => _appSuitesView ??= CreateAppSuitesView();

    private ICollectionView CreateAppSuitesView()
    {
        // The view wraps a new list copied from AppSuites, with the filter applied on each
        // refresh.
        var view = new ListCollectionView(AppSuites.ToList());
        view.Filter = item => item is AppSuiteViewModel suite && IsAppSuiteShown(suite);
        // The visible-key snapshot is taken when the view is created, so later change checks have
        // a baseline to compare against.
        _visibleAppSuiteKeys = VisibleAppSuiteKeys();
        return view;
    }

    /// <summary>
    /// The first option, "all", doubles as the fallback for unknown or null selections.
    /// </summary>
    public static IReadOnlyList<SelectionOptionViewModel> AppSuiteFilterOptions { get; } =
    [
        new("all", "All"),
        new("gaming", "Gaming & capture"),
        new("communication", "Chat & calls"),
        new("productivity", "Productivity"),
        new("adobe", "Adobe Creative apps"),
    ];

    public SelectionOptionViewModel SelectedAppSuiteFilter
    {
        get => _selectedAppSuiteFilter!;
        set
        {
            // The match is by Value, so a null or unrecognised option selects "All" instead of
            // leaving no filter.
            SelectionOptionViewModel selected = AppSuiteFilterOptions
                .FirstOrDefault(option => option.Value == value?.Value) ??
                AppSuiteFilterOptions[0];
            if (SetProperty(ref _selectedAppSuiteFilter, selected))
            {
                RefreshAppSuitesView();
            }
        }
    }

    public string AppSuiteSearchText
    {
        get => _appSuiteSearchText;
        set
        {
            // Null is stored as an empty string, which the reset check and the search rely on.
            string normalized = value ?? string.Empty;
            if (SetProperty(ref _appSuiteSearchText, normalized))
            {
                RefreshAppSuitesView();
            }
        }
    }

    /// <summary>
    /// Before the view exists every suite counts as visible. After that, the count is the length of
    /// the key snapshot.
    /// </summary>
    public int VisibleAppSuiteCount =>
        _appSuitesView is null ? AppSuites.Count : _visibleAppSuiteKeys!.Length;

    /// <summary>
    /// With 3 of 12 suites visible, for example, this reads "3 of 12 apps". When all are visible it
    /// reads "12 apps".
    /// </summary>
    public string AppSuiteResultsLabel =>
        VisibleAppSuiteCount == AppSuites.Count
            ? $"{AppSuites.Count} apps"
            : $"{VisibleAppSuiteCount} of {AppSuites.Count} apps";

    public bool ShowsAppSuiteEmptyState =>
        IsAppsPage && VisibleAppSuiteCount == 0;

    public bool ShowsGeneralCardList => !IsAppsPage;

    public bool ShowsGeneralEmptyState => ShowsGeneralCardList && !HasVisibleGeneralCards;

    /// <summary>
    /// A suite is shown only if it matches both the category filter and the search text.
    /// </summary>
    private bool IsAppSuiteShown(AppSuiteViewModel suite) =>
        suite.MatchesFilter(_selectedAppSuiteFilter!.Value) &&
        suite.MatchesSearch(_appSuiteSearchText);

    private string[] VisibleAppSuiteKeys() =>
        [.. AppSuites.Where(IsAppSuiteShown).Select(suite => suite.Key)];

    /// <summary>
    /// Keys are snapshotted after the view refresh and before the count properties are raised, so
    /// those properties read the new length.
    /// </summary>
    private void RefreshAppSuitesView()
    {
        AppSuitesView.Refresh();
        _visibleAppSuiteKeys = VisibleAppSuiteKeys();
        RaiseAppSuiteFilterProperties();
    }

    /// <summary>
    /// The suites view is rebuilt from the current set whenever the backing list
    /// is; a suite whose app comes into or out of view (an install check finishing,
    /// a reaction application updating its members) must show up without a filter
    /// change. Compares the visible membership, not the counts, so swaps are caught.
    /// </summary>
    private void RefreshAppSuitesViewIfChanged()
    {
        if (_appSuitesView is null)
        {
            return;
        }

        var current = VisibleAppSuiteKeys();
        // The ordinal sequence comparison catches swaps: if suite A leaves view and suite B
        // enters, the count stays the same but the keys differ, so the view still refreshes.
        if (current.SequenceEqual(_visibleAppSuiteKeys!, StringComparer.Ordinal))
        {
            return;
        }

        RefreshAppSuitesView();
    }

    /// <summary>
    /// Opening a page must never show an empty result for no visible reason: a
    /// filter or search typed for some earlier task resets whenever the Applications
    /// page is opened, so every app is listed (with its own action available).
    /// </summary>
    private void ResetAppSuiteFilters()
    {
        if (_appSuiteSearchText.Length == 0 &&
            _selectedAppSuiteFilter?.Value == "all")
        {
            return;
        }

        // The backing fields are written directly to avoid two separate view refreshes through the
        // setters. The change notifications are then raised by hand.
        _appSuiteSearchText = string.Empty;
        _selectedAppSuiteFilter = AppSuiteFilterOptions[0];
        OnPropertyChanged(nameof(AppSuiteSearchText));
        OnPropertyChanged(nameof(SelectedAppSuiteFilter));
        // When the view does not exist yet, there is nothing to refresh, because it applies the
        // reset filter when it is first created.
        if (_appSuitesView is not null)
        {
            RefreshAppSuitesView();
        }
    }

    private void RaiseAppSuiteFilterProperties()
    {
        OnPropertyChanged(nameof(VisibleAppSuiteCount));
        OnPropertyChanged(nameof(AppSuiteResultsLabel));
        OnPropertyChanged(nameof(ShowsAppSuiteEmptyState));
    }

    public string? AppSuiteStatus { get => _appSuiteStatus; private set => SetProperty(ref _appSuiteStatus, value); }
    public bool HasAppSuiteStatus => !string.IsNullOrEmpty(_appSuiteStatus);
    public bool IsAppSuiteConfirmationOpen => _pendingAppSuite is not null;

    /// <summary>
    /// In restore mode the title joins the suite's restore label with the app name. Otherwise the
    /// suite's own title is used.
    /// </summary>
    public string AppSuiteConfirmationTitle =>
        _pendingAppSuite is null
            ? string.Empty
            : _pendingAppSuiteRestores
                ? $"{_pendingAppSuite.RestoreLabel} · {AppName(_pendingAppSuite)}"
                : _pendingAppSuite.Title;

    public string AppSuiteConfirmationDescription =>
        _pendingAppSuiteRestores
            ? "MOLDS puts back each setting below, newest first. A setting MOLDS changed returns to the original it saved; a setting that was already on outside MOLDS returns to the Windows default and keeps a receipt. A setting changed again elsewhere is kept."
            : "MOLDS applies each setting below one at a time, exactly as its own switch does: it saves the current value first, writes, reads it back and records it in History, so every change can be undone here, on its row or in History.";

    /// <summary>
    /// Restore items list RestorableMembers in reverse order, so the last member appears first. A
    /// member whose restore kind is Original shows "Restore original", and every other kind shows
    /// "Windows default". Apply items list the pending members and mark those that need a restart.
    /// </summary>
    public IReadOnlyList<AppSuiteChangeItem> AppSuiteConfirmationItems =>
        _pendingAppSuite is null
            ? []
            : _pendingAppSuiteRestores
                ? [.. _pendingAppSuite.RestorableMembers
                    .Reverse()
                    .Select(card => new AppSuiteChangeItem(
                        card.DisplayTitle,
                        AppSuiteMembers.RestoreOf(card) == AppSuiteRestoreKind.Original
                            ? "Restore original"
                            : "Windows default",
                        card.DisplayDescription))]
                : [.. _pendingAppSuite.PendingMembers.Select(
                    card => new AppSuiteChangeItem(
                        card.DisplayTitle,
                        card.RequiresRestart ? "Apply · restart" : "Apply",
                        card.DisplayDescription))];

    /// <summary>
    /// Warnings appear only for apply mode. Blank warnings are skipped, duplicates are removed by
    /// ordinal comparison, and each remaining warning gets its own line.
    /// </summary>
    public string AppSuiteConfirmationWarnings =>
        _pendingAppSuite is null || _pendingAppSuiteRestores
            ? string.Empty
            : string.Join(
                Environment.NewLine,
                _pendingAppSuite.PendingMembers
                    .Where(card => !string.IsNullOrWhiteSpace(card.AdamWarningText))
                    .Select(card => card.AdamWarningText!)
                    .Distinct(StringComparer.Ordinal));

    /// <summary>
    /// This recomputes the joined warnings on each read, so it always agrees with
    /// AppSuiteConfirmationWarnings.
    /// </summary>
    public bool HasAppSuiteConfirmationWarnings =>
        !string.IsNullOrEmpty(AppSuiteConfirmationWarnings);
}
