using Molds.Application.Licensing;
using Molds.Contracts.Presentation;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Decides which MOLDS tier a tweak, an enhancement write, or a cleanup target
/// requires, and whether a free customer may keep that individual change.
/// </summary>
public static class MoldsTierPolicy
{
    /// <summary>
    /// The performance power plan tweak; on the Power page it requires Elite.
    /// </summary>
    public const string PerformancePowerPlanId = "molds.power.performance-plan";

    /// <summary>
    /// Section labels whose rows on the Power and Network quality pages require Elite.
    /// </summary>
    public const string PowerTimerSectionLabel = "Advanced";
    /// <summary>
    /// Both labels are compared with ordinal ==, so the text must match GetSection's Label
    /// exactly, case included.
    /// </summary>
    public const string NetworkAdapterSectionLabel = "Network adapter";

    /// <summary>True for the small safe set a free customer may use without Elite.</summary>
    public static bool IsFreeTweak(string id) => FreeTweaks.Contains(id);

    /// <summary>
    /// Cleanup is split by target, not by category: the user and Windows temp targets
    /// stay free.
    /// </summary>
    public static bool IsFreeCleanup(string targetId)
        => FreeCleanupIds.Contains(targetId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The minimum tier one enhancement needs. The free set needs no tier; hardware
    /// sections, BIOS ids and the listed pages need Elite, as do the performance power
    /// plan, NVMe and power-timer rows on the Power page and the network-adapter rows
    /// on the Network quality page; everything else needs Premium.
    /// </summary>
    public static MoldsTier RequiredTier(string id, UiCategory page, ProductAreaSection? section)
    {
        // A null id throws instead of falling through to Premium.
        ArgumentNullException.ThrowIfNull(id);
        // The free set is checked first, so a free id needs no tier even on a hardware section or
        // a Elite page.
        if (FreeTweaks.Contains(id))
        {
            return MoldsTier.Free;
        }

        // Hardware sections and "bios." ids need Elite on every page, so this runs before the page
        // switch.
        if (IsHardwareSection(section) || id.StartsWith("bios.", StringComparison.OrdinalIgnoreCase))
        {
            return MoldsTier.Elite;
        }

        // A Power or Network quality row that matches none of its conditions falls through to
        // Premium.
        return page switch
        {
            UiCategory.InputAndUsb or UiCategory.Network
                or UiCategory.UsefulPrograms or UiCategory.Profiles or UiCategory.DisplayGraphics
                or UiCategory.DiagnosticPack or UiCategory.HardwareSafety
                or UiCategory.QualityGuardrails or UiCategory.Deliverables
                    => MoldsTier.Elite,
            UiCategory.Power
                when string.Equals(id, PerformancePowerPlanId, StringComparison.OrdinalIgnoreCase)
                    || id.Contains("nvme", StringComparison.OrdinalIgnoreCase)
                    || MoldsPresentationPolicy.GetSection(id, page).Label == PowerTimerSectionLabel
                => MoldsTier.Elite,
            UiCategory.NetworkQuality when MoldsPresentationPolicy.GetSection(id, page).Label
                    == NetworkAdapterSectionLabel
                => MoldsTier.Elite,
            _ => MoldsTier.Premium
        };
    }

    /// <summary>
    /// True for the CPU, GPU, graphics (display and Intel) and other hardware sections, which
    /// always require Elite.
    /// </summary>
    public static bool IsHardwareSection(ProductAreaSection? section) =>
        section is ProductAreaSection.HardwareCpu or ProductAreaSection.HardwareGpu
        or ProductAreaSection.DisplayGraphics or ProductAreaSection.IntelGraphics
        or ProductAreaSection.HardwareMemory or ProductAreaSection.HardwarePeripherals
        or ProductAreaSection.HardwareStorage;

    /// <summary>
    /// The tweak ids a free customer may use without Elite.
    /// </summary>
    public static IReadOnlyList<string> FreeTweakIds { get; } =
    [
        "gaming.disable-game-capture",
        "gaming.disable-controller-gamebar-launch",
        "input.windows-mouse-acceleration",
        "molds.basic.remove-menu-delay",
        "molds.basic.disable-startup-delay",
        "molds.basic.fast-keyboard-repeat",
        "background.disable-content-suggestions",
        "background.disable-toast-notifications",
        "ui.disable-transparency-effects",
        "qol.show-file-extensions",
        "qol.show-hidden-files",
        "qol.open-explorer-to-this-pc",
        "qol.classic-context-menu",
        "molds.appearance.dark-mode",
        "qol.disable-start-recommendations"
    ];

    /// <summary>The temp targets a free customer may still clean.</summary>
    public static IReadOnlyList<string> FreeCleanupIds { get; } =
    [
        "cleanup.user-temp",
        "cleanup.windows-temp"
    ];

    /// <summary>
    /// FreeTweakIds must stay declared above this field. Static initializers run in textual order,
    /// so moving this line up would hand a null list to the HashSet constructor.
    /// </summary>
    private static readonly HashSet<string> FreeTweaks =
        new(FreeTweakIds, StringComparer.OrdinalIgnoreCase);
}
