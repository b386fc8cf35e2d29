/*
 * Applies and restores one fixed family of three HKLM registry values through shared transaction
 * and restore engines, with the family chosen in the constructor. Each public operation first
 * checks the participant, then takes the shared operation gate and rebuilds the saved history from
 * both report stores. It refuses unless that history is complete and no other saved action owns
 * the same targets, and only then marks the barrier as crossed and runs the engine. Each resulting
 * report is serialized, saved, reloaded and compared as JSON to confirm it persisted, and an apply
 * whose receipt cannot be confirmed is restored at once. Failures become outcome records, except
 * cancellation before the barrier, which is rethrown.
 */
using System.Linq;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Recovery;

namespace Molds.Application.Networking;

internal sealed class StoredRegistryConfigurationTransactions
{
    private readonly StoredRegistryConfigurationFamily _family;
    private readonly IReadOnlyCollection<MutationTarget> _targets;
    private readonly TweakTransactionEngine _transactions;
    private readonly TweakRestoreEngine _restores;
    private readonly ITransactionReportStore _transactionReports;
    private readonly IRestoreReportStore _restoreReports;
    private readonly IGeneralSafeActionOperationGate _operationGate;
    /// <summary>
    /// Private list of the constructor's catalog entries, so later changes to the caller's
    /// collection do not alter owner lookup in DescribeOwners.
    /// </summary>
    private readonly IReadOnlyList<ITweak> _catalog;
    /// <summary>
    /// Builds history snapshots from the copied transaction and restore scans in LoadHistoryAsync.
    /// </summary>
    private readonly GeneralSafeActionHistoryPlanner _history = new();

    /// <summary>
    /// The tweak id this instance serves: it must match the participant, the backup's TweakId,
    /// history records and the evidence writer id.
    /// </summary>
    private string Id => _family == StoredRegistryConfigurationFamily.SmbClientCache
        ? "network.smb-client-stored-cache-capacity"
        : "network.qos-network-control-stored-mappings";
    private string Label => _family == StoredRegistryConfigurationFamily.SmbClientCache
        ? "SMB"
        : "Network Control QoS";
    private string IncompleteHistory => "The complete saved history could not be confirmed. No " + Label
        + " transaction was started.";
    private string InvalidParticipant => "An exact " + Label
        + " stored configuration participant with Registry64 and durable resource evidence is required.";
    private string UnknownTargets => "The targets owned by saved actions could not be confirmed. No " + Label
        + " transaction was started.";
    private string SharedOwner => "Another saved action owns an " + Label
        + " configuration target. Restore that action first.";
    private string InvalidRestore => "The selected " + Label
        + " backup is not the current restorable saved transaction.";

    /// <summary>
    /// Each family maps to exactly three HKLM registry values, and IsParticipant expects exactly
    /// that count. An undefined family value throws ArgumentOutOfRangeException.
    /// </summary>
    private static IReadOnlyCollection<MutationTarget> TargetsFor(StoredRegistryConfigurationFamily family)
    {
        MutationTarget[] targets = family switch
        {
            StoredRegistryConfigurationFamily.SmbClientCache => [
                MutationTarget.RegistryValue("HKLM", @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters",
                    "FileInfoCacheEntriesMax"),
                MutationTarget.RegistryValue("HKLM", @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters",
                    "DirectoryCacheEntriesMax"),
                MutationTarget.RegistryValue("HKLM", @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters",
                    "FileNotFoundCacheEntriesMax")],
            StoredRegistryConfigurationFamily.NetworkControlQos => [
                MutationTarget.RegistryValue("HKLM",
                    @"SOFTWARE\Policies\Microsoft\Windows\Psched\DiffservByteMappingConforming",
                    "ServiceTypeNetworkControl"),
                MutationTarget.RegistryValue("HKLM",
                    @"SOFTWARE\Policies\Microsoft\Windows\Psched\DiffservByteMappingNonConforming",
                    "ServiceTypeNetworkControl"),
                MutationTarget.RegistryValue("HKLM",
                    @"SOFTWARE\Policies\Microsoft\Windows\Psched\UserPriorityMapping",
                    "ServiceTypeNetworkControl")],
            _ => throw new ArgumentOutOfRangeException(nameof(family))
        };
        // The array is wrapped read-only so the target set stays fixed after construction.
        return Array.AsReadOnly(targets);
    }

    internal StoredRegistryConfigurationTransactions(
        StoredRegistryConfigurationFamily family,
        TweakTransactionEngine transactions,
        TweakRestoreEngine restores,
        ITransactionReportStore transactionReports,
        IRestoreReportStore restoreReports,
        IGeneralSafeActionOperationGate operationGate,
        IReadOnlyCollection<ITweak> catalog)
    {
        // Runs before the null checks, so an invalid family throws ArgumentOutOfRangeException
        // even when other arguments are also null.
        _targets = TargetsFor(family);
        _family = family;
        _transactions = transactions ?? throw new ArgumentNullException(nameof(transactions));
        _restores = restores ?? throw new ArgumentNullException(nameof(restores));
        _transactionReports = transactionReports ?? throw new ArgumentNullException(nameof(transactionReports));
        _restoreReports = restoreReports ?? throw new ArgumentNullException(nameof(restoreReports));
        _operationGate = operationGate ?? throw new ArgumentNullException(nameof(operationGate));
        ArgumentNullException.ThrowIfNull(catalog);
        // Null entries are copied as they are and are only rejected later, when DescribeOwners
        // builds its lookup.
        var list = new List<ITweak>();
        foreach (ITweak value in catalog)
        {
            list.Add(value);
        }
        _catalog = list.AsReadOnly();
    }

    /// <summary>
    /// Returns a refusal with EntryState NotEntered for any check that fails before the engine
    /// runs. After the engine runs, the outcome carries the frozen report, whether its receipt was
    /// confirmed, and any immediate restore with its own persistence flag.
    /// </summary>
    public async ValueTask<StoredRegistryConfigurationApplyOutcome> ApplyAsync(ITweak participant, SystemProfile system,
        ExecutionOptions options, CancellationToken token)
    {
        StoredRegistryConfigurationApplyOutcome? outcome = null;
        bool barrierEntered = false;
        try
        {
            token.ThrowIfCancellationRequested();
            // Cheap check before waiting on the gate, so invalid input is refused without
            // contending for the shared lease.
            if (system is null || options is null || options.Mode != ExecutionMode.Apply ||
                !IsParticipant(participant, system))
                return RefusedApply(InvalidParticipant);

            // The properties are copied into a new ordinal dictionary, so the engine sees a
            // snapshot that later edits to the caller's dictionary cannot change.
            ExecutionOptions guarded = options with
            {
                Properties = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
                    new Dictionary<string, string>(options.Properties, StringComparer.Ordinal))
            };
            // The lease is held until the method exits. If disposing it throws, the outer handler
            // reports that lease release could not be confirmed.
            await using var _ = await _operationGate.AcquireAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Checked again under the gate, so the declaration that passes is the one evaluated
            // while the lease is held.
            if (!IsParticipant(participant, system)) return RefusedApply(InvalidParticipant);
            GeneralSafeActionHistorySnapshot history = await LoadHistoryAsync(token).ConfigureAwait(false);
            if (!history.IsAuthorityComplete)
            {
                // Unresolved resource evidence gives the more specific review refusal even when
                // the history itself is incomplete.
                if (await HasPendingEvidenceForReviewAsync(token).ConfigureAwait(false))
                    return PendingAttemptRefusal();
                return RefusedApply(IncompleteHistory);
            }

            ResourceMutationEvidenceView evidence = await _transactions.LoadResourceEvidenceForReviewAsync(token)
                .ConfigureAwait(false);
            // An attempt whose latest resource state is not RestoreVerified, OriginalVerified or
            // OwnershipRetired blocks a new apply even when the history looks complete.
            if (HasPendingStoredConfiguration(evidence))
                return PendingAttemptRefusal();
            // Any record of this id in RecoveryRequired blocks the request and flags that a prior
            // recovery needs review.
            if (history.Records.Any(record => record.Result.TweakId == Id &&
                    record.State == GeneralSafeActionHistoryState.RecoveryRequired))
            {
                return RefusedApply("A saved action still requires recovery. Resolve it before another " + Label + " request.")
                    with { PriorRecoveryReviewRequired = true };
            }
            // Only one restorable saved apply per family may exist at a time; the earlier one must
            // be restored first.
            if (history.Records.Any(record => record.Result.TweakId == Id && record.CanRestore))
                return RefusedApply("A saved " + Label + " request still owns configuration. Restore it before submitting another request.");

            IReadOnlyList<MutationTargetOwner> owners;
            try { owners = DescribeOwners(history.Records, system); }
            catch (Exception)
            {
                // A failure caused by cancellation is rethrown here, and the filter below lets it
                // escape because the barrier is not yet crossed. Any other failure becomes the
                // UnknownTargets refusal.
                token.ThrowIfCancellationRequested();
                return RefusedApply(UnknownTargets);
            }
            if (GeneralSafeActionTargetOwnershipPolicy.FindApplyConflicts(Id, _targets, owners).Count != 0)
                return RefusedApply(SharedOwner);
            // Last cancellation point before the barrier. From here on, cancellation inside the
            // engine ends as a CompletionUnknown outcome instead of an exception.
            token.ThrowIfCancellationRequested();
            barrierEntered = true;
            IReadOnlyCollection<ITweak> owned = [participant];
            TransactionReport report = await _transactions.ExecuteAsync(owned, system, guarded, token)
                .ConfigureAwait(false);
            // The report is serialized once. That string is the reference for the receipt
            // comparison, and frozen is a copy detached from the engine's instance.
            string expected = JsonSerializer.Serialize(report);
            TransactionReport frozen = FromJson<TransactionReport>(expected);
            outcome = new StoredRegistryConfigurationApplyOutcome(frozen, false, null, false, null);

            try
            {
                // CancellationToken.None keeps the save and reload from being abandoned after the
                // system was already changed. A separate copy is saved so the store cannot alter
                // frozen.
                await _transactionReports.SaveAsync(FromJson<TransactionReport>(expected), CancellationToken.None)
                    .ConfigureAwait(false);
                TransactionReport saved = await _transactionReports.LoadAsync(frozen.TransactionId, CancellationToken.None)
                    .ConfigureAwait(false);
                // A receipt counts as persisted only if the reloaded report serializes to exactly
                // the same JSON.
                if (JsonSerializer.Serialize(saved) != expected) throw new InvalidDataException(
                    "The transaction receipt differs.");
                outcome = outcome with { TransactionPersisted = true };
            }
            catch (Exception)
            {
                // An unsaved receipt means the change could not be found or restored later. It is
                // therefore undone at once, but only when a backup exists and the transaction
                // reached Succeeded or RollbackIncomplete.
                BackupReference? original = frozen.Tweaks.SingleOrDefault(result => result.TweakId == Id)?.Backup;
                if (original is not null && frozen.Status is TransactionStatus.Succeeded or
                    TransactionStatus.RollbackIncomplete)
                {
                    try
                    {
                        // The restore also runs with CancellationToken.None, using the policy's
                        // compare-before-restore properties.
                        TweakRestoreReport restore = await _restores.RestoreAsync(
                            participant,
                            system,
                            original,
                            CancellationToken.None,
                            GeneralSafeActionPolicy.CreateCompareBeforeRestoreProperties()).ConfigureAwait(false);
                        // The immediate restore report goes through the same save, reload and
                        // compare check as any other restore.
                        StoredRegistryConfigurationRestoreOutcome persisted = await PersistRestoreAsync(restore)
                            .ConfigureAwait(false);
                        outcome = outcome with
                        {
                            ImmediateRestore = persisted.Restore,
                            ImmediateRestorePersisted = persisted.ReportPersisted
                        };
                    }
                    catch (Exception)
                    {
                        // If the restore or its persistence throws, ImmediateRestore stays unset
                        // and only the reason records that its effect is unknown.
                        outcome = outcome with
                        {
                            BlockReason = "The immediate " + Label
                                + " recovery outcome is unknown. No recovery was replayed."
                        };
                    }
                }
            }
            // TransactionPersisted stays false whenever the receipt was not confirmed, whether or
            // not an immediate restore ran.
            return outcome;
        }
        catch (OperationCanceledException) when (!barrierEntered && token.IsCancellationRequested)
        {
            // The token is already cancelled, so this always throws a cancellation bound to the
            // caller's token. The throw after it only satisfies flow analysis.
            token.ThrowIfCancellationRequested();
            throw;
        }
        catch (Exception)
        {
            // A non-null outcome means the engine already ran, so its result is kept. Otherwise
            // the barrier flag decides between NotEntered and CompletionUnknown.
            return outcome is not null
                ? outcome with
                {
                    BlockReason = "The workflow or shared lease release could not be confirmed. The obtained outcome is retained."
                }
                : new StoredRegistryConfigurationApplyOutcome(
                    null,
                    false,
                    null,
                    false,
                    barrierEntered
                        ? "The " + Label + " transaction outcome is unknown. No transaction was replayed."
                        : Label + " transaction preparation could not be confirmed. No transaction was started.")
                { EntryState = barrierEntered
                    ? StoredRegistryConfigurationEntryState.CompletionUnknown
                    : StoredRegistryConfigurationEntryState.NotEntered };
        }
    }

    /// <summary>
    /// Restores the saved backup of this family through the restore engine and persists the restore
    /// report, refusing before the barrier on any failed check.
    /// </summary>
    public async ValueTask<StoredRegistryConfigurationRestoreOutcome> RestoreAsync(
        ITweak participant,
        SystemProfile system,
        BackupReference original,
        CancellationToken token)
    {
        StoredRegistryConfigurationRestoreOutcome? outcome = null;
        bool barrierEntered = false;
        try
        {
            token.ThrowIfCancellationRequested();
            // A backup taken for another tweak id is refused before the gate is requested.
            if (system is null || original is null || !IsParticipant(participant, system) ||
                original.TweakId != Id) return RefusedRestore(InvalidParticipant);
            await using var _ = await _operationGate.AcquireAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (!IsParticipant(participant, system)) return RefusedRestore(InvalidParticipant);
            GeneralSafeActionHistorySnapshot history = await LoadHistoryAsync(token).ConfigureAwait(false);
            if (!history.IsAuthorityComplete) return RefusedRestore(IncompleteHistory);
            // Exactly one history record must match both the backup's transaction id and this id.
            // It must be restorable, and its backup must compare equal to original.
            GeneralSafeActionHistoryRecord[] matches = history.Records.Where(record =>
                    record.Transaction.TransactionId == original.TransactionId &&
                    record.Result.TweakId == Id)
                .ToArray();
            if (matches.Length != 1 || !matches[0].CanRestore || matches[0].Result.Backup != original)
                return RefusedRestore(InvalidRestore);

            IReadOnlyList<MutationTargetOwner> owners;
            try { owners = DescribeOwners(history.Records, system); }
            catch (Exception)
            {
                token.ThrowIfCancellationRequested();
                return RefusedRestore(UnknownTargets);
            }
            GeneralSafeActionHistoryRecord record = matches[0];
            // The action being restored is described as an owner with this family's targets and
            // its record's finish time. Any blocker reported for it refuses the restore.
            if (GeneralSafeActionTargetOwnershipPolicy.FindRestoreBlockers(new MutationTargetOwner(
                    Id,
                    Id,
                    original.TransactionId,
                    record.Transaction.FinishedAtUtc,
                    _targets), owners).Count != 0)
                return RefusedRestore(SharedOwner);
            token.ThrowIfCancellationRequested();
            barrierEntered = true;

            TweakRestoreReport restore = await _restores.RestoreAsync(
                participant,
                system,
                original,
                CancellationToken.None,
                GeneralSafeActionPolicy.CreateCompareBeforeRestoreProperties()).ConfigureAwait(false);
            // The engine's report is copied through JSON, so the outcome holds a private instance.
            outcome = new StoredRegistryConfigurationRestoreOutcome(Copy(restore), false, null);
            StoredRegistryConfigurationRestoreOutcome persisted = await PersistRestoreAsync(outcome.Restore)
                .ConfigureAwait(false);
            outcome = persisted;
            return persisted;
        }
        catch (OperationCanceledException) when (!barrierEntered && token.IsCancellationRequested)
        {
            token.ThrowIfCancellationRequested();
            throw;
        }
        catch (Exception)
        {
            return outcome is not null
                ? outcome with
                {
                    BlockReason = "The workflow or shared lease release could not be confirmed. The obtained outcome is retained."
                }
                : new StoredRegistryConfigurationRestoreOutcome(
                    null,
                    false,
                    barrierEntered
                        ? "The " + Label + " restore outcome is unknown. No restore was replayed."
                        : Label + " restore preparation could not be confirmed. No restore was started.")
                { EntryState = barrierEntered
                    ? StoredRegistryConfigurationEntryState.CompletionUnknown
                    : StoredRegistryConfigurationEntryState.NotEntered };
        }
    }

    /// <summary>
    /// Returns true only when the store holds a report with this restore transaction id whose JSON
    /// matches the given one. A mismatch, a missing report or a failed load gives false, while
    /// cancellation of the caller's token is rethrown.
    /// </summary>
    public async ValueTask<bool> ConfirmRestoreReportAsync(TweakRestoreReport report, CancellationToken token)
    {
        if (report is null || report.TweakId != Id) return false;
        try
        {
            token.ThrowIfCancellationRequested();
            string expected = JsonSerializer.Serialize(report);
            TweakRestoreReport saved = await _restoreReports.LoadAsync(report.RestoreTransactionId, token)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return JsonSerializer.Serialize(saved) == expected;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            token.ThrowIfCancellationRequested();
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Both scans are copied through JSON before planning, so the snapshot does not share instances
    /// with either store.
    /// </summary>
    private async ValueTask<GeneralSafeActionHistorySnapshot> LoadHistoryAsync(CancellationToken token)
    {
        ReportStoreScan<TransactionReport> transactions = Copy(await _transactionReports.LoadAllAsync(token)
            .ConfigureAwait(false));
        ReportStoreScan<TweakRestoreReport> restores = Copy(await _restoreReports.LoadAllAsync(token)
            .ConfigureAwait(false));
        token.ThrowIfCancellationRequested();
        return _history.CreateSnapshot(transactions, restores, GeneralSafeActionHistoryPlanner.DefaultPresentedRecentCount);
    }

    private IReadOnlyList<MutationTargetOwner> DescribeOwners(
        IReadOnlyList<GeneralSafeActionHistoryRecord> records,
        SystemProfile system)
    {
        // The lookup ignores case. A null entry or two ids differing only in case throw, which
        // callers turn into the UnknownTargets refusal.
        var catalog = new Dictionary<string, ITweak>(StringComparer.OrdinalIgnoreCase);
        foreach (ITweak tweak in _catalog)
        {
            if (tweak is null || !catalog.TryAdd(tweak.Metadata.Id, tweak))
                throw new InvalidDataException("The declaration catalog is incomplete or ambiguous.");
        }
        // A fresh context with a new id, the current time and empty properties is used only to ask
        // each saved owner for its targets.
        var context = new TweakExecutionContext(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            system,
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(StringComparer.Ordinal)));
        var owners = new List<MutationTargetOwner>();
        // Only restorable records own targets. Each one must resolve to a catalog entry that is an
        // IMutationTargetSource and declares at least one non-null target.
        foreach (GeneralSafeActionHistoryRecord record in records.Where(record => record.CanRestore))
        {
            if (!catalog.TryGetValue(record.Result.TweakId, out ITweak? tweak) ||
                tweak is not IMutationTargetSource source)
                throw new InvalidDataException("A saved owner's target declaration is unavailable.");
            IReadOnlyCollection<MutationTarget>? targets = source.DescribeMutationTargets(context);
            if (targets is null) throw new InvalidDataException("A saved owner's target declaration is unavailable.");
            var declared = new List<MutationTarget>();
            foreach (MutationTarget target in targets)
            {
                if (target is null) throw new InvalidDataException("A saved owner's target declaration is incomplete.");
                declared.Add(target);
            }
            if (declared.Count == 0) throw new InvalidDataException("A saved owner's target declaration is incomplete.");
            // The owner id comes from the policy's resolution of the tweak id, and the raw tweak
            // id is kept alongside it.
            owners.Add(new MutationTargetOwner(
                GeneralSafeActionPolicy.ResolveMutationOwnerId(record.Result.TweakId),
                record.Result.TweakId,
                record.Transaction.TransactionId,
                record.Transaction.FinishedAtUtc,
                declared.AsReadOnly()));
        }
        return owners.AsReadOnly();
    }

    private StoredRegistryConfigurationApplyOutcome PendingAttemptRefusal()
    {
        return RefusedApply(
            "A previous " + Label + " resource attempt remains unresolved. Review its saved original before another request.")
            with { PriorRecoveryReviewRequired = true };
    }

    /// <summary>
    /// Used only when the history is incomplete. An InvalidOperationException counts as no pending
    /// evidence, so the incomplete-history refusal follows; other exceptions propagate to
    /// ApplyAsync's outer handler.
    /// </summary>
    private async ValueTask<bool> HasPendingEvidenceForReviewAsync(CancellationToken token)
    {
        try
        {
            ResourceMutationEvidenceView evidence = await _transactions
                .LoadResourceEvidenceForReviewAsync(token).ConfigureAwait(false);
            return HasPendingStoredConfiguration(evidence);
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Keeps only the last state per binding written by this id, in record order. If a binding's
    /// records end in RestoreVerified, earlier states do not count; any other final state outside
    /// the three listed makes it pending. Null evidence counts as none pending.
    /// </summary>
    private bool HasPendingStoredConfiguration(ResourceMutationEvidenceView evidence)
    {
        if (evidence is null) return false;
        var latest = new Dictionary<ResourceMutationBinding, ResourceMutationState>();
        foreach (ResourceMutationRecord record in evidence.History.Records)
        {
            if (record.Binding.WriterTweakId == Id) latest[record.Binding] = record.State;
        }
        return latest.Values.Any(state => state is not ResourceMutationState.RestoreVerified
            and not ResourceMutationState.OriginalVerified and not ResourceMutationState.OwnershipRetired);
    }

    /// <summary>
    /// Refusals carry no report and mark the request as never entered.
    /// </summary>
    private static StoredRegistryConfigurationApplyOutcome RefusedApply(string reason) =>
        new(null, false, null, false, reason)
            { EntryState = StoredRegistryConfigurationEntryState.NotEntered };

    private static StoredRegistryConfigurationRestoreOutcome RefusedRestore(string reason) =>
        new(null, false, reason)
            { EntryState = StoredRegistryConfigurationEntryState.NotEntered };

    /// <summary>
    /// Rejects a participant that implements both family interfaces, or whose interface does not
    /// match this family. The participant must also have this id, support resource evidence, use
    /// the Registry64 view, and declare exactly this family's three targets.
    /// </summary>
    private bool IsParticipant(ITweak participant, SystemProfile system)
    {
        if (participant is null || participant is ISmbClientStoredCacheConfigurationParticipant &&
            participant is IQosNetworkControlStoredMappingsParticipant) return false;
        LocalMachineRegistryView view;
        bool evidence;
        if (_family == StoredRegistryConfigurationFamily.SmbClientCache &&
            participant is ISmbClientStoredCacheConfigurationParticipant smb)
        {
            view = smb.DeclaredView;
            evidence = smb.SupportsResourceMutationEvidence;
        }
        else if (_family == StoredRegistryConfigurationFamily.NetworkControlQos &&
            participant is IQosNetworkControlStoredMappingsParticipant qos)
        {
            view = qos.DeclaredView;
            evidence = qos.SupportsResourceMutationEvidence;
        }
        else return false;
        if (participant.Metadata.Id != Id || !evidence || view != LocalMachineRegistryView.Registry64 ||
            participant is not IMutationTargetSource source) return false;
        TweakExecutionContext context = new(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            system,
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(StringComparer.Ordinal)));
        IReadOnlyCollection<MutationTarget>? declared = source.DescribeMutationTargets(context);
        if (declared is null) return false;
        // Each key joins path and name with a NUL character, so the two parts cannot run together.
        // Keys are matched case-insensitively.
        var remaining = new HashSet<string>(_targets.Select(target => target.Path + "\0" + target.Name),
            StringComparer.OrdinalIgnoreCase);
        using IEnumerator<MutationTarget> enumerator = declared.GetEnumerator();
        // Each of the three declared targets must be an HKLM registry value still in the set. A
        // repeated target fails because the second Remove returns false.
        for (int expected = 0; expected < 3; expected++)
        {
            if (!enumerator.MoveNext()) return false;
            MutationTarget? target = enumerator.Current;
            if (target is null || target.Kind != MutationTargetKind.RegistryValue ||
                target.Scope != "HKLM" || !remaining.Remove(target.Path + "\0" + target.Name)) return false;
        }
        // A fourth declared target, or any target left unmatched, fails the check. The same three
        // declared in any order pass.
        return !enumerator.MoveNext() && remaining.Count == 0;
    }

    /// <summary>
    /// Always returns the frozen report. ReportPersisted is true only when the reloaded report's
    /// JSON equals the original, and save or load failures give false instead of throwing.
    /// </summary>
    private async ValueTask<StoredRegistryConfigurationRestoreOutcome> PersistRestoreAsync(
        TweakRestoreReport report)
    {
        string expected = JsonSerializer.Serialize(report);
        TweakRestoreReport frozen = FromJson<TweakRestoreReport>(expected);
        try
        {
            await _restoreReports.SaveAsync(FromJson<TweakRestoreReport>(expected), CancellationToken.None)
                .ConfigureAwait(false);
            TweakRestoreReport saved = await _restoreReports.LoadAsync(frozen.RestoreTransactionId, CancellationToken.None)
                .ConfigureAwait(false);
            return new StoredRegistryConfigurationRestoreOutcome(frozen, JsonSerializer.Serialize(saved) == expected, null);
        }
        catch (Exception)
        {
            return new StoredRegistryConfigurationRestoreOutcome(frozen, false, null);
        }
    }

    /// <summary>
    /// Deep copy by JSON round trip. Only members that serialize are carried over.
    /// </summary>
    private static T Copy<T>(T value) where T : class
    {
        return FromJson<T>(JsonSerializer.Serialize(value));
    }

    private static T FromJson<T>(string value) where T : class
    {
        // JSON that deserializes to null, such as a literal null, throws InvalidDataException
        // instead of returning null.
        T? copy = JsonSerializer.Deserialize<T>(value);
        return copy ?? throw new InvalidDataException("The private report snapshot is incomplete.");
    }
}
