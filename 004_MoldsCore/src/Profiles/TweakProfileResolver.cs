using Molds.Core.Contracts;

namespace Molds.Core.Profiles;

/// <summary>
/// Resolves a profile's tweak ids to the catalog's tweaks, in the profile's order.
/// </summary>
public static class TweakProfileResolver
{
    /// <summary>
    /// Every id must name exactly one catalog tweak (ignoring case) and appear once in the profile;
    /// a profile that cannot be resolved whole is refused rather than applied in part.
    /// </summary>
    public static IReadOnlyList<ITweak> Resolve(TweakProfileDefinition profile, IReadOnlyCollection<ITweak> catalog)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(catalog);
        if (profile.TweakIds.Count == 0)
            throw new InvalidOperationException($"Profile '{profile.Id}' contains no tweaks.");
        if (profile.TweakIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != profile.TweakIds.Count)
            throw new InvalidOperationException($"Profile '{profile.Id}' lists a tweak more than once.");

        var resolved = new List<ITweak>(profile.TweakIds.Count);
        foreach (var id in profile.TweakIds)
        {
            var matches = catalog
                .Where(tweak => string.Equals(tweak.Metadata.Id, id, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            resolved.Add(matches.Length switch
            {
                1 => matches[0],
                0 => throw new InvalidOperationException($"Profile '{profile.Id}' names '{id}', which is not in the catalog."),
                _ => throw new InvalidOperationException($"Profile '{profile.Id}' names '{id}', which the catalog holds more than once.")
            });
        }
        return resolved;
    }
}
