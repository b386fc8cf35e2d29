/*
 * Turns saved restore "original" JSON payloads into one-line, human-readable confirmation text for
 * restore actions. The payloads cover TCP auto-tuning, NVIDIA Base Profile settings, power
 * indexes, MMAgent flags, grouped privacy modules, browser originals and single registry
 * preferences. Most formatters receive an already parsed JsonElement and check its shape strictly,
 * throwing InvalidDataException when anything is missing, mistyped or inconsistent, so a corrupt
 * backup cannot be described as valid. TryReadTcpOrigin and BrowserOriginalBindingDisclosure parse
 * their own input instead. All members are static and share no state, so they can be called in any
 * order.
 */
using System.IO;
using System.Text.Json;
using Molds.Contracts.Hardware;
using Molds.Core.Domain;
using Molds.Core.Gpu;
using Molds.Core.Performance;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Returns true only when the payload's root is a JSON object whose TransactionId parses as a
    /// non-empty GUID. Malformed JSON is caught and reported as false instead of propagating.
    /// </summary>
    private static bool TryReadTcpOrigin(string? payload, out Guid origin)
    {
        // Assigned first so that every false return, including the catch path, leaves origin as
        // Guid.Empty.
        origin = Guid.Empty;

        try
        {
            using var document = JsonDocument.Parse(payload!);
            // The && chain short-circuits, so TryGetProperty is never called on an array or scalar
            // root, where JsonElement would throw InvalidOperationException instead of returning
            // false.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("TransactionId", out var property)
                && property.TryGetGuid(out origin)
                && origin != Guid.Empty;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Needs Original.Settings and Targets as arrays. It emits "SettingName: LocalLevel" for each
    /// saved setting whose name appears in Targets, then checks that every target was matched
    /// exactly once.
    /// </summary>
    private static string FormatTcpAutoTuningOriginal(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("Original", out var original)
            || !original.TryGetProperty("Settings", out var settings)
            || settings.ValueKind != JsonValueKind.Array
            || !root.TryGetProperty("Targets", out var targetsElement)
            || targetsElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The saved TCP auto-tuning original is malformed.");
        }

        // Target names go into a case-insensitive set, with null entries mapped to the empty
        // string. Duplicate targets collapse, so Count is the number of distinct names.
        var selected = targetsElement.EnumerateArray()
            .Select(target => target.GetString() ?? string.Empty)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Settings are kept in their saved order, filtered by membership in the target set.
        // Example: Targets ["A"] with Settings [{A, normal}, {B, disabled}] gives ["A: normal"].
        string[] targets = settings.EnumerateArray()
            .Where(setting => setting.TryGetProperty("SettingName", out var name) &&
                              selected.Contains(name.GetString() ?? string.Empty))
            .Select(setting => setting.GetProperty("SettingName").GetString() + ": " +
                               setting.GetProperty("LocalLevel").GetString())
            .ToArray();

        // Rejects an empty result and any mismatch between matched settings and distinct targets.
        // A target with no saved setting gives fewer lines. A name saved twice in Settings gives
        // more, as with two "A" entries against one target: 2 != 1, so it throws.
        if (targets.Length == 0 || targets.Length != selected.Count)
        {
            throw new InvalidDataException("The saved TCP auto-tuning targets do not match the saved levels.");
        }

        return "Saved local auto-tuning levels: " + string.Join("; ", targets) + ".";
    }

    /// <summary>
    /// Counts the saved originals by class and resolves Variant to its recipe definition. It names
    /// any skipped settings and derives how many recipe settings were left unwritten, then builds
    /// one sentence from those counts.
    /// </summary>
    private static string FormatNvidiaV3BaseProfileOriginal(JsonElement root, string recipe)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("Variant", out var variant)
            || !root.TryGetProperty("Originals", out var originals)
            || originals.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The saved NVIDIA Base Profile original is malformed.");
        }

        // The range check below admits only the integers 0 to 2. The switch sends the Absent and
        // Predefined classes to their own counters, and the remaining value counts as user-owned.
        int driver = 0;
        int predefined = 0;
        int userOwned = 0;
        foreach (var entry in originals.EnumerateArray())
        {
            if (!entry.TryGetProperty("Class", out var classElement) ||
                !classElement.TryGetInt32(out var value) ||
                value is < 0 or > 2)
            {
                throw new InvalidDataException("A saved NVIDIA Base Profile setting has an unknown class.");
            }

            switch (value)
            {
                case (int)NvidiaBaseProfileOriginalClass.Absent:
                    driver++;
                    break;
                case (int)NvidiaBaseProfileOriginalClass.Predefined:
                    predefined++;
                    break;
                default:
                    userOwned++;
                    break;
            }
        }

        // definition is null when Variant is not a number or not a defined enum value. In that
        // case variantName becomes "unknown", skipped stays empty and unchanged is forced to 0, so
        // only the class counts are reported.
        var definition = variant.ValueKind == JsonValueKind.Number
            && Enum.IsDefined(typeof(NvidiaV3ProfileVariant), variant.GetInt32())
                ? NvidiaV3ProfileDefinitions.For((NvidiaV3ProfileVariant)variant.GetInt32())
                : null;
        string variantName = definition?.Variant switch
        {
            NvidiaV3ProfileVariant.DesktopGsync => "desktop G-SYNC",
            NvidiaV3ProfileVariant.DesktopCompetitive => "desktop Competitive",
            NvidiaV3ProfileVariant.LaptopGsync => "laptop G-SYNC",
            NvidiaV3ProfileVariant.LaptopCompetitive => "laptop Competitive",
            _ => "unknown"
        };
        // Skipped entries are read only when the property is an array and the recipe is known.
        // Each entry needs a uint SettingId that matches a recipe setting; otherwise it throws
        // rather than omitting the entry.
        string[] skipped = root.TryGetProperty("Skipped", out var skippedElement) &&
                           skippedElement.ValueKind == JsonValueKind.Array &&
                           definition is not null
            ? skippedElement.EnumerateArray()
                .Select(entry =>
                {
                    if (!entry.TryGetProperty("SettingId", out var id) ||
                        !id.TryGetUInt32(out var settingId))
                    {
                        throw new InvalidDataException("A skipped setting is malformed.");
                    }

                    return definition.Settings.SingleOrDefault(setting => setting.SettingId == settingId)?.Name ??
                           throw new InvalidDataException("A skipped setting is not in the recipe.");
                })
                .ToArray()
            : [];
        // Every saved original counts as changed, whatever its class.
        int changed = userOwned + driver + predefined;
        // Example: a recipe of 10 settings with 2 user, 1 predefined and 3 absent originals gives
        // changed = 6. With 1 skipped, unchanged = 10 - 6 - 1 = 3.
        int unchanged = definition is null ? 0 : definition.Settings.Count - changed - skipped.Length;

        // The predefined, unchanged and skipped clauses appear only when their counts are
        // non-zero. The user-owned and no-override counts are always stated, even when they are 0.
        return $"Base Profile before the {variantName} {recipe}: {userOwned} settings held user values" +
               (predefined > 0 ? $", {predefined} held the driver's predefined value" : string.Empty) +
               $" and {driver} had no override" +
               (unchanged > 0 ? $"; {unchanged} already held the recipe and were not written" : string.Empty) +
               (skipped.Length == 0 ? string.Empty : $"; {skipped.Length} this NVIDIA driver refused were skipped ({string.Join(", ", skipped)})") +
               "; Restore returns each saved one exactly.";
    }

    /// <summary>
    /// Requires exactly one saved original per recipe setting, in recipe order. It describes each
    /// original by its class, and when the original held a value, includes that value.
    /// </summary>
    private static string FormatNvidiaBaseProfileSettingOriginal(
        NvidiaBaseProfileSettingDefinition definition,
        JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("Originals", out var originals) ||
            originals.ValueKind != JsonValueKind.Array ||
            originals.GetArrayLength() != definition.Settings.Count)
        {
            throw new InvalidDataException("The saved NVIDIA Base Profile original is malformed.");
        }

        var descriptions = new List<string>();
        // Zip pairs recipe settings with originals by position. Because the lengths were checked
        // equal above, no entry is dropped, and each entry's SettingId must equal the recipe's id
        // at the same index.
        foreach (var (setting, entry) in definition.Settings.Zip(originals.EnumerateArray()))
        {
            if (!entry.TryGetProperty("SettingId", out var identity) ||
                !identity.TryGetUInt32(out var observedId) ||
                observedId != setting.SettingId ||
                !entry.TryGetProperty("Class", out var classElement) ||
                !classElement.TryGetInt32(out var classValue) ||
                classValue is < 0 or > 2)
            {
                throw new InvalidDataException("A saved NVIDIA Base Profile setting has an unknown identity or class.");
            }

            // Absent originals need no Value. Both other classes require Value to parse as a uint,
            // or the switch throws.
            descriptions.Add(classValue switch
            {
                (int)NvidiaBaseProfileOriginalClass.Absent => setting.Name + " had no override",
                (int)NvidiaBaseProfileOriginalClass.Predefined =>
                    entry.TryGetProperty("Value", out var predefined) && predefined.TryGetUInt32(out var predefinedValue)
                        ? $"{setting.Name} was the driver's predefined value {predefinedValue}"
                        : throw new InvalidDataException("A saved NVIDIA Base Profile user value is missing."),
                _ => entry.TryGetProperty("Value", out var user) && user.TryGetUInt32(out var value)
                    ? $"{setting.Name} was user value {value}"
                    : throw new InvalidDataException("A saved NVIDIA Base Profile user value is missing.")
            });
        }

        return "Base Profile before this change: " + string.Join("; ", descriptions) +
               ". Restore returns each one exactly.";
    }

    /// <summary>
    /// Reads Original.AcValue and Original.SchemeGuid, then looks the value up in the caller's
    /// known pairs. Example: known [(0, "Off"), (1, "On")] and AcValue 1 gives "label: On (saved AC
    /// value 1) in plan &lt;guid&gt;". An unlisted value is shown raw.
    /// </summary>
    private static string FormatSelectedPowerIndex(
        JsonElement root,
        string label,
        params (uint Value, string Name)[] known)
    {
        var original = RequireProperty(root, "Original");
        if (original.ValueKind != JsonValueKind.Object ||
            !original.TryGetProperty("AcValue", out var valueElement) ||
            !valueElement.TryGetUInt32(out var value) ||
            !original.TryGetProperty("SchemeGuid", out var guidElement) ||
            !guidElement.TryGetGuid(out var scheme))
        {
            throw new InvalidDataException("The saved power-index original is malformed.");
        }

        // Projecting to the name before FirstOrDefault makes a miss yield null rather than a
        // default tuple. If several pairs share a value, the first listed name wins.
        string? name = known.Where(entry => entry.Value == value).Select(entry => entry.Name).FirstOrDefault();
        // The "D" format prints the plan GUID as 32 hex digits with hyphens and no braces.
        return name is null
            ? $"{label}: exact saved AC value {value} in plan {scheme:D}."
            : $"{label}: {name} (saved AC value {value}) in plan {scheme:D}.";
    }

    /// <summary>
    /// Accepts only an object with a single property named WasEnabled holding a JSON true or false.
    /// Any extra property, other name or non-Boolean value is rejected.
    /// </summary>
    private static string FormatMMAgentBooleanOriginal(JsonElement root, string feature)
    {
        var properties = root.EnumerateObject().ToArray();
        if (properties.Length != 1 || properties[0].Name != "WasEnabled" ||
            properties[0].Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidDataException("The saved MMAgent original is not one exact Boolean.");
        }

        return feature + " was " + (properties[0].Value.GetBoolean() ? "on" : "off") +
               " before this change (saved MMAgent setting only).";
    }

    /// <summary>
    /// Checks only that the root is an object and reads none of its fields. It returns fixed
    /// wording and tells the caller, through unclassifiedSummary, that the summary did not classify
    /// the saved originals.
    /// </summary>
    private static string FormatMoldsExactBackup(JsonElement root, out bool unclassifiedSummary)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The saved MOLDS parity backup is malformed.");
        }

        // Set only after the shape check passes. On the throwing path the caller receives the
        // exception, not this flag.
        unclassifiedSummary = true;
        return "Saved transaction material retained by MOLDS. " +
               "This summary does not interpret individual originals or certify their completeness " +
               "or recovery eligibility. The responsible handler must validate the saved material " +
               "and current state before any recovery.";
    }

    /// <summary>
    /// Accepts 1 to 19 components. Each component's TweakId must equal its Backup's TweakId
    /// ignoring case, must appear only once, and must map to one of the 19 modules named in the
    /// switch below.
    /// </summary>
    private static string FormatMaximumAppPrivacy(JsonElement root)
    {
        var components = RequireProperty(root, "Components");
        if (components.ValueKind != JsonValueKind.Array || components.GetArrayLength() == 0)
        {
            throw new InvalidDataException("The Maximum App Privacy grouped restore contains no changed privacy module.");
        }

        // The cap of 19 equals the number of named arms in the label switch, so a larger array
        // cannot consist only of distinct known modules.
        if (components.GetArrayLength() > 19)
        {
            throw new InvalidDataException("The Maximum App Privacy grouped restore exceeds the audited privacy-module inventory.");
        }

        var labels = new List<string>();
        // Identities are compared case-insensitively, so the same module written in different
        // casing counts as a duplicate.
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var component in components.EnumerateArray())
        {
            string tweakId = RequireString(component, "TweakId");
            string backupId = RequireString(RequireProperty(component, "Backup"), "TweakId");
            if (!string.Equals(tweakId, backupId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The Maximum App Privacy grouped restore contains a component/backup identity mismatch.");
            }

            if (!identities.Add(tweakId))
            {
                throw new InvalidDataException("The Maximum App Privacy grouped restore contains a duplicate privacy-module identity.");
            }

            // Labels keep the order of the saved Components array. Any identity outside the listed
            // literals and constants throws with the offending id.
            labels.Add(tweakId switch
            {
                "privacy.deny-app-location" => "Location",
                "privacy.deny-app-account-info" => "Account information",
                "privacy.deny-app-contacts" => "Contacts",
                "privacy.deny-app-calendar" => "Calendar",
                "privacy.deny-app-call-history" => "Call history",
                "privacy.deny-app-phone-calls" => "Phone calls",
                "privacy.deny-app-email" => "Email",
                "privacy.deny-app-messaging" => "Messaging",
                "privacy.deny-app-tasks" => "Tasks",
                "privacy.deny-app-radio-control" => "Radio control",
                "privacy.deny-app-diagnostics" => "App diagnostic information",
                "privacy.deny-app-voice-activation" => "Voice activation",
                PrivacyOnlineSpeechId => "Online speech recognition",
                PrivacyInputPersonalizationId => "Inking and typing personalization",
                PrivacyAdvertisingId => "Advertising ID",
                PrivacyInputTipId => "Text-input improvement collection",
                PrivacyPersonalizationAcceptanceId => "Personalization privacy acceptance",
                PrivacyAppLaunchTrackingId => "App-launch tracking",
                PrivacyWebsiteLanguageId => "Website language-list personalization",
                _ => throw new InvalidDataException($"The Maximum App Privacy grouped restore contains an unknown privacy module '{tweakId}'.")
            });
        }

        string names = string.Join(", ", labels);
        // Example: components for location and email give "Exact grouped backups for 2 changed
        // privacy modules: Location, Email." followed by the ownership note. With one module, the
        // plural "s" is omitted.
        return "Exact grouped backups for " + labels.Count + " changed privacy module" +
               (labels.Count == 1 ? string.Empty : "s") + ": " + names +
               ". Controls already protected before Apply were never owned by this transaction.";
    }

    /// <summary>
    /// Generic form of the grouped privacy check. The caller supplies the group name used in
    /// messages, the maximum module count and the id-to-label map, so case sensitivity of the label
    /// lookup follows the dictionary's own comparer.
    /// </summary>
    private static string FormatGroupedPrivacyModules(
        JsonElement root,
        string groupName,
        int maximumModuleCount,
        IReadOnlyDictionary<string, string> moduleNames)
    {
        var components = RequireProperty(root, "Components");
        if (components.ValueKind != JsonValueKind.Array || components.GetArrayLength() == 0)
        {
            throw new InvalidDataException($"The {groupName} grouped restore contains no changed module.");
        }

        // Checked before iterating, so an oversized array is rejected even when every entry would
        // be valid.
        if (components.GetArrayLength() > maximumModuleCount)
        {
            throw new InvalidDataException($"The {groupName} grouped restore exceeds its audited module inventory.");
        }

        var labels = new List<string>();
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var component in components.EnumerateArray())
        {
            string tweakId = RequireString(component, "TweakId");
            string backupId = RequireString(RequireProperty(component, "Backup"), "TweakId");
            if (!string.Equals(tweakId, backupId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The {groupName} grouped restore contains a component/backup identity mismatch.");
            }

            if (!identities.Add(tweakId))
            {
                throw new InvalidDataException($"The {groupName} grouped restore contains a duplicate module identity.");
            }

            // Identity and duplicate checks run first, so a mismatch or duplicate is reported in
            // preference to an unknown module.
            if (!moduleNames.TryGetValue(tweakId, out var name))
            {
                throw new InvalidDataException($"The {groupName} grouped restore contains an unknown module '{tweakId}'.");
            }

            labels.Add(name);
        }

        // Example: one component gives "Exact grouped backups for 1 changed module: <label>."
        return "Exact grouped backups for " + labels.Count + " changed module" +
               (labels.Count == 1 ? string.Empty : "s") + ": " + string.Join(", ", labels) + ".";
    }

    /// <summary>
    /// Parses the browser backup payload and inspects each component's nested Backup. Schema 2
    /// originals have their metadata and saved original read through the registry preference
    /// helpers; schema 1 originals mark the group as unbound; any other schema throws. The result
    /// begins with " · " so it can be appended to another summary.
    /// </summary>
    private static string BrowserOriginalBindingDisclosure(BackupArtifact backup)
    {
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var components = RequireProperty(document.RootElement, "Components");
        bool unbound = false;
        foreach (var element in components.EnumerateArray())
        {
                var nestedElement = RequireProperty(element, "Backup");
                // Schema 2 metadata fields are checked on the raw element before deserialization,
                // so a schema 2 backup lacking them fails at this point.
                if (RequireProperty(nestedElement, "SchemaVersion").GetInt32() == 2)
                {
                    RequireRegistryOriginalFields(
                    RequireProperty(nestedElement, "Metadata"),
                    "scope",
                    "registry-context");
                }
                var nested = JsonSerializer.Deserialize<BackupArtifact>(nestedElement)
                             ?? throw new InvalidDataException("The saved browser original is incomplete.");
                // A single schema 1 module is enough to switch the whole disclosure to the unbound
                // wording. The loop still continues, so a later unsupported schema still throws.
                if (nested.SchemaVersion == 1)
                {
                    unbound = true;
                    continue;
                }
                if (nested.SchemaVersion != 2)
                {
                    throw new InvalidDataException("The saved browser original schema is unsupported.");
                }
                // Run for its checks on the saved original; the returned value is not used.
                LocalMachineRegistryPreferenceContext.ReadOriginal(nested);
        }

        return unbound
            ? " · historical machine/account/view context unavailable for some modules; bound recovery not authorized for those modules"
            : " · machine/account/view observations saved; physical identity not certified";
    }

    /// <summary>
    /// Identifies the four grouped privacy actions, matched ignoring case.
    /// </summary>
    private static bool IsGroupedPrivacyAction(string tweakId) =>
        tweakId.Equals("privacy.maximum-app-privacy", StringComparison.OrdinalIgnoreCase) ||
        tweakId.Equals("privacy.disable-windows-ads-suggestions", StringComparison.OrdinalIgnoreCase) ||
        tweakId.Equals("privacy.browser-privacy", StringComparison.OrdinalIgnoreCase) ||
        tweakId.Equals("privacy.disable-advanced-telemetry", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes one description per changed protection group from
    /// ReadAdvancedTelemetryOriginalPresentation, joins them with "; " and adds an "s" to the count
    /// for anything but one.
    /// </summary>
    private static string FormatAdvancedTelemetry(JsonElement root)
    {
        var descriptions = ReadAdvancedTelemetryOriginalPresentation(root);
        return "Saved grouped configuration for " + descriptions.Count + " changed protection group" +
               (descriptions.Count == 1 ? string.Empty : "s") + ": " +
               string.Join("; ", descriptions) + ".";
    }

    /// <summary>
    /// Distinguishes three states: key and value absent, key present without the value, and a saved
    /// value. Saved DWORDs 0 and 1 are named; other integers are shown raw; a value without an
    /// Int32 DWordValue gets generic wording.
    /// </summary>
    private static string FormatTransparency(JsonElement root)
    {
        var value = RequireProperty(root, "EnableTransparency");
        if (!RequireBoolean(value, "Existed"))
        {
            return RequireBoolean(root, "KeyExisted")
                ? "No explicit EnableTransparency value was stored; restore will remove only the MOLDS-created value."
                : "The personalization key and EnableTransparency value were absent; restore will preserve that exact absence.";
        }

        // TryGetInt32 yields a nullable result here, and null selects the generic,
        // representation-only message below.
        var number = TryGetInt32(RequireProperty(value, "Value"), "DWordValue");
        return number switch
        {
            0 => "Transparency effects disabled (saved DWORD value 0).",
            1 => "Transparency effects enabled (saved DWORD value 1).",
            null => "Exact saved EnableTransparency Registry value, type, and existence state.",
            _ => $"Exact saved EnableTransparency DWORD value {number}."
        };
    }

    private static string FormatMouse(JsonElement root)
    {
        // All three integers are required, so a missing field fails before any text is built.
        int threshold1 = RequireInt32(root, "Threshold1");
        int threshold2 = RequireInt32(root, "Threshold2");
        int acceleration = RequireInt32(root, "AccelerationLevel");
        return $"Thresholds: {threshold1} / {threshold2} · acceleration level: {acceleration}.";
    }

    private static string FormatGameCapture(JsonElement root)
    {
        // Reads two values under different keys. Both are described with the same disabled-for-0,
        // enabled-for-1 wording and joined with " · ".
        var capture = ReadRegistryPreference(
            root,
            @"Software\Microsoft\Windows\CurrentVersion\GameDVR",
            "AppCaptureEnabled");
        var gameDvr = ReadRegistryPreference(root, @"System\GameConfigStore", "GameDVR_Enabled");
        return FormatDwordPreference("App capture", capture, "disabled", "enabled") + " · " +
               FormatDwordPreference("Game DVR", gameDvr, "disabled", "enabled");
    }

    private static string FormatContentSuggestions(JsonElement root)
    {
        // All four values share this key. Each is formatted independently, in a fixed order.
        const string path = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
        var soft = ReadRegistryPreference(root, path, "SoftLandingEnabled");
        var systemPane = ReadRegistryPreference(root, path, "SystemPaneSuggestionsEnabled");
        var content338389 = ReadRegistryPreference(root, path, "SubscribedContent-338389Enabled");
        var content338393 = ReadRegistryPreference(root, path, "SubscribedContent-338393Enabled");
        return $"{FormatDwordPreference("Tips welcome experience", soft, "disabled", "enabled")} · " +
               $"{FormatDwordPreference("System pane suggestions", systemPane, "disabled", "enabled")} · " +
               $"{FormatDwordPreference("Suggested content 338389", content338389, "disabled", "enabled")} · " +
               $"{FormatDwordPreference("Suggested content 338393", content338393, "disabled", "enabled")}";
    }

    private static string FormatGameMode(JsonElement root)
    {
        var gameMode = ReadRegistryPreference(root, BasicGameModeKey, "AutoGameModeEnabled");
        return FormatDwordPreference("Windows Game Mode", gameMode, "disabled", "enabled");
    }

    private static string FormatWindowedGameOptimizations(JsonElement root)
    {
        // Mirrors FormatTransparency. Absence is reported in two forms depending on KeyExisted,
        // and only a present value is described further.
        bool keyExisted = RequireBoolean(root, "KeyExisted");
        var value = RequireProperty(root, "Value");
        if (!RequireBoolean(value, "Existed"))
        {
            return keyExisted
                ? "DirectXUserGlobalSettings was absent; exact restore removes only the token-preserving value created by MOLDS."
                : "The DirectX preference key and DirectXUserGlobalSettings value were absent; exact restore preserves that absence.";
        }

        int kind = RequireInt32(value, "Kind");
        var payload = RequireProperty(value, "Value");
        // Only an object payload with a StringValue string yields text to preview. Any other
        // representation falls back to the kind-only message.
        string? setting = payload.ValueKind == JsonValueKind.Object &&
                          payload.TryGetProperty("StringValue", out var stringValue) &&
                          stringValue.ValueKind == JsonValueKind.String
            ? stringValue.GetString()
            : null;
        if (setting is null)
        {
            return $"Exact saved DirectXUserGlobalSettings Registry representation and kind {kind}.";
        }

        // Keeps the preview at 180 characters at most. A 200-character setting shows its first 177
        // characters plus "...", which is 180.
        string preview = setting.Length <= 180
            ? setting
            : setting[..177] + "...";
        return $"Exact saved DirectXUserGlobalSettings string '{preview}' (Registry kind {kind}); sibling token order and delimiters are restored exactly.";
    }

    private static string FormatControllerGameBarLaunch(JsonElement root)
    {
        // Shares BasicGameModeKey with FormatGameMode but reads a different value name.
        var value = ReadRegistryPreference(root, BasicGameModeKey, "UseNexusForGameBarEnabled");
        return FormatDwordPreference("Controller-triggered Xbox Game Bar", value, "disabled", "enabled");
    }

    private static string FormatAutomaticStorageSense(JsonElement root)
    {
        // The value name here is the literal "01" under the StoragePolicy key.
        var storagePolicy = ReadRegistryPreference(
            root,
            @"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy",
            "01");
        return FormatDwordPreference("Stored Storage Sense preference", storagePolicy, "disabled", "enabled");
    }

    private static string FormatToastNotifications(JsonElement root)
    {
        var notifications = ReadRegistryPreference(
            root,
            @"Software\Microsoft\Windows\CurrentVersion\PushNotifications",
            "ToastEnabled");
        return FormatDwordPreference("Stored toast preference", notifications, "disabled", "enabled");
    }

    private static string FormatAdvertisingId(JsonElement root)
    {
        const string path = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
        var advertisingId = ReadRegistryPreference(root, path, "Enabled");
        // Passes "configured" wording so that the text describes the stored preference value only.
        return FormatDwordPreference("Advertising ID preference", advertisingId, "configured off", "configured on");
    }

    private static string FormatTailoredExperiences(JsonElement root)
    {
        const string path = @"Software\Microsoft\Windows\CurrentVersion\Privacy";
        var tailored = ReadRegistryPreference(
            root,
            path,
            "TailoredExperiencesWithDiagnosticDataEnabled");
        // Same shape as FormatAdvertisingId: a single value under the Privacy key, worded as
        // configured off or on.
        return FormatDwordPreference("Tailored-experiences preference", tailored, "configured off", "configured on");
    }

    private static string FormatActivityFeed(JsonElement root)
    {
        const string path = @"SOFTWARE\Policies\Microsoft\Windows\System";
        // Reads a policy value, under the SOFTWARE\Policies path, rather than a per-user
        // preference.
        var activityFeed = ReadRegistryPreference(root, path, "EnableActivityFeed");
        return FormatDwordPreference("Windows Activity Feed", activityFeed, "disabled", "enabled");
    }

    private static string FormatTimelineSync(JsonElement root)
    {
        const string path = @"SOFTWARE\Policies\Microsoft\Windows\System";
        // Publishing and upload are separate values under the same policy key, reported side by
        // side.
        var publishing = ReadRegistryPreference(root, path, "PublishUserActivities");
        var upload = ReadRegistryPreference(root, path, "UploadUserActivities");
        return FormatDwordPreference("User Activity publishing", publishing, "disabled", "enabled") +
               " · " + FormatDwordPreference("User Activity upload", upload, "disabled", "enabled");
    }

    private static string FormatWindowsCeip(JsonElement root)
    {
        const string path = @"SOFTWARE\Microsoft\SQMClient\Windows";
        // Single CEIP value, using the usual disabled-for-0, enabled-for-1 wording.
        var participation = ReadRegistryPreference(root, path, "CEIPEnable");
        return FormatDwordPreference("Windows CEIP participation", participation, "disabled", "enabled");
    }

    private static string FormatWindowsErrorReporting(JsonElement root)
    {
        const string path = @"SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting";
        var disabled = ReadRegistryPreference(root, path, "Disabled");
        // Windows Error Reporting uses inverted polarity: a value of 0 enables
        // reporting, while a value of 1 disables it.
        return FormatDwordPreference("Windows Error Reporting", disabled, "enabled", "disabled");
    }

    private static string FormatFeedbackHub(JsonElement root)
    {
        // A stored 0 is described as not requesting suppression, with no claim about actual
        // delivery. A stored 1 is described as requesting suppression.
        const string path = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";
        var feedback = ReadRegistryPreference(root, path, "DoNotShowFeedbackNotifications");
        return FormatDwordPreference(
            "Feedback notification policy",
            feedback,
            "not configured to suppress; effective delivery depends on GP and user settings",
            "configured to request suppression");
    }

    private static string FormatWindowsConsumerFeatures(JsonElement root)
    {
        const string path = @"SOFTWARE\Policies\Microsoft\Windows\CloudContent";
        // The value is named Disable..., so its labels are swapped: a stored 0 reads "allowed" and
        // a stored 1 reads "disabled".
        var consumer = ReadRegistryPreference(root, path, "DisableWindowsConsumerFeatures");
        return FormatDwordPreference("Microsoft consumer experiences", consumer, "allowed", "disabled");
    }
}
