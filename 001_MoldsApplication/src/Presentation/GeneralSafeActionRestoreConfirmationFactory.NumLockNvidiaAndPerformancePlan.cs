/*
 * Turns saved backup artifacts for several tweaks into restore confirmation contracts. Any
 * artifact whose identity, schema, metadata or JSON payload differs from the exact expected shape
 * is refused with InvalidDataException. Each family follows the same path. A Read or Validate
 * helper checks metadata through HasSingleMetadata or dictionary lookups and parses PayloadJson
 * with JsonDocument. A Create helper then builds GeneralSafeActionRestoreConfirmationContract text
 * from the parsed values and calls Validate before returning it. The NumLock helpers return
 * separate pieces instead of a contract: a validation step, a saved-state sentence and a context
 * disclosure. The last two helpers only map two preference ids to a Registry key and value name.
 */
using System.Text;
using System.Text.Json;
using Molds.Core.Domain;
using Molds.Core.Network;

namespace Molds.Application.Presentation;

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
    /// <summary>
    /// Checks an adapter keyword-set backup against its declared definition and returns whether it
    /// was saved by a reset, plus up to 24 display lines. Every adapter and setting is still
    /// validated after the cap is reached.
    /// </summary>
    private static (bool ResetOperation, IReadOnlyList<string> OriginalSummary) ReadNetworkAdapterKeywordSetBackup(
        string tweakId,
        BackupArtifact backup)
    {
        // An unknown tweakId fails before any backup field is read, because the definition
        // supplies both the allowed keywords and the expected keyword list.
        var definition = NetworkAdapterKeywordSetDefinitions.Find(tweakId)
            ?? throw new InvalidDataException("The saved adapter receipt references an undeclared adapter keyword set.");
        // The boolean result is ignored here; a missing scope just leaves resetOperation false,
        // and the count check below still constrains the metadata.
        HasSingleMetadata(backup, "scope", out var scopeValue);
        var resetOperation = scopeValue == "network-adapter-keyword-set-reset-v1";
        // Case-insensitive set used per setting below, while the metadata "keywords" check
        // requires the exact comma-joined list in definition order, compared ordinally.
        var allowedKeywords = definition.Entries.Select(entry => entry.Keyword).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A reset receipt needs three metadata entries (the extra one is operation =
        // windows-default-reset); any other receipt needs exactly two. For example, a reset
        // receipt carrying only scope and keywords fails the count check.
        if (!string.Equals(backup.TweakId, definition.Id, StringComparison.OrdinalIgnoreCase)
            || backup.SchemaVersion != 1
            || backup.Metadata.Count != (resetOperation ? 3 : 2)
            || !HasSingleMetadata(backup, "keywords", out var keywords)
            || keywords != string.Join(",", definition.Entries.Select(entry => entry.Keyword))
            || (resetOperation && (!HasSingleMetadata(backup, "operation", out var operation)
                || operation != "windows-default-reset")))
        {
            throw new InvalidDataException("The saved adapter receipt has a different identity, schema or keyword set.");
        }

        // Only JsonException is caught and rewrapped; the InvalidDataException throws inside this
        // block propagate unchanged.
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            // Short-circuit order matters: ValueKind is tested before GetArrayLength, which would
            // throw on a non-array element.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("Origin", out var originElement)
                || !originElement.TryGetGuid(out var origin)
                || origin == Guid.Empty
                || !root.TryGetProperty("Adapters", out var adapters)
                || adapters.ValueKind != JsonValueKind.Array
                || adapters.GetArrayLength() == 0)
            {
                // Origin must be a non-empty Guid, but only its presence is checked; the value is
                // not returned.
                throw new InvalidDataException("The saved adapter receipt must list the selected adapters.");
            }

            var summary = new List<string>();
            foreach (var adapter in adapters.EnumerateArray())
            {
                if (adapter.ValueKind != JsonValueKind.Object
                    || !adapter.TryGetProperty("Description", out var descriptionElement)
                    || descriptionElement.ValueKind != JsonValueKind.String
                    || !adapter.TryGetProperty("Keywords", out var snapshots)
                    || snapshots.ValueKind != JsonValueKind.Array
                    || snapshots.GetArrayLength() == 0)
                {
                    throw new InvalidDataException("A saved adapter entry is malformed.");
                }

                foreach (var setting in snapshots.EnumerateArray())
                {
                    // A keyword outside the definition rejects the whole receipt, not just that
                    // setting.
                    if (setting.ValueKind != JsonValueKind.Object
                        || !setting.TryGetProperty("Keyword", out var keywordElement)
                        || keywordElement.ValueKind != JsonValueKind.String
                        || !allowedKeywords.Contains(keywordElement.GetString()!)
                        || !setting.TryGetProperty("Snapshot", out var snapshot)
                        || snapshot.ValueKind != JsonValueKind.Object
                        || !snapshot.TryGetProperty("Existed", out var existed)
                        || existed.ValueKind is not JsonValueKind.False and not JsonValueKind.True)
                    {
                        throw new InvalidDataException("A saved adapter setting is malformed.");
                    }

                    // A saved string value is shown verbatim. A value that existed with any other
                    // shape is labeled "exact saved type". A value that did not exist is shown as
                    // not set.
                    string detail;
                    if (existed.GetBoolean() && snapshot.TryGetProperty("Value", out var value)
                        && value.ValueKind == JsonValueKind.Object
                        && value.TryGetProperty("StringValue", out var stringValue)
                        && stringValue.ValueKind == JsonValueKind.String)
                    {
                        detail = $"{keywordElement.GetString()} = \"{stringValue.GetString()}\"";
                    }
                    else
                    {
                        detail = existed.GetBoolean()
                            ? keywordElement.GetString() + " exact saved type"
                            : keywordElement.GetString() + " not set (driver default)";
                    }
                    // Caps the displayed lines at 24 across all adapters. With 5 adapters of 6
                    // keywords each, 30 settings are validated but only the first 24 are
                    // summarized.
                    if (summary.Count < 24)
                    {
                        summary.Add(descriptionElement.GetString() + ": " + detail);
                    }
                }
            }

            return (resetOperation, summary);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The saved adapter receipt is malformed.", exception);
        }
    }

    /// <summary>
    /// Builds the adapter restore contract. The description switches on the reset flag, and the
    /// saved-state text joins the capped summary with "; ".
    /// </summary>
    private static GeneralSafeActionRestoreConfirmationContract CreateNetworkAdapterKeywordSetConfirmation(
        string tweakId,
        string displayTitle,
        string currentState,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        // Throws before any contract text is built if the backup fails validation.
        var (resetOperation, originalSummary) = ReadNetworkAdapterKeywordSetBackup(tweakId, backup);
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = tweakId,
            Title = "Restore " + displayTitle,
            Description = (resetOperation
                ? "Puts back the adapter values that were set outside MOLDS before the driver default reset. "
                : "Returns each adapter's saved settings; each changed adapter restarts once. ")
                + "The network adapter restarts briefly (a few seconds) to apply this change; downloads, calls and online games disconnect during the restart.",
            CurrentState = currentState,
            SavedPreviousState = (resetOperation ? "Saved before the reset: " : "Saved originals: ")
                + string.Join("; ", originalSummary) + ".",
            ScopeLabel = "Present physical network adapters whose driver declares these settings",
            SourceLabel = $"Transaction {sourceTransactionId:N} · saved {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = "Restores only settings that still hold what MOLDS wrote; a setting or adapter changed or removed elsewhere is kept as it is.",
            ConfirmButtonLabel = "Restore and restart adapter",
        };
        // Validate runs last so that a contract whose fields break its own rules is never
        // returned.
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Accepts a NumLock backup with schema 1 in three metadata shapes. Null or empty metadata is
    /// accepted once the payload targets check out. Otherwise scope alone is accepted, or scope
    /// plus registry-context. Any other count or key set throws.
    /// </summary>
    private static void ValidateNumLockOriginalPresentation(BackupArtifact backup)
    {
        if (backup.TweakId != NumLockStartupPreferenceId || backup.SchemaVersion != 1)
        {
            throw new InvalidDataException("The saved NumLock identity or schema is unsupported.");
        }
        // JsonException from malformed JSON is not caught here and reaches the caller as is.
        using var document = JsonDocument.Parse(backup.PayloadJson);
        // Called only for its validation throws; the returned targets are discarded.
        _ = ReadNumLockOriginalTargets(document.RootElement);
        if (backup.Metadata is not { Count: > 0 } metadata)
        {
            return;
        }
        if (!HasSingleMetadata(backup, "scope", out var scope) || scope != NumLockOriginalScope)
        {
            throw new InvalidDataException("The saved NumLock scope is unsupported.");
        }
        if (backup.Metadata.Count == 1)
        {
            return;
        }
        if (backup.Metadata.Count != 2 || !HasSingleMetadata(backup, "registry-context", out _))
        {
            throw new InvalidDataException("The saved NumLock context metadata is incomplete or unsupported.");
        }
    }

    /// <summary>
    /// Requires exactly two targets, one for HKCU and one for HKU\.DEFAULT, each with its fixed key
    /// path. It returns them in HKCU, HKU\.DEFAULT order whatever their order in the payload.
    /// </summary>
    private static JsonElement[] ReadNumLockOriginalTargets(JsonElement root)
    {
        RequireRegistryOriginalFields(root, "Targets");
        var targetsValue = RequireProperty(root, "Targets");
        if (targetsValue.ValueKind != JsonValueKind.Array || targetsValue.GetArrayLength() != 2)
        {
            throw new InvalidDataException("The NumLock original must contain its two selected targets.");
        }

        var targets = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var target in targetsValue.EnumerateArray())
        {
            RequireRegistryOriginalFields(target, "Hive", "KeyPath", "KeyExisted", "Value");
            var hive = RequireString(target, "Hive");
            // Each hive has a single allowed key path; any other hive string throws immediately.
            string expectedPath = hive switch
            {
                "HKCU" => @"Control Panel\Keyboard",
                @"HKU\.DEFAULT" => @".DEFAULT\Control Panel\Keyboard",
                _ => throw new InvalidDataException("The saved NumLock target has another Registry role.")
            };
            // TryAdd rejects a second target with the same hive. With exactly two distinct allowed
            // hives, both dictionary lookups in the return are certain to succeed.
            if (!targets.TryAdd(hive, target)
                || !RequireString(target, "KeyPath").Equals(expectedPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The saved NumLock targets have another or duplicate identity.");
            }
            var value = RequireProperty(target, "Value");
            ValidateRegistryOriginalPresentation(RequireBoolean(target, "KeyExisted"), value);
            // An existing value must be a string kind (1 or 2) whose text parses as ulong with
            // NumberStyles.None. That style allows digits only, with no sign, spaces or
            // separators, so "2" passes and " 2" or "-2" throw.
            if (RequireBoolean(value, "Existed")
                && (RequireInt32(value, "Kind") is not (1 or 2)
                || !ulong.TryParse(RequireString(RequireProperty(value, "Value"), "StringValue"), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out _)))
            {
                throw new InvalidDataException("The saved NumLock value is not a supported decimal Registry string.");
            }
        }
        return [targets["HKCU"], targets[@"HKU\.DEFAULT"]];
    }

    /// <summary>
    /// Produces one clause per target in fixed hive order, distinguishing a missing value, a
    /// missing key and a saved value with its string kind.
    /// </summary>
    private static string FormatNumLockStartup(JsonElement root)
    {
        var targets = ReadNumLockOriginalTargets(root);
        var description = new List<string>();
        foreach (var target in targets)
        {
            // Any hive other than HKCU can only be HKU\.DEFAULT here, because
            // ReadNumLockOriginalTargets already rejected other hives.
            string displayHive = RequireString(target, "Hive") == "HKCU" ? "HKCU" : @"HKU\.DEFAULT";
            var value = RequireProperty(target, "Value");
            if (!RequireBoolean(value, "Existed"))
            {
                description.Add(RequireBoolean(target, "KeyExisted")
                    ? displayHive + ": InitialKeyboardIndicators was absent"
                    : displayHive + ": keyboard key and InitialKeyboardIndicators were absent");
                continue;
            }
            var textValue = RequireString(RequireProperty(value, "Value"), "StringValue");
            // Kind was limited to 1 or 2 during validation, so anything not 1 is shown as
            // REG_EXPAND_SZ.
            var kind = RequireInt32(value, "Kind") == 1 ? "REG_SZ" : "REG_EXPAND_SZ";
            // Validation already guarantees digits only, so the normalized branch is reached only
            // for text over 32 characters. For example, 33 characters of leading zeros ending in 2
            // display as "decimal 2", and the raw text is kept in the backup.
            var presentedValue = textValue.Length > 32
                || !textValue.All(character => character is >= '0' and <= '9')
                ? "decimal " + ulong.Parse(textValue, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " (display normalized; exact original representation retained)"
                : "'" + textValue + "'";
            description.Add($"{displayHive}: saved InitialKeyboardIndicators {presentedValue} ({kind})");
        }
        return string.Join("; ", description) + ".";
    }

    /// <summary>
    /// The disclosure text depends only on whether a registry-context entry is present; the scope
    /// entry is not consulted.
    /// </summary>
    private static string NumLockOriginalContextDisclosure(BackupArtifact backup) =>
        backup.Metadata is not null && HasSingleMetadata(backup, "registry-context", out _)
            ? " Saved Registry context observations are compared by the backend before recovery; physical identity is not certified."
            : " Historical original: Registry context was not acquired; automatic recovery is unavailable.";

    /// <summary>
    /// Matches case-insensitively but returns the declared constant, so callers can compare the
    /// result against the exact id.
    /// </summary>
    private static string? NvidiaReceiptPresentationId(string id)
        => id.Equals(NvidiaClockGatingReceiptId, StringComparison.OrdinalIgnoreCase)
            ? NvidiaClockGatingReceiptId
            : id.Equals(NvidiaPstateReceiptId, StringComparison.OrdinalIgnoreCase)
                ? NvidiaPstateReceiptId
                : null;

    /// <summary>
    /// Requires the id to equal its canonical spelling exactly, so an id differing only in case
    /// fails here even though NvidiaReceiptPresentationId recognized it.
    /// </summary>
    private static void ValidateNvidiaReceiptPresentation(string id, BackupArtifact backup)
    {
        var displayId = NvidiaReceiptPresentationId(id);
        if (displayId is null || id != displayId || backup.TweakId != displayId
            || backup.SchemaVersion != 1 || backup.Metadata is null)
        {
            throw new InvalidDataException("The saved NVIDIA receipt identity or schema is unsupported.");
        }
        // JsonException and ArgumentException become a generic malformed-receipt error.
        // InvalidDataException from the validators passes through with its specific message.
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            if (id == NvidiaClockGatingReceiptId)
            {
                ValidateClockGatingReceiptPresentation(document.RootElement, backup.Metadata);
            }
            else
            {
                ValidatePstateReceiptPresentation(document.RootElement, backup.Metadata);
            }
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new InvalidDataException("The saved NVIDIA receipt is malformed.");
        }
    }

    /// <summary>
    /// The payload must have exactly these three fields with exact ordinal values. For metadata,
    /// only these four keys are looked up, each with its exact value.
    /// </summary>
    private static void ValidateClockGatingReceiptPresentation(JsonElement root, IReadOnlyDictionary<string, string> metadata)
    {
        RequireNvidiaReceiptFields(root, "CanonicalStateId", "ConsumerId", "Restore");
        RequireNvidiaReceiptString(root, "CanonicalStateId", "nvidia.engine-clocks.rmelcg");
        RequireNvidiaReceiptString(root, "ConsumerId", NvidiaClockGatingReceiptId);
        RequireNvidiaReceiptString(root, "Restore", ClockGatingReceiptRestore);
        RequireNvidiaReceiptMetadata(metadata, "canonicalStateId", "nvidia.engine-clocks.rmelcg");
        RequireNvidiaReceiptMetadata(metadata, "canonicalRegistryValue", "RMElcg");
        RequireNvidiaReceiptMetadata(metadata, "consumerId", NvidiaClockGatingReceiptId);
        RequireNvidiaReceiptMetadata(metadata, "restore", "release-canonical-consumer");
    }

    /// <summary>
    /// Requires exactly four payload fields. The two flags must be JSON booleans, and an owned
    /// policy must also be configured, so WasOwnedByMolds true with WasConfigured false is refused.
    /// </summary>
    private static void ValidatePstateReceiptPresentation(JsonElement root, IReadOnlyDictionary<string, string> metadata)
    {
        RequireNvidiaReceiptFields(root, "CanonicalOptimizationId", "WasConfigured", "WasOwnedByMolds", "StateMessage");
        RequireNvidiaReceiptString(root, "CanonicalOptimizationId", "force-p0-state");
        if (root.GetProperty("WasConfigured").ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || root.GetProperty("WasOwnedByMolds").ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || root.GetProperty("StateMessage").ValueKind != JsonValueKind.String
            || (root.GetProperty("WasOwnedByMolds").GetBoolean() && !root.GetProperty("WasConfigured").GetBoolean()))
        {
            throw new InvalidDataException("The saved NVIDIA performance-policy receipt is inconsistent.");
        }
        // Six entries are needed because six keys are recognized below. With no unknown keys
        // allowed, a count of 6 means every recognized key is present with its exact value.
        if (metadata.Count != 6)
        {
            throw new InvalidDataException("The saved NVIDIA performance-policy receipt metadata is incomplete.");
        }
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in metadata)
        {
            // The first two keys share one expected value; any key not listed maps to null and is
            // rejected.
            string? expected = entry.Key switch
            {
                "canonicalOptimizationId" or "mutationOwnerId" => "force-p0-state",
                "aliasId" => NvidiaPstateReceiptId,
                "valueName" => "DisableDynamicPstate",
                "ownership" => "canonical-nvidia-optimization-service",
                "restore" => "delegates-to-canonical-exact-registry-backup",
                _ => null,
            };
            if (!seenKeys.Add(entry.Key) || expected is null
                || !string.Equals(entry.Value, expected, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The saved NVIDIA performance-policy receipt metadata is unsupported.");
            }
        }
    }

    /// <summary>
    /// Enforces that the object's property names equal the expected set exactly. The HashSet
    /// catches a name repeated in the JSON text, the Contains check rejects extra names, and the
    /// count comparison catches missing ones.
    /// </summary>
    private static void RequireNvidiaReceiptFields(JsonElement root, params string[] expected)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The saved NVIDIA receipt is not an object.");
        }
        var seenFields = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!seenFields.Add(property.Name) || !expected.Contains(property.Name, StringComparer.Ordinal))
            {
                throw new InvalidDataException("The saved NVIDIA receipt fields are unsupported or ambiguous.");
            }
        }
        if (seenFields.Count != expected.Length)
        {
            throw new InvalidDataException("The saved NVIDIA receipt is incomplete.");
        }
    }

    /// <summary>
    /// GetProperty is safe here only because RequireNvidiaReceiptFields has already proven the key
    /// exists.
    /// </summary>
    private static void RequireNvidiaReceiptString(JsonElement root, string key, string expected)
    {
        var value = root.GetProperty(key);
        if (value.ValueKind != JsonValueKind.String
            || !string.Equals(value.GetString(), expected, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The saved NVIDIA receipt does not match the selected recovery contract.");
        }
    }

    private static void RequireNvidiaReceiptMetadata(IReadOnlyDictionary<string, string> metadata, string key, string expected)
    {
        if (!metadata.TryGetValue(key, out var value) || !string.Equals(value, expected, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The saved NVIDIA receipt metadata does not match the selected recovery contract.");
        }
    }

    /// <summary>
    /// Chooses among three presentations. The clock-gating id gives the release text. A policy that
    /// was configured but not owned gives the external-state check. Anything else gives canonical
    /// recovery, with saved-state text split on whether it was configured.
    /// </summary>
    private static GeneralSafeActionRestoreConfirmationContract CreateNvidiaReceiptConfirmation(
        string id,
        Guid sourceTransactionId,
        BackupArtifact backup)
    {
        var confirmClockGatingRelease = id == NvidiaClockGatingReceiptId;
        var confirmExternalStateCheck = false;
        var performancePolicyConfigured = false;
        if (!confirmClockGatingRelease)
        {
            // The payload is parsed again here; the flags are read without kind checks, so callers
            // are expected to have passed the receipt through ValidateNvidiaReceiptPresentation.
            using var document = JsonDocument.Parse(backup.PayloadJson);
            performancePolicyConfigured = document.RootElement
                .GetProperty("WasConfigured").GetBoolean();
            // Example: WasConfigured true and WasOwnedByMolds false yields the external-state
            // branch and the "Confirm external-state check" button. Both true yields canonical
            // recovery described as configured and owned.
            confirmExternalStateCheck =
                performancePolicyConfigured
                && !document.RootElement.GetProperty("WasOwnedByMolds").GetBoolean();
        }

        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = id,
            Title = confirmClockGatingRelease
                ? "Review clock-gating request recovery"
                : "Review NVIDIA performance-policy recovery",
            Description = confirmClockGatingRelease
                ? "Review release of this clock-gating request. This receipt is not a backup of original Registry values."
                : confirmExternalStateCheck
                    ? "Review preservation of the saved external performance policy. This receipt does not authorize restoring another owner's configuration."
                    : "Review recovery through the canonical NVIDIA backend. Recovery requires separate saved Registry originals; this receipt does not verify their availability.",
            CurrentState = "Current NVIDIA configuration and ownership require fresh backend checks.",
            SavedPreviousState = confirmClockGatingRelease
                ? "Saved clock-gating consumer-release receipt. The receipt contains no original Registry values; recovery relies on a separate canonical NVIDIA state record whose availability is not verified by this receipt."
                : (confirmExternalStateCheck ? "Saved performance-policy receipt: configured outside MOLDS."
                    : (performancePolicyConfigured ? "Saved performance-policy receipt: configured and owned by MOLDS."
                        : "Saved performance-policy receipt: not configured or owned by MOLDS.")) +
                    " This receipt contains no original Registry values or measured P0 residency." +
                    (confirmExternalStateCheck
                        ? " It records an external policy observation, not MOLDS restore ownership."
                        : " Canonical recovery requires separate saved Registry originals; this receipt does not verify their availability."),
            ScopeLabel = confirmClockGatingRelease
                ? "NVIDIA clock-gating request · this consumer only"
                : confirmExternalStateCheck
                    ? "NVIDIA performance policy · preserve matching external state only"
                    : "NVIDIA performance policy · separate canonical recovery only",
            SourceLabel = $"Transaction {sourceTransactionId:N} · receipt captured {backup.CapturedAtUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss}",
            RestoreBoundaryLabel = confirmClockGatingRelease
                ? "Only this consumer is released. Other consumers may keep the clock-gating request active. Restoring original Registry values requires a separately available saved baseline from the canonical owner, fresh state and ownership checks. This receipt does not establish runtime clock-gating behavior, physical GPU identity or driver acceptance. No restart occurs automatically."
                : (confirmExternalStateCheck
                    ? "No restore is performed for the saved external policy. Fresh backend checks must still find it available, configured and unowned; otherwise recovery is refused."
                    : "Recovery delegates to the canonical NVIDIA backend and requires its separate saved originals and current ownership checks.")
                    + " This receipt does not establish physical GPU identity, runtime P0 residency, driver acceptance or performance. No restart occurs automatically.",
            ConfirmButtonLabel = confirmClockGatingRelease
                ? "Confirm request release" : confirmExternalStateCheck
                    ? "Confirm external-state check" : "Confirm canonical recovery",
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Only schema version 3 of this id is routed to the performance plan presentation.
    /// </summary>
    private static bool IsPerformancePlanPresentation(string id, BackupArtifact backup)
        => id == "molds.power.performance-plan" && backup.SchemaVersion == 3;

    /// <summary>
    /// Returns the source transaction, previously active plan, created plan and a display name. The
    /// metadata contract and payload Guids must all check out first.
    /// </summary>
    private static (Guid source, Guid previous, Guid created, string name) ReadPerformancePlanOriginal(BackupArtifact backup)
    {
        if (backup.TweakId != "molds.power.performance-plan" || backup.Metadata is null)
        {
            throw new InvalidDataException("The saved performance plan identity is unsupported.");
        }
        // Each of the three metadata entries must be present once with its exact value; any
        // mismatch aborts before the payload is parsed.
        foreach (var item in new[]
        {
            ("settings", "184"),
            ("creationContract", "context-bound-power-public-v1"),
            ("restore", "session-proven-creation-only-interrupted-recovery-unqualified"),
        })
        {
            if (!HasSingleMetadata(backup, item.Item1, out var value) || value != item.Item2)
            {
                throw new InvalidDataException("The saved performance plan contract is incomplete.");
            }
        }
        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            // Local helper shared by the three Guid fields. A missing, non-string, unparsable or
            // empty Guid all produce the same error.
            Guid Id(string name)
            {
                if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String
                    || !Guid.TryParse(value.GetString(), out var guid) || guid == Guid.Empty)
                {
                    throw new InvalidDataException("A saved plan identity is malformed.");
                }
                return guid;
            }
            var source = Id("TransactionId");
            var previous = Id("PreviousActiveGuid");
            var created = Id("CreatedGuid");
            var content = RequireProperty(root, "SourcePublicContent");
            // The created plan must differ from the previous one, and the saved public content
            // must describe the previous plan. This ties the content snapshot to the plan that
            // restore would reselect.
            if (previous == created || !content.TryGetProperty("SchemeGuid", out var contentScheme)
                || contentScheme.GetString() is not { } contentSchemeText
                || !Guid.TryParse(contentSchemeText, out var contentSchemeGuid) || contentSchemeGuid != previous)
            {
                throw new InvalidDataException("The saved plan selection is inconsistent.");
            }
            // The placeholder stays whenever the saved name is absent or fails any check below; a
            // bad name never rejects the backup.
            var name = "name not shown";
            if (content.TryGetProperty("FriendlyName", out var friendly)
                && friendly.TryGetProperty("BytesBase64", out var blob)
                && blob.GetString() is { } base64 && base64.Length is > 0 and <= 1024)
            {
                // The bytes are read as UTF-16 little-endian and trailing NULs are trimmed. For
                // example, 18 bytes decode to 9 characters, and a final NUL leaves an 8-character
                // name.
                var decoded = Encoding.Unicode.GetString(Convert.FromBase64String(base64))
                    .TrimEnd('\0');
                if (decoded.Length is > 0 and <= 64 && !decoded.Any(char.IsControl))
                {
                    name = decoded;
                }
            }
            return (source, previous, created, name);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("The saved performance plan JSON is malformed.");
        }
    }

    /// <summary>
    /// Builds the power plan contract after checking that the payload's TransactionId equals the
    /// source transaction the caller is restoring.
    /// </summary>
    private static GeneralSafeActionRestoreConfirmationContract CreatePerformancePlanConfirmation(Guid source, BackupArtifact backup)
    {
        var (origin, previous, created, name) = ReadPerformancePlanOriginal(backup);
        if (origin != source)
        {
            throw new InvalidDataException("The saved performance plan origin differs from the source transaction.");
        }
        var contract = new GeneralSafeActionRestoreConfirmationContract
        {
            TweakId = "molds.power.performance-plan",
            Title = "Restore MOLDS Performance Power Plan",
            Description = "Review the plan that was active before MOLDS created and selected its performance plan.",
            CurrentState = "The current selection and the created plan require fresh checks.",
            SavedPreviousState = $"Previously active plan: {name} ({previous:D}). Created plan {created:D} is removed only while its settings and names still match what MOLDS configured.",
            ScopeLabel = "This device · active power plan selection and the plan MOLDS created",
            SourceLabel = $"Transaction {source:N} · saved plan selection",
            RestoreBoundaryLabel = "Your previous plan is reselected only while the MOLDS plan is still selected; a plan you selected later is preserved. A changed or partly created plan is kept. Other plans and their settings are not changed.",
            ConfirmButtonLabel = "Confirm power plan restore",
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// True only for the two preference ids that MachineSingletonPreferenceIdentity can map.
    /// </summary>
    private static bool IsExactMachineSingletonPreference(string tweakId)
        => tweakId is PowerThrottlingPreferenceId or SettingsOnlineTipsPreferenceId;

    /// <summary>
    /// Maps each of the two supported ids to its Registry key path and value name; any other id
    /// throws rather than returning a default.
    /// </summary>
    private static (string KeyPath, string ValueName) MachineSingletonPreferenceIdentity(string tweakId)
        => tweakId switch
        {
            PowerThrottlingPreferenceId =>
                (PowerThrottlingPreferenceKey, PowerThrottlingPreferenceValue),
            SettingsOnlineTipsPreferenceId =>
                (SettingsOnlineTipsPreferenceKey, SettingsOnlineTipsPreferenceValue),
            _ => throw new InvalidDataException("The selected machine policy identity is unsupported."),
        };

}
