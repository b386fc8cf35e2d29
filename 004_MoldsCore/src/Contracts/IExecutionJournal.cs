/*
 * Receives one StepRecord per asynchronous WriteAsync call, with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface IExecutionJournal
{
    ValueTask WriteAsync(StepRecord entry, CancellationToken cancellationToken);
}
