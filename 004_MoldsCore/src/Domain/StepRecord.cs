/*
 * Positional record for one timeline step of a tweak in a transaction; a null ResourceMutation is
 * dropped from JSON.
 */
using System.Text.Json.Serialization;

namespace Molds.Core.Domain;

public sealed record StepRecord(
    Guid TransactionId,
    string TweakId,
    StepStage Stage,
    StepOutcome Outcome,
    string Message,
    DateTimeOffset TimestampUtc)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ResourceMutationRecord? ResourceMutation { get; init; }
}
