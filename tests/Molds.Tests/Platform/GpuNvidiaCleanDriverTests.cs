using Molds.Core.Gpu;
using Molds.Platform.Windows.Gpu;

namespace Molds.Tests.Platform;

public sealed class GpuNvidiaCleanDriverTests : IDisposable
{
    private const string Download = "https://us.download.nvidia.com/Windows/566.36/566.36-desktop-win10-win11-64bit-international-dch-whql.exe";
    /// <summary>
    /// The host begins with the real download host and then runs on into another domain, so a check
    /// on the host prefix alone would let it through.
    /// </summary>
    private const string ForeignDownload = "https://us.download.nvidia.com.mirror.invalid/Windows/566.36/566.36-desktop-win10-win11-64bit-international-dch-whql.exe";

    /// <summary>
    /// The manifest names NvContainer.dll through the AppDir string, so that one file under NvApp
    /// must survive while the rest of the NvApp folder is removed.
    /// </summary>
    private const string SetupConfig = """
        <setup>
        <strings>
        <string name="AppDir" value="NvApp"/>
        </strings>
        <manifest>
        <file name="setup.exe"/>
        <file name="Display.Driver\DisplayDriver.nvi"/>
        <file name="${{AppDir}}\NvContainer.dll"/>
        </manifest>
        <package name="NvTelemetry"/>
        <package name="PhysX"/>
        <package name="HDAudio"/>
        </setup>
        """;

    private readonly string _package = Directory.CreateTempSubdirectory("molds-nvidia-clean-").FullName;

    public void Dispose() => Directory.Delete(_package, recursive: true);

    /// <summary>
    /// With a triple-dollar raw string only the triple-brace hole is interpolated, so the JSON
    /// braces stay literal.
    /// </summary>
    private static string LookupAnswer(string url) =>
        $$$"""{"IDS":[{"downloadInfo":{"Success":"1","Version":"566.36","Name":"GeForce%20Game%20Ready%20Driver","DownloadURL":"{{{url}}}","DownloadURLFileSize":"676.5 MB","ReleaseDateTime":"Thu Dec 05, 2024","IsWHQL":"1"}}]}""";

    private void Write(string relative)
    {
        var path = Path.Combine(_package, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Only setup.cfg needs real content; every other file holds a single character.
        File.WriteAllText(path, relative == "setup.cfg" ? SetupConfig : "x");
    }

    [Fact]
    public void The_lookup_answer_names_an_nvidia_download_and_stripping_keeps_what_setup_cfg_still_needs()
    {
        var release = NvidiaCleanDriverDefinitions.ReadRelease(LookupAnswer(Download), NvidiaDriverBranch.GameReady);

        Assert.Equal(("566.36", new Uri(Download)), (release!.Version, release.DownloadUri));

        foreach (var file in new[] { "setup.exe", "setup.cfg", "Display.Driver/DisplayDriver.nvi", "NvTelemetry/NvTelemetry.dll",
                     "PhysX/PhysX.msi", "NvApp/NvContainer.dll", "NvApp/NvApp.exe", "HDAudio/HDAudio.inf" })
            Write(file);

        // With the default choices, telemetry, the NVIDIA App and PhysX are removed, while the
        // display driver and HDAudio stay.
        var (labels, folders) = WindowsNvidiaCleanDriverService.StripPackageFolders(_package, NvidiaCleanInstallChoices.Default, CancellationToken.None);

        Assert.Equal(["Telemetry", "NVIDIA App", "PhysX"], labels);
        Assert.Equal(["NvTelemetry", "NvApp", "PhysX"], folders);
        Assert.Equal(
            ["Display.Driver/DisplayDriver.nvi", "HDAudio/HDAudio.inf", "NvApp/NvContainer.dll", "setup.cfg", "setup.exe"],
            Directory.EnumerateFiles(_package, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(_package, file)).Order(StringComparer.Ordinal));
        var config = File.ReadAllText(Path.Combine(_package, "setup.cfg"));
        Assert.DoesNotContain("NvTelemetry", config);
        Assert.DoesNotContain("\"PhysX\"", config);
        Assert.Contains("<package name=\"HDAudio\"/>", config);
    }

    [Fact]
    public async Task A_download_host_other_than_nvidias_is_refused()
    {
        Assert.Throws<InvalidDataException>(() =>
            NvidiaCleanDriverDefinitions.ReadRelease(LookupAnswer(ForeignDownload), NvidiaDriverBranch.GameReady));

        using var service = new WindowsNvidiaCleanDriverService();
        var release = new NvidiaDriverRelease(NvidiaDriverBranch.GameReady, "566.36", "GeForce Game Ready Driver", "676.5 MB", new Uri(ForeignDownload), "2024-12-05");

        // A release built directly never passes through ReadRelease, so the service must repeat
        // the host check itself before fetching.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.FetchAsync(release, null, null, null, CancellationToken.None));
        // The refusal leaves no version folder behind under the drivers directory.
        Assert.False(Directory.Exists(Path.Combine(service.DriversDirectory, release.Version)));
    }
}
