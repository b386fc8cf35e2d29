/*
 * Turns one NVIDIA GPU optimization definition and the latest observed state into bindable text,
 * colors and visibility flags for a desktop UI card. The definition supplies the fixed traits:
 * classification, risk, action kind, copy and apply or reset capability. Update copies the
 * availability, applied and ownership flags, the status message, the P-state policy and the
 * diagnostics snapshot into private fields. Nearly every display property is computed on each
 * read, so each setter that changes those fields calls RaisePresentationProperties to notify
 * bindings. Update never touches IsBusy, so the caller sets and clears it around a toggle or an
 * inspection.
 */
using Molds.Core.Gpu;
using Molds.Platform.Windows.Gpu;

namespace Molds.Desktop.ViewModels;

public sealed class GpuOptimizationCardViewModel : ObservableObject
{
    /// <summary>
    /// Ids that appear on the simple surface whatever their ownership. Lookup ignores case, so an
    /// id differing only in letter case still matches.
    /// </summary>
    private static readonly HashSet<string> SimpleSurfaceIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "per-app-high-performance-gpu",
        "windowed-game-optimizations",
        "nvidia-reflex",
        "driver-low-latency-mode",
        "gsync-vsync-frame-cap",
        "per-game-power-mode",
        "preferred-refresh-rate",
        "advanced-optimus-gpu-mode",
        "resizable-bar-state",
        "presentmon-gpu-baseline",
        "nvidia-runtime-diagnostics"
    };

    private bool _isAvailable;
    private bool _isEnabled;
    private bool _isOwnedByMolds;
    private bool _isBusy;
    /// <summary>
    /// Stays false until the first Update, so CustomerStateLabel shows "Not checked" rather than a
    /// state derived from default false flags.
    /// </summary>
    private bool _hasStateObservation;

    /// <summary>
    /// The toggle position shown while an operation is in flight. ToggleVisualIsOn reads it only
    /// while IsBusy is true.
    /// </summary>
    private bool _toggleTransitionTargetIsOn;
    /// <summary>
    /// Shown until the first Update or an explicit StatusLabel assignment replaces it.
    /// </summary>
    private string _statusLabel = "Checking";
    private NvidiaDynamicPstatePolicyState? _dynamicPstatePolicy;
    /// <summary>
    /// Only set for the runtime diagnostics card; Update stores null here for every other card. It
    /// is a plain field, so any change must be followed by RaisePresentationProperties for
    /// CustomerEvidenceSummary and StateLabel to refresh.
    /// </summary>
    private NvidiaRuntimeDiagnosticSnapshot? _runtimeDiagnostics;
    /// <summary>
    /// Set when an inspection begins so that a failure snapshot can report the same start time.
    /// Nothing resets it afterwards.
    /// </summary>
    private DateTimeOffset? _diagnosticStartedUtc;

    /// <summary>
    /// Throws ArgumentNullException for a null definition, so every derived property can read
    /// Definition without a null check.
    /// </summary>
    public GpuOptimizationCardViewModel(NvidiaOptimizationDefinition definition)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
    }

    public NvidiaOptimizationDefinition Definition { get; }

    public string Id => Definition.Id;
    /// <summary>
    /// An id outside the fixed list still shows once MOLDS owns its state, except the diagnostics
    /// and dynamic P-state cards, which need the list. For example, an owned
    /// "hardware-gpu-scheduling" card is visible, and the same card unowned is not.
    /// </summary>
    public bool IsVisibleInSimpleSurface =>
        SimpleSurfaceIds.Contains(Id) || (IsOwnedByMolds && !IsRuntimeDiagnostics && !IsDynamicPstatePolicy);
    public string Title => Definition.Title;
    public string DisplayTitle => Title;
    public string Description => Definition.Description;
    public string DisplayDescription => Description;
    public string DetailsDescription => Description;
    public string IconGlyph => Definition.IconGlyph;
    public string CardIconGlyph => IconGlyph;
    public string Warning => Definition.Warning;
    /// <summary>
    /// Falls back to a generic scope notice when the definition carries no warning.
    /// </summary>
    public string InfluenceDescription => HasWarning
        ? Warning
        : "Review this control's supported scope, eligibility and restoration boundary. Effects depend on the hardware and workload.";

    public bool HasWarning => Definition.HasWarning;
    public bool ShowsWarningPanel => HasWarning || IsCriticalWarning;

    public GpuOptimizationClassification Classification => Definition.Classification;

    /// <summary>
    /// Any classification without an arm maps to "Review". Matches also searches this label, so the
    /// mapped words are searchable.
    /// </summary>
    public string ClassificationLabel => Classification switch
    {
        GpuOptimizationClassification.SafeAction => "Recommended",
        GpuOptimizationClassification.Adaptive => "Optional",
        GpuOptimizationClassification.Diagnostic => "Diagnostic",
        GpuOptimizationClassification.ExperimentalLab => "Advanced",
        GpuOptimizationClassification.CriticalWarning => "Critical warning",
        _ => "Review"
    };

    public string RecommendationLabel => ClassificationLabel;

    public string ClassificationColor => Classification switch
    {
        GpuOptimizationClassification.SafeAction => "#51D88A",
        GpuOptimizationClassification.Adaptive => "#26BDF2",
        GpuOptimizationClassification.Diagnostic => "#9A8CFF",
        GpuOptimizationClassification.ExperimentalLab => "#F5C15D",
        GpuOptimizationClassification.CriticalWarning => "#FF657A",
        _ => "#8798AC"
    };

    public string RecommendationColor => ClassificationColor;

    /// <summary>
    /// Uses the enum member name, so Risk Moderate gives "Moderate risk".
    /// </summary>
    public string RiskLabel => $"{Definition.Risk} risk";

    public string RiskColor => Definition.Risk switch
    {
        GpuOptimizationRisk.Low => "#51D88A",
        GpuOptimizationRisk.Moderate => "#26BDF2",
        GpuOptimizationRisk.High => "#F5C15D",
        GpuOptimizationRisk.Critical => "#FF657A",
        _ => "#8798AC"
    };

    public string ScopeLabel => Definition.ScopeLabel;
    public string RestartLabel => Definition.RestartLabel;
    public string EvidenceLabel => Definition.EvidenceLabel;

    /// <summary>
    /// The diagnostics card delegates to the diagnostic presentation helper, which receives null
    /// before any snapshot exists. Every other card gets exactly two lines. The first picks
    /// registry-toggle, then critical-warning, then guided wording. The second separates configured
    /// policy from runtime clocks for the P-state card.
    /// </summary>
    public IReadOnlyList<string> CustomerEvidenceSummary => IsRuntimeDiagnostics
        ? NvidiaRuntimeDiagnosticPresentation.Describe(_runtimeDiagnostics)
        : new[]
        {
            IsRegistryToggle
                ? "The original configuration is saved before any change. Only verified MOLDS-owned state can be restored."
                : IsCriticalWarning
                    ? "This item is a risk boundary, not a performance action."
                    : "Use the supported device or game configuration surface; this review does not make a change.",
            IsDynamicPstatePolicy
                ? "Configured policy and observed runtime clocks are separate. A configuration match does not prove a performance gain."
                : "Configuration state is not a measured performance result."
        };

    /// <summary>
    /// The three-line form needs both the P-state id and a non-null policy. A P-state card whose
    /// policy has not been observed yet falls back to the two-line generic form.
    /// </summary>
    public IReadOnlyList<string> EvidenceTags => IsDynamicPstatePolicy && DynamicPstatePolicy is not null
        ? new[]
        {
            "Evidence source: " + EvidenceLabel + ".",
            "MOLDS verifies the requested Registry policy separately from the observed runtime P-state.",
            "Runtime telemetry: " + NvidiaDynamicPstatePolicySemantics.FormatRuntimeStateLabel(DynamicPstatePolicy.RuntimeTelemetry) + "."
        }
        : new[]
        {
            "Evidence source: " + EvidenceLabel + ".",
            IsRegistryToggle
                ? "MOLDS captures the exact previous Registry value and value kind, verifies the requested write, and keeps a restore record only for state it owns."
                : IsCriticalWarning
                    ? "This item is retained as an explicit risk boundary; MOLDS does not present it as a safe performance action."
                    : "MOLDS opens the supported Windows, NVIDIA or OEM surface; the final device- or game-specific choice remains visible and user controlled."
        };

    /// <summary>
    /// Without an observed P-state policy this is just StatusLabel. StatusLabel's setter raises
    /// CurrentState, so it stays in step with message changes.
    /// </summary>
    public string CurrentState => IsDynamicPstatePolicy && DynamicPstatePolicy is not null
        ? NvidiaDynamicPstatePolicySemantics.FormatPolicyLabel(DynamicPstatePolicy.IsPolicyConfigured) + " · " + NvidiaDynamicPstatePolicySemantics.FormatRuntimeStateLabel(DynamicPstatePolicy.RuntimeTelemetry)
        : StatusLabel;

    /// <summary>
    /// Checked in priority order: busy, then never observed, then unavailable, then non-toggle
    /// kinds, then toggle state. For example, an available registry toggle that is applied but not
    /// owned gives "Set outside MOLDS". A busy card reports busy text even before its first
    /// observation.
    /// </summary>
    public string CustomerStateLabel => IsBusy
        ? IsRuntimeDiagnostics
            ? "Reading · no changes"
            : "Changing · verification pending"
        : !_hasStateObservation
            ? "Not checked"
            : !IsAvailable
                ? "Unavailable on this system"
                : !IsRegistryToggle
                    ? (IsInformationOnly ? "Read only" : "Guided configuration")
                    : (!IsEnabled
                        ? "Ready for review"
                        : (!IsOwnedByMolds ? "Set outside MOLDS" : "Changed by MOLDS"));

    /// <summary>
    /// Ownership wording depends only on IsOwnedByMolds. Update forces that flag false for the
    /// diagnostics card, whose label is fixed anyway.
    /// </summary>
    public string CustomerOwnershipLabel => IsRuntimeDiagnostics
        ? "No change made"
        : (IsOwnedByMolds ? "Original saved" : "No MOLDS-owned original");

    /// <summary>
    /// The HAGS id wins over every other branch, then the P-state policy, then critical warning,
    /// information-only and guided cards. Only registry toggles reach the enabled and ownership
    /// split. An ExperimentalLab toggle that is off gets the measured-experiment wording instead of
    /// the audited-state wording.
    /// </summary>
    public string RecommendedState => IsHagsRequest
        ? "Keep this as a conditional research request until hardware support, effective scheduling and recovery are qualified. Existing owned restore concerns only the saved Registry value."
        : IsDynamicPstatePolicy
            ? (!IsEnabled
                ? "Apply only as an Advanced/Experimental AC-power test for a confirmed clock-transition issue; runtime P0 is observed separately and may remain idle-dependent."
                : (!IsOwnedByMolds
                    ? "The policy is configured outside MOLDS. Preserve that owner or restore through its original path."
                    : "Keep only while a measured workload benefits; Restore returns the exact captured Registry state and does not depend on runtime P0."))
            : IsCriticalWarning
            ? "Keep the protected default unless a qualified, device-specific recovery procedure requires otherwise."
            : IsInformationOnly
                ? "Use the reported evidence to diagnose the exact device or game; no system change is made by this card."
                : !IsRegistryToggle
                    ? "Open the supported configuration surface and make the final choice per game, display or OEM profile."
                    : !IsEnabled
                        ? (Classification == GpuOptimizationClassification.ExperimentalLab
                            ? "Apply only as a measured, reversible experiment after reading the warning and preparing recovery."
                            : "Apply the audited reversible state, then verify the affected application or game.")
                        : !IsOwnedByMolds
                            ? "The requested state already exists outside MOLDS. Leave it unchanged or restore it through its original owner."
                            : "Keep only while the expected benefit remains measured; Restore returns the exact captured state.";

    public string ImpactLabel => Definition.Risk switch
    {
        GpuOptimizationRisk.Low => "Minimal system impact",
        GpuOptimizationRisk.Moderate => "May affect performance or visuals",
        GpuOptimizationRisk.High => "May affect stability, heat or power",
        GpuOptimizationRisk.Critical => "May affect security, thermals or compatibility",
        _ => "Impact review required"
    };

    /// <summary>
    /// Non-toggle cards are "Read-only audit" only when they are both Diagnostic and
    /// InformationOnly. A critical warning takes precedence, and anything else is an external
    /// setting.
    /// </summary>
    public string RestoreLabel => IsHagsRequest
        ? "Stored value only"
        : !IsRegistryToggle
            ? (IsCriticalWarning ? "Manual review only" : (Classification == GpuOptimizationClassification.Diagnostic && Definition.ActionKind == GpuOptimizationActionKind.InformationOnly ? "Read-only audit" : "External setting"))
            : "Reversible";

    /// <summary>
    /// The Reflex guide check comes before the generic non-toggle branch, so a Reflex card reports
    /// game-specific instructions even though it is not a registry toggle.
    /// </summary>
    public string ExecutionModeLabel => IsRuntimeDiagnostics
        ? "On-demand read only"
        : IsHagsRequest
            ? "Apply needs evidence"
            : Definition.ActionKind == GpuOptimizationActionKind.NvidiaReflexGuide
                ? "Game-specific instructions"
                : (!IsRegistryToggle
                    ? (IsInformationOnly ? "Read-only explanation" : "Guided supported setting")
                    : "Direct verified action");

    public string SafetyDescription => IsRuntimeDiagnostics
        ? "Reads public GPU diagnostics only. No setting, error counter or performance limit is changed; observations do not grant mutation or restore ownership."
        : IsHagsRequest
            ? "This stored request leaves hardware support and effective scheduling unverified. New Apply is unavailable; any existing owned restore concerns only its saved Registry value."
            : Definition.ActionKind == GpuOptimizationActionKind.NvidiaReflexGuide
                ? "MOLDS opens instructions only. Configure Reflex in a supported game; no game setting or driver profile is changed or owned by this card."
                : !IsRegistryToggle
                    ? (IsCriticalWarning
                        ? "MOLDS exposes the risk and technical influence without pretending that an unsupported or unverified system boundary is a safe one-click optimization."
                        : "MOLDS opens the supported configuration surface and leaves the final per-game or OEM decision under user control.")
                    : "MOLDS captures the exact previous Registry representation, verifies the requested state, rolls back automatically if verification fails, and restores only while the state is still owned by MOLDS.";

    public bool IsCriticalWarning => Definition.IsCriticalWarning;

    public bool IsRegistryToggle => Definition.IsRegistryToggle;

    public bool IsInformationOnly => Definition.ActionKind == GpuOptimizationActionKind.InformationOnly;

    /// <summary>
    /// Requires both the information-only action kind and the exact id, ignoring case. A
    /// differently kinded card with this id is treated as an ordinary card.
    /// </summary>
    public bool IsRuntimeDiagnostics =>
        IsInformationOnly &&
        Id.Equals("nvidia-runtime-diagnostics", StringComparison.OrdinalIgnoreCase);

    public bool RequiresExplicitConfirmation => Definition.RequiresExplicitConfirmation;

    public bool IsDynamicPstatePolicy => NvidiaDynamicPstatePolicySemantics.IsDynamicPstatePolicyId(Id);

    /// <summary>
    /// The setter is private and is reached only through Update. A changed reference re-raises
    /// every presentation property, because the P-state labels read it.
    /// </summary>
    public NvidiaDynamicPstatePolicyState? DynamicPstatePolicy
    {
        get => _dynamicPstatePolicy;
        private set
        {
            if (SetProperty(ref _dynamicPstatePolicy, value))
            {
                RaisePresentationProperties();
            }
        }
    }

    /// <summary>
    /// Unlike the simple-surface set, this comparison is ordinal and case-sensitive.
    /// </summary>
    private bool IsHagsRequest => Id == "hardware-gpu-scheduling";

    /// <summary>
    /// Critical warnings never get an action button. Among information-only cards, only runtime
    /// diagnostics does.
    /// </summary>
    public bool ShowsActionButton => !IsCriticalWarning && (!IsInformationOnly || IsRuntimeDiagnostics);

    public bool ShowsPremiumToggle => IsRegistryToggle;

    public bool ToggleIsOn => IsEnabled;

    /// <summary>
    /// While busy the toggle shows where it is heading rather than the last observed IsEnabled.
    /// Once IsBusy clears, it snaps back to the observed value.
    /// </summary>
    public bool ToggleVisualIsOn => IsBusy ? _toggleTransitionTargetIsOn : ToggleIsOn;

    /// <summary>
    /// Raises only ToggleVisualIsOn. The target has no visible effect unless IsBusy is already true
    /// or becomes true.
    /// </summary>
    public void BeginToggleTransition(bool targetIsOn)
    {
        _toggleTransitionTargetIsOn = targetIsOn;
        OnPropertyChanged(nameof(ToggleVisualIsOn));
    }

    /// <summary>
    /// Resets the target to the observed state, so a later busy period without a new Begin call
    /// does not show a stale target.
    /// </summary>
    public void EndToggleTransition()
    {
        _toggleTransitionTargetIsOn = ToggleIsOn;
        OnPropertyChanged(nameof(ToggleVisualIsOn));
    }

    /// <summary>
    /// Turning on requires the definition to allow an apply request. Turning off requires MOLDS
    /// ownership or a supported default reset. For example, an applied toggle set outside MOLDS
    /// with no default reset stays locked.
    /// </summary>
    public bool CanToggleInteract =>
        ShowsPremiumToggle &&
        IsAvailable &&
        !IsBusy &&
        (!IsEnabled ? Definition.CanRequestApply : IsOwnedByMolds || Definition.SupportsDefaultReset);

    /// <summary>
    /// Registry toggles use the toggle instead, so this button appears only for other actionable
    /// kinds that are available.
    /// </summary>
    public bool ShowsCompactActionButton => !IsRegistryToggle && IsAvailable && ShowsActionButton;

    public string CompactActionLabel => IsRuntimeDiagnostics ? "Inspect" : "Open";
    public bool ShowsPremiumReadOnlyIndicator => !ShowsPremiumToggle && !ShowsCompactActionButton;
    public string PremiumReadOnlyLabel => IsAvailable
        ? (IsCriticalWarning ? "Review" : (IsInformationOnly ? "Audit" : "Details"))
        : "Unavailable";
    /// <summary>
    /// The HAGS and P-state branches sit inside the busy check, so a busy card always shows
    /// StatusLabel. An unavailable card shows "Unavailable" whatever its other flags.
    /// </summary>
    public string InlineStateLabel => IsAvailable
        ? (IsBusy
            ? StatusLabel
            : IsDynamicPstatePolicy
                ? (IsEnabled ? "Policy On" : "Policy Off")
                : IsHagsRequest
                    ? (IsEnabled ? "Requested" : "Request not matched")
            : IsEnabled
                ? "On"
                : IsCriticalWarning
                ? "Review"
                : (IsInformationOnly ? "Read only" : "Off"))
        : "Unavailable";
    /// <summary>
    /// The first matching case wins: unavailable status, P-state runtime and power context, HAGS
    /// request, unowned active toggle, warning text, high or critical risk, then restart text. A
    /// Moderate-risk card with no warning and "No restart" falls through to ImpactLabel, giving
    /// "May affect performance or visuals".
    /// </summary>
    public string InlineNoticeText => !IsAvailable
        ? StatusLabel
        : IsDynamicPstatePolicy && DynamicPstatePolicy is not null
            ? $"{NvidiaDynamicPstatePolicySemantics.FormatRuntimeStateLabel(DynamicPstatePolicy.RuntimeTelemetry)} · {NvidiaDynamicPstatePolicySemantics.FormatPowerContext(DynamicPstatePolicy.Context)} · {Warning}"
            : IsHagsRequest
                ? (IsEnabled && !IsOwnedByMolds
                    ? "Matching stored request outside MOLDS; no owned restore point is available. Effective scheduling remains unverified."
                    : "Stored HAGS request; effective scheduling remains unverified.")
            : IsRegistryToggle && IsEnabled && !IsOwnedByMolds
                ? "Active outside MOLDS — no owned restore point is available."
                : HasWarning
                    ? Warning
                    : (Definition.Risk is GpuOptimizationRisk.Critical or GpuOptimizationRisk.High
                        ? "High-impact GPU change — review compatibility before applying."
                        : (!string.IsNullOrWhiteSpace(RestartLabel) && !RestartLabel.Equals("No restart", StringComparison.OrdinalIgnoreCase)
                            ? RestartLabel
                            : ImpactLabel));
    public bool HasInlineNotice => !string.IsNullOrWhiteSpace(InlineNoticeText);
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the middle color applies to an unowned active toggle,
    /// to high or critical risk, or to ExperimentalLab. Unavailable or critical-warning cards
    /// always take the first color.
    /// </summary>
    public string InlineNoticeColor => !IsAvailable || IsCriticalWarning
        ? "#FF657A"
        : (IsRegistryToggle && IsEnabled && !IsOwnedByMolds ||
           Definition.Risk is GpuOptimizationRisk.Critical or GpuOptimizationRisk.High ||
           Classification == GpuOptimizationClassification.ExperimentalLab)
            ? "#F5C15D"
            : "#8798AC";
    /// <summary>
    /// The title checks risk before classification, so a High-risk ExperimentalLab card is titled
    /// as a compatibility warning. A critical-warning card with only low risk gets "What this
    /// affects".
    /// </summary>
    public bool ShowsAdamWarning => Definition.Risk is GpuOptimizationRisk.Critical or GpuOptimizationRisk.High ||
        Classification == GpuOptimizationClassification.ExperimentalLab ||
        IsCriticalWarning;
    public string AdamWarningTitle => Definition.Risk is GpuOptimizationRisk.Critical or GpuOptimizationRisk.High
        ? "GPU compatibility warning"
        : (Classification == GpuOptimizationClassification.ExperimentalLab
            ? "Experimental GPU control"
            : "What this affects");
    /// <summary>
    /// Returns an empty string for an ordinary low-risk card with no warning, while
    /// ShowsAdamWarning is false in that case.
    /// </summary>
    public string AdamWarningText => HasWarning
        ? Warning
        : (IsCriticalWarning
            ? "This control crosses a security, thermal, or compatibility boundary."
            : (Definition.Risk == GpuOptimizationRisk.Critical
                ? "This GPU change can materially affect security, thermals, stability, or compatibility."
                : (Definition.Risk == GpuOptimizationRisk.High
                    ? "This GPU change can affect stability, heat, power use, or driver compatibility."
                    : (Classification == GpuOptimizationClassification.ExperimentalLab
                        ? "This is an experimental GPU control. Keep it only after repeatable A/B validation."
                        : string.Empty))));
    public bool HasAdamAvailabilityNote => !string.IsNullOrWhiteSpace(AdamAvailabilityText);
    /// <summary>
    /// Available cards have a note only when MOLDS does not own an active state, so
    /// HasAdamAvailabilityNote is false for the usual owned or off cases.
    /// </summary>
    public string AdamAvailabilityText => IsAvailable
        ? ((IsHagsRequest && IsEnabled && !IsOwnedByMolds)
            ? "Matching stored request outside MOLDS; automatic restore is unavailable."
            : ((IsRegistryToggle && IsEnabled && !IsOwnedByMolds)
                ? "Active outside MOLDS — automatic restore is unavailable."
                : string.Empty))
        : StatusLabel;
    public string AdamSectionLabel
    {
        get
        {
            // Matching works on substrings of the lowercased id, and the first group that matches
            // wins. For example, "driver-low-latency-mode" goes to Driver, and
            // "per-game-power-mode" goes to Power.
            var key = Id.ToLowerInvariant();
            if (key.Contains("driver") || key.Contains("tray"))
            {
                return "Driver";
            }

            // Ids such as "nvidia-reflex" contain none of these keywords, so their section is
            // decided by classification below.
            if (key.Contains("power") || key.Contains("boost") || key.Contains("optimus") || key.Contains("scheduling") || key.Contains("p0") || key.Contains("clock"))
            {
                return "Power";
            }

            if (key.Contains("service") || key.Contains("logging"))
            {
                return "Services";
            }

            // Diagnostic, ExperimentalLab and CriticalWarning cards without a keyword go to
            // Advanced, and all others to General.
            return Classification is GpuOptimizationClassification.Diagnostic or GpuOptimizationClassification.ExperimentalLab or GpuOptimizationClassification.CriticalWarning
                ? "Advanced"
                : "General";
        }
    }
    /// <summary>
    /// A toggle that is off and cannot request apply falls back to ActionToolTip, which then
    /// returns the definition's ApplyBlockReason. The HAGS id is checked first, so its tooltip
    /// always concerns restore, even when it is off.
    /// </summary>
    public string ToggleToolTip => ShowsPremiumToggle
        ? ((IsEnabled || Definition.CanRequestApply)
            ? (IsHagsRequest
                ? (!IsOwnedByMolds
                    ? "Matching stored request outside MOLDS; no MOLDS-owned restore is available."
                    : "Restore only the saved Registry value. Effective GPU scheduling remains unverified.")
            : ((IsDynamicPstatePolicy && !IsEnabled)
                ? "Request the NVIDIA Performance State policy. MOLDS verifies the Registry policy, not constant runtime P0."
            : (!IsEnabled
                ? "Turn this GPU tweak on. MOLDS captures and verifies the exact supported Registry state first."
            : (!IsOwnedByMolds
                ? "This GPU state is active outside MOLDS, so automatic restore is intentionally unavailable."
                : "Turn this GPU tweak off and restore the exact state captured by MOLDS."))))
            : ActionToolTip)
        : ActionToolTip;
    /// <summary>
    /// For registry toggles the connected button offers only a new apply, so an enabled toggle
    /// never shows it.
    /// </summary>
    public bool ShowsConnectedActionButton => IsAvailable && ShowsActionButton && (!IsRegistryToggle || (!IsEnabled && Definition.CanRequestApply));
    /// <summary>
    /// Repeats the CanToggleInteract rule for toggles but without the busy check, so the details
    /// button can stay visible during an operation.
    /// </summary>
    public bool ShowsDetailsActionButton => IsAvailable &&
        ShowsActionButton &&
        (!IsRegistryToggle || (!IsEnabled ? Definition.CanRequestApply : IsOwnedByMolds || Definition.SupportsDefaultReset));
    public bool ShowsDetailsReadOnlyIndicator => !ShowsDetailsActionButton;
    public bool ShowsOptimizedIndicator => IsRegistryToggle && IsEnabled;
    public bool ShowsDetailsOptimizedIndicator => ShowsOptimizedIndicator && !ShowsDetailsActionButton;
    public bool ShowsReadOnlyActionIndicator => !ShowsConnectedActionButton && !ShowsOptimizedIndicator;
    /// <summary>
    /// Diagnostics inspects, and registry toggles switch between Restore and Apply with IsEnabled.
    /// Every other card opens an external surface.
    /// </summary>
    public string ActionLabel => IsRuntimeDiagnostics
        ? "Inspect"
        : (IsRegistryToggle
            ? (IsEnabled ? "Restore" : "Apply")
            : "Open");
    public string AppliedLabel => Definition.IsEvidenceGatedDriverExperiment
        ? "Stored configuration"
        : (Classification == GpuOptimizationClassification.ExperimentalLab
            ? "Applied"
            : "Optimized");
    /// <summary>
    /// The block reason is checked before the evidence-gated and P-state wording, so a blocked
    /// toggle that is off always explains why it cannot apply. A warning replaces the generic
    /// toggle text only after those special cases.
    /// </summary>
    public string ActionToolTip => IsRuntimeDiagnostics
        ? "Read ECC and performance-decrease observations. No GPU settings, counters or limits are changed."
        : (IsRegistryToggle && !IsEnabled && !Definition.CanRequestApply
        ? Definition.ApplyBlockReason
        : (Definition.IsEvidenceGatedDriverExperiment
            ? "Selected Registry configuration only; driver effect is unverified. Restore is limited to the existing MOLDS-owned backup and its verification checks."
        : (IsDynamicPstatePolicy
            ? "Requests the NVIDIA Performance State policy. Runtime P-state remains workload-dependent and is shown separately when NVAPI exposes it."
        : (HasWarning
            ? Warning
        : (!IsRegistryToggle
            ? "Open the supported configuration path."
            : (!IsEnabled
                ? "Turn this optimization on."
                : "Turn this optimization off and restore the MOLDS-owned saved state."))))));

    /// <summary>
    /// The diagnostics card shows "Inspecting" while busy and otherwise asks the presentation
    /// helper about the current snapshot. An enabled P-state card reads "Policy configured", and an
    /// enabled toggle reads AppliedLabel. Off toggles depend on CanRequestApply.
    /// </summary>
    public string StateLabel => IsAvailable
        ? (IsRuntimeDiagnostics
            ? (IsBusy ? "Inspecting" : NvidiaRuntimeDiagnosticPresentation.StateLabel(_runtimeDiagnostics))
            :
            IsEnabled || ((IsDynamicPstatePolicy || Definition.IsEvidenceGatedDriverExperiment) && IsEnabled)
            ? (IsDynamicPstatePolicy ? "Policy configured" : AppliedLabel)
            : (IsDynamicPstatePolicy
                ? "Policy not configured"
                : (IsCriticalWarning
                    ? "Review required"
                    : (IsInformationOnly
                        ? (Classification == GpuOptimizationClassification.Diagnostic ? "Audit ready" : "Information ready")
                        : (IsRegistryToggle
                            ? (Definition.CanRequestApply ? "Not optimized" : "Apply needs evidence")
                            : "Ready to configure")))))
        : "Unavailable";

    /// <summary>
    /// An enabled P-state or evidence-gated card uses the same hex as ExperimentalLab, not the
    /// SafeAction hex used by other enabled cards. Unavailable cards share the fallback hex.
    /// </summary>
    public string StatusColor => IsAvailable
        ? (((IsDynamicPstatePolicy || Definition.IsEvidenceGatedDriverExperiment) && IsEnabled)
            ? "#F5C15D"
            : (IsEnabled ? "#51D88A" : (IsCriticalWarning ? "#FF657A" : (Classification == GpuOptimizationClassification.Diagnostic ? "#9A8CFF" : "#8798AC"))))
        : "#8798AC";

    public string StateColor => StatusColor;

    public string FooterActionStateLabel => IsAvailable
        ? (IsCriticalWarning ? "Review only" : (Classification == GpuOptimizationClassification.Diagnostic ? "Audit only" : "Details only"))
        : "Unavailable";

    public string FooterActionStateColor => IsCriticalWarning
        ? "#FF657A"
        : (Classification == GpuOptimizationClassification.Diagnostic ? "#9A8CFF" : "#8798AC");

    public string FooterActionToolTip => IsCriticalWarning
        ? "Open Details to review exactly what this control can influence and why no blind action is offered."
        : ActionToolTip;

    /// <summary>
    /// The HAGS id checks ownership and enabled state first. A P-state card gets its own label only
    /// when it is both enabled and owned. An unowned enabled P-state card falls to the
    /// external-state branch.
    /// </summary>
    public string DetailsFooterStateLabel => IsAvailable
        ? (IsHagsRequest
            ? (!IsEnabled
                ? "Apply needs evidence"
                : (!IsOwnedByMolds ? "External stored request" : "Owned stored request"))
            : (IsDynamicPstatePolicy && IsEnabled && IsOwnedByMolds
                ? "Policy configured · runtime separate"
                : ((IsRegistryToggle && IsEnabled && !IsOwnedByMolds)
                    ? "External state · no MOLDS restore"
                    : (IsCriticalWarning
                        ? "Review only"
                        : (Classification == GpuOptimizationClassification.Diagnostic && IsInformationOnly
                            ? "Audit only"
            : "Details only")))))
        : "Unavailable";

    public string DetailsFooterStateColor => IsCriticalWarning
        ? "#FF657A"
        : (Classification == GpuOptimizationClassification.Diagnostic ? "#9A8CFF" : "#8798AC");

    /// <summary>
    /// Private setters here and below are changed only by Update. Each real change re-raises every
    /// presentation property, because most labels combine several of these flags.
    /// </summary>
    public bool IsAvailable
    {
        get => _isAvailable;
        private set
        {
            if (SetProperty(ref _isAvailable, value))
            {
                RaisePresentationProperties();
            }
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        private set
        {
            if (SetProperty(ref _isEnabled, value))
            {
                RaisePresentationProperties();
            }
        }
    }

    public bool IsOwnedByMolds
    {
        get => _isOwnedByMolds;
        private set
        {
            if (SetProperty(ref _isOwnedByMolds, value))
            {
                RaisePresentationProperties();
            }
        }
    }

    /// <summary>
    /// Public because callers mark the start and end of work. Update does not change it, so a
    /// caller that sets it must also clear it.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RaisePresentationProperties();
            }
        }
    }

    /// <summary>
    /// Its setter raises only CurrentState. Other labels that read StatusLabel refresh when a flag
    /// setter or RaisePresentationProperties fires.
    /// </summary>
    public string StatusLabel
    {
        get => _statusLabel;
        set
        {
            if (SetProperty(ref _statusLabel, value))
            {
                OnPropertyChanged(nameof(CurrentState));
            }
        }
    }

    /// <summary>
    /// Calling this on any card other than runtime diagnostics throws, so only that card can enter
    /// the reading state.
    /// </summary>
    public void BeginRuntimeDiagnosticInspection()
    {
        if (!IsRuntimeDiagnostics)
        {
            throw new InvalidOperationException("This is not a read-only diagnostic card.");
        }
        // Clears the previous snapshot so that busy labels and the evidence summary do not show
        // old results. The start time is kept for a failure report.
        _runtimeDiagnostics = null;
        _diagnosticStartedUtc = DateTimeOffset.UtcNow;
        IsBusy = true;
        StatusLabel = "Reading diagnostics";
        // StatusLabel raises only CurrentState, so this full raise refreshes the other
        // busy-dependent labels.
        RaisePresentationProperties();
    }

    /// <summary>
    /// Records a failed inspection as an available but unapplied, unowned state that carries an
    /// Unavailable snapshot. IsBusy is left set for the caller to clear.
    /// </summary>
    public void FailRuntimeDiagnosticInspection()
    {
        if (!IsRuntimeDiagnostics)
        {
            throw new InvalidOperationException("This is not a read-only diagnostic card.");
        }
        var now = DateTimeOffset.UtcNow;
        // If Begin was never called, the start time falls back to now, so StartedUtc and EndedUtc
        // are equal.
        Update(new NvidiaOptimizationState(
            IsAvailable: true, IsApplied: false, IsOwnedByMolds: false,
            Message: "Diagnostic inspection failed; no GPU change was requested.",
            DynamicPstatePolicy: null,
            RuntimeDiagnostics: new NvidiaRuntimeDiagnosticSnapshot
            {
                CaptureId = Guid.NewGuid(),
                StartedUtc = _diagnosticStartedUtc ?? now,
                EndedUtc = now,
                Status = NvidiaDiagnosticSnapshotStatus.Unavailable,
                Message = "Diagnostic inspection failed; no valid result is available."
            }));
    }

    /// <summary>
    /// Replaces the whole observed state in one call. Each flag setter raises notifications only
    /// when its value changes, and the final raise covers the fields that have no notifying setter.
    /// </summary>
    public void Update(NvidiaOptimizationState state)
    {
        _hasStateObservation = true;
        IsAvailable = state.IsAvailable;
        // The diagnostics card is never reported as applied or owned, even if the state says so,
        // so it never shows a toggle state or a restore path.
        IsEnabled = !IsRuntimeDiagnostics && state.IsApplied;
        IsOwnedByMolds = !IsRuntimeDiagnostics && state.IsOwnedByMolds;
        DynamicPstatePolicy = state.DynamicPstatePolicy;
        // Non-diagnostic cards drop any snapshot in the state, which keeps _runtimeDiagnostics
        // null outside the diagnostics card.
        _runtimeDiagnostics = IsRuntimeDiagnostics ? state.RuntimeDiagnostics : null;
        StatusLabel = state.Message;
        // Needed because _hasStateObservation and _runtimeDiagnostics are plain fields. Without
        // it, a first Update whose flags all match the defaults would leave "Not checked" on
        // screen.
        RaisePresentationProperties();
    }

    /// <summary>
    /// An empty or whitespace query matches every card. Otherwise a card matches when any of nine
    /// text fields contains the query, ignoring case. Computed labels such as ImpactLabel and
    /// ExecutionModeLabel are searched too.
    /// </summary>
    public bool Matches(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        return Title.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || Description.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || Warning.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || ClassificationLabel.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || RiskLabel.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || ScopeLabel.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || ImpactLabel.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || ExecutionModeLabel.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || EvidenceLabel.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Notifies each computed property that bindings may read after a state change. A property
    /// added to the view model that depends on the flags must also be listed here, or its binding
    /// will keep a stale value.
    /// </summary>
    private void RaisePresentationProperties()
    {
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(AppliedLabel));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(CurrentState));
        OnPropertyChanged(nameof(CustomerStateLabel));
        OnPropertyChanged(nameof(CustomerOwnershipLabel));
        OnPropertyChanged(nameof(RecommendedState));
        OnPropertyChanged(nameof(EvidenceTags));
        OnPropertyChanged(nameof(CustomerEvidenceSummary));
        OnPropertyChanged(nameof(DynamicPstatePolicy));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(StateColor));
        OnPropertyChanged(nameof(ShowsConnectedActionButton));
        OnPropertyChanged(nameof(ShowsDetailsActionButton));
        OnPropertyChanged(nameof(ShowsDetailsReadOnlyIndicator));
        OnPropertyChanged(nameof(ShowsOptimizedIndicator));
        OnPropertyChanged(nameof(ShowsDetailsOptimizedIndicator));
        OnPropertyChanged(nameof(ShowsReadOnlyActionIndicator));
        OnPropertyChanged(nameof(FooterActionStateLabel));
        OnPropertyChanged(nameof(FooterActionStateColor));
        OnPropertyChanged(nameof(FooterActionToolTip));
        OnPropertyChanged(nameof(DetailsFooterStateLabel));
        OnPropertyChanged(nameof(DetailsFooterStateColor));
        OnPropertyChanged(nameof(ExecutionModeLabel));
        OnPropertyChanged(nameof(ShowsPremiumToggle));
        OnPropertyChanged(nameof(ToggleIsOn));
        OnPropertyChanged(nameof(ToggleVisualIsOn));
        OnPropertyChanged(nameof(CanToggleInteract));
        OnPropertyChanged(nameof(ShowsCompactActionButton));
        OnPropertyChanged(nameof(CompactActionLabel));
        OnPropertyChanged(nameof(ShowsPremiumReadOnlyIndicator));
        OnPropertyChanged(nameof(PremiumReadOnlyLabel));
        OnPropertyChanged(nameof(InlineStateLabel));
        OnPropertyChanged(nameof(InlineNoticeText));
        OnPropertyChanged(nameof(HasInlineNotice));
        OnPropertyChanged(nameof(InlineNoticeColor));
        OnPropertyChanged(nameof(ToggleToolTip));
        OnPropertyChanged(nameof(ShowsAdamWarning));
        OnPropertyChanged(nameof(AdamWarningText));
        OnPropertyChanged(nameof(HasAdamAvailabilityNote));
        OnPropertyChanged(nameof(AdamAvailabilityText));
        OnPropertyChanged(nameof(AdamSectionLabel));
    }
}
