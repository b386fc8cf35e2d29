/*
 * Declares one portion of a Windows-only partial tweak class that exposes Registry-backed settings
 * through ITweak and IMutationTargetSource. Most of it is a catalog of string constants: tweak
 * IDs, short descriptions, longer limitation messages and relative Registry key paths, grouped per
 * setting. The instance fields hold the chosen targets, a per-context unsupported-reason callback,
 * bundle I/O, a matching capture/restore callback pair and one mutable prepared-state slot. The
 * Is...Contract properties classify an instance by comparing Metadata.Id with the ID constants.
 * They use ordinal, case-sensitive equality and recompute on every read.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class MoldsRegistryBundleTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// IDs are matched with == and is-patterns, which are ordinal and case-sensitive. Any edit to
    /// an ID string changes which contract an instance falls into, and every stored or external
    /// reference to the ID must use exactly the same spelling.
    /// </summary>
    internal const string PowerThrottlingId = "molds.power.disable-power-throttling";
    /// <summary>
    /// Unlike the other IDs here, this one does not start with "molds.".
    /// IsSettingsOnlineTipsContract matches this exact text, so normalising it to the common prefix
    /// would make that property, and both singleton groups built on it, stop matching.
    /// </summary>
    internal const string SettingsOnlineTipsId = "privacy.disable-settings-online-tips";
    /// <summary>
    /// SmartScreenId counts as both a machine singleton and an explicit-support singleton in the
    /// properties at the end of this portion.
    /// </summary>
    internal const string SmartScreenId = "molds.mitigations.smartscreen";
    /// <summary>
    /// As a const, this message is a compile-time value. Referencing code gets the literal text, so
    /// it reads the same however often it is used.
    /// </summary>
    internal const string SmartScreenLimitation =
        "Current Windows shell-policy support and exact native contextual recovery are not qualified. The declared configuration remains an Advanced research opportunity; this option is unavailable for changes.";
    /// <summary>
    /// Like SmartScreen, TCP heuristics has an ID and a limitation message but no description
    /// constant among these declarations.
    /// </summary>
    internal const string TcpHeuristicsId = "molds.network.disable-tcp-heuristics";
    internal const string TcpHeuristicsLimitation =
        "Effective TCP behavior, supported Windows applicability and exact contextual recovery are not qualified. Selected Registry configuration can be read, but this option is unavailable for changes.";
    /// <summary>
    /// From Deep I/O onward, most settings follow an Id, Description, Limitation triple. The
    /// description is the short read-only statement, and the limitation is the longer account of
    /// why changes are withheld.
    /// </summary>
    internal const string DeepIoId = "molds.power.disable-deep-io";
    internal const string DeepIoDescription = "Stored Deep I/O coalescing preference. Effective behavior is unverified; this control is read-only.";
    internal const string DeepIoLimitation =
        "The effective Windows consumer and exact contextual recovery are not qualified. Selected Registry configuration is available for read-only research; no mutation is admitted.";
    /// <summary>
    /// The AFD message speaks of four values and the NDIS message of six. Those counts are literal
    /// text, not derived from any target list, so they have to be kept in step by hand if a
    /// bundle's contents change.
    /// </summary>
    internal const string AfdId = "molds.network.tune-afd";
    internal const string AfdDescription = "Stored AFD Registry configuration. Effective socket behavior is unverified; this control is read-only.";
    internal const string AfdLimitation =
        "The consumers and encodings of the four historical AFD values, current Windows applicability and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted.";
    /// <summary>
    /// The NDIS ID says tune while the limitation says no mutation is admitted. The ID is only a
    /// lookup key, and the user-facing meaning comes from the description and limitation text.
    /// </summary>
    internal const string NdisTuningId = "molds.network.tune-ndis";
    internal const string NdisTuningDescription = "Stored NDIS diagnostics configuration. Runtime effects and exact recovery are unverified; this control is read-only.";
    internal const string NdisTuningLimitation =
        "TrackNblOwner controls documented NBL diagnostic tracking; the other five historical NDIS values lack qualified consumers or encodings. Current Windows applicability and exact contextual recovery for the six-value bundle are unverified; no mutation is admitted.";
    /// <summary>
    /// The constant is named DiagnosticData but its ID text ends in disable-telemetry. Matching
    /// uses the string value, never the constant's name.
    /// </summary>
    internal const string DiagnosticDataId = "molds.privacy.disable-telemetry";
    internal const string DiagnosticDataLimitation =
        "The four-value diagnostic-data configuration lacks qualified effective consumer, interactive-account/view context and exact partial recovery. Selected typed Registry material is available read-only; no mutation is admitted.";
    /// <summary>
    /// The NVMe, timer-coalescing and fast desktop-switch groups share a limitation pattern. Each
    /// names the unqualified consumer and recovery, then states that stored material can be
    /// observed but not changed.
    /// </summary>
    internal const string NvmeIdleId = "molds.power.disable-nvme-idle";
    internal const string NvmeIdleDescription = "Stored NVMe-driver Registry preference. Effective idle behavior and exact recovery are unverified; this control is read-only.";
    internal const string NvmeIdleLimitation =
        "The consumer of this NVMe-driver preference, supported Windows/device scope and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted.";
    internal const string TimerCoalescingId = "molds.power.disable-timer-coalescing";
    internal const string TimerCoalescingDescription = "Stored timer-coalescing Registry preference. Effective timer behavior is unverified; this control is read-only.";
    internal const string TimerCoalescingLimitation =
        "The consumer of this stored timer-coalescing preference, supported Windows applicability and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted.";
    internal const string FastDesktopSwitchId = "molds.basic.fast-desktop-switching";
    internal const string FastDesktopSwitchDescription = "Stored desktop-switch timeout preference. Current Windows behavior and exact recovery are unverified; this control is read-only.";
    internal const string FastDesktopSwitchLimitation =
        "The documented timeout applies to historical logon scenarios; the current Windows consumer of value zero and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted.";
    /// <summary>
    /// HideGalleryLimitation and HideHomeLimitation hold identical text but are separate constants,
    /// so editing one leaves the other unchanged.
    /// </summary>
    internal const string HideGalleryId = "molds.appearance.hide-gallery";
    internal const string HideGalleryDescription = "Stored machine Gallery visibility preference. Explorer visibility and the current Windows consumer are unverified; this control is read-only.";
    internal const string HideGalleryLimitation =
        "The current Windows consumer of HiddenByDefault, machine/view context, mutation ownership and exact contextual recovery are not qualified. Selected Registry material is available read-only; no mutation is admitted.";
    internal const string HideHomeId = "molds.appearance.hide-home";
    internal const string HideHomeDescription = "Stored machine Home visibility preference. Explorer visibility and the current Windows consumer are unverified; this control is read-only.";
    internal const string HideHomeLimitation =
        "The current Windows consumer of HiddenByDefault, machine/view context, mutation ownership and exact contextual recovery are not qualified. Selected Registry material is available read-only; no mutation is admitted.";
    /// <summary>
    /// The quick-access ID says hide, but its description speaks of pin-verb menu flags and states
    /// that the control is read-only.
    /// </summary>
    internal const string QuickAccessId = "molds.appearance.hide-quick-access";
    internal const string QuickAccessDescription = "Stored pin-verb menu flags. Programmatic access may remain; current menus and exact recovery are unverified. This control is read-only.";
    internal const string QuickAccessLimitation =
        "The empty ProgrammaticAccessOnly marker is documented for static verbs. Current pintohome registration, merged user/view context, prepared partial-attempt ownership and exact recovery are not qualified; no mutation is admitted.";
    /// <summary>
    /// HideNetworkDescription separates the stored pinning preference from network services and
    /// shares, so text about this control should not suggest it affects networking.
    /// </summary>
    internal const string HideNetworkId = "molds.appearance.hide-network";
    internal const string HideNetworkDescription = "Stored user shell-pinning preference for Network. Explorer visibility is unverified; network services and shares are separate.";
    internal const string HideNetworkLimitation =
        "The selected user/view context, current Explorer consumer and exact contextual recovery are not qualified. Selected Registry configuration is available read-only; no mutation is admitted.";
    /// <summary>
    /// The five values mentioned in the driver limitation, like the other counts in these messages,
    /// are descriptive text only.
    /// </summary>
    internal const string DriverWindowsUpdateId = "molds.basic.disable-driver-wu";
    internal const string DriverWindowsUpdateDescription = "Stored driver-search and update policy configuration. Effective driver handling and exact recovery are unverified; this control is read-only.";
    internal const string DriverWindowsUpdateLimitation =
        "The five-value driver-search, update and device-metadata bundle lacks qualified current Windows applicability, effective behavior and exact contextual recovery. Selected Registry material can be observed, but no mutation is admitted. The documented quality-driver update policy remains a separate research opportunity.";
    internal const string SleepStudyId = "molds.basic.disable-sleep-study";
    internal const string SleepStudyDescription = "Stored Sleep Study suppression request. Effective diagnostic behavior and exact recovery are unverified; this control is read-only.";
    internal const string SleepStudyLimitation =
        "The current Windows consumer of this stored request, supported scope and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted. Diagnostic overhead remains a research opportunity, not an established benefit.";
    internal const string BackgroundAppsId = "molds.basic.disable-background-apps";
    internal const string BackgroundAppsDescription = "Stored user background-activity requests. Effective app activity and exact recovery are unverified; this control is read-only.";
    internal const string BackgroundAppsLimitation =
        "The selected user/view context, current consumers of the two stored requests and partial-mutation recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted. Supported-app background activity remains a conditional resource and power research opportunity, not a universal performance benefit.";
    /// <summary>
    /// The Fast Startup limitation speaks of a three-value bundle and separates it from the local
    /// preference and policy delegation. Each of those is described as having its own semantics.
    /// </summary>
    internal const string FastStartupId = "molds.power.disable-fast-startup";
    internal const string FastStartupDescription = "Stored Fast Startup preferences. Effective shutdown behavior and exact recovery are unverified; this control is read-only.";
    internal const string FastStartupLimitation =
        "The historical three-value bundle does not establish full shutdown behavior or exact contextual recovery. The documented local Fast Startup preference and policy delegation have distinct semantics; the Control/Power sibling consumer is unqualified. Selected Registry material can be observed, but no mutation is admitted. A documented local preference remains a separate research opportunity.";
    internal const string MaintenanceId = "molds.basic.disable-maintenance";
    internal const string MaintenanceDescription = "Stored automatic-maintenance suppression request. Effective scheduling and exact recovery are unverified; this control is read-only.";
    internal const string MaintenanceLimitation =
        "The current consumer, supported Windows scope and exact contextual recovery of this stored request are not qualified. Selected Registry material can be observed, but no mutation is admitted. Maintenance scheduling remains a conditional competing-work research opportunity; if suppression is effective, reliability or security maintenance may be delayed.";
    /// <summary>
    /// The CEIP limitation states that the two-value bundle touches both a policy and a normal
    /// preference, which is why both appear in one description.
    /// </summary>
    internal const string CeipId = "molds.privacy.disable-ceip";
    internal const string CeipDescription = "Stored machine CEIP policy and participation-preference requests. Effective participation and exact recovery are unverified; this control is read-only.";
    internal const string CeipLimitation =
        "This two-value bundle changes the policy as well as the normal preference. Supported policy encoding and edition, management ownership, selected Registry view and partial-mutation recovery are not qualified. Selected configuration can be observed, but no mutation is admitted. Documented participation controls remain a scoped privacy opportunity; diagnostic-data, error-reporting and task controls are separate.";
    /// <summary>
    /// Unlike SettingsOnlineTipsId, this online-tips ID carries the molds. prefix. Its message says
    /// the combined request also covers a health-icon preference, so the two IDs are different
    /// contracts.
    /// </summary>
    internal const string OnlineTipsId = "molds.privacy.disable-online-tips";
    internal const string OnlineTipsDescription = "Stored Settings tips and separate health-icon requests. Effective behavior and exact recovery are unverified; this combined control is read-only.";
    internal const string OnlineTipsLimitation =
        "Online Settings tips can be controlled separately. This combined machine request also contains a health-icon preference whose supported scope and effective behavior are unqualified. Fresh mutation ownership and exact contextual recovery are not qualified; no mutation is admitted. Historical two-value backups remain readable without restore writes.";
    /// <summary>
    /// The rotating-lock description is declared on its own line after the name, but it is a single
    /// string value like the other descriptions.
    /// </summary>
    internal const string RotatingLockId = "molds.privacy.disable-rotating-lock";
    internal const string RotatingLockDescription =
        "Stored user preferences requesting less rotating lock-screen content. Visible Spotlight and overlay effects and exact recovery are unverified; this control is read-only.";
    internal const string RotatingLockLimitation =
        "The two private current-user preferences do not establish effective Spotlight or overlay behavior. Pinned account and Registry context, fresh mutation ownership and partial exact recovery are not qualified; no mutation is admitted. Historical two-value backups remain readable without restore writes. A qualified user preference control remains a useful research opportunity; public CloudContent policies and Windows personalization choices are separate mechanisms.";
    /// <summary>
    /// The three machine consent IDs share the one MachineConsentLimitation message. Editing it
    /// changes the text for location, app diagnostics and notification access together.
    /// </summary>
    internal const string MachineLocationId = "molds.privacy.deny-location";
    internal const string MachineAppDiagnosticsId = "molds.privacy.deny-app-diagnostics";
    internal const string MachineNotificationAccessId = "molds.privacy.deny-notification-access";
    internal const string MachineConsentLimitation =
        "Selected machine consent configuration can be observed. Supported consumer and policy precedence, pinned Registry context, fresh mutation ownership and exact recovery are not qualified; no mutation is admitted. User settings, app-scoped permission APIs and public AppPrivacy policies remain distinct useful opportunities. Historical selected-value backups remain readable without restore writes.";
    /// <summary>
    /// PreemptionsPath and DriverLoggingPath hold the same key text. These paths have no hive
    /// prefix, so the hive is chosen wherever they are opened. The verbatim strings keep each
    /// backslash literal.
    /// </summary>
    internal const string PreemptionsId = "molds.nvidia.disable-preemptions";
    internal const string PreemptionsPath = @"SYSTEM\CurrentControlSet\Services\nvlddmkm";
    internal const string PreemptionsDescription = "Stored NVIDIA preemption requests. Current driver support, runtime effects and exact recovery are unverified; this control is read-only.";
    internal const string PreemptionsLimitation =
        "The nine historical requests do not establish current Windows driver consumption or effective GPU scheduling. Fresh attempt ownership and exact contextual recovery are unqualified; no mutation is admitted. Conditional driver-specific scheduling research remains available, distinct from documented WDDM preemption capabilities.";
    internal const string DriverLoggingId = "molds.nvidia.disable-driver-logging";
    /// <summary>
    /// DriverLoggingPath repeats the nvlddmkm service key as its own constant, so changing either
    /// path leaves the other unchanged.
    /// </summary>
    internal const string DriverLoggingPath = @"SYSTEM\CurrentControlSet\Services\nvlddmkm";
    internal const string DriverLoggingDescription = "Stored NVIDIA logging requests. Current driver support, diagnostic effects and exact recovery are unverified; this control is read-only.";
    internal const string DriverLoggingLimitation =
        "Four stored requests do not establish current driver consumption or reduced diagnostic overhead. Pinned context, fresh attempt ownership and exact recovery remain unqualified; no mutation is admitted. Conditional driver logging research remains distinct from GPU Lab Parameters and adapter controls. Historical typed material remains readable without restore writes.";
    internal const string FaultTolerantHeapId = "molds.mitigations.fth";
    /// <summary>
    /// Unlike most paths here, this FTH path starts at SOFTWARE rather than SYSTEM. It is still
    /// relative, with the hive chosen where the key is opened.
    /// </summary>
    internal const string FaultTolerantHeapPath = @"SOFTWARE\Microsoft\FTH";
    internal const string FaultTolerantHeapDescription = "Legacy FTH compatibility preference. Windows 11 effectiveness and application effects are not qualified; this control is read-only.";
    internal const string FaultTolerantHeapLimitation =
        "The selected legacy FTH preference does not establish effective application mitigation or performance benefit. Pinned context, fresh attempt ownership and exact recovery are unqualified; no mutation is admitted. Developer/tester compatibility research remains available. Historical typed material remains readable without restore writes.";
    internal const string HvciId = "molds.mitigations.hvci";
    /// <summary>
    /// HVCI has two paths, a scenario key under SYSTEM and a policy key under SOFTWARE\Policies.
    /// This matches the two preferences named in HvciLimitation.
    /// </summary>
    internal const string HvciScenarioPath = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";
    internal const string HvciPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows\DeviceGuard";
    internal const string HvciDescription = "Memory Integrity configuration requests. Effective protection and exact recovery are unqualified; this control is read-only.";
    internal const string HvciLimitation =
        "Two selected Registry preferences do not prove that Memory Integrity stopped or that kernel overhead decreased. MAT eligibility is distinct from disabling HVCI. Pinned context, fresh partial-attempt ownership and exact recovery are unqualified; no mutation is admitted. Conditional hardware/workload research remains available. Historical typed material remains readable without restore writes.";
    internal const string AslrId = "molds.mitigations.aslr";
    /// <summary>
    /// AslrPath and CfgPath are the same Memory Management key under separate constants. A change
    /// to one must be repeated in the other if both are meant to stay on that key.
    /// </summary>
    internal const string AslrPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    internal const string AslrDescription = "Legacy memory-randomization request. Effective protection and exact recovery are unqualified; this control is read-only.";
    internal const string AslrLimitation =
        "The legacy MoveImages request does not establish effective process or system ASLR. Image relocation, allocation randomization and entropy controls are distinct. Current consumer, pinned context, fresh attempt ownership and exact recovery remain unqualified; no mutation is admitted. Documented application-specific compatibility research remains available; historical typed material stays readable without restore writes.";
    internal const string CfgId = "molds.mitigations.cfg";
    internal const string CfgPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    internal const string CfgDescription = "Legacy CFG configuration request. Effective protection and exact recovery are unqualified; this control is read-only.";
    internal const string CfgLimitation =
        "The historical CFG Registry recipe does not establish current effective protection. Current consumer, machine/view context, partial-attempt ownership and exact recovery remain unqualified; no mutation is admitted. Documented application-specific compatibility research remains available; typed historical material stays readable without restore writes.";
    internal const string SehopId = "molds.mitigations.sehop";
    /// <summary>
    /// SEHOP uses the Session Manager\kernel subkey, distinct from the Memory Management key shared
    /// by ASLR and CFG.
    /// </summary>
    internal const string SehopPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    internal const string SehopDescription = "Legacy SEHOP configuration requests. Effective protection and exact recovery are unqualified; this control is read-only.";
    internal const string SehopLimitation =
        "The historical SEHOP Registry recipe does not establish current effective protection. Current consumer, machine/view context, partial-attempt ownership and exact recovery remain unqualified; no mutation is admitted. Documented application-specific compatibility research remains available; typed historical material stays readable without restore writes.";
    internal const string HagsId = "molds.basic.enable-hags";
    internal const string HagsPath = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    /// <summary>
    /// HagsDescription ends with "changes are unavailable" instead of the "read-only" wording used
    /// by most descriptions. The ID text still says enable.
    /// </summary>
    internal const string HagsDescription = "Stored GPU scheduling request. Hardware support, effective scheduling and exact recovery are unverified; changes are unavailable.";
    internal const string HagsLimitation =
        "A stored HwSchMode value does not establish GPU/driver support or effective scheduling. Current machine/view context, prepared attempt ownership and exact shared-resource recovery remain unqualified; no mutation is admitted. Conditional hardware scheduling research remains available; typed historical material stays readable without restore writes.";

    /// <summary>
    /// Every field except _prepared is readonly and so fixed once construction finishes. Across
    /// calls on one instance, only _prepared can change.
    /// </summary>
    private readonly bool _nativePrintUnqualified;
    /// <summary>
    /// IReadOnlyList stops writes through this field, but it does not by itself make the underlying
    /// list immutable.
    /// </summary>
    private readonly IReadOnlyList<MoldsRegistryTarget> _targets;
    /// <summary>
    /// The reason text is computed from the TweakExecutionContext on each call. The unsupported
    /// explanation can therefore differ per context instead of being one constant.
    /// </summary>
    private readonly Func<TweakExecutionContext, string> _unsupportedReasonProvider;
    /// <summary>
    /// This I/O object is held readonly, so the same instance serves the whole lifetime of the
    /// tweak.
    /// </summary>
    private readonly MoldsRegistryBundleIo _exactIo;
    /// <summary>
    /// The capture delegate returns a MoldsRegistryBundleState and the restore delegate accepts
    /// one. A captured state can therefore be passed straight back to restore.
    /// </summary>
    private readonly Func<MoldsRegistryBundleState> _legacyRollbackCapture;
    private readonly Action<MoldsRegistryBundleState> _legacyRollbackRestore;
    /// <summary>
    /// This flag is fixed at construction alongside the legacy capture/restore pair.
    /// </summary>
    private readonly bool _legacyCallbacksOnly;
    /// <summary>
    /// This is the only mutable field. It is nullable, so code that reads it must handle the case
    /// where no prepared state has been stored.
    /// </summary>
    private PreparedState? _prepared;
    /// <summary>
    /// These activity-policy and print constants are declared after the fields. C# permits this,
    /// and the constants are usable anywhere in the class.
    /// </summary>
    internal const string ActivityPoliciesId = "molds.privacy.disable-activity-history";
    /// <summary>
    /// ActivityPoliciesPath sits under SOFTWARE\Policies, like HvciPolicyPath, and likewise omits
    /// the hive.
    /// </summary>
    internal const string ActivityPoliciesPath = @"SOFTWARE\Policies\Microsoft\Windows\System";
    /// <summary>
    /// HidePrintId appears as a pattern in IsAppearanceContract. Patterns need constant values, so
    /// it must stay a const rather than becoming a readonly field.
    /// </summary>
    internal const string HidePrintId = "molds.appearance.hide-print";
    /// <summary>
    /// PrintNativeLimitation is the print-specific message, kept separate from the HidePrintId
    /// appearance grouping.
    /// </summary>
    internal const string PrintNativeLimitation = "Print menu changes are unavailable until their original values can be backed up and restored exactly.";

    /// <summary>
    /// Metadata is a get-only auto-property, so it can be set only during construction. Every
    /// Is...Contract property reads it again on each access, and a null Metadata would throw there.
    /// </summary>
    public TweakMetadata Metadata { get; }
    /// <summary>
    /// For example, an instance whose Metadata.Id is "molds.power.disable-power-throttling" gets
    /// true here, and false from every other single-ID check.
    /// </summary>
    private bool IsPowerThrottlingContract => Metadata.Id == PowerThrottlingId;
    private bool IsSettingsOnlineTipsContract => Metadata.Id == SettingsOnlineTipsId;
    private bool IsSmartScreenContract => Metadata.Id == SmartScreenId;
    private bool IsActivityPoliciesContract => Metadata.Id == ActivityPoliciesId;
    /// <summary>
    /// This is true for exactly four IDs: power throttling, settings online tips, SmartScreen and
    /// activity policies.
    /// </summary>
    private bool IsMachineSingletonContract => IsPowerThrottlingContract || IsSettingsOnlineTipsContract || IsSmartScreenContract || IsActivityPoliciesContract;
    /// <summary>
    /// This covers three of the four machine singletons and leaves out power throttling. A
    /// power-throttling instance is true for IsMachineSingletonContract but false here.
    /// </summary>
    private bool IsExplicitSupportSingletonContract => IsSettingsOnlineTipsContract || IsSmartScreenContract || IsActivityPoliciesContract;
    /// <summary>
    /// The or-pattern compares Metadata.Id with two string literals and HidePrintId, ordinally and
    /// case-sensitively. A null Id matches none of them, so the result is false, as it is for
    /// "Molds.Appearance.Dark-Mode".
    /// </summary>
    private bool IsAppearanceContract => Metadata.Id is "molds.appearance.dark-mode"
        or "molds.appearance.disable-notification-center"
        or HidePrintId;
}
