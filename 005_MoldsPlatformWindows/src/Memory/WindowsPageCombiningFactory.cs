using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Recipes;

namespace Molds.Platform.Windows.Memory;

/// <summary>
/// Builds the Memory page's page-combining control. It drives the documented MMAgent
/// PageCombining switch and stays unavailable, with
/// <see cref="MemoryPageCombiningDefinition.QualificationPendingReason"/>, until it is qualified;
/// it shares its mutation owner with the advanced page-combining control.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsPageCombiningFactory
{
    internal static ITweak Create() => new MoldsMMAgentTweak(
        new TweakMetadata
        {
            Id = MemoryPageCombiningDefinition.Id,
            Name = "Disable page combining",
            Description = "Turns off memory page combining, so Windows stops scanning RAM for duplicate pages. Physical memory use can increase; compare performance with your workload.",
            Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence = [MemoryPageCombiningDefinition.EvidenceUrl],
        },
        MemoryPageCombiningDefinition.Feature,
        MemoryPageCombiningDefinition.Feature,
        qualificationUnavailableReason: static () => MemoryPageCombiningDefinition.QualificationPendingReason);
}
