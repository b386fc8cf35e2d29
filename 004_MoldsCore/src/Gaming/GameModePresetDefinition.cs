namespace Molds.Core.Gaming;

/// <summary>
/// One Game Mode preset: a named, frozen combination of the three optional policy modes. Every
/// preset also supervises the exact process, holds the timer request and raises priority; the
/// modes are what presets differ in. The custom preset has no fixed modes of its own.
/// </summary>
public sealed record GameModePresetDefinition
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Description { get; init; }
    public bool IsCustom { get; init; }
    public required GameModeCpuSetPolicyMode CpuSetPolicyMode { get; init; }
    public required GameModePowerPolicyMode PowerPolicyMode { get; init; }
    public required GameModeNetworkPolicyMode NetworkPolicyMode { get; init; }

    /// <summary>
    /// Token naming the preset's semantics; it changes whenever the meaning of the preset changes,
    /// so an intent frozen under an older meaning no longer matches.
    /// </summary>
    public required string SemanticRevision { get; init; }

    public void Validate()
    {
        GameModeBundleIdentity.ValidateToken(Id);
        GameModeBundleIdentity.ValidateToken(SemanticRevision);
        ArgumentException.ThrowIfNullOrWhiteSpace(Label);
        ArgumentException.ThrowIfNullOrWhiteSpace(Description);
        if (!Enum.IsDefined(CpuSetPolicyMode) || !Enum.IsDefined(PowerPolicyMode) || !Enum.IsDefined(NetworkPolicyMode))
            throw new InvalidDataException("The Game Mode preset contains an unsupported policy mode.");
        // Only the custom preset may carry a free combination under its id.
        if (IsCustom != (Id == GameModePresetIds.Custom))
            throw new InvalidDataException("Only the custom Game Mode preset may leave its policy modes open.");
    }
}
