namespace Molds.Core.Tools;

/// <summary>
/// How a program's official download URL must be resolved into a real download
/// before SHA-256 verification. Direct/MediaFirePage/HwinfoDownloadPage are URL
/// resolution strategies (the wmv Process.Upload.php idiom); the two Managed*
/// values are executables this app engineers and publishes itself, whose verified
/// files are then validated down to one approved named in-ZIP executable and
/// launched elevated. A ZIP may expose multiple installer/uninstaller candidates;
/// only its declared verified entrypoint is reachable, and inspect/show is required
/// before conclusive removal assistance.
/// </summary>
public enum UsefulProgramSource
{
    /// <summary>
    /// Direct, MediaFirePage and HwinfoDownloadPage resolve URLs; the Managed values launch only
    /// the declared entrypoint of the ZIP, elevated.
    /// </summary>
    Direct,
    MediaFirePage,
    HwinfoDownloadPage,
    ManagedDisplayDriverUninstaller,
    ManagedNvidiaProfileInspector
}
