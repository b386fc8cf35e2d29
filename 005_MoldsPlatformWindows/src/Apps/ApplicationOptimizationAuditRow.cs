/*
 * Holds one application's optimization audit result: its target counts by category, install
 * evidence paths and quarantine path patterns.
 */
namespace Molds.Platform.Windows.Apps;

public sealed record ApplicationOptimizationAuditRow(
    string ApplicationId,
    string ApplicationName,
    ApplicationOptimizationLevel Level,
    int RegistryTargetCount,
    int ServiceTargetCount,
    int TaskTargetCount,
    int IniTargetCount,
    int QuarantineTargetCount,
    IReadOnlyList<string> InstallEvidencePaths,
    IReadOnlyList<string> QuarantinePathPatterns)
{
    /// <summary>
    /// Sums the five target counts, so 2 registry, 1 service, 0 task, 1 INI and 3 quarantine
    /// targets give 7; the path lists add nothing.
    /// </summary>
    public int PersistentTargetCount =>
        RegistryTargetCount +
        ServiceTargetCount +
        TaskTargetCount +
        IniTargetCount +
        QuarantineTargetCount;
}
