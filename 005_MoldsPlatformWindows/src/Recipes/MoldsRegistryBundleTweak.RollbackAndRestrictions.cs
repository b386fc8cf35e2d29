/*
 * Rolls back a Registry bundle tweak and provides the helpers that read its saved backup, reshape
 * saved or live state, fingerprint state and narrow the tweak's metadata. RollbackAsync first
 * matches the recipe id against a fixed list. For those recipes it still parses the backup, so a
 * mismatched or malformed envelope throws, but it returns a blocked or observation result built
 * from a recipe-specific message. Recipes that match none of these use RestoreExact when _exactIo
 * is set. Otherwise they use the legacy capture and restore delegates, which compare the live
 * state with the saved original and the applied state before writing, then re-read to verify.
 * ReadLegacyBackup is the shared gate for every path that reads the saved envelope; the static
 * Restrict methods return edited copies of metadata records.
 */
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Applies a selected MOLDS-owned abstraction to one explicit, small Registry bundle.
/// </summary>
internal sealed partial class MoldsRegistryBundleTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Every branch finishes synchronously and wraps its result in ValueTask.FromResult, and the
    /// cancellation token is never consulted. The checks run in order and the first match wins, so
    /// the native-print flag takes precedence over every id test below it.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        if (_nativePrintUnqualified)
        {
            // The backup is parsed only so it gets validated: an envelope for another recipe or
            // schema throws InvalidDataException instead of producing the blocked result. The
            // parsed state is discarded.
            ReadLegacyBackup(backup);
            return ValueTask.FromResult(OperationResult.Blocked(PrintNativeLimitation));
        }
        // This id is compared against a literal instead of a named constant. It returns Blocked
        // without reading the live Registry, unlike the branches that follow.
        if (Metadata.Id == "molds.advanced.disable-page-combining.registry")
        {
            ReadLegacyBackup(backup);
            return ValueTask.FromResult(OperationResult.Blocked("The private Registry recipe and documented MMAgent capability are distinct. Compound context, ownership and exact recovery are unqualified; this control is read-only. Historical originals are retained, not restored."));
        }
        if (Metadata.Id == AfdId)
        {
            // From here on, each recipe passes the parsed original and its own limitation message
            // to ObserveUnqualifiedRegistryRecovery and returns that result unchanged. To add a
            // recipe here, add its branch before the _exactIo check, or it will fall through to a
            // restore path.
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, AfdLimitation));
        }
        if (Metadata.Id == DeepIoId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, DeepIoLimitation));
        }
        if (Metadata.Id == TcpHeuristicsId)
        {
            var original = ReadLegacyBackup(backup);
            // TCP heuristics has a dedicated observer that takes no limitation message argument.
            return ValueTask.FromResult(ObserveUnqualifiedTcpHeuristicsRecovery(original));
        }
        if (Metadata.Id == NdisTuningId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, NdisTuningLimitation));
        }
        if (Metadata.Id == "molds.network.hidden-power.ndis")
        {
            var original = ReadLegacyBackup(backup);
            // The NDIS hidden-power id uses ObserveUnqualifiedNdisRecovery, defined in this file,
            // instead of the generic observer.
            return ValueTask.FromResult(ObserveUnqualifiedNdisRecovery(original));
        }
        if (Metadata.Id == NvmeIdleId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, NvmeIdleLimitation));
        }
        if (Metadata.Id == DiagnosticDataId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, DiagnosticDataLimitation));
        }
        if (Metadata.Id == TimerCoalescingId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, TimerCoalescingLimitation));
        }
        if (Metadata.Id == HideNetworkId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, HideNetworkLimitation));
        }
        if (Metadata.Id == HideGalleryId)
        {
            var original = ReadLegacyBackup(backup);
            // Gallery and Home pass the same inline message text, so editing one does not change
            // the other.
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, "The current Windows consumer of HiddenByDefault, machine/view context, mutation ownership and exact contextual recovery are not qualified. Selected Registry material is available read-only; no mutation is admitted."));
        }
        if (Metadata.Id == HideHomeId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, "The current Windows consumer of HiddenByDefault, machine/view context, mutation ownership and exact contextual recovery are not qualified. Selected Registry material is available read-only; no mutation is admitted."));
        }
        if (Metadata.Id == FastDesktopSwitchId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, FastDesktopSwitchLimitation));
        }
        if (Metadata.Id == DriverWindowsUpdateId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, DriverWindowsUpdateLimitation));
        }
        if (Metadata.Id == SleepStudyId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, SleepStudyLimitation));
        }
        if (Metadata.Id == BackgroundAppsId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, BackgroundAppsLimitation));
        }
        if (Metadata.Id == FastStartupId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, FastStartupLimitation));
        }
        if (Metadata.Id == MaintenanceId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, MaintenanceLimitation));
        }
        if (Metadata.Id == CeipId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, CeipLimitation));
        }
        if (Metadata.Id == OnlineTipsId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, OnlineTipsLimitation));
        }
        if (Metadata.Id == RotatingLockId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, RotatingLockLimitation));
        }
        // The three machine-consent ids from IsMachineConsentCandidate share one limitation
        // message, so they are handled in a single branch.
        if (IsMachineConsentCandidate(Metadata.Id))
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, MachineConsentLimitation));
        }
        if (Metadata.Id == PreemptionsId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, PreemptionsLimitation));
        }
        if (Metadata.Id == DriverLoggingId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, DriverLoggingLimitation));
        }
        if (Metadata.Id == CfgId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, CfgLimitation));
        }
        if (Metadata.Id == SehopId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, SehopLimitation));
        }
        if (Metadata.Id == AslrId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, AslrLimitation));
        }
        if (Metadata.Id == FaultTolerantHeapId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, FaultTolerantHeapLimitation));
        }
        if (Metadata.Id == HvciId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, HvciLimitation));
        }
        if (Metadata.Id == QuickAccessId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, QuickAccessLimitation));
        }
        if (Metadata.Id == HagsId)
        {
            var original = ReadLegacyBackup(backup);
            return ValueTask.FromResult(ObserveUnqualifiedRegistryRecovery(original, HagsLimitation));
        }
        // When the exact IO path is configured it replaces the legacy restore entirely. The backup
        // goes to RestoreExact without ReadLegacyBackup being called here.
        if (_exactIo is not null)
        {
            return ValueTask.FromResult(RestoreExact(backup));
        }

        // Parsing happens outside the try, so envelope errors are not caught by the handler below
        // and propagate to the caller.
        var legacyOriginal = ReadLegacyBackup(backup);
        // Declared outside the try so the outer catch can report both a restore error and a later
        // failure of the verification read.
        Exception? restoreFailure = null;
        try
        {
            var before = _legacyRollbackCapture();
            // If the live state already equals the saved original, no write happens. This makes a
            // repeated rollback succeed without touching the Registry.
            if (Matches(before, legacyOriginal))
            {
                return ValueTask.FromResult(OperationResult.Ok("The exact saved Registry state is already present; no restore write was required."));
            }
            // If the live state is neither the original nor the state this tweak applied, another
            // writer changed it, and restoring would overwrite that change. For example, with
            // original 0, applied 1 and live 2, the rollback is blocked.
            if (!IsDesired(before))
            {
                return ValueTask.FromResult(OperationResult.Blocked("Restore skipped because the current Registry state no longer matches the MOLDS-applied state; the newer external state was preserved."));
            }

            // Only failures that IsExpectedRegistryFailure accepts are captured, and any other
            // exception propagates. A captured failure does not skip the following capture, so the
            // result describes the state that was actually read after the attempt.
            try { _legacyRollbackRestore(legacyOriginal); } catch (Exception error) when (IsExpectedRegistryFailure(error)) { restoreFailure = error; }
            var after = _legacyRollbackCapture();
            var matches = Matches(after, legacyOriginal);
            // A restore error always yields Fail, even if the final read matches the original. The
            // message only states whether the values ended up matching.
            if (restoreFailure is not null)
            {
                return ValueTask.FromResult(OperationResult.Fail($"Exact Registry restore failed: {restoreFailure.Message} {(matches ? "The final read observed the selected original values; the restore error remains unresolved." : "The final read did not match the selected original values.")}"));
            }
            return ValueTask.FromResult(matches ? OperationResult.Ok("The exact previous Registry state was restored and verified.") : OperationResult.Fail("The exact previous Registry state could not be restored."));
        }
        catch (Exception error) when (IsExpectedRegistryFailure(error))
        {
            // Reached when either capture throws an expected failure. If the restore had already
            // failed before the verification read threw, both messages are combined.
            return ValueTask.FromResult(OperationResult.Fail(restoreFailure is null
                ? $"Exact Registry restore failed: {error.Message}"
                : $"Exact Registry restore failed: {restoreFailure.Message} Final Registry verification failed: {error.Message}"));
        }
    }

    /// <summary>
    /// Converts the legacy backup into the current-user preference types. It requires at least one
    /// target, every target to be a CurrentUser DWORD, and every saved key to be in CurrentUser;
    /// otherwise it throws InvalidDataException. The returned targets keep the order of _targets.
    /// </summary>
    internal (
        IReadOnlyCollection<CurrentUserRegistryPreferenceTarget> Targets,
        CurrentUserRegistryPreferenceState State)
        CurrentUserLegacyOriginal(BackupArtifact backup)
    {
        var original = ReadLegacyBackup(backup);
        if (_targets.Count == 0
            || _targets.Any(target => target.Hive != MoldsRegistryHive.CurrentUser
                || target.Kind != RegistryValueKind.DWord)
            || original.Keys.Any(key => key.Hive != MoldsRegistryHive.CurrentUser))
            throw new InvalidDataException("The historical envelope is not a current-user DWORD preference set.");

        // Each desired value becomes the int with the same 32-bit pattern. An int is reinterpreted
        // through uint and comes back unchanged, so -1 stays -1. Any other value goes through
        // Convert.ToUInt32 with invariant culture and is then reinterpreted, so 4294967295 becomes
        // -1, while a negative long or a value above the uint range throws OverflowException.
        var targets = _targets.Select(target => new CurrentUserRegistryPreferenceTarget(
            target.KeyPath,
            target.ValueName,
            unchecked((int)(target.DesiredValue is int signed
                ? unchecked((uint)signed)
                : Convert.ToUInt32(target.DesiredValue, System.Globalization.CultureInfo.InvariantCulture))))).ToArray();
        var keys = new List<CurrentUserRegistryKeyState>();
        // The hive is dropped because the check above has already limited every saved key to
        // CurrentUser. Each value keeps its name and snapshot as stored, and keys keep their saved
        // order.
        keys.AddRange(original.Keys.Select(key => new CurrentUserRegistryKeyState(
            key.KeyPath,
            key.KeyExisted,
            [.. key.Values.Select(value => new CurrentUserRegistryValueState(value.ValueName, value.Snapshot))])));
        var state = new CurrentUserRegistryPreferenceState([.. keys]);
        return (targets, state);
    }

    /// <summary>
    /// A null backup is rejected with the same InvalidDataException as a wrong id or schema. The id
    /// comparison is ordinal, so an id that differs only in letter case is also rejected.
    /// </summary>
    internal MoldsRegistryBundleState ReadLegacyBackup(BackupArtifact backup)
    {
        // The envelope is pinned to the exact recipe and schema.
        if (backup is null
            || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal)
            || backup.SchemaVersion != 1)
            throw new InvalidDataException("The MOLDS Registry bundle backup identity or schema is unsupported.");
        // Only after the identity and schema checks pass is the payload JSON parsed into the
        // bundle state.
        return ReadLegacyPayload(backup.PayloadJson);
    }

    internal MoldsRegistryBundleState ReadLegacyRecoveryState()
    {
        // The live state from the legacy capture delegate is round-tripped through JSON and the
        // same payload reader that parses backups, so live and saved states come out in one shape
        // under one set of parsing rules.
        return ReadLegacyPayload(JsonSerializer.Serialize(_legacyRollbackCapture()));
    }

    internal OperationResult ObserveUnqualifiedNdisRecovery(MoldsRegistryBundleState original) =>
        MoldsGenericNicAdmission.ObserveTwice(original, ReadLegacyRecoveryState);

    /// <summary>
    /// The with-expression returns a copy with only Reversibility and Evidence changed. Any
    /// evidence entry exactly equal to the exact-state-restore text is removed by ordinal
    /// comparison and one explanatory entry is appended. Classification and Decision are left as
    /// they were, unlike the other Restrict methods here.
    /// </summary>
    private static TweakMetadata RestrictDiagnosticDataMetadata(TweakMetadata metadata) => metadata with
    {
        Reversibility = Reversibility.NonReversible,
        Evidence = metadata.Evidence
            .Where(item => !string.Equals(item, "MOLDS exact-state restore", StringComparison.Ordinal))
            .Append("Selected typed configuration is readable; the four-value bundle does not have qualified contextual mutation ownership or partial recovery.")
            .ToArray()
    };

    /// <summary>
    /// Builds a hash that is independent of ordering and letter case. Keys are sorted by hive and
    /// then by path case-insensitively, values are sorted by name case-insensitively, and paths and
    /// names are upper-cased, while snapshots are kept unchanged. For example, saved paths
    /// "Software\X" and "SOFTWARE\x" produce the same fingerprint.
    /// </summary>
    private string DiagnosticDataFingerprint(MoldsRegistryBundleState state)
    {
        var canonical = new MoldsRegistryBundleState(
            [.. state.Keys
                .OrderBy(key => key.Hive)
                .ThenBy(key => key.KeyPath, StringComparer.OrdinalIgnoreCase)
                .Select(key => new MoldsRegistryKeyState(
                    key.Hive,
                    key.KeyPath.ToUpperInvariant(),
                    key.KeyExisted,
                    [.. key.Values
                        .OrderBy(value => value.ValueName, StringComparer.OrdinalIgnoreCase)
                        .Select(value => new MoldsRegistryValueState(
                            value.ValueName.ToUpperInvariant(), value.Snapshot))]))]);
        // The canonical state is serialized to JSON, encoded as UTF-8 and hashed with SHA-256.
        // Convert.ToHexString turns the 32-byte hash into 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(canonical))));
    }

    /// <summary>
    /// Gallery is marked excluded in both classification and decision and non-reversible. Its
    /// Evidence list is replaced outright rather than filtered.
    /// </summary>
    private static TweakMetadata RestrictHideGalleryMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Excluded,
        Decision = ProductDecision.Excluded,
        Reversibility = Reversibility.NonReversible,
        Description = HideGalleryDescription,
        Evidence = ["Gallery is a documented Explorer feature; the selected HiddenByDefault consumer and current build applicability remain unqualified.", "https://blogs.windows.com/windows-insider/2023/04/14/announcing-windows-11-insider-preview-build-23435/", "Machine/view identity, prepared mutation ownership and exact contextual recovery are not qualified."]
    };

    private static TweakMetadata RestrictHideHomeMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Excluded,
        Decision = ProductDecision.Excluded,
        Reversibility = Reversibility.NonReversible,
        Description = HideHomeDescription,
        Evidence = ["Home is a documented Explorer feature; the selected HiddenByDefault consumer and current build applicability remain unqualified.", "https://support.microsoft.com/en-gb/windows/experience/fileexplorer/file-explorer-in-windows", "Machine/view identity, prepared mutation ownership and exact contextual recovery are not qualified."]
    };

    /// <summary>
    /// HideNetwork differs from the other restrictions: its classification is Experimental while
    /// its decision is still Excluded.
    /// </summary>
    private static TweakMetadata RestrictHideNetworkMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Experimental,
        Decision = ProductDecision.Excluded,
        Reversibility = Reversibility.NonReversible,
        Description = HideNetworkDescription,
        Evidence = ["Microsoft documents shell-folder pinning as a Boolean property; the selected Registry binding and current Explorer effect remain unqualified.", "https://learn.microsoft.com/en-us/windows/win32/properties/props-system-ispinnedtonamespacetree", "Fresh interactive-user/view identity, mutation ownership and exact contextual recovery are not qualified."]
    };

    /// <summary>
    /// The restrictions from here down follow the Gallery pattern: they set Excluded classification
    /// and decision and NonReversible, take their description from a named constant, and replace
    /// Evidence with three fixed entries.
    /// </summary>
    private static TweakMetadata RestrictFastDesktopSwitchMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Excluded,
        Decision = ProductDecision.Excluded,
        Reversibility = Reversibility.NonReversible,
        Description = FastDesktopSwitchDescription,
        Evidence = ["Microsoft documents this timeout for historical logon scenarios, not a universal current Windows optimization.", "The current Windows consumer of value zero and its effective session behavior are unverified.", "Fresh mutation ownership and exact contextual recovery are not qualified."]
    };

    /// <summary>
    /// Fast startup's evidence covers three stored preferences, and its replacement list discards
    /// every earlier evidence entry.
    /// </summary>
    private static TweakMetadata RestrictFastStartupMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Excluded,
        Decision = ProductDecision.Excluded,
        Reversibility = Reversibility.NonReversible,
        Description = FastStartupDescription,
        Evidence = ["The three selected stored preferences were observed; effective full shutdown behavior and exact contextual recovery remain unqualified.", "The local Session Manager Fast Startup preference is documented; policy disabled or unconfigured delegates to local settings, and the Control/Power sibling consumer is not qualified.", "Fresh mutation ownership and partial recovery are not qualified; a documented local preference remains a separate advanced research opportunity with startup-time and shutdown tradeoffs."]
    };

    private static TweakMetadata RestrictSleepStudyMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Excluded,
        Decision = ProductDecision.Excluded,
        Reversibility = Reversibility.NonReversible,
        Description = SleepStudyDescription,
        Evidence = ["The selected stored request was observed; current consumer, supported Windows scope and effective diagnostic behavior remain unqualified.", "Sleep Study is documented Modern Standby diagnostic reporting; that does not qualify this private suppression value or a performance benefit.", "Fresh mutation ownership and exact contextual recovery are not qualified; independently demonstrated diagnostic overhead remains a research opportunity."]
    };

    private static TweakMetadata RestrictBackgroundAppsMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Excluded,
        Decision = ProductDecision.Excluded,
        Reversibility = Reversibility.NonReversible,
        Description = BackgroundAppsDescription,
        Evidence = ["The two selected stored user requests were observed; current consumer, user/view context and effective app activity remain unqualified.", "Documented per-app background permissions and the device-policy default have different scopes; this private preference pair is not qualified by either mechanism.", "Fresh mutation ownership and partial recovery are not qualified; reduced supported-app wakeups remain a workload-dependent research opportunity."]
    };

    private static TweakMetadata RestrictMaintenanceMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Excluded,
        Decision = ProductDecision.Excluded,
        Reversibility = Reversibility.NonReversible,
        Description = MaintenanceDescription,
        Evidence = ["The selected stored suppression request was observed; its current consumer, supported Windows scope and effective scheduling remain unqualified.", "Documented maintenance task scheduling is distinct from this private scalar; delaying reliability or security work is a conditional tradeoff.", "Fresh mutation ownership and exact contextual recovery are not qualified; competing-work reduction remains a workload-dependent research opportunity."]
    };

    /// <summary>
    /// The CEIP evidence separates the preference from the policy, so this bundle's two values are
    /// not treated as one owner.
    /// </summary>
    private static TweakMetadata RestrictCeipMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Excluded,
        Decision = ProductDecision.Excluded,
        Reversibility = Reversibility.NonReversible,
        Description = CeipDescription,
        Evidence = ["Microsoft documents a computer-wide CEIP preference and a separate overriding policy; these two resources are not interchangeable owners.", "The documented ADMX policy transport is distinct from direct two-value Registry mutation; current encoding, edition and management scope of this bundle remain unqualified.", "Fresh mutation ownership and partial contextual recovery are not qualified; selected historical material remains readable without restore writes."]
    };

    private static TweakMetadata RestrictOnlineTipsMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Excluded,
        Decision = ProductDecision.Excluded,
        Reversibility = Reversibility.NonReversible,
        Description = OnlineTipsDescription,
        Evidence = ["Microsoft documents machine-scoped Settings tips/help retrieval and a separate user-scoped Security and Maintenance icon policy; this historical machine bundle does not qualify both consumers.", "AllowOnlineTips DWORD 0 is a supported Settings-only research opportunity; the selected HideSCAHealth machine request does not prove user policy or effective icon behavior.", "Fresh mutation ownership and exact contextual recovery are not qualified; selected historical two-value material remains readable without restore writes."]
    };

    /// <summary>
    /// Exactly three ids qualify. RollbackAsync uses this to route all three to one shared
    /// limitation branch.
    /// </summary>
    private static bool IsMachineConsentCandidate(string id) =>
        id == MachineLocationId
        || id == MachineAppDiagnosticsId
        || id == MachineNotificationAccessId;

    /// <summary>
    /// Returns the ConsentStore key path for each of the three machine-consent ids. The path
    /// carries no hive. Any other id throws ArgumentException, so a caller should only pass ids
    /// that IsMachineConsentCandidate accepts.
    /// </summary>
    private static string MachineConsentPath(string id) => id switch
    {
        MachineLocationId => @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location",
        MachineAppDiagnosticsId => @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\appDiagnostics",
        MachineNotificationAccessId => @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\userNotificationListener",
        _ => throw new ArgumentException("The machine-consent identity is not selected.", nameof(id))
    };
}
