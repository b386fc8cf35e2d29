/*
 * Describes the native QoS policy a game session intends to apply, and Validate restricts it to
 * one shape. All strings must be non-blank, the application path absolute and the store the local
 * computer. DSCP must lie within 0–63, and the policy must cover both protocols and all network
 * profiles. The attempt evidence calls this check and further pins the name and DSCP value.
 */
namespace Molds.Core.Gaming;

/// <summary>
/// Described native QoS policy target. This identifies the intended
/// service-backed repository only; its mutable rule content is not ownership
/// authority and must never be deleted solely because this name is observed.
/// </summary>
public sealed record GameModeNetworkQosTarget
{
    public required string PolicyName { get; init; }

    public required string PolicyStore { get; init; }

    public required string ApplicationPath { get; init; }

    public required int DscpValue { get; init; }

    public required string IpProtocol { get; init; }

    public required string NetworkProfile { get; init; }

    public void Validate()
    {
        // Blank checks run first so the later Equals calls never see a null string.
        ArgumentException.ThrowIfNullOrWhiteSpace(PolicyName);
        ArgumentException.ThrowIfNullOrWhiteSpace(PolicyStore);
        ArgumentException.ThrowIfNullOrWhiteSpace(ApplicationPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(IpProtocol);
        ArgumentException.ThrowIfNullOrWhiteSpace(NetworkProfile);

        // A relative path such as bin\game.exe is rejected here.
        if (!Path.IsPathFullyQualified(ApplicationPath))
        {
            throw new ArgumentException(
                "The Game Mode QoS application path must be absolute.",
                nameof(ApplicationPath));
        }

        // The store check is ordinal and case-sensitive, unlike the protocol and profile checks
        // below, which ignore case.
        if (!PolicyStore.Equals("LocalComputer", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The v0.61 Game Mode network policy must use the session-owned Local Computer policy store.",
                nameof(PolicyStore));
        }

        // DSCP is a six-bit field: 0 and 63 pass, while -1 or 64 throw.
        if (DscpValue is < 0 or > 63)
        {
            throw new ArgumentOutOfRangeException(nameof(DscpValue));
        }

        // "Both", "both" or "BOTH" are all accepted.
        if (!IpProtocol.Equals("Both", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "The v0.61 Game Mode QoS policy must match both TCP and UDP.",
                nameof(IpProtocol));
        }

        if (!NetworkProfile.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "The v0.61 Game Mode QoS policy must use the All network profile scope.",
                nameof(NetworkProfile));
        }
    }
}
