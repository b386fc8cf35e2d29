/*
 * Checks benchmark configuration evidence against the two fixed presets. ValidateIntents is the
 * shared gate that both other methods call first. MatchCurrentDefinitions compares the stored
 * intents with the catalog's current benchmark intents. ValidateBindings checks each capture
 * binding against its intent and requires every capture of one preset to carry the same verified
 * configuration hash.
 */
using System.IO;

namespace Molds.Core.Gaming;

/// <summary>Matches otherwise identical runs to the actual frozen semantic definitions.</summary>
public static class GameModePresetBenchmarkConfigurationRules
{
    public static void ValidateIntents(IReadOnlyList<GameModeBundleIntent> intents)
    {
        ArgumentNullException.ThrowIfNull(intents);
        // Accepts only exactly one "supervised-baseline" and one "full-performance-candidate"
        // intent, so two copies of one preset fail even though Count is 2. The null check comes
        // first so the PresetId lambdas never dereference a null entry.
        if (intents.Count != 2 ||
            intents.Any(intent => intent is null) ||
            intents.Count(intent => intent.PresetId == "supervised-baseline") != 1 ||
            intents.Count(intent => intent.PresetId == "full-performance-candidate") != 1)
        {
            throw new InvalidDataException("Bound benchmark evidence requires exactly its two requested variant definitions.");
        }

        foreach (GameModeBundleIntent intent in intents)
        {
            intent.Validate();
        }
    }

    public static bool MatchCurrentDefinitions(IReadOnlyList<GameModeBundleIntent> intents)
    {
        ValidateIntents(intents);
        // Each catalog benchmark intent is looked up by preset id in the stored list and compared
        // semantically, and any difference yields false.
        return GameModePresetCatalog.CreateBenchmarkIntents().All(current =>
            current.SemanticallyEquals(intents.Single(intent => intent.PresetId == current.PresetId)));
    }

    public static void ValidateBindings(IReadOnlyList<GameModeBundleIntent> intents, IEnumerable<GameModeBundleCaptureBinding> bindings)
    {
        ValidateIntents(intents);
        ArgumentNullException.ThrowIfNull(bindings);
        var hashesByPreset = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (GameModeBundleCaptureBinding binding in bindings)
        {
            if (binding is null)
            {
                throw new InvalidDataException("A bound benchmark capture has no configuration evidence.");
            }

            binding.Validate();
            // A binding whose preset id is not one of the two validated intents gets null here,
            // which the next condition turns into an exception.
            GameModeBundleIntent? intent = intents.SingleOrDefault(intent => intent.PresetId == binding.RequestedIntent.PresetId);
            if (intent is null || !intent.SemanticallyEquals(binding.RequestedIntent) || !binding.MatchingMonitoringSessionObservedAfterCapture)
            {
                throw new InvalidDataException("Capture configuration does not match its frozen variant and matching Monitoring session.");
            }

            string presetId = intent.PresetId;
            // The first binding seen for a preset records its hash, and later ones must match it.
            // For example, baseline captures hashed A, A, B throw at the third. An empty bindings
            // sequence passes.
            if (hashesByPreset.TryGetValue(presetId, out string? previousHash) &&
                previousHash != binding.VerifiedConfiguration.SemanticSha256)
            {
                throw new InvalidDataException("Verified configuration changed between captures of the same variant.");
            }

            hashesByPreset[presetId] = binding.VerifiedConfiguration.SemanticSha256;
        }
    }
}
