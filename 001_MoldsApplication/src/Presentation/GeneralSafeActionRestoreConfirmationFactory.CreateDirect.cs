/*
 * Builds the confirmation contract shown before restoring a saved General Safe Action backup.
 * CreateDirect checks its arguments and calls RequireAdapterKeywordReceipt, then tests the tweak
 * identity and the backup against an ordered chain of recognizers. The first match delegates to
 * Create, and some matches then override only the confirm button label. When nothing matches, only
 * a schema 1 backup that passes GeneralSafeActionPolicy and names the same tweak gets a generic,
 * hand-built summary. Branch order decides the result, because an earlier match wins even if a
 * later branch would also accept the input.
 */
using System.IO;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gpu;
using Molds.Core.Power;
using Molds.Core.Privacy;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Returns the contract from the first branch whose test passes. It throws ArgumentException
    /// for blank strings or an empty transaction identity, and InvalidDataException for a
    /// non-canonical historical identity, an unsupported schema or a policy mismatch.
    /// </summary>
    public GeneralSafeActionRestoreConfirmationContract CreateDirect(
        string tweakId,
        string displayTitle,
        string currentState,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tweakId);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayTitle);
        ArgumentException.ThrowIfNullOrWhiteSpace(currentState);
        ArgumentNullException.ThrowIfNull(backup);
        // Guid is a value type, so the null checks above cannot catch a missing identity, and an
        // empty value has to be rejected explicitly.
        if (sourceTransactionId == Guid.Empty) throw new ArgumentException("The source transaction identity is required.", nameof(sourceTransactionId));

        // This call runs before every branch, so anything it throws stops all paths, including the
        // ones recognized right below.
        RequireAdapterKeywordReceipt(tweakId, backup);

        // Most of these tests look at the backup itself rather than the tweak identity. A backup
        // of a recognized kind therefore gets the default Create contract, whatever its tweakId
        // is, before any identity-specific branch is considered.
        if (NvidiaReceiptPresentationId(tweakId) is not null
            || IsExactRegistryRecipeBackup(backup)
            || IsNetworkAdapterKeywordBackup(backup)
            || IsNetworkAdapterKeywordSetBackup(backup)
            || IsNetworkAdapterBindingBackup(backup)
            || IsGpuDriverRegistryBackup(backup)
            || IsNvidiaEccBackup(backup)
            || IsApplicationUpdaterTaskBackup(backup)
            || IsServiceResidueKeysBackup(tweakId, backup)
            || IsTransportResetReceipt(tweakId, backup)
            || IsBcdBootElementBackup(backup))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (IsEdgeManualUpdatePresentation(tweakId))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (BravePreferencePresentationId(tweakId) is not null)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (BalancedBrowserPresentationId(tweakId) is not null)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (ChromeBackgroundPresentationId(tweakId) is not null)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (EdgeBackgroundPresentationId(tweakId) is not null)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (FirefoxPolicyPresentationId(tweakId) is not null)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        // This comparison ignores case, while the == and pattern checks further down are
        // case-sensitive ordinal. An identity that differs only in letter case can miss those
        // checks and fall through to later branches.
        if (tweakId.Equals("qol.disable-first-sign-in-animation-policy", StringComparison.OrdinalIgnoreCase))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        // These are catalog and definition lookups keyed by tweakId alone, so the backup's schema
        // and scope are not examined on this path.
        if (HistoricalBcdObservationId(tweakId) is not null
            || BcdBootBooleanDefinitions.Find(tweakId) is not null
            || CatalogRegistryRecipeDefinitions.Find(tweakId) is not null
            || CatalogTaskBundleDefinitions.Find(tweakId) is not null)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        // This runs only after every earlier branch has failed. If the reviewed lookup yields a
        // source identity that differs from tweakId under ordinal comparison, the saved identity
        // is treated as non-canonical and the restore is refused rather than passed to a later
        // branch.
        if (ReviewedHistoricalMachinePolicyPresentationId(tweakId) is { } historicalMachinePolicySource
            && tweakId != historicalMachinePolicySource)
        {
            throw new InvalidDataException("The saved selected device preference identity is not canonical.");
        }

        if (tweakId.Equals("qol.disable-aero-shake-policy", StringComparison.OrdinalIgnoreCase))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (tweakId.Equals("qol.disable-store-open-with-suggestions", StringComparison.OrdinalIgnoreCase))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (ReviewedAutoPlayPresentationId(tweakId) is not null)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        // Selected machine policy identities are accepted here only for schema 1 backups. With any
        // other schema they fall through, and a schema 2 backup can still reach the generic schema
        // 2 branch further down.
        if (backup.SchemaVersion == 1
            && IsSelectedMachinePolicyPresentation(tweakId))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (GoogleUpdaterStartupPresentationId(tweakId) is not null
            || AppUpdaterStartupReservations.IsStandalone(tweakId)
            || IsSelectedServiceStartupPresentation(tweakId)
            || ServiceStartupBundlePresentation(tweakId, backup) is not null
            || IsPerformancePlanPresentation(tweakId, backup))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (IsSelectedAppearancePreference(tweakId))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (IsExactAppearanceBundle(tweakId)
            || IsExactMachineSingletonPreference(tweakId))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (tweakId == NumLockStartupPreferenceId)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (tweakId == AccessibilityShortcutsPreferenceId)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (tweakId == AnimationsPreferenceId)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (IsPrivacyInputPreference(tweakId))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (tweakId == LongPathsCapabilityId)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (tweakId is PrivacyDeviceLocationId
            or PrivacyCrossDeviceId
            or PrivacyActivityFeedId
            or PrivacyTimelineSyncId
            or PrivacyFeedbackNotificationsId
            or PrivacyCeipPreferenceId
            or PrivacyRemoteAssistanceId
            or PrivacyDiagnosticDataId
            or PrivacyWerPolicyId
            or PrivacyDiagnosticDeviceNameId
            or PrivacyDiagnosticLimitsId
            or RecentlyAddedAppsPolicyId)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        // Mixing the or pattern with a trailing || gives the same membership test, so any one of
        // these exact, case-sensitive identities matches.
        if (tweakId is BasicHagsId
            or BasicGameModeOnId
            or TransparencyEffectsPreferenceId
            or MouseAccelerationId
            or BasicAutomaticUpdatesId
            or BasicGameModeOffId
            or MenuShowDelayId
            or AudioDuckingId
            or BasicOneDriveId
            or BasicWidgetsId
            or BasicStoreUpdatesId
            or BasicBackgroundPolicyId
            or PrivacyConsumerFeaturesId
            || tweakId is PrivacyCloudContentId)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (IsPrivacyUserPreferencePresentation(tweakId)
            || IsKnownApplicationAction(tweakId)
            || IsDirectStringConsent(tweakId)
            || tweakId == "qol.disable-screen-saver-user-policy"
            || tweakId.Equals("privacy.browser-privacy", StringComparison.OrdinalIgnoreCase))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        if (tweakId.Equals("privacy.disable-compatibility-telemetry", StringComparison.OrdinalIgnoreCase)
            || tweakId.Equals("privacy.disable-advanced-telemetry", StringComparison.OrdinalIgnoreCase))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup);
        }

        // The with expression copies the Create result and replaces only the label, so every other
        // field comes from Create.
        if (tweakId == "network.tcp-autotuning-normal")
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup) with
            {
                ConfirmButtonLabel = "Restore saved TCP levels"
            };
        }

        // Each NVIDIA base profile identity needs the backup's TweakId to match exactly and a
        // "scope" metadata entry that fits its schema. For example, nvidia.v3-base-profile-gsync
        // with SchemaVersion 2 and scope nvidia-v3-base-profile-v2 matches here. With
        // SchemaVersion 2 and the v1 scope it fails this check, skips the schema-1-only checks
        // below and ends at the "Restore exact preference state" branch.
        if (backup.TweakId == tweakId
            && backup.Metadata.TryGetValue("scope", out var nvidiaScope)
            && ((tweakId is "nvidia.v3-base-profile-gsync"
                or "nvidia.v3-base-profile-competitive"
                 && ((backup.SchemaVersion == 1
                      && nvidiaScope == "nvidia-v3-base-profile-v1")
                     || (backup.SchemaVersion == 2
                         && nvidiaScope == "nvidia-v3-base-profile-v2")))
                || (tweakId == "nvidia.drs.maximum-profile"
                    && ((backup.SchemaVersion == 2
                         && nvidiaScope == "nvidia-maximum-profile-v2")
                        || (backup.SchemaVersion == 1
                            && nvidiaScope == NvidiaBaseProfileSettingDefinitions.LegacyMaximumV1.Scope)))))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup) with
            {
                ConfirmButtonLabel = "Restore saved Base Profile settings"
            };
        }

        // Per-setting NVIDIA definitions accept only schema 1 backups whose TweakId matches and
        // whose "scope" metadata equals the definition's Scope. A missing scope key is enough to
        // skip this branch.
        var definition = NvidiaBaseProfileSettingDefinitions.Find(tweakId);
        if (definition is not null
            && backup.SchemaVersion == 1
            && backup.TweakId == tweakId
            && backup.Metadata.TryGetValue("scope", out var scopedBackup)
            && scopedBackup == definition.Scope)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup) with
            {
                ConfirmButtonLabel = "Restore saved Base Profile settings"
            };
        }

        // Power index definitions use the same schema 1, TweakId and scope rule as the NVIDIA
        // settings above, with a label specific to AC index restores.
        var powerDefinition = SelectedPowerIndexDefinitions.Find(tweakId);
        if (powerDefinition is not null
            && backup.SchemaVersion == 1
            && backup.TweakId == tweakId
            && backup.Metadata.TryGetValue("scope", out var powerBackupScope)
            && powerBackupScope == powerDefinition.Scope)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup) with
            {
                ConfirmButtonLabel = "Restore exact AC index"
            };
        }

        // Any schema 2 backup not caught earlier lands here. This branch does not check
        // GeneralSafeActionPolicy or whether the backup's TweakId matches.
        if (backup.SchemaVersion == 2)
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup) with
            {
                ConfirmButtonLabel = "Restore exact preference state"
            };
        }

        // From here on only schema 1 remains, so a value such as 0 or 3 is rejected.
        if (backup.SchemaVersion != 1)
        {
            throw new InvalidDataException("The General Safe Action backup schema is unsupported.");
        }

        // Unlike the earlier exact TweakId checks, this comparison ignores case. It is the last
        // gate before the tweak-specific and generic schema 1 contracts.
        if (!GeneralSafeActionPolicy.IsAllowed(tweakId)
            || !string.Equals(tweakId, backup.TweakId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The saved backup does not match an audited General Safe Action.");
        }

        // Both identities share the Create path, and the ternary then chooses the label: the
        // drag-window identity gets the arrangement wording, and clipboard history gets the policy
        // wording.
        if (tweakId.Equals(PrivacyClipboardHistoryId, StringComparison.OrdinalIgnoreCase)
            || tweakId.Equals("qol.disable-drag-window-arrangement", StringComparison.OrdinalIgnoreCase))
        {
            return Create(tweakId, displayTitle, currentState, sourceTransactionId, backup) with
            {
                ConfirmButtonLabel = tweakId.Equals("qol.disable-drag-window-arrangement", StringComparison.OrdinalIgnoreCase)
                    ? "Restore arrangement preference"
                    : "Restore policy configuration"
            };
        }

        // This fallback contract is built by hand instead of through Create. The capture time is
        // converted from UTC to local time for both labels, and the "N" format prints the
        // transaction identity as 32 hexadecimal digits with no hyphens.
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = tweakId,
            Title = $"Restore {displayTitle}",
            Description = "Review saved transaction material before any recovery request. This generic summary does not establish original values, completeness or recovery eligibility.",
            CurrentState = currentState,
            SavedPreviousState = $"Saved transaction material recorded {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}; original values and recovery eligibility are not certified by this summary.",
            SourceLabel = $"Transaction {sourceTransactionId:N} · backup captured {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            ScopeLabel = "Saved transaction material only · handler validation required",
            RestoreBoundaryLabel = "This generic summary supplies no recovery authority. The responsible handler must validate saved material, current state, ownership and recovery requirements. Original completeness and any recovery or preservation result are not certified by this summary.",
            ConfirmButtonLabel = "Review recovery request"
        };
        // Validate runs on this hand-built contract before it is returned. The branches above
        // return the Create result, or a with-copy of it, without calling Validate here.
        contract.Validate();
        return contract;
    }
}
