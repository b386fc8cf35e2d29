/*
 * Immutable record describing one installed power scheme and its flags.
 */
namespace Molds.Platform.Windows.Power;

public sealed record InstalledPowerSchemeProfile(
    Guid SchemeGuid,
    string FriendlyName,
    bool IsActive,
    bool HasSourceName);
