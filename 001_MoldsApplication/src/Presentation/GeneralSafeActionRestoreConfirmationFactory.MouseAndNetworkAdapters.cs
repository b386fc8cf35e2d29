/*
 * Builds restore confirmation contracts for saved GPU ECC, GPU driver registry, network adapter
 * binding and network adapter keyword originals, and checks and formats saved mouse acceleration
 * originals. Each Create method first reads the backup through a Read helper, which throws
 * InvalidDataException when anything in the backup does not match. Only then does it fill a
 * contract from the saved originals and call Validate before returning it. The Is predicates sort
 * a backup by its single "scope" metadata entry, and the readers use that scope to tell a normal
 * receipt from a reset receipt. Mouse checks branch on schema version: version 1 holds a bare
 * logical tuple, and version 2 holds a composite logical and persistent registry payload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Molds.Core.Domain;
using Molds.Core.Gpu;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    private static GeneralSafeActionRestoreConfirmationContract CreateNvidiaEccConfirmation(
        string tweakId,
        string displayTitle,
        string currentState,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        // The backup is read before the contract exists, so a malformed backup throws here and no
        // half-built confirmation is produced.
        var originals = ReadNvidiaEccBackup(tweakId, backup);
        var confirmation = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = tweakId,
            Title = $"Restore {displayTitle}",
            Description = "Stores the saved ECC setting on each NVIDIA GPU again. NVIDIA stores the ECC setting on the GPU; the active ECC mode changes after a Windows restart.",
            CurrentState = currentState,
            SavedPreviousState = $"Saved originals: {string.Join("; ", originals)}.",
            ScopeLabel = "The stored ECC configuration of the NVIDIA GPUs MOLDS changed (NVAPI)",
            SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Restores only GPUs that still hold the setting MOLDS stored; a GPU changed elsewhere is kept as it is.",
            ConfirmButtonLabel = "Restore saved setting"
        };
        // Validate runs after every property is set, so its checks see the finished contract and
        // an invalid one is never returned.
        confirmation.Validate();
        return confirmation;
    }

    private static GeneralSafeActionRestoreConfirmationContract CreateGpuDriverRegistryConfirmation(
        string tweakId,
        string displayTitle,
        string currentState,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        var originals = ReadGpuDriverRegistryBackup(tweakId, backup);
        // The definition supplies the vendor and service names used in the description and scope
        // labels.
        var definition = GpuDriverRegistryDefinitions.FindForward(tweakId);
        var confirmation = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = tweakId,
            Title = $"Restore {displayTitle}",
            Description = $"Returns the saved {definition.VendorName} driver values. The display driver reads these values when it loads, so a Windows restart is needed before they take effect.",
            CurrentState = currentState,
            SavedPreviousState = $"Saved originals: {string.Join("; ", originals)}.",
            ScopeLabel = $"{definition.VendorName} display adapters bound to a PCI device, the {definition.ServiceName} driver key and their MSI properties",
            SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Restores only values that still hold what MOLDS wrote; a value changed or removed elsewhere is kept as it is.",
            ConfirmButtonLabel = "Restore saved values"
        };
        confirmation.Validate();
        return confirmation;
    }

    /// <summary>
    /// Throws InvalidDataException when the saved mouse backup has an unsupported shape and returns
    /// quietly otherwise. Schema 1 checks only the logical tuple at the payload root. Every other
    /// version must be exactly 2, with the composite layout and its seven metadata entries.
    /// </summary>
    private static void ValidateMouseBackupPresentation(BackupArtifact backup)
    {
        // A payload that is not valid JSON throws JsonException here, and this method does not
        // convert it.
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;

        if (backup.SchemaVersion == 1)
        {
            ValidateMouseLogicalPresentation(root, historical: true);
            return;
        }

        // These seven names are the complete metadata set that schema 2 requires.
        var expectedFields = new[]
        {
            "scope", "registry-context", "mouse-caller",
            "mouse-origin-transaction", "mouse-observation-start",
            "mouse-observation-end", "mouse-contract"
        };
        // The count must equal seven and each expected name must pass HasSingleMetadata, so both a
        // missing key and an extra key fail. Scope and contract strings are compared with ordinal,
        // case-sensitive equality.
        if (backup.SchemaVersion != 2 ||
            backup.Metadata is null ||
            backup.Metadata.Count != expectedFields.Length ||
            expectedFields.Any(name => !HasSingleMetadata(backup, name, out _)) ||
            backup.Metadata["scope"] != "MouseAccelerationSpiAndPersistent" ||
            backup.Metadata["mouse-contract"] != "spi-explicit-persist-v1")
        {
            throw new InvalidDataException("The saved mouse original has no supported composite scope and context.");
        }

        // The composite root nests the tuple under Logical, which gets the strict check with its
        // three fields required.
        RequireRegistryOriginalFields(root, ["Logical", "Persistent"]);
        ValidateMouseLogicalPresentation(
            root.GetProperty("Logical"),
            historical: false);

        var preference = root.GetProperty("Persistent");
        RequireRegistryOriginalFields(preference, ["Keys"]);
        var keys = preference.GetProperty("Keys");
        // Exactly one key entry is accepted; an empty array or a second key both throw.
        if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 1)
        {
            throw new InvalidDataException(
                "The saved mouse original must contain its single selected preference key.");
        }

        var key = keys[0];
        RequireRegistryOriginalFields(key, ["KeyPath", "KeyExisted", "Values"]);
        // Key paths are compared case-insensitively, as Windows registry key names are.
        if (!string.Equals(
                RequireString(key, "KeyPath"),
                MousePreferenceKey,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The saved mouse original refers to another preference key.");
        }

        var keyExisted = RequireBoolean(key, "KeyExisted");
        var values = key.GetProperty("Values");
        // The array length must equal the number of preference names, which together with the
        // removal loop below forces a one-to-one match.
        if (values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() != MousePreferenceNames.Length)
        {
            throw new InvalidDataException(
                "The saved mouse original must contain exactly its three stored preferences.");
        }

        // Each value name must remove an entry from this set, so an unknown name fails and a
        // repeated one fails on its second occurrence. For example, with names A, B, C and values
        // A, A, C, the length check passes but the second A finds nothing to remove and throws.
        var names = new HashSet<string>(MousePreferenceNames, StringComparer.OrdinalIgnoreCase);
        foreach (var value in values.EnumerateArray())
        {
            RequireRegistryOriginalFields(value, ["ValueName", "Snapshot"]);
            if (!names.Remove(RequireString(value, "ValueName")))
            {
                throw new InvalidDataException(
                    "The saved mouse original contains another or repeated preference name.");
            }

            // Each snapshot is checked against the key's KeyExisted flag, so a snapshot that
            // disagrees with whether the key existed is caught here.
            ValidateRegistryOriginalPresentation(keyExisted, value.GetProperty("Snapshot"));
        }

        ValidateCurrentUserContextPresentation(backup.Metadata["registry-context"]);
        // The caller metadata is itself a JSON document; a non-JSON value throws JsonException on
        // parse.
        using var caller = JsonDocument.Parse(backup.Metadata["mouse-caller"]);
        RequireRegistryOriginalFields(
            caller.RootElement,
            ["WindowStationName", "DesktopName"]);
        foreach (var required in new[] { "WindowStationName", "DesktopName" })
        {
            var value = RequireString(caller.RootElement, required);
            // Both names must be 1 to 2,047 characters long and contain no control characters; an
            // empty string fails.
            if (value.Length is < 1 or > 2_047 || value.Any(char.IsControl))
            {
                throw new InvalidDataException(
                    "The saved mouse caller observation is incomplete or malformed.");
            }
        }

        // The origin must be a hyphenated "D" GUID other than Guid.Empty. Both times must use the
        // round-trip "O" format with a zero offset, and the end may equal the start but not
        // precede it.
        if (!Guid.TryParseExact(
                backup.Metadata["mouse-origin-transaction"],
                "D",
                out var origin) ||
            origin == Guid.Empty ||
            !DateTimeOffset.TryParseExact(
                backup.Metadata["mouse-observation-start"],
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var observationStart) ||
            !DateTimeOffset.TryParseExact(
                backup.Metadata["mouse-observation-end"],
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var observationEnd) ||
            observationStart.Offset != TimeSpan.Zero ||
            observationEnd.Offset != TimeSpan.Zero ||
            observationEnd < observationStart)
        {
            throw new InvalidDataException(
                "The saved mouse origin or observation interval is malformed.");
        }
    }

    /// <summary>
    /// Historical tuples may carry any field set, as long as no names repeat case-insensitively.
    /// Current tuples must have exactly the three named fields. Both kinds then get the same range
    /// check.
    /// </summary>
    private static void ValidateMouseLogicalPresentation(
        JsonElement logical,
        bool historical)
    {
        if (historical)
        {
            if (logical.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("The historical mouse tuple is not an object.");
            }
            // A JSON object can hold both "Threshold1" and "threshold1"; the case-insensitive set
            // rejects this, so the field reads below cannot pick an ambiguous property.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in logical.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InvalidDataException("The historical mouse tuple has ambiguous fields.");
                }
            }
        }
        else
        {
            RequireRegistryOriginalFields(
                logical,
                ["Threshold1", "Threshold2", "AccelerationLevel"]);
        }

        // Both thresholds must be zero or more and the acceleration level must be 0, 1 or 2; for
        // example, a level of 3 or a threshold of -1 throws.
        if (RequireInt32(logical, "Threshold1") < 0 ||
            RequireInt32(logical, "Threshold2") < 0 ||
            RequireInt32(logical, "AccelerationLevel") is < 0 or > 2)
        {
            throw new InvalidDataException(
                "The saved logical mouse tuple is outside the supported API range.");
        }
    }

    /// <summary>
    /// Threshold1 at the root marks a schema 1 payload, matching the validator, which reads schema
    /// 1 tuples at the root and schema 2 tuples under Logical.
    /// </summary>
    private static string GetMouseScopeLabel(string payloadJson)
    {
        using var document = JsonDocument.Parse(payloadJson);
        return document.RootElement.TryGetProperty("Threshold1", out _)
            ? "Current user · historical logical mouse tuple; restored only from the exact disabled state MOLDS wrote"
            : "Current user · SPI mouse parameters and three stored mouse preferences; caller observations are not lifetime guarantees";
    }

    /// <summary>
    /// Uses the same root Threshold1 test as the scope label to tell historical tuples from
    /// composite payloads.
    /// </summary>
    private static string FormatMouseOriginal(JsonElement root)
    {
        if (root.TryGetProperty("Threshold1", out _))
        {
            return FormatMouse(root) +
                   " Historical original: Restore returns this tuple and the three stored values Windows keeps for it, only while the exact disabled state MOLDS wrote is present. Stored types from before that change were not acquired.";
        }

        // Fragments are gathered in a fixed order (the logical tuple, then one per preference
        // name) and joined with spaces at the end.
        var values = new List<string> { "Logical SPI: " + FormatMouse(root.GetProperty("Logical")) };
        foreach (var name in MousePreferenceNames)
        {
            var saved = ReadRegistryStringPreference(root.GetProperty("Persistent"), MousePreferenceKey, name);
            // Branch order matters: an absent value comes first, then REG_SZ holding 1 to 10 ASCII
            // digits, then DWORD, and any other case falls to the generic description. For
            // example, REG_SZ "10" is shown as text, while REG_SZ "abc" or an empty string falls
            // through to "exact saved REG_SZ type".
            if (!saved.Existed)
            {
                values.Add(name + ": saved value absent; only the MOLDS-created value is removed on Restore.");
            }
            else if (saved.Kind == 1 &&
                     saved.StringValue is { Length: > 0 and <= 10 } stored &&
                     stored.All(char.IsAsciiDigit))
            {
                values.Add(name + ": saved REG_SZ text " + stored + ".");
            }
            else if (saved.Kind == 4)
            {
                var display = ReadRegistryPreference(root.GetProperty("Persistent"), MousePreferenceKey, name);
                // The DWORD is reread through ReadRegistryPreference and cast to uint for display.
                // If DwordValue holds a signed value, -1 appears as 4294967295.
                values.Add(name + ": saved REG_DWORD " + ((uint)display.DwordValue!.Value).ToString(CultureInfo.InvariantCulture) + ".");
            }
            else
            {
                // Kind 4 never reaches this switch. REG_SZ reaches it only when its text failed
                // the digit test, and any unlisted kind gets the generic "Registry type".
                var type = saved.Kind switch
                {
                    -1 => "REG_NONE",
                    1 => "REG_SZ",
                    2 => "REG_EXPAND_SZ",
                    3 => "REG_BINARY",
                    7 => "REG_MULTI_SZ",
                    11 => "REG_QWORD",
                    _ => "Registry type"
                };
                values.Add(name + ": exact saved " + type + " type and data retained without interpretation.");
            }
        }

        // The closing sentence is always appended, whatever the individual preference states were.
        return string.Join(" ", values) + " Logical and stored states are separate; exact restoration requires fresh context and ownership checks.";
    }

    /// <summary>
    /// True only when metadata exists, "scope" passes HasSingleMetadata, and its value is one of
    /// the two binding scopes.
    /// </summary>
    private static bool IsNetworkAdapterBindingBackup(BackupArtifact backup) =>
        backup.Metadata is not null &&
        HasSingleMetadata(backup, "scope", out var scope) &&
        (scope == "network-adapter-binding-v1" ||
         scope == "network-adapter-binding-reset-v1");

    private static (bool ResetArtifact, IReadOnlyList<string> Originals) ReadNetworkAdapterBindingBackup(
        string tweakId,
        BackupArtifact backup)
    {
        // An undeclared tweak id throws before the backup itself is inspected.
        var definition = Molds.Core.Network.NetworkAdapterBindingDefinitions.Find(tweakId)
            ?? throw new InvalidDataException("The saved binding receipt references an undeclared network component.");
        HasSingleMetadata(backup, "scope", out var scope);
        // A reset receipt carries one more metadata entry ("operation") than a normal receipt.
        var resetArtifact = scope == "network-adapter-binding-reset-v1";
        // Identity checks: the tweak id matches case-insensitively, the schema is 1, and there are
        // 2 metadata entries (scope, component) or 3 for a reset (plus operation
        // "windows-default-reset"). A reset receipt with only 2 entries therefore fails on the
        // count.
        if (!string.Equals(backup.TweakId, definition.Id, StringComparison.OrdinalIgnoreCase) ||
            backup.SchemaVersion != 1 ||
            backup.Metadata.Count != (resetArtifact ? 3 : 2) ||
            !HasSingleMetadata(backup, "component", out var component) ||
            component != definition.ComponentId ||
            resetArtifact && (!HasSingleMetadata(backup, "operation", out var operation) ||
                              operation != "windows-default-reset"))
        {
            throw new InvalidDataException("The saved binding receipt has a different identity, schema or component.");
        }

        // JsonException thrown inside the try is rethrown as InvalidDataException with the
        // original as its inner exception, so callers see one exception type for bad receipts.
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            // The payload must name a non-empty origin transaction and the same component as the
            // definition, and it must list at least one binding.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("Origin", out var origin) ||
                !origin.TryGetGuid(out var originTransaction) ||
                originTransaction == Guid.Empty ||
                !root.TryGetProperty("ComponentId", out var componentId) ||
                componentId.GetString() != definition.ComponentId ||
                !root.TryGetProperty("Bindings", out var bindings) ||
                bindings.ValueKind != JsonValueKind.Array ||
                bindings.GetArrayLength() == 0)
            {
                throw new InvalidDataException("The saved binding receipt must list the adapter bindings.");
            }

            var originals = new List<string>();
            foreach (var element in bindings.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object ||
                    !element.TryGetProperty("AdapterName", out var adapterName) ||
                    adapterName.ValueKind != JsonValueKind.String ||
                    !element.TryGetProperty("Enabled", out var enabled) ||
                    enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new InvalidDataException("A saved adapter binding entry is malformed.");
                }

                // Each entry becomes "name: on" or "name: off" in array order; for example,
                // {"AdapterName":"Ethernet","Enabled":false} gives "Ethernet: off".
                originals.Add($"{adapterName.GetString()}: {(enabled.GetBoolean() ? "on" : "off")}");
            }

            return (resetArtifact, originals);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The saved binding receipt is malformed.", exception);
        }
    }

    /// <summary>
    /// The reset flag chooses both the description and the wording of the saved-state label, since
    /// a reset receipt records bindings from before a Windows default reset.
    /// </summary>
    private static GeneralSafeActionRestoreConfirmationContract CreateNetworkAdapterBindingConfirmation(
        string tweakId,
        string displayTitle,
        string currentState,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        var (resetArtifact, originals) = ReadNetworkAdapterBindingBackup(tweakId, backup);
        // The null-forgiving lookup depends on ReadNetworkAdapterBindingBackup having already
        // thrown for an undeclared tweak id.
        var definition = Molds.Core.Network.NetworkAdapterBindingDefinitions.Find(tweakId)!;
        var confirmation = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = tweakId,
            Title = $"Restore {displayTitle}",
            Description = resetArtifact
                ? $"Turns {definition.DisplayName} back off on the adapters where it was off before the Windows default reset. No restart."
                : $"Turns {definition.DisplayName} back on for the adapters where it was on before MOLDS turned it off. No restart.",
            CurrentState = currentState,
            SavedPreviousState = $"Saved {(resetArtifact ? "before the reset" : "bindings")}: {string.Join("; ", originals)}.",
            ScopeLabel = $"Network adapter bindings of {definition.DisplayName} only",
            SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Restores only bindings that still hold what MOLDS set; an adapter changed or removed elsewhere is kept as it is.",
            ConfirmButtonLabel = "Restore bindings"
        };
        confirmation.Validate();
        return confirmation;
    }

    /// <summary>
    /// Same shape as the binding predicate, but the reset scope comes from the
    /// NetworkAdapterKeywordResetScope constant.
    /// </summary>
    private static bool IsNetworkAdapterKeywordBackup(BackupArtifact backup) =>
        backup.Metadata is not null &&
        HasSingleMetadata(backup, "scope", out var scope) &&
        (scope == "network-adapter-keyword-v1" ||
         scope == NetworkAdapterKeywordResetScope);

    /// <summary>
    /// Only tweak ids with a declared keyword definition are checked; for those, a backup without a
    /// keyword scope is rejected. Any other tweak id passes unchanged.
    /// </summary>
    private static void RequireAdapterKeywordReceipt(string tweakId, BackupArtifact backup)
    {
        if (Molds.Core.Network.NetworkAdapterKeywordDefinitions.Find(tweakId) is not null &&
            !IsNetworkAdapterKeywordBackup(backup))
        {
            throw new InvalidDataException(
                "This adapter original predates adapter keyword receipts and cannot be restored here.");
        }
    }

    private static (bool ResetArtifact, IReadOnlyList<string> Originals) ReadNetworkAdapterKeywordBackup(
        string tweakId,
        BackupArtifact backup)
    {
        // Mirrors the binding reader, with the keyword taking the place of the component in the
        // identity checks.
        var definition = Molds.Core.Network.NetworkAdapterKeywordDefinitions.Find(tweakId)
            ?? throw new InvalidDataException("The saved adapter receipt references an undeclared keyword.");
        HasSingleMetadata(backup, "scope", out var scope);
        var resetArtifact = scope == NetworkAdapterKeywordResetScope;
        // The metadata count is 2 for a normal receipt (scope, keyword) and 3 for a reset receipt,
        // which also needs operation "windows-default-reset".
        if (!string.Equals(backup.TweakId, definition.Id, StringComparison.OrdinalIgnoreCase) ||
            backup.SchemaVersion != 1 ||
            backup.Metadata.Count != (resetArtifact ? 3 : 2) ||
            !HasSingleMetadata(backup, "keyword", out var keyword) ||
            keyword != definition.Keyword ||
            resetArtifact && (!HasSingleMetadata(backup, "operation", out var operation) ||
                              operation != "windows-default-reset"))
        {
            throw new InvalidDataException("The saved adapter receipt has a different identity, schema or keyword.");
        }

        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            // The payload needs a non-empty origin GUID, a Keyword equal to the definition's
            // keyword, and a non-empty Adapters array.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("Origin", out var origin) ||
                !origin.TryGetGuid(out var originTransaction) ||
                originTransaction == Guid.Empty ||
                !root.TryGetProperty("Keyword", out var keywordElement) ||
                keywordElement.GetString() != definition.Keyword ||
                !root.TryGetProperty("Adapters", out var adapters) ||
                adapters.ValueKind != JsonValueKind.Array ||
                adapters.GetArrayLength() == 0)
            {
                throw new InvalidDataException("The saved adapter receipt must list the selected adapters.");
            }

            var originals = new List<string>();
            foreach (var element in adapters.EnumerateArray())
            {
                // Every adapter entry needs a string Description and a Snapshot object with a
                // boolean Existed; any other shape throws.
                if (element.ValueKind != JsonValueKind.Object ||
                    !element.TryGetProperty("Description", out var description) ||
                    description.ValueKind != JsonValueKind.String ||
                    !element.TryGetProperty("Snapshot", out var snapshot) ||
                    snapshot.ValueKind != JsonValueKind.Object ||
                    !snapshot.TryGetProperty("Existed", out var existed) ||
                    existed.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new InvalidDataException("A saved adapter entry is malformed.");
                }

                string original;
                // Three display cases: an existing value with a string shows as keyword = "text",
                // an existing value without one shows as "exact saved type", and a missing value
                // shows as "not set (driver default)". For example, Description "Adapter 1" with
                // Existed true and StringValue "0" gives Adapter 1: K = "0" for keyword K.
                if (existed.GetBoolean() &&
                    snapshot.TryGetProperty("Value", out var value) &&
                    value.ValueKind == JsonValueKind.Object &&
                    value.TryGetProperty("StringValue", out var stringValue) &&
                    stringValue.ValueKind == JsonValueKind.String)
                {
                    original = definition.Keyword + " = \"" + stringValue.GetString() + "\"";
                }
                else
                {
                    original = existed.GetBoolean()
                        ? definition.Keyword + " exact saved type"
                        : definition.Keyword + " not set (driver default)";
                }
                originals.Add($"{description.GetString()}: {original}");
            }

            return (resetArtifact, originals);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The saved adapter receipt is malformed.", exception);
        }
    }

    private static GeneralSafeActionRestoreConfirmationContract CreateNetworkAdapterKeywordConfirmation(
        string tweakId,
        string displayTitle,
        string currentState,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        // The reset flag adds a reset-specific opening to the description; the text about the
        // brief adapter restart is appended in both cases.
        var (resetArtifact, originals) = ReadNetworkAdapterKeywordBackup(tweakId, backup);
        var confirmation = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = tweakId,
            Title = $"Restore {displayTitle}",
            Description = (resetArtifact
                              ? "Puts back the adapter values that were set outside MOLDS before the driver default reset. "
                              : "Returns each adapter's saved setting. ") +
                          "The network adapter restarts briefly (a few seconds) to apply this change; downloads, calls and online games disconnect during the restart.",
            CurrentState = currentState,
            SavedPreviousState = $"Saved {(resetArtifact ? "before the reset" : "originals")}: {string.Join("; ", originals)}.",
            ScopeLabel = "Present physical network adapters whose driver declares this setting",
            SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Restores only adapters that still hold what MOLDS wrote; an adapter changed or removed elsewhere is kept as it is.",
            ConfirmButtonLabel = "Restore and restart adapter"
        };
        confirmation.Validate();
        return confirmation;
    }

    /// <summary>
    /// True only when metadata exists and the single scope is one of the two keyword-set scopes,
    /// normal or reset.
    /// </summary>
    private static bool IsNetworkAdapterKeywordSetBackup(BackupArtifact backup) =>
        backup.Metadata is not null &&
        HasSingleMetadata(backup, "scope", out var scope) &&
        (scope == "network-adapter-keyword-set-v1" ||
         scope == "network-adapter-keyword-set-reset-v1");
}
