using System.Diagnostics.CodeAnalysis;

namespace Molds.Core.Gaming;

/// <summary>
/// Computes validated replacements for the Game Mode profile collection.
/// </summary>
public sealed class GameModeProfileDocumentPlanner
{
    /// <summary>
    /// Removes one profile, retains the current selection when still available, otherwise selects the first stored profile.
    /// </summary>
    public GameModeProfileDocument RemoveProfile(GameModeProfileDocument current, Guid profileId)
    {
        ArgumentNullException.ThrowIfNull(current);
        // Validate the input first so a malformed document fails here rather than producing a
        // replacement built from bad data.
        current.Validate();
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException("A Game Mode profile ID is required.", nameof(profileId));
        }

        var removed = current.Profiles.FirstOrDefault(profile => profile.ProfileId == profileId) ??
            throw new InvalidOperationException("The selected Game Mode profile no longer exists in the saved collection.");
        // Filters on the ID of the profile found, so duplicate IDs would all be removed together.
        var retained = current.Profiles.Where(profile => profile.ProfileId != removed.ProfileId).ToArray();
        // Keep the previous selection only if it survived the removal; otherwise fall back to the
        // first retained profile, or null when none remain.
        var selectedId = current.SelectedProfileId is { } candidate &&
            retained.Any(profile => profile.ProfileId == candidate)
            ? candidate
            : retained.FirstOrDefault()?.ProfileId;
        var replacement = new GameModeProfileDocument
        {
            SchemaVersion = current.SchemaVersion,
            SelectedProfileId = selectedId,
            Profiles = retained
        };
        // Re-validate so the returned document obeys the same rules as any stored one, including
        // an empty collection.
        replacement.Validate();
        return replacement;
    }
}
