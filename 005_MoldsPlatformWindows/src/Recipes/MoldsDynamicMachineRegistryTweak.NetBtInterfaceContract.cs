/*
 * Runs a detect, back up, apply, verify and restore cycle that sets one DWord option on each
 * existing NetBT interface key listed by a backend, and checks for concurrent change throughout.
 * Each phase reads a serialized context string and a sorted, validated key inventory, then hashes
 * both into a SHA-256 fingerprint that later phases must reproduce. Backup stores its inventory,
 * context and fingerprint in the _prepared fields, which ApplyAsync takes and clears. ApplyAsync
 * records the _applied binding and per-key _attempted ownership, which Verify and RestoreAsync
 * then check. When the context carries resource mutations, a MoldsRegistryResourceEvidence object
 * is consulted around each write and restore.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Recipes;

internal sealed partial class MoldsDynamicMachineRegistryTweak : ITweak, IMutationTargetSource,
    global::Molds.Core.Contracts.IResourceMutationEvidenceParticipant
{
    private sealed partial class NetBtInterfaceContract
    {
        /// <summary>
        /// Returns a validated inventory or throws InvalidDataException, which Failure accepts, so
        /// callers turn a bad read into a Blocked or Fail result instead of an exception.
        /// </summary>
        private MoldsNetBtInventory ReadInventory()
        {
            var inventory = backend.ReadInventory();
            // The whole read is refused rather than trimmed if any of these holds: the result or
            // its key list is null, more than 256 keys are listed, keys are listed without a root,
            // a key is null, or two paths differ only in letter case.
            if (inventory is null || inventory.Keys is null || inventory.Keys.Count > 256
                || (!inventory.RootExisted && inventory.Keys.Count != 0)
                || inventory.Keys.Any(k => k is null) || inventory.Keys.Select(k => k.KeyPath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != inventory.Keys.Count)
            {
                throw new InvalidDataException("The NetBT inventory is incomplete or ambiguous.");
            }
            // Each key is validated with the same flag that ApplyAsync uses for its handle reads.
            foreach (var key in inventory.Keys) ValidateState(key, key.KeyPath, true);
            // Sorting by ordinal path makes the serialized inventory, and so the fingerprint,
            // independent of the backend's listing order. It also fixes the order in which
            // ApplyAsync writes and RestoreAsync restores keys.
            return new MoldsNetBtInventory(inventory.RootExisted, inventory.Keys.OrderBy(k => k.KeyPath, StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// Callers compare this string before and after other reads. A change in operating system,
        /// version, architecture, elevation or the backend encoding between two calls therefore
        /// shows up as unequal strings.
        /// </summary>
        private string Context(TweakExecutionContext context)
        {
            var encoding = backend.ReadContext();
            // A blank encoding throws rather than yielding a value that could compare equal by
            // accident.
            if (string.IsNullOrWhiteSpace(encoding)) throw new InvalidDataException("The NetBT Registry context is unknown.");
            return JsonSerializer.Serialize(new
            {
                context.System.OperatingSystem,
                Version = context.System.OperatingSystemVersion.ToString(),
                context.System.Architecture,
                Elevated = context.System.IsElevated,
                Encoding = encoding,
                Hive = "not-acquired-HKLM"
            });
        }

        /// <summary>
        /// Two snapshots count as equal only when every serialized property matches, including
        /// existence flags and value kinds, not just the option number.
        /// </summary>
        private static bool Same(MoldsDynamicRegistryKeySnapshot left, MoldsDynamicRegistryKeySnapshot right)
        {
            return JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);
        }

        /// <summary>
        /// Only the first value is inspected. The key must exist, and that value must exist as a
        /// DWord equal to desiredOption; the same number stored under another kind does not count.
        /// </summary>
        private bool Desired(MoldsDynamicRegistryKeySnapshot state)
        {
            return state.KeyExisted && state.Values[0].Snapshot is { Existed: true, Kind: RegistryValueKind.DWord, Value.DWordValue: { } value }
                && value == desiredOption;
        }

        /// <summary>
        /// The with expression keeps the key's other properties but replaces the whole Values list
        /// with a single existing NetbiosOptions DWord of desiredOption. This is the state
        /// ApplyAsync expects a key to reach after its write.
        /// </summary>
        private MoldsDynamicRegistryKeySnapshot WithDesired(MoldsDynamicRegistryKeySnapshot key)
        {
            return key with { Values = [new MoldsRegistryValueState("NetbiosOptions", ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.DWord, desiredOption))] };
        }

        /// <summary>
        /// Context and serialized inventory are joined by a newline and hashed to 64 uppercase hex
        /// characters. A change in context, key set or any value snapshot changes the result, which
        /// lets Backup, ApplyAsync and skipped verification detect drift since Detect.
        /// </summary>
        private static string Fingerprint(string context, MoldsNetBtInventory inventory)
        {
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(context + "\n" + JsonSerializer.Serialize(inventory))));
        }

        /// <summary>
        /// Only the root flag and the ordered key paths are compared, not values, so a bound
        /// selection still matches after ApplyAsync has rewritten its options.
        /// </summary>
        private static bool SameSelection(MoldsNetBtInventory left, MoldsNetBtInventory right)
        {
            return left.RootExisted == right.RootExisted && left.Keys.Select(k => k.KeyPath).SequenceEqual(right.Keys.Select(k => k.KeyPath), StringComparer.Ordinal);
        }

        /// <summary>
        /// This is the exception filter for every catch below: registry failures recognized by the
        /// outer class, plus data, JSON, unsupported, format and cancellation exceptions. Any other
        /// exception is not caught and reaches the caller.
        /// </summary>
        private static bool Failure(Exception exception)
        {
            return MoldsDynamicMachineRegistryTweak.IsExpectedRegistryFailure(exception)
                || exception is InvalidDataException or JsonException or NotSupportedException or FormatException or OperationCanceledException;
        }

        public TweakDetection Detect(TweakExecutionContext context, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // The context is read on both sides of the inventory read, so a context change
                // during key listing blocks detection.
                var encoding = Context(context);
                var inventory = ReadInventory();
                if (Context(context) != encoding) return TweakDetection.Blocked("The NetBT context changed during inventory acquisition.");
                // After an Apply in this same transaction, the bound context and key-path set must
                // still hold. Values may differ from the bound originals, since the write was
                // meant to change them.
                if (_appliedOriginal is not null && _appliedTransaction == context.TransactionId && (encoding != _appliedContext || !SameSelection(inventory, _appliedOriginal)))
                {
                    return TweakDetection.Blocked("The bound NetBT selection/context changed after Apply.");
                }
                // A missing root or an empty key list leaves nothing to configure, and no
                // fingerprint is produced.
                if (!inventory.RootExisted || inventory.Keys.Count == 0) return TweakDetection.NotApplicable("No existing NetBT interface configuration leaves were acquired.");
                var fingerprint = Fingerprint(encoding, inventory);
                // Both branches run the same test, every key Desired, and return the same
                // fingerprint; IsWindowsDefaultReset only selects the wording.
                if (IsWindowsDefaultReset)
                {
                    return inventory.Keys.All(Desired) ? TweakDetection.AlreadyCompliant("Selected NetBIOS Registry options use the DHCP setting (Windows default).", fingerprint) : TweakDetection.Applicable("Resets the selected NetBIOS Registry options to the DHCP setting (Windows default); live adapters/runtime were not verified.", fingerprint);
                }
                return inventory.Keys.All(Desired) ? TweakDetection.AlreadyCompliant("Selected NetBIOS Registry options are Disabled; live adapters/runtime were not verified.", fingerprint) : TweakDetection.Applicable("Configures existing NetBIOS Registry leaves; live adapters/runtime were not verified.", fingerprint);
            }
            catch (Exception exception) when (Failure(exception))
            {
                // Expected failures, including cancellation inside the try, become Blocked with
                // the exception type name. Only the token check before the try and unexpected
                // exceptions escape Detect.
                return TweakDetection.Blocked("NetBT inventory is incomplete (" + exception.GetType().Name + ").");
            }
        }

        public BackupArtifact Backup(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
        {
            // Any earlier preparation is cleared first, so a Backup that throws leaves nothing for
            // ApplyAsync to consume.
            _prepared = null;
            _preparedTransaction = Guid.Empty;
            _preparedContext = null;
            _preparedFingerprint = null;
            token.ThrowIfCancellationRequested();
            // A nonempty transaction id and elevation are required, and no key may still be
            // recorded as attempted by an earlier Apply.
            if (context.TransactionId == Guid.Empty || !context.System.IsElevated || _attempted.Count != 0) throw new InvalidOperationException("NetBT preparation needs an elevated fresh transaction with no unresolved attempted ownership.");
            var encoding = Context(context);
            var inventory = ReadInventory();
            if (Context(context) != encoding) throw new InvalidOperationException("The NetBT context changed during backup acquisition.");
            var fingerprint = Fingerprint(encoding, inventory);
            // The fresh fingerprint must equal the one Detect returned, so neither context nor
            // keys may change between Detect and Backup.
            if (!inventory.RootExisted || inventory.Keys.Count == 0 || string.IsNullOrEmpty(detection.StateFingerprint) || fingerprint != detection.StateFingerprint) throw new InvalidOperationException("The complete NetBT selection changed after detection.");
            // The payload keeps the full key snapshots. The metadata carries the context,
            // transaction and fingerprint that ReadBackup later returns for comparison in
            // ApplyAsync and RestoreAsync.
            var artifact = new BackupArtifact { TweakId = id, SchemaVersion = 1, CapturedAtUtc = DateTimeOffset.UtcNow, PayloadJson = JsonSerializer.Serialize(new MoldsDynamicRegistryState(inventory.Keys)),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["dynamicSchema"] = "1", ["dynamicTargetSemantics"] = "netbt-interfaces", ["dynamicTargets"] = inventory.Keys.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["netBtInterfacesContract"] = "1", ["netBtInventoryComplete"] = "true", ["netBtRoot"] = Root,
                ["netBtContext"] = encoding,
                ["netBtTransaction"] = context.TransactionId.ToString("D"), ["netBtFingerprint"] = fingerprint,
                ["restore"] = "selected-existing-netbt-options-with-in-memory-attempt-ownership"
            } };
            // The four preparation fields are set only after the artifact is built, so they are
            // filled together or left all cleared.
            _prepared = inventory;
            _preparedTransaction = context.TransactionId;
            _preparedContext = encoding;
            _preparedFingerprint = fingerprint;
            return artifact;
        }

        public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
        {
            // Local copies are taken and the fields cleared before any check, so one preparation
            // serves at most one ApplyAsync call, even a blocked one.
            var prepared = _prepared; var preparedTransaction = _preparedTransaction; var environment = _preparedContext; var fingerprint = _preparedFingerprint;
            _prepared = null; _preparedTransaction = Guid.Empty; _preparedContext = null; _preparedFingerprint = null;
            token.ThrowIfCancellationRequested();
            // The preparation must belong to this transaction, and its fingerprint must match the
            // detection passed in.
            if (prepared is null || environment is null || !context.System.IsElevated || preparedTransaction == Guid.Empty || preparedTransaction != context.TransactionId || fingerprint != detection.StateFingerprint)
                return OperationResult.Blocked("NetBT Apply requires this transaction's fresh exact preparation.");
            var handles = new List<(MoldsDynamicRegistryKeySnapshot Original, IMoldsNetBtRegistryKey Handle)>();
            var completed = new HashSet<string>(StringComparer.Ordinal);
            MoldsRegistryResourceEvidence? evidence = null;
            string? uncertainPath = null;
            try
            {
                if (Context(context) != environment) return OperationResult.Blocked("NetBT context changed before fresh Apply acquisition.");
                var current = ReadInventory();
                // A fresh inventory must reproduce the prepared fingerprint under an unchanged
                // context, or nothing is opened.
                if (Context(context) != environment || Fingerprint(environment, current) != fingerprint) return OperationResult.Blocked("NetBT context/selection/material drifted before Apply.");
                if (context.ResourceMutations is { } resources)
                {
                    var originalArtifact = MoldsRegistryResourceEvidence.FindOriginal(resources, id);
                    var (original, originalEnvironment, originalTransaction, originalFingerprint) = ReadBackup(originalArtifact);
                    // The original artifact must carry the preparation's transaction, context and
                    // fingerprint, and its own inventory must hash to that fingerprint, before
                    // evidence is created from it.
                    if (originalTransaction != preparedTransaction || originalEnvironment != environment || originalFingerprint != fingerprint || Fingerprint(environment, original) != fingerprint) return OperationResult.Blocked("NetBT original is not the verified acquired child.");
                    evidence = new MoldsRegistryResourceEvidence(resources, id, originalArtifact, preparedTransaction, environment, Selection(prepared), prepared.Keys, WithDesired);
                }
                // Keys already at the desired value get no handle, no write and no attempted
                // ownership.
                foreach (var original in prepared.Keys.Where(key => !Desired(key)))
                {
                    var handle = backend.OpenExisting(original.KeyPath);
                    if (handle is null) return OperationResult.Blocked("A selected NetBT leaf disappeared before Apply.");
                    // Each handle is listed before it is checked, so the finally block disposes
                    // every opened handle on each return and exception.
                    handles.Add((original, handle));
                    var state = handle.Read(); ValidateState(state, original.KeyPath, true);
                    if (!Same(state, original)) return OperationResult.Blocked("A NetBT original changed during handle preflight.");
                }
                // The applied binding is recorded after all preflights pass but before the first
                // write. Detect, Verify and RestoreAsync therefore see it even if the writes stop
                // partway.
                _appliedOriginal = prepared;
                _appliedTransaction = preparedTransaction;
                _appliedContext = environment;
                _appliedFingerprint = fingerprint;
                foreach (var (original, handle) in handles)
                {
                    token.ThrowIfCancellationRequested();
                    var currentSelection = ReadInventory();
                    // For example, with keys A, B and C after A is written, the expected inventory
                    // holds A as WithDesired and B and C as originals. The live inventory must
                    // hash the same, so any other change stops further writes.
                    var expectedInventory = new MoldsNetBtInventory(true, prepared.Keys.Select(key => completed.Contains(key.KeyPath) ? WithDesired(key) : key).ToArray());
                    var state = handle.Read();
                    ValidateState(state, original.KeyPath, true);
                    if (Context(context) != environment || Fingerprint(environment, currentSelection) != Fingerprint(environment, expectedInventory) || !Same(state, original))
                    {
                        // The result stays Blocked while nothing has been attempted. Once a key
                        // has been written it becomes Fail, which marks the Apply as partial.
                        return _attempted.Count == 0 ? OperationResult.Blocked("NetBT drift before first write.") : OperationResult.Fail("NetBT Apply is partial because selection/material changed.");
                    }
                    if (evidence is not null)
                    {
                        // Intent is recorded and the head confirmed before the write. The
                        // inventory and handle are then read again, because they may have changed
                        // during those awaits.
                        await evidence.BeforeWriteAsync(original.KeyPath, token).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        await evidence.ConfirmHeadAsync(original.KeyPath).ConfigureAwait(false);
                        var recheckedInventory = ReadInventory();
                        state = handle.Read(); ValidateState(state, original.KeyPath, true);
                        if (Context(context) != environment || Fingerprint(environment, recheckedInventory) != Fingerprint(environment, expectedInventory) || !Same(state, original)) throw new InvalidDataException("NetBT changed during durable intent acquisition.");
                    }
                    // The path is recorded as attempted and uncertain before the write. A write
                    // that throws still leaves ownership recorded and lets the catch mark the
                    // evidence uncertain.
                    _attempted.Add(original.KeyPath);
                    uncertainPath = original.KeyPath;
                    handle.WriteOptions(desiredOption);
                    handle.Flush();
                    // Marking the path completed makes the next iteration expect this key in its
                    // desired state.
                    completed.Add(original.KeyPath);
                    if (evidence is not null)
                    {
                        // The readback uses backend.Read instead of the open handle. The observed
                        // state, context and selection are passed to the evidence.
                        var observedEnvironment = Context(context);
                        var observedState = backend.Read(original.KeyPath);
                        ValidateState(observedState, original.KeyPath, true);
                        var observedSelection = Selection(ReadInventory());
                        if (Context(context) != observedEnvironment) throw new InvalidDataException("NetBT context changed during independent readback.");
                        await evidence.AfterWriteAsync(original.KeyPath, observedState, observedEnvironment, observedSelection).ConfigureAwait(false);
                    }
                    // The path is cleared only after the write and any evidence readback have
                    // finished.
                    uncertainPath = null;
                }
                return OperationResult.Ok("Selected NetBIOS Registry options were written; live runtime is not implied.");
            }
            catch (Exception exception) when (Failure(exception))
            {
                // If a write was in progress, its path is marked uncertain in the evidence. If
                // that also fails, the result asks that both the write and the evidence be kept.
                if (evidence is not null && uncertainPath is not null)
                {
                    try { await evidence.MarkUncertainAsync(uncertainPath).ConfigureAwait(false); }
                    catch (Exception evidenceException) when (Failure(evidenceException))
                    {
                        return OperationResult.Fail("NetBT write and resource evidence remain incomplete; preserve both.");
                    }
                }
                // Blocked when no key was attempted, otherwise Fail, because some registry content
                // may already differ.
                return _attempted.Count == 0 ? OperationResult.Blocked("NetBT preflight failed (" + exception.GetType().Name + ").") : OperationResult.Fail("NetBT Apply is partial or unverified (" + exception.GetType().Name + ").");
            }
            finally { foreach (var item in handles) item.Handle.Dispose(); }
        }

        public OperationResult Verify(TweakExecutionContext context, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The Apply binding of this transaction is required. Detect then also fails on a
            // changed bound context or selection, and only AlreadyCompliant, where every key holds
            // desiredOption, passes.
            if (_appliedOriginal is null || _appliedTransaction != context.TransactionId || context.TransactionId == Guid.Empty) return OperationResult.Fail("No bound NetBT Apply selection exists.");
            var detection = Detect(context, token);
            if (detection.Applicability != Applicability.AlreadyCompliant) return OperationResult.Fail("Bound NetBT configuration/context/selection verification failed.");
            return OperationResult.Ok("Bound NetBIOS Registry configuration was independently verified; runtime was not queried.");
        }

        public OperationResult VerifySkippedCompositeApply(TweakExecutionContext context, string expectedFingerprint, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // This applies only when a preparation exists that ApplyAsync never consumed and no
            // key was attempted.
            if (_prepared is null || _preparedContext is null || _preparedFingerprint is null || _preparedTransaction == Guid.Empty
                || _preparedTransaction != context.TransactionId || _attempted.Count != 0 || string.IsNullOrEmpty(expectedFingerprint))
            {
                return OperationResult.Fail("No untouched NetBT preparation exists for this skipped Apply.");
            }
            try
            {
                // The stored preparation must still hash to its own fingerprint, and
                // expectedFingerprint must be the hash of the prepared keys projected through
                // WithDesired. Detect must then report that same projected fingerprint as
                // AlreadyCompliant.
                var desired = new MoldsNetBtInventory(_prepared.RootExisted, _prepared.Keys.Select(WithDesired).ToArray());
                if (Context(context) != _preparedContext || Fingerprint(_preparedContext, _prepared) != _preparedFingerprint || Fingerprint(_preparedContext, desired) != expectedFingerprint)
                    return OperationResult.Fail("The skipped NetBT observation differs from the prepared context/selection.");
                var detection = Detect(context, token);
                token.ThrowIfCancellationRequested();
                return detection.Applicability == Applicability.AlreadyCompliant && detection.StateFingerprint == expectedFingerprint
                    ? OperationResult.Ok("The skipped NetBT configuration was freshly verified; no write or live runtime state is implied.")
                    : OperationResult.Fail("The skipped NetBT configuration changed or could not be verified.");
            }
            catch (Exception exception) when (Failure(exception))
            {
                return OperationResult.Fail("Skipped NetBT verification is incomplete (" + exception.GetType().Name + ").");
            }
        }

        public async ValueTask<OperationResult> RestoreAsync(TweakExecutionContext context, BackupArtifact backup)
        {
            // The preparation is cleared, so no preparation made before the restore can be applied
            // after it.
            _prepared = null;
            _preparedTransaction = Guid.Empty;
            _preparedContext = null;
            _preparedFingerprint = null;
            MoldsNetBtInventory previous;
            string? environment;
            Guid transaction;
            string? appliedFingerprint;
            try
            {
                (previous, environment, transaction, appliedFingerprint) = ReadBackup(backup);
            }
            catch (Exception exception) when (Failure(exception))
            {
                return OperationResult.Blocked("NetBT backup is invalid (" + exception.GetType().Name + ").");
            }
            // Receipt holds only when the backup's context, transaction and fingerprint match the
            // in-memory Apply binding. A null backup context never gives a receipt.
            var receipt = environment is not null && transaction == _appliedTransaction && environment == _appliedContext && appliedFingerprint == _appliedFingerprint;
            try
            {
                if (environment is not null && Context(context) != environment) return OperationResult.Blocked("NetBT restore context differs from the acquired backup.");
            }
            catch (Exception exception) when (Failure(exception)) { return OperationResult.Blocked("NetBT restore context is unreadable (" + exception.GetType().Name + ")."); }
            // The selection from the backup is compared by string equality with later readings
            // when evidence is used.
            var selection = Selection(previous);
            MoldsRegistryResourceEvidence? evidence = null;
            if (context.ResourceMutations is { } resources)
            {
                try { evidence = new MoldsRegistryResourceEvidence(resources, id, backup, transaction, environment, selection, previous.Keys, WithDesired); }
                catch (Exception exception) when (Failure(exception)) { return OperationResult.Blocked("NetBT child original does not bind to the verified parent."); }
            }
            var failures = 0; var writes = 0;
            var allOriginal = true;
            // Keys are handled in reverse ordinal path order, the opposite of the Apply order.
            foreach (var original in previous.Keys.Reverse())
            {
                try
                {
                    var current = backend.Read(original.KeyPath);
                    ValidateState(current, original.KeyPath, false);
                    // A key already equal to its original is skipped and is not a failure.
                    if (Same(current, original)) continue;
                    // With evidence, the evidence object decides eligibility from the current
                    // state, context and selection. Without evidence, both the receipt and
                    // in-memory attempted ownership of this path are required.
                    var eligible = evidence is not null
                        ? await evidence.CanRestoreAsync(original.KeyPath, current, Context(context), Selection(ReadInventory())).ConfigureAwait(false)
                        : receipt && _attempted.Contains(original.KeyPath);
                    // Only a key that now holds the desired option is rewritten. Any other value
                    // is left alone and counted as a failure without a write.
                    if (!context.System.IsElevated || !eligible || !Desired(current)) { failures++; continue; }
                    using var handle = backend.OpenExisting(original.KeyPath);
                    if (handle is null) { failures++; continue; }
                    var state = handle.Read(); ValidateState(state, original.KeyPath, true);
                    if (Same(state, original)) continue;
                    // If the key left the desired value after opening, or the context changed,
                    // ownership of the path is dropped from memory and from the evidence, and the
                    // key counts as a failure.
                    if (Context(context) != environment || !Desired(state))
                    {
                        _attempted.Remove(original.KeyPath);
                        if (evidence is not null) await evidence.InvalidateLatestKnownOwnerAsync(original.KeyPath).ConfigureAwait(false);
                        failures++; continue;
                    }
                    if (evidence is not null)
                    {
                        // After the restore intent is recorded, the selection, context and handle
                        // state are checked again. The head is confirmed once more just before the
                        // write.
                        await evidence.BeforeRestoreAsync(original.KeyPath).ConfigureAwait(false);
                        await evidence.ConfirmHeadAsync(original.KeyPath).ConfigureAwait(false);
                        var selected = Selection(ReadInventory());
                        state = handle.Read();
                        ValidateState(state, original.KeyPath, true);
                        if (Same(state, original)) continue;
                        if (Context(context) != environment || selected != selection || !Desired(state))
                        {
                            _attempted.Remove(original.KeyPath);
                            await evidence.InvalidateLatestKnownOwnerAsync(original.KeyPath).ConfigureAwait(false);
                            failures++; continue;
                        }
                        await evidence.ConfirmHeadAsync(original.KeyPath).ConfigureAwait(false);
                    }
                    // The write is counted before it happens, so a write that throws still makes
                    // the final result Fail rather than Blocked.
                    writes++;
                    // Only the first value's original snapshot is written back.
                    handle.RestoreOptions(original.Values[0].Snapshot!);
                    handle.Flush();
                }
                catch (Exception exception) when (Failure(exception)) { failures++; }
            }
            // A second pass compares every key, including skipped ones, with its original. A
            // mismatch or failed read clears allOriginal.
            var verifiedOriginals = new Dictionary<string, MoldsDynamicRegistryKeySnapshot>(StringComparer.Ordinal);
            foreach (var expected in previous.Keys)
            {
                try
                {
                    var state = backend.Read(expected.KeyPath); ValidateState(state, expected.KeyPath, false);
                    if (!Same(state, expected)) { failures++; allOriginal = false; continue; }
                    verifiedOriginals.Add(expected.KeyPath, state);
                }
                catch (Exception exception) when (Failure(exception)) { failures++; allOriginal = false; }
            }
            var finalContextMatches = false;
            try
            {
                // When evidence is used, the selection must also match. A null backup context
                // leaves this false without adding a failure.
                finalContextMatches = environment is not null && Context(context) == environment && (evidence is null || Selection(ReadInventory()) == selection && Context(context) == environment);
                if (environment is not null && !finalContextMatches) failures++;
            }
            catch (Exception exception) when (Failure(exception)) { failures++; }
            // Verified originals are reported to the evidence and released only when the final
            // context matches. A failed report leaves that path unreleased and counts a failure.
            var released = new List<string>();
            if (finalContextMatches)
            {
                foreach (var observed in verifiedOriginals)
                {
                    try
                    {
                        if (evidence is not null)
                            await evidence.ObserveOriginalAsync(observed.Key, observed.Value, environment!, selection).ConfigureAwait(false);
                        released.Add(observed.Key);
                    }
                    catch (Exception exception) when (Failure(exception)) { failures++; }
                }
            }
            // In-memory ownership is dropped only for released paths. The Apply binding is cleared
            // only when every key was verified original and no attempted path remains.
            if (receipt && finalContextMatches)
            {
                foreach (var path in released) _attempted.Remove(path);
                if (allOriginal && _attempted.Count == 0)
                {
                    _appliedOriginal = null;
                    _appliedTransaction = Guid.Empty;
                    _appliedContext = null;
                    _appliedFingerprint = null;
                }
            }
            // For example, one externally changed key gives failures 1 and writes 0, so the result
            // is Blocked; with one write made it is Fail. Zero failures gives Ok even when writes
            // were made.
            return failures == 0 ? OperationResult.Ok("Selected original NetBT Registry contents were independently verified; runtime and metadata are outside recovery.") : writes == 0 ? OperationResult.Blocked("NetBT originals remain unverified, external or unowned; no recovery write was made.") : OperationResult.Fail("NetBT recovery attempted writes but remains incomplete or unverified.");
        }
    }
}
