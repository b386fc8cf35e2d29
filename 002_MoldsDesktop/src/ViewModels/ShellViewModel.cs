/*
 * Lazily creates or attaches the account and reapplies tier-dependent state whenever a new one is
 * attached. Also handles language and theme selection, where each command accepts a string id or a
 * definition object. A change is applied to the global localization or theme singleton, stored in
 * the desktop preferences, mirrored into the stored account profile, and then reflected in the
 * cached option lists and property-change notifications. The account, the lazily loaded
 * preferences and the cached option lists are shared across these paths.
 */
using Molds.Desktop.Services;
using Molds.Platform.Windows.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Consulted only by CreateAccount; when it is unset or returns null, a default
    /// AccountViewModel over a new AccountProfileStore is built.
    /// </summary>
    public Func<AccountViewModel>? AccountFactory { get; set; }

    /// <summary>
    /// Stays null until Account is first read or AttachAccount runs; MirrorAppearanceToProfile uses
    /// that null to skip mirroring.
    /// </summary>
    private AccountViewModel? _account;

    /// <summary>Lazy-create the account on first access.</summary>
    public AccountViewModel Account
    {
        get
        {
            // AttachAccount assigns _account, which is why the return below can use the
            // null-forgiving operator.
            if (_account is null)
                AttachAccount(CreateAccount());
            return _account!;
        }
    }
    /// <summary>
    /// Can also be called directly to swap accounts; it reapplies tier badges and counts and raises
    /// Account and the tier properties so bindings re-read them.
    /// </summary>
    public void AttachAccount(AccountViewModel account)
    {
        // A null account throws before any field or notification changes.
        ArgumentNullException.ThrowIfNull(account);
        _account = account;
        _licensingHooked = false;       // hook the (possibly new) engine's events exactly once
        HookLicensing(account);
        ApplyTierBadges();
        RefreshTierCatalogCounts();
        _cleanup?.RaiseTierState();
        OnPropertyChanged(nameof(Account));
        OnPropertyChanged(nameof(EffectiveTier));
        OnPropertyChanged(nameof(IsFreeMode));
        OnPropertyChanged(nameof(IsBelowElite));
    }

    private AccountViewModel CreateAccount()
    {
        var account = AccountFactory?.Invoke()
            ?? new AccountViewModel(new AccountProfileStore());
        // Rail badges + the Profile hardware column follow the smart vendor filtering toggle the
        // instant it changes — without a restart.
        account.PropertyChanged += (_, e) =>
        {
            // A null PropertyName signals that all properties may have changed, so it is treated
            // as a possible toggle change too.
            if (e.PropertyName is nameof(AccountViewModel.SmartVendorFiltering)
                or null)
                RaiseHardwareProperties();
        };
        return account;
    }

    private bool _isAdamWarningDialogOpen;
    private ICommand? _openAdamWarningDialogCommand;
    private ICommand? _closeAdamWarningDialogCommand;
    private DesktopPreferences? _appearancePreferences;

    public bool IsAdamWarningDialogOpen
    {
        get => _isAdamWarningDialogOpen;
        private set => SetProperty(ref _isAdamWarningDialogOpen, value);
    }

    public string AdamWarningDialogTitle
    {
        get => _adamWarningDialogTitle;
        private set => SetProperty(ref _adamWarningDialogTitle, value);
    }

    public string AdamWarningDialogText
    {
        get => _adamWarningDialogText;
        private set => SetProperty(ref _adamWarningDialogText, value);
    }

    /// <summary>
    /// Both commands are built on first read and cached, so bindings always get the same instance.
    /// </summary>
    public ICommand OpenAdamWarningDialogCommand
        => _openAdamWarningDialogCommand ??= new RelayCommand(ConfirmAdamWarning);
    public ICommand CloseAdamWarningDialogCommand
        => _closeAdamWarningDialogCommand
           ??= new RelayCommand(_ => IsAdamWarningDialogOpen = false);

    /// <summary>
    /// Preferences are loaded once on first use and then shared by the language and theme commands.
    /// </summary>
    private DesktopPreferences AppearancePreferences
        => _appearancePreferences ??= DesktopPreferences.Load();

    private MoldsSecurityStatus? _securityStatus;

    public IReadOnlyList<MoldsLanguageDefinition> Languages => MoldsLocalization.Languages;

    public MoldsLanguage SelectedLanguage => MoldsLocalization.Instance.Language;

    /// <summary>
    /// First throws if the current language has no entry in Languages.
    /// </summary>
    public string SelectedLanguageName => MoldsLocalization.Languages.First(
        definition => definition.Language == SelectedLanguage).NativeName;

    private RelayCommand? _selectLanguageCommand;
    public ICommand SelectLanguageCommand
        => _selectLanguageCommand ??= new RelayCommand(parameter =>
        {
            // Any parameter that is neither a string nor a language definition yields null, and
            // the command does nothing.
            var id = parameter as string ?? (parameter as MoldsLanguageDefinition)?.Id;
            if (id is null)
                return;
            var resolved = MoldsLocalization.Resolve(id);
            // Re-selecting the current language returns early, so nothing is written or raised.
            if (resolved == MoldsLocalization.Instance.Language)
                return;
            // The live language is set first because MirrorAppearanceToProfile reads
            // SelectedLanguage from this same instance.
            MoldsLocalization.Instance.Language = resolved;
            AppearancePreferences.TrySetLanguage(MoldsLocalization.IdOf(resolved));
            MirrorAppearanceToProfile();
            // The cached options are updated in place: the chosen language is flagged true and
            // every other option false.
            foreach (var option in LanguageOptions)
                option.IsSelected = option.Definition.Language == resolved;
            OnLanguageChanged();
        });

    private void OnLanguageChanged()
    {
        _railWorkspace = null;              // the collapsed rail is language-derived too
        _railSourceCount = -1;
        // Raises each language-dependent label and navigation property so bindings fetch the new
        // translations.
        foreach (var property in new[]
        {
            nameof(SelectedLanguage), nameof(SelectedLanguageName),
            nameof(ActiveWorkspaceNavigation), nameof(ActiveWorkspacePrimaryNavigation),
            nameof(ActiveWorkspaceToolNavigation), nameof(NavOverviewLabel), nameof(NavPlayLabel),
            nameof(NavTuneLabel), nameof(NavHardwareLabel), nameof(NavHistoryLabel),
            nameof(SettingsPageTitle), nameof(NotificationsPageTitle),
        })
            OnPropertyChanged(property);
        foreach (var card in Cards)
            card.RefreshLocalization();
        foreach (var property in new[] { nameof(PlayBoostItems), nameof(PreFlightItems), nameof(MoldsUsefulPrograms) })
            OnPropertyChanged(property);      // the flat lists re-project the new language
    }

    /// <summary>
    /// These labels are translated on every read and only change on screen once OnLanguageChanged
    /// raises their names.
    /// </summary>
    public string NavOverviewLabel => MoldsLocalization.Instance.Translate("Overview");
    public string NavPlayLabel => MoldsLocalization.Instance.Translate("Play");
    public string NavTuneLabel => MoldsLocalization.Instance.Translate("Tune");
    public string NavHardwareLabel => MoldsLocalization.Instance.Translate("Hardware");
    public string NavHistoryLabel => MoldsLocalization.Instance.Translate("History");
    public string SettingsPageTitle => MoldsLocalization.Instance.Translate("Settings");
    public string NotificationsPageTitle => MoldsLocalization.Instance.Translate("Notifications");

    public IReadOnlyList<MoldsThemeDefinition> Themes => MoldsThemeCatalog.All;

    private IReadOnlyList<ThemeOptionViewModel>? _themeOptions;

    /// <summary>
    /// Built once with flags taken from the theme at first read; SelectThemeCommand updates those
    /// flags afterwards.
    /// </summary>
    public IReadOnlyList<ThemeOptionViewModel> ThemeOptions
        => _themeOptions ??= new List<ThemeOptionViewModel>(
            MoldsThemeCatalog.All.Select(definition => new ThemeOptionViewModel(definition, definition.Theme == SelectedTheme)));

    private IReadOnlyList<LanguageOptionViewModel>? _languageOptions;

    public IReadOnlyList<LanguageOptionViewModel> LanguageOptions
        => _languageOptions ??= new List<LanguageOptionViewModel>(
            MoldsLocalization.Languages.Select(definition => new LanguageOptionViewModel(definition, definition.Language == SelectedLanguage)));

    public MoldsTheme SelectedTheme => MoldsThemeService.Instance.CurrentTheme;

    public string SelectedThemeName => MoldsThemeCatalog.Get(SelectedTheme).Name;

    private RelayCommand? _selectThemeCommand;
    public ICommand SelectThemeCommand => _selectThemeCommand ??= new RelayCommand(parameter =>
    {
        var id = parameter as string ?? (parameter as MoldsThemeDefinition)?.Id;
        if (id is null)
            return;
        // Same flow as language selection: resolve, skip if unchanged, apply, persist, mirror,
        // update flags, notify.
        var resolved = MoldsThemeCatalog.Resolve(id);
        if (resolved == MoldsThemeService.Instance.CurrentTheme)
            return;
        // MirrorAppearanceToProfile reads SelectedTheme, which is the service's CurrentTheme, so
        // it runs after Apply.
        MoldsThemeService.Instance.Apply(resolved);
        AppearancePreferences.TrySetTheme(MoldsThemeCatalog.IdOf(resolved));
        MirrorAppearanceToProfile();
        foreach (var option in ThemeOptions)
            option.IsSelected = option.Definition.Theme == resolved;
        OnPropertyChanged(nameof(SelectedTheme));
        OnPropertyChanged(nameof(SelectedThemeName));
    });

    /// <summary>Mirrors the two appearance preferences into the account profile. Quiet no-op when
    /// no account or no stored profile exists, and tolerates an unavailable profile path.</summary>
    private void MirrorAppearanceToProfile()
    {
        try
        {
            // Before any account exists, nothing is mirrored.
            if (_account is null)
                return;
            // The stored profile is read afresh from a new store instead of through the account
            // view model.
            var store = new AccountProfileStore();
            var profile = store.Load();
            // Mirroring never creates a profile; it only updates an existing one.
            if (profile is null)
                return;
            // English and the default Ice Cyan theme are stored as null, so the profile only records
            // a language or theme that differs from these two; other values are stored by id.
            var language = SelectedLanguage == MoldsLanguage.English
                ? null
                : MoldsLocalization.IdOf(SelectedLanguage);
            // For example, switching back to IceCyan writes null and clears a theme id stored
            // earlier.
            var theme = SelectedTheme == MoldsTheme.IceCyan
                ? null
                : MoldsThemeCatalog.IdOf(SelectedTheme);
            // The record copy replaces only Language and Theme and keeps every other profile field
            // as loaded; the TrySave result is not checked.
            store.TrySave(profile with { Language = language, Theme = theme });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Mirroring is best-effort only; the live appearance has already changed.
        }
    }
}
