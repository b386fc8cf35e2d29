/*
 * Turns an audit of a power-plan source file into an activation snapshot: each Inspect call runs a
 * new PowerPlanSystemAuditor on the stored path and copies four report fields across.
 */
using Molds.Core.Power;

namespace Molds.Platform.Windows.Power;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsExternalPowerPlanInspector : IPowerPlanDeploymentInspector
{
    private readonly string _sourcePath;

    public WindowsExternalPowerPlanInspector(string sourcePath)
    {
        // The path is resolved once, here, so a relative path is fixed against the working
        // directory at construction rather than at each Inspect.
        _sourcePath = Path.GetFullPath(sourcePath
            ?? throw new ArgumentNullException(nameof(sourcePath)));
    }

    public PowerPlanActivationSnapshot Inspect()
    {
        PowerPlanSystemAuditReport report = new PowerPlanSystemAuditor()
            .Audit(_sourcePath);
        return new PowerPlanActivationSnapshot
        {
            AuditStatus = report.Status,
            SourceSha256 = report.Sha256,
            ActiveSchemeGuid = report.ActiveSchemeGuid,
            DeploymentPlan = report.DeploymentPlan
        };
    }
}
