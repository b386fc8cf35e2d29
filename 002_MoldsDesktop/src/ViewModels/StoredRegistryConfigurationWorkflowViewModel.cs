/*
 * Runs a stored registry configuration workflow for one page: the user accepts three
 * acknowledgements and confirms a copy of the editor's reviewed request, then Apply hands a plan
 * built from it to the injected operations. A saved original from that Apply can later be reviewed
 * and restored, and a retained Restore receipt can be confirmed as saved. UpdateHistory takes
 * complete history snapshots and from them decides the single restore candidate and which
 * transactions still need recovery review; every entered Apply or Restore, and every receipt
 * confirmation, refreshes history afterwards. Outcomes are copied and checked against the
 * descriptor id and transaction ids. Any mismatch, exception or unconfirmed result sets review
 * flags instead of claiming a state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Molds.Application;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Recovery;

namespace Molds.Desktop.ViewModels;

/// <summary>An unexpected automation or Restore outcome must not alter the page foundation.</summary>
public abstract class StoredRegistryConfigurationWorkflowViewModel<TRequest, TParticipant>
    : ObservableObject
    where TRequest : class
    where TParticipant : class, ITweak
{
    /// <summary>
    /// Supplies the family id, the display texts, request copying, option creation and the
    /// confirmation text.
    /// </summary>
    private readonly StoredRegistryWorkflowDescriptor<TRequest> _descriptor;
    /// <summary>
    /// When null, CanApply, CanRestore and CanConfirmSavedRestoreReport are always false, and the
    /// callbacks below fall back to the defaults set in the constructor.
    /// </summary>
    private readonly StoredRegistryWorkflowOperations<TRequest, TParticipant>? _operations;
    /// <summary>
    /// Evaluated on every CanConfirmRequest read; a null result means the editor has no complete
    /// request to confirm.
    /// </summary>
    private readonly Func<TRequest?> _readReviewedRequest;
    /// <summary>
    /// Names of editor properties whose change discards the confirmed request; EditorChanged
    /// compares them ordinally.
    /// </summary>
    private readonly string[] _editorProperties;
    /// <summary>
    /// Read only through Profile(), which turns exceptions into null; Apply and Restore require the
    /// same instance, compared by reference, before and after the plan is built.
    /// </summary>
    private readonly Func<SystemProfile?> _cachedProfile;
    /// <summary>
    /// A null result means native qualification is available; any string blocks Apply and Restore.
    /// NativeAvailable() treats exceptions as unavailable.
    /// </summary>
    private readonly Func<string?> _nativeQualificationReason;
    private readonly Func<bool> _canApplyStart;
    private readonly Func<bool> _canRestoreStart;
    /// <summary>
    /// Awaited through RefreshHistoryAsync, where a failure marks history unavailable instead of
    /// propagating.
    /// </summary>
    private readonly Func<Task> _refreshHistory;

    /// <summary>
    /// Changed only through SetBusy, so each change republishes every derived flag.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// The three acknowledgements must all be true to confirm a request, and they are also passed
    /// into the Apply options.
    /// </summary>
    private bool _storedOnly;
    private bool _effectsUnverified;
    private bool _advancedConsent;
    /// <summary>
    /// True only after a complete snapshot with at most one candidate was accepted; it gates Apply,
    /// restore review and Restore.
    /// </summary>
    private bool _historyComplete;
    private bool _historyIssue;
    /// <summary>
    /// Set when confirming the saved receipt fails or cannot be read; cleared when a confirmation
    /// succeeds or a new receipt is retained.
    /// </summary>
    private bool _savedReceiptReadIssue;
    /// <summary>
    /// Set by outcome presentation; reset to false only in CompleteRecovery.
    /// </summary>
    private bool _requiresRecoveryReview;
    /// <summary>
    /// Only ever OR-ed in from Apply outcomes; nothing in this class resets it, so once set it
    /// keeps RequiresRecoveryReview true.
    /// </summary>
    private bool _priorRecoveryReviewRequired;
    /// <summary>
    /// Only ever set to true here. It blocks Apply through RequiresRecoveryReview and raises
    /// HasOutcomeReviewIssue.
    /// </summary>
    private bool _unknownUnlinkedOutcome;
    /// <summary>
    /// Only ever set or OR-ed toward true in this class.
    /// </summary>
    private bool _outcomeReviewIssue;
    /// <summary>
    /// Copy taken at confirmation. It is cleared by any acknowledgement change, by a watched editor
    /// change, and when Apply starts, so each confirmation serves one Apply.
    /// </summary>
    private TRequest? _confirmedRequest;
    /// <summary>
    /// The one restorable history entry for this family; stays null when history holds none.
    /// </summary>
    private RestoreCandidate? _candidate;
    /// <summary>
    /// Must still equal the candidate's reference for Restore to run.
    /// </summary>
    private BackupReference? _reviewedRestore;
    /// <summary>
    /// Original owned by this session, set by an Apply that succeeded or left rollback incomplete,
    /// or by an entered Restore. It blocks Apply through HasOwnedOriginal until CompleteRecovery
    /// clears it.
    /// </summary>
    private BackupReference? _outstandingOriginal;
    private StoredRegistryApplyPresentation? _lastApply;
    private StoredRegistryRestorePresentation? _lastRestore;
    /// <summary>
    /// Detached copy of the latest matching Restore report. Its parent, persisted flag and
    /// can-close flag below travel with it.
    /// </summary>
    private TweakRestoreReport? _retainedRestoreReport;
    private BackupReference? _retainedRestoreParent;
    private bool _retainedRestorePersisted;
    /// <summary>
    /// True only when the retained report succeeded and nothing later marked the outcome
    /// unconfirmed; it lets a later receipt confirmation close recovery.
    /// </summary>
    private bool _retainedRestoreCanCloseRecovery;
    /// <summary>
    /// Transactions that history reported as RecoveryRequired and no matching successful Restore
    /// has cleared yet.
    /// </summary>
    private readonly HashSet<Guid> _historyRecoveryTransactions = [];
    private string _resultSummary;

    /// <summary>Creates the foundation from one immutable family descriptor and editor observations.</summary>
    private protected StoredRegistryConfigurationWorkflowViewModel(
        INotifyPropertyChanged editor,
        Func<TRequest?> readReviewedRequest,
        IReadOnlyCollection<string> editorProperties,
        StoredRegistryWorkflowDescriptor<TRequest> descriptor,
        StoredRegistryWorkflowOperations<TRequest, TParticipant>? operations = null)
    {
        // The editor is only observed for property changes, so it must exist before subscribing.
        ArgumentNullException.ThrowIfNull(editor);
        _descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        // Accepts exactly two id and type combinations. Because && binds tighter than ||, each id
        // is accepted only with its own request and participant types.
        var supportedFamily =
            descriptor.Id == "network.smb-client-stored-cache-capacity" &&
            typeof(TRequest) == typeof(SmbClientStoredCacheRequest) &&
            typeof(TParticipant) == typeof(ISmbClientStoredCacheConfigurationParticipant) ||
            descriptor.Id == "network.qos-network-control-stored-mappings" &&
            typeof(TRequest) == typeof(QosNetworkControlStoredMappingsRequest) &&
            typeof(TParticipant) == typeof(IQosNetworkControlStoredMappingsParticipant);
        if (!supportedFamily)
            throw new ArgumentException(
                "The stored configuration presentation family is not supported.",
                nameof(descriptor));
        _readReviewedRequest = readReviewedRequest ?? throw new ArgumentNullException(nameof(readReviewedRequest));
        ArgumentNullException.ThrowIfNull(editorProperties);
        // Takes an array copy, so later changes to the caller's collection do not alter which
        // properties invalidate confirmation.
        _editorProperties = editorProperties.ToArray();
        _operations = operations;
        // Without operations there is no profile, and the qualification falls back to the
        // descriptor's pending reason. That means unavailable unless that reason is null.
        _cachedProfile = operations?.CachedProfile ?? (() => null);
        _nativeQualificationReason = operations?.NativeQualificationReason ??
                                     (() => descriptor.NativePendingReason);
        // Start checks default to false and history refresh to a completed task, so a missing
        // operations object can never start work.
        _canApplyStart = operations?.CanApplyStart ?? (() => false);
        _canRestoreStart = operations?.CanRestoreStart ?? (() => false);
        _refreshHistory = operations?.RefreshHistory ?? (() => Task.CompletedTask);
        _resultSummary = descriptor.Text.Initial;

        // Each can-execute delegate mirrors the matching Can* property; Notify raises
        // CanExecuteChanged after every state change.
        ConfirmRequestCommand = new RelayCommand(_ => ConfirmRequest(), _ => CanConfirmRequest);
        // The returned task is discarded. Apply reports its result through ResultSummary and the
        // review flags.
        ApplyCommand = new RelayCommand(_ => _ = ApplyAsync(), _ => CanApply);
        // A null parameter reviews the current candidate. A history record is reviewed only when
        // it is that candidate; any other parameter type does nothing.
        ReviewRestoreCommand = new RelayCommand(value => {
            if (value is null || value is GeneralSafeActionHistoryRecord)
                ReviewRestore(value as GeneralSafeActionHistoryRecord);
        }, value => CanReviewRestore && (value is null ||
            value is GeneralSafeActionHistoryRecord h && IsCurrentCandidate(h)));
        RestoreCommand = new RelayCommand(_ => _ = RestoreAsync(), _ => CanRestore);
        ConfirmSavedRestoreReportCommand = new RelayCommand(
            _ => _ = ConfirmSavedRestoreReportAsync(), _ => CanConfirmSavedRestoreReport);
        editor.PropertyChanged += EditorChanged;
    }

    public RelayCommand ConfirmRequestCommand { get; }
    public RelayCommand ApplyCommand { get; }
    public RelayCommand ReviewRestoreCommand { get; }
    public RelayCommand RestoreCommand { get; }
    public RelayCommand ConfirmSavedRestoreReportCommand { get; }
    public bool IsBusy => _isBusy;
    /// <summary>
    /// Editing controls are disabled while an Apply, Restore or receipt confirmation is running.
    /// </summary>
    public bool CanEdit => !IsBusy;

    /// <summary>Confirming acknowledgements requires a separate request confirmation.</summary>
    public bool StoredConfigurationOnlyAccepted
    {
        get => _storedOnly;
        set {
            if (SetProperty(ref _storedOnly, value))
                InvalidateConfirmation();
        }
    }

    /// <summary>Confirming acknowledgements requires a separate request confirmation.</summary>
    public bool ActivationAndEffectsUnverifiedAccepted
    {
        get => _effectsUnverified;
        set {
            if (SetProperty(ref _effectsUnverified, value))
                InvalidateConfirmation();
        }
    }

    /// <summary>Confirming acknowledgements requires a separate request confirmation.</summary>
    public bool AdvancedConsentAccepted
    {
        get => _advancedConsent;
        set {
            if (SetProperty(ref _advancedConsent, value))
                InvalidateConfirmation();
        }
    }

    public bool HasConfirmedRequest => _confirmedRequest != null;
    public bool HasReviewedRestore => _reviewedRestore != null;
    /// <summary>
    /// A candidate found in history or an original left by this session both count, and either one
    /// blocks a new Apply.
    /// </summary>
    public bool HasOwnedOriginal => _candidate != null || _outstandingOriginal != null;
    /// <summary>
    /// Any of four sources keeps review required. Only CompleteRecovery and history snapshots with
    /// matching successful restores clear the first and last of them.
    /// </summary>
    public bool RequiresRecoveryReview =>
        _requiresRecoveryReview || _priorRecoveryReviewRequired || _unknownUnlinkedOutcome ||
        _historyRecoveryTransactions.Count != 0;
    /// <summary>
    /// Also true while an Apply transaction or a retained Restore receipt exists but is not yet
    /// persisted.
    /// </summary>
    public bool HasOutcomeReviewIssue => _outcomeReviewIssue || _historyIssue ||
        _savedReceiptReadIssue || _unknownUnlinkedOutcome ||
        _lastApply?.Transaction != null && !_lastApply.TransactionPersisted ||
        (_retainedRestoreReport != null && !_retainedRestorePersisted);
    public bool LastTransactionPersisted => _lastApply?.TransactionPersisted ?? false;
    public bool LastRestoreReportPersisted => _retainedRestorePersisted;

    /// <summary>
    /// Reads the editor each time, so an incomplete edit disables confirmation even when all three
    /// acknowledgements are accepted.
    /// </summary>
    public bool CanConfirmRequest =>
        !IsBusy && _storedOnly && _effectsUnverified && _advancedConsent &&
        _readReviewedRequest() != null;

    /// <summary>
    /// Example: after an Apply that succeeded with a backup, _outstandingOriginal is set, so this
    /// stays false until a successful persisted Restore or a matching history record closes that
    /// original.
    /// </summary>
    public bool CanApply =>
        !IsBusy && _operations != null && HasConfirmedRequest && _historyComplete &&
        !HasOwnedOriginal && !RequiresRecoveryReview && NativeAvailable() &&
        Safe(_canApplyStart) && Profile() != null;

    /// <summary>
    /// The review step does not need operations; it only needs complete history and a candidate.
    /// </summary>
    public bool CanReviewRestore => !IsBusy && _historyComplete && _candidate != null;

    /// <summary>
    /// The reviewed reference must still compare equal to the candidate's reference, so a history
    /// update that changes the candidate disables Restore.
    /// </summary>
    public bool CanRestore =>
        !IsBusy && _operations != null && _historyComplete && _reviewedRestore != null &&
        _candidate?.Reference == _reviewedRestore && NativeAvailable() &&
        Safe(_canRestoreStart) && Profile() != null;

    /// <summary>
    /// Offered only while a retained receipt exists that has not been confirmed as saved.
    /// </summary>
    public bool CanConfirmSavedRestoreReport =>
        !IsBusy && _operations != null && _retainedRestoreReport != null &&
        !_retainedRestorePersisted;

    public string ResultSummary => _resultSummary;
    /// <summary>
    /// When unavailable, this shows the descriptor's pending reason rather than the string returned
    /// by the qualification callback.
    /// </summary>
    public string QualificationSummary => NativeAvailable()
        ? _descriptor.Text.Qualified
        : _descriptor.NativePendingReason;

    public string ConfirmationSummary => _confirmedRequest == null
        ? "Review all three requested values and accept all three acknowledgements before confirming this request."
        : _descriptor.ConfirmationSummary(_confirmedRequest);

    public string RestoreReviewSummary => _reviewedRestore == null
        ? _descriptor.Text.RestoreUnreviewed
        : _descriptor.Text.RestoreReviewed;

    /// <summary>
    /// "Saved transaction " is 18 characters and the N format gives 32 hex digits, so [..26] keeps
    /// the first 8 digits, for example "Saved transaction 1a2b3c4d".
    /// </summary>
    public string RestoreSourceLabel => _reviewedRestore is null
        ? "No saved transaction reviewed"
        : $"Saved transaction {_reviewedRestore.TransactionId:N}"[..26];

    /// <summary>
    /// Rechecks availability and rereads the editor. It then stores the descriptor's copy, so later
    /// editor changes cannot alter the confirmed request.
    /// </summary>
    public void ConfirmRequest()
    {
        if (!CanConfirmRequest)
            return;
        var request = _readReviewedRequest();
        if (request is null)
            return;
        _confirmedRequest = _descriptor.CopyRequest(request);
        Notify();
    }

    /// <summary>
    /// Accepts only the current candidate. A stale record from an older snapshot leaves the review
    /// state unchanged.
    /// </summary>
    public void ReviewRestore(GeneralSafeActionHistoryRecord? record = null)
    {
        if (!CanReviewRestore ||
            record != null && !IsCurrentCandidate(record))
            return;
        _reviewedRestore = _candidate!.Reference;
        Notify();
    }

    /// <summary>Synchronous adapter seam for a complete immutable history snapshot.</summary>
    public void UpdateHistory(GeneralSafeActionHistorySnapshot snapshot)
    {
        // Builds the new candidate list and recovery set in locals and commits them only after
        // every record is checked. A rejected snapshot leaves the previous candidate and recovery
        // set in place.
        try {
            // An incomplete or missing snapshot only marks history unavailable and drops the
            // reviewed restore; the previous candidate stays stored.
            if (snapshot is null || !snapshot.IsAuthorityComplete) {
                SetHistoryUnavailable();
                return;
            }
            var candidates = new List<RestoreCandidate>();
            // Starts from the transactions already marked for recovery, so a snapshot that omits
            // an earlier RecoveryRequired record does not clear it. Only a matching successful
            // restore record removes one.
            var recoveryTransactions = new HashSet<Guid>(_historyRecoveryTransactions);
            BackupReference? closedOriginal = null;
            foreach (var item in snapshot.Records) {
                // Records of other families are ignored entirely.
                if (item.Result.TweakId != _descriptor.Id)
                    continue;
                if (item.State == GeneralSafeActionHistoryState.RecoveryRequired)
                    recoveryTransactions.Add(item.Transaction.TransactionId);
                // A restorable record's backup must carry this family id and its own transaction
                // id; otherwise the thrown exception makes the whole snapshot unavailable.
                if (item.CanRestore) {
                    var reference = item.Result.Backup;
                    if (reference != null) {
                        if (reference.TweakId != _descriptor.Id || reference.TransactionId != item.Transaction.TransactionId)
                            throw new InvalidDataException("The saved reference differs from its transaction.");
                        candidates.Add(new(item.Transaction.TransactionId, reference));
                    }
                }
                // Only a successful Restore with this family id, the same source transaction and a
                // non-empty restore transaction id clears the transaction from the recovery set.
                if (item.State is GeneralSafeActionHistoryState.Restored or
                    GeneralSafeActionHistoryState.RestoreRejected) {
                    var restore = item.LatestRestore;
                    if (restore != null && restore.Status == RestoreStatus.Succeeded &&
                        restore.TweakId == _descriptor.Id &&
                        restore.SourceTransactionId == item.Transaction.TransactionId &&
                        restore.RestoreTransactionId != Guid.Empty) {
                        recoveryTransactions.Remove(item.Transaction.TransactionId);
                        var owned = _outstandingOriginal;
                        // The session's own original is closed from history only when no
                        // unconfirmed outcome holds recovery review and the record's backup and
                        // transaction both match it.
                        if (!_requiresRecoveryReview && owned is not null &&
                            item.Result.Backup == owned &&
                            item.Transaction.TransactionId == owned.TransactionId) {
                            closedOriginal = owned;
                        }
                    }
                }
            }
            // Two or more restorable records are ambiguous, so nothing from this snapshot is
            // committed.
            if (candidates.Count > 1) {
                SetHistoryUnavailable();
                return;
            }

            _historyComplete = true;
            _historyIssue = false;
            _historyRecoveryTransactions.Clear();
            foreach (var item in recoveryTransactions)
                _historyRecoveryTransactions.Add(item);
            // With zero candidates this clears the candidate, which turns off restore review.
            _candidate = candidates.Count == 1 ? candidates[0] : null;
            if (closedOriginal is not null)
                CompleteRecovery(closedOriginal);
            // A review made against a different candidate no longer applies.
            if (_reviewedRestore is not null && _reviewedRestore != _candidate?.Reference)
                _reviewedRestore = null;
            Notify();
        } catch (Exception) {
            SetHistoryUnavailable();
        }
    }

    /// <summary>
    /// Also used by RefreshHistoryAsync and the snapshot error path. It does not touch the
    /// candidate or recovery state.
    /// </summary>
    public void SetHistoryUnavailable()
    {
        _historyComplete = false;
        _historyIssue = true;
        _reviewedRestore = null;
        Notify();
    }

    /// <summary>
    /// Lets the host republish derived flags after the callbacks' answers may have changed.
    /// </summary>
    public void RefreshAvailability() => Notify();

    public async Task ApplyAsync(CancellationToken token = default)
    {
        if (!CanApply)
            return;
        var request = _confirmedRequest!;
        var profile = Profile();
        if (profile is null)
            return;
        // Options are built from the acknowledgements as they are when Apply starts.
        var options = _descriptor.CreateOptions(
            request,
            _advancedConsent,
            _storedOnly,
            _effectsUnverified);
        // The confirmation is consumed before any work, so a retry after any result needs a new
        // confirmation.
        _confirmedRequest = null;
        SetBusy(true);
        // Marks the handoff to the operations. Before it, failures are reported as not entered and
        // history is not refreshed.
        var entered = false;
        try {
            token.ThrowIfCancellationRequested();
            // Availability and the profile instance are checked both before and after the plan is
            // built, because building the plan can take time. A return here still runs finally
            // with entered false.
            if (!NativeAvailable() || !Safe(_canApplyStart) || !ReferenceEquals(profile, Profile())) {
                _resultSummary = _descriptor.Text.ApplyAvailabilityChanged;
                return;
            }
            var plan = _operations!.Factory(request);
            if (!NativeAvailable() || !Safe(_canApplyStart) || !ReferenceEquals(profile, Profile())) {
                _resultSummary = _descriptor.Text.ApplyAvailabilityChanged;
                return;
            }
            entered = true;
            // Snapshot copies the reports, so later changes to the returned objects cannot alter
            // what is presented or retained.
            _lastApply = Snapshot(await _operations.ApplyAsync(plan, profile, options, token));
            PresentApply(_lastApply);
        } catch (Exception) {
            _outcomeReviewIssue = true;
            // An exception after handoff leaves the outcome unknown, which blocks further Apply
            // through RequiresRecoveryReview.
            if (entered) _unknownUnlinkedOutcome = true;
            _resultSummary = entered ? _descriptor.Text.ApplyUnknown : _descriptor.Text.ApplyNotEntered;
        } finally {
            // History is refreshed only when the operations were actually called.
            if (entered) await RefreshHistoryAsync();
            SetBusy(false);
        }
    }

    public async Task RestoreAsync(CancellationToken token = default)
    {
        if (!CanRestore)
            return;
        // Captured before going busy. The Restore uses this reference even if history changes
        // while it awaits.
        var reference = _reviewedRestore!;
        var profile = Profile();
        if (profile is null)
            return;

        SetBusy(true);
        var entered = false;
        try {
            token.ThrowIfCancellationRequested();
            if (!NativeAvailable() || !Safe(_canRestoreStart) || !ReferenceEquals(profile, Profile())) {
                _resultSummary = "Availability changed before the Restore handoff. No new Restore result is claimed.";
                return;
            }
            // The plan for Restore is built without a request.
            var plan = _operations!.Factory(null);
            if (!NativeAvailable() || !Safe(_canRestoreStart) || !ReferenceEquals(profile, Profile())) {
                _resultSummary = "Availability changed before the Restore handoff. No new Restore result is claimed.";
                return;
            }
            entered = true;
            _lastRestore = Snapshot(await _operations.RestoreAsync(plan, profile, reference, token));
            PresentRestore(_lastRestore, reference);
        } catch (Exception) {
            _outcomeReviewIssue = true;
            if (entered) {
                // After handoff, an exception keeps any existing outstanding original, or adopts
                // this reference, and requires recovery review. It also prevents a later receipt
                // confirmation from closing recovery.
                _outstandingOriginal ??= reference;
                _requiresRecoveryReview = true;
                _retainedRestoreCanCloseRecovery = false;
            }
            _resultSummary = entered
                ? "The stored configuration Restore outcome is unconfirmed. Review saved history; no Restore was replayed."
                : "Restore was not handed to the transaction coordinator. No restored state is claimed.";
        } finally {
            if (entered) await RefreshHistoryAsync();
            SetBusy(false);
        }
    }

    public async Task ConfirmSavedRestoreReportAsync(CancellationToken token = default)
    {
        if (!CanConfirmSavedRestoreReport)
            return;
        var report = _retainedRestoreReport!;
        var parent = _retainedRestoreParent;
        SetBusy(true);
        try {
            // A true result means the retained receipt was confirmed as saved; false and
            // exceptions both set _savedReceiptReadIssue.
            if (await _operations!.ConfirmRestoreReportAsync(report, token)) {
                _savedReceiptReadIssue = false;
                _retainedRestorePersisted = true;
                // Presentations are updated only if they still hold this same report, using record
                // copies with the persisted flag set.
                if (_lastRestore?.Restore == report)
                    _lastRestore = _lastRestore with { ReportPersisted = true };
                if (_lastApply?.ImmediateRestore == report)
                    _lastApply = _lastApply with { ImmediateRestorePersisted = true };
                // Recovery closes only for a successful matching report that was not marked
                // unconfirmed after it was retained.
                if (_retainedRestoreCanCloseRecovery && parent != null &&
                    report.Status == RestoreStatus.Succeeded && Matches(report, parent))
                    CompleteRecovery(parent);
                _resultSummary = report.Status == RestoreStatus.Succeeded
                    ? "The retained successful Restore receipt is saved. This read-only check did not reassess current Windows state or replay Restore."
                    : "The retained Restore receipt is saved. Its failed or blocked recovery outcome is unchanged; no Restore was replayed.";
            } else {
                _savedReceiptReadIssue = true;
                _resultSummary = "The retained Restore receipt could not be confirmed. No Restore was replayed.";
            }
        } catch (Exception) {
            _savedReceiptReadIssue = true;
            _resultSummary =
                "The saved Restore receipt could not be read. The retained outcome is unchanged; no Restore was replayed.";
        } finally {
            // History is refreshed after every attempt, whether or not the receipt could be
            // confirmed.
            await RefreshHistoryAsync();
            SetBusy(false);
        }
    }

    private void PresentApply(StoredRegistryApplyPresentation outcome)
    {
        // Prior recovery and block reasons are accumulated before any early return, so they count
        // even for outcomes rejected below.
        _priorRecoveryReviewRequired |= outcome.PriorRecoveryReviewRequired;
        _outcomeReviewIssue |= outcome.HasBlockReason;
        var report = outcome.Transaction;
        // Not entered with nothing reported: nothing changed, so only the outcome issue is set.
        if (outcome.EntryState == StoredRegistryWorkflowEntryState.NotEntered &&
            report is null && !outcome.TransactionPersisted &&
            outcome.ImmediateRestore is null && !outcome.ImmediateRestorePersisted) {
            _outcomeReviewIssue = true;
            _resultSummary = outcome.PriorRecoveryReviewRequired
                ? "This request did not enter Core. A previous saved attempt still requires recovery review."
                : "This request did not enter Core. Review its availability and saved history; no new Apply is claimed.";
            return;
        }
        // A missing report, an outcome that was not acquired, or a persisted immediate Restore
        // without its report cannot be linked, so the outcome is treated as unknown.
        if (outcome.EntryState != StoredRegistryWorkflowEntryState.OutcomeAcquired ||
            report is null || outcome.ImmediateRestore is null &&
            outcome.ImmediateRestorePersisted) {
            _unknownUnlinkedOutcome = true;
            _retainedRestoreCanCloseRecovery = false;
            _resultSummary = _descriptor.Text.NoApplyConfirmed;
            return;
        }
        // The report needs a non-empty transaction id, a defined status and exactly one entry for
        // this family.
        if (report.TransactionId == Guid.Empty || !Enum.IsDefined(report.Status) ||
            report.Tweaks.Count != 1 || report.Tweaks[0].TweakId != _descriptor.Id) {
            _unknownUnlinkedOutcome = true;
            _resultSummary = _descriptor.Text.InvalidApplyReport;
            return;
        }
        var backup = report.Tweaks[0].Backup;
        // The backup must belong to this family and transaction. An immediate Restore is accepted
        // only with a backup it matches and a Succeeded or RollbackIncomplete status.
        if (backup != null && (backup.TweakId != _descriptor.Id || backup.TransactionId != report.TransactionId) ||
            outcome.ImmediateRestore is { } immediate && (backup is null || !Matches(immediate, backup) ||
            report.Status is not (TransactionStatus.Succeeded or TransactionStatus.RollbackIncomplete))) {
            _unknownUnlinkedOutcome = true;
            _resultSummary = "The transaction and recovery references do not agree. No recovered state is claimed.";
            return;
        }
        if (report.Status is TransactionStatus.Succeeded or TransactionStatus.RollbackIncomplete) {
            _outstandingOriginal = backup;
            if (backup is null)
                _unknownUnlinkedOutcome = true;
            // Example: Succeeded with a backup and AppliedAndRecorded true gives no review, but
            // the original stays outstanding and blocks Apply. RollbackIncomplete, a missing
            // backup, or an unrecorded Apply all require review.
            _requiresRecoveryReview = backup is null || report.Status == TransactionStatus.RollbackIncomplete ||
                                      !outcome.AppliedAndRecorded;
            // An immediate Restore is retained against the backup and may close recovery at once
            // when it succeeded and was persisted.
            if (outcome.ImmediateRestore is { } immediateReport && backup != null)
                RetainRestore(immediateReport, backup, outcome.ImmediateRestorePersisted);
        }
        _resultSummary = report.Status switch {
            TransactionStatus.NoChangesRequired => _descriptor.Text.NoChanges,
            TransactionStatus.Succeeded => outcome.AppliedAndRecorded
                ? _descriptor.Text.ApplySucceeded
                : "The Apply result is retained, but publication or recovery requires review. No operation was replayed.",
            TransactionStatus.RollbackIncomplete =>
                "The transaction requires recovery review. Any immediate recovery result is retained separately.",
            TransactionStatus.FailedAndRolledBack or TransactionStatus.CancelledAndRolledBack =>
                "Apply did not complete; Core reported the stored original restored. Receipt persistence is assessed separately.",
            _ => _descriptor.Text.ApplyUnsuccessful
        };
    }

    private void PresentRestore(StoredRegistryRestorePresentation outcome, BackupReference parent)
    {
        // Block reasons are accumulated before the not-entered check, so they count even when
        // Restore did not start.
        _outcomeReviewIssue |= outcome.HasBlockReason;
        if (outcome.EntryState == StoredRegistryWorkflowEntryState.NotEntered &&
            outcome.Restore is null && !outcome.ReportPersisted) {
            _outcomeReviewIssue = true;
            _resultSummary = "Restore did not enter Core. The saved original and previous recovery review are unchanged.";
            return;
        }
        // Once Restore entered, the reviewed reference becomes the outstanding original unless one
        // is already held, so a failed Restore keeps Apply blocked.
        _outstandingOriginal ??= parent;
        if (outcome.EntryState != StoredRegistryWorkflowEntryState.OutcomeAcquired ||
            outcome.Restore is not { } report || !Enum.IsDefined(report.Status) || !Matches(report, parent)) {
            _requiresRecoveryReview = true;
            _outcomeReviewIssue = true;
            _retainedRestoreCanCloseRecovery = false;
            _resultSummary = "No matching stored configuration Restore outcome was confirmed. Recovery still requires review.";
            return;
        }
        RetainRestore(report, parent, outcome.ReportPersisted);
        _resultSummary = report.Status == RestoreStatus.Succeeded
            ? outcome.RestoredAndRecorded ? _descriptor.Text.RestoreSucceeded
            : "Core reported the stored originals restored, but the saved receipt or workflow completion still requires review."
            : "Restore was blocked or failed. The saved original and recovery review remain available; no restored state is claimed.";
    }

    /// <summary>
    /// A report that does not match its parent is not retained and only raises review flags.
    /// </summary>
    private void RetainRestore(TweakRestoreReport report, BackupReference parent, bool persisted)
    {
        if (!Matches(report, parent)) {
            _requiresRecoveryReview = true;
            _outcomeReviewIssue = true;
            return;
        }
        // A detached copy is kept, so receipt confirmation and presentation updates can compare
        // against it later.
        _retainedRestoreReport = Copy(report);
        _retainedRestoreParent = parent;
        _retainedRestorePersisted = persisted;
        _retainedRestoreCanCloseRecovery = report.Status == RestoreStatus.Succeeded;
        _savedReceiptReadIssue = false;
        // Recovery closes right away only for a successful, persisted report. Otherwise it stays
        // under review until a later receipt confirmation or history closes it.
        if (report.Status == RestoreStatus.Succeeded && persisted)
            CompleteRecovery(parent);
        else
            _requiresRecoveryReview = true;
    }

    private void CompleteRecovery(BackupReference parent)
    {
        // Only the exact original held by this session can be closed; any other reference leaves
        // all state unchanged.
        if (_outstandingOriginal != parent)
            return;
        _outstandingOriginal = null;
        _requiresRecoveryReview = false;
        // Also drops the transaction from the history recovery set, so RequiresRecoveryReview can
        // become false without waiting for another snapshot.
        _historyRecoveryTransactions.Remove(parent.TransactionId);
        if (_reviewedRestore == parent)
            _reviewedRestore = null;
    }

    private async Task RefreshHistoryAsync()
    {
        try {
            await _refreshHistory();
        } catch (Exception) {
            SetHistoryUnavailable();
        }
    }

    /// <summary>
    /// A restore report matches when its family and source transaction agree, its restore
    /// transaction id is non-empty and its status is defined.
    /// </summary>
    private bool Matches(TweakRestoreReport report, BackupReference parent) =>
        report.TweakId == _descriptor.Id && report.SourceTransactionId == parent.TransactionId &&
        report.RestoreTransactionId != Guid.Empty && Enum.IsDefined(report.Status);

    /// <summary>
    /// Requires complete history and a record for the same transaction and backup reference as the
    /// stored candidate.
    /// </summary>
    private bool IsCurrentCandidate(GeneralSafeActionHistoryRecord record) =>
        _historyComplete && _candidate is { } owned && record.CanRestore &&
        record.Result.TweakId == _descriptor.Id &&
        record.Transaction.TransactionId == owned.TransactionId &&
        record.Result.Backup == owned.Reference;

    private bool NativeAvailable()
    {
        try {
            return _nativeQualificationReason() is null;
        } catch (Exception) {
            return false;
        }
    }

    private SystemProfile? Profile()
    {
        try {
            return _cachedProfile();
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Treats a throwing start check as false, so a callback error blocks starting instead of
    /// surfacing through a binding.
    /// </summary>
    private static bool Safe(Func<bool> callback)
    {
        try {
            return callback();
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Replaces both nested reports with serialized copies, leaving the other record members as
    /// they are.
    /// </summary>
    private static StoredRegistryApplyPresentation Snapshot(
        StoredRegistryApplyPresentation value) => value with {
            Transaction = value.Transaction is null ? null : Copy(value.Transaction),
            ImmediateRestore = value.ImmediateRestore is null ? null : Copy(value.ImmediateRestore)
        };

    private static StoredRegistryRestorePresentation Snapshot(
        StoredRegistryRestorePresentation value) => value with {
            Restore = value.Restore is null ? null : Copy(value.Restore)
        };

    /// <summary>
    /// Round-trips through JSON to get new instances. A null deserialization result is rejected,
    /// which callers see as an exception.
    /// </summary>
    private static T Copy<T>(T value) where T : class =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value)) ??
        throw new InvalidDataException("The retained workflow outcome is incomplete.");

    /// <summary>
    /// Changes to unrelated or unnamed editor properties keep the confirmation.
    /// </summary>
    private void EditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is { } property &&
            _editorProperties.Contains(property, StringComparer.Ordinal))
            InvalidateConfirmation();
    }

    /// <summary>Editing acknowledgements also requires a fresh current-session request confirmation.</summary>
    private void InvalidateConfirmation()
    {
        _confirmedRequest = null;
        Notify();
    }

    /// <summary>
    /// IsBusy is raised separately because Notify's list does not include it.
    /// </summary>
    private void SetBusy(bool value)
    {
        _isBusy = value;
        OnPropertyChanged(nameof(IsBusy));
        Notify();
    }

    private void Notify()
    {
        // Every derived property is raised after each change, because most depend on several
        // fields and on callbacks whose answers can change.
        foreach (var property in new[] {
                     nameof(CanEdit), nameof(HasConfirmedRequest), nameof(HasReviewedRestore),
                     nameof(HasOwnedOriginal),
                     nameof(RequiresRecoveryReview), nameof(HasOutcomeReviewIssue),
                     nameof(LastTransactionPersisted), nameof(LastRestoreReportPersisted),
                     nameof(CanConfirmRequest), nameof(CanApply), nameof(CanReviewRestore),
                     nameof(CanRestore), nameof(CanConfirmSavedRestoreReport),
                     nameof(ConfirmationSummary), nameof(RestoreReviewSummary),
                     nameof(RestoreSourceLabel), nameof(ResultSummary),
                     nameof(QualificationSummary)
                 })
            OnPropertyChanged(property);
        ConfirmRequestCommand.RaiseCanExecuteChanged();
        ApplyCommand.RaiseCanExecuteChanged();
        ReviewRestoreCommand.RaiseCanExecuteChanged();
        RestoreCommand.RaiseCanExecuteChanged();
        ConfirmSavedRestoreReportCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Pairs the history transaction id with its saved backup reference, so candidate checks
    /// compare both.
    /// </summary>
    private sealed record RestoreCandidate(Guid TransactionId, BackupReference Reference);
}
