/*
 * Detects the system profile asynchronously; the cancellation token has a default, so callers may
 * leave it out.
 */
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface ISystemDetector
{
    ValueTask<SystemProfile> DetectAsync(CancellationToken cancellationToken = default);
}
