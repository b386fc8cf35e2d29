namespace Molds.Desktop.ViewModels;

using Molds.Application.Licensing;
using Molds.Desktop.Controls;
using Molds.Desktop.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

/// <summary>
/// The signed-in account, the chosen plan, and the preferences behind the Account tab.
///
/// <para>Two sources of truth are kept apart rather than conflated. The <em>livery</em>
/// — plan, tier, order ID, licence key — comes from the <b>signed entitlement
/// certificate</b> verified over this PC's hardware fingerprint, held by the injected
/// <see cref="MoldsLicenseService"/>. An <b>unlicensed</b> install has no licence
/// service to consult, so it falls back to the plaintext
/// <see cref="AccountProfileStore"/> profile. The <em>preferences</em> — the general
/// switches, the BIOS sharing opt-in, the anonymous analytics opt-in — are not account
/// data at all: they are read and written through the attached
/// <see cref="DesktopPreferences"/>, never through the signature.</para>
///
/// Those two channels stay deliberately separate: signing in or out never touches a
/// preference, and a preference write never touches the license.
/// </summary>
public sealed class AccountViewModel : ObservableObject
{
    private readonly AccountProfileStore _store;
    private readonly MoldsLicenseService? _license;
    private readonly Func<DateOnly> _today;
    private AccountProfile? _profile;
    private DesktopPreferences? _preferences;
    private ElitePlan _selectedPlan;
    private bool _isOrderIdRevealed;
    private bool _usageAnalytics;
    private bool _isLicenseKeyRevealed;
    private string? _machineName;
    private string? _machineFingerprint;
    private int _controlsUnlocked;
    private int _biosControlsMapped;
    private int _refreshRateHz;
    private MoldsTier _provisionalTier;
    private int _premiumUnlockCount;
    private int _allControlsCount;
    private bool _isActivating;
    private bool _isVerifyingHardware;
    private Task? _licenceRefresh;
    private bool _showTabProgressBar = true;
    private bool _showNotAppliedHints = true;
    private bool _smoothTransitions = true;
    private bool _shareBiosSettings = true;
    private bool _smartVendorFiltering = true;
    private string _orderIdCopyStatus = string.Empty;
    private string _licenseKeyCopyStatus = string.Empty;
    private string _passportCheckStatus = string.Empty;
    private MoldsLicenseSnapshot _licence = MoldsLicenseSnapshot.Checking;
    private MoldsTier _matrixTier = MoldsTier.Elite;
    private string _activationEmail = string.Empty;
    private string _activationKey = string.Empty;
    private string _activationStatus = string.Empty;

    public AccountViewModel(AccountProfileStore store, Func<DateOnly>? today = null)
        : this(store, (MoldsLicenseService?)null, today)
    {
    }

    public AccountViewModel(AccountProfileStore store, MoldsLicenseService? license, Func<DateOnly>? today = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _license = license;
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        // The profile may be null; the fallbacks below all allow for that.
        _profile = store.Load();
        // Without a licence service the provisional tier is Free, but it is never read on
        // unlicensed installs.
        _provisionalTier = license?.ProvisionalTier() ?? MoldsTier.Free;
        _activationEmail = _profile?.Email?.Trim() ?? string.Empty;
        // Falls back to the annual Elite plan when nobody is signed in.
        _selectedPlan = CurrentPlan ?? ElitePlanCatalog.Annual;

        PremiumPlans = PremiumPlanCatalog.All.Select(plan => new ElitePlanOptionViewModel(plan, this)).ToArray();
        ElitePlans = ElitePlanCatalog.All.Select(plan => new ElitePlanOptionViewModel(plan, this)).ToArray();

        SelectPlanCommand = new RelayCommand(parameter =>
        {
            if (parameter is ElitePlanOptionViewModel option)
            {
                SelectedPlan = option.Plan;
                return;
            }

            if (parameter is ElitePlan plan) SelectedPlan = plan;
        });
        // Anything but "premium" (case-insensitive) selects the Elite matrix, including null.
        SelectMatrixTierCommand = new RelayCommand(parameter =>
            MatrixTier = string.Equals(parameter as string, "premium", StringComparison.OrdinalIgnoreCase)
                ? MoldsTier.Premium
                : MoldsTier.Elite);
        ToggleOrderIdCommand = new RelayCommand(_ => IsOrderIdRevealed = !IsOrderIdRevealed, _ => HasOrderId);
        CopyOrderIdCommand = new RelayCommand(_ => CopyOrderId(), _ => HasOrderId);
        SignOutCommand = new RelayCommand(_ => SignOut(), _ => IsSignedIn);
        SignInAgainCommand = new RelayCommand(_ => SetSignedIn(true), _ => CanSignInAgain);
        TogglePreferenceCommand = new RelayCommand(parameter => TogglePreference(parameter as string));
        ToggleLicenseKeyCommand = new RelayCommand(_ => IsLicenseKeyRevealed = !IsLicenseKeyRevealed, _ => HasLicenseKey);
        CopyLicenseKeyCommand = new RelayCommand(_ => CopyLicenseKey(), _ => HasLicenseKey);
        // Licensed installs ask the service, so they only need to be signed in and idle;
        // unlicensed ones compare against a local fingerprint, which must be read first.
        VerifyHardwarePassportCommand = new RelayCommand(_ => _ = VerifyHardwarePassportAsync(),
            _ => IsLicensed ? IsSignedIn && !_isVerifyingHardware : IsSignedIn && _machineFingerprint is not null);
        ActivateCommand = new RelayCommand(_ => _ = ActivateAsync(), _ => IsLicensed && !_isActivating);
        SelectLicenseModeCommand = new RelayCommand(parameter =>
        {
            // Any text other than "free" or "premium", including "active" or a non-string, becomes
            // null, which clears the preview.
            var wanted = parameter is string text
                ? text.Trim().ToLowerInvariant() switch
                {
                    "free"    => (MoldsTier?)MoldsTier.Free,
                    "premium" => (MoldsTier?)MoldsTier.Premium,
                    _         => null
                }
                : null;

            SelectPreview(wanted);
        });
    }

    /// <summary>Writes text to the clipboard; replaceable so copying can be exercised without one.</summary>
    public Func<string, bool> ClipboardWriter { get; set; } = TryCopy;

    /// <summary>Flips one of the general switches by its key.</summary>
    public ICommand TogglePreferenceCommand { get; }

    private void TogglePreference(string? name)
    {
        switch (name)
        {
            case "tab-progress":
                ShowTabProgressBar = !ShowTabProgressBar;
                break;
            case "hints":
                ShowNotAppliedHints = !ShowNotAppliedHints;
                break;
            case "motion":
                SmoothTransitions = !SmoothTransitions;
                break;
            case "share-bios":
                ShareBiosSettings = !ShareBiosSettings;
                break;
            case "analytics":
                UsageAnalytics = !UsageAnalytics;
                break;
            case "vendor-filter":
                SmartVendorFiltering = !SmartVendorFiltering;
                break;
        }
    }

    /// <summary>The e-mail field in the activation panel, pre-filled from the last account.</summary>
    public string ActivationEmail
    {
        get => _activationEmail;
        set => SetProperty(ref _activationEmail, value ?? string.Empty);
    }

    /// <summary>The licence key field (<c>MLD-…</c>), pasted from the order e-mail.</summary>
    public string ActivationKey
    {
        get => _activationKey;
        set => SetProperty(ref _activationKey, value ?? string.Empty);
    }

    /// <summary>
    /// What the activation panel reports back: a rejection, or the welcome once signed in.
    /// Shown verbatim under the button — it is always a sentence the person can act on.
    /// </summary>
    public string ActivationStatus
    {
        get => _activationStatus;
        private set
        {
            if (SetProperty(ref _activationStatus, value)) OnPropertyChanged(nameof(HasActivationStatus));
        }
    }

    /// <summary>Whether <see cref="ActivationStatus"/> is worth showing.</summary>
    public bool HasActivationStatus => !string.IsNullOrWhiteSpace(_activationStatus);

    /// <summary>Whether an activation request is in flight — the panel greys out while it is.</summary>
    public bool IsActivating
    {
        get => _isActivating;
        private set
        {
            if (!SetProperty(ref _isActivating, value)) return;
            OnPropertyChanged(nameof(ActivateButtonLabel));
            (ActivateCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>The activation button's idle and busy states.</summary>
    public string ActivateButtonLabel => _isActivating ? "Activating…" : "Activate & Bind to this PC";

    /// <summary>The licence-key field's placeholder, naming both tiers' key shape.</summary>
    public string LicenseKeyPlaceholder => "MLD-PREM-XXXX-XXXX-XXXX or MLD-ELITE-XXXX-XXXX-XXXX";

    /// <summary>
    /// Activates against the license server, then applies the snapshot that
    /// accompanies the verdict.
    /// </summary>
    public ICommand ActivateCommand { get; }

    /// <summary>
    /// Shares the running revalidation so concurrent callers do not
    /// interrogate the certificate or server twice.
    /// </summary>
    public Task RefreshLicenceAsync() => _licenceRefresh ??= RefreshLicenceCoreAsync();

    private async Task RefreshLicenceCoreAsync()
    {
        try
        {
            var license = _license;
            if (license is null) return;

            // Evaluate runs on the thread pool so certificate and fingerprint work stays off the
            // UI thread; ConfigureAwait(true) brings ApplyLicence back to the dispatcher, which
            // property-change notifications need.
            ApplyLicence(await Task.Run(license.Evaluate).ConfigureAwait(true));
        }
        finally
        {
            // Clearing in finally lets the next RefreshLicenceAsync start a fresh evaluation even
            // when this one threw; without it a failed refresh would be shared forever.
            _licenceRefresh = null;
        }
    }

    /// <summary>
    /// Adopts a new snapshot and tells the window the producible tier may have moved.
    /// A change of <see cref="EffectiveTier"/> raises <see cref="LicenceModeChanged"/>.
    /// </summary>
    internal void ApplyLicence(MoldsLicenseSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // EffectiveTier is captured before the snapshot is swapped, so LicenceModeChanged fires
        // only when the producible tier actually moved.
        var before = EffectiveTier;
        _licence = snapshot;
        // The profile is reloaded on every snapshot so the unlicensed fallbacks and the e-mail
        // prefill read what is on disk now.
        _profile = _store.Load();

        // A preview can withdraw a tier; it can never grant one nobody holds.
        if (_previewTier is { } wanted && wanted >= LicensedTier) _previewTier = null;

        // Prefill the activation panel from the last account, never clobbering an edit.
        if (string.IsNullOrWhiteSpace(_activationEmail))
            _activationEmail = _profile?.Email?.Trim() ?? snapshot.Payload?.Email ?? string.Empty;

        // A key that went away (deactivated elsewhere, refunded) must not stay revealed.
        if (!HasLicenseKey) _isLicenseKeyRevealed = false;
        if (!HasOrderId) _isOrderIdRevealed = false;

        // Keeps the user's selection when the snapshot carries no owned plan, instead of snapping
        // back to a default.
        _selectedPlan = CurrentPlan ?? _selectedPlan;

        // An empty property name tells WPF bindings that every property may have changed, since
        // almost every label here derives from the snapshot.
        OnPropertyChanged(string.Empty);
        RaisePlanProperties();
        RaiseCommands();

        // Compared after all notifications so handlers see the new state.
        if (before != EffectiveTier) LicenceModeChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task ActivateAsync()
    {
        // Guards a double invocation that slips past CanExecute, for example a second click before
        // the command requery runs.
        if (_license is null || IsActivating) return;

        IsActivating = true;
        ActivationStatus = "Checking your licence…";

        try
        {
            // The machine name may still be null if SetMachine has not run yet; it is passed
            // through as is.
            var outcome = await _license.ActivateAsync(ActivationEmail, ActivationKey, _machineName).ConfigureAwait(true);
            // The snapshot is applied on failure too, so a rejected key still updates status and
            // the activation subtitle.
            ApplyLicence(outcome.Snapshot);
            ActivationStatus = outcome.Message;

            if (outcome.Success)
            {
                // The key field is cleared only on success, so a rejected key stays in the box for
                // correction.
                ActivationKey = string.Empty;
                PassportCheckStatus = string.Empty;
            }
        }
        finally
        {
            // In finally so the button comes back even if activation throws.
            IsActivating = false;
        }
    }

    /// <summary>
    /// Signs out of this PC.
    ///
    /// <para>An unlicensed install flips the stored profile. A licensed install releases
    /// the certificate session and returns to the activation panel; releasing the
    /// hardware slot on the server stays the separate <see cref="DeactivateAsync"/>.</para>
    /// </summary>
    private void SignOut()
    {
        if (_license is null)
        {
            SetSignedIn(false);
            return;
        }

        // When the service declines the sign-out nothing local is reset, so the UI keeps matching
        // the still-held session.
        if (!_license.SignOut()) return;

        // Zeroing the provisional tier keeps IsSignedIn false while the status is Checking;
        // otherwise a cached higher tier would count as signed in.
        _provisionalTier = MoldsTier.Free;
        _isOrderIdRevealed = false;
        _isLicenseKeyRevealed = false;
        OrderIdCopyStatus = string.Empty;
        LicenseKeyCopyStatus = string.Empty;
        PassportCheckStatus = string.Empty;
        ActivationStatus = string.Empty;
        ActivationKey = string.Empty;
        var previous = _licence;
        // Only Checking and Active become SignedOut; Invalid keeps its status and message so a
        // real problem stays visible.
        var signedOut = previous with
        {
            Status = previous.Status is MoldsLicenseStatus.Checking or MoldsLicenseStatus.Active
                ? MoldsLicenseStatus.SignedOut
                : previous.Status,
            // The raw key is gone from memory, so the show-once affordance must go too.
            FullLicenseKey = null,
            FullOrderId = null,
            Message = "Signed out on this PC · enter your e-mail and licence key to sign in."
        };
        // Routed through ApplyLicence so preview clamping, reveal resets and LicenceModeChanged
        // all run as they do for any other snapshot.
        ApplyLicence(signedOut);
    }

    private ICommand? _deactivateCommand;
    private bool _isDeactivating;

    /// <summary>
    /// Licensed installs only. Releases this PC's hardware slot on the licence
    /// server, so adding a new machine stops meaning a support e-mail.
    /// Non-licensed installs never see it — <see cref="ShowsDeactivate"/> is false there.
    /// </summary>
    public ICommand DeactivateCommand => _deactivateCommand ??=
        new RelayCommand(_ => _ = DeactivateAsync(), _ => IsLicensed && IsSignedIn && !_isDeactivating);

    /// <summary>Whether the Account tab offers releasing this PC's hardware slot.</summary>
    public bool ShowsDeactivate => IsLicensed && IsSignedIn;

    /// <summary>The deactivate button's idle and busy states.</summary>
    public string DeactivateButtonLabel => _isDeactivating ? "Releasing…" : "Deactivate this PC";

    private string _deactivateStatus = string.Empty;

    /// <summary>
    /// What the deactivate button reports back while a release is in flight or when the
    /// server did not release this PC; empty once it did.
    /// </summary>
    public string DeactivateStatus
    {
        get => _deactivateStatus;
        private set { if (SetProperty(ref _deactivateStatus, value)) OnPropertyChanged(nameof(HasDeactivateStatus)); }
    }

    public bool HasDeactivateStatus => !string.IsNullOrWhiteSpace(_deactivateStatus);

    private async Task DeactivateAsync()
    {
        // Re-entrancy guard; the command's CanExecute can lag behind a fast second click.
        if (_license is null || _isDeactivating) return;

        _isDeactivating = true;
        OnPropertyChanged(nameof(DeactivateButtonLabel));
        (DeactivateCommand as RelayCommand)?.RaiseCanExecuteChanged();
        DeactivateStatus = "Asking the licence server to release this PC…";

        try
        {
            var outcome = await _license.DeactivateAsync(_machineName).ConfigureAwait(true);

            // The reveal and provisional state are reset before ApplyLicence so the refresh it
            // raises already shows them cleared.
            if (outcome.Success)
            {
                _provisionalTier = MoldsTier.Free;
                _isOrderIdRevealed = false;
                _isLicenseKeyRevealed = false;
                PassportCheckStatus = string.Empty;
                ActivationStatus = outcome.Message;
            }

            ApplyLicence(outcome.Snapshot);
            // On success the status goes empty and the outcome message moves to ActivationStatus,
            // since the activation panel is what shows next.
            DeactivateStatus = outcome.Success ? string.Empty : outcome.Message;
        }
        finally
        {
            _isDeactivating = false;
            OnPropertyChanged(nameof(DeactivateButtonLabel));
            (DeactivateCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    #region Gating

    /// <summary>Whether this install has a licence service at all. Without one every
    /// control is unlocked, so the UI must be too.</summary>
    public bool IsLicensed => _license is not null;

    /// <summary>The verified snapshot's status.</summary>
    public MoldsLicenseStatus LicenseStatus => _licence.Status;

    /// <summary>Whether a licensed install is still waiting for its first licence evaluation.</summary>
    public bool IsCheckingLicence => IsLicensed && _licence.Status == MoldsLicenseStatus.Checking;

    /// <summary>Raised when the producible tier moves — sign-in, sign-out,
    /// deactivation, expiry, or a preview change.</summary>
    public event EventHandler? LicenceModeChanged;

    /// <summary>The licensed tier: the signed entitlement beats any local cache or preview.</summary>
    public MoldsTier LicensedTier
    {
        get
        {
            // Unlicensed: the profile tier counts only when signed in and parseable as a
            // licensable tier; anything else is Free.
            if (!IsLicensed)
            {
                // The Tier check in the condition keeps a signed-in profile with an unrecognised
                // tier at Free.
                return IsSignedIn && _profile is not null
                    && MoldsTiers.Parse(_profile.Tier) is { } cached
                    && MoldsTiers.IsLicensable(cached)
                        ? cached
                        : MoldsTier.Free;
            }

            // While the licence is still being checked, the provisional tier stands in.
            return _licence.Status == MoldsLicenseStatus.Checking
                ? _provisionalTier
                : _licence.Tier;
        }
    }

    /// <summary>
    /// What the UI renders against: the licensed tier, optionally narrowed by
    /// <see cref="SelectPreview(MoldsTier?)"/> to test what a weaker tier looks like. A
    /// preview can never exceed, and never alters, the licence.
    /// </summary>
    public MoldsTier EffectiveTier => IsLicensed
        ? _previewTier is { } wanted && wanted < LicensedTier ? wanted : LicensedTier
        : MoldsTier.Elite;

    /// <summary>Whether every Elite surface is on — on unlicensed installs when the profile
    /// holds Elite, otherwise when the licensed tier is Elite.</summary>
    public bool IsEliteActive => IsLicensed ? LicensedTier == MoldsTier.Elite : HasEliteTier;

    /// <summary>
    /// Whether the <em>producible</em> tier is Elite — the one question a tier gate should ask.
    /// Unlike <see cref="IsEliteActive"/>, it honours an active preview.
    /// </summary>
    public bool IsEliteEffective => EffectiveTier == MoldsTier.Elite;

    private MoldsTier? _previewTier;

    /// <summary>
    /// The active preview, or <c>null</c> when the window shows the licensed tier.
    /// </summary>
    public MoldsTier? PreviewTier => _previewTier;

    /// <summary>
    /// Previews a tier without touching the entitlement, so an Elite account can still see
    /// what Free and Premium controls look like. Passing a tier at or above what is licensed
    /// resets to the licensed tier — there is no path here to producing something unpaid.
    /// </summary>
    public void SelectPreview(MoldsTier? tier)
    {
        // A tier is kept only when it is strictly below the licensed tier on a licensed install;
        // equal, higher, null or unlicensed all clear the preview. For example, Premium requested
        // on a Premium licence clears it.
        var wanted = tier is { } t && IsLicensed && t < LicensedTier ? t : (MoldsTier?)null;
        // No event when nothing changes, so LicenceModeChanged does not trigger needless
        // re-gating.
        if (_previewTier == wanted) return;

        _previewTier = wanted;
        RaiseLicenceMode();
    }

    /// <summary>Whether the Free preview is actively narrowing the licensed tier.</summary>
    public bool IsFreePreviewSelected => _previewTier == MoldsTier.Free;

    /// <summary>Whether the Premium preview is actively narrowing the licensed tier.</summary>
    public bool IsPremiumPreviewSelected => _previewTier == MoldsTier.Premium;

    /// <summary>Whether normal licensed behaviour is selected, with no preview layered on top.</summary>
    public bool IsActiveModeSelected => _previewTier is null;

    /// <summary>Selects a preview tier without overwriting the underlying licence.</summary>
    public ICommand SelectLicenseModeCommand { get; }

    /// <summary>Whether the Account tab should present tier preview choices at all.</summary>
    public bool ShowsLicenseModeSelector => IsLicensed && LicensedTier != MoldsTier.Free;

    /// <summary>Only Elite machines may preview Premium; a Premium account already owns it.</summary>
    public bool ShowsPremiumPreviewOption => ShowsLicenseModeSelector && LicensedTier == MoldsTier.Elite;

    /// <summary>Human label for the weaker-tier preview option.</summary>
    public string FreePreviewOptionLabel => "Free Preview";

    /// <summary>Human label for the Premium preview option.</summary>
    public string PremiumPreviewOptionLabel => "Premium Preview";

    /// <summary>Human label for the option that removes preview handling.</summary>
    public string ActiveModeOptionLabel => $"{MoldsTiers.ProductName(LicensedTier)} (Active)";

    /// <summary>Explains what the selected preview includes and what remains locked.</summary>
    public string LicenseModeCaption => _previewTier switch
    {
        MoldsTier.Free => "Previewing Free: PREMIUM and ELITE controls stay visible and detected, and nothing about your licence changes.",
        MoldsTier.Premium => "Previewing Premium: ELITE controls stay visible and detected, and nothing about your licence changes.",
        _ => LicensedTier == MoldsTier.Elite
            ? "Every MOLDS control is unlocked on this PC."
            : "Every Free and Premium control is unlocked on this PC · ELITE controls need MOLDS Elite."
    };

    /// <summary>The tier the window is rendering, for the badge.</summary>
    public string EffectiveTierBadgeLabel => MoldsTiers.BadgeLabel(EffectiveTier);

    /// <summary>Canonical wire key for the tier the window is rendering —
    /// never the preview label.</summary>
    public string EffectiveTierKey => MoldsTiers.WireName(EffectiveTier);

    #endregion

    #region Activation

    /// <summary>
    /// Whether this install is licensable, nobody is signed in, the licence has
    /// been evaluated, and the activation panel owns the Account tab.
    /// </summary>
    public bool ShowsActivationPanel => IsLicensed
        && !IsSignedIn
        && _licence.Status != MoldsLicenseStatus.Checking;

    /// <summary>
    /// Whether the Account tab is showing the ordinary detail cards rather than the
    /// activation panel.
    /// </summary>
    public bool ShowsAccountCards => !ShowsActivationPanel;

    /// <summary>
    /// The activation panel's headline: a sign-in prompt after signing out on this PC,
    /// otherwise the activation invitation.
    /// </summary>
    public string ActivationTitle
    {
        get
        {
            if (_licence.Status == MoldsLicenseStatus.SignedOut)
                return $"Sign In to {MoldsTiers.ProductName(_licence.CertificateTier ?? MoldsTier.Elite)}";
            return "Activate MOLDS Premium or Elite";
        }
    }

    public string ActivationSubtitle => _licence.Status switch
    {
        MoldsLicenseStatus.SignedOut =>
            $"You signed out on this PC. Enter your e-mail and licence key to unlock {MoldsTiers.ProductName(_licence.CertificateTier ?? MoldsTier.Elite)} again.",
        MoldsLicenseStatus.Invalid => _licence.Message,
        _ => "You're using MOLDS Free. Enter the e-mail of your MOLDS account and your Premium (MLD-PREM) or Elite (MLD-ELITE) licence key to unlock more controls."
    };

    /// <summary>Whether activation shows a specific problem worth surfacing.</summary>
    public bool HasLicenceProblem => IsLicensed && _licence.Status == MoldsLicenseStatus.Invalid;

    #endregion

    #region Licence-server certificate (Elite)

    /// <summary>
    /// The signed payload, but only while this receipt is genuinely active.
    /// Any non-active verdict never lets a retained payload count as a receipt.
    /// </summary>
    private LicensePayload? ActivePayload => IsLicensed && _licence.Status == MoldsLicenseStatus.Active
        ? _licence.Payload
        : null;

    /// <summary>
    /// The Elite check for every <em>signed-in-only</em> Elite surface. On a licensed
    /// install it is <i>only</i> the verified licensed tier; unlicensed, it is the
    /// stored profile's tier.
    /// </summary>
    public bool HasEliteTier => IsLicensed
        ? IsSignedIn && LicensedTier == MoldsTier.Elite
        : IsSignedIn && string.Equals(_profile!.Tier, "Elite", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the signed-in account holds Premium.</summary>
    public bool HasPremiumTier => IsSignedIn && LicensedTier == MoldsTier.Premium;

    /// <summary>
    /// The profile name wins over the certificate's, because the profile is checked first.
    /// </summary>
    public string DisplayName => IsSignedIn && _profile is not null
        ? _profile.DisplayName.Trim()
        : IsSignedIn ? ActivePayload?.DisplayName ?? "Not signed in" : "Not signed in";

    /// <summary>
    /// The certificate e-mail is preferred over the profile's; CanSignInAgain implies a profile
    /// exists, which the null-forgiving access relies on.
    /// </summary>
    public string Email => IsSignedIn && (ActivePayload?.Email ?? _profile?.Email) is { Length: > 0 } email
        ? email.Trim()
        : CanSignInAgain ? $"Signed out on this device · {_profile!.DisplayName.Trim()}"
            : IsLicensed ? "MOLDS Starter · Free" : "No MOLDS account is linked on this device";

    public string Initial => IsSignedIn && DisplayName is { Length: > 0 } name && name != "Not signed in"
        ? char.ToUpperInvariant(name[0]).ToString()
        : "M";

    /// <summary>
    /// A signed-in account with no tier text still reads as Elite, matching the Elite default in
    /// CurrentPlan.
    /// </summary>
    public string TierLabel => IsSignedIn && (ActivePayload?.Tier ?? _profile?.Tier) is { Length: > 0 } tier
        ? tier.Trim()
        : "MOLDS Elite";

    public string RailBadgeLabel => HasEliteTier ? "Elite" : HasPremiumTier ? "Premium" : "Account";

    public string LinkedLabel => IsSignedIn && _profile is not null && !string.IsNullOrWhiteSpace(_profile.Provider)
        ? !string.IsNullOrWhiteSpace(_profile.Email) ? $"{_profile.Provider.Trim()} ({_profile.Email.Trim()})" : _profile.Provider.Trim()
        : "Not linked";

    /// <summary>
    /// The owned plan, from the signed certificate on a licensed install or the stored
    /// profile otherwise; <c>null</c> while nobody is signed in.
    /// </summary>
    public ElitePlan? CurrentPlan
    {
        get
        {
            if (!IsSignedIn) return null;

            // An unparseable or missing tier defaults to Elite before the plan lookup.
            var tier = MoldsTiers.Parse(ActivePayload?.Tier ?? _profile?.Tier) ?? MoldsTier.Elite;
            return MoldsPlanCatalog.Find(tier, ActivePayload?.Plan ?? _profile?.Plan);
        }
    }

    private DateOnly? ActivatedOn
    {
        get
        {
            if (!IsSignedIn) return null;
            return ActivePayload?.ActivatedOn ?? _profile?.ActivatedOn;
        }
    }

    public ElitePlan SelectedPlan
    {
        get => _selectedPlan;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (SetProperty(ref _selectedPlan, value)) RaisePlanProperties();
        }
    }

    public bool IsSelectedPlanCurrent => CurrentPlan is { } current && current == SelectedPlan;

    public string RenewalLabelFor(ElitePlan plan) =>
        ElitePlanCatalog.RenewalLabel(plan, _today(), ActivatedOn, CurrentPlan is { } current && current == plan);

    /// <summary>The renewal line for whatever plan is currently selected, for the strip below the cards.</summary>
    public string RenewalLabel => ElitePlanCatalog.RenewalLabel(SelectedPlan, _today(), ActivatedOn, IsSelectedPlanCurrent);

    public string SelectedPlanPriceLabel => $"{SelectedPlan.PriceLabel} {SelectedPlan.PeriodLabel}";

    /// <summary>Whether there is any order reference to show for the current plan.</summary>
    public bool HasOrderId => IsLicensed
        ? IsSignedIn && !string.IsNullOrWhiteSpace(_licence.FullOrderId ?? _profile?.OrderId)
        : IsSignedIn && !string.IsNullOrWhiteSpace(_profile!.OrderId);

    /// <summary>The full reference, if there is one.</summary>
    private string? FullOrderId => IsLicensed ? _licence.FullOrderId : _profile?.OrderId?.Trim();

    public bool IsOrderIdRevealed
    {
        get => _isOrderIdRevealed;
        set
        {
            // Reveal can only turn on while an order ID exists; setting true with none stores
            // false.
            if (SetProperty(ref _isOrderIdRevealed, value && HasOrderId))
            {
                OnPropertyChanged(nameof(OrderIdDisplay));
                OnPropertyChanged(nameof(OrderIdToggleGlyph));
                OnPropertyChanged(nameof(OrderIdToggleName));
            }
        }
    }

    /// <summary>
    /// The licensed mask applies to the certificate's order ID; with none, the profile's ID is
    /// masked by the catalogue helper.
    /// </summary>
    public string OrderIdDisplay
        => HasOrderId
            ? IsOrderIdRevealed && FullOrderId is { } full ? full
                : IsLicensed && _licence.FullOrderId is { } order ? LicenseKeyFormat.MaskOrder(order)
                : ElitePlanCatalog.MaskOrderId(_profile!.OrderId)
            : "Not available";

    public string OrderIdToggleGlyph => IsOrderIdRevealed ? "\uED1A" : "\uE890";

    public string OrderIdToggleName => IsOrderIdRevealed ? "Hide order ID" : "Show order ID";

    /// <summary>Copy confirmation shown under the order ID.</summary>
    public string OrderIdCopyStatus
    {
        get => _orderIdCopyStatus;
        private set => SetProperty(ref _orderIdCopyStatus, value);
    }

    #endregion

    /// <summary>
    /// Refreshes the signed snapshot before an operation whose correctness depends
    /// on the producible tier. It fails closed: if the refreshed snapshot does not
    /// reach <paramref name="required"/>, it is applied and the caller must not proceed.
    /// </summary>
    public async Task<bool> ConfirmTierAsync(MoldsTier required)
    {
        // Without a licence service there is nothing to gate, and Free needs no check.
        if (_license is null || required <= MoldsTier.Free) return true;
        // Fail fast without a server round trip when the tier the UI already holds is too low;
        // that state needs no new snapshot.
        if (EffectiveTier < required) return false;

        var refreshed = await _license.ReverifyAsync().ConfigureAwait(true);
        // On success the refreshed snapshot is not applied, so the UI keeps its current state;
        // only a downgrade is pushed into the view.
        if (refreshed.Tier >= required) return true;

        ApplyLicence(refreshed);
        return false;
    }

    private void RaiseLicenceMode()
    {
        OnPropertyChanged(string.Empty);
        LicenceModeChanged?.Invoke(this, EventArgs.Empty);
    }

    #region Plans and tier comparison

    public IReadOnlyList<ElitePlanOptionViewModel> PremiumPlans { get; }

    public IReadOnlyList<ElitePlanOptionViewModel> ElitePlans { get; }

    /// <summary>Which tier's plan matrix is on screen; only Premium and Elite have one.</summary>
    public MoldsTier MatrixTier
    {
        get => _matrixTier;
        set
        {
            var wanted = value == MoldsTier.Premium ? MoldsTier.Premium : MoldsTier.Elite;
            if (!SetProperty(ref _matrixTier, wanted)) return;
            OnPropertyChanged(nameof(Plans));
            OnPropertyChanged(nameof(IsPremiumMatrix));
            OnPropertyChanged(nameof(IsEliteMatrix));
        }
    }

    public ICommand SelectMatrixTierCommand { get; }

    public bool IsPremiumMatrix => _matrixTier == MoldsTier.Premium;

    public bool IsEliteMatrix => _matrixTier == MoldsTier.Elite;

    /// <summary>
    /// Rounds down to a multiple of ten for a "N+" label: 137 controls shows 130, and any count
    /// under 10 shows 0 rather than a misleading small number.
    /// </summary>
    public int AllControlsRoundedCount => _allControlsCount < 10 ? 0 : _allControlsCount / 10 * 10;

    public int PremiumControlsRoundedCount => _premiumUnlockCount < 10 ? 0 : _premiumUnlockCount / 10 * 10;

    /// <summary>
    /// Clamped to at least one so slot labels never show "of 0", even when the payload says zero or
    /// less.
    /// </summary>
    public int LicensedSlots => Math.Max(1, _licence.Payload?.Slots ?? 1);

    /// <summary>
    /// Only an Invalid snapshot whose payload expiry has passed counts as expired; an Active one
    /// with a past date does not.
    /// </summary>
    public bool IsLicenceExpired => _licence.Status == MoldsLicenseStatus.Invalid
        && _licence.Payload?.ExpiresAt is { } expiresAt
        && expiresAt <= DateTimeOffset.UtcNow;

    public MoldsLicenseServerNotice? ServerNotice => _license?.ReadServerNotice();

    public void UpdateTierCatalogCounts(int premiumUnlocked, int allControls)
    {
        _premiumUnlockCount = Math.Max(0, premiumUnlocked);
        _allControlsCount = Math.Max(0, allControls);
        OnPropertyChanged(nameof(FreeComparisonLabel));
        OnPropertyChanged(nameof(PremiumComparisonLabel));
        OnPropertyChanged(nameof(EliteComparisonLabel));
        OnPropertyChanged(nameof(TierComparisonLabel));
    }

    public string FreeComparisonLabel => $"{MoldsTierPolicy.FreeTweakIds.Count} Essential Tweaks";

    public string PremiumComparisonLabel => _premiumUnlockCount < 10
        ? "Windows, Privacy & App Tweaks"
        : $"{_premiumUnlockCount / 10 * 10}+ Windows, Privacy & App Tweaks";

    public string EliteComparisonLabel => _allControlsCount < 10
        ? "All Controls + BIOS NVRAM, NVIDIA Clean Driver & CPU/RAM"
        : $"All {_allControlsCount / 10 * 10}+ Controls + BIOS NVRAM, NVIDIA Clean Driver & CPU/RAM";

    public string TierComparisonLabel =>
        $"Free: {FreeComparisonLabel} · Premium: {PremiumComparisonLabel} · Elite: {EliteComparisonLabel}";

    public IReadOnlyList<ElitePlanOptionViewModel> Plans => _matrixTier == MoldsTier.Premium ? PremiumPlans : ElitePlans;

    public ICommand SelectPlanCommand { get; }

    #endregion

    private void RaiseCommands()
    {
        CommandManager.InvalidateRequerySuggested();
        foreach (var command in new[]
                 {
                     SignOutCommand, SignInAgainCommand, ToggleOrderIdCommand, CopyOrderIdCommand,
                     ToggleLicenseKeyCommand, CopyLicenseKeyCommand, VerifyHardwarePassportCommand,
                     ActivateCommand, DeactivateCommand
                 })
        {
            (command as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    #region Signature and licence key

    public ICommand ToggleLicenseKeyCommand { get; }

    public ICommand CopyLicenseKeyCommand { get; }

    public ICommand VerifyHardwarePassportCommand { get; }

    public string SignatureStatusLabel
    {
        get
        {
            if (!IsSignedIn)
                return IsLicensed ? "MOLDS Free" : CanSignInAgain ? "Signed out" : "No licence on this device";

            if (_previewTier is { } preview && preview < LicensedTier)
                return $"{MoldsTiers.DisplayName(preview)} · Preview";

            if (!IsLicensed)
                return HasEliteTier ? "MOLDS Elite · Active" : $"{TierLabel} · Active";

            return LicensedTier == MoldsTier.Elite
                ? "MOLDS Elite · Active"
                : $"{MoldsTiers.DisplayName(LicensedTier)} · Active";
        }
    }

    public bool HasActiveLicense => IsLicensed
        ? IsSignedIn && LicensedTier != MoldsTier.Free
        : IsSignedIn && CurrentPlan is not null;

    public string SignatureBadgeLabel => IsLicensed
        ? EffectiveTierBadgeLabel
        : HasEliteTier ? "ELITE" : "MOLDS";

    public bool ShowsSignatureBadge => IsLicensed || HasEliteTier;

    public string LicensedTierBadge => $"MOLDS {MoldsTiers.BadgeLabel(LicensedTier)}";

    public bool HasLicensedPlan => IsSignedIn && LicensedTier != MoldsTier.Free;

    public string LicensedTierKey => MoldsTiers.WireName(LicensedTier);

    /// <summary>
    /// The profile key is a fallback when the certificate holds no key, for example after sign-out
    /// cleared FullLicenseKey.
    /// </summary>
    public bool HasLicenseKey => IsLicensed
        ? IsSignedIn && !string.IsNullOrWhiteSpace(_licence.FullLicenseKey ?? _profile?.LicenseKey)
        : IsSignedIn && !string.IsNullOrWhiteSpace(_profile!.LicenseKey);

    /// <summary>
    /// On a licensed install only the certificate key is copied or revealed; the profile fallback
    /// above only makes the control appear.
    /// </summary>
    private string? FullLicenseKey => IsLicensed ? _licence.FullLicenseKey : _profile?.LicenseKey?.Trim();

    public bool IsLicenseKeyRevealed
    {
        get => _isLicenseKeyRevealed;
        set
        {
            if (SetProperty(ref _isLicenseKeyRevealed, value && HasLicenseKey))
            {
                OnPropertyChanged(nameof(LicenseKeyDisplay));
                OnPropertyChanged(nameof(LicenseKeyToggleGlyph));
                OnPropertyChanged(nameof(LicenseKeyToggleName));
            }
        }
    }

    public string LicenseKeyDisplay
        => HasLicenseKey
            ? IsLicenseKeyRevealed && FullLicenseKey is { } full ? full
                : IsLicensed && _licence.FullLicenseKey is { } key ? LicenseKeyFormat.Mask(key)
                : ElitePlanCatalog.MaskLicenseKey(_profile!.LicenseKey)
            : "Not available";

    public string LicenseKeyToggleGlyph => IsLicenseKeyRevealed ? "\uED1A" : "\uE890";

    public string LicenseKeyToggleName => IsLicenseKeyRevealed ? "Hide license key" : "Show license key";

    public string LicenseKeyCopyStatus
    {
        get => _licenseKeyCopyStatus;
        private set => SetProperty(ref _licenseKeyCopyStatus, value);
    }

    private void CopyLicenseKey()
    {
        if (!HasLicenseKey || FullLicenseKey is not { } key) return;

        LicenseKeyCopyStatus = ClipboardWriter(key) ? "Copied!" : "Couldn't copy · try again";
    }

    private void CopyOrderId()
    {
        if (!HasOrderId || FullOrderId is not { } order) return;

        OrderIdCopyStatus = ClipboardWriter(order) ? "Copied!" : "Couldn't copy · try again";
    }

    /// <summary>
    /// Clipboard.SetText throws ExternalException when another process holds the clipboard;
    /// returning false lets the caller show a retry message.
    /// </summary>
    private static bool TryCopy(string value)
    {
        try
        {
            Clipboard.SetText(value);
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }

    #endregion

    #region Hardware passport

    /// <summary>Records this PC's name and firmware fingerprint; an unlicensed profile
    /// with no bound machine is bound to it.</summary>
    public void SetMachine(string? machineName, string? fingerprint)
    {
        _machineName = string.IsNullOrWhiteSpace(machineName) ? null : machineName.Trim();
        _machineFingerprint = string.IsNullOrWhiteSpace(fingerprint) ? null : fingerprint.Trim();

        // Binds only the first time: an unlicensed profile already bound to some fingerprint is
        // never rebound here, so a moved profile shows "Bound to another PC".
        if (!IsLicensed && IsSignedIn && _machineFingerprint is not null
            && string.IsNullOrWhiteSpace(_profile!.BoundMachineFingerprint))
        {
            var bound = _profile with { BoundMachine = _machineName, BoundMachineFingerprint = _machineFingerprint };
            // The in-memory profile changes only if the save succeeded, so memory never runs ahead
            // of disk.
            if (_store.TrySave(bound)) _profile = bound;
        }

        RaisePassportProperties();
        (VerifyHardwarePassportCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    public bool IsPassportBound => IsLicensed
        ? IsSignedIn && _licence.Payload is not null
        : IsSignedIn && !string.IsNullOrWhiteSpace(_profile!.BoundMachineFingerprint);

    /// <summary>
    /// Licensed: verified means an Active snapshot whose payload HWID matches the measured hardware
    /// digest, ignoring case.
    /// </summary>
    public bool IsPassportVerified => IsLicensed
        ? _licence.Status == MoldsLicenseStatus.Active
          && _licence.Hardware is { } hardware
          && string.Equals(_licence.Payload?.Hwid, hardware.Digest, StringComparison.OrdinalIgnoreCase)
        : IsPassportBound && _machineFingerprint is not null
          && string.Equals(_profile!.BoundMachineFingerprint, _machineFingerprint, StringComparison.OrdinalIgnoreCase);

    public string BoundMachineLabel
    {
        get
        {
            if (IsLicensed) return $"Bound Machine: {_machineName ?? _profile?.BoundMachine ?? "This PC"}";

            if (IsPassportVerified && _machineName is not null) return $"Bound Machine: {_machineName}";
            if (IsPassportBound) return $"Bound Machine: {_profile!.BoundMachine ?? _machineName ?? "This PC"}";
            return _machineName is not null ? $"Bound Machine: {_machineName}" : "Bound Machine: reading this PC…";
        }
    }

    public string PassportStatusLabel
    {
        get
        {
            if (!IsLicensed)
            {
                if (!IsSignedIn) return "Sign in to bind this PC";
                if (_machineFingerprint is null) return "Reading firmware identity…";
                if (IsPassportVerified) return "UEFI/SMBIOS Verified";
                return IsPassportBound ? "Bound to another PC" : "Not bound yet";
            }

            if (_licence.Status == MoldsLicenseStatus.Checking) return "Reading the hardware signature…";
            if (IsPassportVerified) return "UEFI/SMBIOS & HWID Verified";
            return _licence.Status == MoldsLicenseStatus.Active ? "HWID not verified" : "No licence bound to this PC";
        }
    }

    public string HwidLabel => _licence.Hardware?.Label ?? "HWID · reading…";

    public bool HasHwid => IsLicensed;

    public string HardwareSlotLabel
    {
        get
        {
            // Licensed installs show this PC as the one active slot only when verified; slots come
            // from the certificate.
            if (IsLicensed) return SlotLabel(IsPassportVerified ? 1 : 0, LicensedSlots);

            if (IsPassportVerified) return "1 of 1 Hardware Slot Active";
            return IsPassportBound ? "1 of 1 Hardware Slot in use by another PC" : "0 of 1 Hardware Slot Active";
        }
    }

    private static string SlotLabel(int active, int slots)
    {
        // The singular wording is used only for exactly one slot.
        if (slots == 1) return $"{active} of 1 Hardware Slot Active";
        return active == 1
            ? $"1 of {slots} Hardware Slots Active"
            : $"0 of {slots} Hardware Slots Active";
    }

    public string PassportCheckStatus
    {
        get => _passportCheckStatus;
        private set => SetProperty(ref _passportCheckStatus, value);
    }

    public bool IsVerifyingHardware => _isVerifyingHardware;

    private async Task VerifyHardwarePassportAsync()
    {
        if (_license is null)
        {
            VerifyHardwarePassport();
            return;
        }

        // Guards overlapping checks.
        if (!IsSignedIn || _isVerifyingHardware) return;

        _isVerifyingHardware = true;
        OnPropertyChanged(nameof(IsVerifyingHardware));
        (VerifyHardwarePassportCommand as RelayCommand)?.RaiseCanExecuteChanged();
        PassportCheckStatus = "Reading the hardware signature…";

        try
        {
            var service = _license;
            // The local fingerprint read runs off the UI thread; the server is asked only if it
            // matched.
            var check = await Task.Run(service.VerifyHardware).ConfigureAwait(true);
            PassportCheckStatus = check.Message;

            if (check.Matched)
            {
                PassportCheckStatus = $"{check.Message} · asking the licence server…";
                var outcome = await service.VerifyWithServerAsync(_machineName).ConfigureAwait(true);
                // With no server reply and a failure, the local result stays in front of the error
                // so the user still sees the local match.
                PassportCheckStatus = outcome.Server is null && !outcome.Success
                    ? $"{check.Message} · {outcome.Message}"
                    : outcome.Message;
                // Without a server reply the snapshot is not applied, so a network failure cannot
                // change the licence state.
                if (outcome.Server is not null) ApplyLicence(outcome.Snapshot);
            }
        }
        finally
        {
            _isVerifyingHardware = false;
            OnPropertyChanged(nameof(IsVerifyingHardware));
            (VerifyHardwarePassportCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    private void VerifyHardwarePassport()
    {
        // Needs a fingerprint; before SetMachine has run there is nothing to compare.
        if (!IsSignedIn || _machineFingerprint is null) return;

        if (!IsPassportBound)
        {
            var bound = _profile! with { BoundMachine = _machineName, BoundMachineFingerprint = _machineFingerprint };
            if (_store.TrySave(bound)) _profile = bound;
        }

        PassportCheckStatus = IsPassportVerified
            ? $"Checked {DateTime.Now:HH:mm} · this PC matches its passport"
            : $"Checked {DateTime.Now:HH:mm} · this PC does not match the bound machine";
        RaisePassportProperties();
    }

    private void RaisePassportProperties()
    {
        OnPropertyChanged(nameof(IsPassportBound));
        OnPropertyChanged(nameof(IsPassportVerified));
        OnPropertyChanged(nameof(BoundMachineLabel));
        OnPropertyChanged(nameof(PassportStatusLabel));
        OnPropertyChanged(nameof(HardwareSlotLabel));
        OnPropertyChanged(nameof(HwidLabel));
    }

    #endregion

    #region Live metrics

    public void UpdateLiveMetrics(int controlsUnlocked, int biosControlsMapped, int refreshRateHz)
    {
        _controlsUnlocked = Math.Max(0, controlsUnlocked);
        _biosControlsMapped = Math.Max(0, biosControlsMapped);
        // A non-positive rate keeps the last known value instead of wiping the label.
        if (refreshRateHz > 0) _refreshRateHz = refreshRateHz;

        OnPropertyChanged(nameof(ControlsUnlockedLabel));
        OnPropertyChanged(nameof(BiosMappedLabel));
        OnPropertyChanged(nameof(FluidEngineLabel));
        OnPropertyChanged(nameof(FluidTransitionsTitle));
    }

    public string ControlsUnlockedLabel => _controlsUnlocked < 10
        ? $"{_controlsUnlocked} OS & GPU Controls Unlocked"
        : $"{_controlsUnlocked / 10 * 10}+ OS & GPU Controls Unlocked";

    public string BiosMappedLabel => _biosControlsMapped <= 0
        ? "BIOS NVRAM Mapping on First BIOS Visit"
        : $"{_biosControlsMapped} BIOS NVRAM Controls Mapped";

    public string FluidEngineLabel => _refreshRateHz <= 0 ? "Fluid Engine" : $"{_refreshRateHz}Hz Fluid Engine";

    public string FluidTransitionsTitle => _refreshRateHz <= 0
        ? "Fluid transitions & smooth wheel"
        : $"{_refreshRateHz}Hz fluid transitions & smooth wheel";

    #endregion

    #region Session

    public ICommand ToggleOrderIdCommand { get; }

    public ICommand CopyOrderIdCommand { get; }

    public ICommand SignOutCommand { get; }

    public ICommand SignInAgainCommand { get; }

    /// <summary>
    /// While Checking, a non-Free provisional tier counts as signed in so a returning user does not
    /// see the activation panel flash.
    /// </summary>
    public bool IsSignedIn => IsLicensed
        ? _licence.Status == MoldsLicenseStatus.Active
          || _licence.Status == MoldsLicenseStatus.Checking && _provisionalTier != MoldsTier.Free
        : _profile is { SignedIn: true };

    public bool IsSessionSignedOut => IsLicensed ? ShowsActivationPanel : CanSignInAgain;

    public bool CanSignInAgain => !IsLicensed && _profile is { SignedIn: false };

    private void SetSignedIn(bool signedIn)
    {
        // Only unlicensed profiles flip this flag; licensed sign-in goes through activation.
        if (IsLicensed || _profile is null || _profile.SignedIn == signedIn) return;

        var updated = _profile with { SignedIn = signedIn };
        // If saving fails, nothing changes in memory, so the UI never claims a state the store
        // does not hold.
        if (!_store.TrySave(updated)) return;

        _profile = updated;
        _isOrderIdRevealed = false;
        _isLicenseKeyRevealed = false;
        OrderIdCopyStatus = string.Empty;
        LicenseKeyCopyStatus = string.Empty;
        _selectedPlan = CurrentPlan ?? _selectedPlan;

        OnPropertyChanged(string.Empty);
        RaisePlanProperties();
        RaiseCommands();
    }

    private void RaisePlanProperties()
    {
        OnPropertyChanged(nameof(SelectedPlan));
        OnPropertyChanged(nameof(IsSelectedPlanCurrent));
        OnPropertyChanged(nameof(RenewalLabel));
        OnPropertyChanged(nameof(SelectedPlanPriceLabel));

        foreach (var option in PremiumPlans.Concat(ElitePlans)) option.RaiseSelection();
    }

    #endregion

    #region Preferences

    public bool SmartVendorFiltering
    {
        get => _smartVendorFiltering;
        set => SetPreference(ref _smartVendorFiltering, value, (preferences, wanted) => preferences.TrySetSmartVendorFiltering(wanted));
    }

    public bool ShowTabProgressBar
    {
        get => _showTabProgressBar;
        set => SetPreference(ref _showTabProgressBar, value, (preferences, wanted) => preferences.TrySetShowTabProgressBar(wanted));
    }

    public bool ShowNotAppliedHints
    {
        get => _showNotAppliedHints;
        set => SetPreference(ref _showNotAppliedHints, value, (preferences, wanted) => preferences.TrySetShowNotAppliedHints(wanted));
    }

    public bool SmoothTransitions
    {
        get => _smoothTransitions;
        set
        {
            // The global motion flag follows only a write that succeeded.
            if (SetPreference(ref _smoothTransitions, value, (preferences, wanted) => preferences.TrySetPlayMotionWithoutWindowsAnimations(wanted)))
                MoldsMotion.PlaysWithoutWindowsAnimations = _smoothTransitions;
        }
    }

    public bool ShareBiosSettings
    {
        get => _shareBiosSettings;
        set => SetPreference(ref _shareBiosSettings, value, (preferences, wanted) => preferences.TrySetShareBiosSettings(wanted));
    }

    public bool UsageAnalytics
    {
        get => _usageAnalytics;
        set => SetPreference(ref _usageAnalytics, value, (preferences, wanted) => preferences.TrySetUsageAnalytics(wanted));
    }

    /// <summary>Loads the switches from the stored preferences and writes through them from now on.</summary>
    public void AttachPreferences(DesktopPreferences preferences)
    {
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        _showTabProgressBar = preferences.ShowTabProgressBar;
        _showNotAppliedHints = preferences.ShowNotAppliedHints;
        _smoothTransitions = preferences.PlayMotionWithoutWindowsAnimations;
        _shareBiosSettings = preferences.ShareBiosSettings;
        _usageAnalytics = preferences.UsageAnalytics;
        _smartVendorFiltering = preferences.SmartVendorFiltering;

        OnPropertyChanged(nameof(SmartVendorFiltering));
        OnPropertyChanged(nameof(ShowTabProgressBar));
        OnPropertyChanged(nameof(ShowNotAppliedHints));
        OnPropertyChanged(nameof(SmoothTransitions));
        OnPropertyChanged(nameof(ShareBiosSettings));
        OnPropertyChanged(nameof(UsageAnalytics));
    }

    /// <summary>Mirrors a motion setting changed elsewhere without writing it back.</summary>
    public void SyncSmoothTransitions(bool value)
    {
        // Updates the field directly, bypassing SetPreference, so the stored preference is not
        // written again.
        if (_smoothTransitions == value) return;

        _smoothTransitions = value;
        OnPropertyChanged(nameof(SmoothTransitions));
    }

    private bool SetPreference(ref bool field, bool value, Func<DesktopPreferences, bool, bool> write)
    {
        // Returns false on no-op so callers such as SmoothTransitions run side effects only on a
        // real change.
        if (field == value) return false;

        // A failed write keeps the old value; the refresh puts the switch back.
        if (_preferences is not null && !write(_preferences, value))
        {
            // The field is untouched, but raising changed makes a two-way bound toggle re-read the
            // old value.
            OnPropertyChanged(string.Empty);
            return false;
        }

        field = value;
        OnPropertyChanged(string.Empty);
        return true;
    }

    #endregion
}
