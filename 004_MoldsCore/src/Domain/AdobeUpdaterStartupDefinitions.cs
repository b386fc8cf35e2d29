namespace Molds.Core.Domain;

/// <summary>
/// Service registry contract for the two official Adobe updater services.
///
/// Start=4 is SERVICE_DISABLED. It changes only the saved startup configuration, so the names
/// MUST NOT say that updates are fully disabled: a running service may continue. Scheduled update
/// tasks are not matched and are not modified here.
/// </summary>
public static class AdobeUpdaterStartupDefinitions
{
    public const string UpdateId = "apps.adobe.disable-update-service-startup";
    public const string AcrobatId = "apps.adobe.disable-acrobat-update-service-startup";
    public const string UpdateServiceName = "AdobeUpdateService";
    public const string AcrobatServiceName = "AdobeARMservice";
    public const string UpdateKeyPath = @"SYSTEM\CurrentControlSet\Services\AdobeUpdateService";
    public const string AcrobatKeyPath = @"SYSTEM\CurrentControlSet\Services\AdobeARMservice";
    public const int DesiredStart = 4;
    public const string UpdateName = "Disable Adobe Update Service startup";
    public const string AcrobatName = "Disable Adobe Acrobat Update Service startup";
    public const string Warning =
        "Automatic updates, including security fixes, can be delayed. A running service may continue. Restore covers saved startup configuration, not update delivery or earlier service activity.";
    public const string EvidenceUrl =
        "https://helpx.adobe.com/creative-cloud/apps/manage-apps/creative-cloud-apps/update-creative-cloud-apps-automatically.html";

    /// <summary>Validates one evidence-gathering candidate. Returns a local diagnostic, not UI text.</summary>
    public static string? GetCandidateRejection(
        string? id, string? name, bool keyExisted, uint? type, uint? start)
    {
        // An unknown id maps to null and is rejected, so each id accepts only its own service
        // name.
        var expected = id switch
        {
            UpdateId => UpdateServiceName,
            AcrobatId => AcrobatServiceName,
            _ => null
        };
        if (expected is null || name != expected)
            return "Only the exact declared Adobe updater service is selected.";
        // Service type 16 or 32 is required; all other types, including a missing value, are
        // rejected.
        if (!keyExisted || type is not (16u or 32u))
            return "An existing named Win32 service is required; drivers, user-instance and unknown types are not eligible.";
        // Only an existing Start of 2, 3 or 4 is accepted, so the original value can be restored
        // as it was; null is rejected, never defaulted.
        if (start is not (>= 2u and <= 4u))
            return "An existing Start DWORD2..4 must be acquired; missing configuration is not replaced by a default.";
        return null;
    }
}
