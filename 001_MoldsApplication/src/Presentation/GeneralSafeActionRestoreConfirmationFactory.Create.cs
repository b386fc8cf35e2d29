/*
 * Builds the confirmation contract shown before a saved backup is restored for one tweak, after
 * checking that the backup belongs to the named transaction and tweak. Argument checks come first.
 * Next come per-tweak origin comparisons that throw InvalidDataException when saved origin data
 * names a different transaction. Then a policy gate requires an allowed tweak whose id matches the
 * backup's own id. A fixed sequence of specialized builders follows, selected by backup shape, by
 * catalog lookups on the id or by id tests, and the first one that applies returns its contract.
 * When none applies, a generic contract is assembled from texts chosen by tweak id and schema
 * version, validated and returned.
 */
using System.IO;
using System.Text.Json;
using Molds.Core.Branding;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Power;
using Molds.Core.Privacy;
using Molds.Core.Recovery;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// The method either throws or returns a contract. Two kinds of comparison are used on tweakId.
    /// The policy match against backup.TweakId ignores case, but many id tests further down are
    /// ordinal. So a differently cased id can pass the gate and still miss an id-specific branch,
    /// ending up with generic texts.
    /// </summary>
    public GeneralSafeActionRestoreConfirmationContract Create(
        string tweakId,
        string displayTitle,
        string currentState,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        // ThrowIfNullOrWhiteSpace rejects null as well as empty or whitespace-only text, so every
        // later string comparison and interpolation works on real characters.
        ArgumentException.ThrowIfNullOrWhiteSpace(tweakId);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayTitle);
        // currentState is copied into the generic contract's CurrentState and passed to most
        // builders, so rejecting blank text here means none of them receive it blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(currentState);
        // Every step below dereferences backup (SchemaVersion, Metadata, PayloadJson, TweakId,
        // CapturedAtUtc), so null is refused before any of them runs.
        ArgumentNullException.ThrowIfNull(backup);
        // The default Guid is refused, so each origin comparison below and the transaction printed
        // in SourceLabel refer to an identity the caller actually supplied.
        if (sourceTransactionId == Guid.Empty)
        {
            throw new ArgumentException("The source transaction identity is required.", nameof(sourceTransactionId));
        }

        // ValidateBackupSchema runs before any tweak-specific check. Whatever it rejects stops the
        // method before the Metadata and PayloadJson reads below.
        ValidateBackupSchema(tweakId, backup);
        // Mouse-acceleration backups at schema version 2 must name this same transaction under the
        // mouse-origin-transaction metadata key. Guid.ParseExact with format D accepts only the
        // hyphenated 8-4-4-4-12 digit form and throws FormatException otherwise, so a malformed
        // saved value fails instead of being compared. Because && short-circuits, the metadata is
        // read only for this id at version 2; other versions skip the check.
        if (string.Equals(tweakId, MouseAccelerationId, StringComparison.Ordinal)
            && backup.SchemaVersion == 2
            && Guid.ParseExact(backup.Metadata["mouse-origin-transaction"], "D") != sourceTransactionId)
        {
            // This check throws before the policy gate, so an origin mismatch is reported even for
            // a backup that would otherwise qualify.
            throw new InvalidDataException("The saved mouse origin differs from the source transaction.");
        }

        // For the selected service-startup ids, the origin is compared only when HasSingleMetadata
        // returns true and yields serviceOrigin. When it returns false the check is skipped
        // instead of failing. For those ids, the generic SavedPreviousState later reports the
        // historical origin as unavailable.
        if (IsSelectedServiceStartupPresentation(tweakId)
            && HasSingleMetadata(backup, "serviceOriginTransaction", out var serviceOrigin)
            && Guid.ParseExact(serviceOrigin, "D") != sourceTransactionId)
        {
            throw new InvalidDataException("The saved service-start origin differs from the source transaction.");
        }

        // This id is matched case-insensitively, unlike the ordinal tests around it. Read returns
        // a nullable tuple whose second item holds the saved transaction. A null result skips the
        // comparison, and the generic SavedPreviousState later appends the "execution observations
        // unavailable" suffix for this id.
        if (string.Equals(tweakId, "privacy.disable-compatibility-telemetry", StringComparison.OrdinalIgnoreCase))
        {
            var orderedExecutionOrigin = CompatibilityTelemetryExecutionContext.Read(backup);
            if (orderedExecutionOrigin is not null
                && orderedExecutionOrigin.Value.Item2 != sourceTransactionId)
            {
                throw new InvalidDataException("The saved execution origin differs from the source transaction.");
            }
        }

        // TCP auto-tuning is the one id here where a missing origin fails. Any schema other than 2
        // throws, as does a payload TryReadTcpOrigin cannot read, or a different GUID. Trace:
        // schema 1 throws without touching PayloadJson. At schema 2, a failed read throws before
        // tcpOrigin is compared. A readable origin equal to sourceTransactionId passes. The ||
        // chain stops at the first true operand.
        if (string.Equals(tweakId, "network.tcp-autotuning-normal", StringComparison.Ordinal)
            && (backup.SchemaVersion != 2
                || !TryReadTcpOrigin(backup.PayloadJson, out var tcpOrigin)
                || tcpOrigin != sourceTransactionId))
        {
            throw new InvalidDataException("The saved TCP auto-tuning original is not a qualified repair of the source transaction.");
        }

        // This gate sits after the origin checks and before any builder. The id must be allowed by
        // GeneralSafeActionPolicy and must equal the backup's own TweakId ignoring case. A backup
        // saved as "privacy.x" therefore passes for "Privacy.X" but fails for any other id. This
        // keeps one tweak's backup from being presented under another tweak's confirmation.
        if (!GeneralSafeActionPolicy.IsAllowed(tweakId)
            || !string.Equals(tweakId, backup.TweakId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The saved backup does not match an audited General Safe Action.");
        }

        // From here on, the first branch that matches returns, so the order decides which builder
        // wins when more than one test would hold. Transport-reset receipts are tested first,
        // using both the id and the backup.
        if (IsTransportResetReceipt(tweakId, backup))
        {
            return CreateTransportResetConfirmation(
                tweakId,
                displayTitle,
                currentState,
                sourceTransactionId,
                backup);
        }

        // This test and the next several look only at the backup, not at tweakId. A backup with a
        // recognized shape is therefore presented by its shape-specific builder even when its id
        // also appears in a catalog consulted further down.
        if (IsExactRegistryRecipeBackup(backup))
        {
            return CreateExactRegistryRecipeConfirmation(
                tweakId,
                displayTitle,
                currentState,
                sourceTransactionId,
                backup);
        }

        // The boot-element builder is not given displayTitle; it receives only the id, current
        // state, transaction and backup.
        if (IsBcdBootElementBackup(backup))
        {
            return CreateBcdBootElementConfirmation(tweakId, currentState, sourceTransactionId, backup);
        }

        // The single-keyword test comes before the keyword-set test, so a backup satisfying both
        // is presented as a single keyword.
        if (IsNetworkAdapterKeywordBackup(backup))
        {
            return CreateNetworkAdapterKeywordConfirmation(
                tweakId,
                displayTitle,
                currentState,
                sourceTransactionId,
                backup);
        }

        if (IsNetworkAdapterKeywordSetBackup(backup))
        {
            return CreateNetworkAdapterKeywordSetConfirmation(
                tweakId,
                displayTitle,
                currentState,
                sourceTransactionId,
                backup);
        }

        // The binding, GPU driver Registry and ECC tests follow in this fixed order, each using
        // the backup alone and passing the full argument set to its builder.
        if (IsNetworkAdapterBindingBackup(backup))
        {
            return CreateNetworkAdapterBindingConfirmation(
                tweakId,
                displayTitle,
                currentState,
                sourceTransactionId,
                backup);
        }

        if (IsGpuDriverRegistryBackup(backup))
        {
            return CreateGpuDriverRegistryConfirmation(
                tweakId,
                displayTitle,
                currentState,
                sourceTransactionId,
                backup);
        }

        if (IsNvidiaEccBackup(backup))
        {
            return CreateNvidiaEccConfirmation(
                tweakId,
                displayTitle,
                currentState,
                sourceTransactionId,
                backup);
        }

        // Service-residue detection uses tweakId as well as the backup, yet its builder receives
        // no tweakId.
        if (IsServiceResidueKeysBackup(tweakId, backup))
        {
            return CreateServiceResidueKeysConfirmation(
                displayTitle,
                currentState,
                sourceTransactionId,
                backup);
        }

        // The updater-task test is the last shape-only test; everything after it is selected by
        // the tweak id.
        if (IsApplicationUpdaterTaskBackup(backup))
        {
            return CreateApplicationUpdaterTaskConfirmation(
                tweakId,
                displayTitle,
                currentState,
                sourceTransactionId,
                backup);
        }

        // Find returns null for an id the catalog does not define, and only a non-null definition
        // is passed on. The builder receives the definition in place of tweakId and displayTitle.
        var privacyRegistryRecipe = CatalogRegistryRecipeDefinitions.Find(tweakId);
        if (privacyRegistryRecipe is not null)
        {
            return CreateCatalogRegistryRecipeConfirmation(
                privacyRegistryRecipe,
                currentState,
                sourceTransactionId,
                backup);
        }

        // The task-bundle catalog is consulted only when the registry-recipe catalog has no entry
        // for the id.
        var privacyTaskBundle = CatalogTaskBundleDefinitions.Find(tweakId);
        if (privacyTaskBundle is not null)
        {
            return CreateCatalogTaskBundleConfirmation(
                privacyTaskBundle,
                currentState,
                sourceTransactionId,
                backup);
        }

        // This is an id-only test; its builder receives neither displayTitle nor currentState.
        if (NvidiaReceiptPresentationId(tweakId) is not null)
        {
            return CreateNvidiaReceiptConfirmation(tweakId, sourceTransactionId, backup);
        }

        // A boolean BCD definition is used only with schema version 2 backups. A defined id saved
        // at another version falls through to the historical BCD observation check and the later
        // branches, possibly reaching the generic contract.
        var bcdBootBoolean = BcdBootBooleanDefinitions.Find(tweakId);
        if (bcdBootBoolean is not null && backup.SchemaVersion == 2)
        {
            return CreateBcdBootBooleanConfirmation(
                bcdBootBoolean,
                currentState,
                sourceTransactionId,
                backup);
        }

        // Ids recognized as historical BCD observations get their own builder, with no title or
        // current state passed.
        if (HistoricalBcdObservationId(tweakId) is not null)
        {
            return CreateHistoricalBcdObservationConfirmation(
                tweakId,
                sourceTransactionId,
                backup);
        }

        // This is another id-only test whose builder takes just the id, transaction and backup.
        if (GoogleUpdaterStartupPresentationId(tweakId) is not null)
        {
            return CreateGoogleUpdaterStartupConfirmation(
                tweakId,
                sourceTransactionId,
                backup);
        }

        // ServiceStartupBundlePresentation uses both the id and the backup, and a null result
        // means no bundle applies. A non-null result replaces tweakId, displayTitle and
        // currentState as the builder's input.
        var serviceBundle = ServiceStartupBundlePresentation(tweakId, backup);
        if (serviceBundle is not null)
        {
            return CreateServiceStartupBundleConfirmation(serviceBundle, sourceTransactionId, backup);
        }

        // This is the last specialized branch; only the transaction and backup reach the
        // performance-plan builder.
        if (IsPerformancePlanPresentation(tweakId, backup))
        {
            return CreatePerformancePlanConfirmation(sourceTransactionId, backup);
        }

        // Generic path. FormatSavedPreviousState renders the saved payload and sets
        // savedMaterialOnly. The flag decides ScopeLabel for any id, and when true GetScopeLabel
        // is never called. It also selects the fallback Description, the fallback
        // RestoreBoundaryLabel and the "Review recovery request" button, but only when no
        // id-specific branch in those chains matched first.
        var savedPreviousState = FormatSavedPreviousState(
            tweakId,
            backup.PayloadJson,
            out var savedMaterialOnly);
        // Description, RestoreBoundaryLabel and ConfirmButtonLabel are conditional chains read top
        // to bottom, so the first id test that holds picks the text. SavedPreviousState instead
        // appends independent suffixes, each empty when its test fails, so several can stack.
        // Schema version 2 usually selects saved-context wording and any other version the
        // historical wording. For the machine-policy, windowed-game and consent ids,
        // HistoricalReceiptPolicy.IsUnbound chooses between restoring against the current context
        // and refusing context-bound recovery.
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = tweakId,
            Title = $"Restore {displayTitle}",
            Description = string.Equals(tweakId, AppearanceDarkModeId, StringComparison.Ordinal)
                ? "Review both saved Windows app and system theme preferences. Individual apps, rendered effects and theme files remain separate."
                : string.Equals(tweakId, AppearanceNotificationCenterId, StringComparison.Ordinal)
                ? "Review the saved current-user and device Notification Center policies. Effective calendar behavior and toast delivery remain separate; a restart is required for effect."
                : string.Equals(tweakId, PowerThrottlingPreferenceId, StringComparison.Ordinal)
                ? "Review the saved global Power Throttling policy value. Effective process/thread QoS, thermals and performance remain separate."
                : string.Equals(tweakId, SettingsOnlineTipsPreferenceId, StringComparison.Ordinal)
                ? "Review the saved Settings online tips policy value. Effective content retrieval, management policy and performance remain separate; security and maintenance icons are unchanged."
                : string.Equals(tweakId, "privacy.disable-compatibility-telemetry", StringComparison.OrdinalIgnoreCase)
                ? "Review saved configuration and task-definition coverage before restoring selected telemetry controls."
                : PrivacyCeipPreferenceId.Equals(tweakId, StringComparison.Ordinal)
                ? "Review the saved normal CEIP preference. Active policy, effective participation and earlier collected data remain separate."
                : PrivacyDiagnosticDataId.Equals(tweakId, StringComparison.Ordinal)
                ? "Review the exact saved diagnostic-data policy representation. Effective collection, earlier uploads and third-party analytics are outside this restore."
                : PrivacyWerPolicyId.Equals(tweakId, StringComparison.Ordinal)
                ? "Review the exact saved WER device policy. External policies, missed reports, independent dumps and effective reporting remain separate."
                : PrivacyDiagnosticDeviceNameId.Equals(tweakId, StringComparison.Ordinal)
                ? "Review the exact saved device-name diagnostic-data policy. Earlier diagnostic data and effective uploads remain outside this restore."
                : PrivacyDiagnosticLimitsId.Equals(tweakId, StringComparison.Ordinal)
                ? "Review both exact saved diagnostic collection limits. Existing logs, dumps and effective collection remain outside this restore."
                : string.Equals(tweakId, RecentlyAddedAppsPolicyId, StringComparison.Ordinal)
                ? "Review the saved device Recently added apps policy. Installed applications, rendered Start contents and other Start policies remain separate; Explorer restart or reboot may be required."
                : string.Equals(tweakId, NumLockStartupPreferenceId, StringComparison.Ordinal)
                ? "Review the saved current-user and sign-in-screen Windows NumLock configuration. Firmware, BIOS, Fast Startup and the physical keyboard indicator remain separate."
                : string.Equals(tweakId, AccessibilityShortcutsPreferenceId, StringComparison.Ordinal)
                ? "Review the seven saved Sticky Keys, Filter Keys and Toggle Keys settings. Current Windows settings, separate persisted settings and recovery after a partial operation require fresh checks."
                : string.Equals(tweakId, AnimationsPreferenceId, StringComparison.Ordinal)
                ? "Review the three saved Windows animation settings. Current Windows settings, separate persisted settings and recovery after a partial operation require fresh checks."
                : string.Equals(tweakId, "qol.disable-drag-window-arrangement", StringComparison.Ordinal)
                ? "Review the saved automatic drag arrangement preference and recorded user/session observations. Window positions and other Snap features remain separate."
                : IsEdgeManualUpdatePresentation(tweakId)
                ? "Review the saved Edge Update channel-default policy only. Per-channel overrides, update delivery and installed versions remain separate."
                : BravePreferencePresentationId(tweakId) is not null
                ? "Review the selected saved Brave policy configuration only. Browser processes, accounts, content and earlier feature activity remain separate."
                : BalancedBrowserPresentationId(tweakId) is not null
                ? $"Review both independent saved {BalancedBrowserSelection(tweakId).BrowserName} policy values. Effective savings, reloaded tabs and earlier site work remain separate."
                : ChromeBackgroundPresentationId(tweakId) is not null
                ? $"Review the saved {ChromeBackgroundLabel(tweakId)} only. Browser processes, timer execution, files and earlier site work remain separate."
                : EdgeBackgroundPresentationId(tweakId) is not null
                ? $"Review the saved {EdgeBackgroundLabel(tweakId)} only. Browser processes, profiles, other policies and earlier session behavior remain separate."
                : FirefoxPolicyPresentationId(tweakId) is not null
                ? $"Review the saved {FirefoxPolicyLabel(tweakId)} only. Installed builds, completed downloads, other policies, agent tasks and profiles remain separate."
                : string.Equals(tweakId, "qol.disable-first-sign-in-animation-policy", StringComparison.Ordinal)
                ? "Review the saved device first-sign-in policy only. Completed sign-ins, setup prompts and effective policy behavior remain separate."
                : IsDirectStringConsent(tweakId)
                ? "Review the exact saved current-user consent preference. Effective access, data, accounts, content and earlier sharing are outside this restore."
                : PrivacyActivityFeedId.Equals(tweakId, StringComparison.Ordinal)
                    || PrivacyTimelineSyncId.Equals(tweakId, StringComparison.Ordinal)
                ? "Review the exact saved activity policy values. Effective publishing, existing history and activity that was not recorded are outside this restore."
                : PrivacyFeedbackNotificationsId.Equals(tweakId, StringComparison.Ordinal)
                ? "Review the saved feedback-notification policy. Feedback Hub installation, effective delivery and earlier feedback are outside this restore."
                : PrivacyRemoteAssistanceId.Equals(tweakId, StringComparison.Ordinal)
                ? "Review both saved Remote Assistance policy values. Ended sessions and effective session behavior are outside this restore."
                : string.Equals(tweakId, PrivacyDeviceLocationId, StringComparison.OrdinalIgnoreCase)
                ? "Review the saved device location policy. Location data, services, sensors, radios and effective location access are outside this restore."
                : string.Equals(tweakId, PrivacyCrossDeviceId, StringComparison.OrdinalIgnoreCase)
                ? "Review all three saved cross-device policy values. Phone relinking, clipboard contents and effective feature behavior are outside this restore."
                : string.Equals(tweakId, PrivacyClipboardHistoryId, StringComparison.OrdinalIgnoreCase)
                ? "Review the live clipboard-history policy and its exact saved configuration before restoring it. Clipboard contents and effective app state are outside this restore."
                : IsSelectedServiceStartupPresentation(tweakId)
                ? "Review the saved startup configuration; running state and effective service behavior are outside this restore."
                : savedMaterialOnly
                ? "Review saved transaction material. The responsible handler must validate its meaning, current ownership and recovery requirements before any operation."
                : "Review the live Windows state and the exact saved state before MOLDS performs any restore write.",
            CurrentState = currentState,
            SavedPreviousState = savedPreviousState
                + (IsExactAppearanceBundle(tweakId)
                    ? ExactAppearanceBundleContextDisclosure(backup)
                    : string.Empty)
                + (IsExactMachineSingletonPreference(tweakId)
                    ? MachineSingletonOriginalContextDisclosure(backup)
                    : string.Empty)
                + (string.Equals(tweakId, NumLockStartupPreferenceId, StringComparison.Ordinal)
                    ? NumLockOriginalContextDisclosure(backup)
                    : string.Empty)
                + (string.Equals(tweakId, AccessibilityShortcutsPreferenceId, StringComparison.Ordinal)
                    ? AccessibilityOriginalDisclosure
                    : string.Empty)
                + (string.Equals(tweakId, AnimationsPreferenceId, StringComparison.Ordinal)
                    ? AnimationsOriginalDisclosure
                    : string.Empty)
                + (string.Equals(tweakId, "qol.disable-drag-window-arrangement", StringComparison.Ordinal)
                    ? WindowArrangementOriginalDisclosure
                    : string.Empty)
                + (string.Equals(tweakId, "qol.disable-first-sign-in-animation-policy", StringComparison.Ordinal)
                    ? FirstSignInOriginalDisclosure
                    : string.Empty)
                + (string.Equals(tweakId, TransparencyEffectsPreferenceId, StringComparison.Ordinal)
                    ? backup.SchemaVersion == 2
                        ? " Restore uses the saved account and Registry view; visible effects and performance are separate."
                        : " Historical original: account/session/view context was not acquired; automatic recovery is unavailable."
                    : string.Empty)
                + (string.Equals(tweakId, BasicGameModeOnId, StringComparison.Ordinal)
                    ? backup.SchemaVersion == 2
                        ? " Restore uses the saved account and Registry view; runtime game scheduling and performance are separate."
                        : " Historical original: account/session/view context was not acquired; automatic recovery is unavailable."
                    : string.Empty)
                + (IsPrivacyInputPreference(tweakId)
                    ? backup.SchemaVersion == 2
                        ? string.Equals(tweakId, "molds.privacy.disable-feedback-prompts", StringComparison.Ordinal)
                            ? " Restore uses the saved account and Registry view; effective prompting and earlier feedback are separate."
                            : string.Equals(tweakId, "molds.privacy.disable-tailored", StringComparison.Ordinal)
                                ? " Restore uses the saved account and Registry view; effective recommendations and past personalization are separate."
                                : " Restore uses the saved account and Registry view; effective collection and trained data are separate."
                        : " Historical original: account/session/view context was not acquired; automatic recovery is unavailable."
                    : string.Empty)
                + (IsSelectedAppearancePreference(tweakId)
                    ? backup.SchemaVersion == 2
                        ? ReviewedAutoPlayPresentationId(tweakId) is null
                            ? " Restore uses the saved account and Registry view; visible shell behavior is not verified."
                            : " Restore uses the saved account and Registry view; effective media behavior is not verified."
                        : " Historical original: account/session/view context was not acquired; automatic recovery is unavailable."
                    : string.Empty)
                + (IsPrivacyUserPreferencePresentation(tweakId)
                    ? backup.SchemaVersion == 2
                        ? PrivacyUserPreferenceRestoreBoundary(tweakId)
                        : " Historical original: account/session/view context was not acquired; automatic recovery is unavailable."
                    : string.Empty)
                + (IsSelectedServiceStartupPresentation(tweakId)
                    ? HasSingleMetadata(backup, "serviceOriginTransaction", out _)
                        ? " · saved context observations do not certify physical identity or recovery eligibility"
                        : " · historical transaction origin unavailable; no ownership or recovery permission is inferred"
                    : string.Empty)
                + (string.Equals(tweakId, "privacy.disable-compatibility-telemetry", StringComparison.OrdinalIgnoreCase)
                    ? CompatibilityTelemetryExecutionContext.Read(backup) is null
                        ? " · execution observations unavailable"
                        : " · execution observations saved; physical identity not certified"
                    : string.Empty)
                + (FirefoxPolicyPresentationId(tweakId) is not null
                    || EdgeBackgroundPresentationId(tweakId) is not null
                    || ChromeBackgroundPresentationId(tweakId) is not null
                    || BalancedBrowserPresentationId(tweakId) is not null
                    || BravePreferencePresentationId(tweakId) is not null
                    || IsEdgeManualUpdatePresentation(tweakId)
                    ? $" Saved device/account/Registry observations are checked again before recovery; {(IsEdgeManualUpdatePresentation(tweakId) ? "Edge" : BravePreferencePresentationId(tweakId) is not null ? "Brave" : BalancedBrowserPresentationId(tweakId) is not null ? BalancedBrowserSelection(tweakId).BrowserName : ChromeBackgroundPresentationId(tweakId) is not null ? "Chrome" : EdgeBackgroundPresentationId(tweakId) is not null ? "Edge" : "Firefox")} installation is not required to restore the saved policy."
                    : string.Empty)
                + (IsSelectedMachinePolicyPresentation(tweakId)
                    ? backup.SchemaVersion == 2
                        ? " · machine/account/Registry observations saved; physical identity not certified"
                        : HistoricalReceiptPolicy.IsUnbound(backup)
                            ? " · historical machine/account/Registry context unavailable; restored against this PC's current machine context"
                            : " · historical machine/account/Registry context unavailable; context-bound recovery not authorized"
                    : string.Empty)
                + (string.Equals(tweakId, "gaming.enable-windowed-game-optimizations", StringComparison.Ordinal)
                    ? backup.SchemaVersion == 2
                        ? " · account/session/view observations saved; physical identity not certified"
                        : HistoricalReceiptPolicy.IsUnbound(backup)
                            ? " · historical account/session/view unavailable; restored for the signed-in account running MOLDS"
                            : " · historical account/session/view unavailable; context-bound recovery not authorized"
                    : string.Empty)
                + (string.Equals(tweakId, "privacy.browser-privacy", StringComparison.OrdinalIgnoreCase)
                    ? BrowserOriginalBindingDisclosure(backup)
                    : string.Empty)
                + (IsDirectStringConsent(tweakId)
                    ? backup.SchemaVersion == 2
                        ? " · account/session/view observations saved; physical identity not certified"
                        : HistoricalReceiptPolicy.IsUnbound(backup)
                            ? " · historical account/session/view unavailable; restored for the signed-in account running MOLDS"
                            : " · historical account/session/view unavailable; context-bound recovery not authorized"
                    : string.Empty),
            ScopeLabel = savedMaterialOnly
                ? "Saved transaction material only · handler validation required"
                : MoldsBrandDisplay.Sanitize(GetScopeLabel(tweakId, backup.PayloadJson)),
            SourceLabel = $"Transaction {sourceTransactionId:N} · backup captured {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = IsEdgeManualUpdatePresentation(tweakId)
                ? EdgeManualUpdateRestoreBoundary
                : BravePreferencePresentationId(tweakId) is not null
                ? BravePreferenceRestoreBoundary
                : BalancedBrowserPresentationId(tweakId) is not null
                ? BalancedBrowserRestoreBoundary
                : ChromeBackgroundPresentationId(tweakId) is not null
                ? ChromeBackgroundRestoreBoundary
                : EdgeBackgroundPresentationId(tweakId) is not null
                ? EdgeBackgroundRestoreBoundary
                : FirefoxPolicyPresentationId(tweakId) is not null
                ? "Restore covers only the saved policy value, type and container absence. Current ownership and empty-container checks remain required. Firefox installation is not required for Restore; browser behavior, profiles, updates and earlier diagnostic data are not restored or verified."
                : string.Equals(tweakId, AppearanceDarkModeId, StringComparison.Ordinal)
                ? "Only the two selected saved theme preferences are considered. Acquired account and Registry-view observations and current ownership are checked before a write; missing historical context grants no recovery authority. Already-original state needs no write and newer external state is preserved. Theme files, accent colors, transparency and application-specific themes are outside this restore; visible behavior is not verified."
                : string.Equals(tweakId, "qol.disable-first-sign-in-animation-policy", StringComparison.Ordinal)
                ? "Only the selected saved device-policy value, type and absence are considered. Availability, policy management, current ownership and recovery require the existing fresh qualification checks; this summary grants no permission to write. Completed sign-ins, setup prompts and effective Windows behavior are not replayed or verified."
                : string.Equals(tweakId, AppearanceNotificationCenterId, StringComparison.Ordinal)
                ? "Only the two selected saved current-user and device policies are considered. Acquired account and Registry-view observations and current ownership are checked before a write; missing historical context grants no recovery authority. Already-original state needs no write and newer external state is preserved. Earlier notifications and messages are not recovered, toast delivery remains separate, and no restart occurs automatically."
                : string.Equals(tweakId, PowerThrottlingPreferenceId, StringComparison.Ordinal)
                ? "Only the selected saved global policy value is considered. Saved machine, execution-account and default Registry-view observations and current ownership are checked before a write; missing historical context grants no recovery authority. Already-original state needs no write, and newer external state is preserved. Container metadata, effective process/thread QoS and performance are outside this restore."
                : string.Equals(tweakId, SettingsOnlineTipsPreferenceId, StringComparison.Ordinal)
                ? "Only the selected saved AllowOnlineTips value is considered. Saved machine, execution-account and default Registry-view observations and current ownership are checked before a write; missing historical context grants no recovery authority. Already-original state needs no write, and newer external state is preserved. Container metadata, resultant GP/MDM precedence, earlier content and effective Settings content retrieval are outside this restore. Security and maintenance icons are unchanged."
                : string.Equals(tweakId, RecentlyAddedAppsPolicyId, StringComparison.Ordinal)
                ? "Only the selected saved device policy value, type and absence are considered. Already-original state needs no write, and newer external state is preserved. Installed apps, rendered Start lists, user or management policy and earlier menu contents are not recovered or verified. Explorer restart or reboot may be required; MOLDS performs neither automatically."
                : string.Equals(tweakId, NumLockStartupPreferenceId, StringComparison.Ordinal)
                ? "Only the saved current-user and sign-in-screen Registry values, types and absence are considered. The backend compares acquired context and current ownership before recovery; missing historical context grants no recovery authority. Already-original state needs no write, and newer external state is preserved. Firmware, BIOS, Fast Startup, startup behavior and the physical keyboard indicator are not restored or verified; no restart occurs automatically."
                : string.Equals(tweakId, AccessibilityShortcutsPreferenceId, StringComparison.Ordinal)
                ? "Only the seven saved flags and timings are considered. Already-original state needs no write; newer external or indeterminate state is preserved. Recovery after a partial operation depends on the current operation's verified changes. Separate persisted settings and user/session identity were not captured. Current Windows settings and recovery require fresh checks."
                : string.Equals(tweakId, AnimationsPreferenceId, StringComparison.Ordinal)
                ? "Only the three saved animation settings are considered. Already-original state needs no write; newer external or indeterminate state is preserved. Recovery after a partial operation depends on the current operation's verified changes. Separate persisted settings and user/session identity were not captured. Current Windows settings and recovery require fresh checks."
                : string.Equals(tweakId, "qol.disable-drag-window-arrangement", StringComparison.Ordinal)
                ? "Only the saved automatic drag arrangement preference is considered. Already-original state needs no write; newer external state is preserved. Recovery requires fresh user/session, current-state and ownership checks. Separate persisted settings, window positions and other Snap features are not restored or verified."
                : string.Equals(tweakId, "privacy.disable-compatibility-telemetry", StringComparison.OrdinalIgnoreCase)
                ? "Only selected saved configuration is considered. Saved execution observations are compared when present; older backups do not gain that binding. Tasks without a saved registration definition are not written or reported fully restored. A matching registration does not prove physical task identity or recover security, credentials or job history. Newer external state is preserved."
                : PrivacyCeipPreferenceId.Equals(tweakId, StringComparison.Ordinal)
                ? "Only the saved normal CEIP preference is restored. Already-original configuration needs no write; newer external state is preserved. Fresh active policy can prevent restore. Effective participation and earlier collected data are not recovered or verified."
                : PrivacyDiagnosticDataId.Equals(tweakId, StringComparison.Ordinal)
                ? "Only the saved AllowTelemetry policy representation is restored. Already-original configuration needs no write; newer external state, including a more restrictive value 0, is preserved. Effective collection, earlier uploads and third-party analytics are not recovered or verified."
                : PrivacyWerPolicyId.Equals(tweakId, StringComparison.Ordinal)
                ? "Only the saved WER device policy is restored. Already-original configuration needs no write; newer external state is preserved and an external Internet Communication policy can prevent restore. Missed reports, earlier queues, solution results, independent dumps and effective reporting are not recovered or verified."
                : PrivacyDiagnosticDeviceNameId.Equals(tweakId, StringComparison.Ordinal)
                ? "Only the saved device-name policy value is restored. Already-original configuration needs no write; newer external state is preserved. Earlier diagnostic data and effective uploads are not recovered or verified."
                : PrivacyDiagnosticLimitsId.Equals(tweakId, StringComparison.Ordinal)
                ? "Only the two saved diagnostic collection policy values are restored. Already-original configuration needs no write; newer external state is preserved. Existing logs, dumps and effective collection are not recovered or verified."
                : IsDirectStringConsent(tweakId)
                ? "Only the saved current-user consent preference is considered. Acquired account/session/view observations and current ownership are checked before a write; missing historical context grants no recovery authority. Already-original state needs no write; newer external state is preserved. Effective access, data, accounts, content and earlier sharing are not recovered or verified."
                : PrivacyActivityFeedId.Equals(tweakId, StringComparison.Ordinal)
                    || PrivacyTimelineSyncId.Equals(tweakId, StringComparison.Ordinal)
                    ? "Only the selected saved activity policy values are restored. Already-original configuration needs no write; newer external state is preserved. Existing history, missed activities and effective publishing are not recovered or verified."
                    : PrivacyFeedbackNotificationsId.Equals(tweakId, StringComparison.Ordinal)
                    ? "Only the saved feedback-notification policy is restored. Already-original configuration needs no write; newer external state is preserved. Package state, diagnostic-data level, effective delivery and earlier feedback remain separate."
                    : PrivacyRemoteAssistanceId.Equals(tweakId, StringComparison.Ordinal)
                    ? "Only the two saved Remote Assistance policy values are restored. Already-original configuration needs no write; newer external state is preserved. Ended sessions and effective session behavior are not recovered or verified; Remote Desktop and other remote-access tools are separate."
                    : string.Equals(tweakId, PrivacyDeviceLocationId, StringComparison.OrdinalIgnoreCase)
                    ? "Only the saved device location policy configuration is restored. Already-original configuration needs no write; newer external state is preserved. Location data, services, sensors, radios and effective location access are not recovered or verified."
                    : string.Equals(tweakId, PrivacyCrossDeviceId, StringComparison.OrdinalIgnoreCase)
                    ? "Only the three saved cross-device policy values are restored. Already-original configuration needs no write; newer external state is preserved. Phone relinking is not guaranteed; clipboard contents and effective feature behavior are not recovered or verified. No restart occurs automatically."
                    : string.Equals(tweakId, PrivacyClipboardHistoryId, StringComparison.OrdinalIgnoreCase)
                    ? "Only the saved policy configuration is restored. Already-original configuration needs no write; newer external state is preserved. Saved, pinned and cloud clipboard contents and effective app state are not recovered or verified."
                : IsSelectedServiceStartupPresentation(tweakId)
                ? SelectedServiceStartupRestoreBoundary(tweakId)
                : tweakId.StartsWith("apps.optimize-", StringComparison.OrdinalIgnoreCase)
                ? ApplicationRestoreBoundary(backup.PayloadJson)
                : string.Equals(tweakId, "privacy.browser-privacy", StringComparison.OrdinalIgnoreCase)
                ? "MOLDS re-checks the acquired machine, account, view and selected configuration for each owned browser module. Missing historical binding does not authorize a recovery write. Newer external values or child keys are preserved; metadata outside the saved selection is not claimed recovered."
                : IsGroupedPrivacyAction(tweakId)
                ? "MOLDS re-checks every owned privacy module after confirmation. A module is restored only when its live value still matches the state applied by this transaction. Already-restored modules require no write, and newer external changes are preserved independently."
                : savedMaterialOnly
                ? "This generic summary supplies no recovery authority. The responsible handler must validate saved material, current state, ownership and recovery requirements. Original completeness and any recovery or preservation result are not certified by this summary."
                : "MOLDS re-checks ownership after confirmation. If the saved state is already present, no write occurs. If the live value still matches the MOLDS-applied state, the exact backup is restored and verified. If the user or another program changed it, that newer external state is preserved.",
            ConfirmButtonLabel = IsSelectedServiceStartupPresentation(tweakId)
                ? "Confirm startup configuration restore"
                : IsKnownApplicationAction(tweakId)
                || string.Equals(tweakId, "privacy.browser-privacy", StringComparison.OrdinalIgnoreCase)
                ? "Confirm selected restore"
                : string.Equals(tweakId, "privacy.disable-compatibility-telemetry", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(tweakId, "privacy.disable-advanced-telemetry", StringComparison.OrdinalIgnoreCase)
                ? "Confirm selected restore"
                : string.Equals(tweakId, PrivacyClipboardHistoryId, StringComparison.OrdinalIgnoreCase)
                ? "Confirm policy restore"
                : savedMaterialOnly
                ? "Review recovery request"
                : "Confirm exact restore"
        };
        // Validate runs only after the object initializer has set every property, and the contract
        // is returned only if this call completes.
        contract.Validate();
        // SourceLabel prints the transaction GUID in N format, 32 hex digits without hyphens. It
        // prints the capture time converted through LocalDateTime to the local zone of the machine
        // running this code, to the second. The button check puts selected service-startup ids
        // first, so such an id gets the startup wording even if IsKnownApplicationAction would
        // also hold.
        return contract;
    }
}
