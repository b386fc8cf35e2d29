namespace Molds.Core.Domain;

/// <summary>
/// Canonical per-application presence evidence vocabulary shared by read-only inventory snapshots
/// and their UI projection. Presence is deliberately not machine-support or tweak-activation proof.
/// </summary>
public static class ApplicationTransportPresence
{
    public const string InstalledPrefix = "Installed on this PC. ";
    public const string NotInstalledPrefix = "Not installed on this PC. ";
    public const string InstalledRowText = "Installed on this PC · its file/policy transport needs qualification first";

    /// <summary>
    /// An ordinal, case-sensitive prefix match; a null or differently cased message counts as not
    /// installed.
    /// </summary>
    public static bool IsInstalledObservation(string? message) =>
        message?.StartsWith(InstalledPrefix, StringComparison.Ordinal) == true;
}
