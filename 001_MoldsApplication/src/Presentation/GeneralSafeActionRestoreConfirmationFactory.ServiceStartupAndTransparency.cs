/*
 * Builds and checks the restore confirmations that the partial
 * GeneralSafeActionRestoreConfirmationFactory shows for saved leftover service keys, service
 * startup bundles, single-service startup selections and the transparency preference. The
 * validation methods read a BackupArtifact's metadata entries and PayloadJson and throw
 * InvalidDataException at the first mismatch. In the two blocks that parse JSON, a JsonException
 * is turned into that same exception type. The Create and Format methods read the same payload
 * shapes to produce readable text, and each built contract has Validate called on it before it is
 * returned. The twelve startup ids must stay in step across IsSelectedServiceStartupPresentation,
 * SelectedServiceStartupPath, SelectedServiceStartupRestoreBoundary and
 * FormatSelectedServiceStartupOriginal.
 */
using System.Globalization;
using System.Text.Json;
using Molds.Core.Domain;
using Molds.Core.Privacy;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Builds the confirmation for recreating leftover service keys. The saved paths from
    /// ReadServiceResidueKeysBackup are joined with "; ", so two saved paths A and B read "Saved
    /// keys: A; B.".
    /// </summary>
    private static GeneralSafeActionRestoreConfirmationContract
        CreateServiceResidueKeysConfirmation(
            string displayTitle,
            string currentState,
            Guid sourceTransactionId,
            BackupArtifact backup)
    {
        var paths = ReadServiceResidueKeysBackup(backup);
        var confirmation = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = ServiceResidueKeysId,
            Title = $"Restore {displayTitle}",
            Description =
                "Recreates the removed leftover service keys with their exact saved Start values. Windows ignores these keys; nothing is started or installed.",
            CurrentState = currentState,
            SavedPreviousState =
                $"Saved keys: {string.Join("; ", paths)}.",
            ScopeLabel =
                "HKLM\\SYSTEM\\CurrentControlSet\\Services leftover keys for services that are not installed",
            SourceLabel =
                $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel =
                "Recreates only keys that are still absent; a key name now used by an installed service or anything else is kept as it is.",
            ConfirmButtonLabel = "Recreate saved keys"
        };
        // Validate is called on the finished contract before it is handed back, as the bundle
        // builder below also does.
        confirmation.Validate();
        return confirmation;
    }

    /// <summary>
    /// Returns the bundle definition only when ServiceStartupBundleDefinitions.Find knows the id
    /// and the backup metadata has a serviceStartupContract key, matched ignoring case. Otherwise
    /// it returns null, so an unknown id or a backup without that marker is not shown as a startup
    /// bundle.
    /// </summary>
    private static ServiceStartupBundleDefinition
        ServiceStartupBundlePresentation(
        string id,
        BackupArtifact backup)
    {
        var bundle = ServiceStartupBundleDefinitions.Find(id);
        if (bundle is null || backup.Metadata is null ||
            !backup.Metadata.Keys.Any(key =>
                key.Equals(
                    "serviceStartupContract",
                    StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        return bundle;
    }

    private static void ValidateServiceStartupBundleOriginal(
        ServiceStartupBundleDefinition bundle,
        BackupArtifact backup)
    {
        // Only schema version 1 is accepted, and only when the backup's TweakId equals the bundle
        // id. Every later check assumes that layout.
        if (backup.TweakId != bundle.Id || backup.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                "The saved service bundle identity or schema is unsupported.");
        }
        // Each pair is a metadata key and the exact value it must carry. The value comparison is
        // ordinal, so "True" does not satisfy "true".
        foreach (var requirement in new[]
        {
            ("dynamicSchema", "1"),
            ("dynamicTargetSemantics", "generic"),
            ("serviceStartupContract", "1"),
            ("serviceInventoryComplete", "true"),
            ("restore", "existing-declared-service-start-with-per-target-compare")
        })
        {
            if (!HasSingleMetadata(backup, requirement.Item1, out var value) ||
                value != requirement.Item2)
            {
                throw new InvalidDataException(
                    "The saved service bundle contract is incomplete.");
            }
        }

        // Only the presence of serviceContext is checked. The two path lists are parsed below, and
        // dynamicTargets is kept as text so it can later be compared with the Keys count.
        if (!HasSingleMetadata(backup, "serviceContext",
                out var _) ||
            !HasSingleMetadata(backup, "serviceDeclaredPaths",
                out var declaredJson) ||
            !HasSingleMetadata(backup, "serviceAbsentPaths",
                out var absentJson) ||
            !HasSingleMetadata(backup, "dynamicTargets",
                out var targetCount))
        {
            throw new InvalidDataException(
                "The saved service bundle observations are incomplete.");
        }

        try
        {
            // A JSON literal null deserializes to a null array and is turned into
            // InvalidDataException here. A non-array or an array of non-strings raises
            // JsonException, which the catch below converts.
            var paths = JsonSerializer.Deserialize<string[]>(declaredJson) ??
                        throw new InvalidDataException(
                            "The saved bundle declaration is missing.");
            var absent = JsonSerializer.Deserialize<string[]>(absentJson) ??
                         throw new InvalidDataException(
                             "The absent bundle selection is missing.");
            // The expected paths come from the bundle's fixed service names, mapped through
            // bundle.KeyPath and kept in their declared order.
            var expectedPaths = bundle.ServiceNames
                .Select(bundle.KeyPath)
                .ToArray();
            // The stored declaration must match, character for character, the compact
            // serialization of its own parsed array: "[\"A\"]" passes, while "[ \"A\" ]" with
            // spaces fails. It must also equal the expected paths in order. Every absent path must
            // be a non-null declared path, and no two absent entries may differ only by case.
            if (declaredJson !=
                    JsonSerializer.Serialize(paths) ||
                !paths.SequenceEqual(
                    expectedPaths,
                    StringComparer.Ordinal) ||
                absent.Any(path =>
                    path is null ||
                    !paths.Contains(path, StringComparer.Ordinal)) ||
                absent.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                    absent.Length)
            {
                throw new InvalidDataException(
                    "The saved bundle members differ from the fixed declaration.");
            }

            // The using declaration disposes the document at method end. A malformed payload makes
            // Parse throw JsonException, which is converted below.
            using var document = JsonDocument.Parse(backup.PayloadJson);
            RequireRegistryOriginalFields(
                document.RootElement,
                ["Keys"]);
            var keys = RequireProperty(document.RootElement, "Keys");
            // Present members are the declared paths minus the absent ones, still in declaration
            // order. Keys must list them in that same order, because each element is paired with
            // present[index] below.
            var present = paths
                .Where(path => !absent.Contains(
                    path,
                    StringComparer.Ordinal))
                .ToArray();
            // Worked example: four declared paths with one absent give present.Length 3. Keys then
            // needs exactly three elements, and dynamicTargets must read "3" in invariant text. A
            // value of "03" is rejected, and so is a bundle with no present members.
            if (keys.ValueKind != JsonValueKind.Array ||
                keys.GetArrayLength() != present.Length ||
                present.Length == 0 ||
                targetCount !=
                    keys.GetArrayLength()
                        .ToString(CultureInfo.InvariantCulture))
            {
                throw new InvalidDataException(
                    "The saved bundle original does not cover its present members.");
            }

            for (var index = 0; index < present.Length; index++)
            {
                // The snapshot read also requires the element's KeyPath to equal present[index],
                // so a reordered Keys array fails here.
                var snapshot = ReadSavedServiceStartupSnapshot(
                    keys[index], present[index]);
                // Each present member needs a Start value that existed, with Kind 4 (the kind
                // FormatServiceStartupSnapshot renders as a DWORD) and DWordValue 2, 3 or 4. A
                // saved 1 or 5 throws.
                if (!RequireBoolean(snapshot, "Existed") ||
                    RequireInt32(snapshot, "Kind") != 4 ||
                    RequireInt32(
                        RequireProperty(snapshot, "Value"),
                        "DWordValue") is < 2 or > 4)
                {
                    throw new InvalidDataException(
                        "Each present bundle member requires its acquired Start DWORD2..4.");
                }
            }
        }
        catch (JsonException)
        {
            throw new InvalidDataException(
                "The saved service bundle JSON is malformed.");
        }

        // serviceOriginTransaction is optional. If any key matches it ignoring case,
        // HasSingleMetadata must return it, it must parse in the hyphenated "D" GUID format, and
        // it must not be Guid.Empty. A braced or "N"-format GUID is refused.
        if (backup.Metadata.Keys.Any(key =>
                key.Equals(
                    "serviceOriginTransaction",
                    StringComparison.OrdinalIgnoreCase)) &&
            (!HasSingleMetadata(
                 backup,
                 "serviceOriginTransaction",
                 out var savedOrigin) ||
             !Guid.TryParseExact(savedOrigin, "D", out var originId) ||
             originId == Guid.Empty))
        {
            throw new InvalidDataException(
                "The saved service bundle transaction observation is malformed.");
        }
    }

    /// <summary>
    /// Renders the bundle confirmation by reading the payload directly with GetProperty and
    /// Deserialize, with no shape checks of its own. The shape these reads rely on is the one
    /// ValidateServiceStartupBundleOriginal checks.
    /// </summary>
    private static GeneralSafeActionRestoreConfirmationContract
        CreateServiceStartupBundleConfirmation(
            ServiceStartupBundleDefinition bundle,
            Guid source,
            BackupArtifact backup)
    {
        // When the backup records an origin transaction, it must equal the source transaction
        // being restored from. Without that entry, the source is accepted as given.
        if (HasSingleMetadata(
                backup,
                "serviceOriginTransaction",
                out var savedOrigin) &&
            Guid.ParseExact(savedOrigin, "D") != source)
        {
            throw new InvalidDataException(
                "The saved service bundle origin differs from the source transaction.");
        }

        using var document = JsonDocument.Parse(backup.PayloadJson);
        // entries is a deferred query over the document. It is enumerated inside string.Join when
        // SavedPreviousState is built, while the document is still undisposed, because its using
        // declaration only disposes it at method end.
        var entries = document.RootElement.GetProperty("Keys")
            .EnumerateArray()
            .Select(key =>
            {
                var path = key.GetProperty("KeyPath").GetString();
                // The service name is the text after the last backslash:
                // "SYSTEM\\CurrentControlSet\\Services\\WSearch" yields "WSearch". With no
                // backslash, LastIndexOf returns -1, so the whole path is kept.
                var service = path[(path.LastIndexOf('\\') + 1)..];
                var snapshot = ReadSavedServiceStartupSnapshot(key, path);
                return FormatServiceStartupSnapshot(service, snapshot);
            });
        // Absent paths are read from the metadata by exact key. They are listed after the present
        // entries, each with a note that nothing is created for it.
        var absent = JsonSerializer.Deserialize<string[]>(
            backup.Metadata["serviceAbsentPaths"]);
        var confirmation =
            new GeneralSafeActionRestoreConfirmationContract
            {
                TweakId = bundle.Id,
                Title = $"Restore {bundle.Name} startup",
                Description =
                    "Review the startup originals for the fixed services in this bundle. Each service is compared before its own Restore.",
                CurrentState =
                    "Current service configuration requires fresh checks.",
                SavedPreviousState =
                    $"{string.Join(" · ", entries.Concat(absent.Select(path => $"{path[(path.LastIndexOf('\\') + 1)..]} was absent in the saved selection; no service is created.")))} Saved context observations do not certify physical identity or recovery eligibility.",
                ScopeLabel =
                    $"This device · {bundle.ServiceNames.Count.ToString(CultureInfo.InvariantCulture)} declared services, Start only; running state remains separate",
                SourceLabel = $"Transaction {source:N} · saved startup selection",
                RestoreBoundaryLabel =
                    "Only the saved Start configuration of each present declared service is considered. Missing, changed or externally owned state is preserved. Running services, connections, devices, jobs and earlier activity are not restored; feature recovery is not verified.",
                ConfirmButtonLabel = "Confirm startup configuration restore"
            };
        confirmation.Validate();
        return confirmation;
    }

    /// <summary>
    /// Chooses a display name for a saved telemetry item. It uses the catalog DisplayName only when
    /// one lockdown-candidate entry with this SurfaceId is found and the item's own fields point at
    /// that entry's location. Otherwise it returns a generic "Unverified" label for the kind.
    /// </summary>
    private static string CompatibilityTelemetryPresentationName(
        JsonElement item,
        CompatibilityTelemetrySurfaceKind kind)
    {
        var surfaceId = TelemetryPresentationField(item, "SurfaceId");
        // SingleOrDefault throws when two lockdown-candidate catalog entries share the id and a
        // matching kind. A saved registry value may also match an autologger surface.
        var preserved = CompatibilityTelemetrySurfaceCatalog.All.SingleOrDefault(
            candidate => candidate.Id == surfaceId &&
                candidate.Disposition ==
                    CompatibilityTelemetrySurfaceDisposition.LockdownCandidate &&
                (candidate.Kind == kind ||
                 (kind == CompatibilityTelemetrySurfaceKind.RegistryValue &&
                  candidate.Kind ==
                      CompatibilityTelemetrySurfaceKind.Autologger)));
        // A registry item's KeyPath must equal the catalog path with its five-character "HKLM\\"
        // prefix removed, so "HKLM\\SOFTWARE\\X" is compared with "SOFTWARE\\X", and its ValueName
        // must match too. A service compares ServiceName, and a task compares TaskPath, with the
        // whole catalog path. All comparisons ignore case.
        if (preserved is not null &&
            (kind == CompatibilityTelemetrySurfaceKind.RegistryValue &&
             preserved.Path.StartsWith(
                 "HKLM\\",
                 StringComparison.OrdinalIgnoreCase) &&
             string.Equals(
                 TelemetryPresentationField(item, "KeyPath"),
                 preserved.Path[5..],
                 StringComparison.OrdinalIgnoreCase) &&
             string.Equals(
                 TelemetryPresentationField(item, "ValueName"),
                 preserved.ValueName,
                 StringComparison.OrdinalIgnoreCase) ||
             kind == CompatibilityTelemetrySurfaceKind.Service &&
             string.Equals(
                 TelemetryPresentationField(item, "ServiceName"),
                 preserved.Path,
                 StringComparison.OrdinalIgnoreCase) ||
             kind == CompatibilityTelemetrySurfaceKind.ScheduledTask &&
             string.Equals(
                 TelemetryPresentationField(item, "TaskPath"),
                 preserved.Path,
                 StringComparison.OrdinalIgnoreCase)))
        {
            return preserved.DisplayName;
        }

        // Any kind other than RegistryValue and Service, including ScheduledTask, gets the task
        // label.
        return kind switch
        {
            CompatibilityTelemetrySurfaceKind.RegistryValue =>
                "Unverified saved Registry setting",
            CompatibilityTelemetrySurfaceKind.Service =>
                "Unverified saved service",
            _ => "Unverified saved task"
        };
    }

    /// <summary>
    /// Returns a string field only when it is unambiguous: exactly one property matches the name
    /// ignoring case, it is spelled exactly as the name, and its value is a JSON string. Having
    /// both "keypath" and "KeyPath", or only "keypath", yields null. A non-object item or a numeric
    /// value also yields null.
    /// </summary>
    private static string TelemetryPresentationField(
        JsonElement item,
        string name)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var fields = item.EnumerateObject()
            .Where(field => field.Name.Equals(
                name,
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return fields.Length == 1 &&
               fields[0].Name == name &&
               fields[0].Value.ValueKind == JsonValueKind.String
            ? fields[0].Value.GetString()
            : null;
    }

    /// <summary>
    /// Any schema other than 1 goes to the general user-preference check for the Personalize
    /// EnableTransparency value. Schema 1 is handled here as the historical object layout.
    /// </summary>
    private static void ValidateTransparencyOriginalPresentation(
        BackupArtifact backup)
    {
        if (backup.SchemaVersion != 1)
        {
            ValidateSelectedUserPreferenceOriginal(
                backup,
                [
                    (
                        "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
                        "EnableTransparency"
                    )
                ],
                false);
            return;
        }
        // Historical metadata may be missing or empty. If any is present, it must be exactly one
        // scope entry naming the HKCU EnableTransparency value, compared ignoring case.
        if (backup.Metadata is not null && backup.Metadata.Count > 0)
        {
            if (backup.Metadata.Count != 1 ||
                !HasSingleMetadata(backup, "scope", out var savedScope) ||
                !savedScope.Equals(
                    "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize\\EnableTransparency",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The historical transparency original has a different scope or fabricated context.");
            }
        }

        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        // The historical payload occurs with or without an IsDisabled flag, and which form is
        // present decides the exact field set required below.
        var contract = root.ValueKind == JsonValueKind.Object &&
                       root.TryGetProperty("IsDisabled", out _);
        if (contract)
        {
            RequireRegistryOriginalFields(
                root,
                "KeyExisted",
                "EnableTransparency",
                "IsDisabled");
        }
        else
        {
            RequireRegistryOriginalFields(
                root,
                "KeyExisted",
                "EnableTransparency");
        }

        var value = RequireProperty(root, "EnableTransparency");
        ValidateRegistryOriginalPresentation(
            RequireBoolean(root, "KeyExisted"),
            value);
        if (contract)
        {
            // IsDisabled must agree with the typed value: it is true only when the value existed
            // with numeric Kind 4 and a DWordValue of 0. For example, Existed true, Kind 4 and
            // DWord 0 require IsDisabled true, while DWord 1 or a value that did not exist
            // requires false.
            var expectedDisabled = RequireBoolean(value, "Existed") &&
                                   RequireProperty(value, "Kind")
                                       .ValueKind == JsonValueKind.Number &&
                                   RequireInt32(value, "Kind") == 4 &&
                                   TryGetInt32(
                                       RequireProperty(value, "Value"),
                                       "DWordValue") ==
                                       0;
            if (RequireBoolean(root, "IsDisabled") != expectedDisabled)
            {
                throw new InvalidDataException(
                    "The historical computed transparency flag contradicts its typed original.");
            }
        }
    }

    /// <summary>
    /// A root without Keys is the historical object, formatted by FormatTransparency. A root with
    /// Keys is read through ReadRegistryPreference for the Personalize EnableTransparency value.
    /// </summary>
    private static string FormatTransparencyOriginal(JsonElement root)
    {
        if (!root.TryGetProperty("Keys", out _))
        {
            return FormatTransparency(root);
        }

        var value = ReadRegistryPreference(
            root,
            "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
            "EnableTransparency");
        return FormatDwordPreference(
            "Windows transparency",
            value,
            "disabled",
            "enabled");
    }

    /// <summary>
    /// Tests membership in the twelve single-service startup ids. The same ids appear in three
    /// switches below, and each of them throws for an id it lacks, so adding an id means updating
    /// all four places.
    /// </summary>
    private static bool IsSelectedServiceStartupPresentation(string id) =>
        id is "molds.services.ssdp-startup"
            or "molds.services.upnp-host-startup"
            or "molds.services.search-startup"
            or "molds.services.function-discovery-provider"
            or "molds.services.function-discovery-publication"
            or "molds.services.compatibility-assistant-startup"
            or "apps.adobe.disable-update-service-startup"
            or "apps.adobe.disable-acrobat-update-service-startup"
            or "apps.chrome.disable-legacy-update-service-startup"
            or "apps.chrome.disable-legacy-update-machine-service-startup"
            or "apps.firefox.disable-maintenance-service-startup"
            or "molds.services.bluetooth-user-template";

    /// <summary>
    /// Both the requested id and the backup's TweakId must equal the canonical standalone id, so a
    /// non-canonical alias is refused before the single-service checks run.
    /// </summary>
    private static void ValidateAppUpdaterStartupIdentity(
        string id,
        BackupArtifact backup)
    {
        var canonical =
            AppUpdaterStartupReservations.CanonicalStandaloneId(id);
        if (id != canonical || backup.TweakId != canonical)
        {
            throw new InvalidDataException(
                "The saved app updater startup identity is not canonical.");
        }
        ValidateSelectedServiceStartupBackupPresentation(id, backup);
    }

    /// <summary>
    /// Maps each selected id to its service key path without the hive prefix. This exact string is
    /// compared ordinally with the saved declaration and with KeyPath.
    /// </summary>
    private static string SelectedServiceStartupPath(string id) =>
        id switch
        {
            "molds.services.ssdp-startup" =>
                "SYSTEM\\CurrentControlSet\\Services\\SSDPSRV",
            "molds.services.upnp-host-startup" =>
                "SYSTEM\\CurrentControlSet\\Services\\upnphost",
            "molds.services.search-startup" =>
                "SYSTEM\\CurrentControlSet\\Services\\WSearch",
            "molds.services.function-discovery-provider" =>
                "SYSTEM\\CurrentControlSet\\Services\\fdPHost",
            "molds.services.function-discovery-publication" =>
                "SYSTEM\\CurrentControlSet\\Services\\FDResPub",
            "molds.services.compatibility-assistant-startup" =>
                "SYSTEM\\CurrentControlSet\\Services\\PcaSvc",
            "apps.adobe.disable-update-service-startup" =>
                "SYSTEM\\CurrentControlSet\\Services\\AdobeUpdateService",
            "apps.adobe.disable-acrobat-update-service-startup" =>
                "SYSTEM\\CurrentControlSet\\Services\\AdobeARMservice",
            "apps.chrome.disable-legacy-update-service-startup" =>
                "SYSTEM\\CurrentControlSet\\Services\\gupdate",
            "apps.chrome.disable-legacy-update-machine-service-startup" =>
                "SYSTEM\\CurrentControlSet\\Services\\gupdatem",
            "apps.firefox.disable-maintenance-service-startup" =>
                "SYSTEM\\CurrentControlSet\\Services\\MozillaMaintenance",
            "molds.services.bluetooth-user-template" =>
                "SYSTEM\\CurrentControlSet\\Services\\BluetoothUserService",
            _ => throw new InvalidDataException(
                "The selected service startup presentation is unsupported.")
        };

    /// <summary>
    /// Builds the restore boundary from a per-id sentence about what stays unrestored, placed
    /// between a shared lead and a shared closing.
    /// </summary>
    private static string SelectedServiceStartupRestoreBoundary(string id)
    {
        var effect = id switch
        {
            "apps.adobe.disable-update-service-startup" or
            "apps.adobe.disable-acrobat-update-service-startup" =>
                "Running state, processes, tasks, files, credentials, Genuine components, effective update delivery and earlier service activity are not restored.",
            "apps.chrome.disable-legacy-update-service-startup" or
            "apps.chrome.disable-legacy-update-machine-service-startup" or
            "apps.firefox.disable-maintenance-service-startup" =>
                "Running state, shared application update behavior, processes, tasks, files, credentials, effective update delivery and earlier service activity are not restored.",
            "molds.services.search-startup" =>
                "Running state, delayed-start configuration, index contents and freshness, and effective search function are not restored.",
            "molds.services.function-discovery-provider" =>
                "Running state, dependent services, firewall settings and effective network resource discovery are not restored.",
            "molds.services.function-discovery-publication" =>
                "Running state, dependent services, firewall settings and effective network resource publication are not restored.",
            "molds.services.compatibility-assistant-startup" =>
                "Running state, dependent services, earlier fixes, missed prompts and events, application-compatibility behavior and policies, the compatibility engine and DPS are not restored.",
            "molds.services.ssdp-startup" or
            "molds.services.upnp-host-startup" =>
                "Running state, dependent services, discovery or hosted-device behavior, firewall and router settings are not restored.",
            "molds.services.bluetooth-user-template" =>
                "The current per-session instance, earlier per-user instance history, radios, drivers and effective Bluetooth function are not restored.",
            _ => throw new InvalidDataException(
                "The selected service startup presentation is unsupported.")
        };

        return $"Only the selected service Start configuration is considered. {effect} MOLDS re-checks transaction ownership and the current acquired configuration before any restore write; already-original values need no write and newer external state is preserved. A saved record alone does not authorize restoration.";
    }

    /// <summary>
    /// The single-service counterpart of the bundle check. It needs the same contract entries plus
    /// dynamicTargets "1", a declaration of exactly this service's path, and an empty absent list.
    /// </summary>
    private static void ValidateSelectedServiceStartupBackupPresentation(
        string id,
        BackupArtifact backup)
    {
        if (backup.SchemaVersion != 1 || backup.Metadata is null)
        {
            throw new InvalidDataException(
                "The saved service-start presentation schema is unsupported.");
        }

        foreach (var requirement in new[]
        {
            ("dynamicSchema", "1"),
            ("dynamicTargetSemantics", "generic"),
            ("dynamicTargets", "1"),
            ("serviceStartupContract", "1"),
            ("serviceInventoryComplete", "true"),
            ("restore", "existing-declared-service-start-with-per-target-compare")
        })
        {
            if (!HasSingleMetadata(
                    backup,
                    requirement.Item1,
                    out var value) ||
                value != requirement.Item2)
            {
                throw new InvalidDataException(
                    "The saved service-start metadata is incomplete or ambiguous.");
            }
        }

        if (!HasSingleMetadata(
                backup,
                "serviceContext",
                out _) ||
            !HasSingleMetadata(
                backup,
                "serviceDeclaredPaths",
                out var declaredJson) ||
            !HasSingleMetadata(
                backup,
                "serviceAbsentPaths",
                out var absentJson))
        {
            throw new InvalidDataException(
                "The saved service-start observations are incomplete.");
        }

        try
        {
            using var declared = JsonDocument.Parse(declaredJson);
            using var absent = JsonDocument.Parse(absentJson);
            // Example: for the search startup id, the declaration must be a one-element array
            // holding "SYSTEM\\CurrentControlSet\\Services\\WSearch". A second element, different
            // casing or any absent entry fails. An unsupported id throws InvalidDataException from
            // SelectedServiceStartupPath, and the JsonException catch does not intercept it.
            if (declared.RootElement.ValueKind != JsonValueKind.Array ||
                declared.RootElement.GetArrayLength() != 1 ||
                declared.RootElement[0].ValueKind != JsonValueKind.String ||
                declared.RootElement[0].GetString() !=
                    SelectedServiceStartupPath(id) ||
                absent.RootElement.ValueKind != JsonValueKind.Array ||
                absent.RootElement.GetArrayLength() != 0)
            {
                throw new InvalidDataException(
                    "The saved service-start declaration differs from the exact selected service.");
            }

            using var payload = JsonDocument.Parse(backup.PayloadJson);
            // The returned snapshot is discarded. The call is made only for the exceptions it
            // throws when the payload is not one matching Start value.
            ReadSelectedServiceStartupSnapshot(id, payload.RootElement);
        }
        catch (JsonException)
        {
            throw new InvalidDataException(
                "The saved service-start presentation JSON is malformed.");
        }

        if (backup.Metadata.Keys.Any(key =>
                key.Equals(
                    "serviceOriginTransaction",
                    StringComparison.OrdinalIgnoreCase)) &&
            (!HasSingleMetadata(
                 backup,
                 "serviceOriginTransaction",
                 out var savedOrigin) ||
             !Guid.TryParseExact(savedOrigin, "D", out var originId) ||
             originId == Guid.Empty))
        {
            throw new InvalidDataException(
                "The saved service-start transaction observation is malformed.");
        }
    }

    /// <summary>
    /// Requires Keys to be an array of exactly one element, then reads that element against the
    /// path expected for the id.
    /// </summary>
    private static JsonElement ReadSelectedServiceStartupSnapshot(
        string id,
        JsonElement root)
    {
        RequireRegistryOriginalFields(root, "Keys");
        var keys = RequireProperty(root, "Keys");
        if (keys.ValueKind != JsonValueKind.Array ||
            keys.GetArrayLength() != 1)
        {
            throw new InvalidDataException(
                "Exactly one saved service key is required.");
        }
        return ReadSavedServiceStartupSnapshot(
            keys[0],
            SelectedServiceStartupPath(id));
    }

    /// <summary>
    /// Reads the Start snapshot from one saved key element. The key must be at expectedPath, must
    /// have existed, and must hold exactly one value, named Start.
    /// </summary>
    private static JsonElement ReadSavedServiceStartupSnapshot(
        JsonElement key,
        string expectedPath)
    {
        var keyFields = new List<string>
        {
            "KeyPath",
            "KeyExisted",
            "Values"
        };
        // The two optional fields may appear only as JSON null. When present, they are added to
        // the field list passed on below, and any non-null value is refused as another resource
        // contract.
        foreach (var optional in new[] { "NvidiaAdapter", "OwnedAppliedValues" })
        {
            if (key.ValueKind == JsonValueKind.Object &&
                key.TryGetProperty(optional, out var resourceContract))
            {
                keyFields.Add(optional);
                if (resourceContract.ValueKind != JsonValueKind.Null)
                {
                    throw new InvalidDataException(
                        "The saved service key carries another resource contract.");
                }
            }
        }
        RequireRegistryOriginalFields(
            key,
            keyFields.ToArray());
        // The KeyPath comparison is ordinal, so a key differing from expectedPath only in case is
        // rejected.
        if (RequireString(key, "KeyPath") != expectedPath ||
            !RequireBoolean(key, "KeyExisted"))
        {
            throw new InvalidDataException(
                "The saved original does not identify the selected existing service.");
        }

        var values = RequireProperty(key, "Values");
        if (values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() != 1)
        {
            throw new InvalidDataException(
                "Exactly one saved service Start value is required.");
        }
        var value = values[0];
        RequireRegistryOriginalFields(
            value,
            "ValueName",
            "Snapshot");
        if (RequireString(value, "ValueName") != "Start")
        {
            throw new InvalidDataException(
                "The saved service value is outside its Start-only selection.");
        }

        var snapshot = RequireProperty(value, "Snapshot");
        // The key is already known to have existed, so true is passed as the key-existence
        // argument.
        ValidateRegistryOriginalPresentation(true, snapshot);
        return snapshot;
    }

    /// <summary>
    /// Formats a single-service original using a short label per id. The labels follow the key
    /// names from SelectedServiceStartupPath, except that the template entry is labelled as a
    /// template.
    /// </summary>
    private static string FormatSelectedServiceStartupOriginal(
        string id,
        JsonElement root)
    {
        var snapshot = ReadSelectedServiceStartupSnapshot(id, root);
        var service = id switch
        {
            "molds.services.ssdp-startup" => "SSDPSRV",
            "molds.services.upnp-host-startup" => "upnphost",
            "molds.services.search-startup" => "WSearch",
            "molds.services.function-discovery-provider" => "fdPHost",
            "molds.services.function-discovery-publication" => "FDResPub",
            "molds.services.compatibility-assistant-startup" => "PcaSvc",
            "apps.adobe.disable-update-service-startup" => "AdobeUpdateService",
            "apps.adobe.disable-acrobat-update-service-startup" => "AdobeARMservice",
            "apps.chrome.disable-legacy-update-service-startup" => "gupdate",
            "apps.chrome.disable-legacy-update-machine-service-startup" => "gupdatem",
            "apps.firefox.disable-maintenance-service-startup" => "MozillaMaintenance",
            "molds.services.bluetooth-user-template" => "BluetoothUserService template",
            _ => throw new InvalidDataException("The selected service startup presentation is unsupported.")
        };
        return FormatServiceStartupSnapshot(service, snapshot);
    }

    /// <summary>
    /// Turns a Start snapshot into one sentence. A value that did not exist, or one of a non-DWORD
    /// kind, gets fixed cautionary text that hides its content. A DWORD is shown in decimal
    /// together with its startup mode.
    /// </summary>
    private static string FormatServiceStartupSnapshot(
        string service,
        JsonElement snapshot)
    {
        if (!RequireBoolean(snapshot, "Existed"))
        {
            return $"{service} Start was absent in the saved record; no startup mode or recovery eligibility is inferred.";
        }
        if (RequireInt32(snapshot, "Kind") != 4)
        {
            return $"{service} Start has a non-DWORD saved type; private content is not displayed and recovery eligibility is unverified.";
        }

        // The int is cast to uint, so a negative saved value such as -1 is shown as 4294967295 and
        // gets the outside-range text.
        var value = (uint)RequireInt32(
            RequireProperty(snapshot, "Value"),
            "DWordValue");
        var decimalValue = value.ToString(CultureInfo.InvariantCulture);
        // Only 2, 3 and 4 map to a mode. Values 0, 1 and anything above 4 give null and the
        // outside-range message; for example, 3 reads "Start DWORD 3 — Manual startup
        // configuration".
        var mode = value switch
        {
            2 => "Automatic",
            3 => "Manual",
            4 => "Disabled",
            _ => null
        };
        return mode is null
            ? $"{service} Start DWORD {decimalValue} is outside the reviewed startup range; no known startup mode or recovery eligibility is inferred."
            : $"{service} Start DWORD {decimalValue} — {mode} startup configuration; running state was not acquired.";
    }
}
