/*
 * Holds a fixed catalogue of downloadable tools as static UsefulProgramDefinition values, each
 * carrying an id, name, version, source and package kind, download URIs, approved hosts, file
 * names, optional pinned SHA-256 values, an expected signer, an elevation flag, a byte cap and a
 * provenance note. All gathers them and Find looks them up by id. UsefulProgramRules consumes
 * these fields: IsApprovedUri accepts only HTTPS URIs whose host appears in ApprovedHosts,
 * ToolDirectory rejects any id with characters other than ASCII letters, digits and hyphens, and
 * page-based entries have their real URI resolved from HTML.
 */
namespace Molds.Core.Tools;

public static class UsefulProgramCatalog
{
    /// <summary>
    /// Every id in this catalogue uses only lowercase letters, digits and hyphens, so ToolDirectory
    /// accepts it and uses it as the tool's folder name.
    /// </summary>
    public const string NvidiaProfileInspectorId = "nvidia-profile-inspector";
    public const string DisplayDriverUninstallerId = "ddu";
    /// <summary>
    /// Used where no release is pinned. Autoruns and AdwCleaner pair it with no pinned hash, so
    /// only their ExpectedSigner is left to check the download.
    /// </summary>
    public const string LatestVersion = "latest";

    /// <summary>
    /// Holds the release host and the asset hosts a release download redirects to.
    /// RadeonSoftwareSlimmer and CapFrameX both share this one array.
    /// </summary>
    private static readonly string[] GitHubHosts =
    [
        "github.com",
        "release-assets.githubusercontent.com",
        "objects.githubusercontent.com",
    ];

    /// <summary>
    /// Special first row: a MOLDS-managed download+launch, not a page opener.
    /// </summary>
    public static UsefulProgramDefinition NvidiaProfileInspector { get; } = new(
        NvidiaProfileInspectorId,
        "NVIDIA Profile Inspector",
        "3.0.2.1",
        UsefulProgramSource.ManagedNvidiaProfileInspector,
        UsefulProgramPackageKind.Zip,
        Array.Empty<Uri>(),
        Array.Empty<string>(),
        "nvidiaProfileInspector.zip",
        OfficialSha256: null,
        ExecutableFileName: "nvidiaProfileInspector.exe",
        ExecutableSha256: null,
        ExpectedSigner: null,
        RequiresElevation: true,
        MaxBytes: 0,
        Provenance: "MOLDS managed editor (pinned release, elevated worker)");

    /// <summary>
    /// The GPU driver-cleanup utility, handled by its own managed route.
    /// </summary>
    public static UsefulProgramDefinition DisplayDriverUninstaller { get; } = new(
        DisplayDriverUninstallerId,
        "Display Driver Uninstaller (DDU)",
        LatestVersion,
        UsefulProgramSource.ManagedDisplayDriverUninstaller,
        UsefulProgramPackageKind.Executable,
        Array.Empty<Uri>(),
        Array.Empty<string>(),
        "DDU.exe",
        OfficialSha256: null,
        ExecutableFileName: "Display Driver Uninstaller.exe",
        ExecutableSha256: null,
        ExpectedSigner: null,
        RequiresElevation: true,
        MaxBytes: 0,
        Provenance: "Wagnardsoft official release page SHA-256 (MOLDS managed route)");

    /// <summary>
    /// Both the primary host and the mirror's host are approved, so IsApprovedUri accepts either
    /// URI. The cap of 64 * 1024 * 1024 is 67,108,864 bytes, and no hash is pinned, so the signer
    /// carries the check.
    /// </summary>
    public static UsefulProgramDefinition Autoruns { get; } = new(
        "autoruns",
        "Autoruns (Sysinternals)",
        LatestVersion,
        UsefulProgramSource.Direct,
        UsefulProgramPackageKind.Zip,
        new[] { new Uri("https://download.sysinternals.com/files/Autoruns.zip") },
        ["download.sysinternals.com", "live.sysinternals.com"],
        ZipFileName: "Autoruns.zip",
        OfficialSha256: null,
        ExecutableFileName: "Autoruns64.exe",
        ExecutableSha256: null,
        ExpectedSigner: "Microsoft Corporation",
        RequiresElevation: false,
        MaxBytes: 64 * 1024 * 1024,
        Provenance: "Microsoft Authenticode signature",
        Mirrors: new[]
        {
            new UsefulProgramMirror(
                new Uri("https://live.sysinternals.com/files/Autoruns.zip"),
                Sha256: null,
                Label: "Sysinternals Live (Microsoft)"),
        });

    /// <summary>
    /// The listed URI is a page, not the file. ResolveMediaFireDownload finds an href on a download
    /// host ending in ZipFileName. A host such as download1585.mediafire.com passes IsApprovedUri
    /// through "*.mediafire.com", because it ends with ".mediafire.com". The wildcard never matches
    /// the bare domain, so that domain is listed separately. DisplayUri points at a forum thread
    /// rather than the file page.
    /// </summary>
    public static UsefulProgramDefinition MsiModeUtility { get; } = new(
        "msi-mode-utility",
        "MSI Mode Utility",
        "3",
        UsefulProgramSource.MediaFirePage,
        UsefulProgramPackageKind.Zip,
        new[] { new Uri("https://www.mediafire.com/file/ewpy1p0rr132thk/MSI_util_v3.zip/file") },
        // The page is served from the website, the bytes from a MediaFire
        // download host, so only MediaFire hosts are allowed.
        ["www.mediafire.com", "mediafire.com", "*.mediafire.com"],
        ZipFileName: "MSI_util_v3.zip",
        OfficialSha256: "20F0AB712A0EF6C7D94CFE00199F25A14D958D4FC3F9DA415A40CB6E94E4F8AE",
        ExecutableFileName: "MSI_util_v3.exe",
        ExecutableSha256: "695800AFAD96F858A3F291B7DF21C16649528F13D39B63FB7C233E5676C8DF6F",
        ExpectedSigner: null,
        RequiresElevation: true,
        MaxBytes: 8 * 1024 * 1024,
        Provenance: "Pinned SHA-256 (author's Guru3D thread: MD5 " +
            "C08D7AE2FFF3052FD801F6BF33831D08 matched)",
        DisplayUri: new Uri(
            "https://forums.guru3d.com/threads/windows-line-based-vs-message-signaled-based-interrupts-msi-tool.378044/"));

    /// <summary>
    /// Pins both the archive and the extracted installer hashes and also names a signer. The URL
    /// holds percent-encoded brackets, and ZipFileName differs from the URL's last path segment.
    /// </summary>
    public static UsefulProgramDefinition MsiAfterburner { get; } = new(
        "msi-afterburner",
        "MSI Afterburner",
        "4.6.6",
        UsefulProgramSource.Direct,
        UsefulProgramPackageKind.Zip,
        new[] { new Uri("https://ftp.nluug.nl/pub/games/PC/guru3d/afterburner/%5BGuru3D%5D-MSIAfterburnerSetup466Build16757.zip") },
        ["ftp.nluug.nl"],
        ZipFileName: "MSIAfterburnerSetup466.zip",
        OfficialSha256: "348E9690A638D84E30E32E9C7C2DD7AAD9FD82D71ECED1942C04C4C5620B0E1E",
        ExecutableFileName: "MSIAfterburnerSetup466.exe",
        ExecutableSha256: "1E23BAFA8979865A14141E0EAC4B84ED8A61A399E6698AF4C0878CD500E09790",
        ExpectedSigner: "MICRO-STAR INTERNATIONAL CO., LTD.",
        RequiresElevation: true,
        MaxBytes: 128 * 1024 * 1024,
        Provenance: "Microsoft WinGet manifest Guru3D.Afterburner 4.6.6 SHA-256 + MSI Authenticode signature");

    /// <summary>
    /// The package is a bare executable, so ZipFileName repeats the executable's name. The primary
    /// URI carries a query string, and host matching in IsApprovedUri ignores it.
    /// </summary>
    public static UsefulProgramDefinition AdwCleaner { get; } = new(
        "adwcleaner",
        "AdwCleaner",
        LatestVersion,
        UsefulProgramSource.Direct,
        UsefulProgramPackageKind.Executable,
        new[] { new Uri("https://adwcleaner.malwarebytes.com/adwcleaner?channel=release") },
        ["adwcleaner.malwarebytes.com", "downloads.malwarebytes.com"],
        ZipFileName: "adwcleaner.exe",
        OfficialSha256: null,
        ExecutableFileName: "adwcleaner.exe",
        ExecutableSha256: null,
        ExpectedSigner: "Malwarebytes Inc",
        RequiresElevation: true,
        MaxBytes: 64 * 1024 * 1024,
        Provenance: "Malwarebytes Authenticode signature",
        Mirrors: new[]
        {
            new UsefulProgramMirror(
                new Uri("https://downloads.malwarebytes.com/file/adwcleaner"),
                Sha256: null,
                Label: "Malwarebytes downloads"),
        });

    /// <summary>
    /// Uses the shared GitHubHosts list. Both hashes are pinned and no signer is named, with a cap
    /// of 32 MiB.
    /// </summary>
    public static UsefulProgramDefinition RadeonSoftwareSlimmer { get; } = new(
        "radeon-slimmer",
        "Radeon Software Slimmer",
        "1.13.0",
        UsefulProgramSource.Direct,
        UsefulProgramPackageKind.Zip,
        new[] { new Uri("https://github.com/GSDragoon/RadeonSoftwareSlimmer/releases/download/1.13.0/RadeonSoftwareSlimmer_1.13.0_net48.zip") },
        GitHubHosts,
        ZipFileName: "RadeonSoftwareSlimmer_1.13.0_net48.zip",
        OfficialSha256: "F97A68120D53B5EB6290B08ACEB18C4246551604BCBC233A6840143C37CE1A07",
        ExecutableFileName: "RadeonSoftwareSlimmer.exe",
        ExecutableSha256: "2EDE42376002D913A969B7A7E8F7B7E007A5A8704FD5580DFA16445DAC4EAC34",
        ExpectedSigner: null,
        RequiresElevation: true,
        MaxBytes: 32 * 1024 * 1024,
        Provenance: "GitHub release digest SHA-256 (GSDragoon 1.13.0)");

    /// <summary>
    /// Lists two download URIs for the plain and x64 packages. ZipFileName matches the name of the
    /// first one only.
    /// </summary>
    public static UsefulProgramDefinition DeviceCleanupTool { get; } = new(
        "device-cleanup",
        "Device Cleanup Tool",
        LatestVersion,
        UsefulProgramSource.Direct,
        UsefulProgramPackageKind.Zip,
        new[]
        {
            new Uri("https://www.uwe-sieber.de/files/DeviceCleanup.zip"),
            new Uri("https://www.uwe-sieber.de/files/DeviceCleanup_x64.zip"),
        },
        ["www.uwe-sieber.de", "uwe-sieber.de"],
        ZipFileName: "DeviceCleanup.zip",
        OfficialSha256: "C59F6CB9D8CC0942A692481701BD0588D7AC5EBEE476093119B56982F8EF1734",
        ExecutableFileName: "DeviceCleanup.exe",
        ExecutableSha256: "51BE83B9D14DD68E0293569C58159ADDEFDCCB110115E04725FA55813808E862",
        ExpectedSigner: null,
        RequiresElevation: true,
        MaxBytes: 8 * 1024 * 1024,
        Provenance: "Pinned SHA-256 (Uwe Sieber, package read 2026-11-06)");

    /// <summary>
    /// Like Autoruns, it needs no elevation. Its 160 MiB cap, or 167,772,160 bytes, is the largest
    /// in the catalogue.
    /// </summary>
    public static UsefulProgramDefinition CapFrameX { get; } = new(
        "capframex",
        "CapFrameX",
        "1.9.1",
        UsefulProgramSource.Direct,
        UsefulProgramPackageKind.Zip,
        new[] { new Uri("https://github.com/CXWorld/CapFrameX/releases/download/v1.9.1/release_1.9.1_portable.zip") },
        GitHubHosts,
        ZipFileName: "release_1.9.1_portable.zip",
        OfficialSha256: "9153020EB74D716E2D00B98E259FC3414ABC1C1E04A8272CE22194EB6E01A8D0",
        ExecutableFileName: "CapFrameX.exe",
        ExecutableSha256: "B4136813431DD8981EE074F57277C68DD497694B207CC4A548CABC63C383F214",
        ExpectedSigner: "Open Source Developer",
        RequiresElevation: false,
        MaxBytes: 160 * 1024 * 1024,
        Provenance: "GitHub release digest SHA-256 (CXWorld 1.9.1) + Authenticode signature");

    public static UsefulProgramDefinition HwInfo64 { get; } = new(
        "hwinfo64",
        "HWiNFO64",
        "8.54",
        UsefulProgramSource.HwinfoDownloadPage,
        UsefulProgramPackageKind.Zip,
        // Resolved at launch time from the download page's CURRENT build, because the
        // file name changes every release. These entries are the FALLBACK only, used when
        // the download page itself cannot be read.
        new[] { new Uri("https://www.hwinfo.com/files/hwi_854.zip") },
        ["www.hwinfo.com", "hwinfo.com", "www.sac.sk"],
        ZipFileName: "hwi_854.zip",
        OfficialSha256: "6DFD09BF4A0A724BD4B109821FD708B926778A61202C14408311C3DB549902FD",
        ExecutableFileName: "HWiNFO64.exe",
        ExecutableSha256: null,
        ExpectedSigner: "REALiX, s.r.o.",
        RequiresElevation: true,
        MaxBytes: 64 * 1024 * 1024,
        Provenance: "REALiX Authenticode signature",
        DisplayUri: new Uri("https://www.hwinfo.com/download/"),
        Mirrors: new[]
        {
            new UsefulProgramMirror(
                new Uri("https://www.sac.sk/download/utildiag/hwi_854.zip"),
                Sha256: "657379140CEA34AD504D5FC8815E6F5E71ECE2C8D06DDB0CCB118C8AFE43CA95",
                Label: "SAC.sk official HWiNFO mirror"),
        });

    /// <summary>
    /// Pins both hashes with no signer, and the version in the URL and the file name matches
    /// "1.5.3".
    /// </summary>
    public static UsefulProgramDefinition CustomResolutionUtility { get; } = new(
        "cru",
        "Custom Resolution Utility (CRU)",
        "1.5.3",
        UsefulProgramSource.Direct,
        UsefulProgramPackageKind.Zip,
        new[] { new Uri("https://www.monitortests.com/download/cru/cru-1.5.3.zip") },
        ["www.monitortests.com", "monitortests.com"],
        ZipFileName: "cru-1.5.3.zip",
        OfficialSha256: "9201E9770B4D3D2512EE7F7F979127E4A73E8F6BF77865A8570D662BA72F88C8",
        ExecutableFileName: "CRU.exe",
        ExecutableSha256: "6BD53F11C51BAB8FD438478BFA8A757BF8C4950C0FC23CCEE385083030F126EF",
        ExpectedSigner: null,
        RequiresElevation: true,
        MaxBytes: 16 * 1024 * 1024,
        Provenance: "Pinned SHA-256 (ToastyX 1.5.3, read 2026-11-06)");

    /// <summary>
    /// The order here differs from the order of the declarations above, and Find and any other
    /// reader of All see this order. Static initializers run in textual order, so this list must
    /// stay below the properties it names. If it sat above them, it would hold nulls.
    /// </summary>
    public static IReadOnlyList<UsefulProgramDefinition> All { get; } =
    [
        NvidiaProfileInspector,
        DisplayDriverUninstaller,
        MsiAfterburner,
        MsiModeUtility,
        Autoruns,
        CapFrameX,
        HwInfo64,
        CustomResolutionUtility,
        AdwCleaner,
        RadeonSoftwareSlimmer,
        DeviceCleanupTool,
    ];

    /// <summary>
    /// A null or empty id returns null without scanning the list. The match is ordinal and
    /// case-sensitive, so "DDU" finds nothing. The ids in All are distinct, so the first match is
    /// the only match.
    /// </summary>
    public static UsefulProgramDefinition? Find(string id) =>
        string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(definition => string.Equals(definition.Id, id, StringComparison.Ordinal));
}
