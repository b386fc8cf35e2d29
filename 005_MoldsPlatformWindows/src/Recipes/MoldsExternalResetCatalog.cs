using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// The documented-default recipe set: the reviewed Registry bundle declarations of the MOLDS
/// recipes whose Windows default is declared as a Registry recipe. Turning one off while it is on
/// outside MOLDS saves the current values and writes those defaults through the exact Registry
/// recipe reset, so its receipt can put the saved values back. It also recognises the recipes'
/// own reset forms and the receipts of the earlier external reset operation.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public static class MoldsExternalResetCatalog
{
    /// <summary>Does the recipe declaration carry a documented Windows default to reset to?</summary>
    public static bool CanReset(string tweakId) =>
        !string.IsNullOrWhiteSpace(tweakId) &&
        MoldsRegistryBundleTweak.IsReviewedDeclaration(tweakId) &&
        WindowsDefaultResetDefinitions.Find(tweakId) is not null;

    /// <summary>The reset of a recipe in the set to its declared Windows default values.</summary>
    public static ITweak CreateResetTweak(ITweak original)
    {
        ArgumentNullException.ThrowIfNull(original);
        var id = original.Metadata.Id;
        if (!CanReset(id) || WindowsDefaultResetDefinitions.Find(id) is not { } recipe)
        {
            throw new NotSupportedException($"No documented-default recipe reset exists for '{id}'.");
        }

        return ExactRegistryRecipeTweak.CreateReset(original, recipe);
    }

    /// <summary>
    /// A receipt of the external reset of a recipe in the set, recorded under the current or the
    /// earlier operation name.
    /// </summary>
    public static bool IsResetBackup(BackupArtifact backup) =>
        backup is not null &&
        CanReset(backup.TweakId) &&
        backup.Metadata is not null &&
        backup.Metadata.TryGetValue("operation", out var operation) &&
        FormerNames.IsExternalResetOperation(operation);

    /// <summary>A recipe tweak in its Windows default reset form.</summary>
    public static bool IsResetTweak(ITweak tweak) => tweak switch
    {
        MoldsMMAgentTweak mmAgent => mmAgent.IsWindowsDefaultReset,
        MoldsHibernationReservationTweak hibernation => hibernation.IsWindowsDefaultReset,
        MoldsDynamicMachineRegistryTweak registry => registry.IsWindowsDefaultReset,
        MoldsCompositeTweak composite => composite.ResetReceiptMetadata is not null,
        _ => false,
    };
}
