/*
 * Runs one consented flush of the local DNS client cache and records durable evidence of the
 * attempt. PrepareAsync reads the local context and returns a request with a fresh attempt id and
 * completion-report id. ExecuteAsync checks the request against its consent, refuses attempt ids
 * it has already seen, takes the operation-gate lease and runs RunHeldAsync. RunHeldAsync
 * re-checks its preconditions, saves an intent report, writes journal steps and dispatches the
 * flush through the port. FinishAsync then journals the outcome and saves a result report.
 * ReadPersistedAttemptAsync later reads that report pair back and checks that the two reports
 * match.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Network;

namespace Molds.Application.Networking;

public sealed class DnsClientCacheRepairCoordinator
{
    /// <summary>
    /// Every journal step record carries this id, so the journal entries of one attempt can be
    /// grouped by operation as well as by attempt id.
    /// </summary>
    public const string OperationId = "network.repair-local-dns-client-cache";
    /// <summary>
    /// The window is measured from PreparedAtUtc and checked several times. For example, with
    /// preparation at 12:00:00, a reading at 12:10:00 still passes, but 12:10:01 is expired.
    /// </summary>
    public static readonly TimeSpan ReviewLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Used only in SaveAndConfirmOnceAsync, where the saved and reloaded reports are both
    /// serialized and the two texts are compared.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Mutable state for one ExecuteAsync call. Its flags record how far the attempt got, so the
    /// catch blocks can choose a failure code and decide whether a result report is still owed.
    /// </summary>
    private sealed class Attempt
    {
        internal Molds.Core.Network.DnsCacheRepairOutcome Outcome;
        internal DnsCacheRepairFailureCode Failure;
        internal DnsCacheRepairCommandObservation Observation;
        /// <summary>
        /// Only LeaseReleased starts as true: an attempt that never acquires a lease has nothing
        /// left unreleased. A failed DisposeAsync is the only place that sets it to false.
        /// </summary>
        internal bool DispatchAttempted, OutcomeAcquired, IntentPersistenceAttempted, IntentConfirmed,
            FinalPublicationAttempted, ResultConfirmed, JournalAcknowledged, LeaseReleased = true;
        /// <summary>
        /// Holds the latest time ObservedNow returned in this attempt. It stays null until the
        /// first reading.
        /// </summary>
        internal DateTimeOffset? ObservationFloor;
        internal TransactionReport ResultReport;
        /// <summary>
        /// OutcomeAcquired, FinalPublicationAttempted and ObservationFloor are not copied into the
        /// returned execution, because they only steer the coordinator.
        /// </summary>
        internal DnsCacheRepairExecution Freeze() => new(Outcome, Failure, Observation, DispatchAttempted,
            IntentPersistenceAttempted, IntentConfirmed, ResultConfirmed, JournalAcknowledged, LeaseReleased,
            ResultReport);
    }
    private readonly IDnsClientCacheRepairPort _port;
    private readonly IExecutionJournal _journal;
    private readonly ITransactionReportStore _reports;
    private readonly IGeneralSafeActionOperationGate _operationGate;
    private readonly IClock _clock;
    /// <summary>
    /// Holds attempt ids that passed validation in this instance. The shown code never removes an
    /// entry, so each id is dispatched at most once per coordinator even after a failed attempt.
    /// The byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _attempted = [];
    public DnsClientCacheRepairCoordinator(IDnsClientCacheRepairPort port, IExecutionJournal journal,
        ITransactionReportStore reports, IGeneralSafeActionOperationGate operationGate, IClock? clock = null)
    { _port = port ?? throw new ArgumentNullException(nameof(port)); _journal = journal ?? throw new ArgumentNullException(nameof(journal));
      // Only the shared NullExecutionJournal instance is refused, and it is matched by reference,
      // so any other journal object is accepted.
      if (ReferenceEquals(journal, NullExecutionJournal.Instance)) throw new ArgumentException("DNS repair requires its durable execution journal.", nameof(journal));
      _reports = reports ?? throw new ArgumentNullException(nameof(reports)); _operationGate = operationGate ?? throw new ArgumentNullException(nameof(operationGate)); _clock = clock ?? SystemClock.Instance; }
    /// <summary>
    /// A non-null reason means the port is not qualified yet. Prepare returns null in that case,
    /// and every execute path stops with Unavailable.
    /// </summary>
    public string? QualificationPendingReason => _port.QualificationPendingReason;
    /// <summary>
    /// The port's context read is bracketed by two clock readings so ValidateScope can require the
    /// observation to fall between them. The later reading becomes PreparedAtUtc and starts the
    /// ReviewLifetime window.
    /// </summary>
    public async ValueTask<DnsCacheRepairRequest?> PrepareAsync(CancellationToken token)
    { token.ThrowIfCancellationRequested(); if (_port.QualificationPendingReason is not null) return null;
      var before = Now(); var scope = await _port.ObserveLocalContextAsync(token).ConfigureAwait(false); var after = Now();
      token.ThrowIfCancellationRequested(); ValidateScope(scope, before, after);
      return new DnsCacheRepairRequest(Guid.NewGuid(), Guid.NewGuid(), scope.ContextFingerprint, after); }
    /// <summary>
    /// Apart from the null checks, recoverable failures do not escape. Every result, including a
    /// refused one, comes back as a frozen execution carrying a failure code.
    /// </summary>
    public async ValueTask<DnsCacheRepairExecution> ExecuteAsync(DnsCacheRepairRequest request, DnsCacheRepairConsent consent, CancellationToken token)
    { ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(consent);
      var state = new Attempt();
      // A request that fails validation is not added to _attempted, so the same request can be
      // tried again later. For example, a request whose consent time is still in the future fails
      // now and may pass later.
      try { ValidateRequest(request, consent, Now()); }
      catch (Exception exception) when (Recoverable(exception)) { state.Failure = DnsCacheRepairFailureCode.InvalidRequest; return state.Freeze(); }
      // The duplicate check runs only after validation, so a repeated id is refused before any
      // lease, read or write.
      if (!_attempted.TryAdd(request.AttemptId, 0)) { state.Failure = DnsCacheRepairFailureCode.AlreadyAttempted; return state.Freeze(); }
      IAsyncDisposable? lease = null;
      try
      { token.ThrowIfCancellationRequested(); if (_port.QualificationPendingReason is not null) { state.Failure = DnsCacheRepairFailureCode.Unavailable; return state.Freeze(); }
        // The lease is held for the whole of RunHeldAsync and released in the finally block,
        // whether the run succeeds or fails.
        lease = await _operationGate.AcquireAsync(token).ConfigureAwait(false); await RunHeldAsync(request, consent, state, token).ConfigureAwait(false); }
      catch (Exception exception) when (Recoverable(exception))
      { if (state.DispatchAttempted && !state.OutcomeAcquired) state.Outcome = Molds.Core.Network.DnsCacheRepairOutcome.CompletionUnknown;
        // A failure code already set by RunHeldAsync is kept. Otherwise cancellation maps to
        // before or after dispatch, and any other exception maps to ProviderFailure after dispatch
        // or PreflightFailed before it. For example, a clock regression in ObservedNow during the
        // pre-dispatch checks gives PreflightFailed.
        state.Failure = state.Failure != DnsCacheRepairFailureCode.None ? state.Failure : exception is OperationCanceledException ? (state.DispatchAttempted ? DnsCacheRepairFailureCode.CancelledAfterDispatch : DnsCacheRepairFailureCode.CancelledBeforeDispatch) : state.DispatchAttempted ? DnsCacheRepairFailureCode.ProviderFailure : DnsCacheRepairFailureCode.PreflightFailed;
        // A confirmed intent means a result report is owed. The FinalPublicationAttempted flag
        // stops a second publication when the exception came from inside FinishAsync itself.
        if (state.IntentConfirmed && !state.FinalPublicationAttempted) await FinishAsync(request, consent, state).ConfigureAwait(false); }
      finally { if (lease is not null) try { await lease.DisposeAsync().ConfigureAwait(false); } catch (Exception exception) when (Recoverable(exception)) { state.LeaseReleased = false; state.Failure = DnsCacheRepairFailureCode.OperationLeaseReleaseUnconfirmed; } }
      return state.Freeze(); }
    /// <summary>
    /// The checks are repeated under the lease because time passed while waiting for it. Each
    /// reading goes through ObservedNow, so the clock cannot move backwards within the attempt.
    /// </summary>
    private async ValueTask RunHeldAsync(DnsCacheRepairRequest request, DnsCacheRepairConsent consent, Attempt state, CancellationToken token)
    { token.ThrowIfCancellationRequested(); if (_port.QualificationPendingReason is not null) { state.Failure = DnsCacheRepairFailureCode.Unavailable; return; }
      // The expiry is checked here before ValidateRequest, so an old request gets
      // PreparationExpired rather than the generic PreflightFailed that the thrown exception would
      // produce.
      var heldNow = ObservedNow(state); if (heldNow - request.PreparedAtUtc > ReviewLifetime) { state.Failure = DnsCacheRepairFailureCode.PreparationExpired; return; } ValidateRequest(request, consent, heldNow);
      // A fresh context read must match the fingerprint captured at preparation. A mismatch stops
      // the attempt with ContextChanged before anything is written.
      var before = ObservedNow(state); var scope = await _port.ObserveLocalContextAsync(token).ConfigureAwait(false); var after = ObservedNow(state); ValidateScope(scope, before, after);
      token.ThrowIfCancellationRequested(); if (scope.ContextFingerprint != request.ContextFingerprint) { state.Failure = DnsCacheRepairFailureCode.ContextChanged; return; }
      // A report already stored under either id means these ids were used before, possibly by
      // another coordinator instance. The attempt stops without writing anything.
      if (await LoadIfPresentAsync(request.AttemptId, token).ConfigureAwait(false) is not null || await LoadIfPresentAsync(request.CompletionReportId, token).ConfigureAwait(false) is not null) { state.Failure = DnsCacheRepairFailureCode.ExistingEvidence; return; }
      // The intent report is stored under AttemptId, and the result report is stored under
      // CompletionReportId.
      var intent = Report(request, consent, ObservedNow(state), DnsCacheRepairPhase.Intent, null, null, null, false);
      state.IntentPersistenceAttempted = true;
      state.IntentConfirmed = await SaveAndConfirmOnceAsync(intent, token).ConfigureAwait(false);
      // Without a confirmed intent nothing is dispatched and no result report is written. The
      // catch in ExecuteAsync also publishes only after a confirmed intent.
      if (!state.IntentConfirmed) { state.Failure = DnsCacheRepairFailureCode.IntentPersistenceUnconfirmed; return; }
      // From this point the intent exists, so a journal failure still publishes a result through
      // FinishAsync. Cancellation maps to CancelledBeforeDispatch, and any other failure maps to
      // FinalEvidenceUnconfirmed.
      try
      { await _journal.WriteAsync(new StepRecord(request.AttemptId, OperationId, StepStage.Detection, StepOutcome.Succeeded,
            "Explicit local DNS cache troubleshooting requested; cache loss and no exact Restore accepted.", ObservedNow(state)), token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested(); await _journal.WriteAsync(new StepRecord(request.AttemptId, OperationId, StepStage.Apply, StepOutcome.Pending,
            "One local DNS client cache flush dispatch is pending; no configuration backup or Restore is claimed.", ObservedNow(state)), token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); }
      catch (Exception exception) when (Recoverable(exception))
      { state.Failure = exception is OperationCanceledException ? DnsCacheRepairFailureCode.CancelledBeforeDispatch : DnsCacheRepairFailureCode.FinalEvidenceUnconfirmed; await FinishAsync(request, consent, state).ConfigureAwait(false); return; }
      token.ThrowIfCancellationRequested();
      if (_port.QualificationPendingReason is not null) { state.Failure = DnsCacheRepairFailureCode.Unavailable; await FinishAsync(request, consent, state).ConfigureAwait(false); return; }
      // This is the second expiry check. Because the intent is already saved, an expired request
      // now also publishes a result report, whose outcome is whatever the attempt state holds at
      // this point.
      var dispatchStart = ObservedNow(state); if (dispatchStart - request.PreparedAtUtc > ReviewLifetime) { state.Failure = DnsCacheRepairFailureCode.PreparationExpired; await FinishAsync(request, consent, state).ConfigureAwait(false); return; }
      ValidateRequest(request, consent, dispatchStart);
      // This context read is bracketed by dispatchStart and startAfter, the same way as in
      // PrepareAsync.
      var startScope = await _port.ObserveLocalContextAsync(token).ConfigureAwait(false); var startAfter = ObservedNow(state); ValidateScope(startScope, dispatchStart, startAfter); token.ThrowIfCancellationRequested();
      // Only the final held pre-dispatch read is a no-mutation proof. Later provider/qualification/clock/context failures remain failure-after-dispatch-entry.
      if (_port.QualificationPendingReason is not null || startAfter - request.PreparedAtUtc > ReviewLifetime) { state.Failure = _port.QualificationPendingReason is not null ? DnsCacheRepairFailureCode.Unavailable : DnsCacheRepairFailureCode.PreparationExpired; await FinishAsync(request, consent, state).ConfigureAwait(false); return; }
      // A changed context after the intent was saved still publishes a result, with the failure
      // code ContextChanged.
      if (startScope.ContextFingerprint != request.ContextFingerprint) { state.Failure = DnsCacheRepairFailureCode.ContextChanged; await FinishAsync(request, consent, state).ConfigureAwait(false); return; }
      // From this flag until a command result is acquired every fallible path records/publishes Unknown rather than claiming a clean preflight.
      state.DispatchAttempted = true;
      // An observation must be consistent: an exit code is present exactly when ProcessStarted is
      // true. So started with exit 0 gives ReportedSucceeded, started with exit 1 gives
      // ReportedFailed, not started with no code gives NotEntered, and started with no code is
      // invalid.
      try { var observation = await _port.FlushLocalCacheAsync(token).ConfigureAwait(false);
        if (observation is null || observation.ProcessStarted != (observation.ExitCode is not null)) { state.Outcome = Molds.Core.Network.DnsCacheRepairOutcome.CompletionUnknown; state.Failure = DnsCacheRepairFailureCode.ProviderInvalidResult; }
        else { state.Observation = observation; state.Outcome = observation.ProcessStarted ? (observation.ExitCode == 0 ? Molds.Core.Network.DnsCacheRepairOutcome.ReportedSucceeded : Molds.Core.Network.DnsCacheRepairOutcome.ReportedFailed) : Molds.Core.Network.DnsCacheRepairOutcome.NotEntered; state.OutcomeAcquired = true; } }
      catch (Exception exception) when (Recoverable(exception)) { state.Outcome = Molds.Core.Network.DnsCacheRepairOutcome.CompletionUnknown; state.Failure = exception is OperationCanceledException ? DnsCacheRepairFailureCode.CancelledAfterDispatch : DnsCacheRepairFailureCode.ProviderFailure; }
      // The result is published after every dispatch, including provider failures and cancellation
      // caught above.
      await FinishAsync(request, consent, state).ConfigureAwait(false); }
    /// <summary>
    /// A trial result report is built first, so a report the policy rejects stops here before the
    /// journal is touched. One recorded time is shared by the journal entry and the saved report.
    /// </summary>
    private async ValueTask FinishAsync(DnsCacheRepairRequest request, DnsCacheRepairConsent consent, Attempt state)
    { state.FinalPublicationAttempted = true; DateTimeOffset recorded;
      try { recorded = ObservedNow(state); Report(request, consent, recorded, DnsCacheRepairPhase.Result, state.Outcome, Started(state), ExitCode(state), false); }
      catch (Exception exception) when (Recoverable(exception)) { state.Failure = DnsCacheRepairFailureCode.FinalEvidenceUnconfirmed; return; }
      // The step outcome follows the outcome: ReportedSucceeded gives Succeeded, NotEntered gives
      // Blocked, and anything else gives Failed. CancellationToken.None keeps cancellation from
      // skipping this write.
      try { var success = state.Outcome == Molds.Core.Network.DnsCacheRepairOutcome.ReportedSucceeded; await _journal.WriteAsync(new StepRecord(request.AttemptId, OperationId, StepStage.Apply, success ? StepOutcome.Succeeded : state.Outcome == Molds.Core.Network.DnsCacheRepairOutcome.NotEntered ? StepOutcome.Blocked : StepOutcome.Failed, ReasonSummary(state.Outcome, state.Failure), recorded), CancellationToken.None).ConfigureAwait(false); state.JournalAcknowledged = true; } catch (Exception exception) when (Recoverable(exception)) { state.JournalAcknowledged = false; }
      // The saved report carries the failure code as it stood before this line. The
      // FinalEvidenceUnconfirmed overwrite reaches only the returned execution.
      var final = Report(request, consent, recorded, DnsCacheRepairPhase.Result, state.Outcome, Started(state), ExitCode(state), state.JournalAcknowledged, state.Failure); state.ResultReport = final; state.ResultConfirmed = await SaveAndConfirmOnceAsync(final, CancellationToken.None).ConfigureAwait(false); if (!state.ResultConfirmed || !state.JournalAcknowledged) state.Failure = DnsCacheRepairFailureCode.FinalEvidenceUnconfirmed; }
    /// <summary>
    /// A save exception is ignored because the readback decides the result. For example, if a save
    /// throws on a collision but an identical report is already stored, this still returns true.
    /// </summary>
    private async ValueTask<bool> SaveAndConfirmOnceAsync(TransactionReport report, CancellationToken token)
    { // One save only. A not-visible collision is never reimplemented as overwrite/replace; confirmation accepts only an exactly equal already-present file.
      try { await _reports.SaveAsync(report, token).ConfigureAwait(false); } catch (Exception exception) when (Recoverable(exception)) { }
      try { var loaded = await _reports.LoadAsync(report.TransactionId, CancellationToken.None).ConfigureAwait(false); DnsCacheRepairReportPolicy.Validate(loaded); return JsonSerializer.Serialize(loaded, CanonicalJson) == JsonSerializer.Serialize(report, CanonicalJson); }
      catch (Exception exception) when (Recoverable(exception)) { return false; } }
    /// <summary>
    /// Only a missing file or directory counts as absent. Any other load error propagates, and
    /// ExecuteAsync then maps it to a failure code.
    /// </summary>
    private async ValueTask<TransactionReport?> LoadIfPresentAsync(Guid id, CancellationToken token)
    { try { return await _reports.LoadAsync(id, token).ConfigureAwait(false); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; } }
    /// <summary>
    /// The revision strings must equal these exact literals, the consent must name the same
    /// attempt, and now must not precede consent acceptance. A throwaway intent report is also
    /// built so that the report policy rules are checked before any state changes.
    /// </summary>
    private static void ValidateRequest(DnsCacheRepairRequest request, DnsCacheRepairConsent consent, DateTimeOffset now)
    { if (consent.AttemptId != request.AttemptId || request.ScopeRevision != "local-dns-client-cache-flush-v1" || consent.ScopeRevision != request.ScopeRevision || consent.ConsentRevision != "dns-cache-loss-v1" || now < consent.AcceptedAtUtc || now - request.PreparedAtUtc > ReviewLifetime) throw new InvalidDataException("DNS repair request, consent or preparation interval differs."); Report(request, consent, now, DnsCacheRepairPhase.Intent, null, null, null, false); }
    /// <summary>
    /// The fingerprint must be exactly 64 hex characters and both timestamps must be UTC. The
    /// observation must also lie within the bracket. For example, with before 10:00:00 and after
    /// 10:00:02, a start of 09:59:59 is rejected.
    /// </summary>
    private static void ValidateScope(DnsCacheRepairScopeObservation? value, DateTimeOffset before, DateTimeOffset after)
    { if (value is null || value.ContextFingerprint is not { Length: 64 } || value.ContextFingerprint.Any(c => !Uri.IsHexDigit(c)) || value.StartedAtUtc.Offset != TimeSpan.Zero || value.FinishedAtUtc.Offset != TimeSpan.Zero || value.StartedAtUtc < before || value.FinishedAtUtc < value.StartedAtUtc || value.FinishedAtUtc > after || after < before) throw new InvalidDataException("DNS repair acquired logical context is missing or outside its observation interval."); }
    /// <summary>
    /// Equal consecutive readings are allowed; only a reading earlier than the previous one in this
    /// attempt throws.
    /// </summary>
    private DateTimeOffset ObservedNow(Attempt state)
    {
        var now = Now();
        if (state.ObservationFloor is { } floor && now < floor) throw new InvalidDataException("DNS repair observation clock regressed within this attempt.");
        state.ObservationFloor = now;
        return now;
    }
    /// <summary>
    /// The default DateTimeOffset and any reading with a non-zero offset are rejected, so every
    /// timestamp in the reports is UTC.
    /// </summary>
    private DateTimeOffset Now() { var now = _clock.UtcNow; if (now == default || now.Offset != TimeSpan.Zero) throw new InvalidDataException("DNS repair requires a valid UTC observation."); return now; }
    /// <summary>
    /// The phase chooses the transaction id, the status and the summary. StartedAtUtc is always the
    /// preparation time. In the Result phase a null outcome throws when outcome!.Value is read.
    /// </summary>
    private static TransactionReport Report(DnsCacheRepairRequest request, DnsCacheRepairConsent consent, DateTimeOffset recorded,
        DnsCacheRepairPhase phase, Molds.Core.Network.DnsCacheRepairOutcome? outcome, bool? started,
        int? exitCode, bool journal, DnsCacheRepairFailureCode reason = DnsCacheRepairFailureCode.None)
    { var r = new TransactionReport { TransactionId = phase == DnsCacheRepairPhase.Intent ? request.AttemptId : request.CompletionReportId,
        Status = phase == DnsCacheRepairPhase.Intent ? TransactionStatus.DnsCacheRepairIntentRecorded : TransactionStatus.DnsCacheRepairResultRecorded,
        StartedAtUtc = request.PreparedAtUtc, FinishedAtUtc = recorded, RestartRequired = false,
        Summary = phase == DnsCacheRepairPhase.Intent ? "DNS cache repair intent recorded; dispatch and completion are not demonstrated." : ReasonSummary(outcome!.Value, reason),
        DnsCacheRepair = new DnsCacheRepairReceipt { SchemaVersion = 1, AttemptId = request.AttemptId,
            CompletionReportId = request.CompletionReportId, ContextFingerprint = request.ContextFingerprint,
            PreparedAtUtc = request.PreparedAtUtc, ConsentAtUtc = consent.AcceptedAtUtc, RecordedAtUtc = recorded,
            ScopeRevision = request.ScopeRevision, ConsentRevision = consent.ConsentRevision, TroubleshootingRequested = consent.TroubleshootingRequested,
            CacheLossAccepted = consent.CacheLossAccepted, NoExactRestoreAccepted = consent.NoExactRestoreAccepted, Phase = phase,
            Outcome = outcome, ProcessStarted = started, ExitCode = exitCode, ResultJournalAcknowledged = journal } };
        DnsCacheRepairReportPolicy.Validate(r); return r; }
    /// <summary>
    /// The reason is the failure enum's name. For example, a clean success yields a summary
    /// starting "DNS_CACHE_REPAIR_REASON_None:".
    /// </summary>
    private static string ReasonSummary(Molds.Core.Network.DnsCacheRepairOutcome outcome, DnsCacheRepairFailureCode reason) => $"DNS_CACHE_REPAIR_REASON_{reason}: {Summary(outcome)}";
    /// <summary>
    /// Any outcome other than the three named here, including CompletionUnknown, gets the
    /// unknown-completion text.
    /// </summary>
    private static string Summary(Molds.Core.Network.DnsCacheRepairOutcome value) => value switch
    { Molds.Core.Network.DnsCacheRepairOutcome.NotEntered => "DNS cache repair was not entered; no cache Restore is claimed.", Molds.Core.Network.DnsCacheRepairOutcome.ReportedSucceeded => "The local DNS cache command reported completion. Cache state, DNS health and performance were not verified; exact Restore is unavailable.", Molds.Core.Network.DnsCacheRepairOutcome.ReportedFailed => "The local DNS cache command reported failure. Partial effects remain possible; exact Restore is unavailable.", _ => "DNS cache repair completion is unknown. Do not repeat this attempt automatically; preserve its intent and inspect the result. Exact Restore is unavailable." };
    /// <summary>
    /// CompletionUnknown yields a null ProcessStarted. Any other outcome without an observation
    /// reports false.
    /// </summary>
    private static bool? Started(Attempt state) => state.Outcome is Molds.Core.Network.DnsCacheRepairOutcome.CompletionUnknown ? null : state.Observation?.ProcessStarted ?? false;
    /// <summary>
    /// An exit code is reported only for ReportedSucceeded or ReportedFailed, because those are the
    /// outcomes where the process ran.
    /// </summary>
    private static int? ExitCode(Attempt state) => state.Outcome is Molds.Core.Network.DnsCacheRepairOutcome.ReportedSucceeded or Molds.Core.Network.DnsCacheRepairOutcome.ReportedFailed ? state.Observation?.ExitCode : null;
    /// <summary>
    /// Every exception except these two is treated as recoverable, so the catch filters in this
    /// class handle all other failures.
    /// </summary>
    private static bool Recoverable(Exception error) => error is not (OutOfMemoryException or AccessViolationException);
    /// <summary>
    /// Read-only reconciliation resolves the exactly named receipt pair.
    /// </summary>
    public async ValueTask<DnsCacheRepairReadback> ReadPersistedAttemptAsync(Guid attemptId, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // An empty id cannot name a report pair, so it is reported as InvalidEvidence without
        // reading any storage.
        if (attemptId == Guid.Empty) return new(attemptId, DnsCacheRepairReadbackStatus.InvalidEvidence);
        var (intentReport, intentStatus) = await LoadForReadbackAsync(attemptId, DnsCacheRepairReadbackStatus.MissingIntent, token).ConfigureAwait(false);
        if (intentStatus is { } missingOrInvalid) return new(attemptId, missingOrInvalid);
        // The loaded report must hold an Intent-phase receipt for this same attempt id.
        if (intentReport?.DnsCacheRepair is not { Phase: DnsCacheRepairPhase.Intent } intent || intent.AttemptId != attemptId) return new(attemptId, DnsCacheRepairReadbackStatus.InvalidEvidence);
        // A missing result report means the intent was saved but no result followed, which is
        // reported as IncompleteIntent.
        var (resultReport, resultStatus) = await LoadForReadbackAsync(intent.CompletionReportId, DnsCacheRepairReadbackStatus.IncompleteIntent, token).ConfigureAwait(false);
        if (resultStatus is { } unavailable) return new(attemptId, unavailable);
        // The result must match the intent on every field fixed at preparation and consent, and it
        // cannot be recorded earlier than the intent.
        if (resultReport?.DnsCacheRepair is not { Phase: DnsCacheRepairPhase.Result } result || !SameReadbackAttempt(intent, result) || result.RecordedAtUtc < intent.RecordedAtUtc) return new(attemptId, DnsCacheRepairReadbackStatus.InvalidEvidence);
        token.ThrowIfCancellationRequested();
        // The Completed status carries the result's outcome and whether the result was journalled.
        return new(attemptId, DnsCacheRepairReadbackStatus.Completed, result.Outcome, result.ResultJournalAcknowledged);
    }
    /// <summary>
    /// A null status means the report loaded, its id matches and it passed policy validation.
    /// Cancellation is always rethrown, and each catch rechecks the token so that cancellation wins
    /// over any status.
    /// </summary>
    private async ValueTask<(TransactionReport? Report, DnsCacheRepairReadbackStatus? Missing)> LoadForReadbackAsync(Guid reportId, DnsCacheRepairReadbackStatus missing, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            var report = await _reports.LoadAsync(reportId, token).ConfigureAwait(false); token.ThrowIfCancellationRequested();
            // A report stored under another transaction id counts as evidence that does not fit.
            if (report is null || report.TransactionId != reportId) return (null, DnsCacheRepairReadbackStatus.InvalidEvidence);
            DnsCacheRepairReportPolicy.Validate(report); token.ThrowIfCancellationRequested(); return (report, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (FileNotFoundException) { token.ThrowIfCancellationRequested(); return (null, missing); }
        catch (DirectoryNotFoundException) { token.ThrowIfCancellationRequested(); return (null, missing); }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or ArgumentException)
        { token.ThrowIfCancellationRequested(); return (null, DnsCacheRepairReadbackStatus.InvalidEvidence); }
        catch (Exception exception) when (Recoverable(exception)) { token.ThrowIfCancellationRequested(); return (null, DnsCacheRepairReadbackStatus.Unreadable); }
    }
    /// <summary>
    /// Phase, outcome, recorded time, process fields and the journal flag are excluded because they
    /// legitimately differ between the intent and result receipts.
    /// </summary>
    private static bool SameReadbackAttempt(DnsCacheRepairReceipt intent, DnsCacheRepairReceipt result)
        => intent.SchemaVersion == result.SchemaVersion && intent.AttemptId == result.AttemptId && intent.CompletionReportId == result.CompletionReportId
           && intent.ContextFingerprint == result.ContextFingerprint && intent.PreparedAtUtc == result.PreparedAtUtc && intent.ConsentAtUtc == result.ConsentAtUtc
           && intent.ScopeRevision == result.ScopeRevision && intent.ConsentRevision == result.ConsentRevision && intent.TroubleshootingRequested == result.TroubleshootingRequested
           && intent.CacheLossAccepted == result.CacheLossAccepted && intent.NoExactRestoreAccepted == result.NoExactRestoreAccepted;
}
