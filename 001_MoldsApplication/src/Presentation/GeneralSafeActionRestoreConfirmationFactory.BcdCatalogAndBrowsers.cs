/*
 * Builds read-only restore confirmation contracts for boot-configuration booleans, historical boot
 * observations, catalog Registry recipes and scheduled-task bundles, and checks saved Brave and
 * Chrome policy originals. Each builder reads or validates the saved BackupArtifact, turns the
 * saved original into short text, fills a contract and calls Validate just before returning it.
 * The checks throw InvalidDataException when the artifact's tweak id, schema version, metadata
 * count or scope disagree with the declared definition. They also throw when the JSON payload does
 * not hold exactly the declared keys, values or tasks. Reading and formatting helpers such as
 * ReadBcdBootBooleanOriginal, ValidateSelectedBrowserPolicyOriginal and FormatQolDwordPreference
 * are shared with other members of this partial class.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Core.Power;
using Molds.Core.Privacy;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// The title depends only on the intent: SetTrue gives the dynamic tick wording, and any other
    /// intent gives the platform clock wording.
    /// </summary>
    private static GeneralSafeActionRestoreConfirmationContract CreateBcdBootBooleanConfirmation(
        BcdBootBooleanDefinition definition,
        string currentState,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        // When the element existed, the stored nullable value is shown through GetValueOrDefault,
        // so a null stored value reads as "No". For example, exists true and stored true give
        // "X=Yes on the boot entry", where X is the element name. When exists is false, the clause
        // states that the element was absent.
        var (exists, stored) = ReadBcdBootBooleanOriginal(definition, backup, sourceTransactionId);
        var savedClause = exists
            ? $"{definition.ElementName}={(stored.GetValueOrDefault() ? "Yes" : "No")} on the boot entry"
            : $"no {definition.ElementName} element on the boot entry";
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = definition.Id,
            Title = definition.Intent == BcdBootBooleanIntent.SetTrue
                ? "Restore dynamic tick setting"
                : "Restore platform clock setting",
            Description = "Returns the saved boot element of the boot entry this transaction changed. Takes effect after restart; MOLDS does not restart Windows.",
            CurrentState = currentState,
            SavedPreviousState = $"Saved original: {savedClause}.",
            ScopeLabel = $"This device · boot configuration · {definition.ElementName} of the changed Windows boot entry only", SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Restores only while the element still holds the value MOLDS wrote; a newer value set elsewhere is preserved. Other boot elements and entries are not touched.",
            ConfirmButtonLabel = "Restore saved boot setting",
        };
        // Every builder in this file calls Validate on the finished contract just before returning
        // it.
        contract.Validate();
        return contract;
    }

    private static GeneralSafeActionRestoreConfirmationContract
        CreateHistoricalBcdObservationConfirmation(
            string id,
            Guid sourceTransactionId,
            BackupArtifact backup)
    {
        // The first tuple member is not needed here. The element name labels the text, and
        // allowsTrueFalse picks which pair of representations can be recognised.
        var (_, elementName, allowsTrueFalse) = HistoricalBcdObservationDefinition(id);
        var observed = ReadHistoricalBcdObservation(id, backup);
        // The saved text is matched without regard to case against two fixed candidates: "No" and
        // "Yes" when allowsTrueFalse is set, otherwise "Auto" and "Off". A match returns the
        // candidate in its fixed casing, so "yes" shows as "Yes". No match, or a null observation,
        // leaves representation null.
        var representation = new[]
        {
            allowsTrueFalse ? "No" : "Auto",
            allowsTrueFalse ? "Yes" : "Off",
        }.SingleOrDefault(candidate => string.Equals(
            candidate,
            observed,
            StringComparison.OrdinalIgnoreCase));
        // There are three outcomes. If no field was returned, the text says so without claiming
        // absence. If the text is unrecognised, it is reported only as redacted. If it is
        // recognised, the canonical representation is shown.
        var observation = observed is null
            ? "No selected field was returned in this historical observation. This does not establish that the override was absent."
            : representation is null
                ? $"Historical selected {elementName} text was saved (redacted); its meaning is not established."
                : $"Historical selected {elementName} representation: {representation}.";
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = id,
            Title = $"Historical {elementName} observation",
            Description = "Review retained selected boot-configuration text only. This material does not authorize changes or recovery.",
            CurrentState = "Read-only comparison only; automatic recovery is unavailable.",
            SavedPreviousState = $"{observation} This material does not establish a complete original, boot-entry identity or recovery ownership. Automatic recovery remains unqualified and read-only.",
            ScopeLabel = $"Historical boot-configuration observation · {elementName} only", SourceLabel = $"Transaction {sourceTransactionId:N} · historical record timestamp {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Read-only comparison only. No set, remove or restore write is authorized. Entry identity, acquisition completeness, original absence and recovery ownership remain unqualified. Matching saved text does not prove current runtime state or next-boot effects; no restart is performed.",
            ConfirmButtonLabel = "Review read-only observation",
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Returns the definition's own Id only when the given id matches one of its entries without
    /// regard to case and that Id is one of the nine listed policies. Any other id, including
    /// entries in All outside the list, gives null. The result keeps the definition's casing, not
    /// the caller's.
    /// </summary>
    private static string? BravePreferencePresentationId(string id)
    {
        foreach (var definition in BravePreferencePolicyDefinition.All)
        {
            if (id.Equals(definition.Id, StringComparison.OrdinalIgnoreCase) && definition.Id is
                "apps.brave.disable-background-mode-policy" or
                "apps.brave.enable-intensive-wake-up-throttling-policy" or
                "apps.brave.disable-news-policy" or
                "apps.brave.disable-talk-policy" or
                "apps.brave.disable-ai-chat-policy" or
                "apps.brave.disable-rewards-policy" or
                "apps.brave.disable-wallet-policy" or
                "apps.brave.disable-vpn-policy" or
                "apps.brave.disable-tor-policy")
                return definition.Id;
        }
        // Null here is passed on to the shared browser policy check as the presentation id.
        return null;
    }

    /// <summary>
    /// Unlike the presentation lookup, this match is exact and case-sensitive. An unknown id throws
    /// InvalidDataException, and SingleOrDefault throws if two definitions share the id.
    /// </summary>
    private static BravePreferencePolicyDefinition BravePreferenceSelection(string id)
        => BravePreferencePolicyDefinition.All.SingleOrDefault(selected => selected.Id == id)
           ?? throw new InvalidDataException("The selected Brave preference identity is unsupported.");

    private static void ValidateBravePreferenceOriginal(string id, BackupArtifact backup)
    {
        // Resolving the selection first makes an unsupported id fail before any backup content is
        // examined.
        var selected = BravePreferenceSelection(id);
        ValidateSelectedBrowserPolicyOriginal(id, backup, BravePreferencePresentationId(id),
            AppPolicyParent, AppPolicyLeaf, [selected.ValueName]);
    }

    /// <summary>
    /// The DWORD line is formatted from the policy leaf key with a "Brave" label built from the
    /// value name, then the fixed disclaimer about ownership and unrecovered browser state is
    /// appended.
    /// </summary>
    private static string FormatBravePreferenceOriginal(string id, JsonElement root)
        => FormatQolDwordPreference(root, AppPolicyLeaf, BravePreferenceSelection(id).ValueName, "Brave " + BravePreferenceSelection(id).ValueName)
           + " Saved policy-container observations do not prove creation or ownership. Restore requires fresh device and ownership checks; browser processes, accounts, files and earlier feature activity are not recovered.";

    private static string BravePreferenceScope(string id)
        => "This device · Brave " + BravePreferenceSelection(id).ValueName + " policy only; other policies, updates, tasks, accounts, files and profiles are separate";

    private static void ValidateCatalogRegistryRecipeBackup(CatalogRegistryRecipe recipe, BackupArtifact backup)
    {
        // LocalMachine recipes expect schema 1 with one metadata entry. CurrentUser recipes expect
        // schema 2 with two entries: the scope, whose name depends on IsString, and a
        // registry-context entry.
        var (schemaVersion, scope, metadataCount) = recipe.Hive == CatalogRegistryHive.LocalMachine
            ? (1, "LocalMachineRegistryPreferences", 1)
            : (2, recipe.IsString ? "CurrentUserRegistryStringPreferences" : "CurrentUserRegistryPreferences", 2);
        // A null Metadata makes the count comparison false, so the artifact is rejected rather
        // than dereferenced.
        if (backup.TweakId != recipe.Id || backup.SchemaVersion != schemaVersion || backup.Metadata?.Count != metadataCount
            || !HasSingleMetadata(backup, "scope", out var storedScope) || storedScope != scope
            || (recipe.Hive == CatalogRegistryHive.CurrentUser && !HasSingleMetadata(backup, "registry-context", out _)))
            throw new InvalidDataException("The saved catalog Registry original has a different identity, schema or scope.");
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        RequireRegistryOriginalFields(root, "Keys");
        var keys = RequireProperty(root, "Keys");
        // Declared values are grouped by key path without regard to case. For example, three
        // values under two keys give a two-entry dictionary, so the saved Keys array must have
        // length 2.
        var expected = recipe.Values
            .GroupBy(v => v.KeyPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(v => v.ValueName).ToArray(), StringComparer.OrdinalIgnoreCase);
        if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() != expected.Count)
            throw new InvalidDataException("The saved catalog Registry original must contain exactly its declared keys.");
        // Because the array length equals the number of declared keys, rejecting unknown or
        // repeated paths means each declared key appears exactly once.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in keys.EnumerateArray())
        {
            RequireRegistryOriginalFields(key, "KeyPath", "KeyExisted", "Values");
            var keyPath = RequireString(key, "KeyPath");
            if (!expected.TryGetValue(keyPath, out var names) || !seenKeys.Add(keyPath))
                throw new InvalidDataException("The saved catalog Registry original selects a different or duplicate key.");
            var values = RequireProperty(key, "Values");
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != names.Length)
                throw new InvalidDataException("The saved catalog Registry original must contain exactly its declared values.");
            // The same exact-once rule is applied to value names within each key, using the names
            // declared for that key.
            var seenValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in values.EnumerateArray())
            {
                RequireRegistryOriginalFields(item, "ValueName", "Snapshot");
                var name = RequireString(item, "ValueName");
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase) || !seenValues.Add(name))
                    throw new InvalidDataException("The saved catalog Registry original selects a different or duplicate value.");
                // KeyExisted comes from the enclosing key and is paired with each value's
                // snapshot, because a value's saved state is only meaningful relative to whether
                // its key existed.
                ValidateRegistryOriginalPresentation(RequireBoolean(key, "KeyExisted"), RequireProperty(item, "Snapshot"));
            }
        }
    }

    private static GeneralSafeActionRestoreConfirmationContract CreateCatalogRegistryRecipeConfirmation(
        CatalogRegistryRecipe recipe, string currentState, Guid sourceTransactionId, BackupArtifact backup)
    {
        // Validation runs before formatting, so only an artifact that passed every identity, scope
        // and shape check is parsed again for display.
        ValidateCatalogRegistryRecipeBackup(recipe, backup);
        using var document = JsonDocument.Parse(backup.PayloadJson);
        // Values are formatted in the recipe's declared order, not the JSON order, so the saved
        // text follows the recipe.
        var values = recipe.Values.Select(v => FormatCatalogRegistryValue(v, document.RootElement)).ToArray();
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = recipe.Id, Title = $"Restore {recipe.Name}",
            Description = recipe.RequiresRestart ? "Returns each saved value. Takes effect after restart; MOLDS does not restart Windows." : "Returns each saved value of this recipe.",
            CurrentState = currentState,
            SavedPreviousState = "Saved originals: " + string.Join("; ", values) + ".",
            ScopeLabel = recipe.ScopeLabel, SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Restores only values that still hold what MOLDS wrote; a newer value set elsewhere is preserved. Other values are not touched.",
            ConfirmButtonLabel = "Restore saved values",
        };
        contract.Validate();
        return contract;
    }

    private static string FormatCatalogRegistryValue(CatalogRegistryValue declared, JsonElement root)
    {
        // A non-null declared Text selects the string reading path. Every other declared value is
        // read as a DWORD preference.
        if (declared.Text is not null)
        {
            var selected = ReadRegistryStringPreference(root, declared.KeyPath, declared.ValueName);
            if (!selected.Existed)
                return declared.ValueName + " absent";
            // Only a saved REG_SZ with a string value is quoted. Any other saved kind is reported
            // as "exact saved type" without showing its content.
            return selected.Kind == (int)RegistryValueKind.String && selected.StringValue is { } text
                ? $"{declared.ValueName} = \"{text}\""
                : declared.ValueName + " exact saved type";
        }
        var value = ReadRegistryPreference(root, declared.KeyPath, declared.ValueName);
        if (!value.Existed)
            return declared.ValueName + " absent";
        // DWORDs are shown unsigned through an unchecked cast, so a stored -1 prints as 4294967295
        // and stays consistent with Registry tools.
        return value.Kind == (int)RegistryValueKind.DWord && value.DwordValue is { } number
            ? declared.ValueName + " = " + unchecked((uint)number).ToString(CultureInfo.InvariantCulture)
            : declared.ValueName + " exact saved type";
    }

    /// <summary>
    /// A reset artifact is recognised only by its scope metadata equalling
    /// CatalogTaskBundleResetScope.
    /// </summary>
    private static bool IsCatalogTaskBundleReset(BackupArtifact backup)
        => HasSingleMetadata(backup, "scope", out var scope) && scope == CatalogTaskBundleResetScope;

    private static IReadOnlyList<(CatalogTask Task, bool Existed, bool? Enabled)>
        ReadCatalogTaskBundleOriginal(CatalogTaskBundle bundle, BackupArtifact backup)
    {
        var reset = IsCatalogTaskBundleReset(backup);
        // A reset artifact needs two metadata entries, the reset scope plus operation
        // "windows-default-reset". A normal artifact needs one entry with scope
        // "catalog-task-bundle-v1". In both cases the schema must be 1.
        if (backup.TweakId != bundle.Id || backup.SchemaVersion != 1
            || backup.Metadata?.Count != (reset ? 2 : 1) || !HasSingleMetadata(backup, "scope", out var scope)
            || scope != (reset ? CatalogTaskBundleResetScope : "catalog-task-bundle-v1")
            || reset && (!HasSingleMetadata(backup, "operation", out var operation)
                || operation != "windows-default-reset"))
            throw new InvalidDataException("The saved task original has a different identity, schema or scope.");
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            // The payload must carry a non-empty Origin GUID and a Tasks array whose length equals
            // the bundle's declared task count.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("Origin", out var origin)
                || !origin.TryGetGuid(out var ownershipOrigin) || ownershipOrigin == Guid.Empty
                || !root.TryGetProperty("Tasks", out var tasks)
                || tasks.ValueKind != JsonValueKind.Array || tasks.GetArrayLength() != bundle.Tasks.Count)
                throw new InvalidDataException("The saved task original must contain exactly the declared tasks.");
            var result = new List<(CatalogTask Task, bool Existed, bool? Enabled)>();
            // Zip pairs saved and declared tasks by position, so the saved order must match the
            // declared order. A reordered array fails the identity checks below.
            foreach (var pair in tasks.EnumerateArray().Zip(bundle.Tasks))
            {
                var element = pair.First;
                var task = pair.Second;
                // SurfaceId must match the selection id exactly, while TaskPath is compared
                // without regard to case. Exists must be a JSON boolean, and Enabled must be
                // present.
                if (element.ValueKind != JsonValueKind.Object
                    || !element.TryGetProperty("SurfaceId", out var selected)
                    || selected.GetString() != task.SelectionId
                    || !element.TryGetProperty("TaskPath", out var path)
                    || !string.Equals(path.GetString(), task.TaskPath, StringComparison.OrdinalIgnoreCase)
                    || !element.TryGetProperty("Exists", out var existsValue)
                    || (existsValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    || !element.TryGetProperty("Enabled", out var enabledValue))
                    throw new InvalidDataException("The saved task original selects a different task.");
                // Enabled is three-state: true, false, or null for a task that did not exist. Any
                // other JSON kind is rejected.
                bool? enabled = enabledValue.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => null,
                    _ => throw new InvalidDataException("The saved task Enabled state is malformed."),
                };
                var registration = element.TryGetProperty("RegistrationXml", out var xml)
                    && xml.ValueKind == JsonValueKind.String;
                // The three fields must agree. An existing task needs a non-null Enabled and a
                // string RegistrationXml, and an absent task needs neither. For example, Exists
                // true with Enabled null throws.
                if (existsValue.GetBoolean() != enabled.HasValue || existsValue.GetBoolean() != registration)
                    throw new InvalidDataException("The saved task presence, Enabled state and registration disagree.");
                result.Add((task, existsValue.GetBoolean(), enabled));
            }
            return result;
        }
        catch (JsonException exception)
        {
            // Only JsonException is wrapped here. InvalidDataException thrown by the checks above
            // passes through unchanged.
            throw new InvalidDataException("The saved task original is malformed.", exception);
        }
    }

    private static GeneralSafeActionRestoreConfirmationContract CreateCatalogTaskBundleConfirmation(
        CatalogTaskBundle bundle, string currentState, Guid sourceTransactionId, BackupArtifact backup)
    {
        // Each task is shown as absent, enabled or disabled. The read and all its checks run here,
        // so a bad artifact throws before the contract is built.
        var values = ReadCatalogTaskBundleOriginal(bundle, backup)
            .Select(item => item.Task.DisplayName +
                (!item.Existed ? ": absent" : item.Enabled.GetValueOrDefault() ? ": enabled" : ": disabled"));
        // The reset flag selects wording in the other direction: re-disabling tasks that a default
        // reset enabled, instead of re-enabling tasks this transaction disabled.
        var reset = IsCatalogTaskBundleReset(backup);
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = bundle.Id, Title = $"Restore {bundle.Name}",
            Description = reset
                ? "Disables again the scheduled tasks that the Windows default reset enabled, returning the state that was set outside MOLDS."
                : "Re-enables the scheduled tasks this transaction disabled.",
            CurrentState = currentState,
            SavedPreviousState = "Saved originals: " + string.Join("; ", values) + ".",
            ScopeLabel = bundle.ScopeLabel, SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = reset
                ? "Disables only tasks that are still enabled with their saved definition; tasks changed or removed elsewhere are preserved."
                : "Re-enables only tasks that are still disabled with their saved definition; tasks changed or removed elsewhere are preserved.",
            ConfirmButtonLabel = "Restore saved tasks",
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Returns the fixed candidate spelling for a match that ignores case, or null for any other
    /// id.
    /// </summary>
    private static string? ChromeBackgroundPresentationId(string id)
    {
        foreach (var candidate in new[]
        {
            "apps.chrome.disable-background-mode-policy",
            "apps.chrome.enable-intensive-wake-up-throttling-policy",
        })
        {
            if (id.Equals(candidate, StringComparison.OrdinalIgnoreCase)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Matching here is exact and case-sensitive. Any other id throws InvalidDataException.
    /// </summary>
    private static string ChromeBackgroundValueName(string id) => id switch
    {
        "apps.chrome.disable-background-mode-policy" => "BackgroundModeEnabled",
        "apps.chrome.enable-intensive-wake-up-throttling-policy" => "IntensiveWakeUpThrottlingEnabled",
        _ => throw new InvalidDataException("The selected Chrome policy identity is unsupported."),
    };

    /// <summary>
    /// Both the presentation id and the value name are computed before the shared check runs. An id
    /// that is not spelled exactly as listed therefore throws from ChromeBackgroundValueName.
    /// </summary>
    private static void ValidateChromeBackgroundOriginal(string id, BackupArtifact backup)
        => ValidateSelectedBrowserPolicyOriginal(
            id, backup, ChromeBackgroundPresentationId(id),
            @"SOFTWARE\Policies\Google", @"SOFTWARE\Policies\Google\Chrome",
            [ChromeBackgroundValueName(id)]);

    /// <summary>
    /// Any id other than the background-mode policy receives the throttling label.
    /// </summary>
    private static string ChromeBackgroundLabel(string id)
        => id == "apps.chrome.disable-background-mode-policy"
            ? "Chrome background-mode policy"
            : "Chrome intensive wake-up throttling policy";

    /// <summary>
    /// DWORD 0 and 1 are given readable meanings for the selected feature, and the fixed disclaimer
    /// about ownership and unrecovered browser work is appended.
    /// </summary>
    private static string FormatChromeBackgroundOriginal(string id, JsonElement root)
        => FormatQolDwordPreference(root, @"SOFTWARE\Policies\Google\Chrome",
               ChromeBackgroundValueName(id), ChromeBackgroundLabel(id),
               (0, "selected feature requested off"), (1, "selected feature requested on"))
           + " Saved policy-container observations do not prove creation or ownership. Restore requires fresh device and ownership checks; browser processes, timer execution and earlier site work are not recovered.";

    /// <summary>
    /// The scope text reuses the same label, so it names only the selected Chrome policy.
    /// </summary>
    private static string ChromeBackgroundScope(string id)
        => "This device · " + ChromeBackgroundLabel(id)
           + " only; other policies, updates, tasks, files and profiles are separate";
}
