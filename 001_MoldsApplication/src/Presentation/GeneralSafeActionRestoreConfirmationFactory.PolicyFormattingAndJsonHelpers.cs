/*
 * Turns a saved backup JSON document into short, readable summaries of the Registry, service and
 * scheduled-task state that a restore would bring back, for the restore confirmation. Each Format
 * method gets its values through ReadRegistryPreference or ReadRegistryStringPreference. These
 * find one key and one value by case-insensitive path and name, then reduce the snapshot to
 * existence flags, a Registry kind and a DWORD or string. The Require helpers turn every missing
 * or wrongly typed JSON property into an InvalidDataException, so a malformed backup stops the
 * summary instead of producing partial text. No helper keeps state; each call walks the JSON it is
 * given.
 */
using System.IO;
using System.Text.Json;
using Molds.Core.Domain;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Reads the location policy value and maps DWORD 0 and 1 to "off" and "on". A missing or
    /// non-DWORD value falls back to the generic wording of FormatDwordPreference.
    /// </summary>
    private static string FormatDeviceLocation(JsonElement root)
    {
        SavedRegistryPreference location = ReadRegistryPreference(root, @"SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors", "DisableLocation");
        return FormatDwordPreference(
            "Turn off location policy",
            location,
            zeroState: "off",
            oneState: "on");
    }

    /// <summary>
    /// Builds three separate summaries joined by " · ". Each ReadRegistryPreference call rescans
    /// the whole key list, so a missing or duplicated entry for any one of the three values fails
    /// the entire summary.
    /// </summary>
    private static string FormatCrossDeviceExperiences(JsonElement root)
    {
        SavedRegistryPreference shared = ReadRegistryPreference(root, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableCdp");
        SavedRegistryPreference clipboard = ReadRegistryPreference(root, @"SOFTWARE\Policies\Microsoft\Windows\System", "AllowCrossDeviceClipboard");
        SavedRegistryPreference phone = ReadRegistryPreference(root, @"SOFTWARE\Policies\Microsoft\Windows\System", "EnableMmx");
        return $"{FormatDwordPreference("Shared experiences policy", shared, "disabled", "enabled")} · {FormatDwordPreference("Cross-device clipboard policy", clipboard, "disabled", "enabled")} · {FormatDwordPreference("Phone-PC linking policy", phone, "disabled", "enabled")}";
    }

    /// <summary>
    /// Summarizes two values under the same policy key, and both must be present in the backup.
    /// DWORD 0 reads as disabled and 1 as enabled.
    /// </summary>
    private static string FormatRemoteAssistance(JsonElement root)
    {
        SavedRegistryPreference solicited = ReadRegistryPreference(
            root,
            @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services",
            "fAllowToGetHelp");
        SavedRegistryPreference offered = ReadRegistryPreference(
            root,
            @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services",
            "fAllowUnsolicited");
        return
            FormatDwordPreference("Solicited Remote Assistance policy", solicited, "disabled", "enabled")
            + " · "
            + FormatDwordPreference("Offered Remote Assistance policy", offered, "disabled", "enabled");
    }


    /// <summary>
    /// Summarizes a backup made of three parallel lists (registry values, services and scheduled
    /// tasks), rendering each item as "name: state". The Select projections are lazy, so their
    /// Require checks only run inside string.Join at the end, in list order. The first bad item
    /// throws from there.
    /// </summary>
    private static string FormatCompatibilityTelemetryLockdown(JsonElement root)
    {
        JsonElement registry = RequireProperty(root, "RegistryValues");
        JsonElement services = RequireProperty(root, "Services");
        JsonElement tasks = RequireProperty(root, "Tasks");
        // All three lists must be JSON arrays. This is checked up front because EnumerateArray on
        // a non-array throws InvalidOperationException, not the InvalidDataException the other
        // checks use.
        if (registry.ValueKind != JsonValueKind.Array
            || services.ValueKind != JsonValueKind.Array
            || tasks.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The compatibility telemetry backup component lists are malformed.");
        }

        IEnumerable<string> registryStates = registry.EnumerateArray().Select(item =>
        {
            string name = CompatibilityTelemetryPresentationName(
                item,
                Molds.Core.Privacy.CompatibilityTelemetrySurfaceKind.RegistryValue);
            JsonElement snapshot = RequireProperty(item, "Snapshot");
            // An absent registry value returns before Kind and Value are required, so those fields
            // may be missing for absent entries.
            if (!RequireBoolean(snapshot, "Existed"))
            {
                return $"{name}: value absent";
            }

            int kind = RequireInt32(snapshot, "Kind");
            JsonElement value = RequireProperty(snapshot, "Value");
            // DWordValue is read only when Value is an object. Kind 4 with an Int32 DWordValue
            // gives, for example, "name: DWORD 0". Any other kind, or a missing, fractional or
            // out-of-range number, gives the generic saved-value wording.
            int? dword = value.ValueKind == JsonValueKind.Object
                ? TryGetInt32(value, "DWordValue")
                : null;
            return kind == 4 && dword is int number
                ? $"{name}: DWORD {number}"
                : $"{name}: exact saved Registry value";
        });

        IEnumerable<string> serviceStates = services.EnumerateArray().Select(item =>
        {
            string name = CompatibilityTelemetryPresentationName(
                item,
                Molds.Core.Privacy.CompatibilityTelemetrySurfaceKind.Service);
            // A service that did not exist skips StartType and StateCode entirely.
            if (!RequireBoolean(item, "Exists"))
            {
                return $"{name}: not installed";
            }

            // StartType and StateCode are optional. A missing, null, fractional or
            // out-of-Int32-range number becomes null, which prints as "unknown".
            int? startType = TryGetInt32(item, "StartType");
            int? state = TryGetInt32(item, "StateCode");
            // Only codes 1 and 4 get names. For example, 3 becomes "state 3", and a null code
            // matches the var arm and becomes "state unknown".
            string stateName = state switch
            {
                1 => "stopped",
                4 => "running",
                var value => $"state {value?.ToString() ?? "unknown"}",
            };
            return $"{name}: startup {startType?.ToString() ?? "unknown"}, {stateName}";
        });

        IEnumerable<string> taskStates = tasks.EnumerateArray().Select(item =>
        {
            string name = CompatibilityTelemetryPresentationName(
                item,
                Molds.Core.Privacy.CompatibilityTelemetrySurfaceKind.ScheduledTask);
            // A task that did not exist skips Enabled and RegistrationXml.
            if (!RequireBoolean(item, "Exists"))
            {
                return $"{name}: not present";
            }

            // Unlike the Exists flag, a non-Boolean Enabled (for example JSON null) does not
            // throw. It produces the softer "unavailable" text instead.
            JsonElement enabled = RequireProperty(item, "Enabled");
            if (enabled.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            {
                return $"{name}: exact enabled state unavailable";
            }

            // The task definition counts as saved only when RegistrationXml exists, is a string
            // and has non-whitespace content.
            string definition = item.TryGetProperty("RegistrationXml", out JsonElement xml)
                && xml.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(xml.GetString())
                ? "definition saved"
                : "definition unavailable";
            return $"{name}: {(enabled.GetBoolean() ? "enabled" : "disabled")} ({definition})";
        });

        // The output order is fixed: all registry entries, then services, then tasks.
        return string.Join(" · ", registryStates.Concat(serviceStates).Concat(taskStates));
    }

    /// <summary>
    /// Reads the value as text because this policy is kept as a string. Only a kind-1 (REG_SZ)
    /// value holding exactly "0" or "1" is interpreted.
    /// </summary>
    private static string FormatScreenSaverPolicy(JsonElement root)
    {
        SavedRegistryStringPreference saved = ReadRegistryStringPreference(
            root,
            @"SOFTWARE\Policies\Microsoft\Windows\Control Panel\Desktop",
            "ScreenSaveActive");
        if (!saved.Existed)
        {
            return "User screen saver policy: the saved value was absent. Restoring that absence does not guarantee a screen saver is enabled or runs.";
        }

        // The or-pattern applies to StringValue alone, so kind must be 1 and the text exactly "0"
        // or "1". A REG_SZ "2" or " 1" falls through to the type-only wording below.
        if (saved.Kind == 1 && saved.StringValue is "0" or "1")
        {
            return saved.StringValue == "0"
                ? "User screen saver policy: saved REG_SZ text 0, configured to prevent the screen saver. Effective session behavior is not verified."
                : "User screen saver policy: saved REG_SZ text 1, configured to allow the screen saver. This does not guarantee a saver runs or restore session history.";
        }

        // Unmapped kind numbers, such as 5, fall into the discard arm and read "Registry type
        // unknown".
        string type = saved.Kind switch
        {
            1 => "REG_SZ",
            2 => "REG_EXPAND_SZ",
            4 => "REG_DWORD",
            11 => "REG_QWORD",
            7 => "REG_MULTI_SZ",
            3 => "REG_BINARY",
            -1 => "REG_NONE",
            _ => "Registry type unknown",
        };
        return $"User screen saver policy: exact saved {type} type and data are retained without interpreting them as policy text 0 or 1. Effective session behavior is not verified.";
    }

    /// <summary>
    /// Shared formatter for per-capability consent keys. The caller supplies the label and key
    /// path, and the value name is always "Value".
    /// </summary>
    private static string FormatCapabilityConsent(JsonElement root, string label, string keyPath)
    {
        SavedRegistryStringPreference saved = ReadRegistryStringPreference(root, keyPath, "Value");
        // KeyExisted separates a key that had no value from a key that was missing altogether, and
        // that choice decides the restore wording.
        if (!saved.Existed)
        {
            return saved.KeyExisted
                ? $"{label}: no explicit current-user decision was stored; restore will remove only the MOLDS-created value."
                : $"{label}: the current-user consent key and value were absent; restore will preserve that exact absence.";
        }

        // Unlike the screen saver mapping, an unmapped kind keeps its number; for example, 5 gives
        // "Registry kind 5".
        string type = saved.Kind switch
        {
            1 => "REG_SZ",
            2 => "REG_EXPAND_SZ",
            4 => "REG_DWORD",
            11 => "REG_QWORD",
            7 => "REG_MULTI_SZ",
            3 => "REG_BINARY",
            -1 => "REG_NONE",
            null => "Registry type unknown",
            _ => $"Registry kind {saved.Kind}",
        };
        // The saved text is quoted only for REG_SZ values "Allow", "Deny" or "Prompt", compared
        // case-sensitively. Anything else is described without its data.
        return saved.Kind == 1 && saved.StringValue is "Allow" or "Deny" or "Prompt"
            ? $"{label}: exact saved {type} value '{saved.StringValue}'. Effective app access is not verified."
            : $"{label}: exact saved {type} type, data, and existence state retained without interpretation. Effective app access is not verified.";
    }

    /// <summary>
    /// Finds the single entry in root.Keys whose KeyPath matches keyPath ignoring case, then the
    /// single entry in its Values whose ValueName matches. It returns the existence flags, kind and
    /// optional string text. Zero or several matches at either level throw, so entries "SOFTWARE\X"
    /// and "software\x" count as a duplicate.
    /// </summary>
    private static SavedRegistryStringPreference ReadRegistryStringPreference(
        JsonElement root,
        string keyPath,
        string valueName)
    {
        JsonElement keys = RequireProperty(root, "Keys");
        if (keys.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The saved Registry string preference backup has no valid key list.");
        }

        JsonElement? key = null;
        foreach (JsonElement candidate in keys.EnumerateArray())
        {
            if (string.Equals(RequireString(candidate, "KeyPath"), keyPath, StringComparison.OrdinalIgnoreCase))
            {
                // The conditional throw enforces uniqueness while the scan continues, so a
                // duplicate later in the list is still caught after the first match.
                key = key is null ? candidate : throw new InvalidDataException(
                    $@"The saved Registry string preference key '{keyPath}' is duplicated.");
            }
        }

        if (key is null)
        {
            throw new InvalidDataException(
                $@"The saved Registry string preference key '{keyPath}' is missing.");
        }

        // KeyExisted is required even when the value is found, because callers use it to phrase
        // absent values.
        bool keyExisted = RequireBoolean(key.Value, "KeyExisted");
        JsonElement values = RequireProperty(key.Value, "Values");
        JsonElement? value = null;
        foreach (JsonElement candidate in values.EnumerateArray())
        {
            if (string.Equals(RequireString(candidate, "ValueName"), valueName, StringComparison.OrdinalIgnoreCase))
            {
                value = value is null ? candidate : throw new InvalidDataException(
                    $@"The saved Registry string preference value '{keyPath}\{valueName}' is duplicated.");
            }
        }

        if (value is null)
        {
            throw new InvalidDataException(
                $@"The saved Registry string preference value '{keyPath}\{valueName}' is missing.");
        }

        JsonElement snapshot = RequireProperty(value.Value, "Snapshot");
        bool existed = RequireBoolean(snapshot, "Existed");
        // For an absent value, Kind and Value are not read, so the snapshot may omit them; kind
        // and text come back null.
        if (!existed)
        {
            return new SavedRegistryStringPreference(keyExisted, false, null, null);
        }

        int kind = RequireInt32(snapshot, "Kind");
        JsonElement data = RequireProperty(snapshot, "Value");
        // StringValue is optional. A missing or non-string StringValue returns null text but keeps
        // the kind, which callers render as uninterpreted data.
        string? text = data.TryGetProperty("StringValue", out JsonElement stringValue)
            && stringValue.ValueKind == JsonValueKind.String
                ? stringValue.GetString()
                : null;
        return new SavedRegistryStringPreference(keyExisted, true, kind, text);
    }

    /// <summary>
    /// Maps the AllowTelemetry DWORD to a level name, with fixed texts for 0 through 3.
    /// </summary>
    private static string FormatDiagnosticData(JsonElement root)
    {
        SavedRegistryPreference saved = ReadRegistryPreference(
            root,
            @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
            "AllowTelemetry");
        if (!saved.Existed)
        {
            return saved.KeyExisted
                ? "Allow Diagnostic Data was not explicitly configured; restore will remove only the MOLDS-created value."
                : "The DataCollection policy key and AllowTelemetry value were absent; restore will preserve that exact absence.";
        }

        // The switch uses DwordValue alone and does not look at Kind. A null DwordValue (no Int32
        // DWordValue captured) gets the generic wording, and 7, for example, reads "Exact saved
        // AllowTelemetry DWORD value 7."
        return saved.DwordValue switch
        {
            0 => "Allow Diagnostic Data: value 0 (Diagnostic data off where supported; equivalent to Required on other editions).",
            1 => "Allow Diagnostic Data: Required (saved DWORD value 1).",
            2 => "Allow Diagnostic Data: legacy Enhanced level (saved DWORD value 2).",
            3 => "Allow Diagnostic Data: Optional (saved DWORD value 3).",
            null => "Exact saved AllowTelemetry Registry value, type, and existence state.",
            var value => $"Exact saved AllowTelemetry DWORD value {value}.",
        };
    }

    /// <summary>
    /// Performs the same two-level lookup as ReadRegistryStringPreference but is stricter about
    /// shape. Every key and value entry must be an object, Values must be an array, and an existing
    /// value must have an object Value. It returns the existence flags, kind and the DWordValue as
    /// an Int32 when one was captured.
    /// </summary>
    private static SavedRegistryPreference ReadRegistryPreference(
        JsonElement root,
        string keyPath,
        string valueName)
    {
        JsonElement keys = RequireProperty(root, "Keys");
        if (keys.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The saved Registry preference backup has no valid key list.");
        }

        JsonElement? key = null;
        foreach (JsonElement candidate in keys.EnumerateArray())
        {
            // Every key entry is checked, not only matching ones, so a malformed entry anywhere in
            // the list fails the read.
            if (candidate.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(
                    "The saved Registry preference key entry is malformed.");
            }

            if (!string.Equals(
                RequireString(candidate, "KeyPath"),
                keyPath,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            key = key is null
                ? candidate
                : throw new InvalidDataException(
                    "The saved Registry preference key '" + keyPath + "' is duplicated.");
        }

        if (key is null)
        {
            throw new InvalidDataException(
                "The saved Registry preference key '" + keyPath + "' is missing.");
        }

        bool keyExisted = RequireBoolean(key.Value, "KeyExisted");
        JsonElement values = RequireProperty(key.Value, "Values");
        if (values.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(
                "The saved Registry preference key '" + keyPath + "' has no valid value list.");
        }

        JsonElement? value = null;
        foreach (JsonElement candidate in values.EnumerateArray())
        {
            // Value entries get the same check: one non-object entry anywhere in the list fails
            // the read, even if it is not the value being looked up.
            if (candidate.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(
                    "The saved Registry preference value entry is malformed.");
            }

            if (!string.Equals(
                RequireString(candidate, "ValueName"),
                valueName,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            value = value is null
                ? candidate
                : throw new InvalidDataException(
                    $@"The saved Registry preference value '{keyPath}\{valueName}' is duplicated.");
        }

        if (value is null)
        {
            throw new InvalidDataException(
                $@"The saved Registry preference value '{keyPath}\{valueName}' is missing.");
        }

        JsonElement snapshot = RequireProperty(value.Value, "Snapshot");
        bool existed = RequireBoolean(snapshot, "Existed");
        if (!existed)
        {
            // For an absent value, kind and DWORD are null, so callers must test Existed before
            // using them.
            return new SavedRegistryPreference(keyExisted, false, null, null);
        }

        int kind = RequireInt32(snapshot, "Kind");
        JsonElement savedValue = RequireProperty(snapshot, "Value");
        if (savedValue.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                $@"The saved Registry preference value '{keyPath}\{valueName}' has no captured data.");
        }

        // DWordValue is optional. A missing, null, fractional or out-of-Int32-range number yields
        // null; for example, 4294967295 gives null even when kind is 4.
        int? dword = TryGetInt32(savedValue, "DWordValue");
        return new SavedRegistryPreference(keyExisted, true, kind, dword);
    }

    /// <summary>
    /// Reports the same value name under two different keys and joins them with a space. Both keys
    /// must be present in the backup, and 0 and 1 read as shown and hidden.
    /// </summary>
    private static string FormatControlPanelDesktopIcon(JsonElement root)
    {
        string modern = FormatQolDwordPreference(
            root,
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel",
            "{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}",
            "Control Panel icon (modern desktop)",
            (0, "shown"),
            (1, "hidden"));
        string classic = FormatQolDwordPreference(
            root,
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\ClassicStartMenu",
            "{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}",
            "Control Panel icon (classic desktop mode)",
            (0, "shown"),
            (1, "hidden"));
        return modern + " " + classic;
    }

    /// <summary>
    /// Uses a different backup shape from the other methods: two key-existence flags at the root
    /// plus one DefaultValue snapshot. Both flags are required even when the default value existed.
    /// </summary>
    private static string FormatClassicContextMenu(JsonElement root)
    {
        bool clsidExisted = RequireBoolean(root, "ClsidKeyExisted");
        bool inprocExisted = RequireBoolean(root, "InprocServer32KeyExisted");
        JsonElement defaultValue = RequireProperty(root, "DefaultValue");
        if (!RequireBoolean(defaultValue, "Existed"))
        {
            // With no default value, the text depends on which keys existed. A present
            // InprocServer32 is checked first, then a present CLSID key, then the case where
            // neither existed.
            return !inprocExisted
                ? clsidExisted
                    ? "Classic context-menu override: InprocServer32 was absent; existing CLSID parent preserved."
                    : "Classic context-menu override: CLSID and InprocServer32 keys were absent."
                : "Classic context-menu override: default value was absent; existing InprocServer32 key preserved.";
        }

        int kind = RequireInt32(defaultValue, "Kind");
        JsonElement value = RequireProperty(defaultValue, "Value");
        // A string is shown only when Value is an object with a string StringValue. Otherwise only
        // the kind number is reported.
        string? text = value.ValueKind == JsonValueKind.Object
                && value.TryGetProperty("StringValue", out JsonElement stringValue)
                && stringValue.ValueKind == JsonValueKind.String
            ? stringValue.GetString()
            : null;
        return text is null
            ? $"Classic context-menu override: exact saved default Registry value and kind {kind}."
            : $"Classic context-menu override: saved default string '{text}' (Registry kind {kind}).";
    }

    /// <summary>
    /// Requires exactly one key with exactly two values before formatting. Extra saved entries are
    /// therefore rejected, even though the lookups below find their values by name.
    /// </summary>
    private static string FormatSettingsSyncPolicy(JsonElement root)
    {
        JsonElement keys = RequireProperty(root, "Keys");
        if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 1)
        {
            throw new InvalidDataException("The saved settings-sync scope must contain one selected key.");
        }

        JsonElement values = RequireProperty(keys[0], "Values");
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 2)
        {
            throw new InvalidDataException("The saved settings-sync scope must contain both selected values.");
        }

        // The policy value uses 2 rather than 1 as its enabled state, while the override value
        // uses 1. Other DWORDs print as raw numbers.
        return FormatQolDwordPreference(
                root,
                @"Software\Policies\Microsoft\Windows\SettingSync",
                "DisableSettingSync",
                "Device settings-sync policy",
                (0, "policy disabled"),
                (2, "policy enabled"))
            + " "
            + FormatQolDwordPreference(
                root,
                @"Software\Policies\Microsoft\Windows\SettingSync",
                "DisableSettingSyncUserOverride",
                "User override prevention",
                (0, "override allowed"),
                (1, "override prevented"));
    }

    private static string FormatQolDwordPreference(
        JsonElement root,
        string keyPath,
        string valueName,
        string label,
        params (int ExpectedValue, string KnownState)[] knownStates)
    {
        SavedRegistryPreference saved = ReadRegistryPreference(root, keyPath, valueName);
        if (!saved.Existed)
        {
            return saved.KeyExisted
                ? label + ": not explicitly configured (saved value absent)."
                : label + ": not explicitly configured (saved key and value absent).";
        }

        if (saved.Kind != 4 || saved.DwordValue is null)
        {
            return label + ": exact saved non-DWORD Registry value and type.";
        }

        int value = saved.DwordValue.Value;
        // Matching stops at the first equal ExpectedValue, so if knownStates repeats a value, the
        // earlier label wins.
        foreach ((int expectedValue, string knownState) in knownStates)
        {
            if (value == expectedValue)
            {
                return $"{label}: {knownState} (saved DWORD value {value}).";
            }
        }

        return $"{label}: exact saved DWORD value {value}.";
    }

    /// <summary>
    /// Reads two values under the same policy leaf, maps 0 and 1 to disabled and enabled for each,
    /// and joins the results with a space.
    /// </summary>
    private static string FormatEdgeBackground(JsonElement root)
    {
        string background = FormatQolDwordPreference(
            root,
            AppEdgePolicyLeaf,
            "BackgroundModeEnabled",
            "Edge background mode",
            (0, "disabled"),
            (1, "enabled"));
        string startupBoost = FormatQolDwordPreference(
            root,
            AppEdgePolicyLeaf,
            "StartupBoostEnabled",
            "Edge Startup Boost",
            (0, "disabled"),
            (1, "enabled"));
        return background + " " + startupBoost;
    }

    /// <summary>
    /// Summarizes one startup entry. The backup must hold a Definition and a Snapshot, and
    /// DisplayName must equal ValueName exactly, including case, or the backup is rejected.
    /// </summary>
    private static string FormatStartupEntry(JsonElement root)
    {
        JsonElement definition = RequireProperty(root, "Definition");
        JsonElement snapshot = RequireProperty(root, "Snapshot");
        string displayName = RequireString(definition, "DisplayName");
        string valueName = RequireString(definition, "ValueName");
        if (!string.Equals(displayName, valueName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The startup restore backup has inconsistent display and Registry identities.");
        }

        // An entry that did not exist skips the Kind and Value checks.
        if (!RequireBoolean(snapshot, "Existed"))
        {
            return $"Startup entry '{displayName}' was absent when the transaction backup was captured.";
        }

        int kind = RequireInt32(snapshot, "Kind");
        // Value is required only to be present. Its content is not shown; only the raw kind number
        // is.
        RequireProperty(snapshot, "Value");
        return $"Startup entry '{displayName}': exact command, Registry type {kind}, value name, and Registry view saved for restore.";
    }

    /// <summary>
    /// Fixed 0/1 variant of FormatQolDwordPreference for callers that already hold a
    /// SavedRegistryPreference. For example, kind 4 with DWORD 1 and oneState "enabled" gives
    /// "label: enabled (saved DWORD value 1).", while DWORD 2 gives "label: exact saved DWORD value
    /// 2."
    /// </summary>
    private static string FormatDwordPreference(
        string label,
        SavedRegistryPreference saved,
        string zeroState,
        string oneState)
    {
        if (!saved.Existed)
        {
            return saved.KeyExisted
                ? label + ": not explicitly configured (saved value absent)."
                : label + ": not explicitly configured (saved key and value absent).";
        }

        if (saved.Kind != 4 || saved.DwordValue is null)
        {
            return label + ": exact saved non-DWORD Registry value and type.";
        }

        return saved.DwordValue switch
        {
            0 => $"{label}: {zeroState} (saved DWORD value 0).",
            1 => $"{label}: {oneState} (saved DWORD value 1).",
            var value => $"{label}: exact saved DWORD value {value}.",
        };
    }

    /// <summary>
    /// TryGetProperty needs element to be a JSON object. On any other kind the library throws
    /// InvalidOperationException instead of reaching the InvalidDataException here.
    /// </summary>
    private static JsonElement RequireProperty(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value)
            ? value
            : throw new InvalidDataException($"The saved backup is missing '{name}'.");

    private static string RequireString(JsonElement element, string name)
    {
        JsonElement value = RequireProperty(element, name);
        // Non-string kinds, including JSON null, are rejected with the "not a string" message.
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? throw new InvalidDataException($"The saved backup value '{name}' is empty.")
            : throw new InvalidDataException($"The saved backup value '{name}' is not a string.");
    }

    private static bool RequireBoolean(JsonElement element, string name)
    {
        JsonElement value = RequireProperty(element, name);
        // Only literal true and false are accepted; 0, 1 or "true" throw.
        return value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : throw new InvalidDataException($"The saved backup value '{name}' is not Boolean.");
    }

    private static int RequireInt32(JsonElement element, string name)
    {
        JsonElement value = RequireProperty(element, name);
        // For non-number kinds the library throws InvalidOperationException. Numbers that are
        // fractional or outside Int32 range reach the InvalidDataException.
        return value.TryGetInt32(out int converted)
            ? converted
            : throw new InvalidDataException($"The saved backup value '{name}' is not Int32.");
    }

    private static uint RequireUInt32(JsonElement element, string name)
    {
        JsonElement value = RequireProperty(element, name);
        // Follows the same rule for UInt32, so negative numbers also fail.
        return value.TryGetUInt32(out uint converted)
            ? converted
            : throw new InvalidDataException($"The saved backup value '{name}' is not UInt32.");
    }

    /// <summary>
    /// Lenient counterpart of RequireInt32: a missing property, JSON null, or a number that is
    /// fractional or out of Int32 range yields null. Other non-number kinds, such as strings, still
    /// make the library call throw.
    /// </summary>
    private static int? TryGetInt32(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value)
                && value.ValueKind != JsonValueKind.Null
                && value.TryGetInt32(out int converted)
            ? converted
            : null;

    private static string OnOff(bool value) => value ? "On" : "Off";

    /// <summary>
    /// Returns the canonical lower-case id when the input matches one of the two supported ids
    /// ignoring case, and null otherwise.
    /// </summary>
    private static string? EdgeBackgroundPresentationId(string id)
    {
        foreach (string candidate in new[]
        {
            "apps.edge.disable-background-mode-policy",
            "apps.edge.disable-startup-boost-policy",
        })
        {
            if (id.Equals(candidate, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike EdgeBackgroundPresentationId, this match is exact and case-sensitive; any other
    /// spelling throws InvalidDataException.
    /// </summary>
    private static string EdgeBackgroundValueName(string id) => id switch
    {
        "apps.edge.disable-background-mode-policy" => "BackgroundModeEnabled",
        "apps.edge.disable-startup-boost-policy" => "StartupBoostEnabled",
        _ => throw new InvalidDataException("The selected Edge policy identity is unsupported."),
    };

    /// <summary>
    /// Passes the canonical id, policy parent and leaf, and the single value name to the shared
    /// browser-policy check. Because EdgeBackgroundValueName is case-sensitive, a differently cased
    /// id throws here.
    /// </summary>
    private static void ValidateEdgeBackgroundOriginal(
        string id,
        BackupArtifact backup) => ValidateSelectedBrowserPolicyOriginal(
        id,
        backup,
        EdgeBackgroundPresentationId(id)!,
        AppEdgePolicyParent,
        AppEdgePolicyLeaf,
        [EdgeBackgroundValueName(id)]);

    /// <summary>
    /// Any id other than the exact background-mode id, including a differently cased one, gets the
    /// Startup Boost label.
    /// </summary>
    private static string EdgeBackgroundLabel(string id) =>
        id == "apps.edge.disable-background-mode-policy"
            ? "Edge background-mode policy"
            : "Edge Startup Boost policy";

    /// <summary>
    /// Formats the one value the id selects and maps 0 and 1 to "requested off" and "requested on".
    /// It then appends fixed text on what restore does not recover.
    /// </summary>
    private static string FormatEdgeBackgroundOriginal(string id, JsonElement root) =>
        FormatQolDwordPreference(
            root,
            AppEdgePolicyLeaf,
            EdgeBackgroundValueName(id),
            EdgeBackgroundLabel(id),
            (0, "selected feature requested off"),
            (1, "selected feature requested on"))
        + " Saved policy-container observations do not prove creation or ownership. Restore requires fresh device and ownership checks; browser processes, session state and earlier runtime behavior are not recovered.";

    private static string EdgeBackgroundScope(string id) =>
        "This device · " + EdgeBackgroundLabel(id) + " only; other policies, updates, tasks, profiles and WebView2 are separate";

    /// <summary>
    /// Case-insensitive test for the two update-policy ids that the two methods below handle.
    /// </summary>
    private static bool IsEdgeManualUpdatePresentation(string id) =>
        id.Equals("apps.edge.manual-channel-updates-policy", StringComparison.OrdinalIgnoreCase)
        || id.Equals("apps.edge.disable-channel-updates-policy", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Canonicalizes the id: the disable-channel id in any casing maps to its lower-case form, and
    /// every other id is treated as the manual-channel id.
    /// </summary>
    private static void ValidateEdgeManualUpdateOriginal(string id, BackupArtifact backup) =>
        ValidateSelectedBrowserPolicyOriginal(
            id,
            backup,
            id.Equals("apps.edge.disable-channel-updates-policy", StringComparison.OrdinalIgnoreCase)
                ? "apps.edge.disable-channel-updates-policy"
                : "apps.edge.manual-channel-updates-policy",
            AppEdgePolicyParent,
            AppEdgeUpdaterPolicyLeaf,
            ["UpdateDefault"]);

    /// <summary>
    /// No known states are passed, so every DWORD UpdateDefault prints as its raw number.
    /// </summary>
    private static string FormatEdgeManualUpdateOriginal(JsonElement root) =>
        FormatQolDwordPreference(
            root,
            AppEdgeUpdaterPolicyLeaf,
            "UpdateDefault",
            "Edge Update channel default")
        + " Saved policy-container observations do not prove creation or ownership. Restore requires fresh device and ownership checks; installed versions, downloaded updates and earlier update history are not recovered.";
}
