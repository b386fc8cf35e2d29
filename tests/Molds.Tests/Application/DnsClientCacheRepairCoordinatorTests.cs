using System.Text.Json;
using Molds.Application.Networking;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Network;

namespace Molds.Tests.Application;

public sealed class DnsClientCacheRepairCoordinatorTests
{
    /// <summary>
    /// Sixty-four 'a' characters; changing the port to 64 'b' characters is how a changed local
    /// context is made.
    /// </summary>
    private static readonly string Fingerprint = new('a', 64);

    [Fact]
    public async Task Repair_records_intent_dispatches_once_and_publishes_a_readable_result()
    {
        var harness = new Harness();
        var request = await harness.Coordinator.PrepareAsync(CancellationToken.None);
        Assert.NotNull(request);

        var execution = await harness.Coordinator.ExecuteAsync(request, harness.Consent(request), CancellationToken.None);

        Assert.Equal(DnsCacheRepairOutcome.ReportedSucceeded, execution.Outcome);
        Assert.Equal(DnsCacheRepairFailureCode.None, execution.FailureCode);
        // The intent and the result must both be persisted and the result journalled before
        // success counts.
        Assert.True(execution.IntentPersistenceConfirmed && execution.ResultPersistenceConfirmed && execution.ResultJournalAcknowledged);
        Assert.False(execution.RequiresReview);
        // Exactly one flush is dispatched.
        Assert.Equal(1, harness.Port.FlushCalls);
        // The outcome read back from storage must match the one returned.
        var readback = await harness.Coordinator.ReadPersistedAttemptAsync(request.AttemptId, CancellationToken.None);
        Assert.Equal(DnsCacheRepairReadbackStatus.Completed, readback.Status);
        Assert.Equal(DnsCacheRepairOutcome.ReportedSucceeded, readback.Outcome);
        Assert.True(readback.ResultJournalAcknowledged);
        var view = new DnsClientCacheRepairPresentationFactory().Create(execution);
        Assert.Equal(DnsClientCacheRepairPresentationState.ReportedSucceeded, view.State);
        Assert.False(view.RequiresReview);
    }

    /// <summary>
    /// A command that started and exited with 5 is a reported failure. One that never started
    /// counts as not entered. The persisted outcome must match in both cases.
    /// </summary>
    [Theory]
    [InlineData(true, 5, DnsCacheRepairOutcome.ReportedFailed)]
    [InlineData(false, null, DnsCacheRepairOutcome.NotEntered)]
    public async Task Command_observation_decides_the_recorded_outcome(bool started, int? exitCode, DnsCacheRepairOutcome expected)
    {
        var harness = new Harness();
        harness.Port.Observation = new DnsCacheRepairCommandObservation(started, exitCode);
        var request = (await harness.Coordinator.PrepareAsync(CancellationToken.None))!;

        var execution = await harness.Coordinator.ExecuteAsync(request, harness.Consent(request), CancellationToken.None);

        Assert.Equal(expected, execution.Outcome);
        var readback = await harness.Coordinator.ReadPersistedAttemptAsync(request.AttemptId, CancellationToken.None);
        Assert.Equal(expected, readback.Outcome);
    }

    [Fact]
    public async Task A_fault_after_dispatch_is_recorded_as_unknown_and_requires_review()
    {
        var harness = new Harness();
        // The flush faults after dispatch, so the command may have run. The outcome is
        // CompletionUnknown with review required, yet the result is still persisted.
        harness.Port.FlushFault = new IOException("pipe closed");
        var request = (await harness.Coordinator.PrepareAsync(CancellationToken.None))!;

        var execution = await harness.Coordinator.ExecuteAsync(request, harness.Consent(request), CancellationToken.None);

        Assert.Equal(DnsCacheRepairOutcome.CompletionUnknown, execution.Outcome);
        Assert.Equal(DnsCacheRepairFailureCode.ProviderFailure, execution.FailureCode);
        Assert.True(execution.DispatchAttempted);
        Assert.True(execution.RequiresReview);
        Assert.True(execution.ResultPersistenceConfirmed);
        var view = new DnsClientCacheRepairPresentationFactory().Create(execution);
        Assert.Equal(DnsClientCacheRepairPresentationState.CompletionUnknown, view.State);
        Assert.True(view.RequiresReview);
    }

    [Fact]
    public async Task A_changed_context_stops_before_any_evidence_or_dispatch()
    {
        var harness = new Harness();
        var request = (await harness.Coordinator.PrepareAsync(CancellationToken.None))!;
        // The fingerprint changes between prepare and execute, so execution must stop with no
        // flush and no saved report.
        harness.Port.Fingerprint = new string('b', 64);

        var execution = await harness.Coordinator.ExecuteAsync(request, harness.Consent(request), CancellationToken.None);

        Assert.Equal(DnsCacheRepairFailureCode.ContextChanged, execution.FailureCode);
        Assert.Equal(DnsCacheRepairOutcome.NotEntered, execution.Outcome);
        Assert.Equal(0, harness.Port.FlushCalls);
        Assert.Empty(harness.Reports.Saved);
    }

    [Fact]
    public async Task An_attempt_is_never_dispatched_twice()
    {
        var harness = new Harness();
        var request = (await harness.Coordinator.PrepareAsync(CancellationToken.None))!;
        await harness.Coordinator.ExecuteAsync(request, harness.Consent(request), CancellationToken.None);

        // Replaying the same request is refused as AlreadyAttempted. It is shown as NotEntered but
        // still requires review.
        var second = await harness.Coordinator.ExecuteAsync(request, harness.Consent(request), CancellationToken.None);

        Assert.Equal(DnsCacheRepairFailureCode.AlreadyAttempted, second.FailureCode);
        Assert.Equal(1, harness.Port.FlushCalls);
        var view = new DnsClientCacheRepairPresentationFactory().Create(second);
        Assert.Equal(DnsClientCacheRepairPresentationState.NotEntered, view.State);
        Assert.True(view.RequiresReview);
    }

    private sealed class Harness
    {
        /// <summary>
        /// A fixed instant makes the consent time and both observation times equal.
        /// </summary>
        public FixedClock Clock { get; } = new(new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero));
        public FakePort Port { get; }
        public MemoryReportStore Reports { get; } = new();
        public DnsClientCacheRepairCoordinator Coordinator { get; }

        public Harness()
        {
            Port = new FakePort(Clock);
            Coordinator = new DnsClientCacheRepairCoordinator(Port, new MemoryJournal(), Reports, new OpenGate(), Clock);
        }

        public DnsCacheRepairConsent Consent(DnsCacheRepairRequest request) =>
            new(request.AttemptId, request.ScopeRevision, DnsCacheRepairReceipt.CurrentConsent, Clock.UtcNow, true, true, true);
    }

    private sealed class FixedClock(DateTimeOffset now) : IClock
    {
        public DateTimeOffset UtcNow { get; } = now;
    }

    private sealed class FakePort(IClock clock) : IDnsClientCacheRepairPort
    {
        public string Fingerprint { get; set; } = DnsClientCacheRepairCoordinatorTests.Fingerprint;
        public DnsCacheRepairCommandObservation Observation { get; set; } = new(true, 0);
        public Exception? FlushFault { get; set; }
        public int FlushCalls { get; private set; }
        public string? QualificationPendingReason => null;

        public ValueTask<DnsCacheRepairScopeObservation> ObserveLocalContextAsync(CancellationToken token) =>
            ValueTask.FromResult(new DnsCacheRepairScopeObservation(Fingerprint, clock.UtcNow, clock.UtcNow));

        public ValueTask<DnsCacheRepairCommandObservation> FlushLocalCacheAsync(CancellationToken token)
        {
            FlushCalls++;
            // The call is counted before any fault, so a faulting flush still counts as a
            // dispatch.
            return FlushFault is null ? ValueTask.FromResult(Observation) : ValueTask.FromException<DnsCacheRepairCommandObservation>(FlushFault);
        }
    }

    private sealed class MemoryJournal : IExecutionJournal
    {
        public ValueTask WriteAsync(StepRecord entry, CancellationToken cancellationToken) => ValueTask.CompletedTask;
    }

    /// <summary>
    /// The gate hands itself back as the lease, and disposing it does nothing, so no lock is held.
    /// </summary>
    private sealed class OpenGate : IGeneralSafeActionOperationGate, IAsyncDisposable
    {
        public ValueTask<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken) => ValueTask.FromResult<IAsyncDisposable>(this);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class MemoryReportStore : ITransactionReportStore
    {
        public Dictionary<Guid, string> Saved { get; } = [];

        public ValueTask SaveAsync(TransactionReport report, CancellationToken cancellationToken)
        {
            // Add throws on a repeated TransactionId, so a second save of one report fails the
            // test. Storing JSON makes a load go through serialization.
            Saved.Add(report.TransactionId, JsonSerializer.Serialize(report));
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// An unknown id faults with FileNotFoundException.
        /// </summary>
        public ValueTask<TransactionReport> LoadAsync(Guid transactionId, CancellationToken cancellationToken) =>
            Saved.TryGetValue(transactionId, out var json)
                ? ValueTask.FromResult(JsonSerializer.Deserialize<TransactionReport>(json)!)
                : ValueTask.FromException<TransactionReport>(new FileNotFoundException());

        /// <summary>
        /// These two throw, so any call to them fails the test.
        /// </summary>
        public ValueTask<IReadOnlyList<TransactionReport>> LoadRecentAsync(int maximumCount, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public ValueTask<ReportStoreScan<TransactionReport>> LoadAllAsync(CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }
}
