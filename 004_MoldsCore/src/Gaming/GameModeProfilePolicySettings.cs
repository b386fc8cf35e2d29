namespace Molds.Core.Gaming;

/// <summary>
/// The preset and policy modes one game profile has selected. A named preset must carry exactly
/// that preset's modes; only the custom preset may hold any combination.
/// </summary>
public sealed record GameModeProfilePolicySettings
{
    public required Guid ProfileId { get; init; }
    public required string PresetId { get; init; }
    public required GameModeCpuSetPolicyMode CpuSetPolicyMode { get; init; }
    public required GameModePowerPolicyMode PowerPolicyMode { get; init; }
    public required GameModeNetworkPolicyMode NetworkPolicyMode { get; init; }
    public required DateTimeOffset UpdatedAtUtc { get; init; }

    public void Validate()
    {
        if (ProfileId == Guid.Empty)
            throw new InvalidDataException("Game Mode policy settings require a profile ID.");
        ArgumentException.ThrowIfNullOrWhiteSpace(PresetId);
        if (!Enum.IsDefined(CpuSetPolicyMode) || !Enum.IsDefined(PowerPolicyMode) || !Enum.IsDefined(NetworkPolicyMode))
            throw new InvalidDataException("The Game Mode policy settings contain an unsupported policy mode.");
        var preset = GameModePresetCatalog.CreateDefinitions().SingleOrDefault(definition => definition.Id == PresetId)
            ?? throw new InvalidDataException("The Game Mode policy settings name an unknown preset.");
        if (!preset.IsCustom &&
            GameModePresetCatalog.DetectPresetId(CpuSetPolicyMode, PowerPolicyMode, NetworkPolicyMode) != preset.Id)
            throw new InvalidDataException("The Game Mode policy settings do not match their named preset.");
    }
}
