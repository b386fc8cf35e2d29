/*
 * Builds a fresh list of experiment tweaks on every call and looks one up by its metadata id,
 * ignoring case. A variant lookup joins the experiment and variant ids with a dot.
 */
using Molds.Core.Contracts;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Catalog;

public sealed class WindowsExperimentTweakCatalog
{
    public IReadOnlyList<ITweak> CreateAll() =>
    [
        new GameModeExperimentTweak(false),
        new GameModeExperimentTweak(true),
        new NetworkEeeExperimentTweak(true),
        new NetworkEeeExperimentTweak(false)
    ];

    public ITweak? Find(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return CreateAll().FirstOrDefault(tweak => string.Equals(tweak.Metadata.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public ITweak? FindVariant(string experimentId, string variantId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(experimentId);
        ArgumentException.ThrowIfNullOrWhiteSpace(variantId);
        // For example, experiment "x" with variant "y" searches for the id "x.y".
        return Find($"{experimentId}.{variantId}");
    }
}
