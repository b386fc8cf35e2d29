/*
 * Immutable records that carry the result of auditing a power plan file: a report with the file's
 * name, size, SHA-256, key counts, status flags and its schemes, each scheme holding its own
 * settings.
 */
namespace Molds.Platform.Windows.Power;

public sealed record PowerPlanFileAuditReport
{
    public required string Status { get; init; }
    public required string FileName { get; init; }
    public required long FileSizeBytes { get; init; }
    public required string Sha256 { get; init; }
    public required int EnumeratedKeyCount { get; init; }
    public required int SkippedKeyCount { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a report built without schemes still gives an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<PowerPlanFileSchemeProfile> Schemes { get; init; } = Array.Empty<PowerPlanFileSchemeProfile>();
    /// <summary>
    /// These four flags are optional and stay false unless the initializer sets them.
    /// </summary>
    public bool OriginalFileUnchanged { get; init; }
    public bool InspectionCopyChanged { get; init; }
    public bool TemporaryCopyDeleted { get; init; }
    public bool WindowsConfigurationChangesMade { get; init; }
}

public sealed record PowerPlanFileSchemeProfile(
    Guid SchemeGuid,
    string? FriendlyName,
    string? Description,
    IReadOnlyList<PowerPlanFileSettingProfile> Settings);

public sealed record PowerPlanFileSettingProfile(
    Guid? SubgroupGuid,
    Guid SettingGuid,
    string? Name,
    string? Alias,
    string? Unit,
    uint? AcSettingIndex,
    string? AcValueMeaning,
    uint? DcSettingIndex,
    string? DcValueMeaning);
