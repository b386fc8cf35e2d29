/*
 * Finds the latest driver release for a named GPU, then fetches, checks, unpacks and trims a
 * driver package, and finally starts its installer. ReadLatestAsync resolves the card to a series
 * and product pair through two lookup services and caches the result per GPU name. FetchAsync and
 * StripAsync run in that order, and PrepareAsync chains them: the first yields a verified file or
 * folder, and the second copies or extracts it into a fresh folder under DriversDirectory, deletes
 * the unwanted components and rewrites setup.cfg. The signer check on setup.exe runs again before
 * every launch, so a package changed on disk after preparation is refused.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Finds the current desktop NVIDIA display driver, digitally verifies the downloaded
/// package and removes only an optional package feature the user selected. The installer
/// still performs its own compatibility and signature checks.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsNvidiaCleanDriverService : INvidiaCleanDriverPipeline, IDisposable
{
    /// <summary>
    /// Series and product lookup. TypeID=2 with a ParentID lists series, and TypeID=3 with a series
    /// id lists that series' products.
    /// </summary>
    private const string LookupRoot = "https://www.nvidia.com/Download/API/lookupValueSearch.aspx";
    /// <summary>
    /// Driver lookup, queried with the series and product ids found through LookupRoot.
    /// </summary>
    private const string DriverLookup = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php";
    /// <summary>
    /// Sent as ParentID when listing series.
    /// </summary>
    private const int GeForceProductType = 1;
    /// <summary>
    /// Sent as osID in the driver query.
    /// </summary>
    private const int Windows64 = 57;
    /// <summary>
    /// 4 × 1024³ = 4,294,967,296 bytes. The L suffix keeps the product in long arithmetic, because
    /// the same product in int would overflow.
    /// </summary>
    private const long MaximumPackageBytes = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// Linked to the caller's token in ExtractAsync, so tar is killed after 20 minutes even if the
    /// caller never cancels.
    /// </summary>
    private static readonly TimeSpan ExtractionTimeout = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Owned by this instance and released in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Keyed case-insensitively by GPU name. A null value is stored too, so a card with no match is
    /// not looked up again.
    /// </summary>
    private readonly Dictionary<string, (int ProductSeriesId, int ProductId)?> _products = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Root for downloaded files, extracted packages and imported copies.
    /// </summary>
    public string DriversDirectory { get; }

    public WindowsNvidiaCleanDriverService()
    {
        // Follows redirects and decompresses any supported content encoding.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, AutomaticDecompression = DecompressionMethods.All })
        { Timeout = TimeSpan.FromMinutes(30) };

        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) MOLDS");
        // Resolves to a per-user folder under the local application data directory.
        DriversDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MoldsTweaksSuite", "GpuLab", "Drivers");
    }

    public void Dispose() => _http.Dispose();

    public async Task<NvidiaDriverRelease?> ReadLatestAsync(string gpuName, bool laptop, NvidiaDriverBranch branch, CancellationToken token = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gpuName);
        // The first call for a name does the network lookup, and later calls read the cache,
        // including a cached null.
        if (!_products.TryGetValue(gpuName, out var product))
        {
            product = await FindProductAsync(gpuName, laptop, token).ConfigureAwait(false);
            _products[gpuName] = product;
        }
        // An unknown card yields null rather than an exception.
        if (product is null) return null;

        // Invariant formatting keeps the numbers free of culture separators. Studio sets upCRD=1
        // and every other branch 0, and only one result is requested.
        var rest = FormattableString.Invariant($"{DriverLookup}?func=DriverManualLookup&psid={product.Value.ProductSeriesId}&pfid={product.Value.ProductId}&osID={Windows64}&languageCode=1033&isWHQL=1&dch=1&upCRD={(branch == NvidiaDriverBranch.Studio ? 1 : 0)}&qnf=0&sort1=0&numberOfResults=1");
        // The branch is passed again so ReadRelease can interpret the reply for that branch.
        return NvidiaCleanDriverDefinitions.ReadRelease(await _http.GetStringAsync(rest, token).ConfigureAwait(false), branch);
    }

    private async Task<(int ProductSeriesId, int ProductId)?> FindProductAsync(string gpuName, bool laptop, CancellationToken token)
    {
        // Only read the GeForce series the detected card belongs to. Boards whose
        // marketing name gives no generation fall back to the first series listed.
        var generation = Regex.Match(gpuName, @"\b(RTX|GTX|MX)\s*(\d{2})\d{0,2}\b", RegexOptions.IgnoreCase);
        // For "GeForce RTX 4070 Ti" the groups are RTX and 40, so only series names containing
        // "RTX 40" pass. At most six series are kept, each costing one more request below.
        var seriesCandidates = NvidiaCleanDriverDefinitions
            .ReadLookupValues(await _http.GetStringAsync($"{LookupRoot}?TypeID=2&ParentID={GeForceProductType}", token).ConfigureAwait(false))
            .Where(series => !generation.Success || series.Name.Contains($"{generation.Groups[1].Value} {generation.Groups[2].Value}", StringComparison.OrdinalIgnoreCase))
            .Take(6)
            .ToArray();

        var seriesProducts = new List<(int ParentId, string Series, string Xml)>();
        // One product-list request per series, sent one after another.
        foreach (var (series, parentId) in seriesCandidates)
            seriesProducts.Add((parentId, series, await _http.GetStringAsync($"{LookupRoot}?TypeID=3&ParentID={parentId}", token).ConfigureAwait(false)));

        // All collected lists go to FindProduct with the laptop flag, and it picks the final pair
        // or null.
        return NvidiaCleanDriverDefinitions.FindProduct(gpuName, seriesProducts, laptop);
    }

    /// <summary>
    /// A parsed minor of 5 prints as "05", so 560.5 becomes "560.05". An unparsable name, or a null
    /// path, gives null.
    /// </summary>
    public static string? VersionFromFileName(string? path) =>
        NvidiaCleanDriverDefinitions.ParseVersion(Path.GetFileName(path)) is { } version
            ? string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor:00}")
            : null;

    /// <summary>
    /// Downloads the package (when no importedPath given), verifies the signature,
    /// extracts it, and strips the optional components the user did not ask to keep.
    /// </summary>
    public async Task<NvidiaCleanDriverPackage> PrepareAsync(
        NvidiaDriverRelease? release,
        string? importedPath,
        NvidiaCleanInstallChoices choices,
        IProgress<string>? progress,
        CancellationToken token = default)
    {
        // No transfer progress is wired here, only text progress.
        var fetched = await FetchAsync(release, importedPath, progress, null, token).ConfigureAwait(false);
        return await StripAsync(release, importedPath, fetched, choices, progress, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads the package unless one was imported and verifies the installer's signature.
    /// Kept apart from <see cref="StripAsync"/> so the orchestrator can call each phase on its own.
    /// </summary>
    public async Task<string> FetchAsync(
        NvidiaDriverRelease? release,
        string? importedPath,
        IProgress<string>? progress,
        IProgress<NvidiaCleanTransferProgress>? transfer,
        CancellationToken token)
    {
        // Throws when both sources are given or neither is. A release with a blank path passes,
        // and null with null throws.
        if ((release is null) == string.IsNullOrWhiteSpace(importedPath))
            throw new ArgumentException("Exactly one package source is required.");
        // An imported folder is only checked here. StripAsync copies it later, so the user's
        // folder is never trimmed.
        if (importedPath is not null && Directory.Exists(importedPath))
        {
            progress?.Report("Checking the driver folder");
            RequireNvidiaSignature(Path.Combine(importedPath, "setup.exe"));
            return importedPath;
        }

        // release! holds because of the check above. An imported file path is used as given.
        var fetched = importedPath ?? await DownloadAsync(release!, progress, transfer, token).ConfigureAwait(false);
        progress?.Report("Checking NVIDIA's signature");
        RequireNvidiaSignature(fetched);
        return fetched;
    }

    /// <summary>
    /// Unpacks the downloaded package and strips the optional components the user did not
    /// ask to keep. Expects <see cref="FetchAsync"/> to have verified the installer first.
    /// </summary>
    public async Task<NvidiaCleanDriverPackage> StripAsync(
        NvidiaDriverRelease? release,
        string? importedPath,
        string fetched,
        NvidiaCleanInstallChoices choices,
        IProgress<string>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentException.ThrowIfNullOrWhiteSpace(fetched);

        string packageRoot;
        // A folder source is copied rather than extracted, and the copy is what gets trimmed.
        if (Directory.Exists(fetched))
        {
            // The first 8 hex characters of a new GUID give each copy its own folder.
            packageRoot = Path.Combine(DriversDirectory, "imported-" + Guid.NewGuid().ToString("N")[..8]);
            progress?.Report("Copying the driver folder");
            CopyDirectory(fetched, packageRoot, token);
        }
        else
        {
            // The layout is Drivers/version/clean-xxxxxxxx. The version comes from the release,
            // then the file name, then "imported".
            packageRoot = Path.Combine(DriversDirectory, release?.Version ?? VersionFromFileName(fetched) ?? "imported", "clean-" + Guid.NewGuid().ToString("N")[..8]);
            progress?.Report("Extracting the driver package (about a minute)");
            await ExtractAsync(fetched, packageRoot, token).ConfigureAwait(false);
        }

        // Refuse anything that isn't the display driver package, so the "Clean Driver" source
        // can be pointed at a downloads folder and pick up only an actual NVIDIA package.
        foreach (var required in NvidiaCleanDriverDefinitions.RequiredEntries)
            if (!File.Exists(Path.Combine(packageRoot, required)))
                throw new InvalidDataException($"The package is not an NVIDIA display driver package ({required} is missing).");
        // Checked again because this setup.exe comes from the copied or extracted tree, not from
        // the file verified earlier.
        RequireNvidiaSignature(Path.Combine(packageRoot, "setup.exe"));

        var (removedLabels, removedFolders) = StripPackageFolders(packageRoot, choices, token);

        progress?.Report(removedLabels.Count == 0 ? "Nothing to remove from this package" : $"Removed {string.Join(", ", removedLabels)}");
        // The version comes from DisplayDriver.nvi first, then the release, then the file name,
        // and otherwise "unknown".
        return new NvidiaCleanDriverPackage(packageRoot, ReadPackageVersion(packageRoot) ?? release?.Version ?? VersionFromFileName(importedPath ?? fetched) ?? "unknown", removedLabels, removedFolders);
    }

    /// <summary>
    /// Removes the optional packages the user did not ask to keep and updates <c>setup.cfg</c>
    /// to match. Files still required by the remaining modules are kept, and the package is
    /// refused if any of them ends up missing, so the configuration names exactly what survives.
    /// </summary>
    public static (IReadOnlyList<string> Labels, IReadOnlyList<string> Folders) StripPackageFolders(
        string packageRoot, NvidiaCleanInstallChoices choices, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageRoot);
        ArgumentNullException.ThrowIfNull(choices);

        var configPath = Path.Combine(packageRoot, "setup.cfg");
        var original = File.ReadAllText(configPath);
        // Computed from the untouched config and the full file list before anything is deleted.
        // The check at the end compares against this set.
        var required = NvidiaPackageManifest.RequiredFiles(original, PackageFiles(packageRoot));

        var removed = new List<string>();
        var removedFolders = new List<string>();
        foreach (var component in NvidiaCleanDriverDefinitions.Removed(choices))
        {
            // Folders absent from this package are skipped, so a component with none present adds
            // no label.
            var folders = component.Folders
                .Where(folder => Directory.Exists(Path.Combine(packageRoot, folder)))
                .ToArray();
            foreach (var folder in folders)
            {
                token.ThrowIfCancellationRequested();
                var kept = NvidiaPackageManifest.KeptInside(folder, required);
                // A folder holding no required file is deleted whole. Otherwise only its other
                // files go.
                if (kept.Count == 0) Directory.Delete(Path.Combine(packageRoot, folder), true);
                else DeleteFolderExcept(packageRoot, folder, kept, token);
                // Partly kept folders are still listed, and Sanitize receives that list.
                removedFolders.Add(folder);
            }
            if (folders.Length > 0) removed.Add(component.Label);
        }

        var setupConfig = NvidiaSetupConfig.Sanitize(original, removedFolders);
        // The config file is rewritten only when Sanitize changed the text.
        if (!ReferenceEquals(setupConfig, original) && setupConfig != original) File.WriteAllText(configPath, setupConfig);

        // The tree is enumerated again after deletion, so any required file that is now gone is
        // reported, and the first one is named.
        var missing = NvidiaPackageManifest.Missing(required, PackageFiles(packageRoot));
        if (missing.Count > 0)
            throw new InvalidDataException($"The prepared package would stop NVIDIA's installer at its file check ({missing[0]} is missing). Nothing was installed and your driver is unchanged.");

        return (removed, removedFolders);
    }

    /// <summary>Every file in the package, relative to the package root.</summary>
    private static IEnumerable<string> PackageFiles(string packageRoot) =>
        Directory.EnumerateFiles(packageRoot, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(packageRoot, file));

    /// <summary>
    /// Removes a folder from the package while keeping whatever a module this installer
    /// still installs draws its resources from.
    /// </summary>
    private static void DeleteFolderExcept(string packageRoot, string folder, IReadOnlyCollection<string> kept, CancellationToken token)
    {
        // Full paths on both sides, compared case-insensitively, so spelling differences in
        // relative paths still match.
        var keep = new HashSet<string>(kept.Select(file => Path.GetFullPath(Path.Combine(packageRoot, file))), StringComparer.OrdinalIgnoreCase);
        var folderPath = Path.Combine(packageRoot, folder);
        // ToArray snapshots the listing before files are deleted from the tree being walked.
        foreach (var file in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories).ToArray())
        {
            token.ThrowIfCancellationRequested();
            if (keep.Contains(Path.GetFullPath(file))) continue;
            // Clearing attributes lets read-only files be deleted.
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }
        // Longest paths first puts children before parents, so a parent emptied by its children's
        // removal is deleted too. Folders still holding kept files remain, and the top folder
        // itself is never removed.
        foreach (var directory in Directory.EnumerateDirectories(folderPath, "*", SearchOption.AllDirectories).OrderByDescending(path => path.Length).ToArray())
            if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
    }

    /// <summary>
    /// Runs the prepared package and returns its exit code. <paramref name="automatedCleanInstall"/>
    /// passes the silent switches; otherwise the graphical setup runs.
    /// </summary>
    public async Task<int> RunInstallerAsync(NvidiaCleanDriverPackage package, bool automatedCleanInstall, Action<int>? started, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(package);
        var installer = Path.Combine(package.Directory, "setup.exe");
        // The signer is checked right before launch, on whatever is on disk now.
        RequireNvidiaSignature(installer);

        // This is the last point where the token is honoured.
        token.ThrowIfCancellationRequested();
        var startInfo = new ProcessStartInfo(installer, NvidiaInstallerExitCodes.Arguments(automatedCleanInstall))
        {
            UseShellExecute = true,
            WorkingDirectory = package.Directory
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows did not start NVIDIA's installer.");
        // The caller gets the process id as soon as the installer starts.
        started?.Invoke(process.Id);
        // Once started, the installer is awaited to completion, and cancelling the token no longer
        // stops the wait.
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        return process.ExitCode;
    }

    /// <summary>Launches the prepared package. NVIDIA's own installer does all of the work.</summary>
    public static void LaunchInstaller(NvidiaCleanDriverPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var installer = Path.Combine(package.Directory, "setup.exe");
        // Same signer check as RunInstallerAsync.
        RequireNvidiaSignature(installer);

        var startInfo = new ProcessStartInfo(installer)
        {
            UseShellExecute = true,
            WorkingDirectory = package.Directory
        };
        // Nothing waits here. Disposing the Process object releases the handle and leaves the
        // installer running.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows did not start NVIDIA's installer.");
    }

    private async Task<string> DownloadAsync(
        NvidiaDriverRelease release,
        IProgress<string>? progress,
        IProgress<NvidiaCleanTransferProgress>? transfer,
        CancellationToken token)
    {
        // The address is checked before anything is written to disk.
        if (!NvidiaCleanDriverDefinitions.IsNvidiaDownload(release.DownloadUri))
            throw new InvalidDataException("The driver download address is not an NVIDIA download.");

        // One folder per release version, so a later run finds the same target path.
        var folder = Path.Combine(DriversDirectory, release.Version);
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, Path.GetFileName(release.DownloadUri.AbsolutePath));
        // The final name appears only after the move at the end, so an existing file here was a
        // finished download.
        if (File.Exists(target))
        {
            // A previous run already fetched the file; say so instead of downloading it again.
            progress?.Report($"Using the downloaded {release.Version} package");
            var size = new FileInfo(target).Length;
            // Reports full completion with a speed of zero, since nothing was transferred.
            transfer?.Report(new NvidiaCleanTransferProgress(size, size, 0));
            return target;
        }

        var partial = target + ".partial";
        using (var response = await _http.GetAsync(release.DownloadUri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength;
            // Checks the advertised size early. A missing Content-Length passes here and is caught
            // by the running total below.
            if (length is > MaximumPackageBytes) throw new InvalidDataException("The driver package is larger than any NVIDIA display driver package.");
            await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // Written to the .partial name with no sharing, through a 1 MiB async buffer.
            await using var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true);

            var buffer = new byte[1024 * 1024];
            long total = 0;
            var lastReport = 0;
            var clock = Stopwatch.StartNew();
            var lastTransfer = TimeSpan.Zero;
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                total += read;
                // Also stops an oversized stream that arrives without a size header.
                if (total > MaximumPackageBytes) throw new InvalidDataException("The driver package is larger than any NVIDIA display driver package.");
                // Transfer updates are limited to one per 250 ms.
                if (clock.Elapsed - lastTransfer >= TimeSpan.FromMilliseconds(250))
                {
                    lastTransfer = clock.Elapsed;
                    // Bytes per second. The Math.Max keeps the divisor above zero on the first
                    // chunk.
                    transfer?.Report(new NvidiaCleanTransferProgress(total, length, total / Math.Max(.001, clock.Elapsed.TotalSeconds)));
                }
                // With 50 MB of 200 MB received this gives 25. An unknown length gives 0, so no
                // percentage text is sent.
                var percent = length is > 0 ? (int)(total * 100 / length.Value) : 0;
                // Text updates go out at steps of five points or more.
                if (percent >= lastReport + 5)
                {
                    lastReport = percent;
                    progress?.Report($"Downloading {release.Version}: {percent}%");
                }
            }

            // A transfer that ended early must not become a truncated archive for ExtractAsync to blame.
            if (length is { } expected && total != expected) throw new InvalidDataException("The driver download ended before the whole package arrived.");

            // A final report carries the exact total after the loop.
            transfer?.Report(new NvidiaCleanTransferProgress(total, length, total / Math.Max(.001, clock.Elapsed.TotalSeconds)));
        }
        // Runs after the using block has closed the file stream. The rename replaces any existing
        // target.
        File.Move(partial, target, true);
        return target;
    }

    /// <summary>
    /// Extracts a release package with Windows' own tar.exe; the explicit argument list
    /// keeps the verified package path out of shell interpretation.
    /// </summary>
    private static async Task ExtractAsync(string package, string destination, CancellationToken token)
    {
        Directory.CreateDirectory(destination);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "tar.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            }
        };
        // Each value goes in as its own argument, so a path with spaces stays one argument.
        foreach (var value in new[] { "-xf", package, "-C", destination }) process.StartInfo.ArgumentList.Add(value);
        if (!process.Start()) throw new InvalidOperationException("Windows did not start its archive extractor.");

        // Reading stderr starts before the wait, so tar cannot stall on a full error pipe.
        var errors = process.StandardError.ReadToEndAsync(token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(ExtractionTimeout);
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kills tar and its children on either timeout or caller cancellation, then rethrows.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            throw;
        }
        // Stderr is read only on failure. The message is trimmed when tar wrote nothing.
        if (process.ExitCode != 0)
        {
            var detail = await errors.ConfigureAwait(false);
            throw new InvalidOperationException($"The driver package could not be extracted (tar exit code {process.ExitCode}). {detail.Trim()}".Trim());
        }
    }

    private static string? ReadPackageVersion(string packageRoot)
    {
        var xml = Path.Combine(packageRoot, "Display.Driver", "DisplayDriver.nvi");
        if (!File.Exists(xml)) return null;
        var text = File.ReadAllText(xml);
        // Takes a three- or four-digit major and a one- or two-digit minor. Text like
        // name="version" value="560.94" gives "560.94".
        var match = Regex.Match(text, "name=\"version\"\\s+value=\"(\\d{3,4}\\.\\d{1,2})\"");
        return match.Success ? match.Groups[1].Value : null;
    }

    private static void RequireNvidiaSignature(string path)
    {
        if (!File.Exists(path)) throw new InvalidDataException("The NVIDIA installer is missing from the package.");
        // Only the exact status string "Valid" is accepted.
        if (WindowsTrustVerifier.GetAuthenticodeStatus(path, CancellationToken.None) != "Valid") throw new InvalidDataException("The package does not carry a valid Authenticode signature.");
        string subject;
        // Reads the subject of the certificate that signed the file.
        try { subject = X509Certificate.CreateFromSignedFile(path).Subject; }
        catch (CryptographicException ex) { throw new InvalidDataException("The package signer could not be read.", ex); }
        // An ordinal, case-sensitive search for the organisation entry in the signer subject.
        if (!subject.Contains("O=NVIDIA Corporation", StringComparison.Ordinal)) throw new InvalidDataException("The package is not signed by NVIDIA Corporation.");
    }

    private static void CopyDirectory(string source, string destination, CancellationToken token)
    {
        // Folders are created first so every File.Copy below has its target directory.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        // Also covers a source with no subfolders.
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            token.ThrowIfCancellationRequested();
            // Overwrite is off. The destination is a freshly named folder, so an existing file
            // there makes the copy throw.
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), false);
        }
    }
}
