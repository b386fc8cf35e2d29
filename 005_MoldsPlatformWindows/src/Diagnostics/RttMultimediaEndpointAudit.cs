using System.Collections.Generic;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>Typed, credential-free snapshot of an IAudioClient3 period range.</summary>
public sealed record AudioEnginePeriodRange(
    uint DefaultFrames,
    uint FundamentalFrames,
    uint MinimumFrames,
    uint MaximumFrames);

/// <summary>Typed snapshot of the endpoint-provided audio-engine mix format.</summary>
public sealed record AudioMixFormatSummary(
    uint SampleRateHz,
    ushort Channels,
    ushort BlockAlign);

/// <summary>
/// Bounded, credential-free capture of IAudioClient3::GetSharedModeEnginePeriod.
/// It never exposes endpoint identifiers or treats an advertised period as a negotiated RTT floor.
/// </summary>
public sealed record AudioEnginePeriodObservation
{
    public required string Flow { get; init; }
    public string Role { get; init; } = "Multimedia";
    /// <summary>
    /// Defaults describe an unopened probe, so an observation built without results reads as
    /// unavailable at the open stage.
    /// </summary>
    public string Status { get; init; } = "Unavailable";
    public string Stage { get; init; } = "Open";
    public int? HResult { get; init; }
    /// <summary>
    /// Endpoint identity appears only as a fingerprint; no raw identifier is held.
    /// </summary>
    public string? EndpointFingerprint { get; init; }
    public bool? DefaultEndpointUnchanged { get; init; }
    public AudioMixFormatSummary? MixFormat { get; init; }
    public AudioEnginePeriodRange? Periods { get; init; }
    /// <summary>
    /// Derived value, kept separate from Periods; an advertised period, not a negotiated floor.
    /// </summary>
    public double? MinimumPeriodMilliseconds { get; init; }
    public bool CleanupFailed { get; init; }
    /// <summary>
    /// Cleanup can fail with several codes independently of the main HResult.
    /// </summary>
    public IReadOnlyList<int> CleanupHResults { get; init; } = [];
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset FinishedUtc { get; init; }
}

/// <summary>
/// The endpoint an audio-engine period session is bound to: data flow, role and a fingerprint of
/// the endpoint identifier (never the identifier itself). Two identities are equal only when all
/// three match.
/// </summary>
public sealed record AudioEndpointPeriodIdentity(
    string Flow,
    string Role,
    string EndpointFingerprint);

/// <summary>
/// The audio-engine period observations of one audit, one per flow; Status is "Succeeded" only
/// when every observation succeeded.
/// </summary>
public sealed record AudioEnginePeriodReport(
    string Status,
    IReadOnlyList<AudioEnginePeriodObservation> Observations);
