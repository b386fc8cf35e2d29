/*
 * Checks saved backup artifacts for browser policies, the first-sign-in policy, updater service
 * startup, GPU driver registry values and ECC settings, and turns them into text for a restore
 * confirmation. Each validator parses the artifact's PayloadJson and metadata and enforces exact
 * identity, schema version and key and value shape. JSON and argument failures are rethrown as
 * InvalidDataException, so callers only have to handle one exception type. The formatting and
 * reading methods then read the same payload and assume that shape. The updater path ends in a
 * confirmation contract built from the recorded service names, which runs its own Validate call
 * before it is returned.
 */
using System.Text.Json;
using Molds.Core.Domain;
using Molds.Core.Gpu;

namespace Molds.Application.Presentation;

/// <summary>
/// Enumerates and validates saved preference keys before presenting an exact restore selection.
/// </summary>
public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Accepts the backup only when its payload lists exactly two key entries. One is parentPath
    /// with no values. The other is leafPath, which must hold each name in valueNames exactly once.
    /// Paths and value names are compared case-insensitively. The method returns nothing, and any
    /// mismatch throws InvalidDataException.
    /// </summary>
    private static void ValidateSelectedBrowserPolicyOriginal(
        string id,
        BackupArtifact backup,
        string canonical,
        string parentPath,
        string leafPath,
        params string[] valueNames)
    {
        // The caller's id must equal canonical with exact casing. The stored TweakId may differ
        // only in casing. Only schema version 2 is accepted.
        if (canonical is null || !string.Equals(id, canonical, StringComparison.Ordinal)
            || !string.Equals(backup.TweakId, canonical, StringComparison.OrdinalIgnoreCase)
            || backup.SchemaVersion != 2)
        {
            throw new InvalidDataException(
                "The browser policy original identity or schema is unsupported.");
        }

        // The registry view read from the saved original must be Registry64. Any other view is
        // rejected before the payload is parsed.
        if (LocalMachineRegistryPreferenceContext.ReadOriginal(backup).View
            != LocalMachineRegistryView.Registry64)
        {
            throw new InvalidDataException(
                "The browser policy original has another Registry view.");
        }

        // JsonException and ArgumentException raised inside are wrapped by the catch below. An
        // InvalidDataException thrown inside does not match the filter, so it passes out unchanged
        // with its specific message.
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            RequireRegistryOriginalFields(root, "Keys");
            var keys = RequireProperty(root, "Keys");
            // There must be exactly two entries, one for the parent and one for the leaf, so a
            // payload with one key or three keys fails here.
            if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 2)
            {
                throw new InvalidDataException(
                    "The browser policy original must retain its selected parent and policy key.");
            }

            // A null value means that key has not been seen yet. After the loop, each value holds
            // the saved KeyExisted flag for its key.
            bool? parentExisted = null;
            bool? leafExisted = null;
            foreach (var entry in keys.EnumerateArray())
            {
                RequireRegistryOriginalFields(entry, "KeyPath", "KeyExisted", "Values");
                var keyPath = RequireString(entry, "KeyPath");
                var existed = RequireBoolean(entry, "KeyExisted");
                var values = RequireProperty(entry, "Values");
                if (values.ValueKind != JsonValueKind.Array)
                {
                    throw new InvalidDataException(
                        "The browser policy original values are incomplete.");
                }

                // A second entry with the parent path fails this test because parentExisted is
                // already set. It then goes to the leaf test, and unless it also matches leafPath
                // it reaches the final throw. A repeated leaf fails in the same way.
                if (string.Equals(keyPath, parentPath, StringComparison.OrdinalIgnoreCase)
                    && parentExisted is null)
                {
                    // The parent key only records whether it existed. A parent entry carrying even
                    // one value is rejected.
                    if (values.GetArrayLength() != 0)
                    {
                        throw new InvalidDataException(
                            "The browser policy parent does not own selected values.");
                    }
                    parentExisted = existed;
                }
                else if (string.Equals(keyPath, leafPath, StringComparison.OrdinalIgnoreCase)
                    && leafExisted is null)
                {
                    // Matching the count is not enough on its own. With valueNames {"A","B"} and
                    // saved names "A" and "a", the count of 2 passes, but the case-insensitive set
                    // rejects "a" as a repeat.
                    if (values.GetArrayLength() != valueNames.Length)
                    {
                        throw new InvalidDataException(
                            "The browser policy original must contain exactly its selected values.");
                    }
                    var observedValueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var value in values.EnumerateArray())
                    {
                        RequireRegistryOriginalFields(value, "ValueName", "Snapshot");
                        var valueName = RequireString(value, "ValueName");
                        if (!valueNames.Contains(valueName, StringComparer.OrdinalIgnoreCase)
                            || !observedValueNames.Add(valueName))
                        {
                            throw new InvalidDataException(
                                "The browser policy original selects another or repeated value.");
                        }
                        // Each value's snapshot is checked against the existence flag of the key
                        // that contains it.
                        ValidateRegistryOriginalPresentation(
                            existed,
                            RequireProperty(value, "Snapshot"));
                    }
                    leafExisted = existed;
                }
                else
                {
                    throw new InvalidDataException(
                        "The browser policy original selects an additional or repeated key.");
                }
            }

            // Both keys must have been seen. The only contradictory pair is a parent that did not
            // exist with a leaf that did. A parent that existed with a missing leaf is accepted.
            if (parentExisted is null || leafExisted is null
                || (!parentExisted.Value && leafExisted.Value))
            {
                throw new InvalidDataException(
                    "The browser policy parent and leaf observations are contradictory.");
            }
        }
        catch (Exception exception) when (exception is JsonException
            or ArgumentException)
        {
            // The original JSON or argument exception is kept as the inner exception.
            throw new InvalidDataException(
                "The browser policy original is malformed.",
                exception);
        }
    }

    /// <summary>
    /// Presents the exact Firefox policy value and its update implications.
    /// </summary>
    private static string FormatFirefoxPolicyOriginal(string id, JsonElement root)
    {
        // The telemetry id uses a fixed label and a closing note about diagnostics. All other ids
        // use the update-oriented note below.
        if (id == "apps.firefox.disable-telemetry-policy")
        {
            return FormatQolDwordPreference(
                root,
                @"SOFTWARE\Policies\Mozilla\Firefox",
                FirefoxPolicyValueName(id),
                "Firefox telemetry policy",
                (0, "not configured to disable telemetry"),
                (1, "configured to disable telemetry"))
                + " Saved policy-container observations do not prove creation or "
                + "ownership. Restore requires fresh device and ownership checks; "
                + "previously collected or omitted diagnostics are not recovered.";
        }

        // The saved DWORD 0 or 1 is shown with the meaning for the selected id. The
        // background-update id gets on and off wording, and the other ids get generic restriction
        // wording. The label comes from FirefoxPolicyLabel, which throws for any id it does not
        // list.
        return FormatQolDwordPreference(
            root,
            @"SOFTWARE\Policies\Mozilla\Firefox",
            FirefoxPolicyValueName(id),
            FirefoxPolicyLabel(id),
            (0, id == "apps.firefox.disable-background-app-update-policy"
                ? "background updates requested off"
                : "selected restriction not requested"),
            (1, id == "apps.firefox.disable-background-app-update-policy"
                ? "background updates requested on"
                : "selected restriction requested"))
            + " Saved policy-container observations do not prove creation or "
            + "ownership. Restore requires fresh device and ownership checks; "
            + "installed builds, downloaded updates and earlier update history "
            + "are not recovered.";
    }

    /// <summary>
    /// Maps the four supported policy ids to their display labels. Any other id throws
    /// InvalidDataException, so no unlisted id can produce confirmation text.
    /// </summary>
    private static string FirefoxPolicyLabel(string id)
    {
        return id switch
        {
            "apps.firefox.disable-telemetry-policy" => "Firefox telemetry policy",
            "apps.firefox.disable-background-app-update-policy" => "Firefox background-update policy",
            "apps.firefox.manual-app-update-only-policy" => "Firefox manual-update-only policy",
            "apps.firefox.disable-app-update-policy" => "Firefox self-update policy",
            _ => throw new InvalidDataException(
                "The selected Firefox policy label is unsupported.")
        };
    }

    /// <summary>
    /// The telemetry id gets its own scope wording. Every other id embeds its label, so an
    /// unsupported id throws here through FirefoxPolicyLabel.
    /// </summary>
    private static string FirefoxPolicyScope(string id)
    {
        return id == "apps.firefox.disable-telemetry-policy"
            ? "This device · Firefox telemetry policy only; browser updates, agent tasks and profiles are separate"
            : $"This device · {FirefoxPolicyLabel(id)} only; installed builds, other policies, tasks and profiles are separate";
    }

    /// <summary>
    /// Presents the exact selected value in the shared logon policy container.
    /// </summary>
    private static string FormatFirstSignInOriginal(JsonElement root)
    {
        // Reads the saved state of the single first-sign-in value from the shared policy key.
        var animation = ReadRegistryPreference(
            root,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
            "EnableFirstLogonAnimation");
        // If the value was absent, or its saved kind is 4, it goes to the DWORD formatter with its
        // 0 and 1 meanings. Any other saved kind shows only its type name.
        if (!animation.Existed || animation.Kind == 4)
        {
            return FormatQolDwordPreference(
                root,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                "EnableFirstLogonAnimation",
                "Device first-sign-in policy",
                (0, "configured to suppress animation and services prompt"),
                (1, "configured to show animation and services prompt"));
        }

        // Turns the saved kind code into a type name for display. A code not listed here throws
        // instead of showing an unknown type.
        var kind = animation.Kind switch
        {
            -1 => "REG_NONE",
            1 => "REG_SZ",
            2 => "REG_EXPAND_SZ",
            3 => "REG_BINARY",
            7 => "REG_MULTI_SZ",
            11 => "REG_QWORD",
            _ => throw new InvalidDataException("The first-sign-in original type is unsupported.")
        };
        // The saved data itself is never shown for these kinds. Only the type name is shown, and
        // the text says the data is retained.
        return $"Device first-sign-in policy: saved {kind} type and data retained (redacted).";
    }

    /// <summary>
    /// Accepts only the first-sign-in policy id, with both the caller's id and the stored TweakId
    /// matching exactly in ordinal comparison, and schema version 1. The payload must hold one key
    /// and one value at fixed paths.
    /// </summary>
    private static void ValidateFirstSignInOriginalPresentation(string id, BackupArtifact backup)
    {
        const string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        const string valueName = "EnableFirstLogonAnimation";
        if (!string.Equals(id, "qol.disable-first-sign-in-animation-policy", StringComparison.Ordinal)
            || !string.Equals(backup.TweakId, "qol.disable-first-sign-in-animation-policy", StringComparison.Ordinal)
            || backup.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                "The first-sign-in policy original identity or schema is unsupported.");
        }

        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            RequireRegistryOriginalFields(root, "Keys");
            var keys = RequireProperty(root, "Keys");
            // Exactly one key entry is allowed. An empty array or extra keys are rejected.
            if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != 1)
            {
                throw new InvalidDataException(
                    "The first-sign-in policy original must contain its single selected key.");
            }

            var key = keys[0];
            RequireRegistryOriginalFields(key, "KeyPath", "KeyExisted", "Values");
            // The key path is compared case-insensitively against the fixed policy key path.
            if (!string.Equals(
                RequireString(key, "KeyPath"),
                keyPath,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The first-sign-in policy original selects another key.");
            }

            var values = RequireProperty(key, "Values");
            // The key must carry exactly one value entry, the animation value, and no others.
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 1)
            {
                throw new InvalidDataException(
                    "The first-sign-in policy original must contain its single selected value.");
            }

            var value = values[0];
            RequireRegistryOriginalFields(value, "ValueName", "Snapshot");
            if (!string.Equals(
                RequireString(value, "ValueName"),
                valueName,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The first-sign-in policy original selects another value.");
            }
            // The value's snapshot is checked against whether its key existed when the backup was
            // taken.
            ValidateRegistryOriginalPresentation(
                RequireBoolean(key, "KeyExisted"),
                RequireProperty(value, "Snapshot"));
        }
        catch (Exception exception) when (exception is JsonException
            or ArgumentException)
        {
            throw new InvalidDataException(
                "The first-sign-in policy original is malformed.");
        }
    }

    /// <summary>
    /// Returns the known id in its canonical spelling when the input matches it case-insensitively,
    /// and null otherwise. The validator compares the result with the input ordinally, so only
    /// exact spellings pass.
    /// </summary>
    private static string? GoogleUpdaterStartupPresentationId(string id)
    {
        return new[]
        {
            "apps.chrome.disable-current-update-service-startup",
            "apps.chrome.disable-current-update-internal-service-startup"
        }.FirstOrDefault(known => string.Equals(id, known, StringComparison.OrdinalIgnoreCase));
    }

    private static GoogleUpdaterStartupDefinition GoogleUpdaterSelection(string id)
    {
        // Only the exact update-service id selects the Service scope. Every other id, including
        // other casings, maps to InternalService.
        return GoogleUpdaterStartupDefinitions.For(
            id == "apps.chrome.disable-current-update-service-startup"
                ? GoogleUpdaterStartupScope.Service
                : GoogleUpdaterStartupScope.InternalService);
    }

    /// <summary>
    /// Checks the updater startup backup's identity, its fixed contract metadata, its recorded
    /// service paths and its payload originals. Only then can
    /// CreateGoogleUpdaterStartupConfirmation read the backup.
    /// </summary>
    private static void ValidateGoogleUpdaterStartupOriginal(
        string id,
        BackupArtifact backup)
    {
        // An unknown id makes the lookup return null, and a differently cased id returns the
        // canonical spelling. In both cases the ordinal comparison fails and this throws. The
        // stored TweakId must also match exactly, and Metadata must be present.
        if (id != GoogleUpdaterStartupPresentationId(id) || backup.TweakId != id
            || backup.SchemaVersion != 1 || backup.Metadata is null)
        {
            throw new InvalidDataException(
                "The saved current updater startup identity or schema is unsupported.");
        }

        // Each contract entry must be present once with exactly this text. For example,
        // "serviceInventoryComplete" set to "True" fails, because the comparison is ordinal.
        foreach (var expected in new[]
        {
            ("dynamicSchema", "1"),
            ("dynamicTargetSemantics", "generic"),
            ("serviceStartupContract", "1"),
            ("serviceInventoryComplete", "true"),
            ("restore", "existing-declared-service-start-with-per-target-compare")
        })
        {
            if (!HasSingleMetadata(backup, expected.Item1, out var metadataValue)
                || metadataValue != expected.Item2)
            {
                throw new InvalidDataException(
                    "The saved updater startup contract is incomplete.");
            }
        }

        // These four observations are all required. The declared and absent path lists and the
        // target count are checked in detail below.
        if (!HasSingleMetadata(backup, "serviceContext", out var serviceContext)
            || !HasSingleMetadata(backup, "serviceDeclaredPaths", out var declaredJson)
            || !HasSingleMetadata(backup, "serviceAbsentPaths", out var absentJson)
            || !HasSingleMetadata(backup, "dynamicTargets", out var dynamicTargets))
        {
            throw new InvalidDataException(
                "The saved updater startup observations are incomplete.");
        }

        try
        {
            // A JSON literal null deserializes to null and is rejected here, not treated as an
            // empty list.
            var paths = JsonSerializer.Deserialize<string[]>(declaredJson)
                ?? throw new InvalidDataException(
                    "The saved updater declaration is missing.");
            var absent = JsonSerializer.Deserialize<string[]>(absentJson)
                ?? throw new InvalidDataException(
                    "The absent updater selection is missing.");
            var selection = GoogleUpdaterSelection(id);
            // Declared paths must number between 1 and MaximumShownServiceResidueKeys. The JSON
            // must be exactly the text JsonSerializer produces, so extra spaces fail. Paths must
            // be unique ignoring case, in ordinal sorted order, and lie under the services key
            // with a name the selection accepts. The absent list must be empty.
            if (paths.Length is < 1 or > MaximumShownServiceResidueKeys
                || declaredJson != JsonSerializer.Serialize(paths)
                || paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length
                || !paths.SequenceEqual(paths.Order(StringComparer.Ordinal), StringComparer.Ordinal)
                || absent.Length != 0
                || paths.Any(path => path is null
                    || !path.StartsWith(@"SYSTEM\CurrentControlSet\Services\", StringComparison.Ordinal)
                    || !selection.IsValidServiceName(
                        path[@"SYSTEM\CurrentControlSet\Services\".Length..]))
                || absent.Any(path => path is null || !paths.Contains(path, StringComparer.Ordinal))
                || absent.Distinct(StringComparer.OrdinalIgnoreCase).Count() != absent.Length)
            {
                throw new InvalidDataException(
                    "The saved updater names differ from the selected prefix scope.");
            }

            // Payload keys must fall in the same count range. The dynamicTargets metadata must
            // spell that count in invariant culture, so three keys need the text "3".
            using var document = JsonDocument.Parse(backup.PayloadJson);
            RequireRegistryOriginalFields(document.RootElement, "Keys");
            var keys = RequireProperty(document.RootElement, "Keys");
            if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() is < 1
                    or > MaximumShownServiceResidueKeys
                || dynamicTargets != keys.GetArrayLength().ToString(
                    System.Globalization.CultureInfo.InvariantCulture))
            {
                throw new InvalidDataException(
                    "The saved updater original count is inconsistent.");
            }

            // Declared paths not listed as absent are paired with payload keys by position.
            // Reordering the payload keys would pair a snapshot with the wrong path.
            var originalPaths = paths.Where(path => !absent.Contains(path, StringComparer.Ordinal))
                .ToArray();
            if (keys.GetArrayLength() != originalPaths.Length)
            {
                throw new InvalidDataException(
                    "The saved updater original does not cover its recorded names.");
            }
            for (var index = 0; index < originalPaths.Length; index++)
            {
                // Each payload key is read against the declared path at the same index.
                var original = ReadSavedServiceStartupSnapshot(
                    keys[index],
                    originalPaths[index]);
                // Every recorded service must have existed with saved kind 4. Its DWordValue must
                // lie from 2 to 4, so 1 or 5 is rejected.
                if (!RequireBoolean(original, "Existed") || RequireInt32(original, "Kind") != 4)
                {
                    throw new InvalidDataException(
                        "Each recorded updater service requires its acquired Start DWORD2..4.");
                }
                var start = RequireInt32(RequireProperty(original, "Value"), "DWordValue");
                if (start is < 2 or > 4)
                {
                    throw new InvalidDataException(
                        "Each recorded updater service requires its acquired Start DWORD2..4.");
                }
            }
        }
        catch (JsonException)
        {
            // Only JsonException is converted here. The InvalidDataException instances thrown
            // above pass through with their own messages.
            throw new InvalidDataException(
                "The saved updater startup JSON is malformed.");
        }

        // The transaction observation is optional and is detected by a case-insensitive key match.
        // If present, it must be single and parse as a non-empty GUID in "D" format. Otherwise the
        // ParseExact call in the confirmation factory could throw.
        if (backup.Metadata.Keys.Any(
            key => key.Equals("serviceOriginTransaction", StringComparison.OrdinalIgnoreCase))
            && (!HasSingleMetadata(backup, "serviceOriginTransaction", out var origin)
                || !Guid.TryParseExact(origin, "D", out var originGuid)
                || originGuid == Guid.Empty))
        {
            throw new InvalidDataException(
                "The saved updater transaction observation is malformed.");
        }
    }

    /// <summary>
    /// Builds the updater restore confirmation. It reads Keys, KeyPath and serviceAbsentPaths
    /// directly, assuming the shape ValidateGoogleUpdaterStartupOriginal checks. Without that
    /// check, GetProperty or the metadata indexer would throw on missing entries.
    /// </summary>
    private static GeneralSafeActionRestoreConfirmationContract CreateGoogleUpdaterStartupConfirmation(
        string id,
        Guid source,
        BackupArtifact backup)
    {
        // When an origin transaction was recorded, it must equal the source transaction being
        // restored from. A backup without one skips this check.
        if (HasSingleMetadata(
            backup,
            "serviceOriginTransaction",
            out var originTransaction)
            && Guid.ParseExact(originTransaction, "D") != source)
        {
            throw new InvalidDataException(
                "The saved updater origin differs from the source transaction.");
        }

        using var document = JsonDocument.Parse(backup.PayloadJson);
        // This query is deferred and only runs when string.Join builds SavedPreviousState below,
        // which happens while the document is still open. Each path is cut after its last
        // backslash, so "SYSTEM\CurrentControlSet\Services\Foo" shows as "Foo".
        var originals = document.RootElement.GetProperty("Keys").EnumerateArray()
            .Select(key =>
            {
                var path = key.GetProperty("KeyPath").GetString()!;
                return FormatServiceStartupSnapshot(
                    path[(path.LastIndexOf('\\') + 1)..],
                    ReadSavedServiceStartupSnapshot(key, path));
            });
        // A JSON null falls back to an empty list. Absent names are shown after the originals with
        // a note that no service is created.
        var absent = JsonSerializer.Deserialize<string[]>(backup.Metadata!["serviceAbsentPaths"]) ?? [];
        var confirmation = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = id,
            Title = $"Restore {GoogleUpdaterSelection(id).Name}",
            Description =
                "Review the startup originals for the exact recorded Google updater service names. Current updater discovery does not replace this selection.",
            CurrentState = "Current service configuration requires fresh checks.",
            SavedPreviousState = string.Join(" · ", originals.Concat(
                absent.Select(path => path[(path.LastIndexOf('\\') + 1)..]
                    + " was absent in the saved selection; no service is created.")))
                + " Saved context observations do not certify physical identity or recovery eligibility.",
            ScopeLabel =
                "This device · recorded Google updater service names, Start only; running state remains separate",
            SourceLabel =
                $"Transaction {source:N} · saved startup selection",
            RestoreBoundaryLabel =
                "Only the recorded service Start configuration is considered. New updater names are not substituted. Missing, changed or externally owned state is preserved. Running services, processes, tasks, files, credentials, shared Google application updates and earlier activity are not restored. Effective update delivery and performance benefit are not verified.",
            ConfirmButtonLabel =
                "Confirm startup configuration restore"
        };
        // The finished contract is validated before being returned, so an incomplete confirmation
        // is not handed to the caller.
        confirmation.Validate();
        return confirmation;
    }

    /// <summary>
    /// Marks a backup as a GPU driver registry receipt by its single scope metadata value. A backup
    /// without metadata is never treated as one.
    /// </summary>
    private static bool IsGpuDriverRegistryBackup(BackupArtifact backup) =>
        backup.Metadata is not null
        && HasSingleMetadata(backup, "scope", out var scope)
        && scope == "gpu-driver-registry-v1";

    /// <summary>
    /// Validates a GPU driver registry receipt against its declared definition and returns one
    /// display row per saved value, capped at 24 rows.
    /// </summary>
    private static IReadOnlyList<string> ReadGpuDriverRegistryBackup(
        string tweakId,
        BackupArtifact backup)
    {
        // The receipt must name a declared forward definition. Otherwise there is no value set to
        // check the saved names against.
        var definition = GpuDriverRegistryDefinitions.FindForward(tweakId)
            ?? throw new InvalidDataException(
                "The saved GPU driver receipt references an undeclared GPU driver recipe.");
        // Saved value names are accepted only if the definition declares them, compared ignoring
        // case.
        var names = definition.Values.Select(value => value.Name).ToHashSet(
            StringComparer.OrdinalIgnoreCase);
        var settingWords = definition.SettingWords;
        // A GPU definition labels rows "adapter". A non-GPU definition from the Intel vendor uses
        // "controller", and any other uses "device".
        var deviceKind = definition.IsGpu
            ? "adapter"
            : definition.Vendor == GpuDriverVendor.Intel ? "controller" : "device";
        // The stored TweakId may differ from the definition id only in casing, and the schema must
        // be 1. Metadata must have exactly three entries, two of which are a single vendor equal
        // to the definition's vendor name and a single values entry.
        if (!string.Equals(backup.TweakId, definition.Id, StringComparison.OrdinalIgnoreCase)
            || backup.SchemaVersion != 1 || backup.Metadata.Count != 3
            || !HasSingleMetadata(backup, "vendor", out var vendor)
            || vendor != definition.VendorName
            || !HasSingleMetadata(backup, "values", out _))
        {
            throw new InvalidDataException(
                $"The saved {settingWords} receipt has a different identity, schema or value set.");
        }

        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            // The payload must be an object with a non-empty Origin GUID and a non-empty Values
            // array. An empty array is rejected rather than shown as nothing saved.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("Origin", out var origin)
                || !origin.TryGetGuid(out var originGuid) || originGuid == Guid.Empty
                || !root.TryGetProperty("Values", out var values)
                || values.ValueKind != JsonValueKind.Array
                || values.GetArrayLength() == 0)
            {
                throw new InvalidDataException(
                    $"The saved {settingWords} receipt must list the saved values.");
            }

            var rows = new List<string>();
            foreach (var value in values.EnumerateArray())
            {
                // Every saved value must be an object with a declared ValueName string and an
                // Original object whose Existed is a JSON boolean.
                if (value.ValueKind != JsonValueKind.Object
                    || !value.TryGetProperty("ValueName", out var name)
                    || name.ValueKind != JsonValueKind.String
                    || !names.Contains(name.GetString()!)
                    || !value.TryGetProperty("Original", out var original)
                    || original.ValueKind != JsonValueKind.Object
                    || !original.TryGetProperty("Existed", out var existed)
                    || existed.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new InvalidDataException(
                        $"A saved {settingWords} value is malformed.");
                }

                // An optional ClassIndex string becomes a prefix. Index "0000" on a GPU definition
                // gives "adapter 0000 ".
                var index = value.TryGetProperty("ClassIndex", out var classIndex)
                    && classIndex.ValueKind == JsonValueKind.String
                        ? deviceKind + " " + classIndex.GetString() + " "
                        : string.Empty;
                // A value that did not exist shows the driver-default text. A DWORD is shown
                // unsigned, so -1 appears as 4294967295. Any other saved form shows only a type
                // and bytes note.
                var stored = !existed.GetBoolean() ? "not set (driver default)"
                    : original.TryGetProperty("Value", out var container)
                      && container.ValueKind == JsonValueKind.Object
                      && container.TryGetProperty("DWordValue", out var word)
                      && word.ValueKind == JsonValueKind.Number
                        ? $"{unchecked((uint)word.GetInt32())}"
                        : "exact saved type and bytes";
                // Only the first 24 rows are kept for display, but every saved value is still
                // validated by the loop.
                if (rows.Count < 24)
                {
                    rows.Add(index + name.GetString() + " = " + stored);
                }
            }

            return rows;
        }
        catch (JsonException exception)
        {
            // JSON errors keep the original exception as the inner exception under the receipt
            // message.
            throw new InvalidDataException(
                $"The saved {settingWords} receipt is malformed.", exception);
        }
    }

    /// <summary>
    /// Marks a backup as an ECC receipt by its single scope metadata value. A backup without
    /// metadata is never treated as one.
    /// </summary>
    private static bool IsNvidiaEccBackup(BackupArtifact backup) =>
        backup.Metadata is not null
        && HasSingleMetadata(backup, "scope", out var scope)
        && scope == "nvidia-ecc-configuration-v1";

    /// <summary>
    /// Validates the ECC receipt and returns one row per saved device showing its stored ECC state.
    /// </summary>
    private static IReadOnlyList<string> ReadNvidiaEccBackup(
        string tweakId,
        BackupArtifact backup)
    {
        // The caller's id must match exactly, while the stored TweakId may differ in casing. The
        // schema must be 1, with exactly two metadata entries, one of them a single "gpus" entry.
        if (!string.Equals(
            tweakId,
            "molds.nvidia.disable-ecc",
            StringComparison.Ordinal)
            || !string.Equals(
                backup.TweakId,
                "molds.nvidia.disable-ecc",
                StringComparison.OrdinalIgnoreCase)
            || backup.SchemaVersion != 1 || backup.Metadata.Count != 2
            || !HasSingleMetadata(backup, "gpus", out _))
        {
            throw new InvalidDataException(
                "The saved NVIDIA ECC receipt has a different identity or schema.");
        }

        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            // The payload needs a non-empty Origin GUID and between 1 and 16 device entries. Zero
            // or 17 devices are rejected.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("Origin", out var origin)
                || !origin.TryGetGuid(out var originGuid) || originGuid == Guid.Empty
                || !root.TryGetProperty("Devices", out var devices)
                || devices.ValueKind != JsonValueKind.Array
                || devices.GetArrayLength() is < 1 or > 16)
            {
                throw new InvalidDataException(
                    "The saved NVIDIA ECC receipt must list the saved GPUs.");
            }

            var rows = new List<string>();
            foreach (var device in devices.EnumerateArray())
            {
                // Each device needs a string Name and a boolean Original. A missing or non-boolean
                // state rejects the whole receipt.
                if (device.ValueKind != JsonValueKind.Object
                    || !device.TryGetProperty("Name", out var name)
                    || name.ValueKind != JsonValueKind.String
                    || !device.TryGetProperty("Original", out var original)
                    || original.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new InvalidDataException(
                        "A saved NVIDIA ECC setting is malformed.");
                }

                // A device named "Card A" saved with ECC enabled produces the row "Card A: ECC
                // stored on".
                rows.Add(name.GetString()! + ": ECC stored "
                    + (original.GetBoolean() ? "on" : "off"));
            }

            return rows;
        }
        catch (JsonException exception)
        {
            // JSON errors keep the original exception as the inner exception.
            throw new InvalidDataException(
                "The saved NVIDIA ECC receipt is malformed.", exception);
        }
    }
}
