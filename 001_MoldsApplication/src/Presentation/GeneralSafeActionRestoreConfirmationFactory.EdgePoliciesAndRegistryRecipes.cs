/*
 * Validates saved undo data for registry-policy changes before a restore is offered, and builds
 * the wording shown for those restores. ReadEdgePolicyContainerAbsence checks a browser-policy
 * marker against several other records: the application original inside it, the recorded registry
 * context hash, the before and after file observations, and the per-key history. It returns how
 * many policy keys did not exist beforehand. ReadExactRegistryRecipeBackup checks a recipe
 * receipt's metadata and payload against the recipe declared for the tweak id, pairing saved
 * values with declared ones by position. ValidateExactRegistryRecipeBackup and
 * CreateExactRegistryRecipeConfirmation both go through it, and the second then formats each
 * snapshot into a confirmation contract. Failed checks throw InvalidDataException instead of
 * returning a partial result.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Core.Execution;

namespace Molds.Application.Presentation;

/// <summary>
/// Decodes the MOLDS-written original container so cleanup never treats a change it cannot prove as safe.
/// </summary>
public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Accepts the saved marker only when every layer agrees on the level (1 to 3) and the
    /// management selection, and returns how many expected keys were absent before acquisition.
    /// Example: level 3 with management selected expects three keys and five values, with
    /// EfficiencyMode 5 and UpdateDefault 0. Level 1 never carries a management selection, so it
    /// expects two keys and four values, with EfficiencyMode 4.
    /// </summary>
    private static int ReadEdgePolicyContainerAbsence(JsonElement root, JsonElement marker)
    {
        RequireRegistryOriginalFields(
            marker,
            "Registry",
            "FileBefore",
            "FileAfter",
            "RegistryStartedTimestamp",
            "RegistryEndedTimestamp");
        int selectedLevel = PolicyInt32(root, "Level");
        if (selectedLevel is < 1 or > 3)
        {
            throw new InvalidDataException("The saved Edge policy level is unsupported.");
        }
        var original = RequireProperty(marker, "Registry");
        if (original.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The saved Edge policy original is not an object.");
        }
        // A level 1 original may leave out EdgeAdDomainJoined entirely. Levels 2 and 3, and any
        // original that does include the field, must list it among the required fields.
        if (selectedLevel == 1 && !original.TryGetProperty("EdgeAdDomainJoined", out _))
        {
            RequireRegistryOriginalFields(original, "Level", "Context", "StateJson", "ApplicationId");
        }
        else
        {
            RequireRegistryOriginalFields(
                original, "Level", "Context", "StateJson", "ApplicationId", "EdgeAdDomainJoined");
        }
        if (PolicyInt32(original, "Level") != selectedLevel ||
            PolicyText(original, "ApplicationId") != AppEdgePolicyId)
        {
            throw new InvalidDataException("The Edge policy marker has another application or selected level.");
        }
        // When a level 1 original includes the field, it must be JSON null. That keeps
        // cleanupJoined null and makes selectedManagement false below.
        if (selectedLevel == 1 && original.TryGetProperty("EdgeAdDomainJoined", out var balancedJoined) &&
            balancedJoined.ValueKind != JsonValueKind.Null)
        {
            throw new InvalidDataException("The Balanced Edge original cannot acquire a management selection.");
        }
        var cleanupJoined = selectedLevel == 1
            ? (bool?)null
            : RequireBoolean(original, "EdgeAdDomainJoined");
        // The lookups below match property names exactly, so a differently cased copy of the
        // management field on the marker root would be skipped without notice; it is rejected here
        // instead.
        foreach (var property in root.EnumerateObject())
        {
            if (property.Name.Equals("EdgeAdDomainJoined", StringComparison.OrdinalIgnoreCase) &&
                property.Name != "EdgeAdDomainJoined")
            {
                throw new InvalidDataException("The saved Edge management field is ambiguous.");
            }
        }

        // The marker's copy must agree with the original: null or absent when no selection
        // applies, and the same boolean when one does. A selection in the original with no copy on
        // the marker is rejected.
        if (root.TryGetProperty("EdgeAdDomainJoined", out var markerJoined))
        {
            if ((!cleanupJoined.HasValue && markerJoined.ValueKind != JsonValueKind.Null) ||
                (cleanupJoined.HasValue && (
                    markerJoined.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                    markerJoined.GetBoolean() != cleanupJoined.Value)))
            {
                throw new InvalidDataException(
                    "The Edge policy marker and application original disagree about the acquired management selection.");
            }
        }
        else if (cleanupJoined.HasValue)
        {
            throw new InvalidDataException("The application original omitted the Edge management selection.");
        }
        bool selectedManagement = cleanupJoined ?? false;

        // The context hash binds the saved scope. The updater leaf is part of it only when
        // management was selected, so a context recorded for the other scope fails here.
        var context = LocalMachineRegistryPreferenceContext.Parse(RequireProperty(original, "Context").GetRawText());
        if (context.View != LocalMachineRegistryView.Registry64 ||
            context.SelectedKeysSha256 != EdgePolicyPresentationSelectionHash(selectedManagement))
        {
            throw new InvalidDataException(
                "The saved Edge policy context has another view or selected Registry scope.");
        }
        var started = PolicyTimestamp(marker, "RegistryStartedTimestamp");
        var ended = PolicyTimestamp(marker, "RegistryEndedTimestamp");
        if (ended < started)
        {
            throw new InvalidDataException("The saved Edge policy interval is inconsistent.");
        }
        // The before observation is checked against the range from 0 to the start timestamp, and
        // the after observation against the end timestamp up to long.MaxValue. Both must then
        // report identical evidence strings, or the acquisition is treated as having changed.
        var before = PolicyFileObservation(
            RequireProperty(marker, "FileBefore"), context, 0L, started);
        var after = PolicyFileObservation(
            RequireProperty(marker, "FileAfter"), context, ended, long.MaxValue);
        if (!string.Equals(before.NewEvidence, after.NewEvidence, StringComparison.Ordinal) ||
            !string.Equals(before.OriginalEvidence, after.OriginalEvidence, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The saved Edge policy and file observations changed during acquisition.");
        }
        var selectedTargets = EdgePolicyPresentationTargets(selectedLevel, selectedManagement);
        using var cleanupDocument = JsonDocument.Parse(PolicyText(original, "StateJson"));
        var cleanupRoot = cleanupDocument.RootElement;
        RequireRegistryOriginalFields(cleanupRoot, "Keys");
        var cleanupKeys = RequireArray(cleanupRoot, "Keys");
        // The parent key has no target values, so its Values array must be empty. The updater leaf
        // is expected only when management is selected.
        var expectedKeyPaths = selectedManagement
            ? new[] { AppEdgePolicyParent, AppEdgePolicyLeaf, AppEdgeUpdaterPolicyLeaf }
            : new[] { AppEdgePolicyParent, AppEdgePolicyLeaf };
        // The equal count, together with the membership and duplicate checks in the loop, means
        // every expected path appears exactly once. That is why keysByPath can be indexed by
        // AppEdgePolicyParent further down.
        if (cleanupKeys.GetArrayLength() != expectedKeyPaths.Length)
        {
            throw new InvalidDataException(
                "The selected Edge policy-container history is incomplete.");
        }
        var keysByPath = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Snapshots are keyed case-insensitively by key path and value name joined with a NUL
        // separator. The Registry projection below uses the same key to find the captured original
        // for each row.
        var capturedValues = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var absentKeyCount = 0;
        foreach (var key in cleanupKeys.EnumerateArray())
        {
            RequireRegistryOriginalFields(key, "KeyPath", "KeyExisted", "Values");
            var keyPath = PolicyText(key, "KeyPath");
            if (!expectedKeyPaths.Contains(keyPath, StringComparer.OrdinalIgnoreCase) ||
                !keysByPath.TryAdd(keyPath, key))
            {
                throw new InvalidDataException(
                    "The saved Edge policy key selection is additional or ambiguous.");
            }
            var keyExisted = RequireBoolean(key, "KeyExisted");
            if (!keyExisted)
            {
                // Each key recorded as not existing adds one, so the result ranges from 0 to the
                // expected key count, two or three.
                absentKeyCount++;
            }
            var values = RequireArray(key, "Values");
            var expectedValues = selectedTargets
                .Where(target => target.Key.Equals(keyPath, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (values.GetArrayLength() != expectedValues.Length)
            {
                throw new InvalidDataException(
                    "The selected Edge key has an incomplete or additional value set.");
            }
            foreach (var value in values.EnumerateArray())
            {
                RequireRegistryOriginalFields(value, "ValueName", "Snapshot");
                var name = PolicyText(value, "ValueName");
                var snapshot = RequireProperty(value, "Snapshot");
                ValidateRegistryOriginalPresentation(keyExisted, snapshot);
                if (!expectedValues.Any(target => target.Name.Equals(
                        name, StringComparison.OrdinalIgnoreCase)) ||
                    !capturedValues.TryAdd($"{keyPath}\0{name}", snapshot))
                {
                    throw new InvalidDataException(
                        "The saved Edge policy values are outside the selected recipe or repeated.");
                }
            }
        }
        // A leaf cannot have existed under a parent that did not. A parent recorded as absent
        // alongside any leaf recorded as present is rejected.
        if (!RequireBoolean(keysByPath[AppEdgePolicyParent], "KeyExisted") &&
            keysByPath.Where(pair => !pair.Key.Equals(AppEdgePolicyParent, StringComparison.OrdinalIgnoreCase))
                .Any(pair => RequireBoolean(pair.Value, "KeyExisted")))
        {
            throw new InvalidDataException(
                "The saved Edge policy-container ancestry is contradictory.");
        }

        // Each application row must name one selected target, appear only once, have a captured
        // snapshot from the key history, and request that target's desired value. Because the
        // counts are equal, every target is covered exactly once.
        var appEntries = RequireArray(root, "Registry");
        if (appEntries.GetArrayLength() != selectedTargets.Length)
        {
            throw new InvalidDataException(
                "The application Registry projection differs from the selected Edge policy count.");
        }
        var matchedValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in appEntries.EnumerateArray())
        {
            var keyPath = PolicyText(entry, "KeyPath");
            var valueName = PolicyText(entry, "ValueName");
            var identity = $"{keyPath}\0{valueName}";
            var selected = selectedTargets.SingleOrDefault(target =>
                target.Key.Equals(keyPath, StringComparison.OrdinalIgnoreCase) &&
                target.Name.Equals(valueName, StringComparison.OrdinalIgnoreCase));
            if (selected is null || !matchedValues.Add(identity) ||
                !capturedValues.TryGetValue(identity, out var snapshot) ||
                PolicyInt32(entry, "DesiredValue") != selected.Desired)
            {
                throw new InvalidDataException(
                    "The application Registry projection has another Edge policy identity or request.");
            }
            ValidatePolicyRowProjection(
                entry, snapshot, selected.Key);
        }
        return absentKeyCount;
    }

    /// <summary>
    /// Lists the values written for a level. All of them sit on the policy leaf except
    /// UpdateDefault, which sits on the updater leaf. Level 3 uses EfficiencyMode 5 and
    /// UpdateDefault 0; levels 1 and 2 use 4 and 2. The updater row is appended only when
    /// includeUpdater is true, giving five rows instead of four.
    /// </summary>
    private static EdgePolicyPresentationTarget[] EdgePolicyPresentationTargets(
        int level, bool includeUpdater) =>
    [
        new(AppEdgePolicyLeaf, "BackgroundModeEnabled", 0),
        new(AppEdgePolicyLeaf, "StartupBoostEnabled", 0),
        new(AppEdgePolicyLeaf, "EfficiencyModeEnabled", 1),
        new(AppEdgePolicyLeaf, "EfficiencyMode", level == 3 ? 5 : 4),
        .. (includeUpdater
            ? new[] { new EdgePolicyPresentationTarget(
                AppEdgeUpdaterPolicyLeaf, "UpdateDefault", level == 3 ? 0 : 2) }
            : Array.Empty<EdgePolicyPresentationTarget>())
    ];

    /// <summary>Hashes the selected Edge policy scope under the stable v1 hash name.</summary>
    private static string EdgePolicyPresentationSelectionHash(bool includeUpdater)
    {
        var keyPaths = includeUpdater
            ? new[] { AppEdgePolicyLeaf, AppEdgeUpdaterPolicyLeaf }
            : new[] { AppEdgePolicyLeaf };
        // Paths are sorted case-insensitively and joined by newlines, and the whole bracketed text
        // is upper-cased, so differences in case or order among the constants leave the hash
        // unchanged. The version label in front keeps its own casing.
        var paths = string.Join("\n", keyPaths.Order(StringComparer.OrdinalIgnoreCase));
        return BoundResourceMutationEvidence.Hash(
            "edge-mixed-policy-selection-v1\n" +
            ("HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\n\\REGISTRY\\MACHINE\\SOFTWARE\\Policies\nRegistry64\n" +
             $"{AppEdgePolicyParent}\n{paths}").ToUpperInvariant());
    }

    /// <summary>
    /// Adds a sentence to the confirmation text only when the root names the browser policy
    /// application id. A missing, non-string or different id gives an empty string. A present,
    /// non-null BrowserPolicyOriginal selects the contextual wording; otherwise the historical
    /// wording is used.
    /// </summary>
    private static string EdgePolicyOriginalDisclosure(JsonElement root)
    {
        if (!root.TryGetProperty("ApplicationId", out var id) ||
            id.ValueKind != JsonValueKind.String ||
            id.GetString() != AppEdgePolicyId)
        {
            return string.Empty;
        }
        return root.TryGetProperty("BrowserPolicyOriginal", out var observation) &&
               observation.ValueKind != JsonValueKind.Null
            ? " Saved Edge policy originals retain their selected Registry64 and logical account " +
              "observations. Current eligibility and recovery ownership are checked separately; " +
              "effective browser behavior is not verified."
            : " Historical Edge original: contextual policy observations are unavailable in this " +
              "backup; no current context or recovery authority is inferred.";
    }

    /// <summary>
    /// A receipt counts as a recipe backup only when it has metadata and exactly one scope entry
    /// equal to ExactRegistryRecipe.
    /// </summary>
    private static bool IsExactRegistryRecipeBackup(BackupArtifact backup) =>
        backup.Metadata is not null &&
        HasSingleMetadata(backup, "scope", out var scope) &&
        scope == "ExactRegistryRecipe";

    /// <summary>
    /// Reads the closed stable Registry value sequence owned by the matching declared recipe.
    /// </summary>
    private static IReadOnlyList<RecipeRegistryValue> DeclaredExactRegistryRecipe(
        string tweakId, bool reset) =>
        (reset
            ? WindowsDefaultResetDefinitions.Find(tweakId)?.Defaults
            : ExactRegistryRecipeDefinitions.Find(tweakId)?.Values)
        ?? throw new InvalidDataException("The saved Registry receipt references an undeclared recipe.");

    /// <summary>
    /// Returns whether the receipt came from a Windows default reset, plus each declared value
    /// paired with its saved snapshot, in declared order.
    /// </summary>
    private static (bool Reset, IReadOnlyList<(RecipeRegistryValue Target, JsonElement Snapshot)> Values)
        ReadExactRegistryRecipeBackup(string tweakId, BackupArtifact backup, JsonDocument document)
    {
        // The metadata must hold exactly three entries; operation and a non-blank registry-context
        // are read here. The operation decides which declared list the payload is compared with.
        if (!string.Equals(backup.TweakId, tweakId, StringComparison.OrdinalIgnoreCase) ||
            backup.SchemaVersion != 1 || backup.Metadata!.Count != 3 ||
            !HasSingleMetadata(backup, "operation", out var operation) ||
            !HasSingleMetadata(backup, "registry-context", out var context) ||
            string.IsNullOrWhiteSpace(context) || operation is not ("windows-default-reset" or "exact-registry-recipe"))
        {
            throw new InvalidDataException("The saved Registry receipt has a different identity, schema or operation.");
        }

        var reset = operation == "windows-default-reset";
        var declared = DeclaredExactRegistryRecipe(tweakId, reset);

        var root = document.RootElement;
        // The payload must repeat the metadata context exactly and carry a non-empty Origin GUID.
        // It also needs a Mode that matches the operation and exactly as many Values as the
        // declared recipe.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("Origin", out var origin) ||
            !origin.TryGetGuid(out var originGuid) || originGuid == Guid.Empty ||
            !root.TryGetProperty("Mode", out var mode) ||
            (mode.GetString() != (reset ? "ResetToWindowsDefault" : "ApplyRecipe")) ||
            !root.TryGetProperty("Context", out var payloadContext) ||
            payloadContext.GetString() != context ||
            !root.TryGetProperty("Values", out var values) ||
            values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() != declared.Count)
        {
            throw new InvalidDataException("The saved Registry receipt must contain exactly its declared values.");
        }

        var result = new List<(RecipeRegistryValue Target, JsonElement Snapshot)>();
        // Zip pairs values by position, so saved values must appear in the declared order; the
        // equal count checked above leaves no declared value unpaired. A snapshot marked as
        // existing under a key recorded as missing is rejected as contradictory.
        foreach (var (value, target) in values.EnumerateArray().Zip(declared))
        {
            if (value.ValueKind != JsonValueKind.Object ||
                !value.TryGetProperty("Hive", out var hive) ||
                hive.GetString() != target.HiveLabel ||
                !value.TryGetProperty("KeyPath", out var key) ||
                !string.Equals(key.GetString(), target.KeyPath, StringComparison.OrdinalIgnoreCase) ||
                !value.TryGetProperty("ValueName", out var name) ||
                !string.Equals(name.GetString(), target.ValueName, StringComparison.OrdinalIgnoreCase) ||
                !value.TryGetProperty("KeyExisted", out var keyExisted) ||
                keyExisted.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                !value.TryGetProperty("Snapshot", out var snapshot) ||
                snapshot.ValueKind != JsonValueKind.Object ||
                !snapshot.TryGetProperty("Existed", out var exists) ||
                exists.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                (exists.GetBoolean() && !keyExisted.GetBoolean()))
            {
                throw new InvalidDataException("The saved Registry receipt selects a different or malformed value.");
            }

            result.Add((target, snapshot));
        }

        return (reset, result);
    }

    private static string FormatExactRegistrySnapshot(RecipeRegistryValue target, JsonElement snapshot)
    {
        // Existed has already been checked as a boolean by ReadExactRegistryRecipeBackup, which
        // the confirmation builder runs first.
        var existed = snapshot.GetProperty("Existed").GetBoolean();
        if (!existed)
        {
            return target.ValueName + " absent";
        }
        // Only string and DWORD values are spelled out. Other kinds, or a snapshot without a
        // numeric Kind and an object Value, fall back to a generic phrase instead of failing.
        if (!snapshot.TryGetProperty("Kind", out var kindElement) ||
            kindElement.ValueKind != JsonValueKind.Number ||
            !snapshot.TryGetProperty("Value", out var valueElement) ||
            valueElement.ValueKind != JsonValueKind.Object)
        {
            return target.ValueName + " exact saved type";
        }

        var kind = kindElement.GetInt32();
        if (kind == (int)RegistryValueKind.String &&
            valueElement.TryGetProperty("StringValue", out var stored) &&
            stored.ValueKind == JsonValueKind.String)
        {
            return target.ValueName + " = \"" + stored.GetString() + "\"";
        }
        if (kind == (int)RegistryValueKind.DWord &&
            valueElement.TryGetProperty("DWordValue", out var dword) &&
            dword.ValueKind == JsonValueKind.Number)
        {
            // The DWORD is read as a signed Int32 and shown unsigned, so a stored -1 appears as
            // 4294967295.
            return target.ValueName + " = " + ((uint)dword.GetInt32()).ToString(CultureInfo.InvariantCulture);
        }

        return target.ValueName + " exact saved type";
    }

    /// <summary>
    /// Runs the full receipt check and discards the result. A JSON syntax error is rewrapped as
    /// InvalidDataException, so callers see a single failure type.
    /// </summary>
    private static void ValidateExactRegistryRecipeBackup(string tweakId, BackupArtifact backup)
    {
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            ReadExactRegistryRecipeBackup(tweakId, backup, document);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The saved Registry receipt is malformed.", exception);
        }
    }

    /// <summary>
    /// Describes only the declared values in the populated receipt; the wording follows the stored operation.
    /// </summary>
    private static GeneralSafeActionRestoreConfirmationContract CreateExactRegistryRecipeConfirmation(
        string tweakId,
        string displayTitle,
        string currentState,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        // Parsing here is not wrapped, so a malformed payload raises JsonException at this point
        // rather than InvalidDataException.
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var (reset, values) = ReadExactRegistryRecipeBackup(tweakId, backup, document);
        var savedValues = values.Select(item => FormatExactRegistrySnapshot(
            item.Target, item.Snapshot)).ToArray();
        // When no recipe definition or scope label is found, the scope lists each distinct hive
        // label once, in first-seen order. The labels are joined by " · " and followed by the
        // closing phrase.
        var scope = ExactRegistryRecipeDefinitions.Find(tweakId)?.ScopeLabel
            ?? string.Join(" · ", values.Select(item => item.Target.HiveLabel).Distinct(StringComparer.Ordinal))
                + " · the values listed above only";
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = tweakId,
            Title = $"Restore {displayTitle}",
            Description = reset
                ? "Puts back the values that were set outside MOLDS before the Windows default reset."
                : "Returns each saved value of this change.",
            CurrentState = currentState,
            SavedPreviousState = (reset ? "Saved before the reset: " : "Saved originals: ")
                + string.Join("; ", savedValues) + ".",
            ScopeLabel = scope,
            SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Restores only values that still hold what MOLDS wrote; a newer value set elsewhere is preserved. Other values are not touched.",
            ConfirmButtonLabel = "Restore saved values",
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Returns the canonical id of a supported Firefox policy control, or null for any other id.
    /// </summary>
    private static string? FirefoxPolicyPresentationId(string id)
    {
        string[] ids =
        [
            "apps.firefox.disable-telemetry-policy",
            "apps.firefox.disable-background-app-update-policy",
            "apps.firefox.manual-app-update-only-policy",
            "apps.firefox.disable-app-update-policy",
        ];
        // Matching ignores case but returns the listed spelling, so callers get one canonical form
        // of the id.
        foreach (var candidate in ids)
        {
            if (id.Equals(candidate, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Maps each supported presentation boundary to its one native value name.</summary>
    private static string FirefoxPolicyValueName(string id) => id switch
    {
        "apps.firefox.disable-telemetry-policy" => "DisableTelemetry",
        "apps.firefox.disable-background-app-update-policy" => "BackgroundAppUpdate",
        "apps.firefox.manual-app-update-only-policy" => "ManualAppUpdateOnly",
        "apps.firefox.disable-app-update-policy" => "DisableAppUpdate",
        _ => throw new InvalidDataException("The selected Firefox policy identity is unsupported."),
    };

    /// <summary>
    /// All arguments are evaluated before the shared validator runs. An id outside the four
    /// supported ones therefore throws from FirefoxPolicyValueName, and the validator is never
    /// called with the null id.
    /// </summary>
    private static void ValidateFirefoxTelemetryOriginal(string id, BackupArtifact backup) =>
        ValidateSelectedBrowserPolicyOriginal(
            id,
            backup,
            FirefoxPolicyPresentationId(id)!,
            FirefoxPolicyParent,
            @"SOFTWARE\Policies\Mozilla\Firefox",
            FirefoxPolicyValueName(id));
}
