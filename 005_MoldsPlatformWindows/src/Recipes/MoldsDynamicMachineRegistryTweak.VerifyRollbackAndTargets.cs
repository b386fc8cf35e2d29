/*
 * Verifies, rolls back, resolves targets for, captures and applies a dynamic HKLM Registry tweak
 * whose target keys are chosen at run time. Verify and rollback first block the unqualified
 * storage, USB power and generic NIC variants, then hand off to a NetBT or service-startup child
 * when one exists, and otherwise work on resolved device keys. NVIDIA display-adapter targets are
 * resolved by a separate resolver, sorted, fingerprinted and compared with the detection
 * fingerprint before any read or write. Historical NIC material is only ever read: live reads and
 * backups both pass through one strict JSON validator before use.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Registry;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Security.AccessControl;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Applies declared properties to every device key selected by a bounded predicate.
/// Root selection and changes are confined to HKLM only.
/// </summary>
internal sealed partial class MoldsDynamicMachineRegistryTweak : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
{
	/// <summary>
	/// The NetBT child is checked before the service-startup child, so only the first non-null one
	/// answers; with neither, the result is a failure rather than an exception.
	/// </summary>
	internal OperationResult VerifySkippedCompositeApply(
		TweakExecutionContext context,
		string expectedFingerprint,
		CancellationToken cancellationToken)
	{
		if (_netBtInterfaces is not null) return _netBtInterfaces.VerifySkippedCompositeApply(context, expectedFingerprint, cancellationToken);
		if (_serviceStartup is not null) return _serviceStartup.VerifySkippedCompositeApply(context, expectedFingerprint, cancellationToken);
		return OperationResult.Fail("This dynamic child has no reviewed skipped-Apply verification contract.");
	}

	/// <summary>
	/// The guards run in a fixed order: unqualified variants are blocked before any child
	/// delegation or Registry read, and children answer before target resolution. Only the direct
	/// path checks cancellation, resolves targets, checks their count and fingerprint, and then
	/// compares a fresh capture with the declared values.
	/// </summary>
	public ValueTask<OperationResult> VerifyAsync(
		TweakExecutionContext context,
		TweakDetection detection,
		CancellationToken cancellationToken)
	{
		if (UsesUnqualifiedStorageEnhanced)
			return ValueTask.FromResult(OperationResult.Blocked(StorageEnhancedLimitation));
		if (UsesUnqualifiedStorageIdle)
			return ValueTask.FromResult(OperationResult.Blocked(StorageIdleLimitation));
		if (UsesUnqualifiedUsbPower)
			return ValueTask.FromResult(OperationResult.Blocked(UsbPowerLimitation));
		if (MoldsGenericNicAdmission.IsDynamic(Metadata.Id))
			return ValueTask.FromResult(OperationResult.Blocked("Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted."));
		if (_netBtInterfaces is not null) return ValueTask.FromResult(_netBtInterfaces.Verify(context, cancellationToken));
		if (_serviceStartup is not null) return ValueTask.FromResult(_serviceStartup.Verify(context, cancellationToken));
		cancellationToken.ThrowIfCancellationRequested();
		// Only the NVIDIA path can return a non-authoritative resolution; the generic path always
		// succeeds.
		MoldsDynamicTargetResolution targetResolution = ResolveTargets();
		if (!targetResolution.IsAuthoritative) return ValueTask.FromResult(OperationResult.Fail(targetResolution.FailureReason));

		var targets = targetResolution.Keys;
		// For example, with a minimum of 1 and no keys selected, verification fails here instead
		// of succeeding over an empty set.
		if (targets.Count < _minimumTargets)
			return ValueTask.FromResult(OperationResult.Fail("Compatible device targets are no longer present."));
		// For generic targets this always passes, so only NVIDIA verification depends on the
		// detection fingerprint.
		if (!TargetsMatchDetection(detection, targetResolution, out string failure))
			return ValueTask.FromResult(OperationResult.Fail(failure));

		try
		{
			// IsDesired requires every captured key to hold every declared value, so one
			// mismatching key fails the whole verification.
			return ValueTask.FromResult(IsDesired(Capture(targets))
				? OperationResult.Ok("Every detected device target was verified.")
				: OperationResult.Fail("At least one detected device target did not match the requested state."));
		}
		catch (Exception exception) when (IsExpectedRegistryFailure(exception))
		{
			// Only exceptions that IsExpectedRegistryFailure accepts become a failed result; any
			// other exception propagates to the caller.
			return ValueTask.FromResult(OperationResult.Fail("Verification failed because dynamic Registry state could not be read authoritatively: " + exception.Message));
		}
	}

	public ValueTask<OperationResult> RollbackAsync(
		TweakExecutionContext context,
		BackupArtifact backup,
		CancellationToken cancellationToken)
	{
		if (UsesUnqualifiedStorageEnhanced)
			return ValueTask.FromResult(OperationResult.Blocked(StorageEnhancedLimitation));
		if (UsesUnqualifiedStorageIdle)
			return ValueTask.FromResult(OperationResult.Blocked(StorageIdleLimitation));
		if (UsesUnqualifiedUsbPower)
			return ValueTask.FromResult(OperationResult.Blocked(UsbPowerLimitation));
		if (MoldsGenericNicAdmission.IsDynamic(Metadata.Id))
		{
			// Generic NIC rollback writes nothing: it validates the backup and then only observes
			// the recorded keys again.
			MoldsDynamicRegistryState recorded = ReadUnqualifiedNicBackup(backup);
			return ValueTask.FromResult(ObserveUnqualifiedNicRecovery(recorded));
		}
		if (_netBtInterfaces is not null) return _netBtInterfaces.RestoreAsync(context, backup);
		if (_serviceStartup is not null) return _serviceStartup.RestoreAsync(context, backup);
		cancellationToken.ThrowIfCancellationRequested();
		// An NVIDIA backup with the wrong schema returns a failed result, whereas the generic path
		// below throws on a schema mismatch.
		if (UsesNvidiaAdapterTargets && backup.SchemaVersion != NvidiaBackupSchemaVersion)
		{
			return ValueTask.FromResult(OperationResult.Fail(
				$"NVIDIA display-adapter restore blocked because backup schema {backup.SchemaVersion} does not contain persisted applied ownership state."));
		}

		if (!UsesNvidiaAdapterTargets && backup.SchemaVersion != GenericBackupSchemaVersion)
			throw new InvalidDataException("The dynamic Registry backup schema is unsupported.");
		// Schema and deserialization errors are raised outside the try block, so they propagate
		// instead of becoming a failed result.
		var previous = JsonSerializer.Deserialize<MoldsDynamicRegistryState>(backup.PayloadJson)
			?? throw new InvalidDataException("The dynamic Registry backup could not be read.");
		try
		{
			return ValueTask.FromResult(UsesNvidiaAdapterTargets
				? RollbackNvidia(context, previous)
				: RollbackGeneric(context, previous));
		}
		catch (Exception exception) when (IsExpectedRegistryFailure(exception))
		{
			return ValueTask.FromResult(OperationResult.Fail("Exact dynamic Registry restore failed: " + exception.Message));
		}
	}

	/// <summary>
	/// A null key selector result is treated as an empty set, which is reported as blocked. A
	/// successful read yields ManualReviewRequired and passes the serialized validated state as the
	/// third detection argument.
	/// </summary>
	private TweakDetection DetectUnqualifiedNic(CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		try
		{
			IReadOnlyList<string> paths = _keySelector() ?? Array.Empty<string>();
			if (paths.Count == 0)
			{
				return TweakDetection.Blocked("No selected NIC Registry material was acquired; hardware applicability is unqualified. Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.");
			}
			MoldsDynamicRegistryState state = ReadUnqualifiedNicState(paths);
			return new TweakDetection(Applicability.ManualReviewRequired, "Read-only Registry configuration acquired for " + state.Keys.Count + " selected key(s). " + "Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.", JsonSerializer.Serialize(state));
		}
		catch (Exception exception) when (MoldsGenericNicAdmission.IsObservationFailure(exception))
		{
			// Only the exception type name is reported, not its message.
			return TweakDetection.Blocked("Selected NIC Registry acquisition failed (" + exception.GetType().Name + "). Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.");
		}
	}

	internal MoldsDynamicRegistryState ReadUnqualifiedNicBackup(BackupArtifact backup)
	{
		// The backup must belong to this tweak id, use schema 1, and the tweak must be a dynamic
		// NIC; otherwise an exception is thrown rather than a failed result returned.
		if (!MoldsGenericNicAdmission.IsDynamic(Metadata.Id) || backup is null || backup.TweakId != Metadata.Id || backup.SchemaVersion != 1) throw new InvalidDataException("The historical NIC backup identity or schema is invalid.");
		return ReadUnqualifiedNicPayload(backup.PayloadJson);
	}

	internal OperationResult ObserveUnqualifiedNicRecovery(MoldsDynamicRegistryState previous)
	{
		// The closure re-reads exactly the key paths recorded in the backup, so the live state is
		// compared over the same key set.
		return MoldsGenericNicAdmission.ObserveTwice(previous, () => ReadUnqualifiedNicState(previous.Keys.Select(key => key.KeyPath).ToArray()));
	}

	private MoldsDynamicRegistryState ReadUnqualifiedNicState(IReadOnlyList<string> paths)
	{
		string[] vector = paths.ToArray();
		ValidateNicPaths(vector);
		// The captured object is serialized and parsed back so that live reads pass the same
		// strict validator as stored backups.
		MoldsDynamicRegistryState state = ReadUnqualifiedNicPayload(JsonSerializer.Serialize(_nicReadCapture(Array.AsReadOnly(vector))));
		// Paths were already checked for duplicates, so set equality means the capture returned
		// exactly the requested keys, compared case-insensitively.
		if (!state.Keys.Select(key => key.KeyPath).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(vector)) throw new InvalidDataException("The acquired NIC key set changed during observation.");
		return state;
	}

	/// <summary>
	/// Accepts only direct children of the fixed class key named by exactly four ASCII digits. For
	/// example, root plus "0007" passes, while root plus "007", root plus "0007\Ndi", a null path
	/// or a second "0007" in any letter case throws.
	/// </summary>
	private static void ValidateNicPaths(IReadOnlyList<string> paths)
	{
		const string root = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\";
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		if (paths.Count == 0) throw new InvalidDataException("The selected NIC key set is empty.");
		foreach (string path in paths)
		{
			if (path != null && path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && path.Length == root.Length + 4 && path[root.Length..].All(c => c >= '0' && c <= '9') && seen.Add(path)) continue;
			throw new InvalidDataException("A historical NIC key is outside the exact class-child scope or duplicated.");
		}
	}

	private MoldsDynamicRegistryState ReadUnqualifiedNicPayload(string payload)
	{
		// The payload is checked structurally with JsonDocument before it is deserialized, so
		// malformed shapes fail with InvalidDataException instead of partially populating the
		// state.
		if (string.IsNullOrWhiteSpace(payload)) throw new InvalidDataException("The historical NIC material is missing.");
		using JsonDocument document = JsonDocument.Parse(payload);
		MoldsGenericNicAdmission.RequireFields(document.RootElement, ["Keys"]);
		JsonElement keys = document.RootElement.GetProperty("Keys");
		if (keys.ValueKind != JsonValueKind.Array || keys.GetArrayLength() == 0) throw new InvalidDataException("The historical NIC keys are incomplete.");
		// Declared value names must be unique without regard to case, because each key's value
		// array is matched against this set by count and membership.
		var expectedValues = _values.Select(value => value.ValueName).ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (expectedValues.Count != _values.Count) throw new InvalidDataException("The NIC declaration has duplicate value names.");
		var paths = new List<string>();
		foreach (JsonElement key in keys.EnumerateArray())
		{
			string[] keyExtensions = key.ValueKind == JsonValueKind.Object ? key.EnumerateObject().Select(property => property.Name).ToArray() : [];
			// NvidiaAdapter and OwnedAppliedValues are added to the required list only when
			// present, so payloads with or without these optional fields both pass RequireFields.
			MoldsGenericNicAdmission.RequireFields(key, new[] { "KeyPath", "KeyExisted", "Values" }.Concat(keyExtensions.Contains("NvidiaAdapter", StringComparer.Ordinal) ? ["NvidiaAdapter"] : []).Concat(keyExtensions.Contains("OwnedAppliedValues", StringComparer.Ordinal) ? ["OwnedAppliedValues"] : []).ToArray());
			// KeyPath must be a string and KeyExisted a boolean, and any optional NVIDIA fields
			// must be null because NIC material carries no adapter identity or ownership.
			if (key.GetProperty("KeyPath").ValueKind != JsonValueKind.String || key.GetProperty("KeyExisted").ValueKind is not (JsonValueKind.True or JsonValueKind.False) || (key.TryGetProperty("NvidiaAdapter", out JsonElement nvidia) && nvidia.ValueKind != JsonValueKind.Null) || (key.TryGetProperty("OwnedAppliedValues", out JsonElement owned) && owned.ValueKind != JsonValueKind.Null)) throw new InvalidDataException("The historical NIC identity, presence or ownership representation is invalid.");
			paths.Add(key.GetProperty("KeyPath").GetString()!);
			JsonElement values = key.GetProperty("Values");
			// The count check together with the membership and duplicate checks below means each
			// declared value appears exactly once. For example, with declared {A, B}, [A] fails
			// here and [A, a] fails at the duplicate check.
			if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != expectedValues.Count) throw new InvalidDataException("The historical NIC member set is incomplete.");
			var members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (JsonElement value in values.EnumerateArray())
			{
				MoldsGenericNicAdmission.RequireFields(value, "ValueName", "Snapshot");
				if (value.GetProperty("ValueName").ValueKind != JsonValueKind.String || !expectedValues.Contains(value.GetProperty("ValueName").GetString()!) || !members.Add(value.GetProperty("ValueName").GetString()!)) throw new InvalidDataException("The historical NIC member is foreign or duplicated.");
				JsonElement element = value.GetProperty("Snapshot");
				MoldsGenericNicAdmission.RequireFields(element, "Existed", "Kind", "Value");
				if (element.GetProperty("Existed").ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new InvalidDataException("The NIC value presence is not acquired.");
				// A value marked present requires that its key existed and that Kind is an
				// integer, and its Value must carry all five representation fields.
				if (element.GetProperty("Existed").GetBoolean())
				{
					if (!key.GetProperty("KeyExisted").GetBoolean() || element.GetProperty("Kind").ValueKind != JsonValueKind.Number || !element.GetProperty("Kind").TryGetInt32(out _)) throw new InvalidDataException("The NIC value presence or type contradicts its key.");
					MoldsGenericNicAdmission.RequireFields(element.GetProperty("Value"), "StringValue", "DWordValue", "QWordValue", "MultiStringValue", "BinaryBase64");
				}
				else if (element.GetProperty("Kind").ValueKind != JsonValueKind.Null || element.GetProperty("Value").ValueKind != JsonValueKind.Null) throw new InvalidDataException("Absent NIC material is contradictory.");
			}
		}
		// Path scope is checked after every entry is parsed, so an empty or out-of-scope path list
		// is still rejected.
		ValidateNicPaths(paths);
		MoldsDynamicRegistryState state = JsonSerializer.Deserialize<MoldsDynamicRegistryState>(payload) ?? throw new InvalidDataException("The historical NIC material could not be read.");
		// Each snapshot is also checked by the bundle tweak's material validator after
		// deserialization.
		foreach (MoldsRegistryValueState value in state.Keys.SelectMany(key => key.Values)) MoldsRegistryBundleTweak.ValidateMaterial(value.Snapshot);
		return state;
	}

	private bool UsesNvidiaAdapterTargets =>
		_targetSemantics is MoldsDynamicRegistryTargetSemantics.NvidiaDisplayAdapter;

	/// <summary>
	/// Generic targets keep the selector's order and carry no NVIDIA identity, but they are
	/// fingerprinted with the same function.
	/// </summary>
	private MoldsDynamicTargetResolution ResolveTargets()
	{
		if (!UsesNvidiaAdapterTargets)
		{
			IReadOnlyList<MoldsDynamicResolvedKey> targets = _keySelector()
				.Select(path => new MoldsDynamicResolvedKey(path, null))
				.ToArray();
			return MoldsDynamicTargetResolution.Success(targets, CreateNvidiaTargetFingerprint(targets));
		}

		NvidiaDisplayAdapterTargetResolution resolution = WindowsNvidiaDisplayAdapterResolver.ResolveTargets();
		if (!resolution.IsAuthoritative)
		{
			return MoldsDynamicTargetResolution.Inconclusive(
				"NVIDIA display adapter targets could not be read authoritatively: " + resolution.FailureReason);
		}

		// Sorting the paths case-insensitively makes the fingerprint independent of the order the
		// resolver returns.
		MoldsDynamicResolvedKey[] resolved = resolution.Targets
			.OrderBy(target => target.KeyPath, StringComparer.OrdinalIgnoreCase)
			.Select(target => new MoldsDynamicResolvedKey(target.KeyPath, target))
			.ToArray();
		return MoldsDynamicTargetResolution.Success(resolved, CreateNvidiaTargetFingerprint(resolved));
	}

	/// <summary>
	/// NVIDIA targets must match the detection fingerprint exactly (ordinal comparison), and a
	/// blank detection fingerprint always fails. Generic targets always match.
	/// </summary>
	private bool TargetsMatchDetection(
		TweakDetection detection,
		MoldsDynamicTargetResolution targets,
		out string failure)
	{
		failure = string.Empty;
		if (!UsesNvidiaAdapterTargets)
		{
			return true;
		}

		if (string.IsNullOrWhiteSpace(detection.StateFingerprint))
		{
			failure = "Apply blocked before mutation. NVIDIA target identity from detection is unavailable.";
			return false;
		}

		if (string.Equals(detection.StateFingerprint, targets.StateFingerprint, StringComparison.Ordinal))
		{
			return true;
		}

		failure = "Apply blocked before mutation. NVIDIA display adapter targets changed after detection.";
		return false;
	}

	private MoldsDynamicRegistryState Capture(
		IReadOnlyList<MoldsDynamicResolvedKey> targets,
		bool includeOwnedAppliedState = false)
	{
		var states = new List<MoldsDynamicRegistryKeySnapshot>();
		// Duplicate paths are merged case-insensitively, keeping the first entry, so each key
		// appears once in the snapshot.
		foreach (MoldsDynamicResolvedKey target in targets.GroupBy(
			target => target.KeyPath,
			StringComparer.OrdinalIgnoreCase)
			.Select(group => group.First()))
		{
			using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(target.KeyPath, writable: false);
			// A missing NVIDIA key throws, whereas a missing generic key is recorded as not
			// existing with every value absent.
			if (target.NvidiaTarget is not null)
			{
				if (key is null)
				{
					throw new InvalidOperationException("NVIDIA display adapter Registry key '" + target.KeyPath + "' disappeared before capture.");
				}
				ValidateNvidiaAdapterTarget(target, key, "resolved NVIDIA adapter");
			}
			states.Add(new MoldsDynamicRegistryKeySnapshot(
				target.KeyPath,
				key is not null,
				_values.Select(value => new MoldsRegistryValueState(
					value.ValueName,
					key is null ? new RegistryValueSnapshot(false, null, null) : ExactRegistryValueStore.Capture(key, value.ValueName))).ToArray(),
				target.NvidiaTarget is null ? null : CreateNvidiaIdentity(target.NvidiaTarget),
				target.NvidiaTarget is not null && includeOwnedAppliedState ? _values.Select(CreateOwnedAppliedValueState).ToArray() : null));
		}

		return new MoldsDynamicRegistryState(states);
	}

	/// <summary>
	/// First throws if a key snapshot lacks an entry for a declared value name, so snapshots must
	/// cover every declared value.
	/// </summary>
	private int CountDesiredTargets(MoldsDynamicRegistryState state)
		=> state.Keys.Count(key => _values.All(target => SnapshotMatchesDesired(
			key.Values.First(value => value.ValueName.Equals(target.ValueName, StringComparison.OrdinalIgnoreCase)).Snapshot,
			target)));

	/// <summary>
	/// For example, with a minimum of 2, three fully matching keys pass, but a single matching key
	/// fails.
	/// </summary>
	private bool IsDesired(MoldsDynamicRegistryState state)
		=> state.Keys.Count >= _minimumTargets && CountDesiredTargets(state) == state.Keys.Count;

	/// <summary>
	/// CreateSubKey creates any missing key, and every declared value is written with its declared
	/// kind and then flushed one key at a time.
	/// </summary>
	private void ApplyGenericTargets(IReadOnlyList<MoldsDynamicResolvedKey> targets)
	{
		foreach (MoldsDynamicResolvedKey target in targets)
		{
			using RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(target.KeyPath, writable: true)
				?? throw new InvalidOperationException("Could not open HKLM\\" + target.KeyPath + ".");
			foreach (MoldsDynamicRegistryValue value in _values)
				key.SetValue(value.ValueName, Normalize(value), value.Kind);
			key.Flush();
		}
	}

	/// <summary>
	/// Every target key is opened before any value is written, so a failure to open stops the apply
	/// before any mutation. Each adapter's identity is validated again on the opened handle right
	/// before its writes.
	/// </summary>
	private void ApplyNvidiaTargets(
		IReadOnlyList<MoldsDynamicResolvedKey> targets,
		CancellationToken cancellationToken)
	{
		var openedTargets = new List<NvidiaOpenedMutationTarget>();
		try
		{
			foreach (MoldsDynamicResolvedKey target in targets)
			{
				// Cancellation is checked for each target in both phases, so a cancel can stop the
				// apply between keys.
				cancellationToken.ThrowIfCancellationRequested();
				openedTargets.Add(new NvidiaOpenedMutationTarget(target, OpenNvidiaMutationKeyForApply(target)));
			}

			foreach (NvidiaOpenedMutationTarget openedTarget in openedTargets)
			{
				cancellationToken.ThrowIfCancellationRequested();
				ValidateNvidiaAdapterTarget(openedTarget.Target, openedTarget.Key, "resolved NVIDIA adapter");
				foreach (MoldsDynamicRegistryValue value in _values)
					openedTarget.Key.SetValue(value.ValueName, Normalize(value), value.Kind);

				openedTarget.Key.Flush();
			}
		}
		finally
		{
			// Every handle opened so far is disposed even when opening, validation, writing or
			// cancellation throws.
			foreach (NvidiaOpenedMutationTarget openedTarget in openedTargets)
			{
				openedTarget.Key.Dispose();
			}
		}
	}
}
