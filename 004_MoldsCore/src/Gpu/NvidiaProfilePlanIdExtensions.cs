namespace Molds.Core.Gpu;

/// <summary>
/// Canonical string identity of a plan, independent of its localized
/// display name.
/// </summary>
public static class NvidiaProfilePlanIdExtensions
{
    /// <summary>
    /// These strings are the stable identity and are kept apart from display text. Renaming one
    /// changes the plan's identity. Values with no arm throw.
    /// </summary>
    public static string ToCanonicalId(this NvidiaProfilePlanId planId) => planId switch
    {
        NvidiaProfilePlanId.SmartDesktop => "smart-desktop",
        NvidiaProfilePlanId.SmartLaptop => "smart-laptop",
        NvidiaProfilePlanId.MaximumDesktop => "maximum-desktop",
        NvidiaProfilePlanId.MaximumLaptop => "maximum-laptop",
        _ => throw new ArgumentOutOfRangeException(
            nameof(planId), planId, "Unsupported NVIDIA profile plan identity."),
    };
}
