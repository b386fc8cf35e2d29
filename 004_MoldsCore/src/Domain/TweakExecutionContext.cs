/*
 * Bundles one transaction's id, start time, system profile and properties; JSON serialization
 * skips the internally initialized mutation scope.
 */
using System.Text.Json.Serialization;
using Molds.Core.Contracts;

namespace Molds.Core.Domain;

public sealed record TweakExecutionContext(
    Guid TransactionId,
    DateTimeOffset StartedAtUtc,
    SystemProfile System,
    IReadOnlyDictionary<string, string> Properties)
{
    [JsonIgnore]
    public IResourceMutationExecutionScope? ResourceMutations { get; internal init; }
}
