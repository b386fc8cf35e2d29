/*
 * Immutable record pairing an installed scheme's identity and flags with a status string and
 * per-setting comparisons.
 */
namespace Molds.Platform.Windows.Power;

public sealed record PowerPlanInstalledComparison(
    Guid SchemeGuid,
    string FriendlyName,
    bool IsActive,
    bool HasSourceName,
    string Status,
    IReadOnlyList<PowerPlanSettingComparison> Settings);
