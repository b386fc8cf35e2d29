/*
 * Restores Windows service Start registry values from a backup and checks that each one really
 * went back, and also defines part of a NetBT interface contract. RestoreAsync first gets the
 * backup from ReadBackup, which checks the metadata and walks the JSON payload with UniqueObjects,
 * Fields and Required before it deserializes anything. It then writes back each changed Start
 * value in reverse order through a backend handle and rereads every key in a separate pass.
 * Prepared state is cleared on entry, while applied state is cleared only when every key verifies.
 * Failures accepted by ServiceFailure become Blocked or Fail results instead of exceptions.
 */
#pragma warning disable SA1401
namespace Molds.Platform.Windows.Recipes;

using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Microsoft.Win32;

internal sealed partial class MoldsDynamicMachineRegistryTweak : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
{
    private sealed partial class ServiceStartupContract
    {
        /// <summary>
        /// Returns Ok when failures stays zero, Blocked when no write was issued, and Fail when at
        /// least one write was attempted but something later failed or did not verify.
        /// </summary>
        public async ValueTask<OperationResult> RestoreAsync(
            TweakExecutionContext context,
            BackupArtifact backup)
        {
            // Any pending preparation is dropped before the backup is even read, so every return
            // path, early or late, leaves no prepared state behind.
            _preparedTransaction = Guid.Empty;
            _prepared = null;
            _preparedFingerprint = null;
            _preparedBackupIdentity = null;
            MoldsDynamicRegistryState previous;
            string environment;
            try
            {
                (previous, environment) = ReadBackup(backup);
            }
            catch (Exception exception) when (ServiceFailure(exception))
            {
                // Only exception types accepted by ServiceFailure become a Blocked result; any
                // other exception propagates to the caller.
                return OperationResult.Blocked("Service backup is invalid or legacy-unbound (" + exception.GetType().Name + ").");
            }

            try
            {
                // The context recorded in the backup's serviceContext metadata must equal the live
                // context before anything is touched; a mismatch blocks with no writes.
                if (Context(context) != environment)
                {
                    return OperationResult.Blocked("Service restore context differs from the acquired backup.");
                }
            }
            catch (Exception exception) when (ServiceFailure(exception))
            {
                return OperationResult.Blocked("Service restore context could not be read (" + exception.GetType().Name + ").");
            }

            // True only when this instance still holds applied state from the same origin
            // transaction, context and backup identity. It grants restore authority only when no
            // resource evidence is available. A missing serviceOriginTransaction entry makes it
            // false.
            var receiptMatches = _appliedInventory is not null &&
                                 _appliedTransaction != Guid.Empty &&
                                 backup.Metadata.TryGetValue(
                                     "serviceOriginTransaction",
                                     out var backupTransaction) &&
                                 backupTransaction ==
                                 _appliedTransaction.ToString("D") &&
                                 environment == _appliedContext &&
                                 _appliedBackupIdentity ==
                                 BackupIdentity(backup);
            // Duplicate paths cannot reach ToDictionary here, because ReadBackup already rejects
            // paths that repeat ignoring case.
            var selected = previous.Keys.ToDictionary(key => key.KeyPath, StringComparer.Ordinal);
            // Builds a state covering every declared path: captured keys are used as they are, and
            // each declared-absent path gets a placeholder with a non-existent Start. For example,
            // with declared A, B, C and a backup holding A and C, B is filled in.
            var external = new MoldsDynamicRegistryState(_paths.Select(path =>
                selected.TryGetValue(path, out var key)
                    ? key
                    : new MoldsDynamicRegistryKeySnapshot(path, false, new[]
                    {
                        new MoldsRegistryValueState("Start", new RegistryValueSnapshot(false))
                    })).ToArray());
            var selection = Selection(external);
            MoldsRegistryResourceEvidence? evidence = null;
            if (context.ResourceMutations is { } resources)
            {
                try
                {
                    // The parse result is ignored, so a missing entry leaves originTransaction as
                    // Guid.Empty; ReadBackup has already rejected a present value that is
                    // malformed or empty.
                    Guid.TryParseExact(
                        backup.Metadata.GetValueOrDefault("serviceOriginTransaction"),
                        "D",
                        out var originTransaction);
                    evidence = new MoldsRegistryResourceEvidence(
                        resources,
                        _id,
                        backup,
                        originTransaction,
                        environment,
                        selection,
                        previous.Keys,
                        WithDesired);
                }
                catch (Exception exception) when (ServiceFailure(exception))
                {
                    // Evidence that cannot be built from this backup blocks the whole restore
                    // before any key is read.
                    return OperationResult.Blocked(
                        "Service child original does not bind to the verified parent.");
                }
            }

            // attempted counts writes that were started, and it alone separates a Blocked result
            // from a Fail result.
            var failures = 0;
            var attempted = 0;
            var verifiedOriginals = new Dictionary<string, MoldsDynamicRegistryKeySnapshot>(StringComparer.Ordinal);
            // Writes go in the reverse of backup order, and ReadBackup guarantees that backup
            // order is the declaration order.
            foreach (var original in previous.Keys.Reverse())
            {
                try
                {
                    var current =
                        _backend.Read(original.KeyPath);
                    ValidateState(current, original.KeyPath);
                    // A key already holding its original value is skipped without counting a
                    // failure, so running the restore again after it succeeded does not add
                    // failures.
                    if (Same(current, original))
                    {
                        continue;
                    }

                    // Authority comes from the evidence when it exists; it is given the current
                    // value plus a freshly read context and selection. Without evidence, the
                    // receipt must match and this path must have been attempted by this instance.
                    var startMatches = evidence is not null
                        ? await evidence.CanRestoreAsync(
                            original.KeyPath,
                            current,
                            Context(context),
                            Selection(ReadInventory())).ConfigureAwait(false)
                        : receiptMatches && _attempted.Contains(original.KeyPath);
                    // A value that is not in the desired state was changed by something else, so
                    // it is left alone and counted as a failure.
                    if (!startMatches || !Desired(current))
                    {
                        failures++;
                        continue;
                    }

                    using var handle =
                        _backend.OpenExisting(original.KeyPath);
                    // A key that has disappeared is never recreated; it only counts as a failure.
                    if (handle is null)
                    {
                        failures++;
                        continue;
                    }

                    // Reading again through the open handle covers any change made between the
                    // backend Read and the open.
                    var handleCurrent = handle.Read();
                    ValidateState(handleCurrent, original.KeyPath);
                    if (Same(handleCurrent, original))
                    {
                        continue;
                    }

                    // If the context changed or the value drifted, the path loses its attempted
                    // mark and its evidence owner is invalidated, so a later restore cannot rely
                    // on either.
                    if (Context(context) != environment ||
                        !Desired(handleCurrent))
                    {
                        _attempted.Remove(original.KeyPath);
                        if (evidence is not null)
                        {
                            await evidence.InvalidateLatestKnownOwnerAsync(original.KeyPath)
                                .ConfigureAwait(false);
                        }
                        failures++;
                        continue;
                    }

                    // With evidence, the sequence is BeforeRestore, ConfirmHead, a recheck of
                    // inventory selection, handle value and context, and then ConfirmHead again
                    // just before the write.
                    if (evidence is not null)
                    {
                        await evidence.BeforeRestoreAsync(original.KeyPath)
                            .ConfigureAwait(false);
                        await evidence.ConfirmHeadAsync(original.KeyPath)
                            .ConfigureAwait(false);
                        var finalSelection = Selection(ReadInventory());
                        handleCurrent = handle.Read();
                        ValidateState(handleCurrent, original.KeyPath);
                        if (Same(handleCurrent, original))
                        {
                            continue;
                        }

                        if (Context(context) != environment ||
                            finalSelection != selection ||
                            !Desired(handleCurrent))
                        {
                            _attempted.Remove(original.KeyPath);
                            await evidence.InvalidateLatestKnownOwnerAsync(original.KeyPath)
                                .ConfigureAwait(false);
                            failures++;
                            continue;
                        }

                        await evidence.ConfirmHeadAsync(original.KeyPath)
                            .ConfigureAwait(false);
                    }

                    // The counter goes up before the write, so a write that throws still makes the
                    // outcome Fail rather than Blocked.
                    attempted++;
                    // Values[0] is the single Start value that ReadBackup requires for each key.
                    handle.RestoreStart(original.Values[0].Snapshot);
                    handle.Flush();
                }
                catch (Exception exception) when (ServiceFailure(exception))
                {
                    failures++;
                }
            }

            // Verification runs in forward order over every backup key, whether or not it was
            // written. Only keys that match their original exactly are recorded, and each is
            // stored with the fresh read.
            foreach (var original in previous.Keys)
            {
                try
                {
                    var read =
                        _backend.Read(original.KeyPath);
                    ValidateState(read, original.KeyPath);
                    if (!Same(read, original))
                    {
                        failures++;
                        continue;
                    }

                    verifiedOriginals.Add(original.KeyPath, read);
                }
                catch (Exception exception) when (ServiceFailure(exception))
                {
                    failures++;
                }
            }

            var finalContextMatches = false;
            try
            {
                // Without evidence only the context is compared; with evidence the inventory
                // selection must also still equal the one computed at the start.
                finalContextMatches = Context(context) == environment &&
                    (evidence is null || (Selection(ReadInventory()) == selection &&
                                          Context(context) == environment));
                if (!finalContextMatches)
                {
                    failures++;
                }
            }
            catch (Exception exception) when (ServiceFailure(exception))
            {
                finalContextMatches = false;
                failures++;
            }

            var released = new List<string>();
            // Originals are reported to the evidence and released only when the final context
            // still matches. A failed observation counts as a failure and keeps that path out of
            // released.
            if (finalContextMatches)
            {
                foreach (var pair in verifiedOriginals)
                {
                    try
                    {
                        if (evidence is not null)
                        {
                            await evidence.ObserveOriginalAsync(
                                pair.Key,
                                pair.Value,
                                environment,
                                selection).ConfigureAwait(false);
                        }

                        released.Add(pair.Key);
                    }
                    catch (Exception exception) when (ServiceFailure(exception))
                    {
                        failures++;
                    }
                }
            }

            // Applied state is cleared only when the receipt matched, no attempted path remains,
            // and every backup key verified. For example, if two of three keys verify, the applied
            // fields stay, so a later restore can still use the receipt.
            if (receiptMatches && finalContextMatches)
            {
                foreach (var path in released)
                {
                    _attempted.Remove(path);
                }

                if (_attempted.Count == 0 &&
                    verifiedOriginals.Count == previous.Keys.Count)
                {
                    _appliedTransaction = Guid.Empty;
                    _appliedContext = null;
                    _appliedInventory = null;
                    _appliedBackupIdentity = null;
                }
            }

            return failures == 0
                ? OperationResult.Ok("Selected original service startup values were independently verified; runtime and metadata are outside this recovery.")
                : attempted == 0
                    ? OperationResult.Blocked("Service restore left missing, external or unreadable targets unchanged; restoration is incomplete.")
                    : OperationResult.Fail("Service restore attempted writes but remains incomplete or unverified.");
        }

        /// <summary>
        /// Exposes the validated state alone; it goes through the same checks as RestoreAsync and
        /// throws the same exceptions.
        /// </summary>
        internal MoldsDynamicRegistryState ReadValidatedBackup(
            BackupArtifact backup) => ReadBackup(backup).State;

        /// <summary>
        /// Validates the backup in three stages: metadata gate, structural walk of the payload,
        /// then deserialization with checks that the selection covers the declared paths. It throws
        /// InvalidDataException or a JSON exception instead of returning a partial state.
        /// </summary>
        private (MoldsDynamicRegistryState State, string Environment) ReadBackup(BackupArtifact backup)
        {
            // The tweak id, schema 1, contract "1" and inventory-complete "true" must all hold.
            // serviceDeclaredPaths must equal the JSON serialization of _paths exactly as a
            // string, the context must be non-empty, and absent paths must be present. A
            // reset-default receipt must exist exactly when this contract has reset defaults.
            if (backup is null || backup.Metadata is null ||
                backup.TweakId != _id ||
                backup.SchemaVersion != 1 ||
                !backup.Metadata.TryGetValue("serviceStartupContract", out var type) || type != "1" ||
                !backup.Metadata.TryGetValue("serviceInventoryComplete", out var complete) || complete != "true" ||
                !backup.Metadata.TryGetValue("serviceDeclaredPaths", out var declared) ||
                declared != JsonSerializer.Serialize(_paths) ||
                !backup.Metadata.TryGetValue("serviceContext", out var environment) || string.IsNullOrEmpty(environment) ||
                !backup.Metadata.TryGetValue("serviceAbsentPaths", out var absentValue) ||
                (_resetDefaults is not null) !=
                    WindowsDefaultTransportResetDefinitions.IsReceipt(
                        backup,
                        WindowsDefaultResetTransport.ServiceStartup))
            {
                throw new InvalidDataException("A bound complete service-start backup is required.");
            }

            // The origin transaction is optional, but when present it must be a non-empty GUID in
            // D format.
            if (backup.Metadata.TryGetValue("serviceOriginTransaction", out var origin) &&
                (!Guid.TryParseExact(origin, "D", out var originTransaction) || originTransaction == Guid.Empty))
            {
                throw new InvalidDataException("Service origin transaction is malformed.");
            }

            // Raw JSON is checked before deserialization so that unknown fields, case-variant
            // duplicates or wrong kinds are rejected instead of being quietly bound or ignored.
            using var document = JsonDocument.Parse(backup.PayloadJson);
            UniqueObjects(document.RootElement);
            Fields(document.RootElement, "Keys");
            var keys = Required(document.RootElement, "Keys");
            // The key array must hold between 1 and 32 entries.
            if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() is < 1 or > 32)
            {
                throw new InvalidDataException("The selected service-key array is incomplete.");
            }

            foreach (var key in keys.EnumerateArray())
            {
                // Only whitelisted names may appear, and KeyExisted must be the literal true; a
                // backup of a missing key is refused.
                Fields(key, "KeyPath", "KeyExisted", "Values", "NvidiaAdapter", "OwnedAppliedValues");
                if (Required(key, "KeyPath").ValueKind != JsonValueKind.String ||
                    Required(key, "KeyExisted").ValueKind != JsonValueKind.True)
                {
                    throw new InvalidDataException("Only captured existing service keys are supported.");
                }

                // Fields belonging to other target contracts may appear only as explicit null.
                foreach (var owner in new[] { "NvidiaAdapter", "OwnedAppliedValues" })
                {
                    if (key.TryGetProperty(owner, out var ownerValue) && ownerValue.ValueKind != JsonValueKind.Null)
                    {
                        throw new InvalidDataException("Service backups cannot carry another target contract.");
                    }
                }

                var values = Required(key, "Values");
                // Exactly one value, named Start, is accepted for each key.
                if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 1)
                {
                    throw new InvalidDataException("Exactly one captured Start is required per service.");
                }

                var value = values[0];
                Fields(value, "ValueName", "Snapshot");
                if (Required(value, "ValueName").ValueKind != JsonValueKind.String ||
                    value.GetProperty("ValueName").GetString() != "Start")
                {
                    throw new InvalidDataException("A service backup contains an undeclared value.");
                }

                var snapshot = Required(value, "Snapshot");
                Fields(snapshot, "Existed", "Kind", "Value");
                // Existed must be a JSON boolean. Kind only has to be present, and Value is
                // checked field by field only when it is an object.
                if (Required(snapshot, "Existed").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new InvalidDataException("Snapshot existence must be explicit.");
                }

                _ = Required(snapshot, "Kind");
                var captured = Required(snapshot, "Value");
                if (captured.ValueKind == JsonValueKind.Object)
                {
                    // An object Value must carry all five fields, possibly as null, and nothing
                    // else.
                    var number = new[] { "StringValue", "DWordValue", "QWordValue", "MultiStringValue", "BinaryBase64" };
                    Fields(captured, number);
                    foreach (var field in number)
                    {
                        _ = Required(captured, field);
                    }
                }
            }

            var previous = JsonSerializer.Deserialize<MoldsDynamicRegistryState>(backup.PayloadJson) ??
                throw new InvalidDataException("Service backup data is missing.");
            // The declared absent paths come from metadata as a JSON string array, separate from
            // the payload.
            var declaredAbsent = JsonSerializer.Deserialize<string[]>(absentValue) ??
                throw new InvalidDataException("Absent inventory is missing.");
            // Duplicates are detected ignoring case, in both the captured keys and the absent
            // list.
            if (previous.Keys is null || previous.Keys.Select(key => key.KeyPath)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() != previous.Keys.Count ||
                declaredAbsent.Any(path => path is null) ||
                declaredAbsent.Distinct(StringComparer.OrdinalIgnoreCase).Count() != declaredAbsent.Length)
            {
                throw new InvalidDataException("Service selection contains duplicate identities.");
            }

            var selected = previous.Keys.Select(key => key.KeyPath).ToArray();
            // Captured plus absent paths must form exactly the declared set, with each path
            // matching its declared spelling ordinally. For example, declared A, B, C with
            // captured A, C and absent B passes, while absent B and b fails the count.
            if (selected.Concat(declaredAbsent).Count() != _paths.Length ||
                selected.Concat(declaredAbsent).Distinct(StringComparer.OrdinalIgnoreCase).Count() != _paths.Length ||
                selected.Concat(declaredAbsent).Any(path => !_paths.Contains(path, StringComparer.Ordinal)))
            {
                throw new InvalidDataException("Service selection does not cover the immutable declaration.");
            }

            // Captured keys must keep declaration order. Declared A, B, C with captured C, A
            // fails, because the filtered declaration is A, C.
            if (!selected.SequenceEqual(_paths.Where(path => selected.Contains(path, StringComparer.Ordinal)), StringComparer.Ordinal))
            {
                throw new InvalidDataException("Service backup selection order differs from the declaration.");
            }

            // The target count is compared as an invariant-culture string, together with the
            // dynamic schema and semantics markers.
            if (!backup.Metadata.TryGetValue("dynamicTargets", out var count) ||
                count != previous.Keys.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
                !backup.Metadata.TryGetValue("dynamicSchema", out var schema) || schema != "1" ||
                !backup.Metadata.TryGetValue("dynamicTargetSemantics", out var semantics) || semantics != "generic")
            {
                throw new InvalidDataException("Service backup count/schema contract differs.");
            }

            foreach (var key in previous.Keys)
            {
                // Each key is checked against its own path and must have existed when captured.
                ValidateState(key, key.KeyPath);
                if (!key.KeyExisted)
                {
                    throw new InvalidDataException("No absent service key may be recreated.");
                }
            }

            return (previous, environment);
        }

        /// <summary>
        /// True only for a non-null string that decodes as Base64; a decode error returns false
        /// instead of throwing.
        /// </summary>
        private static bool BinaryValid(string? value)
        {
            if (value is null)
            {
                return false;
            }

            try
            {
                _ = Convert.FromBase64String(value);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws when the element is not an object or lacks the field, so callers never see a
        /// default element.
        /// </summary>
        private static JsonElement Required(JsonElement element, string name)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            {
                throw new InvalidDataException("Service backup has missing material fields.");
            }

            return value;
        }

        /// <summary>
        /// A whitelist only: listed fields may be absent, but any unlisted name, compared
        /// ordinally, or a non-object element throws.
        /// </summary>
        private static void Fields(JsonElement element, params string[] allowed)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                element.EnumerateObject().Any(field => !allowed.Contains(field.Name, StringComparer.Ordinal)))
            {
                throw new InvalidDataException("Service backup contains unsupported fields.");
            }
        }

        /// <summary>
        /// Recursively rejects any object whose field names repeat ignoring case, at any depth;
        /// scalars pass unchecked.
        /// </summary>
        private static void UniqueObjects(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in element.EnumerateObject())
                {
                    if (!names.Add(field.Name))
                    {
                        throw new InvalidDataException("Service backup has ambiguous duplicate fields.");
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

        /// <summary>
        /// Exception filter for RestoreAsync and its helpers. It includes
        /// OperationCanceledException, so cancellation inside a step becomes a failed or blocked
        /// result instead of propagating.
        /// </summary>
        private static bool ServiceFailure(Exception exception) =>
            MoldsDynamicMachineRegistryTweak.IsExpectedRegistryFailure(exception) ||
            exception is InvalidDataException or JsonException or NotSupportedException or FormatException or
                OperationCanceledException;
    }

    private sealed partial class NetBtInterfaceContract(
        string id,
        IMoldsNetBtRegistryBackend backend,
        int desiredOption = 2)
    {
        /// <summary>
        /// Relative to HKLM, which DescribeTargets uses as the hive.
        /// </summary>
        private const string Root = "SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\\Interfaces";

        private Guid _preparedTransaction;
        private string? _preparedContext;
        private string? _preparedFingerprint;
        private MoldsNetBtInventory? _prepared;
        private Guid _appliedTransaction;
        private string? _appliedContext;
        private string? _appliedFingerprint;
        private MoldsNetBtInventory? _appliedOriginal;
        /// <summary>
        /// Ordinal set of interface paths written by this instance; it decides which paths
        /// DescribeTargets reports.
        /// </summary>
        private readonly HashSet<string> _attempted = new(StringComparer.Ordinal);

        /// <summary>
        /// Only option 0 counts as the default-reset variant.
        /// </summary>
        public bool IsWindowsDefaultReset => desiredOption == 0;

        /// <summary>
        /// The new instance shares the id and backend but starts with empty prepared, applied and
        /// attempted state.
        /// </summary>
        public NetBtInterfaceContract CreateWindowsDefaultReset() =>
            new(id, backend, 0);

        /// <summary>
        /// Before any attempt, targets come from the live inventory; after one, from the attempted
        /// paths in ordinal order. Each target is the NetbiosOptions value.
        /// </summary>
        public IReadOnlyCollection<MutationTarget> DescribeTargets() =>
            (_attempted.Count == 0 ? ReadInventory().Keys.Select(key => key.KeyPath) : _attempted.Order(StringComparer.Ordinal))
                .Select(path => MutationTarget.RegistryValue("HKLM", path, "NetbiosOptions"))
                .ToArray();

        /// <summary>
        /// Accepts only a direct child of Root. For example, Root plus a backslash and "abc"
        /// passes, while a leaf containing a backslash, "..", a control character or more than 255
        /// characters fails.
        /// </summary>
        private static bool PathValid(string? path)
        {
            if (path is null || !path.StartsWith(Root + "\\", StringComparison.Ordinal))
            {
                return false;
            }

            var leaf = path[(Root.Length + 1)..];
            return leaf.Length is > 0 and <= 255 &&
                   leaf is not "." and not ".." &&
                   !leaf.Any(c => char.IsControl(c) || c is '\\' or '/');
        }

        /// <summary>
        /// By default the key must exist. An absent value may carry no kind or data. A present
        /// value requires an existing key and a DWORD from 0 to 2, with every other value field
        /// null.
        /// </summary>
        private static void ValidateState(
            MoldsDynamicRegistryKeySnapshot? state,
            string? path,
            bool existingOnly = true)
        {
            if (state is null || !PathValid(path) ||
                state.KeyPath != path ||
                (existingOnly && !state.KeyExisted) ||
                state.NvidiaAdapter is not null ||
                state.OwnedAppliedValues is not null ||
                state.Values is null || state.Values.Count != 1 ||
                state.Values[0] is null || state.Values[0].ValueName != "NetbiosOptions" || state.Values[0].Snapshot is null)
            {
                throw new InvalidDataException("The NetBT leaf selection or identity is incomplete.");
            }

            var snapshot = state.Values[0].Snapshot!;
            if (!snapshot.Existed)
            {
                if (snapshot.Kind is not null || snapshot.Value is not null)
                {
                    throw new InvalidDataException("An absent NetBIOS option contains contradictory material.");
                }

                return;
            }

            var value = snapshot.Value;
            if (!state.KeyExisted || snapshot.Kind != RegistryValueKind.DWord || value is null ||
                value.DWordValue is not (>= 0 and <= 2) || value.StringValue is not null || value.QWordValue is not null ||
                value.MultiStringValue is not null || value.BinaryBase64 is not null)
            {
                throw new InvalidDataException("The NetBIOS option is not an acquired DWORD in the documented domain.");
            }
        }

        /// <summary>
        /// Produces a JSON string of root existence and key paths in inventory order, so a
        /// reordered or changed inventory compares as different.
        /// </summary>
        private static string Selection(MoldsNetBtInventory inventory) =>
            JsonSerializer.Serialize(new
            {
                Root = inventory.RootExisted,
                Keys = inventory.Keys.Select(key => key.KeyPath).ToArray()
            });
    }
}
