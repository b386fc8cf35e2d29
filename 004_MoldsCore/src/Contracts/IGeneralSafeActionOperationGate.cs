/*
 * AcquireAsync returns an IAsyncDisposable, so callers release what they acquired by disposing it,
 * for example with await using.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Molds.Core.Contracts;

public interface IGeneralSafeActionOperationGate
{
    ValueTask<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken);
}
