namespace Molds.Core.Gaming;

/// <summary>
/// The stored policy settings of every Game Mode profile. A missing document reads as an empty
/// one. Two entries may share a profile ID; readers keep the later one and rewrite the document.
/// </summary>
public sealed record GameModeProfilePolicyDocument
{
    public IReadOnlyList<GameModeProfilePolicySettings> Settings { get; init; } =
        Array.Empty<GameModeProfilePolicySettings>();

    public void Validate()
    {
        if (Settings is null)
            throw new InvalidDataException("Game Mode profile policy settings cannot be null.");
        foreach (var settings in Settings)
        {
            if (settings is null)
                throw new InvalidDataException("A Game Mode profile policy entry is empty.");
            settings.Validate();
        }
    }
}
