/*
 * Declares the BIOS provider contract in layers: every provider can discover itself, a reader can
 * also enumerate attributes, and a writer can also stage and commit changes. Capabilities are bit
 * flags, so one value can hold several at once.
 */
namespace Molds.Application.Bios;

/// <summary>
/// Each capability is its own bit, so values combine with | and are tested with &amp; or HasFlag.
/// </summary>
[Flags]
public enum BiosProviderCapabilities
{
    None = 0,
    Discover = 1 << 0,
    Enumerate = 1 << 1,
    Read = 1 << 2,
    Stage = 1 << 3,
    Commit = 1 << 4,
    QueryPending = 1 << 5,
    Verify = 1 << 6,
    Restore = 1 << 7,
}

public enum BiosProviderFailureKind
{
    None,
    NotPresent,
    NotSupported,
    AccessDenied,
    AuthenticationRequired,
    Timeout,
    Cancelled,
    InvalidResponse,
    Unknown,
}

public enum BiosStageOutcome
{
    Accepted,
    Rejected,
    Unknown,
}

public interface IBiosSettingsProvider
{
    string ProviderId { get; }
    Task<BiosProviderDiscovery> DiscoverAsync(CancellationToken cancellationToken);
}

public interface IBiosSettingsReader : IBiosSettingsProvider
{
    /// <summary>Enumerate relevant attributes in native (not display) names and values.</summary>
    Task<BiosProviderReadResult> EnumerateAsync(CancellationToken cancellationToken);
}

public interface IBiosSettingsWriter : IBiosSettingsReader
{
    Task<BiosStageResult> StageAsync(
        IReadOnlyList<BiosStageRequest> requests, CancellationToken cancellationToken);

    Task<BiosStageResult> CommitAsync(CancellationToken cancellationToken);
}
