/*
 * Validates a NetBT interface backup artifact in layers and turns it into an inventory plus
 * optional preparation details. First it checks the artifact's identity and schema. It then walks
 * the raw JSON strictly: no duplicate fields, only whitelisted field names, and exactly one
 * NetbiosOptions value per key. Next it deserializes the payload and checks key uniqueness and
 * ordering, calls ValidateState on each key, and finally cross-checks the preparation metadata
 * against a recomputed Fingerprint. Required, Fields and UniqueObjects are shared JSON guards that
 * throw InvalidDataException on any deviation, and the records after the contract class carry
 * target resolution outcomes and fingerprint entries.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Gpu;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Transactional dynamic machine-registry families. Declarations stay finite; execution binds one live snapshot immutably.
/// </summary>
internal sealed partial class MoldsDynamicMachineRegistryTweak : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
{
    private sealed partial class NetBtInterfaceContract
    {
        /// <summary>
        /// The last three tuple items are null, Guid.Empty and null when the metadata has no
        /// netBtInterfacesContract entry, so callers must tell a bare inventory apart from a
        /// prepared one by that shape.
        /// </summary>
        private static (MoldsNetBtInventory Inventory, string Context, Guid Transaction, string Audit) ReadBackup(BackupArtifact backup)
        {
            // Metadata is checked for null here, so the metadata lookups near the end cannot
            // dereference null.
            if (backup is null || backup.TweakId != "molds.network.disable-netbios.interfaces"
                || backup.SchemaVersion != 1
                || backup.Metadata is null)
            {
                throw new InvalidDataException("NetBT backup identity/schema is invalid.");
            }

            // A malformed payload makes Parse throw JsonException before any custom check runs;
            // the using frees the document's pooled buffers.
            using var document = JsonDocument.Parse(backup.PayloadJson);
            // Duplicates are rejected before any lookup, because a property lookup on a duplicated
            // name would otherwise silently resolve to only one of the copies.
            UniqueObjects(document.RootElement);
            Fields(document.RootElement, "Keys");
            var keySet = Required(document.RootElement, "Keys");
            // Accepts 1 to 256 keys inclusive, so an empty array or one with 257 entries fails.
            if (keySet.ValueKind != JsonValueKind.Array || keySet.GetArrayLength() is < 1 or > 256)
            {
                throw new InvalidDataException("The selected NetBT array is incomplete.");
            }

            foreach (var key in keySet.EnumerateArray())
            {
                Fields(key, "KeyPath", "KeyExisted", "Values", "NvidiaAdapter", "OwnedAppliedValues");
                // KeyExisted must be the JSON literal true; false, null or the string "true" are
                // all rejected.
                if (Required(key, "KeyPath").ValueKind != JsonValueKind.String || Required(key, "KeyExisted").ValueKind != JsonValueKind.True)
                {
                    throw new InvalidDataException("Only original existing NetBT leaves are supported.");
                }

                // These two names pass the Fields whitelist so the shared key shape still fits,
                // but here they may only be absent or explicitly null.
                foreach (var name in new[] { "NvidiaAdapter", "OwnedAppliedValues" })
                {
                    if (key.TryGetProperty(name, out var contract) && contract.ValueKind != JsonValueKind.Null)
                    {
                        throw new InvalidDataException("A NetBT backup cannot carry another target contract.");
                    }
                }

                var values = Required(key, "Values");
                if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 1)
                {
                    throw new InvalidDataException("Exactly one NetBIOS option is required.");
                }

                // Indexing is safe because the length was just checked to be exactly one.
                var value = values[0];
                Fields(value, "ValueName", "Snapshot");
                if (Required(value, "ValueName").ValueKind != JsonValueKind.String || value.GetProperty("ValueName").GetString() != "NetbiosOptions")
                {
                    throw new InvalidDataException("An undeclared NetBT value is present.");
                }

                var snapshot = Required(value, "Snapshot");
                Fields(snapshot, "Existed", "Kind", "Value");
                var existedKind = Required(snapshot, "Existed").ValueKind;
                // Presence must be an explicit boolean; null, a string or a number fails.
                if (existedKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new InvalidDataException("Explicit original value presence is required.");
                }

                // Kind only has to exist; its JSON type is not inspected at this point.
                Required(snapshot, "Kind");
                var stored = Required(snapshot, "Value");
                // Only an object Value gets the rule that all five material fields are present and
                // nothing else; other kinds such as null pass this structural check untouched.
                if (stored.ValueKind == JsonValueKind.Object)
                {
                    string[] allowedMaterial = ["StringValue", "DWordValue", "QWordValue", "MultiStringValue", "BinaryBase64"];
                    Fields(stored, allowedMaterial);
                    foreach (var materialName in allowedMaterial)
                    {
                        Required(stored, materialName);
                    }
                }
            }

            // The typed pass reuses the same payload text that the structural checks have already
            // shaped.
            MoldsDynamicRegistryState state = JsonSerializer.Deserialize<MoldsDynamicRegistryState>(backup.PayloadJson)
                ?? throw new InvalidDataException("NetBT backup material is missing.");
            // Key paths must be unique ignoring case and already in ordinal order. For example,
            // ["B","a"] passes because 'B' (0x42) sorts before 'a' (0x61), while ["a","B"] is
            // rejected as out of order.
            if (state.Keys is null || state.Keys.Any(key => key is null)
                || state.Keys.Select(key => key.KeyPath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != state.Keys.Count
                || !state.Keys.Select(key => key.KeyPath).SequenceEqual(state.Keys.Select(key => key.KeyPath).Order(StringComparer.Ordinal), StringComparer.Ordinal))
            {
                throw new InvalidDataException("NetBT backup selection is ambiguous or out of canonical order.");
            }

            foreach (var key in state.Keys)
            {
                ValidateState(key, key.KeyPath, existingOnly: true);
            }

            // The NetBT root is recorded as existing without being read here.
            var inventory = new MoldsNetBtInventory(RootExisted: true, state.Keys);
            // Without the contract marker the remaining metadata is never consulted.
            if (!backup.Metadata.ContainsKey("netBtInterfacesContract"))
            {
                return (inventory, null, Guid.Empty, null);
            }

            // Every entry must be present with an exact value. dynamicTargets must equal the key
            // count written in invariant culture, for example "3" for three keys. The transaction
            // must parse in the hyphenated "D" GUID format and be non-zero, and the stored
            // fingerprint must match one recomputed from context and inventory.
            if (backup.Metadata["netBtInterfacesContract"] != "1"
                || !backup.Metadata.TryGetValue("netBtInventoryComplete", out var complete) || complete != "true"
                || !backup.Metadata.TryGetValue("netBtRoot", out var root) || root != Root
                || !backup.Metadata.TryGetValue("dynamicSchema", out var storedSchema) || storedSchema != "1"
                || !backup.Metadata.TryGetValue("dynamicTargetSemantics", out var semantic) || semantic != "netbt-interfaces"
                || !backup.Metadata.TryGetValue("dynamicTargets", out var targetCount) || targetCount != state.Keys.Count.ToString(CultureInfo.InvariantCulture)
                || !backup.Metadata.TryGetValue("netBtContext", out var context) || string.IsNullOrWhiteSpace(context)
                || !backup.Metadata.TryGetValue("netBtTransaction", out var transaction) || !Guid.TryParseExact(transaction, "D", out var id) || id == Guid.Empty
                || !backup.Metadata.TryGetValue("netBtFingerprint", out var fingerprint) || fingerprint != Fingerprint(context, inventory))
            {
                throw new InvalidDataException("NetBT preparation metadata is incomplete or inconsistent.");
            }

            return (inventory, context, id, fingerprint);
        }

        /// <summary>
        /// Throws if the element is not an object or the name is missing; a property whose value is
        /// null is still returned.
        /// </summary>
        private static JsonElement Required(JsonElement element, string name)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            {
                throw new InvalidDataException("NetBT backup material fields are missing.");
            }
            return value;
        }

        /// <summary>
        /// Names are compared case-sensitively, and allowed names that are missing are tolerated;
        /// non-objects always fail.
        /// </summary>
        private static void Fields(JsonElement element, params string[] allowed)
        {
            if (element.ValueKind != JsonValueKind.Object || element.EnumerateObject().Any(field => !allowed.Contains(field.Name, StringComparer.Ordinal)))
            {
                throw new InvalidDataException("NetBT backup contains unsupported fields.");
            }
        }

        /// <summary>
        /// Scalars are skipped, and objects and arrays are walked recursively, so duplicate names
        /// are caught at any depth.
        /// </summary>
        private static void UniqueObjects(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                // Case-insensitive, so "Keys" and "keys" side by side count as duplicates even
                // though Fields would treat them as different names.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in element.EnumerateObject())
                {
                    if (!names.Add(field.Name))
                    {
                        throw new InvalidDataException("NetBT backup has duplicate fields.");
                    }

                    UniqueObjects(field.Value);
                }

                return;
            }

            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    UniqueObjects(item);
                }
            }
        }
    }

    /// <summary>
    /// NvidiaTarget is null for keys that carry no adapter binding.
    /// </summary>
    private sealed record MoldsDynamicResolvedKey(string KeyPath, NvidiaDisplayAdapterTarget? NvidiaTarget);

    /// <summary>
    /// IsAuthoritative separates a usable resolution from one whose reason explains why the targets
    /// could not be trusted.
    /// </summary>
    private sealed record MoldsDynamicTargetResolution(
        bool IsAuthoritative,
        IReadOnlyList<MoldsDynamicResolvedKey> Keys,
        string? StateFingerprint,
        string FailureReason)
    {
        public static MoldsDynamicTargetResolution Success(IReadOnlyList<MoldsDynamicResolvedKey> keys, string stateFingerprint)
            => new(true, keys, stateFingerprint, string.Empty);

        /// <summary>
        /// An inconclusive result always has no keys and no fingerprint, so consumers cannot act on
        /// partial targets.
        /// </summary>
        public static MoldsDynamicTargetResolution Inconclusive(string reason)
            => new(false, Array.Empty<MoldsDynamicResolvedKey>(), null, reason);
    }

    /// <summary>
    /// Lists resolved targets, each paired with its adapter fingerprint, for comparison between
    /// snapshots.
    /// </summary>
    private sealed record MoldsDynamicTargetFingerprint(IReadOnlyList<MoldsDynamicTargetFingerprintEntry> Targets);

    private sealed record MoldsDynamicTargetFingerprintEntry(string KeyPath, string AdapterFingerprint);

    /// <summary>
    /// Couples each concrete NVIDIA write to the exact instrumented mutation scope rather than carrying independent lists.
    /// </summary>
    private sealed record NvidiaOpenedMutationTarget(MoldsDynamicResolvedKey Target, RegistryKey Key);
}
