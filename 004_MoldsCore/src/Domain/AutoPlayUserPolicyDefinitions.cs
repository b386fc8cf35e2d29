/*
 * Maps each AutoPlayUserPolicy mode to one fixed registry row and checks whether a given Windows
 * edition and build can use these rows. Get builds a new record on every call through a switch.
 * Two of the three modes share the legacy Explorer policy key and differ only by value name and
 * desired DWORD. The portable-device mode uses the newer Explorer policy key. EvaluateSupport
 * passes the edition, the build and MinimumBuild to the shared privacy compatibility evaluator, so
 * nothing here reads or writes the registry itself.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

/// <summary>
/// The three selectable user-policy rows. Values follow Microsoft's AutoPlay policy CSP:
/// https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-autoplay.
/// </summary>
public static class AutoPlayUserPolicyDefinitions
{
    /// <summary>Disable-portable-device-AutoPlay policy row's stable ID.</summary>
    public const string NonVolumeId = "qol.disable-non-volume-autoplay-user-policy";

    /// <summary>Disable-commands-from-AutoRun row's stable ID.</summary>
    public const string AutorunCommandsId = "qol.disable-autorun-commands-user-policy";

    /// <summary>Disable-AutoPlay-for-all-drives row's stable ID.</summary>
    public const string AllDriveTypesId = "qol.disable-all-drive-autoplay-user-policy";

    /// <summary>
    /// The Windows Explorer user-policy key used by the portable-device row.
    /// </summary>
    public const string PolicyExplorerPath = @"Software\Policies\Microsoft\Windows\Explorer";

    /// <summary>
    /// The Explorer user-policy key used by the AutoRun and drive-type AutoPlay rows.
    /// </summary>
    public const string LegacyPolicyExplorerPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    /// <summary>Windows 10 2004 build, the minimum supported build for these AutoPlay user values.</summary>
    public const int MinimumBuild = 19041;

    /// <summary>
    /// The policy documentation page that each row's EvidenceFragment points into. The fragments
    /// are lower-case policy names within that single page, not separate addresses.
    /// </summary>
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-autoplay";

    /// <summary>
    /// Fixed text for a caller to show when these rows are held back. Nothing in this class returns
    /// or checks it.
    /// </summary>
    public const string QualificationPendingReason =
        "AutoPlay user policy activation requires target-Windows qualification of policy consumption and owned restore.";

    /// <summary>The definition for the selected mode.</summary>
    public static AutoPlayUserPolicyDefinition Get(AutoPlayUserPolicy mode) => mode switch
    {
        AutoPlayUserPolicy.NonVolumeDevices => new(
            Id: NonVolumeId,
            Name: "Disable portable-device AutoPlay policy",
            KeyPath: PolicyExplorerPath,
            ValueName: "NoAutoplayfornonVolume",
            DesiredDword: 1,
            Description: "Configures the user policy to prevent AutoPlay for MTP devices such as cameras and phones. Volume drives and AutoRun commands are separate. Effective media behavior is not verified.",
            EvidenceFragment: "disallowautoplayfornonvolumedevices"),
        AutoPlayUserPolicy.AutorunCommands => new(
            Id: AutorunCommandsId,
            Name: "Disable AutoRun commands policy",
            KeyPath: LegacyPolicyExplorerPath,
            ValueName: "NoAutorun",
            DesiredDword: 1,
            Description: "Configures the user policy to prevent commands from autorun.inf. Other AutoPlay handlers are separate. Saved value 2 requests automatic command execution, not prompting. Effective media behavior is not verified.",
            EvidenceFragment: "setdefaultautorunbehavior"),
        AutoPlayUserPolicy.AllDriveTypes => new(
            Id: AllDriveTypesId,
            Name: "Disable drive AutoPlay policy",
            KeyPath: LegacyPolicyExplorerPath,
            ValueName: "NoDriveTypeAutoRun",
            DesiredDword: 0xFF,
            Description: "Configures the user policy to disable AutoPlay for all drive types. MTP devices are separate; a conflicting machine policy takes precedence. A shell refresh may be required, but is not performed. Effective media behavior is not verified.",
            EvidenceFragment: "turnoffautoplay"),
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Every support rule is decided by WindowsPrivacyFeaturePolicyCompatibility. This method only
    /// fixes the feature label and the 19041 minimum build that are passed in.
    /// </summary>
    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(string? edition, int build)
    {
        // The trailing null and true arguments take their meaning from Evaluate's parameters, not
        // from anything in this class.
        return WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            edition, build, MinimumBuild, "AutoPlay user policy", null, true);
    }
}
