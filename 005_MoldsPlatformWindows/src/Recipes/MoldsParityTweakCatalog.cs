/*
 * Builds the catalog's registry tweaks. Each factory pairs TweakMetadata with a preference group
 * store that holds exact value targets, then wraps both in a current-user or local-machine
 * preference tweak with its state messages and, where needed, a legacy bundle writer that reads
 * older backups and can roll them back. Production factories build stores with default I/O. The
 * ForTesting variants check their injected capture, write and remove delegates and then call the
 * same private Create method, so both paths share metadata, targets and messages. Widgets also
 * checks a User Choice Protection probe, and HAGS is offered only when an adapter's capability
 * allows it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Cleanup;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Recovery;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Production MOLDS-specific tweaks realized by registry preference stores with exact readback
/// and recovery of legacy backups.
/// </summary>
internal static partial class MoldsParityTweakCatalog
{
    /// <summary>
    /// Stable tweak identifiers; each of these two is passed as the first metadata argument of its
    /// Create method.
    /// </summary>
    internal const string AutomaticUpdatesPolicyId = "molds.basic.disable-auto-updates";
    internal const string WidgetsPolicyId = "molds.basic.disable-news-interests";

    /// <summary>
    /// The key path and value name together form one exact target; the same constants also feed the
    /// legacy writer unless a test supplies another key path.
    /// </summary>
    internal const string AutomaticUpdatesPolicyKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
    internal const string AutomaticUpdatesPolicyValueName = "NoAutoUpdate";
    internal const string WidgetsPolicyKeyPath = @"SOFTWARE\Policies\Microsoft\Dsh";
    internal const string WidgetsPolicyValueName = "AllowNewsAndInterests";
    /// <summary>
    /// Attached to a Widgets tweak only when a write-protection probe is supplied;
    /// CreateWidgetsPolicy leaves it null otherwise.
    /// </summary>
    internal const string WidgetsWriteProtectedMessage = "Windows protects the News and Interests policy on this PC (User Choice Protection), so MOLDS cannot set it. Turn Widgets off in Settings > Personalization > Taskbar; MOLDS does not bypass this protection.";
    /// <summary>
    /// Unlike the protected message, this is set on every Widgets tweak, including test instances
    /// built without a probe.
    /// </summary>
    internal const string WidgetsWriteRefusedMessage = "Windows refused the change: this PC protects the News and Interests policy (User Choice Protection), so nothing was written. Turn Widgets off in Settings > Personalization > Taskbar; MOLDS does not bypass this protection.";
    internal const string DriverSearchingKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching";
    internal const string DeviceMetadataKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Device Metadata";
    internal const string OneDriveSyncId = "molds.basic.disable-onedrive-sync";
    internal const string OneDriveSyncKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\OneDrive";
    internal const string OneDriveSyncValueName = "DisableFileSyncNGSC";
    internal const string StoreAutoDownloadId = "molds.basic.disable-store-autodownload";
    internal const string StoreAutoDownloadKeyPath = @"SOFTWARE\Policies\Microsoft\WindowsStore";
    internal const string StoreAutoDownloadValueName = "AutoDownload";
    internal const string AcceptanceKeyRoot = @"SOFTWARE\MoldsAcceptance\";
    private const string Mm = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    private const string DeviceGuard = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";
    private const string PolicyDeviceGuard = @"SOFTWARE\Policies\Microsoft\Windows\DeviceGuard";
    private const string ScmBundleEvidence = "Each present Win32 member must be the exact declared Win32 service with Start 2..4; the Native family-qualified SCM startup transport (ChangeServiceConfig with readback) is its only writer, with durable per-service originals and owned Restore. Declared per-user template members use the qualified template Registry Start route. An absent member or a Registry residue the SCM does not register is recorded and skipped; an undeclared template, driver, per-session instance or unknown member refuses the whole bundle.";
    internal const string MenuShowDelayId = "molds.basic.remove-menu-delay";
    internal const string MenuShowDelayKeyPath = @"Control Panel\Desktop";
    internal const string MenuShowDelayValueName = "MenuShowDelay";
    internal const string GameModeOffId = "molds.basic.disable-game-mode";
    internal const string GameModeKeyPath = @"Software\Microsoft\GameBar";
    internal const string GameModeValueName = "AutoGameModeEnabled";
    internal const string AudioDuckingId = "molds.basic.disable-audio-ducking";
    internal const string AudioDuckingKeyPath = @"Software\Microsoft\Multimedia\Audio";
    internal const string AudioDuckingValueName = "UserDuckingPreference";
    internal const string ConsumerFeaturesPolicyId = "molds.privacy.disable-consumer-features";
    internal const string ConsumerFeaturesPolicyKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\CloudContent";
    internal const string ConsumerFeaturesPolicyValueName = "DisableWindowsConsumerFeatures";
    internal const string CloudOptimizedContentPolicyId = "molds.privacy.disable-cloud-content";
    /// <summary>
    /// Shares the CloudContent key with the consumer-features policy; the two differ only by value
    /// name.
    /// </summary>
    internal const string CloudOptimizedContentPolicyKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\CloudContent";
    internal const string CloudOptimizedContentPolicyValueName = "DisableCloudOptimizedContent";
    internal const string TypingInsightsId = "molds.privacy.disable-typing-insights";
    internal const string InkCollectionId = "molds.privacy.disable-ink-collection";
    internal const string ContactHarvestingId = "molds.privacy.disable-contact-harvesting";
    internal const string TailoredExperiencesId = "molds.privacy.disable-tailored";

    internal static Molds.Core.Contracts.ITweak AttachmentZonePolicy(
        System.Func<CurrentUserRegistryPreferenceState>? capture = null,
        System.Action<string, string, RegistryValueSnapshot>? writeValue = null,
        System.Action<string>? removeEmptyKey = null,
        System.Func<CurrentUserRegistryPreferenceContext>? readContext = null,
        System.Func<string>? qualificationReason = null)
    {
        // Gathers the five optional overrides so the all-or-none rule below can be checked in one
        // place.
        object?[] overrides = [capture, writeValue, removeEmptyKey, readContext, qualificationReason];
        // Throws when the overrides are mixed. For example, a test passing only capture and
        // writeValue fails here. Passing all five builds a synthetic store, and passing none keeps
        // the default production path.
        if (overrides.Any(static item => item is not null) && overrides.Any(static item => item is null))
        {
            throw new System.ArgumentException("Synthetic attachment-policy qualification requires the complete transport and context together.");
        }

        // The tweak is classed as experimental and version-sensitive with simple reversibility,
        // and its evidence lines note that restoring cannot recreate origin information omitted
        // while the policy was active.
        TweakMetadata metadata = MW(
            "molds.mitigations.motw",
            "Disable Mark of the Web",
            "Requests no origin-zone marking on future attachments. This weakens risk checks; existing file tags are separate.",
            false) with
        {
            Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
            Reversibility = Reversibility.Simple,
            Evidence =
            [
                "User Attachment Manager policy; NTFS and consumer support matter. https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-attachmentmanager#donotpreservezoneinformation",
                "An archived publisher template corroborates enabled=1/disabled=2; it does not qualify the current native consumer. https://github.com/nsacyber/Windows-Secure-Host-Baseline/blob/master/Windows/Group%20Policy%20Templates/AttachmentManager.admx",
                "Restoring this selected configuration cannot recreate origin information omitted while it was active, remove existing file tags, or restore all dependent security checks.",
                "Current Windows applicability, management precedence, native account context and exact round-trip qualification remain pending. No performance gain is established."
            ]
        };

        // A single current-user target asking for SaveZoneInformation = 1. The same override
        // delegates are forwarded, so all five null means the store's own default I/O is used.
        CurrentUserRegistryPreferenceGroupStore store = new(
            [new CurrentUserRegistryPreferenceTarget(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Attachments", "SaveZoneInformation", 1)],
            capture,
            writeValue,
            removeEmptyKey,
            readContext);
        // This legacy bundle names the same key and value. It is used only to read older backups
        // and to supply the current-user legacy original; no legacy recovery is attached here.
        MoldsRegistryBundleTweak legacy = new(metadata,
            [CU(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Attachments", "SaveZoneInformation", 1)]);
        // Arguments are positional: three state messages, three nulls, the legacy backup reader,
        // the qualification reason and the legacy original. With no override, the reason text
        // states that changes are unavailable.
        return new CurrentUserRegistryPreferenceTweak(
            metadata,
            store,
            "The stored attachment-marking request is present; effective consumer behavior is not verified.",
            "The selected attachment policy is available; existing file tags are outside this configuration.",
            "The selected attachment policy was requested; verification is required. Existing file tags were not edited.",
            null,
            null,
            null,
            backup => legacy.ReadLegacyBackup(backup),
            qualificationReason ?? (() => "Native Attachment Manager policy applicability, contextual recovery and management precedence are not qualified. Origin information omitted while a policy is active cannot be recreated by restoring its value. Changes are unavailable."),
            legacy.CurrentUserLegacyOriginal);
    }

    // Automatic Windows Update and Widgets are machine policies: one exact HKLM DWORD each,
    // with legacy backups restored through the owned legacy writer.
    internal static Molds.Core.Contracts.ITweak AutomaticUpdatesPolicy() =>
        CreateAutomaticUpdatesPolicy(new LocalMachineRegistryPreferenceGroupStore(
            [new LocalMachineRegistryPreferenceTarget(AutomaticUpdatesPolicyKeyPath, AutomaticUpdatesPolicyValueName, 1)]),
            WindowsPrivacyFeaturePolicySupport.GetAutomaticUpdatesPolicyUnavailableReason,
            restoresLegacy: true,
            editionNote: HostEditionNote);
    /// <summary>
    /// Same shape as the automatic-update policy, but the desired value is 0 and the UCPD probe is
    /// passed as write protection, so the protected message is attached in production.
    /// </summary>
    internal static Molds.Core.Contracts.ITweak WidgetsPolicy() =>
        CreateWidgetsPolicy(new LocalMachineRegistryPreferenceGroupStore(
            [new LocalMachineRegistryPreferenceTarget(WidgetsPolicyKeyPath, WidgetsPolicyValueName, 0)]),
            WindowsPrivacyFeaturePolicySupport.GetWidgetsPolicyUnavailableReason,
            restoresLegacy: true,
            editionNote: HostEditionNote,
            writeProtection: UcpdProtectsWidgetsPolicy);

    /// <summary>
    /// User Choice Protection: the UCPD service carries the Widgets partner marker, is not
    /// disabled in its registry configuration and is reported running by the SCM. Unreadable
    /// state is treated as unprotected.
    /// </summary>
    internal static bool UcpdProtectsWidgetsPolicy()
    {
        // Each listed failure while reading the service key or querying the SCM returns false, so
        // unreadable state counts as unprotected and the write is attempted.
        try
        {
            using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\UCPD");
            // Short-circuits in order. A missing key makes the first pattern fail, which guards
            // the later key.GetValue. An empty or non-string marker, or a Start value that is not
            // an int or equals 4 (disabled), returns false before the SCM is queried. The final
            // check compares against 4, the SCM running state.
            return key?.GetValue("NalAndWigetsPartnerCode") is string partner && partner.Length > 0
                && key.GetValue("Start") is int start && start != 4
                && WindowsServiceStatusProbe.TryGetState("UCPD") == 4;
        }
        catch (SecurityException)
        {
            // Registry access denied by security policy; treated as unprotected.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            // A Win32 failure from the service state query; treated as unprotected.
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Test entry point for the automatic-update policy. restoresLegacy stays false, so
    /// LegacyRecovery is null, and the edition note is whatever the test supplies rather than the
    /// host's.
    /// </summary>
    internal static Molds.Core.Contracts.ITweak AutomaticUpdatesPolicyForTesting(
        System.Func<LocalMachineRegistryPreferenceState> capture,
        System.Action<string, string, RegistryValueSnapshot> writeValue,
        System.Action<string> removeEmptyKey,
        System.Func<string> unsupportedReason,
        System.Func<string?>? editionNote = null)
    {
        // Each required delegate is checked here, because a null would otherwise surface later
        // inside the store instead of at construction.
        System.ArgumentNullException.ThrowIfNull(capture);
        System.ArgumentNullException.ThrowIfNull(writeValue);
        System.ArgumentNullException.ThrowIfNull(removeEmptyKey);
        System.ArgumentNullException.ThrowIfNull(unsupportedReason);

        // Uses the same target as production, value 1, so only the I/O delegates differ.
        return CreateAutomaticUpdatesPolicy(new LocalMachineRegistryPreferenceGroupStore(
            [new LocalMachineRegistryPreferenceTarget(AutomaticUpdatesPolicyKeyPath, AutomaticUpdatesPolicyValueName, 1)],
            capture,
            writeValue,
            removeEmptyKey), unsupportedReason, editionNote: editionNote);
    }

    /// <summary>
    /// Test entry point for Widgets. When writeProtection is left null, the built tweak has no
    /// protection probe and no protected message, but it keeps the refused message.
    /// </summary>
    internal static Molds.Core.Contracts.ITweak WidgetsPolicyForTesting(
        System.Func<LocalMachineRegistryPreferenceState> capture,
        System.Action<string, string, RegistryValueSnapshot> writeValue,
        System.Action<string> removeEmptyKey,
        System.Func<string> unsupportedReason,
        System.Func<string?>? editionNote = null,
        System.Func<bool>? writeProtection = null)
    {
        // The optional editionNote and writeProtection delegates are not checked, because null is
        // a valid choice for both.
        System.ArgumentNullException.ThrowIfNull(capture);
        System.ArgumentNullException.ThrowIfNull(writeValue);
        System.ArgumentNullException.ThrowIfNull(removeEmptyKey);
        System.ArgumentNullException.ThrowIfNull(unsupportedReason);

        return CreateWidgetsPolicy(new LocalMachineRegistryPreferenceGroupStore(
            [new LocalMachineRegistryPreferenceTarget(WidgetsPolicyKeyPath, WidgetsPolicyValueName, 0)],
            capture,
            writeValue,
            removeEmptyKey), unsupportedReason, editionNote: editionNote, writeProtection: writeProtection);
    }

    // Edition-specific note appended to the state message.
    private static string? HostEditionNote() =>
        ExactRegistryRecipeDefinitions.ProPolicyNote(WindowsEditionInfo.ReadEditionClass());

    /// <summary>
    /// Returns a state-message delegate that ignores the captured state and picks text only from
    /// the desired flag. Example: desired true with note "N" gives "compliant N". A null or empty
    /// note gives the bare message, and a null editionNote is never invoked.
    /// </summary>
    private static System.Func<LocalMachineRegistryPreferenceState, bool, string> EditionNoted(
        string compliantMessage, string applicableMessage, System.Func<string?>? editionNote) => (_, desired) =>
    {
        // The desired flag selects between the compliant and applicable texts passed in by the
        // Create method.
        string message = desired ? compliantMessage : applicableMessage;
        string? note = editionNote?.Invoke();
        // A single space joins message and note; an empty note is dropped so no trailing space
        // appears.
        return note is { Length: > 0 } ? $"{message} {note}" : message;
    };

    /// <summary>
    /// Shared by the production and test factories. legacyIo and legacyKeyPath let a caller point
    /// the legacy writer at other I/O or another key, while the preference store keeps its own
    /// targets.
    /// </summary>
    private static Molds.Core.Contracts.ITweak CreateAutomaticUpdatesPolicy(
        LocalMachineRegistryPreferenceGroupStore store,
        System.Func<string> unsupportedReason,
        bool restoresLegacy = false,
        LegacyWriterIo? legacyIo = null,
        string? legacyKeyPath = null,
        System.Func<string?>? editionNote = null)
    {
        // Decision is marked Core; the other metadata fields come from the M call.
        TweakMetadata metadata = M(
            AutomaticUpdatesPolicyId,
            "Disable Automatic Windows Updates",
            "Configures the policy to disable automatic Windows updates. Effective behavior depends on Windows and management policy.",
            false) with
        {
            Decision = ProductDecision.Core
        };
        // The legacy writer targets the machine value NoAutoUpdate = 1, at the override key path
        // when one is given.
        MoldsRegistryBundleTweak legacy = LegacyWriter(metadata,
            LM(legacyKeyPath ?? AutomaticUpdatesPolicyKeyPath, AutomaticUpdatesPolicyValueName, 1), legacyIo);
        // Both texts are held in locals because they are passed to the constructor and also
        // captured by EditionNoted, so the edition-noted version matches the plain messages.
        string compliantMessage = "The automatic-update policy is configured to disable automatic updates; effective delivery is not verified.";
        string applicableMessage = "The automatic-update policy is not explicitly configured to disable automatic updates.";
        // The unsupported-reason delegate and the edition-noted message builder fill their
        // positional slots; the legacy backup reader is last.
        return new LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            compliantMessage,
            applicableMessage,
            "The automatic-update policy was requested as disabled; verification is required.",
            null,
            unsupportedReason,
            null,
            EditionNoted(compliantMessage, applicableMessage, editionNote),
            null,
            null,
            backup => legacy.ReadLegacyBackup(backup))
        {
            LegacyRecovery = restoresLegacy ? legacy.RollbackAsync : null
        };
    }

    /// <summary>
    /// Mirrors CreateAutomaticUpdatesPolicy and adds the write-protection probe and its messages.
    /// </summary>
    private static Molds.Core.Contracts.ITweak CreateWidgetsPolicy(
        LocalMachineRegistryPreferenceGroupStore store,
        System.Func<string> unsupportedReason,
        bool restoresLegacy = false,
        LegacyWriterIo? legacyIo = null,
        string? legacyKeyPath = null,
        System.Func<string?>? editionNote = null,
        System.Func<bool>? writeProtection = null)
    {
        TweakMetadata metadata = M(
            WidgetsPolicyId,
            "Disable News and Interests",
            "Configures the Windows 11 policy to disable the Widgets experience, including taskbar content. Packages and dependencies are unchanged.",
            false);
        // The legacy writer targets AllowNewsAndInterests = 0, the same desired value as the store
        // target.
        MoldsRegistryBundleTweak legacy = LegacyWriter(metadata,
            LM(legacyKeyPath ?? WidgetsPolicyKeyPath, WidgetsPolicyValueName, 0), legacyIo);
        string compliantMessage = "The Windows 11 Widgets policy is configured as disabled; effective feature behavior is not verified.";
        string applicableMessage = "The Windows 11 Widgets policy is not explicitly configured as disabled.";
        return new LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            compliantMessage,
            applicableMessage,
            "The Windows 11 Widgets policy was requested as disabled; verification is required.",
            null,
            unsupportedReason,
            null,
            EditionNoted(compliantMessage, applicableMessage, editionNote),
            null,
            null,
            backup => legacy.ReadLegacyBackup(backup))
        {
            LegacyRecovery = restoresLegacy ? legacy.RollbackAsync : null,
            WriteRefusedMessage = WidgetsWriteRefusedMessage,
            WriteProtection = writeProtection,
            WriteProtectedMessage = writeProtection is null ? null : WidgetsWriteProtectedMessage
        };
    }

    /// <summary>
    /// Returns a fresh two-element array on each call, so production and test stores share the
    /// targets without sharing an array instance: SearchOrderConfig 0 and
    /// PreventDeviceMetadataFromNetwork 1.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] DriverInstallationTargets() =>
    [
        new LocalMachineRegistryPreferenceTarget(DriverSearchingKeyPath, "SearchOrderConfig", 0),
        new LocalMachineRegistryPreferenceTarget(DeviceMetadataKeyPath, "PreventDeviceMetadataFromNetwork", 1)
    ];

    /// <summary>
    /// No unsupported reason is supplied, unlike the policy tweaks.
    /// </summary>
    internal static Molds.Core.Contracts.ITweak DriverInstallationSettings() =>
        CreateDriverInstallationSettings(new LocalMachineRegistryPreferenceGroupStore(DriverInstallationTargets()));

    /// <summary>
    /// Test entry point; only the three I/O delegates can be injected, and the targets stay the
    /// production ones.
    /// </summary>
    internal static Molds.Core.Contracts.ITweak DriverInstallationSettingsForTesting(
        System.Func<LocalMachineRegistryPreferenceState> capture,
        System.Action<string, string, RegistryValueSnapshot> writeValue,
        System.Action<string> removeEmptyKey)
    {
        System.ArgumentNullException.ThrowIfNull(capture);
        System.ArgumentNullException.ThrowIfNull(writeValue);
        System.ArgumentNullException.ThrowIfNull(removeEmptyKey);

        // Both targets go into one group store, so capture and write act on the pair together.
        return CreateDriverInstallationSettings(new LocalMachineRegistryPreferenceGroupStore(
            DriverInstallationTargets(),
            capture,
            writeValue,
            removeEmptyKey));
    }

    private static Molds.Core.Contracts.ITweak CreateDriverInstallationSettings(LocalMachineRegistryPreferenceGroupStore store)
    {
        // Classified as safe and documented with a Core decision; the evidence states that exact
        // originals, including absence, come back on Restore.
        TweakMetadata metadata = M(
            "molds.basic.disable-driver-wu",
            "Disable Driver Installation via Windows Update",
            "Sets Device installation settings to No: Windows stops downloading drivers, device apps and icons from Windows Update when devices are connected. Install drivers manually afterwards; drivers delivered with quality updates are a separate policy.",
            false) with
        {
            Classification = TweakClassification.SafeAndDocumented,
            Decision = ProductDecision.Core,
            Evidence =
            [
                "Device installation settings (System Properties > Hardware): SearchOrderConfig 0 and PreventDeviceMetadataFromNetwork 1 under the machine DriverSearching and Device Metadata keys; honored on every edition.",
                "MOLDS v3 catalog: keep Windows Update from replacing the GPU driver (A); the Pro-only ExcludeWUDriversInQualityUpdate policy remains the separate qol.exclude-quality-update-drivers control.",
                "Exact originals (including absence) through the established HKLM store; Restore returns them and preserves later external changes."
            ]
        };
        // Every optional slot is null: no unsupported reason, edition note or legacy backup
        // reader. Only metadata, the store and the three state messages configure this tweak.
        return new LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            "Device installation settings are No: drivers and device metadata are not downloaded from Windows Update.",
            "Device installation settings allow drivers or device metadata from Windows Update.",
            "Device installation settings were set to No; new devices need manually installed drivers.",
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    // HAGS: HKLM GraphicsDrivers\HwSchMode exact DWORD 2, offered only when an adapter reports
    // hardware scheduling support. Effect follows a restart.
    internal static Molds.Core.Contracts.ITweak Hags() =>
        CreateHags(
            new LocalMachineRegistryPreferenceGroupStore(
            [
                new LocalMachineRegistryPreferenceTarget(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2)
            ]),
            HagsUnsupportedReason);

    /// <summary>
    /// Test entry point for HAGS. The unsupported reason here is a plain Func&lt;string&gt;, while
    /// production passes the capability-reading overload.
    /// </summary>
    internal static Molds.Core.Contracts.ITweak HagsForTesting(
        System.Func<LocalMachineRegistryPreferenceState> capture,
        System.Action<string, string, RegistryValueSnapshot> writeValue,
        System.Action<string> removeEmptyKey,
        System.Func<string> unsupportedReason)
    {
        System.ArgumentNullException.ThrowIfNull(capture);
        System.ArgumentNullException.ThrowIfNull(writeValue);
        System.ArgumentNullException.ThrowIfNull(removeEmptyKey);
        System.ArgumentNullException.ThrowIfNull(unsupportedReason);

        return CreateHags(
            new LocalMachineRegistryPreferenceGroupStore(
            [
                new LocalMachineRegistryPreferenceTarget(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2)
            ],
            capture,
            writeValue,
            removeEmptyKey),
            unsupportedReason);
    }

    /// <summary>
    /// Maps a capability snapshot to a refusal reason, or to null when the tweak may be offered.
    /// Any supported adapter wins even if a failure was also recorded.
    /// </summary>
    internal static string? HagsUnsupportedReason(HardwareSchedulingCapability capability)
    {
        if (capability.AnySupported)
        {
            return null;
        }

        // The read-failure text is used only when a failure exists and no adapter was listed.
        // Example: a failure plus one unsupported adapter falls through to the generic message
        // below.
        if (capability.Failure is not null && capability.Adapters.Count <= 0)
        {
            return $"Hardware-accelerated GPU scheduling support could not be read ({capability.Failure}); nothing will be changed.";
        }

        return "No graphics adapter reports hardware-accelerated GPU scheduling support (WDDM 2.7 driver and GPU required).";
    }

    /// <summary>
    /// Reads the live capability on each call, so the reason reflects the adapters present when it
    /// is asked for. The parameterless Hags factory binds to this overload through its
    /// Func&lt;string?&gt; parameter.
    /// </summary>
    private static string? HagsUnsupportedReason() =>
        HagsUnsupportedReason(WindowsHardwareSchedulingCapabilityReader.Read());

    /// <summary>
    /// Common builder for the production and test HAGS tweaks; the store always targets HwSchMode =
    /// 2 under GraphicsDrivers.
    /// </summary>
    private static Molds.Core.Contracts.ITweak CreateHags(LocalMachineRegistryPreferenceGroupStore store, System.Func<string?> unsupportedReason)
    {
        // Classified as experimental with a Core decision; the evidence notes that the running
        // scheduling state changes only after a restart.
        TweakMetadata metadata = M(
            "molds.basic.enable-hags",
            "Enable Hardware GPU Scheduling",
            "Requests hardware-accelerated GPU scheduling (HwSchMode 2). Required by DLSS Frame Generation; can help or hurt frame pacing depending on the game and GPU, and OBS hardware encoding can be affected. Takes effect after restart.",
            true) with
        {
            Classification = TweakClassification.Experimental,
            Decision = ProductDecision.Core,
            Evidence =
            [
                "Microsoft: hardware-accelerated GPU scheduling (Windows 10 2004+, WDDM 2.7); offered when an adapter reports D3DKMT WDDM 2.7 HwSchSupported.",
                "MOLDS v3 catalog: level X (compare with the benchmark); required for DLSS Frame Generation; OBS advises testing with it off.",
                "Exact HwSchMode original (including absence) through the established HKLM store; the running scheduling state changes only after restart."
            ]
        };
        // The null-forgiving operator passes the Func<string?> into the unsupported-reason slot; a
        // null result from it is the case where adapter support allows the tweak.
        return new LocalMachineRegistryPreferenceTweak(
            metadata,
            store,
            "Hardware GPU scheduling is requested (HwSchMode 2); the running state follows the last restart.",
            "Hardware GPU scheduling is not requested on a GPU that supports it.",
            "HwSchMode was set to 2; restart Windows to apply hardware GPU scheduling.",
            null,
            unsupportedReason!,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Same pattern as the automatic-update policy: one machine target with desired value 1, the
    /// OneDrive file-sync unavailable reason, legacy restore enabled and the host edition note.
    /// </summary>
    internal static Molds.Core.Contracts.ITweak OneDriveSync() =>
        CreateOneDriveSync(new LocalMachineRegistryPreferenceGroupStore(
            [new LocalMachineRegistryPreferenceTarget(OneDriveSyncKeyPath, OneDriveSyncValueName, 1)]),
            WindowsPrivacyFeaturePolicySupport.GetOneDriveFileSyncPolicyUnavailableReason,
            restoresLegacy: true,
            editionNote: HostEditionNote);
}
