/*
 * Records which owner applied a tweak's mutation targets, in which transaction, and when.
 */
namespace Molds.Core.Execution;

using Molds.Core.Domain;

public sealed record MutationTargetOwner(
    string OwnerId,
    string TweakId,
    Guid TransactionId,
    DateTimeOffset AppliedAtUtc,
    IReadOnlyCollection<MutationTarget> Targets);
