/*
 * Drives one service-startup change through detect, backup, apply and verify over a fixed set of
 * declared registry service keys, each holding only a Start DWord. Detect fingerprints the service
 * context together with the full key inventory. Backup must reproduce that fingerprint, then
 * stores a one-shot preparation in instance fields. ApplyAsync consumes that preparation and
 * rechecks each key before writing it; when resource mutation evidence is supplied, it records
 * durable intent and an independent readback around each write. Apply binds its transaction,
 * context and inventory for Verify, and paths it began writing stay in _attempted, which blocks a
 * new Backup or Apply.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Microsoft.Win32;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

internal sealed partial class MoldsDynamicMachineRegistryTweak : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
{
    private sealed partial class ServiceStartupContract
    {
        /// <summary>
        /// Hashes the context string and the JSON of the whole inventory, absent keys included,
        /// into uppercase hex. A change in the context, in any key's existence or in any Start
        /// snapshot gives a different fingerprint, which is how Backup, Apply and the skipped-apply
        /// check detect drift since Detect.
        /// </summary>
        private static string Fingerprint(string context, MoldsDynamicRegistryState inventory) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context + "\n" + JsonSerializer.Serialize(inventory))));
        /// <summary>
        /// Equality is an ordinal comparison of the JSON form, so every serialized field must
        /// match, not just Start.
        /// </summary>
        private static bool Same(MoldsDynamicRegistryKeySnapshot left, MoldsDynamicRegistryKeySnapshot right) => string.Equals(JsonSerializer.Serialize(left), JsonSerializer.Serialize(right), StringComparison.Ordinal);
        /// <summary>
        /// Captures only which declared paths exist, without values, so Apply can notice a key
        /// appearing or vanishing elsewhere in the set while it writes one key.
        /// </summary>
        private static string Selection(MoldsDynamicRegistryState inventory) => JsonSerializer.Serialize(inventory.Keys.Select(key => new { key.KeyPath, key.KeyExisted }).ToArray());
        /// <summary>
        /// Projects the state a key should have after Apply: the key is present, with a single
        /// existing Start DWord of DesiredStart for that path. The two trailing fields are null, as
        /// ValidateState requires. Used for reset writes, for evidence and for the expected
        /// skipped-apply fingerprint.
        /// </summary>
        private MoldsDynamicRegistryKeySnapshot WithDesired(MoldsDynamicRegistryKeySnapshot original) => new(original.KeyPath, true, [new MoldsRegistryValueState("Start", ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.DWord, DesiredStart(original.KeyPath)))], null, null);
        /// <summary>
        /// Single() throws unless exactly one value is present; a missing Start, a non-DWord kind
        /// or a different number all count as not desired.
        /// </summary>
        private bool Desired(MoldsDynamicRegistryKeySnapshot state) => state.KeyExisted && state.Values.Single().Snapshot is { Existed: true, Kind: RegistryValueKind.DWord, Value.DWordValue: { } start } && start == DesiredStart(state.KeyPath);
        /// <summary>
        /// Only used in messages; any _desiredStart other than 3 is labelled Disabled.
        /// </summary>
        private string DesiredLabel => _resetDefaults is not null ? "the Windows default" : _desiredStart == 3 ? "Manual" : "Disabled";
        /// <summary>
        /// Reads the first value's DWord: 3 gives Manual, an unlisted number such as 0 gives "Start
        /// 0", and a missing value gives unknown.
        /// </summary>
        private static string StartLabel(MoldsDynamicRegistryKeySnapshot key) => key.Values[0].Snapshot.Value?.DWordValue switch { 2 => "Automatic", 3 => "Manual", 4 => "Disabled", var start when start is not null => "Start " + start.Value, _ => "unknown" };
        /// <summary>
        /// Rejects any observed key that is not exactly the expected shape: it must have the same
        /// path ordinally, no adapter or owned-value data, and exactly one value named Start with a
        /// snapshot. The snapshot is then checked by the value store, and an absent key reporting
        /// an existing Start is treated as contradictory.
        /// </summary>
        private static void ValidateState(MoldsDynamicRegistryKeySnapshot state, string path)
        {
            if (state is null || !string.Equals(state.KeyPath, path, StringComparison.Ordinal) || state.NvidiaAdapter is not null || state.OwnedAppliedValues is not null || state.Values is not { Count: 1 } values || values[0] is null || values[0].ValueName != "Start" || values[0].Snapshot is null) throw new InvalidDataException("Service state identity/selection is ambiguous.");
            ExactRegistryValueStore.ValidateSnapshot(values[0].Snapshot!);
            if (!state.KeyExisted && values[0].Snapshot!.Existed) throw new InvalidDataException("An absent service key cannot contain Start.");
        }
        /// <summary>
        /// Runs up to three attempts, sleeping 50 ms and then 100 ms, but retries only when
        /// DetectOnce reports an inconsistent read. The third attempt's result is returned as is,
        /// and exceptions not accepted by ServiceFailure propagate.
        /// </summary>
        public TweakDetection Detect(TweakExecutionContext context, CancellationToken token) { for (var attempt = 1; ; attempt++) { var detection = DetectOnce(context, token, out var inconsistent); if (!inconsistent || attempt == 3) return detection; Thread.Sleep(50 * attempt); } }
        private TweakDetection DetectOnce(TweakExecutionContext context, CancellationToken token, out bool inconsistent)
        {
            inconsistent = false; token.ThrowIfCancellationRequested();
            try
            {
                // inconsistent is true only while ReadInventory runs, so only an inventory read
                // failure can request a retry, and the catch narrows that to InvalidDataException.
                // A context change between the two context reads is blocked without retry.
                var before = Context(context); inconsistent = true; var inventory = ReadInventory(); inconsistent = false;
                if (Context(context) != before) return TweakDetection.Blocked("The service context changed during inventory acquisition.");
                var existing = inventory.Keys.Where(key => key.KeyExisted).ToArray();
                // When no declared key exists, the tweak is not applicable; the NVIDIA message is
                // used only when this tweak's id belongs to one of those bundles.
                if (existing.Length == 0) return TweakDetection.NotApplicable(ServiceStartupBundleDefinitions.NvidiaDriverServices.Any(bundle => bundle.Id == _id) ? "Not installed: this NVIDIA driver service is not registered on this PC, so there is nothing to change." : "No declared service is installed: absent services and residual Registry keys without a registered service are not changed.");
                // Every existing key must carry an existing DWord Start between 0 and 4 inclusive;
                // anything else blocks rather than being guessed at.
                if (existing.Any(key => key.Values[0].Snapshot is not { Existed: true, Kind: RegistryValueKind.DWord, Value.DWordValue: >= 0 and <= 4 })) return TweakDetection.Blocked("A declared service has an unknown startup representation.");
                // Uses the context captured before the inventory, already shown equal to the later
                // read.
                var fingerprint = Fingerprint(before, inventory);
                // Compliance is judged only on existing keys; absent keys are left alone and only
                // influence the fingerprint.
                return existing.All(Desired) ? TweakDetection.AlreadyCompliant("Declared service startup values are " + DesiredLabel + "; runtime was not queried.", fingerprint) : TweakDetection.Applicable("Configures existing declared service startup values; runtime was not queried.", fingerprint);
            }
            catch (Exception ex) when (ServiceFailure(ex)) { inconsistent &= ex is InvalidDataException; return TweakDetection.Blocked("Service startup inventory is incomplete (" + ex.GetType().Name + ").")
                ; }
        }
        public BackupArtifact Backup(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
        {
            // Clears any earlier preparation first, so a throw anywhere below leaves nothing for
            // Apply to consume.
            _preparedTransaction = Guid.Empty; _prepared = null; _preparedFingerprint = null; _preparedBackupIdentity = null; token.ThrowIfCancellationRequested();
            // While any path from an earlier Apply remains in _attempted, a new backup is refused,
            // because re-reading would capture already modified values as originals.
            if (_attempted.Count != 0) throw new InvalidOperationException("Unresolved service attempts retain their acquired originals; recapture is not recovery.");
            if (context.TransactionId == Guid.Empty) throw new InvalidOperationException("A fresh transaction identity is required.");
            var ctx = Context(context); var inventory = ReadInventory(); if (Context(context) != ctx) throw new InvalidOperationException("The service context changed during backup acquisition.");
            // The backup is only valid for the exact context and inventory that Detect saw; an
            // empty detection fingerprint is refused too.
            var fingerprint = Fingerprint(ctx, inventory); if (string.IsNullOrEmpty(detection.StateFingerprint) || detection.StateFingerprint != fingerprint) throw new InvalidOperationException("The service inventory changed after detection.");
            var existing = inventory.Keys.Where(key => key.KeyExisted).ToArray();
            if (existing.Length == 0 || existing.Any(key => key.Values[0].Snapshot is not { Existed: true, Kind: RegistryValueKind.DWord, Value.DWordValue: >= 0 and <= 4 })) throw new InvalidOperationException("The service startup selection is not authoritative.");
            // Records the context, the origin transaction, and the declared and absent paths so a
            // later restore can compare each target. Only existing keys are counted and stored in
            // the payload.
            var metadata = new Dictionary<string, string>(StringComparer.Ordinal) { ["dynamicSchema"] = "1", ["dynamicTargetSemantics"] = "generic", ["dynamicTargets"] = existing.Length.ToString(CultureInfo.InvariantCulture), ["serviceStartupContract"] = "1", ["serviceContext"] = ctx, ["serviceOriginTransaction"] = context.TransactionId.ToString("D"), ["serviceDeclaredPaths"] = JsonSerializer.Serialize(_paths), ["serviceAbsentPaths"] = JsonSerializer.Serialize(inventory.Keys.Where(key => !key.KeyExisted).Select(key => key.KeyPath)), ["serviceInventoryComplete"] = "true", ["restore"] = "existing-declared-service-start-with-per-target-compare" };
            // For reset tweaks, adds a receipt listing each key's last path segment with its
            // current start label; for example, a key ending in \Svc with Start 3 becomes "Svc
            // Manual". Dictionary.Add throws if a receipt key duplicates one above.
            if (_resetDefaults is not null) foreach (var item in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                WindowsDefaultResetTransport.ServiceStartup,
                string.Join(", ", existing.Select(key => key.KeyPath[(key.KeyPath.LastIndexOf('\\') + 1)..] + " " + StartLabel(key)))))
                metadata.Add(item.Key, item.Value);
            var backup = new BackupArtifact { TweakId = _id, SchemaVersion = 1, CapturedAtUtc = DateTimeOffset.UtcNow, PayloadJson = JsonSerializer.Serialize(new MoldsDynamicRegistryState(existing)), Metadata = metadata };
            // Preparation fields are set only after the last cancellation check, binding this
            // backup to its transaction, full inventory, fingerprint and backup identity for the
            // next Apply.
            token.ThrowIfCancellationRequested(); _preparedTransaction = context.TransactionId; _prepared = inventory; _preparedFingerprint = fingerprint; _preparedBackupIdentity = BackupIdentity(backup); return backup;
        }
        public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
        {
            // Takes the preparation and clears it at once, so each Backup allows at most one Apply
            // attempt, even if that attempt is blocked.
            var prepared = _prepared; var fingerprint = _preparedFingerprint; var preparedTransaction = _preparedTransaction; var preparedBackupIdentity = _preparedBackupIdentity;
            _prepared = null; _preparedFingerprint = null; _preparedTransaction = Guid.Empty; _preparedBackupIdentity = null; token.ThrowIfCancellationRequested();
            // Apply needs the preparation from this transaction's Backup, no outstanding attempts,
            // and a detection fingerprint equal to the one Backup verified.
            if (prepared is null || preparedBackupIdentity is null || _attempted.Count != 0 || preparedTransaction == Guid.Empty || preparedTransaction != context.TransactionId || fingerprint != detection.StateFingerprint) return OperationResult.Blocked("Service Apply requires the current transaction's fresh exact backup.");
            // attempted counts writes that have begun; uncertainPath holds the path whose write
            // began but whose readback is not yet recorded.
            var handles = new List<(MoldsDynamicRegistryKeySnapshot Original, IMoldsServiceRegistryKey Handle)>(); var attempted = 0; MoldsRegistryResourceEvidence? evidence = null; string? uncertainPath = null;
            try
            {
                // A fresh read must still hash to the prepared fingerprint; otherwise nothing is
                // written.
                var environment = Context(context); if (Fingerprint(environment, ReadInventory()) != fingerprint) return OperationResult.Blocked("Service selection/context/startup drifted before Apply.");
                // With resource mutations present, the stored original for this id must be the
                // same backup that Backup produced, taken in the current context under the same
                // transaction. The evidence then receives the selection, the existing originals
                // and WithDesired as the expected result.
                if (context.ResourceMutations is { } mutations)
                { var origin = MoldsRegistryResourceEvidence.FindOriginal(mutations, _id); var identity = ReadBackup(origin).Environment; if (BackupIdentity(origin) != preparedBackupIdentity || identity != environment || !Guid.TryParseExact(origin.Metadata.GetValueOrDefault("serviceOriginTransaction"), "D", out var ownerTransaction) || ownerTransaction != preparedTransaction) return OperationResult.Blocked("Service original is not the verified acquired child."); evidence = new(mutations, _id, origin, ownerTransaction, environment, Selection(prepared), prepared.Keys.Where(key => key.KeyExisted).ToArray(), WithDesired); }
                // Preflight opens every key that still needs a change and compares it to its
                // original before any write, so a vanished or changed key blocks the whole Apply
                // with nothing written. Handles are listed before reading, so the finally disposes
                // them even if validation throws.
                foreach (var original in prepared.Keys.Where(key => key.KeyExisted && !Desired(key)))
                {
                    var handle = _backend.OpenExisting(original.KeyPath); if (handle is null) return OperationResult.Blocked("A selected service disappeared before Apply."); handles.Add((original, handle));
                    var observed = handle.Read(); ValidateState(observed, original.KeyPath); if (!Same(observed, original)) return OperationResult.Blocked("A selected service changed during Apply preflight.");
                }
                // The binding for Verify is recorded before the first write and is not undone on
                // failure, so Verify can still check a partial Apply.
                _appliedTransaction = preparedTransaction; _appliedContext = environment; _appliedInventory = prepared; _appliedBackupIdentity = preparedBackupIdentity;
                foreach (var (original, handle) in handles)
                {
                    token.ThrowIfCancellationRequested(); var current = handle.Read(); ValidateState(current, original.KeyPath);
                    // The same drift returns Blocked before any write but Fail once a write has
                    // been attempted, since earlier keys may already be changed.
                    if (Context(context) != environment || !Same(current, original)) return attempted == 0 ? OperationResult.Blocked("Service drift before the first write.") : OperationResult.Fail("Service drift after a partial Apply; recovery is required.");
                    if (evidence is not null)
                    {
                        // Intent is recorded and confirmed before the write, then the whole
                        // selection, the key and the context are re-read so that a change during
                        // that wait stops the write. uncertainPath is still null here, so such a
                        // throw marks nothing uncertain.
                        await evidence.BeforeWriteAsync(original.KeyPath, token).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested(); await evidence.ConfirmHeadAsync(original.KeyPath).ConfigureAwait(false);
                        var observedSelection = Selection(ReadInventory()); var observedChild = handle.Read(); ValidateState(observedChild, original.KeyPath);
                        if (Context(context) != environment || observedSelection != Selection(prepared) || !Same(observedChild, original)) throw new InvalidDataException("Service changed during durable intent acquisition.");
                    }
                    // The path is registered as attempted and uncertain before writing, so any
                    // failure from here on counts as partial; this method never removes entries
                    // from _attempted.
                    _attempted.Add(original.KeyPath); attempted++; uncertainPath = original.KeyPath; if (_resetDefaults is null)
                        handle.WriteStart(_desiredStart, token);
                    else
                    {
                        token.ThrowIfCancellationRequested();
                        // Reset mode writes the full snapshot from WithDesired, that is
                        // DesiredStart for this path, instead of the single _desiredStart value.
                        handle.RestoreStart(WithDesired(original).Values[0].Snapshot);
                    }
                    handle.Flush();
                    if (evidence is not null)
                    {
                        // Readback goes through the backend rather than the open handle, with the
                        // context read before and after, so the evidence records state observed
                        // apart from the writing handle.
                        var afterContext = Context(context);
                        var afterChild = _backend.Read(original.KeyPath);
                        ValidateState(afterChild, original.KeyPath);
                        var afterSelection = Selection(ReadInventory());
                        if (Context(context) != afterContext) throw new InvalidDataException("Service context changed during independent readback.");
                        await evidence.AfterWriteAsync(original.KeyPath, afterChild, afterContext, afterSelection).ConfigureAwait(false);
                    }
                    // The path stops being uncertain only after its readback has been recorded.
                    uncertainPath = null;
                }
                return OperationResult.Ok(_resetDefaults is null ? "Declared service startup values were written; runtime state is not implied." : "Declared service startup values were reset to the Windows default; runtime state is not implied.");
            }
            catch (Exception exception) when (ServiceFailure(exception))
            {
                // An unfinished write is marked uncertain in the evidence; if that marker also
                // fails, both the write and the evidence are reported incomplete.
                if (evidence is not null && uncertainPath is not null)
                    try { await evidence.MarkUncertainAsync(uncertainPath).ConfigureAwait(false); }
                    catch (Exception marker) when (ServiceFailure(marker)) { return OperationResult.Fail("Service write and resource evidence remain incomplete; preserve both."); }
                return attempted == 0 ? OperationResult.Blocked("Service Apply preflight failed (" + exception.GetType().Name + ").") : OperationResult.Fail("Service Apply is partial or unverified (" + exception.GetType().Name + ").");
            }
            finally { foreach (var (_, handle) in handles) handle.Dispose(); }
        }
        /// <summary>
        /// Checks the current state against the inventory bound by Apply. The context must match,
        /// each declared key must keep the presence it had, and each present key must hold its
        /// desired Start, including keys that needed no write. Keys are paired by position with the
        /// bound inventory.
        /// </summary>
        public OperationResult Verify(TweakExecutionContext context, CancellationToken token)
        { token.ThrowIfCancellationRequested(); if (_appliedInventory is null || _appliedTransaction != context.TransactionId || context.TransactionId == Guid.Empty) return OperationResult.Fail("No bound service Apply selection exists for verification."); try { var current = ReadInventory(); return Context(context) == _appliedContext && current.Keys.Zip(_appliedInventory.Keys).All(pair => pair.First.KeyExisted == pair.Second.KeyExisted && (!pair.Second.KeyExisted || Desired(pair.First))) ? OperationResult.Ok("Every selected Start value and declared key presence was verified; runtime was not queried.") : OperationResult.Fail("Service selection/context/startup verification failed."); } catch (Exception exception) when (ServiceFailure(exception)) { return OperationResult.Fail("Service verification is incomplete (" + exception.GetType().Name + ").") ; } }
        /// <summary>
        /// Confirms, for a composite Apply that skipped this part, that the untouched preparation
        /// now reads as compliant. The current context must still hash the prepared inventory to
        /// the prepared fingerprint, and expectedFingerprint must equal the hash of that inventory
        /// with every existing key replaced by WithDesired. For example, key A prepared with Start
        /// 2 and key B absent give [A with desired Start, B absent]. A fresh Detect must then
        /// report AlreadyCompliant with that fingerprint; the preparation itself is left in place.
        /// </summary>
        public OperationResult VerifySkippedCompositeApply(TweakExecutionContext context, string expectedFingerprint, CancellationToken token)
        { token.ThrowIfCancellationRequested(); if (_prepared is null || _preparedBackupIdentity is null || _preparedFingerprint is null || _preparedTransaction == Guid.Empty || _preparedTransaction != context.TransactionId || _attempted.Count != 0 || string.IsNullOrEmpty(expectedFingerprint)) return OperationResult.Fail("No untouched service preparation exists for this skipped Apply."); try { var environment = Context(context); var desiredState = new MoldsDynamicRegistryState(_prepared.Keys.Select(key => key.KeyExisted ? WithDesired(key) : key).ToArray()); if (Fingerprint(environment, _prepared) != _preparedFingerprint || Fingerprint(environment, desiredState) != expectedFingerprint) return OperationResult.Fail("The skipped service observation differs from the prepared context/selection."); var detected = Detect(context, token); token.ThrowIfCancellationRequested(); return detected.Applicability == Applicability.AlreadyCompliant && detected.StateFingerprint == expectedFingerprint ? OperationResult.Ok("The skipped service configuration was freshly verified; no service write or runtime state is implied.") : OperationResult.Fail("The skipped service configuration changed or could not be verified."); } catch (Exception exception) when (ServiceFailure(exception)) { return OperationResult.Fail("Skipped service verification is incomplete (" + exception.GetType().Name + ").") ; } }
    }
}
