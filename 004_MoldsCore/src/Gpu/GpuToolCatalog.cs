namespace Molds.Core.Gpu;

/// <summary>
/// ExpectedSha256 is uppercase hex; IntegritySource records where that hash was taken from, kept
/// apart from the download host.
/// </summary>
public sealed record GpuToolDefinition(
    string Id,
    string DisplayName,
    string Version,
    string FileName,
    Uri OfficialDownloadUri,
    string ExpectedSha256,
    string IntegritySource);

/// <summary>
/// Source-verified catalog of established GPU maintenance tools.
/// Only tool metadata belongs here.
/// </summary>
public static class GpuToolCatalog
{
    /// <summary>
    /// Lookup keys for GetRequired; matching ignores case.
    /// </summary>
    public const string DduId = "ddu";
    public const string NvCleanstallId = "nvcleanstall";

    /// <summary>
    /// The official 18.1.5.6 package. Its expected hash is the one published in the
    /// official release announcement.
    /// </summary>
    public static readonly GpuToolDefinition DisplayDriverUninstaller = new(
        Id: DduId,
        DisplayName: "Display Driver Uninstaller",
        Version: "18.1.5.6",
        FileName: "DDU-v18.1.5.6.exe",
        OfficialDownloadUri: new Uri("https://download.wagnardsoft.com/DDU/DDU%20v18.1.5.6.exe"),
        ExpectedSha256: "5EFD307306CA60B38CAA114C8FFFEE94127DA98AC8928D4C79AB54E919C15055",
        IntegritySource: "Wagnardsoft release announcement");

    /// <summary>
    /// Official v1.19.0 installer. Its expected hash comes from the WinGet community manifest.
    /// </summary>
    public static readonly GpuToolDefinition NvCleanstall = new(
        Id: NvCleanstallId,
        DisplayName: "NVCleanstall",
        Version: "1.19.0",
        FileName: "NVCleanstall-1.19.0.exe",
        OfficialDownloadUri: new Uri("https://us1-dl.techpowerup.com/files/NVCleanstall_1.19.0.exe"),
        ExpectedSha256: "9DD36EF956AF927CF41FA441F91B329A7973E13965E4E7D70E6FA9C1DF1CADE6",
        IntegritySource: "Microsoft WinGet community manifest");

    /// <summary>
    /// Each Id must be unique ignoring case, or GetRequired throws for that id.
    /// </summary>
    public static IReadOnlyList<GpuToolDefinition> All { get; } = [DisplayDriverUninstaller, NvCleanstall];

    /// <summary>
    /// Throws unless exactly one entry matches, so an unknown id or two entries sharing an id fail
    /// loudly instead of picking a tool.
    /// </summary>
    public static GpuToolDefinition GetRequired(string id) =>
        All.Single(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}
