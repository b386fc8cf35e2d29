/*
 * Restores per-device and NVIDIA display-adapter Registry state from a saved backup, and checks
 * adapter identity before every write. Generic restore captures the current keys and compares them
 * to the backup as serialized JSON. It writes back only when the state differs and the compare
 * policy allows it, then verifies with a second capture. NVIDIA restore first rejects incomplete
 * backups as a whole. It then handles each adapter key on its own: fingerprint check, RMElcg
 * conflict check, a policy decision, then restore and verification, with outcomes tallied in a
 * report. A nested service contract maps literal service names to Services key paths and Start
 * targets.
 */
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Security;
using Molds.Platform.Windows.Services;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Recipes;

// NVIDIA display-adapter recipes: each target key IS the adapter's device node.
// Adapter identity is revalidated immediately before every mutation and restore;
// the backup stores the adapter fingerprint that restore revalidation checks against.
internal sealed partial class MoldsDynamicMachineRegistryTweak : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Returns the adapter key open for writing only after its fingerprint check passes, so the
    /// caller owns the handle and must dispose it. It throws when the target has no NVIDIA identity
    /// or the key no longer exists.
    /// </summary>
    private RegistryKey OpenNvidiaMutationKeyForApply(MoldsDynamicResolvedKey target)
    {
        if (target.NvidiaTarget is null)
        {
            throw new InvalidOperationException("NVIDIA mutation target identity is missing.");
        }

        RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(target.KeyPath, writable: true)
            ?? throw new InvalidOperationException("NVIDIA display adapter Registry key '" + target.KeyPath + "' disappeared before mutation.");

        // If validation throws, the key is disposed before the exception is rethrown, so a
        // rejected adapter never leaves an open writable handle behind.
        try
        {
            ValidateNvidiaAdapterTarget(target, key, "resolved NVIDIA adapter");
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Backup keys are rebuilt as plain resolved keys with no NVIDIA target and captured without
    /// owned applied state. That lets the live capture be compared field for field with the saved
    /// generic backup.
    /// </summary>
    private OperationResult RollbackGeneric(
        TweakExecutionContext context,
        MoldsDynamicRegistryState previous)
    {
        MoldsDynamicRegistryState current = Capture(
            previous.Keys
                .Select(static key => new MoldsDynamicResolvedKey(key.KeyPath, null))
                .ToArray(),
            includeOwnedAppliedState: false);
        // Matches compares JSON text, so equality needs the same keys, order, values and flags,
        // not just the same effective Registry data.
        if (Matches(current, previous))
        {
            return OperationResult.Ok("The exact saved device state is already present.");
        }

        // When the policy asks for a comparison, a write happens only if the live state is still
        // the desired state. If anything changed outside MOLDS, the result is Ok and the live
        // state is left as it is.
        if (GeneralSafeActionPolicy.ShouldCompareBeforeRestore(context) && !IsDesired(current))
        {
            return OperationResult.Ok(
                "Restore skipped because at least one owned device value changed outside MOLDS; the newer state was preserved.");
        }

        foreach (MoldsDynamicRegistryKeySnapshot snapshot in previous.Keys)
        {
            // CreateSubKey recreates a key that is now missing, so captured values can still be
            // written back under it.
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(snapshot.KeyPath, writable: true)
                ?? throw new InvalidOperationException("Could not open HKLM\\" + snapshot.KeyPath + " for restore."))
            {
                foreach (MoldsRegistryValueState captured in snapshot.Values)
                {
                    ExactRegistryValueStore.Restore(key, captured.ValueName, captured.Snapshot);
                }

                // Flush comes before the emptiness check and the final re-capture, so both read
                // the restored data.
                key.Flush();
            }

            // A key that did not exist at capture time and is now empty is removed. IsKeyEmpty
            // returns false for a missing key, so DeleteSubKey only runs on a key that exists.
            if (!snapshot.KeyExisted && IsKeyEmpty(snapshot.KeyPath))
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(snapshot.KeyPath, throwOnMissingSubKey: false);
            }
        }

        // Success requires a fresh capture that serializes exactly like the backup; any leftover
        // difference returns Fail.
        return Matches(
            Capture(
                previous.Keys
                    .Select(static key => new MoldsDynamicResolvedKey(key.KeyPath, null))
                    .ToArray(),
                includeOwnedAppliedState: false),
            previous)
            ? OperationResult.Ok("The exact per-device Registry state was restored and verified.")
            : OperationResult.Fail("The exact per-device Registry state could not be restored.");
    }

    /// <summary>
    /// Two checks block the whole restore before any write. Every key must carry an adapter
    /// fingerprint, and every key must hold as many owned applied snapshots as captured values. For
    /// example, one key with 3 values but 2 owned snapshots blocks every key.
    /// </summary>
    private OperationResult RollbackNvidia(
        TweakExecutionContext context,
        MoldsDynamicRegistryState previous)
    {
        if (previous.Keys.Any(static key => key.NvidiaAdapter is null))
        {
            return OperationResult.Fail(
                "NVIDIA display-adapter restore blocked because the backup does not contain candidate adapter fingerprints.");
        }

        if (previous.Keys.Any(static key => key.OwnedAppliedValues is null || key.OwnedAppliedValues.Count != key.Values.Count))
        {
            return OperationResult.Fail(
                "NVIDIA display-adapter restore blocked because the schema 2 backup does not contain persisted MOLDS-applied ownership snapshots.");
        }

        bool compareBeforeRestore = GeneralSafeActionPolicy.ShouldCompareBeforeRestore(context);
        NvidiaRestoreReport report = RestoreNvidia(previous, compareBeforeRestore);
        // A failure outranks everything else: any unresolved target fails the result even when
        // other targets were restored. Preserved external changes come next and still count as Ok.
        if (report.UnresolvedFailureCount > 0)
        {
            return OperationResult.Fail(
                "NVIDIA display-adapter restore processed every captured target: " + report.FormatCounts() +
                "; " + report.UnresolvedFailureCount.ToString() + " unresolved target(s): " +
                string.Join("; ", report.Failures));
        }

        if (report.PreservedExternalCount > 0)
        {
            return OperationResult.Ok(
                "NVIDIA display-adapter restore processed every captured target: " +
                report.FormatCounts() + "; externally changed target(s) were preserved.");
        }

        // The "already present" text appears only when nothing was restored and every key was
        // already at baseline. For example, 2 keys with 2 baseline and 0 restored. Any other mix
        // reports the counts.
        return report.RestoredCount == 0 && report.AlreadyBaselineCount == previous.Keys.Count
            ? OperationResult.Ok("The exact saved NVIDIA adapter state is already present.")
            : OperationResult.Ok(
                "The exact per-NVIDIA-adapter Registry state was restored and verified (" +
                report.RestoredCount.ToString() + " restored, " +
                report.AlreadyBaselineCount.ToString() + " already baseline).");
    }

    /// <summary>
    /// Every captured key is processed, and a failure on one key is recorded while the loop moves
    /// on. The order per key is: open, check the fingerprint against the backup, check for an
    /// RMElcg conflict, decide, then act.
    /// </summary>
    private NvidiaRestoreReport RestoreNvidia(MoldsDynamicRegistryState previous, bool compareBeforeRestore)
    {
        NvidiaRestoreReport report = new();
        foreach (MoldsDynamicRegistryKeySnapshot keyState in previous.Keys)
        {
            try
            {
                using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyState.KeyPath, writable: true);
                // The adapter key is opened, never created, because it is the device node. A
                // missing key is recorded as stale rather than recreated.
                if (key is null)
                {
                    report.AddStaleFailure(keyState.KeyPath + ": NVIDIA adapter Registry key is missing");
                    continue;
                }

                if (!ValidateBackupNvidiaAdapterTarget(keyState, key, out string identityFailure))
                {
                    report.AddStaleFailure(keyState.KeyPath + ": " + identityFailure);
                    continue;
                }

                if (BlocksCanonicalRmElcgOverride(keyState))
                {
                    report.AddStaleFailure(
                        keyState.KeyPath + ": legacy RMElcg restore blocked because nvidia.engine-clocks.rmelcg has an active canonical consumer");
                    continue;
                }

                // IdentityOwned is always true here because the fingerprint check above has
                // passed. The policy weighs whether the live key matches the backup and whether it
                // still holds what MOLDS applied, together with the compare setting.
                NvidiaDynamicRegistryRestoreTargetDecision decision = NvidiaDynamicRegistryRestorePolicy.Decide(
                    new NvidiaDynamicRegistryRestoreTargetAssessment(
                        keyState.KeyPath,
                        IdentityOwned: true,
                        TargetMatchesBackup(keyState, key),
                        TargetMatchesOwnedAppliedState(keyState, key)),
                    compareBeforeRestore);
                switch (decision.Disposition)
                {
                    case NvidiaDynamicRegistryRestoreTargetDisposition.AlreadyBaseline:
                        report.AddAlreadyBaseline();
                        break;
                    case NvidiaDynamicRegistryRestoreTargetDisposition.PreserveExternal:
                        report.AddPreservedExternal();
                        break;
                    case NvidiaDynamicRegistryRestoreTargetDisposition.StaleOrRebound:
                        report.AddStaleFailure(
                            keyState.KeyPath + ": NVIDIA adapter ownership became stale before restore");
                        break;
                    case NvidiaDynamicRegistryRestoreTargetDisposition.Restore:
                        foreach (MoldsRegistryValueState captured in keyState.Values)
                        {
                            ExactRegistryValueStore.Restore(key, captured.ValueName, captured.Snapshot);
                        }

                        key.Flush();
                        // After the write, the same exact-match check used for the decision
                        // confirms the result. A mismatch counts as a restore failure, not as a
                        // restored target.
                        if (TargetMatchesBackup(keyState, key))
                        {
                            report.AddRestored();
                        }
                        else
                        {
                            report.AddRestoreFailure(keyState.KeyPath + ": exact backup verification failed after restore");
                        }

                        break;
                    default:
                        // InvalidOperationException is one of the expected failures, so an unknown
                        // disposition is caught below and recorded against this key only.
                        throw new InvalidOperationException(
                            $"Unsupported NVIDIA restore disposition '{decision.Disposition}'.");
                }
            }
            catch (Exception exception) when (IsExpectedRegistryFailure(exception))
            {
                // Only the exception type name goes into the report. Exceptions outside the four
                // expected types are not caught and end the whole restore.
                report.AddRestoreFailure(keyState.KeyPath + ": " + exception.GetType().Name);
            }
        }

        return report;
    }

    /// <summary>
    /// Returns true only when the backup key holds RMElcg (any casing) and at least one of the two
    /// canonical consumers is available, desired and active. Keys without RMElcg return false
    /// without creating the owner.
    /// </summary>
    private static bool BlocksCanonicalRmElcgOverride(MoldsDynamicRegistryKeySnapshot keyState)
    {
        bool containsRmElcg = keyState.Values.Any(
            static value => value.ValueName.Equals(
                "RMElcg",
                StringComparison.OrdinalIgnoreCase));
        if (!containsRmElcg)
        {
            return false;
        }

        WindowsNvidiaCanonicalRegistryStateOwner owner =
            WindowsNvidiaCanonicalRegistryStateOwner.CreateRmElcgOwner();
        NvidiaCanonicalRegistryConsumerState disableClockGating =
            owner.DetectConsumer("molds.nvidia.disable-clock-gating");
        NvidiaCanonicalRegistryConsumerState engineClocks =
            owner.DetectConsumer("optimize-nvidia-engine-clocks");
        return (disableClockGating.IsAvailable && disableClockGating.IsDesired && disableClockGating.ConsumerActive) ||
            (engineClocks.IsAvailable && engineClocks.IsDesired && engineClocks.ConsumerActive);
    }

    private bool TargetMatchesBackup(
        MoldsDynamicRegistryKeySnapshot keyState,
        RegistryKey key)
    {
        // Every captured value must match exactly. A key with no captured values matches, because
        // All over an empty list is true.
        return keyState.Values.All(value => ExactRegistryValueStore.Matches(
            key,
            value.ValueName,
            value.Snapshot));
    }

    /// <summary>
    /// True only when the live key still holds exactly what MOLDS applied. Each captured value is
    /// paired with its owned snapshot by a case-insensitive name match, and a missing pair or a
    /// mismatch returns false.
    /// </summary>
    private bool TargetMatchesOwnedAppliedState(
        MoldsDynamicRegistryKeySnapshot keyState,
        RegistryKey key)
    {
        if (keyState.OwnedAppliedValues is null || keyState.OwnedAppliedValues.Count != keyState.Values.Count)
        {
            return false;
        }

        foreach (MoldsRegistryValueState value in keyState.Values)
        {
            MoldsRegistryValueState? applied = keyState.OwnedAppliedValues.FirstOrDefault(
                item => item.ValueName.Equals(value.ValueName, StringComparison.OrdinalIgnoreCase));
            if (applied is null || !ExactRegistryValueStore.Matches(key, applied.ValueName, applied.Snapshot))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Throws instead of returning false, so it suits apply paths where a failed check must stop
    /// the mutation before any write.
    /// </summary>
    private void ValidateNvidiaAdapterTarget(
        MoldsDynamicResolvedKey target,
        RegistryKey key,
        string ownerLabel)
    {
        if (target.NvidiaTarget is null)
        {
            throw new InvalidOperationException("NVIDIA adapter target identity is unavailable.");
        }

        MoldsDynamicRegistryValue identityValue = GetNvidiaIdentityValue();
        // The identity value's desired value is passed to the resolver as the expected driver
        // identity. A value outside Int32 range makes Convert.ToInt32 throw OverflowException.
        int driverIdentity = Convert.ToInt32(identityValue.DesiredValue);
        bool matches = WindowsNvidiaDisplayAdapterResolver.ValidateCurrentAdapterFingerprint(
            key,
            "HKLM",
            target.KeyPath,
            identityValue.ValueName,
            driverIdentity,
            target.NvidiaTarget.AdapterFingerprint,
            ownerLabel,
            out string failure);
        if (!matches)
        {
            throw new InvalidOperationException(
                "NVIDIA display adapter Registry key '" + target.KeyPath + "' failed identity validation: " + failure);
        }
    }

    /// <summary>
    /// Runs the same resolver check against the fingerprint stored in the backup, labelled "MOLDS
    /// backup". It reports through an out string instead of throwing, so RestoreNvidia can record
    /// the failure and move to the next key.
    /// </summary>
    private bool ValidateBackupNvidiaAdapterTarget(
        MoldsDynamicRegistryKeySnapshot keyState,
        RegistryKey key,
        out string failure)
    {
        if (keyState.NvidiaAdapter is null)
        {
            failure = "backup is missing NVIDIA adapter fingerprint";
            return false;
        }

        MoldsDynamicRegistryValue identityValue = GetNvidiaIdentityValue();
        return WindowsNvidiaDisplayAdapterResolver.ValidateCurrentAdapterFingerprint(
            key,
            "HKLM",
            keyState.KeyPath,
            identityValue.ValueName,
            Convert.ToInt32(identityValue.DesiredValue),
            keyState.NvidiaAdapter.AdapterFingerprint,
            "MOLDS backup",
            out failure);
    }

    private MoldsDynamicRegistryValue GetNvidiaIdentityValue()
    {
        // The first DWORD in _values, in declared order, serves as the identity value for both
        // apply and restore checks. An action with no DWORD value throws.
        MoldsDynamicRegistryValue? value = _values.FirstOrDefault(
            static value => value.Kind == RegistryValueKind.DWord);
        return value ?? throw new InvalidOperationException(
            "NVIDIA display-adapter dynamic Registry actions must include a DWORD identity value.");
    }

    /// <summary>
    /// Rebuilds a resolved NVIDIA target from backup metadata, using the last path segment as the
    /// key name. It throws InvalidDataException when the backup has no adapter identity.
    /// </summary>
    private MoldsDynamicResolvedKey ToResolvedKey(MoldsDynamicRegistryKeySnapshot keyState)
    {
        if (keyState.NvidiaAdapter is null)
        {
            throw new InvalidDataException(
                "NVIDIA backup target '" + keyState.KeyPath + "' does not contain adapter identity metadata.");
        }

        string keyName = ExtractRegistryKeyName(keyState.KeyPath);
        return new MoldsDynamicResolvedKey(
            keyState.KeyPath,
            new NvidiaDisplayAdapterTarget(
                keyState.KeyPath,
                keyName,
                keyState.NvidiaAdapter.DisplayName,
                keyState.NvidiaAdapter.DriverVersion,
                keyState.NvidiaAdapter.DriverInf,
                keyState.NvidiaAdapter.AdapterFingerprint,
                keyState.NvidiaAdapter.VendorStatus));
    }

    private static MoldsDynamicNvidiaAdapterIdentity CreateNvidiaIdentity(
        NvidiaDisplayAdapterTarget target)
    {
        return new MoldsDynamicNvidiaAdapterIdentity(
            target.AdapterFingerprint,
            target.DisplayName,
            target.DriverVersion,
            target.DriverInf,
            target.VendorStatus);
    }

    /// <summary>
    /// Builds the snapshot MOLDS expects to find after applying, using the normalized desired
    /// value. Restore later compares the live key against it to tell owned state from outside
    /// changes.
    /// </summary>
    private static MoldsRegistryValueState CreateOwnedAppliedValueState(MoldsDynamicRegistryValue value)
    {
        return new MoldsRegistryValueState(
            value.ValueName,
            ExactRegistryValueStore.CreateExistingSnapshot(value.Kind, Normalize(value)));
    }

    /// <summary>
    /// Entries are sorted by path, ignoring case, so discovery order does not change the
    /// fingerprint. A key without an NVIDIA target contributes an empty adapter fingerprint.
    /// </summary>
    private static string CreateNvidiaTargetFingerprint(
        IReadOnlyList<MoldsDynamicResolvedKey> keys)
    {
        MoldsDynamicTargetFingerprintEntry[] entries = keys.Select(
            key => new MoldsDynamicTargetFingerprintEntry(
                key.KeyPath,
                key.NvidiaTarget?.AdapterFingerprint ?? string.Empty))
            .OrderBy(static entry => entry.KeyPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return JsonSerializer.Serialize(
            new MoldsDynamicTargetFingerprint(entries),
            FingerprintJson);
    }

    private static bool Matches(
        MoldsDynamicRegistryState left,
        MoldsDynamicRegistryState right)
    {
        // Uses default serializer options, not FingerprintJson, so both sides must be serialized
        // the same way for the text comparison to hold.
        return JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);
    }

    private static bool SnapshotMatchesDesired(
        RegistryValueSnapshot snapshot,
        MoldsDynamicRegistryValue target)
    {
        // A value that is absent, of another kind, or without a payload never counts as desired.
        if (!snapshot.Existed || snapshot.Kind != target.Kind || snapshot.Value is null)
        {
            return false;
        }

        // DWORD compares as Int32, strings compare ordinally and case-sensitively, and binary
        // compares Base64 text. Binary with a desired value that is not byte[], and every other
        // kind, return false.
        return target.Kind switch
        {
            RegistryValueKind.DWord => snapshot.Value.DWordValue == Convert.ToInt32(target.DesiredValue),
            RegistryValueKind.String => string.Equals(
                snapshot.Value.StringValue,
                Convert.ToString(target.DesiredValue),
                StringComparison.Ordinal),
            RegistryValueKind.Binary when target.DesiredValue is byte[] bytes => string.Equals(
                snapshot.Value.BinaryBase64,
                Convert.ToBase64String(bytes),
                StringComparison.Ordinal),
            _ => false,
        };
    }

    private static object Normalize(MoldsDynamicRegistryValue value)
    {
        // Converts the desired value into the CLR form its kind stores, and a null string becomes
        // an empty string. Kinds not listed pass through unchanged.
        return value.Kind switch
        {
            RegistryValueKind.DWord => Convert.ToInt32(value.DesiredValue),
            RegistryValueKind.String => Convert.ToString(value.DesiredValue) ?? string.Empty,
            RegistryValueKind.Binary when value.DesiredValue is byte[] bytes => bytes,
            _ => value.DesiredValue,
        };
    }

    private static bool IsKeyEmpty(string path)
    {
        using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, writable: false);
        // A missing key returns false, so callers never treat an absent key as empty.
        return key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
    }

    private static string ExtractRegistryKeyName(string keyPath)
    {
        // Example: "SYSTEM\A\0001\" trims to "SYSTEM\A\0001" and yields "0001". A path with no
        // backslash is returned whole.
        string trimmed = keyPath.TrimEnd('\\');
        int lastSlash = trimmed.LastIndexOf('\\');
        return lastSlash >= 0 ? trimmed.Substring(lastSlash + 1) : trimmed;
    }

    /// <summary>
    /// These four types are recorded per key by RestoreNvidia. Any other exception type propagates
    /// to the caller.
    /// </summary>
    private static bool IsExpectedRegistryFailure(Exception exception)
    {
        return exception is UnauthorizedAccessException or
               System.Security.SecurityException or
               IOException or
               InvalidOperationException;
    }

    /// <summary>
    /// Web defaults write camelCase property names, so fingerprint text depends on these options as
    /// well as the entries.
    /// </summary>
    private static readonly JsonSerializerOptions FingerprintJson =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shortcut that captures plain paths with no NVIDIA target and no owned applied state.
    /// </summary>
    private MoldsDynamicRegistryState Capture(IReadOnlyList<string> paths) =>
        Capture(paths.Select(path => new MoldsDynamicResolvedKey(path, null)).ToArray(), includeOwnedAppliedState: false);

    private sealed partial class ServiceStartupContract
    {
        private readonly string _id;
        private readonly string[] _paths;
        private readonly IMoldsServiceRegistryBackend _backend;
        private readonly int _desiredStart;
        /// <summary>
        /// Null for a normal contract. A reset contract holds per-path Windows default Start values
        /// keyed by full Registry path.
        /// </summary>
        private readonly IReadOnlyDictionary<string, int>? _resetDefaults;
        private Guid _preparedTransaction;
        private string? _preparedFingerprint;
        private MoldsDynamicRegistryState? _prepared;
        private Guid _appliedTransaction;
        private string? _appliedContext;
        private MoldsDynamicRegistryState? _appliedInventory;
        private string? _preparedBackupIdentity;
        private string? _appliedBackupIdentity;

        /// <summary>
        /// SHA-256 in hex over JSON of the backup's fields, with metadata sorted ordinally by key.
        /// Metadata order does not change the identity, but any change to the payload, schema,
        /// timestamp or tweak id does.
        /// </summary>
        private static string BackupIdentity(BackupArtifact backup) => Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(
                new
                {
                    TweakId = backup.TweakId,
                    SchemaVersion = backup.SchemaVersion,
                    CapturedAtUtc = backup.CapturedAtUtc,
                    PayloadJson = backup.PayloadJson,
                    Metadata = backup.Metadata.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray()
                }))));

        private readonly HashSet<string> _attempted = new(StringComparer.Ordinal);

        /// <summary>
        /// Only Manual (3) or Disabled (4) is accepted, and 4 is the default. There must be 1 to 32
        /// names, each non-empty, at most 256 characters, without leading or trailing spaces, not
        /// "." or "..". Each may use only ASCII letters, digits, space, hyphen, dot or underscore.
        /// Names must be unique ignoring case, so "Foo" and "foo" together are rejected.
        /// </summary>
        public ServiceStartupContract(
            string id,
            IReadOnlyCollection<string> names,
            IMoldsServiceRegistryBackend backend,
            int desiredStart = 4)
        {
            if (desiredStart is not 3 and not 4)
            {
                throw new ArgumentOutOfRangeException(nameof(desiredStart), "Only Manual (3) or Disabled (4) startup is requested.");
            }
            _desiredStart = desiredStart;
            string[] literalNames = names.ToArray();
            if (literalNames.Length is < 1 or > 32 || literalNames.Any(name =>
                string.IsNullOrEmpty(name) || name.Length > 256 || name[0] == ' ' || name[^1] == ' ' ||
                name is "." or ".." || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not (' ' or '-' or '.' or '_'))) ||
                literalNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != literalNames.Length)
            {
                throw new ArgumentException("Service names must be unique bounded literal identifiers.");
            }
            _id = id;
            // Each name becomes a path under SYSTEM\CurrentControlSet\Services, which later code
            // treats as relative to HKLM.
            _paths = literalNames.Select(name => "SYSTEM\\CurrentControlSet\\Services\\" + name).ToArray();
            _backend = backend;
        }

        /// <summary>
        /// Shares the source's path array and backend and carries its desired Start over. Only the
        /// reset defaults are added.
        /// </summary>
        private ServiceStartupContract(ServiceStartupContract source, IReadOnlyDictionary<string, int> resetDefaults)
        {
            _id = source._id;
            _paths = source._paths;
            _backend = source._backend;
            _desiredStart = source._desiredStart;
            _resetDefaults = resetDefaults;
        }

        public bool IsWindowsDefaultReset => _resetDefaults is not null;
        /// <summary>
        /// Returns a new contract and leaves this one unchanged. Each member's service name, the
        /// last path segment, needs a default Start of 2 or 3, and extra entries in defaults are
        /// ignored.
        /// </summary>
        public ServiceStartupContract CreateWindowsDefaultReset(IReadOnlyDictionary<string, int> defaults)
        {
            Dictionary<string, int> normalized = new(StringComparer.Ordinal);
            foreach (string path in _paths)
            {
                string name = path[(path.LastIndexOf('\\') + 1)..];
                if (!defaults.TryGetValue(name, out int start) || start is not (2 or 3))
                {
                    throw new ArgumentException("Every declared member needs a declared Windows default Start of 2 or 3.", nameof(defaults));
                }
                normalized.Add(path, start);
            }
            return new ServiceStartupContract(this, normalized);
        }

        /// <summary>
        /// A reset contract returns each path's own default. Otherwise every path gets the single
        /// desired Start.
        /// </summary>
        private int DesiredStart(string path)
        {
            if (_resetDefaults is not null)
            {
                return _resetDefaults.TryGetValue(path, out int start) ? start :
                    throw new InvalidDataException("The service is not a declared member of this reset.");
            }
            return _desiredStart;
        }

        /// <summary>
        /// Describes one HKLM Start value target per declared service path.
        /// </summary>
        public IReadOnlyCollection<MutationTarget> DescribeTargets() =>
            _paths.Select(path => MutationTarget.RegistryValue("HKLM", path, "Start")).ToArray();

        /// <summary>
        /// Combines OS, version, architecture, elevation and the backend identity into JSON. A
        /// blank backend identity throws instead of producing a context.
        /// </summary>
        private string Context(TweakExecutionContext context)
        {
            string identity = _backend.ReadContext();
            return string.IsNullOrWhiteSpace(identity)
                ? throw new InvalidDataException("Service Registry execution context is unknown.")
                : JsonSerializer.Serialize(new
                {
                    OperatingSystem = context.System.OperatingSystem,
                    OperatingSystemVersion = context.System.OperatingSystemVersion.ToString(),
                    context.System.Architecture,
                    context.System.IsElevated,
                    Identity = identity
                });
        }

        /// <summary>
        /// Reads every declared path in order and passes each snapshot through ValidateState before
        /// it joins the inventory.
        /// </summary>
        private MoldsDynamicRegistryState ReadInventory() =>
            new(_paths.Select(path =>
            {
                MoldsDynamicRegistryKeySnapshot snapshot = _backend.Read(path);
                ValidateState(snapshot, path);
                return snapshot;
            }).ToArray());
    }
}
