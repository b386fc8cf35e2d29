using System.Collections.Concurrent;
using Molds.Application.Licensing;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Per-tweak tier for surfaces that own their catalog state. Tweaks without a
/// registration require no tier.
/// </summary>
public static class MoldsTweakTierRegistry
{
    /// <summary>
    /// Ids are matched case-insensitively. The concurrent map lets surfaces register from any
    /// thread.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MoldsTier> Tiers =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Register(string id, MoldsTier tier)
    {
        // A null or empty id is ignored, so it can never be given a tier.
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        // Registering again overwrites the tier, so the last call wins.
        Tiers[id] = tier;
    }

    /// <summary>
    /// A null or unregistered id needs no tier.
    /// </summary>
    public static MoldsTier RequiredTier(string id) =>
        id != null && Tiers.TryGetValue(id, out var tier) ? tier : MoldsTier.Free;
}
