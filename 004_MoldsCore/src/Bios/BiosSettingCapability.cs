namespace Molds.Core.Bios;

/// <summary>
/// Everything known about one catalog entry on this firmware.
/// </summary>
public sealed record BiosSettingCapability
{
    /// <summary>The catalog entry this answers for (stable id from the registry).</summary>
    public required string EntryId { get; init; }

    /// <summary>Whether the setting is currently writable.</summary>
    public required BiosCapabilityState State { get; init; }

    /// <summary>
    /// The setting's current value when it could be read, otherwise
    /// <see cref="BiosObservedValue.NotRead"/>.
    /// </summary>
    public BiosObservedValue Current { get; init; } = BiosObservedValue.NotRead;

    /// <summary>
    /// The firmware provider's own identifier for the setting, or <c>null</c> on
    /// firmware without that provider.
    /// </summary>
    public string? ProviderId { get; init; }

    /// <summary>
    /// The attribute name the writer takes the setting by, or <c>null</c> when
    /// there is no provider.
    /// </summary>
    public string? ProviderAttribute { get; init; }

    /// <summary>
    /// The exact option names the firmware exposes for the setting, or empty
    /// when not inspected.
    /// </summary>
    public IReadOnlyList<string> AllowedValues { get; init; } = [];

    /// <summary>Human-readable reason for the state above (shown in reports).</summary>
    public required string Reason { get; init; }
}
