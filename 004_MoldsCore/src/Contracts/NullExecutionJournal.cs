using Molds.Core.Domain;

namespace Molds.Core.Contracts;

/// <summary>
/// Journal sink that discards every step, for callers that run without durable auditing.
/// </summary>
public sealed class NullExecutionJournal : IExecutionJournal
{
    public static NullExecutionJournal Instance { get; } = new();

    private NullExecutionJournal()
    {
    }

    public ValueTask WriteAsync(StepRecord entry, CancellationToken cancellationToken) => ValueTask.CompletedTask;
}
