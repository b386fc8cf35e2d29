/*
 * Checks a saved backup artifact against the shape expected for its tweak identity, throwing
 * InvalidDataException when it is rejected and returning normally when it is accepted.
 * ValidateBackupSchema is the single entry point and walks an ordered chain of tests. The first
 * test that matches hands the backup to a reader or validator and returns, so earlier tests take
 * precedence over later ones. Some identities pass through several tests before one claims them.
 * The helpers below check single-key, single-value registry originals for consent and screen saver
 * policies, and map loosely spelled identities to their exact spelling.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Core.Domain;
using Molds.Core.Power;
using Molds.Core.Privacy;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Tests run top to bottom and the first match wins. The early tests look only at the backup's
    /// shape; the later ones are keyed by tweak id, schema version and metadata. Some branches
    /// compare ids ignoring case and then demand the exact spelling, so a differently cased id is
    /// claimed by the branch and then refused there rather than falling through. JsonDocument.Parse
    /// throws JsonException, not InvalidDataException, when a payload is not well-formed JSON.
    /// </summary>
    private static void ValidateBackupSchema(string tweakId, BackupArtifact backup)
    {
        // Runs for every backup before any dispatch, so this check applies whichever branch later
        // claims the backup.
        RequireAdapterKeywordReceipt(tweakId, backup);
        // Each Read call in this group is used only for its checks; whatever it returns is not
        // kept.
        if (IsTransportResetReceipt(tweakId, backup)) { ReadTransportResetSummary(tweakId, backup); return; }
        if (IsExactRegistryRecipeBackup(backup)) { ValidateExactRegistryRecipeBackup(tweakId, backup); return; }
        if (IsBcdBootElementBackup(backup)) { ReadBcdBootElementOriginal(tweakId, backup, sourceTransactionId: null); return; }
        if (IsNetworkAdapterKeywordBackup(backup)) { ReadNetworkAdapterKeywordBackup(tweakId, backup); return; }
        if (IsNetworkAdapterKeywordSetBackup(backup)) { ReadNetworkAdapterKeywordSetBackup(tweakId, backup); return; }
        if (IsNetworkAdapterBindingBackup(backup)) { ReadNetworkAdapterBindingBackup(tweakId, backup); return; }
        if (IsGpuDriverRegistryBackup(backup)) { ReadGpuDriverRegistryBackup(tweakId, backup); return; }
        if (IsNvidiaEccBackup(backup)) { ReadNvidiaEccBackup(tweakId, backup); return; }
        if (IsServiceResidueKeysBackup(tweakId, backup)) { ReadServiceResidueKeysBackup(backup); return; }
        if (IsApplicationUpdaterTaskBackup(backup)) { ReadApplicationUpdaterTaskBackup(tweakId, backup); return; }
        // Catalog lookups by tweak id come only after every backup-shape test above has declined
        // the backup.
        var recipe = CatalogRegistryRecipeDefinitions.Find(tweakId);
        if (recipe is not null) { ValidateCatalogRegistryRecipeBackup(recipe, backup); return; }
        var taskBundle = CatalogTaskBundleDefinitions.Find(tweakId);
        if (taskBundle is not null) { ReadCatalogTaskBundleOriginal(taskBundle, backup); return; }
        if (GoogleUpdaterStartupPresentationId(tweakId) is not null) { ValidateGoogleUpdaterStartupOriginal(tweakId, backup); return; }
        if (ServiceStartupBundlePresentation(tweakId, backup) is { } serviceBundle) { ValidateServiceStartupBundleOriginal(serviceBundle, backup); return; }
        if (IsPerformancePlanPresentation(tweakId, backup)) { ReadPerformancePlanOriginal(backup); return; }
        if (AppUpdaterStartupReservations.IsStandalone(tweakId)) { ValidateAppUpdaterStartupIdentity(tweakId, backup); return; }
        if (IsEdgeManualUpdatePresentation(tweakId)) { ValidateEdgeManualUpdateOriginal(tweakId, backup); return; }
        if (BravePreferencePresentationId(tweakId) is not null) { ValidateBravePreferenceOriginal(tweakId, backup); return; }
        if (BalancedBrowserPresentationId(tweakId) is not null) { ValidateBalancedBrowserOriginal(tweakId, backup); return; }
        if (ChromeBackgroundPresentationId(tweakId) is not null) { ValidateChromeBackgroundOriginal(tweakId, backup); return; }
        if (EdgeBackgroundPresentationId(tweakId) is not null) { ValidateEdgeBackgroundOriginal(tweakId, backup); return; }
        if (FirefoxPolicyPresentationId(tweakId) is not null) { ValidateFirefoxTelemetryOriginal(tweakId, backup); return; }
        // The id is matched ignoring case here, and that same id is passed on to the validator.
        if (tweakId.Equals("qol.disable-first-sign-in-animation-policy", StringComparison.OrdinalIgnoreCase)) { ValidateFirstSignInOriginalPresentation(tweakId, backup); return; }
        // Only schema 2 of a BCD boolean is read directly. For example, a schema-1 backup for a
        // boolean with a historical observation id skips this branch and the throw on the next
        // test, and is then read by the historical branch.
        var bootBoolean = BcdBootBooleanDefinitions.Find(tweakId);
        if (bootBoolean is not null && backup.SchemaVersion == 2)
        {
            ReadBcdBootBooleanOriginal(bootBoolean, backup, sourceTransactionId: null);
            return;
        }
        // A BCD boolean with no historical observation, at any schema other than 2, ends here.
        if (BcdBootBooleanDefinitions.Find(tweakId) is not null && HistoricalBcdObservationId(tweakId) is null) throw new InvalidDataException("Only the qualified boot element schema is restorable.");
        if (HistoricalBcdObservationId(tweakId) is not null) { ReadHistoricalBcdObservation(tweakId, backup); return; }
        if (NvidiaReceiptPresentationId(tweakId) is not null) { ValidateNvidiaReceiptPresentation(tweakId, backup); return; }
        // Claimed ignoring case, then the next line demands the exact spelling in both the
        // caller's id and the saved id. For example, "QOL.Disable-Store-Open-With-Suggestions"
        // passes this test and is then refused.
        if (tweakId.Equals("qol.disable-store-open-with-suggestions", StringComparison.OrdinalIgnoreCase))
        {
            if (tweakId != "qol.disable-store-open-with-suggestions" || backup.TweakId != "qol.disable-store-open-with-suggestions")
                throw new InvalidDataException("The saved Open With Store policy identity is not canonical.");
            ValidateSelectedAppearancePreference(backup, "qol.disable-store-open-with-suggestions");
            return;
        }
        // The reviewed AutoPlay id is returned in its exact spelling, so both identities must
        // equal it exactly.
        if (ReviewedAutoPlayPresentationId(tweakId) is { } autoPlayId)
        {
            if (tweakId != autoPlayId || backup.TweakId != autoPlayId)
                throw new InvalidDataException("The saved AutoPlay user-policy identity is not canonical.");
            ValidateSelectedAppearancePreference(backup, autoPlayId);
            return;
        }
        if (tweakId.Equals("qol.disable-aero-shake-policy", StringComparison.OrdinalIgnoreCase))
        {
            if (tweakId != "qol.disable-aero-shake-policy" || backup.TweakId != "qol.disable-aero-shake-policy")
                throw new InvalidDataException("The saved Aero Shake policy identity is not canonical.");
            ValidateSelectedAppearancePreference(backup, "qol.disable-aero-shake-policy");
            return;
        }
        // Historical application schemas must not acquire the current policy-container marker.
        if (IsKnownApplicationAction(tweakId) &&
            backup.SchemaVersion != 3)
        {
            // A payload that parses but is not a JSON object is refused on the next line.
            using var envelope = JsonDocument.Parse(backup.PayloadJson);
            if (envelope.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("The saved application presentation envelope is not an object.");
            // A missing BrowserPolicyOriginal or an explicit JSON null is accepted; any other
            // value is refused for schemas other than 3.
            if (envelope.RootElement.TryGetProperty("BrowserPolicyOriginal", out var policyOriginal) &&
                policyOriginal.ValueKind != JsonValueKind.Null)
                throw new InvalidDataException("Historical application schemas cannot acquire a current policy-container marker.");
        }
        // A known application action at schema 2 or 3 must also carry its identity. At any other
        // schema it has passed only the envelope check above and continues down the chain.
        if (IsKnownApplicationAction(tweakId) && backup.SchemaVersion is 2 or 3)
        {
            ValidateApplicationPresentation(tweakId, backup.PayloadJson, requireIdentity: true);
            return;
        }
        // This read has no return, so the backup continues down the chain. Schema 1 ends at the
        // schema-1 block further down, and schema 2 gets the full component check there.
        if (tweakId.Equals("privacy.disable-compatibility-telemetry", StringComparison.OrdinalIgnoreCase))
            CompatibilityTelemetryExecutionContext.Read(backup);
        // Advanced telemetry is accepted only at schema 1.
        if (tweakId.Equals("privacy.disable-advanced-telemetry", StringComparison.OrdinalIgnoreCase))
        {
            if (backup.SchemaVersion != 1)
                throw new InvalidDataException("The saved grouped telemetry schema is unsupported.");
            // A scope entry is optional. If any metadata key equals "scope" ignoring case, it must
            // be a single entry with exactly the grouped transaction value.
            if (backup.Metadata is not null && backup.Metadata.Keys.Any(key => key.Equals("scope", StringComparison.OrdinalIgnoreCase)) &&
                (!HasSingleMetadata(backup, "scope", out var groupScope) || groupScope != "AdvancedTelemetryGroupedTransaction"))
                throw new InvalidDataException("The saved grouped telemetry scope is unsupported.");
            using var document = JsonDocument.Parse(backup.PayloadJson);
            ReadAdvancedTelemetryOriginalPresentation(document.RootElement);
            return;
        }
        // These constant patterns compare strings exactly and with case, unlike the ignore-case
        // tests above.
        if (tweakId is BasicHagsId or BasicAutomaticUpdatesId or
            PrivacyDiagnosticDataId or BasicWidgetsId or BasicOneDriveId or
            PrivacyClipboardHistoryId or PrivacyRemoteAssistanceId or BasicStoreUpdatesId or
            PrivacyDiagnosticDeviceNameId or BasicBackgroundPolicyId or PrivacyConsumerFeaturesId or
            PrivacyWerPolicyId or PrivacyCloudContentId or RecentlyAddedAppsPolicyId or
            LongPathsCapabilityId or PrivacyDeviceLocationId or PrivacyCrossDeviceId or
            PrivacyActivityFeedId or PrivacyTimelineSyncId or
            PrivacyFeedbackNotificationsId or PrivacyCeipPreferenceId or
            PrivacyDiagnosticLimitsId)
        {
            ValidateBasicDevicePolicyBackupPresentation(tweakId, backup);
            return;
        }
        // The preference tests that follow are keyed by id and apply at any schema version the
        // called validator accepts.
        if (IsPrivacyUserPreferencePresentation(tweakId))
        {
            ValidatePrivacyUserPreferenceBackupPresentation(tweakId, backup);
            return;
        }
        if (IsPrivacyInputPreference(tweakId))
        {
            ValidatePrivacyInputPreference(backup, tweakId);
            return;
        }
        if (IsSelectedAppearancePreference(tweakId))
        {
            ValidateSelectedAppearancePreference(backup, tweakId);
            return;
        }
        // Compared with ==, so ordinal and case-sensitive.
        if (tweakId == TransparencyEffectsPreferenceId)
        {
            ValidateTransparencyOriginalPresentation(backup);
            return;
        }
        if (IsExactAppearanceBundle(tweakId))
        {
            ValidateExactAppearanceBundlePresentation(tweakId, backup);
            return;
        }
        if (IsExactMachineSingletonPreference(tweakId))
        {
            ValidateMachineSingletonOriginalPresentation(backup);
            return;
        }
        if (tweakId == MouseAccelerationId)
        {
            ValidateMouseBackupPresentation(backup);
            return;
        }
        // One-line branches for the remaining single-setting ids, each compared exactly against
        // its constant.
        if (tweakId == BasicGameModeOnId) { ValidateGameModeOnBackupPresentation(backup); return; }
        if (tweakId == BasicGameModeOffId) { ValidateBasicGameModeBackupPresentation(backup); return; }
        if (tweakId == AudioDuckingId) { ValidateAudioDuckingBackupPresentation(backup); return; }
        if (tweakId == NumLockStartupPreferenceId) { ValidateNumLockOriginalPresentation(backup); return; }
        if (tweakId == AccessibilityShortcutsPreferenceId) { ValidateAccessibilityOriginalPresentation(backup); return; }
        if (tweakId == AnimationsPreferenceId) { ValidateAnimationsOriginalPresentation(backup); return; }
        // Claimed ignoring case; the next line requires the exact spelling of the caller's id
        // only, not backup.TweakId.
        if (tweakId.Equals("qol.disable-drag-window-arrangement", StringComparison.OrdinalIgnoreCase))
        {
            if (tweakId != "qol.disable-drag-window-arrangement")
                throw new InvalidDataException("The saved arrangement caller identity is not canonical.");
            ValidateWindowArrangementOriginalPresentation(backup);
            return;
        }
        if (tweakId == MenuShowDelayId)
        {
            ValidateMenuShowDelayBackupPresentation(backup);
            return;
        }
        // Requires schema 2, a metadata dictionary, the string-preference scope and a
        // registry-context entry. The payload is then checked, and after it the captured user
        // context.
        if (tweakId == "qol.disable-screen-saver-user-policy")
        {
            if (backup.SchemaVersion != 2 || backup.Metadata is null ||
                !HasSingleMetadata(backup, "scope", out var screenSaverScope) ||
                screenSaverScope != "CurrentUserRegistryStringPreferences" ||
                !HasSingleMetadata(backup, "registry-context", out var screenSaverContext))
                throw new InvalidDataException("The screen saver policy original has no supported string scope and acquired user context.");
            // The registry-context value was captured by the metadata test above and is checked
            // after the payload.
            using var document = JsonDocument.Parse(backup.PayloadJson);
            ValidateScreenSaverOriginalPresentation(document.RootElement);
            ValidateCurrentUserContextPresentation(screenSaverContext);
            return;
        }
        // The reviewed id comes back in its exact spelling, so "QOL.Disable-Cloud-Search-Policy"
        // maps to the lowercase form and is then refused on the next line.
        if (ReviewedHistoricalMachinePolicyPresentationId(tweakId) is { } factoryHistoricalPolicyId)
        {
            if (tweakId != factoryHistoricalPolicyId || backup.TweakId != factoryHistoricalPolicyId)
                throw new InvalidDataException("The saved selected device preference identity is not canonical.");
            // Only schema 1 is settled inside this block. Any other version falls through to the
            // selected machine policy test, which accepts schema 2.
            if (backup.SchemaVersion == 1)
            {
                // Settings synchronization is checked as a pair; the other reviewed ids use the
                // selected-payload check.
                if (factoryHistoricalPolicyId == "qol.disable-settings-synchronization")
                    ValidateSettingsSyncPairPresentation(backup);
                else
                    ValidateSelectedMachinePolicyPayloadPresentation(tweakId, backup);
                return;
            }
        }
        // Selected machine policies are validated here only at schema 2; other versions keep
        // falling through.
        if (IsSelectedMachinePolicyPresentation(tweakId) && backup.SchemaVersion == 2)
        {
            ValidateSelectedMachinePolicyPresentation(tweakId, backup);
            return;
        }
        if (IsSelectedServiceStartupPresentation(tweakId))
        {
            ValidateSelectedServiceStartupBackupPresentation(tweakId, backup);
            return;
        }
        // Only schema 2 is accepted. Formatting the original acts as the check, and the text it
        // returns is discarded.
        if (tweakId == "network.tcp-autotuning-normal")
        {
            if (backup.SchemaVersion != 2)
                throw new InvalidDataException("Only the qualified TCP auto-tuning repair schema is restorable.");
            using var document = JsonDocument.Parse(backup.PayloadJson);
            _ = FormatTcpAutoTuningOriginal(document.RootElement);
            return;
        }
        // Every remaining schema-1 backup returns from this block. Direct string consents get
        // metadata and payload checks; any other id returns with no further check here.
        if (backup.SchemaVersion == 1)
        {
            if (IsDirectStringConsent(tweakId))
            {
                // Null or empty metadata is accepted. Otherwise there must be exactly one entry,
                // and it must be the string-preference scope.
                if (backup.Metadata is { Count: > 0 } &&
                    (backup.Metadata.Count != 1 ||
                     !HasSingleMetadata(backup, "scope", out var legacyConsentScope) ||
                     legacyConsentScope != "CurrentUserRegistryStringPreferences"))
                    throw new InvalidDataException("The historical consent original cannot acquire context or another preference scope.");
                using var document = JsonDocument.Parse(backup.PayloadJson);
                ValidateDirectStringOriginalPresentation(tweakId, document.RootElement);
            }
            return;
        }
        // Schema 2 compatibility telemetry must declare the lockdown scope and an object payload
        // with exactly 4 tasks, 6 registry values and 2 services. Only the task entries are
        // inspected one by one below.
        if (backup.SchemaVersion == 2 && tweakId.Equals("privacy.disable-compatibility-telemetry", StringComparison.OrdinalIgnoreCase))
        {
            if (!HasSingleMetadata(backup, "scope", out var telemetryScope) ||
                telemetryScope != "CompatibilityTelemetryLockdown")
                throw new InvalidDataException("The saved telemetry definition scope is unsupported.");
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("The saved telemetry definition scope is not an object.");
            var tasks = RequireProperty(root, "Tasks");
            var registry = RequireProperty(root, "RegistryValues");
            var services = RequireProperty(root, "Services");
            if (tasks.ValueKind != JsonValueKind.Array || tasks.GetArrayLength() != 4 ||
                registry.ValueKind != JsonValueKind.Array || registry.GetArrayLength() != 6 ||
                services.ValueKind != JsonValueKind.Array || services.GetArrayLength() != 2)
                throw new InvalidDataException("The saved telemetry component scope is incomplete.");
            // Records each surface id already seen, with ordinal comparison, so a repeated task is
            // caught.
            var task = new HashSet<string>(StringComparer.Ordinal);
            foreach (var definition in tasks.EnumerateArray())
            {
                if (definition.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("The saved task scope is not an object.");
                // JsonDocument keeps duplicate names, so names that differ only in case are
                // refused. For example, an entry with both "Exists" and "exists" is ambiguous.
                var names = definition.EnumerateObject().Select(property => property.Name).ToArray();
                if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
                    throw new InvalidDataException("The saved task definition fields are ambiguous.");
                var surfaceId = RequireString(definition, "SurfaceId");
                // Each task must match exactly one catalog surface that is a scheduled task
                // lockdown candidate. The HashSet on the next line rejects a surface repeated in
                // the array, and the task path must equal the catalog path, ignoring case.
                var surface = CompatibilityTelemetrySurfaceCatalog.All.SingleOrDefault(s => s.Id == surfaceId && s.Kind == CompatibilityTelemetrySurfaceKind.ScheduledTask && s.Disposition == CompatibilityTelemetrySurfaceDisposition.LockdownCandidate);
                // The null test short-circuits before Add, so an unknown surface is never
                // recorded. Add returns false for a repeat, and any of the three failures gives
                // the same error.
                if (surface is null || !task.Add(surfaceId) || !string.Equals(RequireString(definition, "TaskPath"), surface.Path, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The saved task identity is outside its declared scope.");
                // An existing task must carry non-blank registration XML.
                if (RequireBoolean(definition, "Exists"))
                {
                    if (string.IsNullOrWhiteSpace(RequireString(definition, "RegistrationXml")))
                        throw new InvalidDataException("The saved task definition is empty.");
                }
                else if (definition.TryGetProperty("RegistrationXml", out _))
                {
                    // TryGetProperty succeeds even for a JSON null, so an absent task may not
                    // carry the property at all, not even as null.
                    throw new InvalidDataException("An absent task cannot carry a saved definition.");
                }
            }
            // Registry and service entries are only counted in this branch; their contents are not
            // inspected here.
            return;
        }
        if (backup.SchemaVersion == 2 &&
            (tweakId == "nvidia.v3-base-profile-gsync" ||
             tweakId == "nvidia.v3-base-profile-competitive" ||
             tweakId == "nvidia.drs.maximum-profile") &&
            backup.Metadata is not null &&
            HasSingleMetadata(backup, "scope", out var profileKind) &&
            (profileKind == "nvidia-v3-base-profile-v2" ||
             profileKind == "nvidia-maximum-profile-v2"))
        {
            // These three NVIDIA profile ids at schema 2 with either listed scope value are
            // accepted without parsing the payload.
            return;
        }
        // Windowed game optimizations need the DirectX scope, a TokenPreserving mutation and a
        // registry-context entry. The payload and the user context are then validated.
        if (backup.SchemaVersion == 2 && tweakId == "gaming.enable-windowed-game-optimizations")
        {
            if (backup.Metadata is null ||
                !HasSingleMetadata(backup, "scope", out var directXScope) ||
                directXScope != "CurrentUserDirectXGlobalPreferences" ||
                !HasSingleMetadata(backup, "mutation", out var mutation) ||
                mutation != "TokenPreserving" ||
                !HasSingleMetadata(backup, "registry-context", out var directXContext))
                throw new InvalidDataException("The saved DirectX preference scope or context is incomplete.");
            using var document = JsonDocument.Parse(backup.PayloadJson);
            ValidateWindowedOriginalPresentation(document.RootElement);
            ValidateCurrentUserContextPresentation(directXContext);
            return;
        }
        // Acts as the general fallback and needs schema 2 with metadata. Consent ids need exactly
        // two entries and the string scope, and every other id needs the plain scope. For example,
        // a non-consent id with the string scope makes both bracketed clauses true and is refused.
        // The scope label must also start with "Current user".
        if (backup.SchemaVersion != 2 || backup.Metadata is null ||
            (IsDirectStringConsent(tweakId) && backup.Metadata.Count != 2) ||
            !HasSingleMetadata(backup, "scope", out var scopeMetadata) ||
            ((scopeMetadata != "CurrentUserRegistryPreferences" || IsDirectStringConsent(tweakId)) &&
             (scopeMetadata != "CurrentUserRegistryStringPreferences" || !IsDirectStringConsent(tweakId))) ||
            !HasSingleMetadata(backup, "registry-context", out var contextMetadata) ||
            !GetScopeLabel(tweakId, backup.PayloadJson).StartsWith("Current user", StringComparison.Ordinal))
            throw new InvalidDataException("The General preference backup schema or scope is unsupported.");
        // A root that is not an object yields no properties, so the pattern on the next test
        // fails.
        using var preferenceDocument = JsonDocument.Parse(backup.PayloadJson);
        var preferenceKeys = preferenceDocument.RootElement.ValueKind == JsonValueKind.Object
            ? preferenceDocument.RootElement.EnumerateObject().ToArray()
            : Array.Empty<JsonProperty>();
        // The root must have exactly one property, named exactly "Keys", holding a non-empty
        // array.
        if (preferenceKeys is not [{ Name: "Keys", Value: { ValueKind: JsonValueKind.Array } keys }] ||
            keys.GetArrayLength() == 0)
            throw new InvalidDataException("The saved preference state is not a selected-key snapshot.");
        // Only string-scope consents get the single key and value check; every id in this fallback
        // gets the context check.
        if (scopeMetadata == "CurrentUserRegistryStringPreferences")
            ValidateDirectStringOriginalPresentation(tweakId, preferenceDocument.RootElement);
        ValidateCurrentUserContextPresentation(contextMetadata);
    }

    /// <summary>
    /// Shared by the schema-1 consent branch and the schema-2 fallback. The payload must hold one
    /// key, whose path is the mapped consent key compared ignoring case, and that key must hold one
    /// value named "Value". Its existence flag and snapshot then go to the shared registry original
    /// check.
    /// </summary>
    private static void ValidateDirectStringOriginalPresentation(string id, JsonElement root)
    {
        RequireRegistryOriginalFields(root, "Keys");
        var keys = RequireProperty(root, "Keys");
        if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 1)
            throw new InvalidDataException("The selected consent original must contain its single declared key.");
        // Indexing is safe only because the length was just checked to be exactly one.
        var key = keys[0];
        RequireRegistryOriginalFields(key, "KeyPath", "KeyExisted", "Values");
        // DirectStringConsentKey throws for an id outside its switch, so an unmapped consent fails
        // here before any comparison.
        if (!string.Equals(RequireString(key, "KeyPath"), DirectStringConsentKey(id), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The saved consent original has another target key.");
        var values = RequireProperty(key, "Values");
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 1)
            throw new InvalidDataException("The selected consent original must contain its single declared value.");
        var value = values[0];
        RequireRegistryOriginalFields(value, "ValueName", "Snapshot");
        if (!string.Equals(RequireString(value, "ValueName"), "Value", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The saved consent original has another value name.");
        // KeyExisted and the value's snapshot are checked together by the shared registry original
        // validator.
        ValidateRegistryOriginalPresentation(RequireBoolean(key, "KeyExisted"), RequireProperty(value, "Snapshot"));
    }

    /// <summary>
    /// The switch compares ids ordinally and with case, and only twelve ids are mapped. Each maps
    /// to a ConsentStore subkey path with no hive prefix; callers compare that path with the saved
    /// path ignoring case.
    /// </summary>
    private static string DirectStringConsentKey(string id) => id switch
    {
        "privacy.deny-app-location" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location",
        "privacy.deny-app-account-info" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\userAccountInformation",
        "privacy.deny-app-contacts" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\contacts",
        "privacy.deny-app-calendar" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\appointments",
        "privacy.deny-app-call-history" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\phoneCallHistory",
        "privacy.deny-app-phone-calls" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\phoneCall",
        "privacy.deny-app-email" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\email",
        "privacy.deny-app-messaging" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\chat",
        "privacy.deny-app-tasks" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\userDataTasks",
        "privacy.deny-app-radio-control" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\radios",
        "privacy.deny-app-diagnostics" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\appDiagnostics",
        "privacy.deny-app-voice-activation" => @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\voiceActivation",
        _ => throw new InvalidDataException("The selected consent identity is unsupported.")
    };

    /// <summary>
    /// Has the same single-key, single-value shape as the consent check, fixed to the screen saver
    /// policy key and the ScreenSaveActive value.
    /// </summary>
    private static void ValidateScreenSaverOriginalPresentation(JsonElement root)
    {
        RequireRegistryOriginalFields(root, "Keys");
        var keys = RequireProperty(root, "Keys");
        if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 1)
            throw new InvalidDataException("The screen saver policy original must contain its single declared key.");
        var key = keys[0];
        RequireRegistryOriginalFields(key, "KeyPath", "KeyExisted", "Values");
        // Compared ignoring case, so a saved path in different casing still matches.
        if (!string.Equals(RequireString(key, "KeyPath"), @"SOFTWARE\Policies\Microsoft\Windows\Control Panel\Desktop", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The screen saver policy original has another target key.");
        var values = RequireProperty(key, "Values");
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 1)
            throw new InvalidDataException("The screen saver policy original must contain its single declared value.");
        var value = values[0];
        RequireRegistryOriginalFields(value, "ValueName", "Snapshot");
        if (!string.Equals(RequireString(value, "ValueName"), "ScreenSaveActive", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The screen saver policy original has another value name.");
        ValidateRegistryOriginalPresentation(RequireBoolean(key, "KeyExisted"), RequireProperty(value, "Snapshot"));
    }

    /// <summary>
    /// Matches thirteen reviewed ids ignoring case and returns each in its exact lowercase
    /// spelling, or null for any other id. The caller uses the returned spelling to refuse
    /// identities that differ only in case.
    /// </summary>
    private static string? ReviewedHistoricalMachinePolicyPresentationId(string id)
    {
        if (id.Equals("memory.disable-pagefile-clearing-at-shutdown-policy", StringComparison.OrdinalIgnoreCase)) return "memory.disable-pagefile-clearing-at-shutdown-policy";
        if (id.Equals("power.disable-user-presence-qos", StringComparison.OrdinalIgnoreCase)) return "power.disable-user-presence-qos";
        if (id.Equals("qol.disable-cloud-search-policy", StringComparison.OrdinalIgnoreCase)) return "qol.disable-cloud-search-policy";
        if (id.Equals("privacy.disable-find-my-device-policy", StringComparison.OrdinalIgnoreCase)) return "privacy.disable-find-my-device-policy";
        if (id.Equals("power.disable-local-fast-startup", StringComparison.OrdinalIgnoreCase)) return "power.disable-local-fast-startup";
        if (id.Equals("qol.disable-settings-synchronization", StringComparison.OrdinalIgnoreCase)) return "qol.disable-settings-synchronization";
        if (id.Equals("network.disable-llmnr-policy", StringComparison.OrdinalIgnoreCase)) return "network.disable-llmnr-policy";
        if (id.Equals("network.prefer-ipv4-global-preset", StringComparison.OrdinalIgnoreCase)) return "network.prefer-ipv4-global-preset";
        if (id.Equals("qol.exclude-quality-update-drivers", StringComparison.OrdinalIgnoreCase)) return "qol.exclude-quality-update-drivers";
        if (id.Equals("qol.stop-preview-builds-after-public-release", StringComparison.OrdinalIgnoreCase)) return "qol.stop-preview-builds-after-public-release";
        if (id.Equals("qol.disable-paint-image-creator-policy", StringComparison.OrdinalIgnoreCase)) return "qol.disable-paint-image-creator-policy";
        if (id.Equals("qol.disable-paint-cocreator-policy", StringComparison.OrdinalIgnoreCase)) return "qol.disable-paint-cocreator-policy";
        if (id.Equals("qol.disable-paint-generative-fill-policy", StringComparison.OrdinalIgnoreCase)) return "qol.disable-paint-generative-fill-policy";
        return null;
    }
}
