/*
 * Immutable outcome report for one transaction that must be built with an object initializer,
 * because six of its properties are required. Tweaks and Timeline default to empty lists, so a
 * report that never sets them serializes empty arrays.
 */
using Molds.Core.Network;
using System.Text.Json.Serialization;

namespace Molds.Core.Domain;

public sealed record TransactionReport
{
    public required Guid TransactionId { get; init; }
    public required TransactionStatus Status { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    public required DateTimeOffset FinishedAtUtc { get; init; }
    public required bool RestartRequired { get; init; }
    public required string Summary { get; init; }
    public IReadOnlyList<TweakExecutionResult> Tweaks { get; init; } = [];
    public IReadOnlyList<StepRecord> Timeline { get; init; } = [];

    /// <summary>
    /// This and OriginalOwnerTransactionId are left out of the JSON entirely when null, rather than
    /// written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DnsCacheRepairReceipt? DnsCacheRepair { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? OriginalOwnerTransactionId { get; init; }
}
