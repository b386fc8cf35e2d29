/*
 * Decides from a tweak's metadata alone whether it may run, returning a
 * TweakExecutionAuthorization.
 */
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface ITweakExecutionAuthorizer
{
    TweakExecutionAuthorization Authorize(TweakMetadata metadata);
}
