/*
 * Builds a Registry bundle recipe and refuses any declaration that does not match the exact shape
 * expected for its id. Metadata is first rewritten by the first matching id in a conditional
 * chain. The target list is then checked in order: not null or empty, no null elements where a
 * contract needs them, no duplicate hive/key/value triples, and for each recognized id an exact
 * set of hive, key path, value name, kind and desired value. After that the copied targets, the
 * reason provider and the Capture/Restore rollback delegates are stored. Under the opt-in
 * exact-state contract one validated contract is chosen, and either the caller's I/O bundle or one
 * built from native methods becomes the exact I/O; any other id is refused. Each rejection shown
 * here is an ArgumentException or ArgumentNullException thrown from the constructor, so a failing
 * declaration yields no instance.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Molds.Core.Contracts;
using MicrosoftRegistryHive = Microsoft.Win32.RegistryHive;
using MicrosoftRegistryKey = Microsoft.Win32.RegistryKey;
using MicrosoftRegistryView = Microsoft.Win32.RegistryView;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// One generic Registry recipe with one backup and one restore. It changes only targets added by this recipe and restores their typed held-lock values.
/// </summary>
internal sealed partial class MoldsRegistryBundleTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Parameters beyond metadata and targets are optional. unsupportedReasonProvider and exactIo
    /// are demanded only by specific contracts below. exactStateContract switches on the
    /// exact-state branch at the end. Supplying exactIo without exactStateContract is refused.
    /// </summary>
    public MoldsRegistryBundleTweak(
        TweakMetadata metadata,
        IReadOnlyCollection<MoldsRegistryTarget> targets,
        Func<TweakExecutionContext, string?>? unsupportedReasonProvider = null,
        bool exactStateContract = false,
        MoldsRegistryBundleIo? exactIo = null)
    {
        // Checked first because both the canonical-id test and the whole Metadata chain read
        // metadata.Id.
        ArgumentNullException.ThrowIfNull(metadata);
        // A null Id and ids with no entry in CanonicalContractIds pass untouched. When an entry
        // exists, the supplied id must equal it ordinally, character for character. If the lookup
        // can succeed for a spelling that differs, such as in letter case when the map ignores
        // case, that declaration is rejected instead of being normalized.
        if (metadata.Id is { } declarationId
            && CanonicalContractIds.TryGetValue(declarationId, out string? canonicalDeclarationId)
            && !string.Equals(declarationId, canonicalDeclarationId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Reviewed Registry declarations require their canonical identifier.",
                nameof(metadata));
        }

        // Read from the parameter before Metadata is assigned. It is true only when the id is the
        // print id and no caller I/O bundle is given. The last branch of the chain below then
        // turns the print metadata read-only, provided no earlier branch matched that id. Passing
        // an exactIo leaves the print metadata as supplied.
        _nativePrintUnqualified = metadata.Id == HidePrintId && exactIo is null;
        // The first matching condition wins, tested top to bottom. Each branch either copies the
        // record with a with expression or passes it to the matching helper, and an id that
        // matches nothing keeps the incoming record unchanged. The two inline branches shown, page
        // combining and activity policies, both force Diagnostic and NonReversible. The activity
        // branch appends one sentence after the existing Evidence items, keeping their order.
        // IsMachineConsentCandidate is a predicate rather than one equality, so several ids can
        // share that branch.
        Metadata = metadata.Id == "molds.advanced.disable-page-combining.registry"
            ? metadata with
            {
                Decision = ProductDecision.Diagnostic,
                Reversibility = Reversibility.NonReversible,
                Description =
                    "The private Registry recipe and documented MMAgent capability are distinct. Compound context, ownership and exact recovery are unqualified; this control is read-only. Historical originals are retained, not restored.",
            }
            : metadata.Id == "molds.network.hidden-power.ndis"
                ? MoldsGenericNicAdmission.Restrict(metadata)
            : metadata.Id == TcpHeuristicsId
                ? RestrictTcpHeuristicsMetadata(metadata)
            : metadata.Id == DeepIoId
                ? RestrictDeepIoMetadata(metadata)
            : metadata.Id == AfdId
                ? RestrictAfdMetadata(metadata)
            : metadata.Id == NdisTuningId
                ? RestrictNdisTuningMetadata(metadata)
            : metadata.Id == NvmeIdleId
                ? RestrictNvmeIdleMetadata(metadata)
            : metadata.Id == DiagnosticDataId
                ? RestrictDiagnosticDataMetadata(metadata)
            : metadata.Id == TimerCoalescingId
                ? RestrictTimerCoalescingMetadata(metadata)
            : metadata.Id == FastDesktopSwitchId
                ? RestrictFastDesktopSwitchMetadata(metadata)
            : metadata.Id == HideNetworkId
                ? RestrictHideNetworkMetadata(metadata)
            : metadata.Id == HideGalleryId
                ? RestrictHideGalleryMetadata(metadata)
            : metadata.Id == HideHomeId
                ? RestrictHideHomeMetadata(metadata)
            : metadata.Id == DriverWindowsUpdateId
                ? RestrictDriverWindowsUpdateMetadata(metadata)
            : metadata.Id == SleepStudyId
                ? RestrictSleepStudyMetadata(metadata)
            : metadata.Id == BackgroundAppsId
                ? RestrictBackgroundAppsMetadata(metadata)
            : metadata.Id == FastStartupId
                ? RestrictFastStartupMetadata(metadata)
            : metadata.Id == MaintenanceId
                ? RestrictMaintenanceMetadata(metadata)
            : metadata.Id == CeipId
                ? RestrictCeipMetadata(metadata)
            : metadata.Id == OnlineTipsId
                ? RestrictOnlineTipsMetadata(metadata)
            : metadata.Id == RotatingLockId
                ? RestrictRotatingLockMetadata(metadata)
            : metadata.Id == ActivityPoliciesId
                ? metadata with
                {
                    Decision = ProductDecision.Diagnostic,
                    Reversibility = Reversibility.NonReversible,
                    Evidence = [.. metadata.Evidence, "Prepared selected policy-pair capability is inert-tested; native contextual recovery and effective consumer acceptance remain pending."],
                }
            : metadata.Id == SmartScreenId
                ? RestrictSmartScreenMetadata(metadata)
            : IsMachineConsentCandidate(metadata.Id)
                ? RestrictMachineConsentMetadata(metadata)
            : metadata.Id == PreemptionsId
                ? RestrictPreemptionsMetadata(metadata)
            : metadata.Id == DriverLoggingId
                ? RestrictDriverLoggingMetadata(metadata)
            : metadata.Id == FaultTolerantHeapId
                ? RestrictFaultTolerantHeapMetadata(metadata)
            : metadata.Id == HvciId
                ? RestrictHvciMetadata(metadata)
            : metadata.Id == AslrId
                ? RestrictAslrMetadata(metadata)
            : metadata.Id == CfgId
                ? RestrictCfgMetadata(metadata)
            : metadata.Id == SehopId
                ? RestrictSehopMetadata(metadata)
            : metadata.Id == QuickAccessId
                ? RestrictQuickAccessMetadata(metadata)
            : metadata.Id == HagsId
                ? RestrictHagsMetadata(metadata)
            : _nativePrintUnqualified
                ? metadata with
                {
                    // Real writes stay unavailable until exact checkpoint restore exists.
                    Reversibility = Reversibility.ReadOnly,
                    Description =
                        "Print menu preference. Changes are unavailable until exact backup and restore are supported.",
                }
            : metadata;
        // targets is validated only after Metadata has been built, so metadata processing runs
        // even when targets is null. An empty collection is refused for every id, including ids
        // that have no fixed declaration further down.
        ArgumentNullException.ThrowIfNull(targets);
        if (targets.Count == 0)
        {
            throw new ArgumentException("At least one Registry target is required.", nameof(targets));
        }

        // Each contract flag here is read after Metadata is assigned. Power throttling needs the
        // exact-state contract and a list free of null elements; the same list check is repeated
        // per contract because each contract has its own message.
        if (IsPowerThrottlingContract
            && (!exactStateContract || targets.Any(target => target is null)))
        {
            throw new ArgumentException(
                "The selected Power Throttling policy requires its complete contextual singleton contract.",
                nameof(targets));
        }
        // Settings online tips adds a required reason provider on top of the exact-state contract
        // and null-free targets.
        if (IsSettingsOnlineTipsContract
            && (!exactStateContract || unsupportedReasonProvider is null
                || targets.Any(target => target is null)))
        {
            throw new ArgumentException(
                "The Settings online tips policy requires its complete contextual singleton contract and an explicit current-support provider.",
                nameof(targets));
        }
        // SmartScreen also requires a caller-supplied exactIo, because the exact-state branch
        // later stores exactIo with no native fallback, so this check is what rules out a null
        // bundle there.
        if (IsSmartScreenContract
            && (!exactStateContract || unsupportedReasonProvider is null
                || exactIo is null
                || targets.Any(target => target is null)))
        {
            throw new ArgumentException(
                "The shell SmartScreen policy requires its complete explicit transport, contextual singleton contract and current-support provider.",
                nameof(targets));
        }
        // Same rule as SmartScreen: the activity policy branch below assigns exactIo as given, so
        // it must be present here.
        if (IsActivityPoliciesContract
            && (!exactStateContract || unsupportedReasonProvider is null
                || exactIo is null
                || targets.Any(target => target is null)))
        {
            throw new ArgumentException(
                "The activity policy pair requires its complete contextual transport and current-support provider.",
                nameof(targets));
        }
        // Appearance needs only the exact-state flag and null-free targets; its native I/O is
        // built later when exactIo is missing.
        if (IsAppearanceContract
            && (!exactStateContract || targets.Any(target => target is null)))
        {
            throw new ArgumentException(
                "The selected appearance control requires the complete contextual contract.",
                nameof(targets));
        }

        // These per-id null-element checks must precede the duplicate grouping and the shape
        // checks below. Those read Hive, KeyPath and ValueName from every element, or index
        // _targets[0], and would otherwise fail with a less specific exception.
        if (Metadata.Id == DiagnosticDataId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected diagnostic-data declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == TimerCoalescingId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected timer-coalescing declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == FastDesktopSwitchId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected desktop-switch declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == HideNetworkId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected Network shell-pinning declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == HideGalleryId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected Gallery namespace declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == HideHomeId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected Home namespace declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == DriverWindowsUpdateId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected driver-update declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == SleepStudyId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected Sleep Study declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == BackgroundAppsId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected background-app declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == FastStartupId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected Fast Startup declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == MaintenanceId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected automatic-maintenance declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == CeipId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected CEIP declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == OnlineTipsId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected online-tips declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == RotatingLockId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected rotating-lock declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == PreemptionsId && targets.Any(target => target is null))
        {
            // The message's nine matches the nine-entry map checked after the duplicate test.
            throw new ArgumentException(
                "The selected nine-value preemption declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == DriverLoggingId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected four-value logging declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == CfgId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected CFG singleton declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == SehopId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected SEHOP singleton declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == AslrId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected ASLR singleton declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == FaultTolerantHeapId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected FTH singleton declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == HvciId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected HVCI two-resource declaration is incomplete.",
                nameof(targets));
        }
        // The predicate can accept more than one id, and all of them share this null check and the
        // single-target shape check below.
        if (IsMachineConsentCandidate(Metadata.Id) && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected machine-consent declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == QuickAccessId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected pin-verb declaration is incomplete.",
                nameof(targets));
        }
        if (Metadata.Id == HagsId && targets.Any(target => target is null))
        {
            throw new ArgumentException(
                "The selected HAGS declaration is incomplete.",
                nameof(targets));
        }

        // Targets are grouped on hive, key path and value name joined into one string, compared
        // without regard to case. So EnableCfg and enablecfg under the same hive and key collide,
        // while the same path in two different hives does not. Only the first colliding group's
        // key is reported. Because duplicates stop here, each later check of the form "count is N
        // and every target matches one of N allowed entries" proves that every allowed entry
        // appears exactly once.
        var duplicate = targets
            .GroupBy(target => $"{target.Hive}:{target.KeyPath}\\{target.ValueName}", StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new ArgumentException($"Duplicate MOLDS Registry target: {duplicate.Key}", nameof(targets));
        }

        // A new array is taken from the caller's collection, so later changes to that collection
        // do not reach _targets. All checks below read this copy.
        _targets = targets.ToArray();
        // Page combining must be one LocalMachine target in the Memory Management key, DWORD,
        // desired int 1. Unlike most checks below, key path and value name are compared ordinally,
        // so a path differing only in case fails. The pattern int and 1 also rejects a boxed long
        // 1 or the string "1".
        if (Metadata.Id == "molds.advanced.disable-page-combining.registry"
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.LocalMachine
                || !string.Equals(
                    _targets[0].KeyPath,
                    "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management",
                    StringComparison.Ordinal)
                || !string.Equals(_targets[0].ValueName, "DisablePageCombining", StringComparison.Ordinal)
                || _targets[0].Kind != RegistryValueKind.DWord
                || _targets[0].DesiredValue is not (int and 1)))
        {
            throw new ArgumentException(
                "The private Page Combining declaration must match its exact historical resource.",
                nameof(targets));
        }

        // Nine value names map to their required DWORD values in one service key, and each target
        // must be LocalMachine, that key ignoring case, DWORD, and carry its mapped int. Supplying
        // DisablePreemption twice while omitting EnableCEPreemption still gives nine targets, but
        // the duplicate check above has already thrown. With duplicates gone, nine distinct names
        // drawn from nine entries means all appear.
        if (Metadata.Id == PreemptionsId)
        {
            Dictionary<string, int> expected = new(StringComparer.OrdinalIgnoreCase)
            {
                ["DisablePreemption"] = 1,
                ["EnableSCGMidBufferPreemption"] = 0,
                ["EnableMidGfxPreemptionVGPU"] = 0,
                ["EnableMidGfxPreemption"] = 0,
                ["EnableMidBufferPreemption"] = 0,
                ["EnableCEPreemption"] = 0,
                ["EnableAsyncMidBufferPreemption"] = 0,
                ["DisablePreemptionOnS3S4"] = 1,
                ["DisableCudaContextPreemption"] = 1,
            };
            if (_targets.Count != expected.Count
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || !string.Equals(
                            target.KeyPath,
                            "SYSTEM\\CurrentControlSet\\Services\\nvlddmkm",
                            StringComparison.OrdinalIgnoreCase)
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || !expected.TryGetValue(target.ValueName, out int expectedValue)
                        || value != expectedValue))
            {
                throw new ArgumentException(
                    "Only the complete historical nine-value NVIDIA preemption recipe is supported for observation.",
                    nameof(targets));
            }
        }
        // Same counting argument with a four-name set: every target must be a LocalMachine DWORD 0
        // in the same service key, and the names are looked up case-insensitively, so four
        // distinct names cover the set.
        if (Metadata.Id == DriverLoggingId)
        {
            HashSet<string> expected = new(StringComparer.OrdinalIgnoreCase)
            {
                "LogErrorEntries",
                "LogEventEntries",
                "LogPagingEntries",
                "LogWarningEntries",
            };
            if (_targets.Count != expected.Count
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || !string.Equals(
                            target.KeyPath,
                            "SYSTEM\\CurrentControlSet\\Services\\nvlddmkm",
                            StringComparison.OrdinalIgnoreCase)
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || value != 0
                        || !expected.Contains(target.ValueName)))
            {
                throw new ArgumentException(
                    "Only the complete historical four-value NVIDIA logging recipe is supported for observation.",
                    nameof(targets));
            }
        }
        // A one-element Any is equivalent to testing _targets[0]. EnableCfg must be DWORD 0 in the
        // Memory Management key, and here the path and name ignore case, unlike the page-combining
        // check on the same key.
        if (Metadata.Id == CfgId
            && (_targets.Count != 1
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || !string.Equals(
                            target.KeyPath,
                            "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management",
                            StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(target.ValueName, "EnableCfg", StringComparison.OrdinalIgnoreCase)
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || value != 0)))
        {
            throw new ArgumentException(
                "Only the complete historical CFG singleton recipe is supported for observation.",
                nameof(targets));
        }
        // Two names under SehopPath with different required values:
        // DisableExceptionChainValidation must be 1 and KernelSEHOPEnabled 0. A target with
        // KernelSEHOPEnabled 1 fails because the value is compared with the entry for its own
        // name.
        if (Metadata.Id == SehopId)
        {
            Dictionary<string, int> expected = new(StringComparer.OrdinalIgnoreCase)
            {
                ["DisableExceptionChainValidation"] = 1,
                ["KernelSEHOPEnabled"] = 0,
            };
            if (_targets.Count != expected.Count
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || !string.Equals(target.KeyPath, SehopPath, StringComparison.OrdinalIgnoreCase)
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || !expected.TryGetValue(target.ValueName, out int expectedValue)
                        || value != expectedValue))
            {
                throw new ArgumentException(
                    "Only the complete historical two-value SEHOP recipe is supported for observation.",
                    nameof(targets));
            }
        }
        // MoveImages must be DWORD 0, again in the Memory Management key, compared ignoring case.
        if (Metadata.Id == AslrId
            && (_targets.Count != 1
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || !string.Equals(
                            target.KeyPath,
                            "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management",
                            StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(target.ValueName, "MoveImages", StringComparison.OrdinalIgnoreCase)
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || value != 0)))
        {
            throw new ArgumentException(
                "Only the complete historical ASLR singleton recipe is supported for observation.",
                nameof(targets));
        }
        // A single Enabled DWORD 0 at FaultTolerantHeapPath. The value name comparison ignores
        // case, so ENABLED is accepted.
        if (Metadata.Id == FaultTolerantHeapId
            && (_targets.Count != 1
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || !string.Equals(
                            target.KeyPath,
                            FaultTolerantHeapPath,
                            StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(target.ValueName, "Enabled", StringComparison.OrdinalIgnoreCase)
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || value != 0)))
        {
            throw new ArgumentException(
                "Only the complete historical FTH singleton recipe is supported for observation.",
                nameof(targets));
        }
        // Two LocalMachine DWORD 0 targets in two different keys: Enabled under HvciScenarioPath
        // and HVCIMATRequired under HvciPolicyPath. Each target must be one of the two pairs, and
        // since both share the hive, the duplicate check forbids two copies of one pair, so both
        // pairs are present.
        if (Metadata.Id == HvciId
            && (_targets.Count != 2
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || value != 0
                        || !(
                            (
                                string.Equals(target.KeyPath, HvciScenarioPath, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(target.ValueName, "Enabled", StringComparison.OrdinalIgnoreCase))
                            || (
                                string.Equals(target.KeyPath, HvciPolicyPath, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(target.ValueName, "HVCIMATRequired", StringComparison.OrdinalIgnoreCase))))))
        {
            throw new ArgumentException(
                "Only the complete historical two-resource HVCI recipe is supported for observation.",
                nameof(targets));
        }
        // The required key path is derived from the id through MachineConsentPath, so each
        // candidate id has its own key. The REG_SZ data must be exactly Deny under an ordinal
        // comparison, so deny fails, while the key path and the value name Value ignore case.
        if (IsMachineConsentCandidate(Metadata.Id)
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.LocalMachine
                || !string.Equals(_targets[0].KeyPath, MachineConsentPath(Metadata.Id), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_targets[0].ValueName, "Value", StringComparison.OrdinalIgnoreCase)
                || _targets[0].Kind != RegistryValueKind.String
                || _targets[0].DesiredValue is not string consentValue
                || !string.Equals(consentValue, "Deny", StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                "The read-only machine-consent candidate requires its historical exact machine REG_SZ Value Deny declaration.",
                nameof(targets));
        }
        // One LocalMachine DWORD in the Power key, SleepStudyDisabled, desired 1.
        if (Metadata.Id == SleepStudyId
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.LocalMachine
                || !string.Equals(_targets[0].KeyPath, "SYSTEM\\CurrentControlSet\\Control\\Power", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_targets[0].ValueName, "SleepStudyDisabled", StringComparison.OrdinalIgnoreCase)
                || _targets[0].Kind != RegistryValueKind.DWord
                || _targets[0].DesiredValue is not int value
                || value != 1))
        {
            throw new ArgumentException(
                "The read-only Sleep Study candidate requires its historical SleepStudyDisabled DWORD 1 declaration.",
                nameof(targets));
        }
        // Both targets must be CurrentUser DWORD ints. The early true marks a target as wrong
        // before the tuple test, so that test only sees int values. A target passes only when key
        // path, value name and value match one tuple together, for example GlobalUserDisabled with
        // 0 fails. Two distinct matching targets cover both tuples.
        if (Metadata.Id == BackgroundAppsId
            && (_targets.Count != 2
                || _targets.Any(
                    target =>
                    {
                        if (target.Hive != MoldsRegistryHive.CurrentUser || target.Kind != RegistryValueKind.DWord
                            || target.DesiredValue is not int value)
                        {
                            return true;
                        }

                        (string KeyPath, string ValueName, int Value)[] declarations = new[]
                        {
                            (KeyPath: @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", ValueName: "GlobalUserDisabled", Value: 1),
                            (KeyPath: @"Software\Microsoft\Windows\CurrentVersion\Search", ValueName: "BackgroundAppGlobalToggle", Value: 0),
                        };
                        return !declarations.Any(declaration =>
                            string.Equals(target.KeyPath, declaration.KeyPath, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(target.ValueName, declaration.ValueName, StringComparison.OrdinalIgnoreCase)
                            && value == declaration.Value);
                    })))
        {
            throw new ArgumentException(
                "The read-only background-app candidate requires its two historical user DWORD declarations.",
                nameof(targets));
        }
        // Three LocalMachine keys share one value name, HiberbootEnabled, each DWORD 0. Since hive
        // and name are equal for all three, the duplicate check forces three different paths, so
        // each listed key appears once. One path comes from ActivityPoliciesPath rather than a
        // literal.
        if (Metadata.Id == FastStartupId)
        {
            string[] declarations =
            {
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Power",
                @"SYSTEM\CurrentControlSet\Control\Power",
                ActivityPoliciesPath,
            };
            if (_targets.Count != 3
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || value != 0
                        || !declarations.Contains(target.KeyPath, StringComparer.OrdinalIgnoreCase)
                        || !string.Equals(target.ValueName, "HiberbootEnabled", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    "The read-only Fast Startup candidate requires its three historical HiberbootEnabled DWORD 0 declarations.",
                    nameof(targets));
            }
        }
        // One LocalMachine MaintenanceDisabled DWORD 1 under the Schedule\Maintenance key.
        if (Metadata.Id == MaintenanceId
            && (_targets.Count != 1
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || !string.Equals(
                            target.KeyPath,
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\Maintenance",
                            StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(target.ValueName, "MaintenanceDisabled", StringComparison.OrdinalIgnoreCase)
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || value != 1)))
        {
            throw new ArgumentException(
                "The read-only automatic-maintenance candidate requires its historical MaintenanceDisabled DWORD 1 declaration.",
                nameof(targets));
        }
        // The same CEIPEnable name is required under a policy key and a non-policy key, both
        // LocalMachine DWORD 0. Distinct paths via the duplicate check mean both keys are covered.
        if (Metadata.Id == CeipId)
        {
            (string KeyPath, string ValueName)[] declarations =
            {
                (KeyPath: @"SOFTWARE\Policies\Microsoft\SQMClient\Windows", ValueName: "CEIPEnable"),
                (KeyPath: @"SOFTWARE\Microsoft\SQMClient\Windows", ValueName: "CEIPEnable"),
            };
            if (_targets.Count != 2
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || value != 0
                        || !declarations.Any(declaration =>
                            string.Equals(target.KeyPath, declaration.KeyPath, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(target.ValueName, declaration.ValueName, StringComparison.OrdinalIgnoreCase))))
            {
                throw new ArgumentException(
                    "The read-only CEIP candidate requires its two historical machine DWORD 0 declarations.",
                    nameof(targets));
            }
        }
        // Both names live in the same Explorer policy key, and each value is tied to its own name:
        // AllowOnlineTips must be 0 and HideSCAHealth 1. AllowOnlineTips with 1 fails even though
        // 1 is valid for the other name.
        if (Metadata.Id == OnlineTipsId)
        {
            (string Name, int Value)[] expected =
            {
                ("AllowOnlineTips", 0),
                ("HideSCAHealth", 1),
            };
            if (_targets.Count != 2
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.LocalMachine
                        || target.Kind != RegistryValueKind.DWord
                        || !string.Equals(
                            target.KeyPath,
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            StringComparison.OrdinalIgnoreCase)
                        || target.DesiredValue is not int value
                        || !expected.Any(item =>
                            string.Equals(target.ValueName, item.Name, StringComparison.OrdinalIgnoreCase)
                            && value == item.Value)))
            {
                throw new ArgumentException(
                    "The read-only online-tips candidate requires its historical same-key AllowOnlineTips DWORD 0 and HideSCAHealth DWORD 1 declarations.",
                    nameof(targets));
            }
        }
        // Two CurrentUser DWORD 0 values in one ContentDeliveryManager key, with names taken from
        // the two-entry list ignoring case.
        if (Metadata.Id == RotatingLockId)
        {
            string[] declarations =
            {
                "RotatingLockScreenEnabled",
                "RotatingLockScreenOverlayEnabled",
            };
            if (_targets.Count != 2
                || _targets.Any(
                    target => target.Hive != MoldsRegistryHive.CurrentUser
                        || target.Kind != RegistryValueKind.DWord
                        || !string.Equals(
                            target.KeyPath,
                            @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                            StringComparison.OrdinalIgnoreCase)
                        || target.DesiredValue is not int value
                        || value != 0
                        || !declarations.Contains(target.ValueName, StringComparer.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    "The read-only rotating-lock candidate requires its historical same-key user RotatingLockScreenEnabled and RotatingLockScreenOverlayEnabled DWORD 0 declarations.",
                    nameof(targets));
            }
        }
        // Five LocalMachine DWORD declarations are matched on path, name and value together.
        // SearchOrderConfig is required under two different keys, and the DriverSearching policy
        // key holds two names, so no single field identifies an entry. Five distinct matches cover
        // all five tuples.
        if (Metadata.Id == DriverWindowsUpdateId)
        {
            (string KeyPath, string ValueName, int Value)[] declarations =
            {
                (KeyPath: @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching", ValueName: "SearchOrderConfig", Value: 0),
                (KeyPath: @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", ValueName: "ExcludeWUDriversInQualityUpdate", Value: 1),
                (KeyPath: @"SOFTWARE\Policies\Microsoft\Windows\DriverSearching", ValueName: "SearchOrderConfig", Value: 0),
                (KeyPath: @"SOFTWARE\Policies\Microsoft\Windows\DriverSearching", ValueName: "DontSearchWindowsUpdate", Value: 1),
                (KeyPath: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Device Metadata", ValueName: "PreventDeviceMetadataFromNetwork", Value: 1),
            };
            if (_targets.Count != 5
                || _targets.Any(target =>
                {
                    if (target.Hive != MoldsRegistryHive.LocalMachine || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value)
                    {
                        return true;
                    }
                    return !declarations.Any(declaration =>
                        string.Equals(target.KeyPath, declaration.KeyPath, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(target.ValueName, declaration.ValueName, StringComparison.OrdinalIgnoreCase)
                        && value == declaration.Value);
                }))
            {
                throw new ArgumentException(
                    "The read-only driver-update candidate requires its five historical declarations.",
                    nameof(targets));
            }
        }
        // One CurrentUser DWORD 0 named System.IsPinnedToNameSpaceTree under the given CLSID class
        // key.
        if (Metadata.Id == HideNetworkId
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.CurrentUser
                || !string.Equals(_targets[0].KeyPath, @"Software\Classes\CLSID\{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_targets[0].ValueName, "System.IsPinnedToNameSpaceTree", StringComparison.OrdinalIgnoreCase)
                || _targets[0].Kind != RegistryValueKind.DWord
                || _targets[0].DesiredValue is not int hideNetworkValue
                || hideNetworkValue != 0))
        {
            throw new ArgumentException(
                "The read-only Network candidate requires the single historical user shell-pinning declaration.",
                nameof(targets));
        }
        // Gallery and Home below differ only in the namespace CLSID. Both require a LocalMachine
        // HiddenByDefault DWORD 1.
        if (Metadata.Id == HideGalleryId
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.LocalMachine
                || !string.Equals(_targets[0].KeyPath, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{E88865EA-0E1C-4E20-9AA6-EDCD0212C87C}", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_targets[0].ValueName, "HiddenByDefault", StringComparison.OrdinalIgnoreCase) 
                || _targets[0].Kind != RegistryValueKind.DWord
                || _targets[0].DesiredValue is not int hideGalleryValue
                || hideGalleryValue != 1))
        {
            throw new ArgumentException(
                "The read-only Gallery candidate requires the single historical machine namespace declaration.",
                nameof(targets));
        }
        // Same shape as Gallery, with the Home namespace CLSID in the key path.
        if (Metadata.Id == HideHomeId
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.LocalMachine
                || !string.Equals(_targets[0].KeyPath, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{F874310E-B6B7-47DC-BC84-B9E6B38F5903}", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_targets[0].ValueName, "HiddenByDefault", StringComparison.OrdinalIgnoreCase) 
                || _targets[0].Kind != RegistryValueKind.DWord
                || _targets[0].DesiredValue is not int hideHomeValue
                || hideHomeValue != 1))
        {
            throw new ArgumentException(
                "The read-only Home candidate requires the single historical machine namespace declaration.",
                nameof(targets));
        }
        // One LocalMachine DelayedDesktopSwitchTimeout DWORD 0 under Policies\System.
        if (Metadata.Id == FastDesktopSwitchId
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.LocalMachine
                || !string.Equals(_targets[0].KeyPath, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_targets[0].ValueName, "DelayedDesktopSwitchTimeout", StringComparison.OrdinalIgnoreCase) 
                || _targets[0].Kind != RegistryValueKind.DWord
                || _targets[0].DesiredValue is not int fastDesktopSwitchValue
                || fastDesktopSwitchValue != 0))
        {
            throw new ArgumentException(
                "The read-only desktop-switch candidate requires the single historical declaration.",
                nameof(targets));
        }
        // One LocalMachine CoalescingTimerInterval DWORD 0 in the Power key, the same key used by
        // the Sleep Study and Deep I/O checks with other names.
        if (Metadata.Id == TimerCoalescingId
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.LocalMachine
                || !string.Equals(_targets[0].KeyPath, @"SYSTEM\CurrentControlSet\Control\Power", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_targets[0].ValueName, "CoalescingTimerInterval", StringComparison.OrdinalIgnoreCase) 
                || _targets[0].Kind != RegistryValueKind.DWord
                || _targets[0].DesiredValue is not int timerCoalescingValue
                || timerCoalescingValue != 0))
        {
            throw new ArgumentException(
                "The read-only timer-coalescing candidate requires its historical CoalescingTimerInterval DWORD 0 declaration.",
                nameof(targets));
        }
        // One LocalMachine IdlePowerMode DWORD 0 under the storage driver's Parameters\Device key.
        if (Metadata.Id == NvmeIdleId
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.LocalMachine
                || !string.Equals(_targets[0].KeyPath, @"SYSTEM\CurrentControlSet\Services\stornvme\Parameters\Device", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_targets[0].ValueName, "IdlePowerMode", StringComparison.OrdinalIgnoreCase) 
                || _targets[0].Kind != RegistryValueKind.DWord
                || _targets[0].DesiredValue is not int nvmeIdleValue
                || nvmeIdleValue != 0))
        {
            throw new ArgumentException(
                "The read-only NVMe candidate requires its historical IdlePowerMode DWORD 0 declaration.",
                nameof(targets));
        }
        // Four names in the Afd Parameters key with their own values. IrpStackSize must be exactly
        // 50, the other three 0 or 1 as mapped, and the count and duplicate argument makes all
        // four present.
        if (Metadata.Id == AfdId)
        {
            Dictionary<string, int> declarations = new(StringComparer.OrdinalIgnoreCase)
            {
                ["DisableRawSecurity"] = 1,
                ["DynamicSendBufferDisable"] = 0,
                ["IrpStackSize"] = 50,
                ["DoNotHoldNicBuffers"] = 1,
            };
            if (_targets.Count != 4
                || _targets.Any(target =>
                {
                    return target.Hive != MoldsRegistryHive.LocalMachine
                        || !string.Equals(target.KeyPath, @"SYSTEM\CurrentControlSet\Services\Afd\Parameters", StringComparison.OrdinalIgnoreCase)
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || !declarations.TryGetValue(target.ValueName, out int expected)
                        || value != expected;
                }))
            {
                throw new ArgumentException(
                    "The read-only AFD candidate requires its four historical declarations.",
                    nameof(targets));
            }
        }
        // One LocalMachine DeepIoCoalescingEnabled DWORD 0 in the Power key.
        if (Metadata.Id == DeepIoId
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.LocalMachine
                || !string.Equals(_targets[0].KeyPath, @"SYSTEM\CurrentControlSet\Control\Power", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_targets[0].ValueName, "DeepIoCoalescingEnabled", StringComparison.OrdinalIgnoreCase) 
                || _targets[0].Kind != RegistryValueKind.DWord
                || _targets[0].DesiredValue is not int deepIoValue
                || deepIoValue != 0))
        {
            throw new ArgumentException(
                "The read-only Deep I/O candidate requires its historical DWORD 0 declaration.",
                nameof(targets));
        }
        // One LocalMachine EnableWsd DWORD 0 in the Tcpip Parameters key.
        if (Metadata.Id == TcpHeuristicsId
            && (_targets.Count != 1
                || _targets[0].Hive != MoldsRegistryHive.LocalMachine
                || !string.Equals(
                    _targets[0].KeyPath,
                    @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
                    StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_targets[0].ValueName, "EnableWsd", StringComparison.OrdinalIgnoreCase)
                || _targets[0].Kind != RegistryValueKind.DWord
                || _targets[0].DesiredValue is not int tcpHeuristicsValue
                || tcpHeuristicsValue != 0))
        {
            throw new ArgumentException(
                "The read-only TCP heuristics candidate requires its historical EnableWsd DWORD 0 declaration.",
                nameof(targets));
        }
        // Six names in NDIS\Parameters, each with its mapped value, for example
        // DisableNDISWatchDog 1 and LogPages 0. Six distinct matches cover the map.
        if (Metadata.Id == NdisTuningId)
        {
            Dictionary<string, int> declarations = new(StringComparer.OrdinalIgnoreCase)
            {
                ["TrackNblOwner"] = 0,
                ["DebugLoggingMode"] = 0,
                ["DisableNDISWatchDog"] = 1,
                ["LogPages"] = 0,
                ["ForceLogsInMiniDump"] = 0,
                ["DisableWDIWatchdogForceBugcheck"] = 1,
            };
            if (_targets.Count != 6
                || _targets.Any(target =>
                {
                    return target.Hive != MoldsRegistryHive.LocalMachine
                        || !string.Equals(target.KeyPath, @"SYSTEM\CurrentControlSet\Services\NDIS\Parameters", StringComparison.OrdinalIgnoreCase)
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || !declarations.TryGetValue(target.ValueName, out int expected)
                        || value != expected;
                }))
            {
                throw new ArgumentException(
                    "The read-only NDIS diagnostics candidate requires its six historical declarations.",
                    nameof(targets));
            }
        }
        // Exactly four DWORD ints. license accepts AllowTelemetry 0 under the Policies
        // DataCollection key in either CurrentUser or LocalMachine, which gives two possible
        // triples. immutable accepts, only in LocalMachine under the CurrentVersion policy key,
        // AllowTelemetry 0 or MaxTelemetryAllowed 1, which gives two more. Four distinct targets
        // from those four triples means each appears once. The is pattern binds before the &&
        // chain, so the hive test is a single operand.
        if (Metadata.Id == DiagnosticDataId)
        {
            if (_targets.Count != 4 || _targets.Any(target =>
            {
                if (target.Kind != RegistryValueKind.DWord || target.DesiredValue is not int value)
                {
                    return true;
                }

                bool license = target.Hive is MoldsRegistryHive.CurrentUser or MoldsRegistryHive.LocalMachine
                    && string.Equals(
                        target.KeyPath,
                        @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                        StringComparison.OrdinalIgnoreCase)
                    && string.Equals(target.ValueName, "AllowTelemetry", StringComparison.OrdinalIgnoreCase)
                    && value == 0;
                bool immutable = target.Hive == MoldsRegistryHive.LocalMachine
                    && string.Equals(
                        target.KeyPath,
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection",
                        StringComparison.OrdinalIgnoreCase)
                    && ((string.Equals(target.ValueName, "AllowTelemetry", StringComparison.OrdinalIgnoreCase) && value == 0)
                        || (string.Equals(target.ValueName, "MaxTelemetryAllowed", StringComparison.OrdinalIgnoreCase) && value == 1));
                return !(license || immutable);
            }))
            {
                throw new ArgumentException(
                    "The read-only diagnostic-data bundle requires its four historical typed declarations.",
                    nameof(targets));
            }
        }
        // Three names in the same NDIS\Parameters key used by the tuning check, with different
        // names. DefaultPnPCapabilities must equal 0x18 (24) exactly, and the other two must be 0.
        if (Metadata.Id == "molds.network.hidden-power.ndis")
        {
            Dictionary<string, int> declarations = new(StringComparer.OrdinalIgnoreCase)
            {
                ["DefaultPnPCapabilities"] = 0x00000018,
                ["EnableNicAutoPowerSaverInSleepStudy"] = 0,
                ["ImplicitPowerRefManagement"] = 0,
            };
            if (_targets.Count != 3
                || _targets.Any(target =>
                {
                    return target.Hive != MoldsRegistryHive.LocalMachine
                        || !string.Equals(
                            target.KeyPath,
                            @"SYSTEM\CurrentControlSet\Services\NDIS\Parameters",
                            StringComparison.OrdinalIgnoreCase)
                        || target.Kind != RegistryValueKind.DWord
                        || target.DesiredValue is not int value
                        || !declarations.TryGetValue(target.ValueName, out int expected)
                        || value != expected;
                }))
            {
                throw new ArgumentException(
                    "The read-only NDIS child requires the three historical declarations.",
                    nameof(targets));
            }
        }
        // Two CurrentUser REG_SZ values named ProgrammaticAccessOnly, one under each pintohome
        // class key. The desired data must be a string of length zero, so a null or any non-empty
        // text fails.
        if (Metadata.Id == QuickAccessId)
        {
            string[] paths =
            {
                @"Software\Classes\Folder\shell\pintohome",
                @"Software\Classes\Drive\shell\pintohome",
            };
            if (_targets.Count != 2
                || _targets.Any(target =>
                    target.Hive != MoldsRegistryHive.CurrentUser
                    || target.Kind != RegistryValueKind.String
                    || target.DesiredValue is not string value
                    || value.Length != 0
                    || !string.Equals(target.ValueName, "ProgrammaticAccessOnly", StringComparison.OrdinalIgnoreCase)
                    || !paths.Contains(target.KeyPath, StringComparer.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    "The selected pin-verb candidate requires its two historical empty REG_SZ user markers.",
                    nameof(targets));
            }
        }
        // One LocalMachine HwSchMode DWORD at HagsPath whose desired value must be 2; 0 or 1 are
        // refused.
        if (Metadata.Id == HagsId
            && (_targets.Count != 1
                || _targets.Any(target =>
                    target.Hive != MoldsRegistryHive.LocalMachine
                    || target.Kind != RegistryValueKind.DWord
                    || target.DesiredValue is not int value
                    || value != 2
                    || !string.Equals(target.KeyPath, HagsPath, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(target.ValueName, "HwSchMode", StringComparison.OrdinalIgnoreCase))))
        {
            throw new ArgumentException(
                "The selected HAGS candidate requires its historical machine DWORD2 request.",
                nameof(targets));
        }
        // Stored only after every declaration check has passed. It may be null for ids that do not
        // require it.
        _unsupportedReasonProvider = unsupportedReasonProvider;
        // Capture and Restore are bound as method groups of this instance. They are assigned
        // before the exact-state branch, so each early return below leaves both rollback delegates
        // set.
        _legacyRollbackCapture = Capture;
        _legacyRollbackRestore = Restore;
        // Caller I/O is refused without the exact-state contract rather than kept unused.
        if (exactIo is not null && !exactStateContract)
        {
            throw new ArgumentException("Synthetic I/O requires the reviewed exact-state contract.", nameof(exactIo));
        }

        if (exactIo is not null)
        {
            // All four delegates must be present, so a bundle missing for example Apply fails at
            // construction instead of at first use.
            ArgumentNullException.ThrowIfNull(exactIo.Capture);
            ArgumentNullException.ThrowIfNull(exactIo.ReadContext);
            ArgumentNullException.ThrowIfNull(exactIo.Apply);
            ArgumentNullException.ThrowIfNull(exactIo.Restore);
        }

        // With the contract off, _exactIo is not assigned by this constructor. With it on, the
        // flags are tested in this fixed order and the first match validates its declaration,
        // picks the I/O bundle and returns. Only the scheduling preset can reach the end without a
        // flag, and anything else throws.
        if (exactStateContract)
        {
            if (IsAppearanceContract)
            {
                // The appearance declaration is validated before any I/O is chosen. When exactIo
                // is absent, the four appearance-specific native methods form the bundle.
                ValidateAppearanceDeclaration();
                _exactIo = exactIo ?? new MoldsRegistryBundleIo(
                    CaptureAppearanceNative,
                    ReadAppearanceNativeContext,
                    ApplyAppearanceNative,
                    RestoreAppearanceNative);
                return;
            }

            if (IsPowerThrottlingContract)
            {
                // Power throttling falls back to its own native capture combined with the shared
                // context read, apply and restore methods.
                ValidatePowerThrottlingDeclaration();
                _exactIo = exactIo ?? new MoldsRegistryBundleIo(
                    CapturePowerThrottlingNative,
                    ReadNativeContext,
                    ApplyExactNative,
                    RestoreExactNative);
                return;
            }

            if (IsSettingsOnlineTipsContract)
            {
                ValidateSettingsOnlineTipsDeclaration();
                // Settings online tips reuses the power-throttling capture method and the shared
                // native methods when no bundle is supplied.
                _exactIo = exactIo ?? new MoldsRegistryBundleIo(
                    CapturePowerThrottlingNative,
                    ReadNativeContext,
                    ApplyExactNative,
                    RestoreExactNative);
                return;
            }

            if (IsActivityPoliciesContract)
            {
                ValidateActivityPoliciesDeclaration();
                // No fallback: exactIo is stored as given, and the earlier activity contract check
                // already required it to be present.
                _exactIo = exactIo;
                return;
            }

            if (IsSmartScreenContract)
            {
                ValidateSmartScreenDeclaration();
                // As with activity policies, the earlier SmartScreen check is what makes this
                // assignment non-null.
                _exactIo = exactIo;
                return;
            }

            // The scheduling preset is accepted only as one LocalMachine Win32PrioritySeparation
            // DWORD equal to 0x26 (38) in PriorityControl. The key path ignores case but the value
            // name is ordinal, so win32priorityseparation fails. The id is read from the metadata
            // parameter.
            if (metadata.Id == "molds.advanced.process-scheduling"
                && _targets.Count == 1
                && _targets[0].Hive == MoldsRegistryHive.LocalMachine
                && string.Equals(
                    _targets[0].KeyPath,
                    "SYSTEM\\CurrentControlSet\\Control\\PriorityControl",
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(_targets[0].ValueName, "Win32PrioritySeparation", StringComparison.Ordinal)
                && _targets[0].Kind == RegistryValueKind.DWord
                && _targets[0].DesiredValue is int desired
                && desired == 0x26)
            {
                // The fallback capture ignores its context argument and calls the parameterless
                // Capture, the same method bound to the rollback field above, so both paths
                // capture the same way.
                _exactIo = exactIo ?? new MoldsRegistryBundleIo(
                    _ => Capture(),
                    ReadNativeContext,
                    ApplyExactNative,
                    RestoreExactNative);
                return;
            }
            // Reached when the contract is on and no flag matched, or when the scheduling id
            // arrived with any other target shape. The opt-in contract therefore covers a closed
            // list of declarations.
            throw new ArgumentException(
                "The opt-in contract is limited to the reviewed scheduling preset.",
                nameof(targets));
        }
    }
}
