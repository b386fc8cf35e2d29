/*
 * Holds the facts of one DNS cache repair phase as a JSON record that rejects unknown members when
 * deserialized. DnsCacheRepairReportPolicy checks each of these facts against the report that
 * carries it.
 */
using System.Text.Json.Serialization;

namespace Molds.Core.Network;

/// <summary>One committed DNS cache repair phase and its exact explicit consent facts.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DnsCacheRepairReceipt
{
    /// <summary>
    /// The policy compares ScopeRevision and ConsentRevision with these values by ordinal equality,
    /// so any other text fails validation.
    /// </summary>
    public const string CurrentScope = "local-dns-client-cache-flush-v1";
    public const string CurrentConsent = "dns-cache-loss-v1";

    public required int SchemaVersion { get; init; }

    public required Guid AttemptId { get; init; }

    public required Guid CompletionReportId { get; init; }

    public required string ContextFingerprint { get; init; }

    public required DateTimeOffset PreparedAtUtc { get; init; }

    public required DateTimeOffset ConsentAtUtc { get; init; }

    public required DateTimeOffset RecordedAtUtc { get; init; }

    public required string ScopeRevision { get; init; }

    public required string ConsentRevision { get; init; }

    public required bool TroubleshootingRequested { get; init; }

    public required bool CacheLossAccepted { get; init; }

    public required bool NoExactRestoreAccepted { get; init; }

    public required DnsCacheRepairPhase Phase { get; init; }

    /// <summary>
    /// JsonRequired makes the key mandatory in JSON even when its value is null, which the intent
    /// phase requires for these three facts.
    /// </summary>
    [JsonRequired]
    public required DnsCacheRepairOutcome? Outcome { get; init; }

    [JsonRequired]
    public required bool? ProcessStarted { get; init; }

    [JsonRequired]
    public required int? ExitCode { get; init; }

    public required bool ResultJournalAcknowledged { get; init; }
}
