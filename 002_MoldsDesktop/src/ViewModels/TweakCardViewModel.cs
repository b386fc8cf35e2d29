/*
 * Turns one tweak-card contract into the texts, colours, flags and tooltips that a desktop card or
 * row binds to. It adds local runtime facts the contract does not carry: restore-point ownership
 * and its finish time, detection freshness, a toggle in progress, a switch outcome notice, a
 * browser-policy ownership issue, a shared-value owner, a locked tier and a vendor label. Nearly
 * every public property is recomputed on each read from the contract plus these fields; only the
 * settings preview and the required tier are cached. Each mutator therefore raises change
 * notifications for the properties that read the field it changed. Update replaces the contract
 * and re-announces almost everything through RaiseAllProperties, RaisePremiumInteractionProperties
 * and RaiseRowProjection. Toggle interaction and the compact action stay disabled until
 * MarkDetectionFresh(true) is called.
 */
using Molds.Contracts.Presentation;
using Molds.Core.Gpu;
using Molds.Core.Branding;
using Molds.Core.Bios.Nvram;
using Molds.Core.Domain;
using Molds.Application.Licensing;
using Molds.Application.Presentation;
using Molds.Core.Privacy;
using Molds.Desktop.Services;
using Molds.Platform.Windows.Recovery;
using Molds.Platform.Windows.Recipes;

namespace Molds.Desktop.ViewModels;

public sealed class TweakCardViewModel : ObservableObject
{
    /// <summary>
    /// The current card data. Only Update replaces it, and that path re-raises every derived
    /// property.
    /// </summary>
    private TweakCardContract _contract;
    /// <summary>
    /// Backing value for HasOwnedRestorePoint. It is fed from UpdateRestoreOwnership and stays
    /// false until that is called.
    /// </summary>
    private bool _hasOwnedRestorePoint;
    /// <summary>
    /// True between BeginToggleTransition and EndToggleTransition. While it is set, the switch, row
    /// text and tones show the requested target instead of the detected state.
    /// </summary>
    private bool _isToggleTransitioning;
    /// <summary>
    /// Target from the last BeginToggleTransition. It is kept after the transition ends, but
    /// ToggleVisualIsOn and PendingIntentLabel only read it while a transition is running.
    /// </summary>
    private bool _toggleTransitionTargetIsOn;
    /// <summary>
    /// Starts false, so a new card reports stale detection and blocks toggle and compact actions
    /// until MarkDetectionFresh(true).
    /// </summary>
    private bool _isDetectionFresh;
    /// <summary>
    /// Set by RememberApplicationLevelRefusal. It is cleared when detection goes stale and whenever
    /// Update installs a contract, so it only holds for the detection and contract it was recorded
    /// against.
    /// </summary>
    private bool _hasRefusedApplicationLevel;
    /// <summary>
    /// Non-null text marks an ownership problem on a fixed browser policy. It blocks the compact
    /// action and replaces the state label, tooltip and row text for those cards.
    /// </summary>
    private string? _browserMemoryOwnerIssue;
    /// <summary>
    /// Stored already trimmed and never whitespace-only; null means no notice.
    /// </summary>
    private string? _switchOutcomeNotice;
    /// <summary>
    /// Filled lazily by SettingsPreview on first read and never reset afterwards.
    /// </summary>
    private IReadOnlyList<string>? _settingsPreview;
    private string? _requiredVendorLabel;
    /// <summary>
    /// Filled lazily by RequiredTier on first read and kept for the life of the instance.
    /// </summary>
    private MoldsTier? _requiredTier;
    /// <summary>
    /// Null while the card is not tier locked. It is set only through SetLockedTier.
    /// </summary>
    private MoldsTier? _lockedTier;
    /// <summary>
    /// Finish time of the owned change. It is forced to null whenever ownership is false, so
    /// IsRestartPending cannot become true without a receipt.
    /// </summary>
    private DateTimeOffset? _ownedChangeFinishedAtUtc;

    public TweakCardViewModel(TweakCardContract contract)
    {
        // Assigned to the field rather than the property, so no change notifications fire during
        // construction. Validate then runs, and any exception it throws aborts construction.
        _contract = contract ?? throw new ArgumentNullException(nameof(contract));
        contract.Validate();
    }

    public TweakCardContract Contract
    {
        get => _contract;
        private set
        {
            // SetProperty reports true only when the new contract differs. An equal contract
            // therefore raises nothing here, which is why Update announces its own flag reset
            // separately.
            if (SetProperty(ref _contract, value))
            {
                RaiseAllProperties();
            }
        }
    }

    public string Id => Contract.Id;
    public UiCategory Category => Contract.Category;
    public string CategoryLabel => TweakCardSearchIndex.FormatCategory(Contract.Category);
    public string Title => Contract.Title;
    public string ShortDescription => Contract.ShortDescription;
    public string DetailedDescription => Contract.DetailedDescription;
    /// <summary>
    /// The advanced telemetry check runs first because IsCompatibilityTelemetryLockdown is also
    /// true for that id. Every other card falls back to the contract's detailed description.
    /// </summary>
    public string DetailsDescription => IsAdvancedTelemetry ? "Configures selected Windows and PowerShell telemetry settings where supported. Disabling Device Management WAP Push can interrupt Intune synchronization. Effective data collection is not verified. Restore covers only configuration backed up and owned by this transaction." :
        IsCompatibilityTelemetryLockdown ? "Reduces recurring Windows compatibility telemetry while keeping update checks and protected diagnostics untouched. Disabling Device Management WAP Push can interrupt Intune synchronization. Running task instances may continue. Effective collection is not verified. Restore covers only backed up and owned configuration; conflicts are preserved." :
        DetailedDescription;
    public string Tooltip => Contract.Tooltip;
    public TweakCardState State => Contract.State;
    public UiRiskLevel RiskLevel => Contract.RiskLevel;
    public GeneralSection? GeneralSection => Contract.GeneralSection;
    public ProductAreaSection? ProductAreaSection => Contract.ProductAreaSection;
    public UiPerformanceTier PerformanceTier => Contract.PerformanceTier;
    public string PerformanceTierLabel => Contract.PerformanceTier.ToString();
    /// <summary>
    /// Tiers not listed here fall to the last colour.
    /// </summary>
    public string PerformanceTierColor => Contract.PerformanceTier switch
    {
        UiPerformanceTier.Privacy => "#51D88A",
        UiPerformanceTier.Performance => "#9A8CFF",
        UiPerformanceTier.Advanced => "#26BDF2",
        UiPerformanceTier.Experimental => "#F5C15D",
        UiPerformanceTier.Extreme => "#FF657A",
        _ => "#8798AC"
    };
    /// <summary>
    /// A Recommended recommendation is downgraded to Optional for tweaks marked as not for everyone.
    /// Every label and color derived from it follows this.
    /// </summary>
    public UiRecommendationLevel RecommendationLevel => Contract.RecommendationLevel == UiRecommendationLevel.Recommended &&
        CustomerCopy.IsNotForEveryone(Id)
            ? UiRecommendationLevel.Optional
            : Contract.RecommendationLevel;
    public string RecommendationLabel => RecommendationLevel.ToString();
    public string RecommendationColor => RecommendationLevel switch
    {
        UiRecommendationLevel.Recommended => "#51D88A",
        UiRecommendationLevel.Optional => "#26BDF2",
        UiRecommendationLevel.Advanced => "#F5C15D",
        UiRecommendationLevel.Experimental => "#FF657A",
        _ => "#8798AC"
    };
    public string ImpactLabel => Contract.ImpactLabel;
    /// <summary>
    /// Translation is keyed by Id, with the English text passed alongside. RefreshLocalization
    /// re-announces these after a language change.
    /// </summary>
    public string DisplayTitle => MoldsLocalization.Instance.TranslateTitle(Id, EnglishTitle);
    public string DisplayDescription => MoldsLocalization.Instance.TranslateDescription(Id, EnglishDescription);
    /// <summary>
    /// The unified policy's title for the contract is passed, with the Id, through the presentation
    /// policy. That result is the English source for translation; the description below is built
    /// the same way.
    /// </summary>
    private string EnglishTitle => MoldsPresentationPolicy.GetTitle(Id, UnifiedCardPresentationPolicy.GetDisplayTitle(Contract));
    private string EnglishDescription => MoldsPresentationPolicy.GetDescription(Id, UnifiedCardPresentationPolicy.GetDisplayDescription(Contract));
    /// <summary>
    /// Uses the per-Id customer description when one exists, otherwise a simplified form of the
    /// English description, and then translates it.
    /// </summary>
    public string RowDescription => MoldsLocalization.Instance.TranslateDescription(Id, CustomerDescriptions.Get(Id) ?? CustomerDescriptions.Simplify(EnglishDescription));

    /// <summary>
    /// Raises only the translated texts. GeneralTitle is included because it forwards DisplayTitle.
    /// </summary>
    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(DisplayDescription));
        OnPropertyChanged(nameof(RowDescription));
        OnPropertyChanged(nameof(GeneralTitle));
    }
    public string CardIconGlyph => UnifiedCardPresentationPolicy.GetIconGlyph(Contract);
    public bool HasConnectedDesktopAction => UnifiedCardPresentationPolicy.HasConnectedDesktopAction(Contract);
    public bool IsVisibleInMoldsSurface => MoldsPresentationPolicy.IsVisible(Id);
    public int AdamDisplayOrder => MoldsPresentationPolicy.GetOrder(Id);
    public bool IsAdamAction => MoldsPresentationPolicy.IsAction(Id);

    /// <summary>
    /// Whether a local runtime receipt proves that this exact card contains a MOLDS-owned
    /// restore point. This is deliberately separate from the sanitized contract, which only
    /// exposes documentation-level restore capability and never local receipt detail.
    /// </summary>
    public bool HasOwnedRestorePoint
    {
        get => _hasOwnedRestorePoint;
        private set
        {
            // Ownership changes the toggle state, the reset options and many labels, so the
            // premium set and the row projection are re-raised. Assigning an unchanged value
            // raises nothing.
            if (SetProperty(ref _hasOwnedRestorePoint, value))
            {
                RaisePremiumInteractionProperties();
            }
        }
    }

    /// <summary>
    /// The prefix match ignores case, unlike the ordinal firmware prefix check.
    /// </summary>
    public bool IsApplicationOptimization => Id.StartsWith("apps.optimize-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exactly three preset ids qualify. IsFixedBrowserPolicyChoice adds one update-channel policy
    /// id to them.
    /// </summary>
    public bool IsBrowserMemoryPreset => Id is "apps.chrome.balanced-memory-saver-policy"
        or "apps.edge.balanced-efficiency-policy"
        or "apps.brave.balanced-memory-saver-policy";

    public bool IsFixedBrowserPolicyChoice => IsBrowserMemoryPreset
        || Id == "apps.edge.manual-channel-updates-policy";

    /// <summary>
    /// Requires fresh detection. A fixed browser policy with an unresolved ownership issue is
    /// blocked even when fresh; every other card ignores the issue.
    /// </summary>
    public bool CanInvokeCompactAction => IsDetectionFresh && !(IsFixedBrowserPolicyChoice && _browserMemoryOwnerIssue is not null);

    public void UpdateBrowserMemoryOwnerIssue(string? issue)
    {
        // There is no equality check, so every call raises the dependent texts even when the issue
        // text is unchanged.
        _browserMemoryOwnerIssue = issue;
        OnPropertyChanged(nameof(CanInvokeCompactAction));
        OnPropertyChanged(nameof(CustomerStatusToolTip));
        OnPropertyChanged(nameof(CustomerStateLabel));
        OnPropertyChanged(nameof(RowStateText));
        OnPropertyChanged(nameof(HasRowStateText));
        OnPropertyChanged(nameof(ShowsRowStateLine));
    }

    public bool IsReadOnlyAudit => IsCompatibilityTelemetryAudit || IsAdvancedDiagnosticsAudit || IsPrivacyInfrastructureAudit;

    /// <summary>
    /// Only available cards with a connected action get a toggle. A benchmark-gated card still gets
    /// one when it can reset to a default or is listed as a shown benchmark row. Application
    /// optimizations, fixed browser policies, audits and action cards use the compact button or the
    /// read-only indicator instead.
    /// </summary>
    public bool ShowsPremiumToggle =>
        HasConnectedDesktopAction &&
        !IsUnavailable &&
        (!RequiresBenchmark || SupportsWindowsDefaultReset || MoldsPresentationPolicy.IsShownBenchmarkRow(Id)) &&
        !IsApplicationOptimization &&
        !IsFixedBrowserPolicyChoice &&
        !IsReadOnlyAudit &&
        !IsAdamAction;

    /// <summary>
    /// Detected on states count as on. Among all other states, only an owned receipt on an
    /// edition-unsupported card turns the toggle on, which lets the user switch it off to restore.
    /// </summary>
    public bool ToggleIsOn => State switch
    {
        TweakCardState.AlreadyOptimized or TweakCardState.Applied => true,
        _ => HasOwnedReceiptOutsideEdition
    };

    /// <summary>
    /// All five conditions must hold: an owned receipt, fresh detection, a NotApplicable state, a
    /// reversible contract and a per-Id policy allowance. It reads Contract.IsReversible, not the
    /// narrower IsReversible property.
    /// </summary>
    public bool HasOwnedReceiptOutsideEdition => HasOwnedRestorePoint &&
        IsDetectionFresh &&
        State == TweakCardState.NotApplicable &&
        Contract.IsReversible &&
        MoldsPresentationPolicy.RestoresOwnedReceiptOutsideEdition(Id);

    public bool IsToggleTransitioning => _isToggleTransitioning;

    /// <summary>
    /// While a change runs, the switch shows the requested target instead of the last detected
    /// value, so it does not jump back before verification.
    /// </summary>
    public bool ToggleVisualIsOn => IsToggleTransitioning ? _toggleTransitionTargetIsOn : ToggleIsOn;
    public string? SwitchOutcomeNotice => _switchOutcomeNotice;
    public bool HasSwitchOutcomeNotice => !string.IsNullOrEmpty(_switchOutcomeNotice);

    public void ShowSwitchOutcomeNotice(string? notice)
    {
        // Null, empty and whitespace notices all become null, which clears the notice; other
        // notices are trimmed. So " Done " after "Done" counts as the same notice, and the second
        // call raises nothing.
        notice = string.IsNullOrWhiteSpace(notice) ? null : notice.Trim();
        if (string.Equals(_switchOutcomeNotice, notice, StringComparison.Ordinal))
        {
            return;
        }

        _switchOutcomeNotice = notice;
        OnPropertyChanged(nameof(SwitchOutcomeNotice));
        OnPropertyChanged(nameof(HasSwitchOutcomeNotice));
        // The notice takes precedence in RowStateText and sets the tone to Attention, so the whole
        // row projection is re-raised.
        RaiseRowProjection();
    }

    public void BeginToggleTransition(bool targetIsOn)
    {
        // An earlier outcome notice is cleared first. Otherwise it would reappear as the row text
        // as soon as the transition ends.
        ShowSwitchOutcomeNotice(null);
        _toggleTransitionTargetIsOn = targetIsOn;
        // IsToggleTransitioning is raised only on the false-to-true edge. A second call while
        // already transitioning just retargets the visual state and the pending label.
        if (!_isToggleTransitioning)
        {
            _isToggleTransitioning = true;
            OnPropertyChanged(nameof(IsToggleTransitioning));
        }
        OnPropertyChanged(nameof(ToggleVisualIsOn));
        OnPropertyChanged(nameof(CustomerStateLabel));
        RaiseRowProjection();
    }

    public void EndToggleTransition()
    {
        // A call without an active transition raises nothing, so repeated or unmatched calls are
        // harmless.
        if (!_isToggleTransitioning)
        {
            return;
        }

        // After this, the visual switch reads ToggleIsOn again, which reflects whatever contract
        // was last passed to Update.
        _isToggleTransitioning = false;
        OnPropertyChanged(nameof(IsToggleTransitioning));
        OnPropertyChanged(nameof(ToggleVisualIsOn));
        OnPropertyChanged(nameof(CustomerStateLabel));
        RaiseRowProjection();
    }

    /// <summary>
    /// One atomic row decision shared by the state line, tone, active count, and change marker.
    /// </summary>
    private void RaiseRowProjection()
    {
        // The transition and notice mutators call this directly. Ownership, freshness, refusal,
        // shared-owner and contract changes reach it through RaisePremiumInteractionProperties.
        OnPropertyChanged(nameof(ToggleTransitionTargetIsOn));
        OnPropertyChanged(nameof(PendingIntentLabel));
        OnPropertyChanged(nameof(RowStateText));
        OnPropertyChanged(nameof(HasRowStateText));
        OnPropertyChanged(nameof(ShowsRowStateLine));
        OnPropertyChanged(nameof(RowStateTone));
        OnPropertyChanged(nameof(CountsAsActive));
        OnPropertyChanged(nameof(IsChangedByMolds));
        OnPropertyChanged(nameof(AccentTone));
        OnPropertyChanged(nameof(ShowsLockedOn));
        OnPropertyChanged(nameof(ClassificationLabel));
        OnPropertyChanged(nameof(AccessibleStateDescription));
    }

    public bool IsDetectionFresh => _isDetectionFresh;

    public void MarkDetectionFresh(bool isFresh)
    {
        // An unchanged freshness value raises nothing.
        if (_isDetectionFresh == isFresh)
        {
            return;
        }

        _isDetectionFresh = isFresh;
        // Going stale drops any recorded application-level refusal, because it was tied to the
        // earlier detection. Becoming fresh leaves the flag as it is.
        if (!isFresh)
        {
            _hasRefusedApplicationLevel = false;
        }

        OnPropertyChanged(nameof(IsDetectionFresh));
        RaisePremiumInteractionProperties();
    }

    /// <summary>
    /// Offered only while a refusal recorded against fresh detection still stands, on an
    /// application optimization with a connected action whose state is currently Unsupported.
    /// </summary>
    public bool CanChooseAnotherApplicationLevel =>
        _hasRefusedApplicationLevel &&
        IsDetectionFresh &&
        IsApplicationOptimization &&
        HasConnectedDesktopAction &&
        State == TweakCardState.Unsupported;

    public void RememberApplicationLevelRefusal()
    {
        // The flag is recomputed, not simply set to true. Outside a fresh, Unsupported application
        // optimization, the call clears it.
        _hasRefusedApplicationLevel = IsDetectionFresh && IsApplicationOptimization && State == TweakCardState.Unsupported;
        RaisePremiumInteractionProperties();
    }

    #region BIOS / firmware — shown only where a read actually proved the current value

    /// <summary>
    /// Ordinal prefix, so the case must match exactly.
    /// </summary>
    public bool IsBiosFirmwareCard => Id.StartsWith("bios.nvram.", StringComparison.Ordinal);
    /// <summary>
    /// The binding mode is compared with exact ordinal strings. Any other mode, or a non-firmware
    /// card, makes both flags false.
    /// </summary>
    public bool IsBiosScriptBound => IsBiosFirmwareCard && Contract.FirmwareBindingMode == "ScewinScriptBound";
    public bool IsBiosNativeBound => IsBiosFirmwareCard && Contract.FirmwareBindingMode == "NativeOffsetBound";
    /// <summary>
    /// Script-bound cards trust the contract's documented-alternative flag. Other firmware cards
    /// need the bundled recipe definitions and a recipe for this Id that documents an off value; a
    /// missing recipe or an unbundled build gives false.
    /// </summary>
    private bool HasBiosOffOption => IsBiosFirmwareCard && (IsBiosScriptBound
        ? Contract.HasDocumentedFirmwareAlternative == true
        : NvramRecipeDefinitions.IsBundled && NvramRecipeDefinitions.Find(Id)?.HasDocumentedOff == true);
    /// <summary>
    /// Empty for non-firmware cards, so RowStateText and ShowsRowStateLine can test it with
    /// IsNullOrEmpty.
    /// </summary>
    private string BiosWriteNotice => IsBiosFirmwareCard
        ? Desktop.ViewModels.Bios.BiosNvramPresentation.WriteNotice(Contract.CurrentState)
        : string.Empty;

    /// <summary>
    /// True when the card is on without a MOLDS-owned restore point and without a documented firmware
    /// OFF option, and its on state is a known default, so nothing applied by MOLDS could be undone.
    /// </summary>
    public bool IsWindowsDefaultState => ToggleIsOn
        && !HasOwnedRestorePoint
        && !HasBiosOffOption
        && (WindowsDefaultResetDefinitions.DefaultStateIds.Contains(Id) || Contract.IsDefaultState);

    /// <summary>
    /// Applies to catalog-listed cards that read as on, with no owned receipt and no outside
    /// control. A contract default state qualifies only when a firmware off option exists, and
    /// firmware cards need that option in any case. Example: a non-firmware card that is on,
    /// unowned, not default and in the catalog qualifies; the same card flagged as default does
    /// not.
    /// </summary>
    public bool SupportsWindowsDefaultReset => ToggleIsOn
        && !HasOwnedRestorePoint
        && !IsExternallyControlled
        && (!Contract.IsDefaultState || HasBiosOffOption)
        && ExternalResetCatalog.IsWindowsDefaultReset(Id)
        && (!IsBiosFirmwareCard || HasBiosOffOption);

    /// <summary>
    /// Extends the default reset with a separate catalog. That extra path also requires the
    /// narrower IsReversible and an unowned on state.
    /// </summary>
    public bool SupportsMoldsExternalReset => SupportsWindowsDefaultReset
        || (ToggleIsOn && IsReversible && !HasOwnedRestorePoint && MoldsExternalResetCatalog.CanReset(Id));
    #endregion

    /// <summary>
    /// Needs fresh detection and a visible toggle not held by a shared-value owner. The card must
    /// then be off and ready, or on with a way back: a default reset, an owned receipt or an
    /// external reset (the last two also need IsReversible). An on card set outside the application
    /// with neither reset is therefore not interactive.
    /// </summary>
    public bool CanToggleInteract =>
        IsDetectionFresh &&
        ShowsPremiumToggle &&
        !IsHeldBySharedValueOwner &&
        (State is TweakCardState.Available or TweakCardState.Recommended or TweakCardState.Optional ||
         (ToggleIsOn && SupportsWindowsDefaultReset) ||
         (ToggleIsOn && IsReversible && (HasOwnedRestorePoint || SupportsMoldsExternalReset)));

    /// <summary>
    /// The compact button replaces the toggle. Fixed browser policies hide it when unavailable. It
    /// shows for ready or benchmark states, for an on browser policy with fresh detection, for an
    /// on application optimization with an owned restore point, or after a refused application
    /// level.
    /// </summary>
    public bool ShowsCompactActionButton =>
        HasConnectedDesktopAction &&
        !ShowsPremiumToggle &&
        (!IsFixedBrowserPolicyChoice || !IsUnavailable) &&
        (State is TweakCardState.Available or TweakCardState.Recommended or TweakCardState.Optional or TweakCardState.BenchmarkRequired ||
         (IsFixedBrowserPolicyChoice && ToggleIsOn && IsDetectionFresh) ||
         (IsApplicationOptimization && ToggleIsOn && IsReversible && HasOwnedRestorePoint) ||
         CanChooseAnotherApplicationLevel);

    /// <summary>
    /// Checked top to bottom: fixed browser policies (Restore when owned, Choose otherwise, worded
    /// per preset or update mode), then action cards, an on application optimization, benchmark
    /// cards, an off application optimization, and finally ActionLabel. Example: an off
    /// apps.optimize- card that needs no benchmark reads "Configure".
    /// </summary>
    public string CompactActionLabel => IsFixedBrowserPolicyChoice
        ? HasOwnedRestorePoint
            ? IsBrowserMemoryPreset ? "Restore preset" : "Restore update mode"
            : IsBrowserMemoryPreset ? "Choose preset" : "Choose update mode"
        : IsAdamAction ? MoldsPresentationPolicy.GetActionLabel(Id)
        : IsApplicationOptimization && ToggleIsOn ? "Restore"
        : RequiresBenchmark ? "Benchmark"
        : IsApplicationOptimization ? "Configure"
        : ActionLabel;

    public bool ShowsPremiumReadOnlyIndicator => !ShowsPremiumToggle && !ShowsCompactActionButton;

    /// <summary>
    /// Unavailable cards get the classified reason from ResolveUnavailableLabel. Available ones
    /// read Audit, Active or the footer action label.
    /// </summary>
    public string PremiumReadOnlyLabel => IsUnavailable
        ? ResolveUnavailableLabel()
        : IsReadOnlyAudit ? "Audit" : ToggleIsOn ? "Active" : FooterActionStateLabel;

    private string ResolveUnavailableLabel()
    {
        // A null detected state is treated as empty, so it falls through every check to
        // "Unavailable".
        var state = Contract.CurrentState ?? string.Empty;
        // This case-sensitive prefix is checked before the case-insensitive contains tests. "Not
        // installed on this PC" gives "Not installed", while "Driver not installed" reaches the
        // next check and gives "Not detected".
        if (state.StartsWith("Not installed", StringComparison.Ordinal))
        {
            return "Not installed";
        }

        if (state.Contains("not detected", StringComparison.OrdinalIgnoreCase) ||
            state.Contains("no compatible", StringComparison.OrdinalIgnoreCase) ||
            state.Contains("not installed", StringComparison.OrdinalIgnoreCase))
        {
            return "Not detected";
        }

        // Runs only after the missing-hardware phrases, so a text containing both kinds of phrase
        // is classed as "Not detected".
        if (state.Contains("not proven", StringComparison.OrdinalIgnoreCase) ||
            state.Contains("will not invent", StringComparison.OrdinalIgnoreCase) ||
            state.Contains("blocked by OEM", StringComparison.OrdinalIgnoreCase) ||
            state.Contains("evidence", StringComparison.OrdinalIgnoreCase))
        {
            return "Evidence gated";
        }

        return "Unavailable";
    }

    /// <summary>
    /// Progress states show the contract's own label. Otherwise the text follows the toggle, then a
    /// benchmark need, then the audit flag.
    /// </summary>
    public string InlineStateLabel => IsUnavailable
        ? "Unavailable"
        : State is TweakCardState.Scanning or TweakCardState.Applying or TweakCardState.Verifying or TweakCardState.Restoring
            ? StateLabel
            : ToggleIsOn ? "On" : RequiresBenchmark ? "Measure" : IsReadOnlyAudit ? "Read only" : "Off";

    public string CustomerStateLabel
    {
        get
        {
            // Fixed browser policies with fresh detection skip the state switch entirely and also
            // ignore a running transition.
            if (IsFixedBrowserPolicyChoice && IsDetectionFresh && !IsUnavailable)
            {
                return _browserMemoryOwnerIssue is not null ? "Saved ownership needs review"
                    : HasOwnedRestorePoint ? "MOLDS configuration original saved"
                    : "Current policy configuration observed";
            }

            // Arm order matters: progress and failure states win, then stale detection, outside
            // control, and owned or unowned on states. Restored, Informational, BenchmarkRequired
            // and the ready states are reached only with fresh detection and no outside control,
            // and ToggleIsOn is false for all of them.
            return IsToggleTransitioning ? "Changing · verification pending"
                : State switch
            {
                TweakCardState.Scanning => "Not checked",
                TweakCardState.Applying => "Applying",
                TweakCardState.Verifying => "Verification pending",
                TweakCardState.Restoring => "Restoring original",
                TweakCardState.RecoveryRequired => "Recovery required",
                TweakCardState.Failed => "Needs attention",
                TweakCardState.Unsupported => "Unsupported",
                TweakCardState.NotApplicable when HasOwnedReceiptOutsideEdition => "Changed by MOLDS",
                TweakCardState.NotApplicable => "Unavailable on this system",
                TweakCardState.RestartRequired => "Restart required",
                _ when !IsDetectionFresh => "Not checked · refresh pending",
                _ when IsExternallyControlled || HasExternalConfiguration => "Managed outside MOLDS",
                _ when ToggleIsOn && HasOwnedRestorePoint => "Changed by MOLDS",
                _ when ToggleIsOn => "Set outside MOLDS",
                TweakCardState.Restored => "Original restored",
                TweakCardState.Informational => "Read only",
                TweakCardState.BenchmarkRequired => "Measurement required",
                TweakCardState.Available or TweakCardState.Recommended or TweakCardState.Optional => "Ready for review",
                _ => "Unknown"
            };
        }
    }

    public string CustomerOwnershipLabel => HasOwnedRestorePoint
        ? "Original saved"
        : "No MOLDS-owned original";

    /// <summary>
    /// Picks the most specific restore promise available: an owned receipt, then a firmware
    /// alternative, a Windows default reset, an audited external reset, and finally a generic
    /// reversible or irreversible note.
    /// </summary>
    public string CustomerRestoreBoundary => HasOwnedRestorePoint
        ? "An original state is saved for this MOLDS change. Restore first checks that the current state still belongs to that change. External changes are not overwritten."
        : IsBiosFirmwareCard && SupportsWindowsDefaultReset
            ? "Turning this off backs up the full variable and selects a different documented firmware option. History can restore that saved state; this is not restoration of an unknown original."
            : SupportsWindowsDefaultReset
                ? "Turning this off saves the current values, resets the Windows default and records a receipt. That receipt can put the saved values back from History."
                : SupportsMoldsExternalReset
                    ? "This external state has a separately audited reset option. Reset is not restoration of an unknown original."
                    : IsReversible
                        ? "Before a MOLDS change, the original state must be saved and verified. A state set outside MOLDS does not give MOLDS restore authority."
                        : "This action does not have an automatic exact-restore path. Review its scope and recovery limitations before proceeding.";

    /// <summary>
    /// A shown warning replaces the risk summary. Otherwise Advanced risk, then Critical risk, then
    /// an Experimental recommendation picks the text.
    /// </summary>
    public string CustomerConsequenceSummary => ShowsAdamWarning ? AdamWarningText :
        RiskLevel == UiRiskLevel.Advanced
            ? "This has meaningful system trade-offs. Review the effect and affected Windows features before changing it."
            : RiskLevel == UiRiskLevel.Critical
                ? "This can materially reduce security, stability or compatibility. Review the effects before enabling it."
                : RecommendationLevel == UiRecommendationLevel.Experimental
                    ? "Experimental: stability and performance depend on your system and workload."
                    : "Configuration changes do not prove a performance gain. Keep only changes appropriate to your system and workload.";

    /// <summary>
    /// A browser ownership issue is shown verbatim. Failure states come next, and stale detection
    /// is checked before any reset wording.
    /// </summary>
    public string CustomerStatusToolTip => IsFixedBrowserPolicyChoice && _browserMemoryOwnerIssue is not null
        ? _browserMemoryOwnerIssue
        : State == TweakCardState.RecoveryRequired || State == TweakCardState.Failed
        ? "Review the saved operation and recovery information before changing this setting."
        : !IsDetectionFresh ? "Current detection is required before a change can be authorized."
        : IsBiosFirmwareCard && SupportsWindowsDefaultReset ? "Already stored outside MOLDS. Turning it off saves the full variable before selecting a different documented firmware option."
        : SupportsWindowsDefaultReset ? "Already on outside MOLDS. Turning it off resets the Windows default; the current values are saved first."
        : SupportsMoldsExternalReset ? "Active outside MOLDS. Turning this off uses the separately audited reset, not restoration of an unknown original."
        : ToggleIsOn && !HasOwnedRestorePoint ? "This setting is active outside MOLDS. That does not give MOLDS ownership of its original state."
        : "Review the effect, compatibility warning and restoration boundary before changing this setting.";

    public bool ToggleTransitionTargetIsOn => _toggleTransitionTargetIsOn;
    /// <summary>
    /// Empty whenever no transition is running. Turning off is described by the path that will be
    /// used: an owned restore first, then the firmware alternative, then a Windows default reset.
    /// </summary>
    public string PendingIntentLabel => IsToggleTransitioning
        ? _toggleTransitionTargetIsOn ? "Turning on · not verified yet"
        : HasOwnedRestorePoint ? "Turning off · restoring your original setting"
        : IsBiosFirmwareCard && SupportsWindowsDefaultReset ? "Turning off · selecting the documented firmware option"
        : SupportsWindowsDefaultReset ? "Turning off · resetting the Windows default"
        : "Turning off · not verified yet"
        : string.Empty;

    /// <summary>
    /// Describes the browser policy's current state from the "policy pair: " or "channel-default policy: "
    /// outcome in the detected state, falling back to the detected state itself.
    /// </summary>
    private string BrowserPolicyRowText()
    {
        // Looks for the outcome after "policy pair: " and, failing that, after "channel-default
        // policy: ". The index becomes the position just past the marker, or -1. A null state
        // gives a null index and also takes the fallback branch.
        var state = Contract.CurrentState;
        var index = state?.IndexOf("policy pair: ", StringComparison.Ordinal);
        if (index < 0 || index is null)
        {
            var channelIndex = state?.IndexOf("channel-default policy: ", StringComparison.Ordinal);
            index = channelIndex is >= 0 ? channelIndex.Value + "channel-default policy: ".Length : -1;
        }
        else
        {
            index = index.Value + "policy pair: ".Length;
        }

        // The outcome runs up to the first period. Example: "... policy pair: partial pair.
        // Saved." yields "partial pair". When a period follows the marker directly, the outcome is
        // empty and the last arm returns the whole detected state.
        var outcome = index < 0 ? null : state![index.Value..].Split('.', 2)[0];
        // Any other non-empty outcome is treated as the configured value's name. For example,
        // "Balanced" becomes "Balanced is already set", or the owned wording when a restore point
        // exists.
        return outcome switch
        {
            "both selected values absent" or "selected value absent" => "Not set · choose a preset",
            "partial pair" => "Partly set outside MOLDS · choosing a preset saves it first",
            "custom pair" or "custom value" => "Custom value set outside MOLDS · choosing a preset saves it first",
            { Length: > 0 } value => HasOwnedRestorePoint
                ? value + " set by MOLDS · Restore puts your original back"
                : value + " is already set",
            _ => state ?? "Review the current stored policy value; effective behavior is not verified.",
        };
    }

    /// <summary>
    /// The row's one-line state text. A switch outcome notice takes precedence while no toggle is in progress.
    /// </summary>
    public string RowStateText
    {
        get
        {
            if (HasSwitchOutcomeNotice && !IsToggleTransitioning)
            {
                return _switchOutcomeNotice!;
            }

            // A firmware write notice overrides everything below except a RecoveryRequired state,
            // so the recovery prompt stays visible.
            if (!string.IsNullOrEmpty(BiosWriteNotice) && State != TweakCardState.RecoveryRequired)
            {
                return BiosWriteNotice;
            }

            // Fixed browser policies with fresh detection in an on or ready state describe the
            // stored policy value instead of a generic state line.
            if (IsFixedBrowserPolicyChoice && IsDetectionFresh && !IsUnavailable &&
                State is TweakCardState.AlreadyOptimized or TweakCardState.Applied or TweakCardState.Available or TweakCardState.Recommended or TweakCardState.Optional)
            {
                return _browserMemoryOwnerIssue ?? BrowserPolicyRowText();
            }

            // Follows the same priority as CustomerStateLabel: progress and failures, edition and
            // support limits, stale detection, outside control, then ownership and reset wording,
            // ending with the quiet states. A card with a settings preview whose detected state is
            // an apply result shows that count sentence, with an ownership or reset suffix when
            // on. Informational rows show the detected text only for three listed ids, and ready
            // states show an edition note when present.
            return IsToggleTransitioning ? PendingIntentLabel :
            State switch
            {
                TweakCardState.Scanning => "Checking this PC…",
                TweakCardState.Applying => "Applying · not verified yet",
                TweakCardState.Verifying => "Verifying the change…",
                TweakCardState.Restoring => "Restoring your original setting…",
                TweakCardState.RecoveryRequired => "Couldn't confirm the last change · review it in History",
                TweakCardState.Failed => "The last change didn't complete · review it in History",
                TweakCardState.NotApplicable when HasOwnedReceiptOutsideEdition => "Changed by MOLDS · not supported on this Windows edition · turn it off to restore your original setting",
                TweakCardState.Unsupported or TweakCardState.NotApplicable => UnavailableRowText,
                TweakCardState.RestartRequired => "Restart Windows to finish this change",
                _ when !IsDetectionFresh => "Checking this PC…",
                _ when IsExternallyControlled || HasExternalConfiguration => "Managed outside MOLDS · it won't be changed here",
                _ when HasSettingsPreview && RecipeCountSentence(Contract.CurrentState) is { } countSentence => ToggleIsOn
                    ? countSentence + (HasOwnedRestorePoint
                        ? " · turn it off to restore your original settings"
                        : SupportsWindowsDefaultReset ? " · set outside MOLDS · turning it off resets the NVIDIA driver default" : " · set outside MOLDS")
                    : countSentence,
                _ when IsRestartPending => "Changed by MOLDS · restart Windows to finish · turn it off to restore your original setting",
                _ when ToggleIsOn && HasOwnedRestorePoint => "Changed by MOLDS · turn it off to restore your original setting",
                _ when !ToggleIsOn && HasOppositeOwnedRestorePoint => "Turned off by MOLDS · turn it on to restore your original setting",
                _ when !ToggleIsOn && HasOwnedRestorePoint && IsReversible => "Off · your saved values stay in History · turn it on to apply it again",
                _ when IsHeldBySharedValueOwner =>
                    "Set by MOLDS through " + SharedValueOwnerTitle + " · turn that one off first to choose this value",
                _ when IsBiosFirmwareCard && SupportsWindowsDefaultReset =>
                    "Already stored outside MOLDS · toggle off to select the documented alternative",
                _ when IsBiosFirmwareCard && IsWindowsDefaultState =>
                    "On · no different OFF option is documented",
                _ when SupportsWindowsDefaultReset => WindowsDefaultTransportResetDefinitions.IsDriverDefault(Id)
                    ? "Already on outside MOLDS · toggle off to reset to the driver default"
                    : WindowsDefaultResetDefinitions.IsAppSwitchReset(Id)
                        ? "Already on outside MOLDS · toggle off to turn the NVIDIA switch back on"
                        : "Already on outside MOLDS · toggle off to reset to Windows default",
                _ when IsWindowsDefaultState => WindowsDefaultResetDefinitions.IsDriverDefaultState(Id) ? "On · this is already the driver default"
                    : Contract.IsDefaultState && Id.StartsWith("network.adapter.", StringComparison.Ordinal) ? "On · this is already the driver default"
                    : "On · this is already the Windows default",
                _ when SupportsMoldsExternalReset => "On · set outside MOLDS · turning it off resets the Windows default",
                _ when ToggleIsOn && IsReversible => "Already on · set outside MOLDS, so there's no saved original",
                _ when ToggleIsOn => "On · can't be undone automatically",
                TweakCardState.Restored => "Original setting restored",
                TweakCardState.Informational => Id is "storage.trim-delete-notification" or "diagnostics.tweaker-residue-scan" or "molds.nvidia.services-parent"
                    && Contract.CurrentState is { Length: > 0 } activityState ? activityState : "Information only · nothing is changed here",
                TweakCardState.BenchmarkRequired => "Needs a measured test before use",
                TweakCardState.Available or TweakCardState.Recommended or TweakCardState.Optional when EditionNote is { } edition => edition,
                _ => string.Empty
            };
        }
    }

    /// <summary>
    /// Every individual change an NVIDIA v3 base-profile card applies, for its expandable preview - the
    /// card tells the customer what it does instead of leaving them to trust a category name. Computed once
    /// per card: every visibility and text property re-asks it.
    /// </summary>
    public IReadOnlyList<string> SettingsPreview => _settingsPreview ??= Contract.Id switch
    {
        "nvidia.v3-base-profile-gsync" => NvidiaV3ProfileDefinitions.PreviewLines(gsync: true),
        "nvidia.v3-base-profile-competitive" or "nvidia.drs.maximum-profile"
            => NvidiaV3ProfileDefinitions.PreviewLines(gsync: false),
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// False for any Id outside the three preview ids.
    /// </summary>
    public bool HasSettingsPreview => SettingsPreview.Count > 0;
    public string SettingsPreviewText => string.Join(Environment.NewLine, SettingsPreview);

    /// <summary>The disclosure button, with the exact number of settings it expands - customers are told an
    /// exact count, never "+ more".</summary>
    public string SettingsPreviewLabel => $"▸ Preview the {SettingsPreviewCount} settings this applies";
    public string SettingsPreviewHideLabel => $"▾ Hide the {SettingsPreviewCount} settings this applies";

    /// <summary>
    /// Prefers the total from a detected " of N settings" phrase, so the label matches the applied
    /// count: "Applied 7 of 9 settings" gives 9. NumberStyles.None accepts plain digits only.
    /// Without that phrase, or when the digits do not fit an int, the preview line count is used.
    /// </summary>
    private int SettingsPreviewCount =>
        Contract.CurrentState is { } state
            && System.Text.RegularExpressions.Regex.Match(state, @" of (\d+) settings")
            is { Success: true } match
            && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var count)
                ? count
                : SettingsPreview.Count;

    /// <summary>
    /// "Applied 9 of 9 settings. No Windows restart…" -> "Applied 9 of 9 settings" as its own line.
    /// Returns null for anything that is not an apply result, which leaves the plain status text in use.
    /// </summary>
    private static string? RecipeCountSentence(string? message)
    {
        // Only apply results that start with "Applied " or "Apply writes " qualify; null and any
        // other text give null.
        if (message is null || (!message.StartsWith("Applied ", StringComparison.Ordinal)
            && !message.StartsWith("Apply writes ", StringComparison.Ordinal)))
        {
            return null;
        }

        // Cuts at the first period followed by a space. With none, the whole text is kept and
        // trailing periods are trimmed, so "Apply writes 3 values." becomes "Apply writes 3
        // values".
        var end = message.IndexOf(". ", StringComparison.Ordinal);
        return (end < 0 ? message : message[..end]).TrimEnd('.');
    }
    public string? EditionNote
    {
        get
        {
            // Takes everything after the first "Edition note:" marker, trimmed: "... Edition note:
            // requires Pro" gives "requires Pro". No marker or a null state gives null; a marker
            // at the very end gives an empty string.
            var state = Contract.CurrentState;
            var index = state?.IndexOf("Edition note:", StringComparison.Ordinal) ?? -1;
            return index < 0 ? null : state![(index + "Edition note:".Length)..].Trim();
        }
    }
    public bool HasRowStateText => !string.IsNullOrWhiteSpace(RowStateText);
    /// <summary>
    /// The line is hidden behind a vendor label. Otherwise it shows only for transitions, notices,
    /// unavailable cards, firmware write notices and progress or failure states. Quiet states keep
    /// their text, which still feeds AccessibleStateDescription.
    /// </summary>
    public bool ShowsRowStateLine => HasRowStateText && !HasRequiredVendorLabel && (IsToggleTransitioning || HasSwitchOutcomeNotice || IsUnavailable || !string.IsNullOrEmpty(BiosWriteNotice) || State is TweakCardState.Applying or TweakCardState.Verifying or TweakCardState.Restoring or TweakCardState.Failed or TweakCardState.RecoveryRequired);
    /// <summary>
    /// A transition comes first, then a notice, which makes the tone Attention even in a state that
    /// would otherwise be Neutral.
    /// </summary>
    public string RowStateTone => IsToggleTransitioning
        ? "Pending"
        : HasSwitchOutcomeNotice
            ? "Attention"
        : State switch
        {
            TweakCardState.Scanning or TweakCardState.Applying or TweakCardState.Verifying or TweakCardState.Restoring => "Pending",
            TweakCardState.RecoveryRequired => "Recovery",
            TweakCardState.Failed or TweakCardState.RestartRequired => "Attention",
            TweakCardState.Unsupported or TweakCardState.NotApplicable or TweakCardState.BenchmarkRequired => "Unavailable",
            _ when !IsDetectionFresh => "Pending",
            _ when IsExternallyControlled || HasExternalConfiguration => "External",
            _ when ToggleIsOn && HasOwnedRestorePoint => "Owned",
            _ when ToggleIsOn => "External",
            _ => "Neutral"
        };
    /// <summary>
    /// A RestartRequired change counts as active even though its toggle reads off.
    /// </summary>
    public bool CountsAsActive => ToggleIsOn || State == TweakCardState.RestartRequired;
    /// <summary>
    /// Either the owned state is on, or the card is off and the opposite state is owned. Stale
    /// detection or a running transition always gives false.
    /// </summary>
    public bool IsChangedByMolds => IsDetectionFresh && !IsToggleTransitioning &&
                                    ((ToggleIsOn && HasOwnedRestorePoint) || (!ToggleIsOn && HasOppositeOwnedRestorePoint));
    /// <summary>
    /// A pending restart of an owned change outranks ownership. Unsupported, informational and
    /// benchmark states stay Neutral unless the application changed them.
    /// </summary>
    public string AccentTone => IsToggleTransitioning ? "Pending" :
        State switch
        {
            TweakCardState.Applying or TweakCardState.Verifying or TweakCardState.Restoring => "Pending",
            TweakCardState.RecoveryRequired or TweakCardState.Failed => "Recovery",
            TweakCardState.RestartRequired => "Restart",
            TweakCardState.Scanning => "Neutral",
            _ when !IsDetectionFresh => "Neutral",
            _ when IsRestartPending => "Restart",
            _ when IsChangedByMolds => "Owned",
            TweakCardState.Unsupported or TweakCardState.NotApplicable or TweakCardState.Informational or TweakCardState.BenchmarkRequired => "Neutral",
            _ when ToggleIsOn => "Outside",
            _ => "Neutral"
        };
    /// <summary>
    /// Marks a visible toggle that is on but cannot be switched. Default states and failure states
    /// are excluded because they show their own text.
    /// </summary>
    public bool ShowsLockedOn => ShowsPremiumToggle && ToggleIsOn && IsDetectionFresh &&
                                 !IsToggleTransitioning && !CanToggleInteract && !IsWindowsDefaultState &&
                                 State is not TweakCardState.Failed and not TweakCardState.RecoveryRequired;
    /// <summary>
    /// Optional cards whose per-Id copy marks them as removing a feature read "If unused".
    /// </summary>
    public string ClassificationLabel => RecommendationLevel switch
    {
        UiRecommendationLevel.Optional when CustomerCopy.RemovesFeature(Id) => "If unused",
        UiRecommendationLevel.Optional => "Optional",
        UiRecommendationLevel.Recommended => "Recommended",
        UiRecommendationLevel.Advanced => "Advanced",
        UiRecommendationLevel.Experimental => "Experimental",
        _ => string.Empty
    };
    /// <summary>
    /// Fixed browser policies have no toggle, so their description leaves out the on/off prefix.
    /// </summary>
    public string AccessibleStateDescription => IsFixedBrowserPolicyChoice ? RowStateText : (ToggleIsOn ? "On. " : "Off. ") + RowStateText;
    /// <summary>
    /// Specific detected texts are matched first: a contained network-adapter phrase, an exactly
    /// equal Secure Boot sentence, then an installed-application observation. Otherwise the
    /// ResolveUnavailableLabel class picks the text, and the generic Unavailable class falls to the
    /// owned, unqualified-recovery or plain wording.
    /// </summary>
    private string UnavailableRowText =>
        Contract.CurrentState?.Contains("Not supported by current network adapter.", StringComparison.Ordinal) == true
            ? "Not supported by current network adapter"
        : Contract.CurrentState == "Windows locks this boot setting while Secure Boot is on, so it can't be changed here. It becomes available with Secure Boot turned off in the firmware setup."
            ? "Locked by Windows while Secure Boot is on"
        : ApplicationTransportPresence.IsInstalledObservation(Contract.CurrentState)
            ? "Installed on this PC · its file/policy transport needs qualification first"
        : PremiumReadOnlyLabel switch
        {
            "Not installed" => "Not installed",
            "Not detected" => "Not available · required hardware or software isn't on this PC",
            "Evidence gated" => "Not available yet · waiting for verified support",
            _ when HasOwnedRestorePoint => "Changed by MOLDS earlier · Restore puts your original back",
            _ when State == TweakCardState.Unsupported && !IsReversible => "Not available yet · exact recovery isn't qualified",
            _ => "Not available on this PC"
        };
    /// <summary>
    /// Unavailable cards show the raw detected state. The remaining arms pick the first applicable
    /// caveat, ending with the impact or restart label unless it is the generic "Review impact" or
    /// "No restart".
    /// </summary>
    public string InlineNoticeText => IsUnavailable
        ? string.IsNullOrEmpty(Contract.CurrentState) ? "Unavailable on this system." : Contract.CurrentState!
        : IsExternallyControlled || HasExternalConfiguration ? "Managed outside MOLDS — this state will not be overwritten." :
          !HasConnectedDesktopAction && !IsReadOnlyAudit ? "Detection only in this build — no system change is connected yet." :
          SupportsWindowsDefaultReset ? IsBiosFirmwareCard ? "Already stored outside MOLDS — turning off backs up the full variable and selects the documented alternative." : "Already on outside MOLDS — toggle off to reset to Windows default." :
          ToggleIsOn && IsReversible && !HasOwnedRestorePoint ? "Active outside MOLDS — no owned restore point is available." :
          ToggleIsOn && !IsReversible ? "Active — automatic restore is not available for this action." :
          RiskLevel is UiRiskLevel.Advanced or UiRiskLevel.Critical ? "High-impact change — review compatibility before changing it." :
          RecommendationLevel == UiRecommendationLevel.Experimental ? "Experimental — validate stability and performance on this system." :
          !string.IsNullOrWhiteSpace(ImpactLabel) && !ImpactLabel.Equals("Review impact", StringComparison.OrdinalIgnoreCase) ? ImpactLabel :
          !RestartLabel.Equals("No restart", StringComparison.OrdinalIgnoreCase) ? RestartLabel :
          string.Empty;
    public bool HasInlineNotice => !string.IsNullOrWhiteSpace(InlineNoticeText);
    /// <summary>
    /// The first colour covers unavailable or high-risk cards. The second covers an on card that
    /// lacks reversibility or an owned receipt, an experimental recommendation, or a restart
    /// requirement. Everything else gets the last colour.
    /// </summary>
    public string InlineNoticeColor => IsUnavailable || RiskLevel is UiRiskLevel.Advanced or UiRiskLevel.Critical
        ? "#FF657A"
        : ToggleIsOn && (!IsReversible || !HasOwnedRestorePoint) || RecommendationLevel == UiRecommendationLevel.Experimental || RequiresRestart
            ? "#F5C15D"
            : "#8798AC";
    /// <summary>
    /// A firmware warning definition for this Id takes precedence over the presentation policy's
    /// title.
    /// </summary>
    public string AdamWarningTitle => IsBiosFirmwareCard && NvramWarningDefinitions.Find(Id) is { } firmwareWarning
        ? firmwareWarning.Title
        : MoldsPresentationPolicy.GetWarningTitle(Id);
    public string AdamWarningText
    {
        get
        {
            // As with the title, a firmware warning definition wins over the presentation policy.
            if (IsBiosFirmwareCard && NvramWarningDefinitions.Find(Id) is { } firmwareWarning)
                return firmwareWarning.Text;

            var adamWarning = MoldsPresentationPolicy.GetWarning(Id);
            // A null result from Sanitize falls back to the unsanitized warning.
            if (!string.IsNullOrWhiteSpace(adamWarning))
                return MoldsBrandDisplay.Sanitize(adamWarning) ?? adamWarning;
            // Cards visible in the surface with no policy warning get none, rather than the
            // generic risk text below.
            if (MoldsPresentationPolicy.IsVisible(Id))
            {
                return string.Empty;
            }

            // Risk arms come before the recommendation and reversibility checks, so a Critical
            // experimental card shows the Critical text.
            return RiskLevel switch
            {
                UiRiskLevel.Advanced => "This is a high-impact change. Review what it affects before enabling it.",
                UiRiskLevel.Critical => "This can materially reduce security, stability, or compatibility.",
                _ when RecommendationLevel == UiRecommendationLevel.Experimental => "This is experimental. Test stability and performance on your own system.",
                _ when ToggleIsOn && !IsReversible => "This active state does not have an automatic restore path.",
                _ => string.Empty
            };
        }
    }

    public bool ShowsAdamWarning => !string.IsNullOrWhiteSpace(AdamWarningText);
    /// <summary>
    /// Every firmware warning gets an icon, while other warnings get one only on rows the policy
    /// marks critical. The next two properties split that icon by card kind.
    /// </summary>
    public bool ShowsAdamWarningIcon => ShowsAdamWarning && (IsBiosFirmwareCard || MoldsPresentationPolicy.IsCriticalWarningRow(Id));
    public bool ShowsBiosWarningIcon => IsBiosFirmwareCard && ShowsAdamWarningIcon;
    public bool ShowsControlWarningIcon => !IsBiosFirmwareCard && ShowsAdamWarningIcon;
    public bool HasAdamAvailabilityNote => !string.IsNullOrWhiteSpace(AdamAvailabilityText);
    /// <summary>
    /// Mirrors InlineNoticeText's first arms with shorter wording. An unowned on reversible card
    /// mentions the audited reset only when SupportsMoldsExternalReset holds.
    /// </summary>
    public string AdamAvailabilityText => IsUnavailable
        ? string.IsNullOrEmpty(Contract.CurrentState) ? "Unavailable on this system." : Contract.CurrentState!
        : IsExternallyControlled || HasExternalConfiguration ? "Managed externally."
        : !HasConnectedDesktopAction && !IsReadOnlyAudit ? "Not available yet."
        : ToggleIsOn && IsReversible && !HasOwnedRestorePoint
            ? SupportsMoldsExternalReset ? "Active outside MOLDS — toggle off uses the audited reset." : "External state — exact previous state is unknown."
            : string.Empty;
    public UiCategory AdamPageCategory => MoldsPresentationPolicy.GetCategory(Id, Contract.Category);
    public string AdamSectionLabel => ResolveAdamSection().Label;

    public string? RequiredVendorLabel => _requiredVendorLabel;

    public bool HasRequiredVendorLabel => _requiredVendorLabel is not null;

    /// <summary>
    /// Computed once on first read from the Id, page category and product area, then cached.
    /// </summary>
    public MoldsTier RequiredTier => _requiredTier ??= MoldsTierPolicy.RequiredTier(Id, AdamPageCategory, ProductAreaSection);
    public MoldsTier? LockedTier => _lockedTier;
    /// <summary>True while the user's tier is below the one this card needs (a locked tier is set).</summary>
    public bool IsTierLocked => _lockedTier is not null;
    /// <summary>
    /// A vendor label takes the place of the tier badge.
    /// </summary>
    public bool ShowsTierBadge => _lockedTier is not null && _requiredVendorLabel is null;
    public string TierBadgeLabel => _lockedTier is { } tier ? MoldsTiers.BadgeLabel(tier) : string.Empty;
    public bool IsPremiumBadge => _lockedTier == MoldsTier.Premium;
    public string TierBadgeToolTip => _lockedTier is { } tier ? "Part of " + MoldsTiers.ProductName(tier) : string.Empty;

    /// <summary>
    /// Set after the user's current tier is known; idempotent so MainWindow's reconciliation
    /// can assert desired UI state without tracking what was already applied.
    /// </summary>
    internal void SetLockedTier(MoldsTier? tier)
    {
        if (_lockedTier == tier)
            return;

        _lockedTier = tier;
        OnPropertyChanged(nameof(LockedTier));
        OnPropertyChanged(nameof(IsTierLocked));
        OnPropertyChanged(nameof(ShowsTierBadge));
        OnPropertyChanged(nameof(TierBadgeLabel));
        OnPropertyChanged(nameof(IsPremiumBadge));
        OnPropertyChanged(nameof(TierBadgeToolTip));
    }

    internal void SetRequiredVendorLabel(string? label)
    {
        // An unchanged label raises nothing. A change also updates the tier badge and the row
        // state line, which both give way to a vendor label.
        if (_requiredVendorLabel == label)
            return;

        _requiredVendorLabel = label;
        OnPropertyChanged(nameof(RequiredVendorLabel));
        OnPropertyChanged(nameof(HasRequiredVendorLabel));
        OnPropertyChanged(nameof(ShowsTierBadge));
        OnPropertyChanged(nameof(ShowsRowStateLine));
    }

    /// <summary>
    /// The group is looked up again on every read, once for the label and once for the order.
    /// </summary>
    public string HardwareGroupLabel => MoldsPresentationPolicy.GetHardwareGroup(Id, ProductAreaSection).Label;
    public int HardwareGroupSortOrder => MoldsPresentationPolicy.GetHardwareGroup(Id, ProductAreaSection).Order;
    public int AdamSectionSortOrder => ResolveAdamSection().Order;

    private (string Label, int Order) ResolveAdamSection()
    {
        return MoldsPresentationPolicy.GetSection(Id, AdamPageCategory);
    }

    /// <summary>
    /// A firmware card that is on, with no owned receipt and no documented off option, gets its
    /// fixed note before freshness is considered. Otherwise stale detection gives the refresh text,
    /// a card without a toggle uses FooterActionToolTip, and a toggle describes what switching from
    /// its current position will do.
    /// </summary>
    public string ToggleToolTip => IsBiosFirmwareCard && ToggleIsOn && !HasOwnedRestorePoint && !HasBiosOffOption
        ? "No different OFF option is documented for every selected firmware field. An original saved by MOLDS can still be restored."
        : IsDetectionFresh
        ? ShowsPremiumToggle
        ? ToggleIsOn
            ? IsReversible && HasOwnedRestorePoint
                ? "Turn this tweak off and restore the exact state captured by MOLDS."
            : SupportsWindowsDefaultReset
                ? Id.StartsWith("bios.nvram.", StringComparison.Ordinal)
                    ? "Already stored outside MOLDS. Turning it off saves the full variable and selects a different documented firmware option. This is a new change, not restoration of an unknown original."
                    : "Already on outside MOLDS. Turning it off saves the current values and resets the Windows default."
            : IsReversible && SupportsMoldsExternalReset
                ? "This setting is active outside MOLDS. Turning it off resets it to the Windows default."
            : IsReversible
                ? "This state is active, but MOLDS does not know the exact pre-existing state to restore."
                : "This state is active and has no automatic restore path."
            : "Turn this tweak on. MOLDS captures the exact supported baseline before applying the change."
        : FooterActionToolTip : "Refreshing the current Windows state. Cached startup state is display-only until this check completes.";
    public void UpdateRestoreOwnership(bool hasOwnedRestorePoint, DateTimeOffset? ownedChangeFinishedAtUtc = null)
    {
        // The timestamp is discarded when ownership is false, so a leftover finish time cannot
        // keep IsRestartPending alive.
        var normalizedTimestamp = hasOwnedRestorePoint ? ownedChangeFinishedAtUtc : null;
        // Restart-related properties are raised here because a timestamp change alone does not
        // pass through HasOwnedRestorePoint's setter.
        if (_ownedChangeFinishedAtUtc != normalizedTimestamp)
        {
            _ownedChangeFinishedAtUtc = normalizedTimestamp;
            OnPropertyChanged(nameof(IsRestartPending));
            OnPropertyChanged(nameof(RestartStateText));
            OnPropertyChanged(nameof(RowStateText));
            OnPropertyChanged(nameof(AccentTone));
        }

        // Assigning through the property raises the premium set and the row projection, but only
        // when the ownership flag itself changes.
        HasOwnedRestorePoint = hasOwnedRestorePoint;
    }

    /// <summary>
    /// True when the application also owns a receipt for the opposite state of this subject.
    /// The current observation, not the owned ON state, then determines visual ownership.
    /// </summary>
    public bool HasOppositeOwnedRestorePoint { get; private set; }

    public void UpdateOppositeRestoreOwnership(bool hasOppositeRestorePoint)
    {
        // An unchanged value raises nothing. Only the properties that read this flag are raised,
        // not the full premium set.
        if (HasOppositeOwnedRestorePoint == hasOppositeRestorePoint)
        {
            return;
        }

        HasOppositeOwnedRestorePoint = hasOppositeRestorePoint;
        OnPropertyChanged(nameof(HasOppositeOwnedRestorePoint));
        OnPropertyChanged(nameof(RowStateText));
        OnPropertyChanged(nameof(IsChangedByMolds));
        OnPropertyChanged(nameof(AccentTone));
    }

    /// <summary>
    /// The exact title of the application-level tweak that owns a shared raw Windows value, or null
    /// when no application-level toggle reserves it. Only a card whose own "on" exists is reserved:
    /// removing the owner's backup cannot proceed without disabling the owner, so such a toggle would
    /// never withdraw and would look controllable without being so. This is bookkeeping for that
    /// rule and is independent of whether this card has its own owned receipt, which normally is not
    /// yet the case.
    /// </summary>
    public string? SharedValueOwnerTitle { get; private set; }

    /// <summary>
    /// Whether this card's own toggle is held hostage by another application's tweak -- the card is
    /// actually off at the moment while the other owner has MOLDS-owned state still in place.
    /// </summary>
    public bool IsHeldBySharedValueOwner => SharedValueOwnerTitle is not null && !ToggleIsOn;

    public void UpdateSharedValueOwner(string? ownerTitle)
    {
        // The owner affects CanToggleInteract and the row text, so the premium set is re-raised.
        if (SharedValueOwnerTitle == ownerTitle)
        {
            return;
        }

        SharedValueOwnerTitle = ownerTitle;
        OnPropertyChanged(nameof(SharedValueOwnerTitle));
        OnPropertyChanged(nameof(IsHeldBySharedValueOwner));
        RaisePremiumInteractionProperties();
    }
    /// <summary>
    /// A restart is pending when a restart-requiring, owned, on change finished after the current
    /// Windows session started. Example: a change finished thirty minutes after the session start
    /// is pending, while one finished before the last boot is not.
    /// </summary>
    public bool IsRestartPending => Contract.RequiresRestart && ToggleIsOn && HasOwnedRestorePoint && _ownedChangeFinishedAtUtc is { } finishedUtc && finishedUtc > WindowsSessionStartedUtc;
    /// <summary>
    /// Computed once, when the type is initialised, as the current UTC time minus the milliseconds
    /// since system start. With two hours of uptime, it is two hours before that moment.
    /// </summary>
    internal static DateTimeOffset WindowsSessionStartedUtc { get; } = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
    /// <summary>
    /// Firmware ids always get the NVRAM text when on. Other on cards are described by a pending
    /// restart, an owned change already through a restart, a value read at startup, or an immediate
    /// change. Off, unavailable or stale cards give an empty string.
    /// </summary>
    public string RestartStateText => ToggleIsOn && !IsUnavailable && IsDetectionFresh
        ? Id.StartsWith("bios.nvram.", StringComparison.Ordinal) ? "Stored NVRAM target · restart required; hardware effect is not yet verified"
        : IsRestartPending ? "On · stored now, needs a Windows restart for the kernel or driver to use it"
        : Contract.RequiresRestart && HasOwnedRestorePoint ? "On · in effect since the last Windows restart"
        : Contract.RequiresRestart ? "On · Windows reads this value at startup; a change made in this session needs a restart"
        : RestartLabel == "No restart" ? "On · applies in the current Windows session" : string.Empty
        : string.Empty;
    public bool HasRestartStateText => !string.IsNullOrEmpty(RestartStateText);
    public UnifiedCardActionSurface ActionSurface => UnifiedCardPresentationPolicy.GetActionSurface(Contract);
    public bool ShowsConnectedActionButton => ActionSurface == UnifiedCardActionSurface.ConnectedAction;
    public bool ShowsOptimizedIndicator => ActionSurface == UnifiedCardActionSurface.Optimized;
    public bool ShowsReadOnlyActionIndicator => ActionSurface == UnifiedCardActionSurface.ReadOnly;
    public string FooterActionStateLabel => UnifiedCardPresentationPolicy.GetReadOnlyActionLabel(Contract);
    /// <summary>
    /// Cards without a connected action use the fallback colour whatever their state.
    /// </summary>
    public string FooterActionStateColor => HasConnectedDesktopAction ? StatusColor : "#8798AC";
    public bool IsExternallyControlled => Contract.IsExternallyControlled;
    public bool HasExternalConfiguration => Contract.HasExternalConfiguration;
    public bool IsCompatibilityTelemetryAudit => Id.Equals("privacy.compatibility-telemetry-audit", StringComparison.OrdinalIgnoreCase);
    public bool IsAdvancedDiagnosticsAudit => Id.Equals("privacy.advanced-diagnostics-audit", StringComparison.OrdinalIgnoreCase);
    public bool IsPrivacyInfrastructureAudit => Id.Equals("privacy.infrastructure-audit", StringComparison.OrdinalIgnoreCase);
    public bool ShowsDefaultDetailsLayout => !IsCompatibilityTelemetryAudit && !IsAdvancedDiagnosticsAudit && !IsPrivacyInfrastructureAudit;
    public bool IsAdvancedTelemetry => Id.Equals("privacy.disable-advanced-telemetry", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Lockdown also covers the advanced telemetry id, so checks that must tell the two apart test
    /// IsAdvancedTelemetry first.
    /// </summary>
    public bool IsCompatibilityTelemetryLockdown => IsAdvancedTelemetry || Id.Equals("privacy.disable-compatibility-telemetry", StringComparison.OrdinalIgnoreCase);
    public bool ShowsDefaultDetailsEvidence => !IsCompatibilityTelemetryLockdown;
    public IReadOnlyList<string> CompatibilityTelemetryLockdownSafetyPoints => IsAdvancedTelemetry
        ? AdvancedTelemetryPresentation.SafetyPoints
        : CompatibilityTelemetryLockdownPresentation.SafetyPoints;
    /// <summary>
    /// The audit inventories expose the evidence tags and the waiting-aware detected text
    /// unchanged.
    /// </summary>
    public IReadOnlyList<string> CompatibilityTelemetryLockdownTechnicalEvidence => EvidenceTags;
    public string AdvancedTelemetryPendingSummary => IsAdvancedTelemetry
        ? AdvancedTelemetryPresentation.ExtractPendingSummary(CurrentState)
        : string.Empty;
    public bool ShowsAdvancedTelemetryPendingSummary => !string.IsNullOrWhiteSpace(AdvancedTelemetryPendingSummary);
    public string CompatibilityTelemetryAuditOverview => CompatibilityTelemetryAuditPresentation.Overview;
    public string CompatibilityTelemetryAuditScope => CompatibilityTelemetryAuditPresentation.Scope;
    public string CompatibilityTelemetryAuditRecommendation => CompatibilityTelemetryAuditPresentation.Recommendation;
    public string CompatibilityTelemetryAuditSurfaceCountLabel => CompatibilityTelemetryAuditPresentation.SurfaceCountLabel;
    public string CompatibilityTelemetryAuditExistingActionCountLabel => CompatibilityTelemetryAuditPresentation.ExistingActionCountLabel;
    public string CompatibilityTelemetryAuditLockdownCandidateCountLabel => CompatibilityTelemetryAuditPresentation.LockdownCandidateCountLabel;
    public string CompatibilityTelemetryAuditSeparateReviewCountLabel => CompatibilityTelemetryAuditPresentation.SeparateReviewCountLabel;
    public string CompatibilityTelemetryAuditUpdateSensitiveCountLabel => CompatibilityTelemetryAuditPresentation.UpdateSensitiveCountLabel;
    public string CompatibilityTelemetryAuditProtectedCountLabel => CompatibilityTelemetryAuditPresentation.ProtectedCountLabel;
    public string CompatibilityTelemetryAuditTechnicalInventory => CurrentState;
    public IReadOnlyList<string> CompatibilityTelemetryAuditTechnicalEvidence => EvidenceTags;
    public string AdvancedDiagnosticsAuditOverview => AdvancedDiagnosticsAuditPresentation.Overview;
    public string AdvancedDiagnosticsAuditScope => AdvancedDiagnosticsAuditPresentation.Scope;
    public string AdvancedDiagnosticsAuditRecommendation => AdvancedDiagnosticsAuditPresentation.GetRecommendation(CurrentState);
    public string AdvancedDiagnosticsAuditSurfaceCountLabel => AdvancedDiagnosticsAuditPresentation.SurfaceCountLabel;
    public string AdvancedDiagnosticsAuditBaselineLabel => AdvancedDiagnosticsAuditPresentation.GetDocumentedBaselineLabel(CurrentState);
    public string AdvancedDiagnosticsAuditDeviationLabel => AdvancedDiagnosticsAuditPresentation.GetDisabledDocumentedServicesLabel(CurrentState);
    public string AdvancedDiagnosticsAuditObservedOnlyLabel => AdvancedDiagnosticsAuditPresentation.GetObservationOnlyLabel(CurrentState);
    public string AdvancedDiagnosticsAuditTechnicalInventory => CurrentState;
    public IReadOnlyList<string> AdvancedDiagnosticsAuditTechnicalEvidence => EvidenceTags;
    public string PrivacyInfrastructureAuditOverview => PrivacyInfrastructureAuditPresentation.Overview;
    public string PrivacyInfrastructureAuditScope => PrivacyInfrastructureAuditPresentation.Scope;
    public string PrivacyInfrastructureAuditRecommendation => PrivacyInfrastructureAuditPresentation.GetRecommendation(CurrentState);
    public string PrivacyInfrastructureAuditAutologgerLabel => PrivacyInfrastructureAuditPresentation.GetAutologgerInventoryLabel(CurrentState);
    public string PrivacyInfrastructureAuditSelectiveReviewLabel => PrivacyInfrastructureAuditPresentation.GetSelectiveReviewLabel(CurrentState);
    public string PrivacyInfrastructureAuditProtectedBoundaryLabel => PrivacyInfrastructureAuditPresentation.GetProtectedBoundaryLabel(CurrentState);
    public string PrivacyInfrastructureAuditWmiLabel => PrivacyInfrastructureAuditPresentation.GetWmiLabel(CurrentState);
    public string PrivacyInfrastructureAuditDataHostsAndNduLabel => PrivacyInfrastructureAuditPresentation.GetDataHostsAndNduLabel(CurrentState);
    public string PrivacyInfrastructureAuditTechnicalInventory => CurrentState;
    public IReadOnlyList<string> PrivacyInfrastructureAuditTechnicalEvidence => EvidenceTags;

    /// <summary>
    /// Unavailable cards with a detected state show it verbatim, and the three audits get fixed
    /// read-only texts. The last arm turns the contract's state label into lowercase inside a
    /// sentence.
    /// </summary>
    public string FooterActionToolTip => IsUnavailable && !string.IsNullOrWhiteSpace(Contract.CurrentState)
        ? Contract.CurrentState!
        : IsCompatibilityTelemetryAudit ? "Read-only v0.80 Alpha 1 inventory. No Windows setting is changed."
        : IsAdvancedDiagnosticsAudit ? "Read-only v0.82 Alpha 1 diagnostics inventory. No Windows setting is changed."
        : IsPrivacyInfrastructureAudit ? "Read-only v0.83 Privacy infrastructure inventory. No Windows setting is changed."
        : IsUnavailable && HasExternalConfiguration ? "An unsupported external policy value is present. MOLDS did not create it and will not modify or restore it."
        : ShowsOptimizedIndicator && IsExternallyControlled ? "A separate Windows policy already enforces this state. MOLDS did not change it and has nothing to restore."
        : ShowsOptimizedIndicator ? "The detected state is already optimized. No action is required."
        : !HasConnectedDesktopAction ? "Detection only in this preview. No Windows mutation workflow is connected."
        : $"This connected action is currently {StateLabel.ToLowerInvariant()}.";

    /// <summary>
    /// Name shown in the active interface language.
    /// </summary>
    public string GeneralTitle => DisplayTitle;

    /// <summary>
    /// Description shown in the active interface language.
    /// </summary>
    public string GeneralDescription => DisplayDescription;
    public string StateLabel => Contract.StateLabel;
    /// <summary>
    /// Unapplied application optimizations always read "Optimize"; applied ones and all other cards
    /// use the contract label.
    /// </summary>
    public string ActionLabel => Id.StartsWith("apps.optimize-", StringComparison.OrdinalIgnoreCase) &&
                                State is not TweakCardState.AlreadyOptimized and not TweakCardState.Applied
        ? "Optimize" : Contract.ActionLabel;
    /// <summary>
    /// Audits change nothing, and cards controlled from outside are not changed by the application,
    /// so neither kind shows a risk level.
    /// </summary>
    public string RiskLabel => IsCompatibilityTelemetryAudit || IsAdvancedDiagnosticsAudit || IsPrivacyInfrastructureAudit ? "No system changes" : IsExternallyControlled || (IsUnavailable && HasExternalConfiguration) ? "No MOLDS change" : $"{Contract.RiskLevel} risk";
    /// <summary>
    /// Per-Id overrides are checked before the contract's restart flag. Only cards that reach the
    /// last arm without that flag read "No restart", the value InlineNoticeText and
    /// RestartStateText compare against.
    /// </summary>
    public string RestartLabel => IsAdvancedTelemetry ? "Restart only for some Windows changes"
        : Id.StartsWith("startup.disable.", StringComparison.OrdinalIgnoreCase) ? "Effective at next sign-in"
        : Id.StartsWith("apps.optimize-", StringComparison.OrdinalIgnoreCase) ? "Depends on selected level"
        : Id == "gaming.enable-windowed-game-optimizations" ? "Restart the affected game"
        : Id is "qol.disable-snap-layouts-hover" or "qol.add-control-panel-shortcut" or "qol.classic-context-menu"
            or "qol.hide-taskbar-chat" or "qol.classic-alt-tab" or "qol.show-only-windows-alt-tab"
            or "qol.disable-snap-bar" or "qol.disable-snap-groups" ? "Explorer refresh may be required"
        : Id == "qol.enable-numlock-startup" ? "Sign out or restart may be required"
        : Contract.RequiresRestart ? "Restart may be required" : "No restart";
    public string RestoreLabel => IsCompatibilityTelemetryAudit || IsAdvancedDiagnosticsAudit || IsPrivacyInfrastructureAudit ? "Read-only audit" : IsExternallyControlled || (IsUnavailable && HasExternalConfiguration) ? "No MOLDS restore" : Contract.IsReversible ? "Reversible" : "No automatic restore";
    public bool RequiresRestart => Contract.RequiresRestart;
    /// <summary>
    /// Narrows the contract flag. Outside control, or an unavailable card with external
    /// configuration, removes reversibility from every check that uses this property.
    /// </summary>
    public bool IsReversible => Contract.IsReversible && !IsExternallyControlled && !(IsUnavailable && HasExternalConfiguration);
    public bool RequiresBenchmark => Contract.RequiresBenchmark;
    public bool IsOptimized => State is TweakCardState.AlreadyOptimized or TweakCardState.Applied or TweakCardState.Restored;
    /// <summary>
    /// The pattern binds before &amp;&amp;, so this means Unsupported or NotApplicable, and no
    /// owned receipt. Unsupported cards are always unavailable, because the receipt case requires
    /// NotApplicable.
    /// </summary>
    public bool IsUnavailable => State is TweakCardState.Unsupported or TweakCardState.NotApplicable && !HasOwnedReceiptOutsideEdition;
    public bool NeedsReview => State is TweakCardState.Available or TweakCardState.Recommended or TweakCardState.Optional or TweakCardState.RestartRequired or TweakCardState.Failed or TweakCardState.RecoveryRequired;
    /// <summary>
    /// Replaces a null detected state with a waiting text. Properties that inspect the raw text
    /// read Contract.CurrentState instead.
    /// </summary>
    public string CurrentState => Contract.CurrentState ?? "Waiting for detection";
    public string RecommendedState => UnifiedCardPresentationPolicy.GetDetailsRecommendedState(Contract);
    public bool ShowsStandardDetailsStatus => UnifiedCardPresentationPolicy.ShowsStandardDetailsStatus(Contract);
    public bool ShowsRestartDetailsStatus => ShowsStandardDetailsStatus && (!IsAdvancedTelemetry || State != TweakCardState.AlreadyOptimized);
    public bool ShowsUnavailableDetailsStatus => !ShowsStandardDetailsStatus;
    public string UnavailableDetailsStatusLabel => UnifiedCardPresentationPolicy.GetUnavailableDetailsStatusLabel(Contract);
    public string UnavailableDetailsChangeLabel => HasExternalConfiguration ? "No MOLDS changes" : "No system changes";
    public IReadOnlyList<string> EvidenceTags => Contract.EvidenceTags;
    public string SearchIndex => TweakCardSearchIndex.Build(Contract);
    /// <summary>
    /// Each state group maps to one icon; states not listed, such as Scanning, use the last glyph.
    /// </summary>
    public string StatusIconGlyph => State switch
    {
        TweakCardState.AlreadyOptimized or TweakCardState.Applied or TweakCardState.Restored => "\uE73E",
        TweakCardState.BenchmarkRequired => "\uE9D2",
        TweakCardState.Available or TweakCardState.Recommended => "\uE8FB",
        TweakCardState.Optional or TweakCardState.RestartRequired => "\uE7BA",
        TweakCardState.Unsupported or TweakCardState.NotApplicable => "\uE711",
        TweakCardState.Failed or TweakCardState.RecoveryRequired => "\uEA39",
        TweakCardState.Informational => "\uE946",
        _ => "\uE895"
    };
    public string StatusColor => State switch
    {
        TweakCardState.AlreadyOptimized or TweakCardState.Applied or TweakCardState.Restored => "#51D88A",
        TweakCardState.BenchmarkRequired or TweakCardState.RestartRequired => "#F5C15D",
        TweakCardState.Available or TweakCardState.Recommended or TweakCardState.Optional => "#26BDF2",
        TweakCardState.Unsupported or TweakCardState.Failed or TweakCardState.RecoveryRequired => "#FF657A",
        TweakCardState.NotApplicable or TweakCardState.Informational => "#8798AC",
        _ => "#26BDF2"
    };
    public string RiskColor => RiskLevel switch
    {
        UiRiskLevel.Safe => "#51D88A",
        UiRiskLevel.Moderate => "#F5C15D",
        UiRiskLevel.Advanced or UiRiskLevel.Critical => "#FF657A",
        _ => "#9AA9BC"
    };

    /// <summary>
    /// A null or blank query relies on the index alone. Otherwise the trimmed query also matches
    /// the translated title or description, ignoring case, so cards are found in the active
    /// language.
    /// </summary>
    public bool MatchesSearch(string? query) => TweakCardSearchIndex.Matches(Contract, query) ||
        (!string.IsNullOrWhiteSpace(query) && (DisplayTitle.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                               DisplayDescription.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)));

    public int GetSearchRelevance(string? query) => TweakCardSearchIndex.GetRelevanceScore(Contract, query);

    public void Update(TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        contract.Validate();
        // The refusal belongs to the old contract, so it is cleared before the swap. If the new
        // contract equals the old one, the setter raises nothing, so the cleared flag is announced
        // explicitly.
        var hadRefusedApplicationLevel = _hasRefusedApplicationLevel;
        _hasRefusedApplicationLevel = false;
        Contract = contract;
        if (hadRefusedApplicationLevel)
        {
            RaisePremiumInteractionProperties();
        }
    }

    /// <summary>
    /// Raises the contract-derived properties, then the premium set and, through it, the row
    /// projection, so a contract change refreshes every bound value.
    /// </summary>
    private void RaiseAllProperties()
    {
        OnPropertyChanged(nameof(SettingsPreviewLabel));
        OnPropertyChanged(nameof(SettingsPreviewHideLabel));
        OnPropertyChanged(nameof(Id));
        OnPropertyChanged(nameof(Category));
        OnPropertyChanged(nameof(CategoryLabel));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(ShortDescription));
        OnPropertyChanged(nameof(DetailedDescription));
        OnPropertyChanged(nameof(DetailsDescription));
        OnPropertyChanged(nameof(Tooltip));
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(ShowsRowStateLine));
        OnPropertyChanged(nameof(RiskLevel));
        OnPropertyChanged(nameof(GeneralSection));
        OnPropertyChanged(nameof(ProductAreaSection));
        OnPropertyChanged(nameof(PerformanceTier));
        OnPropertyChanged(nameof(PerformanceTierLabel));
        OnPropertyChanged(nameof(PerformanceTierColor));
        OnPropertyChanged(nameof(RecommendationLevel));
        OnPropertyChanged(nameof(RecommendationLabel));
        OnPropertyChanged(nameof(RecommendationColor));
        OnPropertyChanged(nameof(ImpactLabel));
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(DisplayDescription));
        OnPropertyChanged(nameof(RowDescription));
        OnPropertyChanged(nameof(IsBiosFirmwareCard));
        OnPropertyChanged(nameof(IsBiosScriptBound));
        OnPropertyChanged(nameof(IsBiosNativeBound));
        OnPropertyChanged(nameof(CardIconGlyph));
        OnPropertyChanged(nameof(HasConnectedDesktopAction));
        OnPropertyChanged(nameof(ActionSurface));
        OnPropertyChanged(nameof(ShowsConnectedActionButton));
        OnPropertyChanged(nameof(ShowsOptimizedIndicator));
        OnPropertyChanged(nameof(ShowsReadOnlyActionIndicator));
        OnPropertyChanged(nameof(FooterActionStateLabel));
        OnPropertyChanged(nameof(FooterActionStateColor));
        OnPropertyChanged(nameof(IsExternallyControlled));
        OnPropertyChanged(nameof(HasExternalConfiguration));
        OnPropertyChanged(nameof(IsCompatibilityTelemetryAudit));
        OnPropertyChanged(nameof(IsAdvancedDiagnosticsAudit));
        OnPropertyChanged(nameof(IsPrivacyInfrastructureAudit));
        OnPropertyChanged(nameof(ShowsDefaultDetailsLayout));
        OnPropertyChanged(nameof(IsAdvancedTelemetry));
        OnPropertyChanged(nameof(IsCompatibilityTelemetryLockdown));
        OnPropertyChanged(nameof(ShowsDefaultDetailsEvidence));
        OnPropertyChanged(nameof(CompatibilityTelemetryLockdownSafetyPoints));
        OnPropertyChanged(nameof(CompatibilityTelemetryLockdownTechnicalEvidence));
        OnPropertyChanged(nameof(AdvancedTelemetryPendingSummary));
        OnPropertyChanged(nameof(ShowsAdvancedTelemetryPendingSummary));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditOverview));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditScope));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditRecommendation));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditSurfaceCountLabel));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditExistingActionCountLabel));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditLockdownCandidateCountLabel));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditSeparateReviewCountLabel));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditUpdateSensitiveCountLabel));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditProtectedCountLabel));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditTechnicalInventory));
        OnPropertyChanged(nameof(CompatibilityTelemetryAuditTechnicalEvidence));
        OnPropertyChanged(nameof(AdvancedDiagnosticsAuditOverview));
        OnPropertyChanged(nameof(AdvancedDiagnosticsAuditScope));
        OnPropertyChanged(nameof(AdvancedDiagnosticsAuditRecommendation));
        OnPropertyChanged(nameof(AdvancedDiagnosticsAuditSurfaceCountLabel));
        OnPropertyChanged(nameof(AdvancedDiagnosticsAuditBaselineLabel));
        OnPropertyChanged(nameof(AdvancedDiagnosticsAuditDeviationLabel));
        OnPropertyChanged(nameof(AdvancedDiagnosticsAuditObservedOnlyLabel));
        OnPropertyChanged(nameof(AdvancedDiagnosticsAuditTechnicalInventory));
        OnPropertyChanged(nameof(AdvancedDiagnosticsAuditTechnicalEvidence));
        OnPropertyChanged(nameof(PrivacyInfrastructureAuditOverview));
        OnPropertyChanged(nameof(PrivacyInfrastructureAuditScope));
        OnPropertyChanged(nameof(PrivacyInfrastructureAuditRecommendation));
        OnPropertyChanged(nameof(PrivacyInfrastructureAuditAutologgerLabel));
        OnPropertyChanged(nameof(PrivacyInfrastructureAuditSelectiveReviewLabel));
        OnPropertyChanged(nameof(PrivacyInfrastructureAuditProtectedBoundaryLabel));
        OnPropertyChanged(nameof(PrivacyInfrastructureAuditWmiLabel));
        OnPropertyChanged(nameof(PrivacyInfrastructureAuditDataHostsAndNduLabel));
        OnPropertyChanged(nameof(PrivacyInfrastructureAuditTechnicalInventory));
        OnPropertyChanged(nameof(PrivacyInfrastructureAuditTechnicalEvidence));
        OnPropertyChanged(nameof(FooterActionToolTip));
        OnPropertyChanged(nameof(GeneralTitle));
        OnPropertyChanged(nameof(GeneralDescription));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(RiskLabel));
        OnPropertyChanged(nameof(RestartLabel));
        OnPropertyChanged(nameof(RestoreLabel));
        OnPropertyChanged(nameof(RequiresRestart));
        OnPropertyChanged(nameof(IsReversible));
        OnPropertyChanged(nameof(RequiresBenchmark));
        OnPropertyChanged(nameof(IsOptimized));
        OnPropertyChanged(nameof(IsUnavailable));
        OnPropertyChanged(nameof(ShowsRowStateLine));
        OnPropertyChanged(nameof(NeedsReview));
        OnPropertyChanged(nameof(CurrentState));
        OnPropertyChanged(nameof(RecommendedState));
        OnPropertyChanged(nameof(ShowsStandardDetailsStatus));
        OnPropertyChanged(nameof(ShowsRestartDetailsStatus));
        OnPropertyChanged(nameof(ShowsUnavailableDetailsStatus));
        OnPropertyChanged(nameof(UnavailableDetailsStatusLabel));
        OnPropertyChanged(nameof(UnavailableDetailsChangeLabel));
        OnPropertyChanged(nameof(EvidenceTags));
        OnPropertyChanged(nameof(SearchIndex));
        OnPropertyChanged(nameof(StatusIconGlyph));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(RiskColor));
        RaisePremiumInteractionProperties();
    }

    /// <summary>
    /// The shared refresh for everything that depends on ownership, freshness, refusal or the
    /// shared-value owner. It ends with the row projection.
    /// </summary>
    private void RaisePremiumInteractionProperties()
    {
        OnPropertyChanged(nameof(IsBrowserMemoryPreset));
        OnPropertyChanged(nameof(IsFixedBrowserPolicyChoice));
        OnPropertyChanged(nameof(CanInvokeCompactAction));
        OnPropertyChanged(nameof(HasOwnedRestorePoint));
        OnPropertyChanged(nameof(IsDetectionFresh));
        OnPropertyChanged(nameof(IsApplicationOptimization));
        OnPropertyChanged(nameof(CanChooseAnotherApplicationLevel));
        OnPropertyChanged(nameof(IsReadOnlyAudit));
        OnPropertyChanged(nameof(ShowsPremiumToggle));
        OnPropertyChanged(nameof(HasOwnedReceiptOutsideEdition));
        OnPropertyChanged(nameof(IsUnavailable));
        OnPropertyChanged(nameof(ShowsRowStateLine));
        OnPropertyChanged(nameof(ToggleIsOn));
        OnPropertyChanged(nameof(ToggleVisualIsOn));
        OnPropertyChanged(nameof(IsToggleTransitioning));
        OnPropertyChanged(nameof(CanToggleInteract));
        OnPropertyChanged(nameof(SupportsMoldsExternalReset));
        OnPropertyChanged(nameof(SupportsWindowsDefaultReset));
        OnPropertyChanged(nameof(ShowsCompactActionButton));
        OnPropertyChanged(nameof(CompactActionLabel));
        OnPropertyChanged(nameof(ShowsPremiumReadOnlyIndicator));
        OnPropertyChanged(nameof(PremiumReadOnlyLabel));
        OnPropertyChanged(nameof(InlineStateLabel));
        OnPropertyChanged(nameof(CustomerStateLabel));
        OnPropertyChanged(nameof(CustomerOwnershipLabel));
        OnPropertyChanged(nameof(CustomerRestoreBoundary));
        OnPropertyChanged(nameof(CustomerConsequenceSummary));
        OnPropertyChanged(nameof(CustomerStatusToolTip));
        OnPropertyChanged(nameof(InlineNoticeText));
        OnPropertyChanged(nameof(HasInlineNotice));
        OnPropertyChanged(nameof(InlineNoticeColor));
        OnPropertyChanged(nameof(ToggleToolTip));
        OnPropertyChanged(nameof(ShowsAdamWarning));
        OnPropertyChanged(nameof(ShowsAdamWarningIcon));
        OnPropertyChanged(nameof(ShowsBiosWarningIcon));
        OnPropertyChanged(nameof(ShowsControlWarningIcon));
        OnPropertyChanged(nameof(AdamWarningText));
        OnPropertyChanged(nameof(HasAdamAvailabilityNote));
        OnPropertyChanged(nameof(AdamAvailabilityText));
        OnPropertyChanged(nameof(IsVisibleInMoldsSurface));
        OnPropertyChanged(nameof(AdamDisplayOrder));
        OnPropertyChanged(nameof(IsAdamAction));
        OnPropertyChanged(nameof(AdamPageCategory));
        OnPropertyChanged(nameof(AdamSectionLabel));
        OnPropertyChanged(nameof(AdamSectionSortOrder));
        OnPropertyChanged(nameof(IsRestartPending));
        OnPropertyChanged(nameof(RestartStateText));
        OnPropertyChanged(nameof(HasRestartStateText));
        RaiseRowProjection();
    }

    /// <summary>
    /// Returns the translated title, so a control that displays the object directly shows the
    /// localized name.
    /// </summary>
    public override string ToString() => DisplayTitle;
}
