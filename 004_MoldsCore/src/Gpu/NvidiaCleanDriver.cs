using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Molds.Core.Gpu;

/// <summary>
/// Progress of a download: bytes received, the expected total when known and
/// the transfer rate, with labels for display.
/// </summary>
public sealed record NvidiaCleanTransferProgress(long Bytes, long? TotalBytes, double BytesPerSecond)
{
    /// <summary>
    /// Integer division rounds down, and the clamp holds the result to 0–100 even when more bytes
    /// arrive than the announced total. With no known total the percentage is 0.
    /// </summary>
    public int Percent => TotalBytes is > 0L ? (int)Math.Clamp(Bytes * 100L / TotalBytes.Value, 0L, 100L) : 0;
    public string AmountLabel => TotalBytes is > 0L ? $"{Size(Bytes)} / {Size(TotalBytes.Value)}" : Size(Bytes);
    /// <summary>
    /// No speed label is produced until a positive rate is known.
    /// </summary>
    public string SpeedLabel => BytesPerSecond > 0d ? string.Create(CultureInfo.InvariantCulture, $"{BytesPerSecond / 1_048_576d:0.0} MB/s") : string.Empty;

    /// <summary>
    /// Binary megabytes below a gibibyte, gibibytes with two decimals from there on.
    /// </summary>
    public static string Size(long bytes) => bytes < 1_073_741_824L
        ? string.Create(CultureInfo.InvariantCulture, $"{bytes / 1_048_576d:0} MB")
        : string.Create(CultureInfo.InvariantCulture, $"{bytes / 1_073_741_824d:0.00} GB");
}

/// <summary>
/// Naming and process-exit interpretation for NVIDIA's installer.
/// </summary>
public static class NvidiaInstallerExitCodes
{
    /// <summary>
    /// Reported as <c>0xE0E00001</c> when NVIDIA's setup.exe is closed by the user.
    /// </summary>
    public const int ClosedByUser = unchecked((int)0xE0E00001);

    /// <summary>ERROR_INSTALL_USEREXIT: the user cancelled the installation.</summary>
    public const int InstallUserExit = 1602;

    /// <summary>
    /// Win32 ERROR_CANCELLED (0x800704C7): reported when someone declines the
    /// UAC elevation prompt.
    /// </summary>
    public const int OperationCancelled = 1223;

    /// <summary>ERROR_SUCCESS_REBOOT_REQUIRED.</summary>
    public const int RebootRequired = 3010;

    /// <summary>ERROR_SUCCESS_REBOOT_INITIATED.</summary>
    public const int RebootInitiated = 1641;

    /// <summary>
    /// Arguments for an unattended clean installation that does not reboot.
    /// </summary>
    public const string AutomatedCleanArguments = "-clean -passive -noreboot";

    /// <summary>How an installer exit code should be presented to the user.</summary>
    public static NvidiaInstallerOutcome Classify(int exitCode) => exitCode switch
    {
        0 => NvidiaInstallerOutcome.Succeeded,
        ClosedByUser or InstallUserExit or OperationCancelled => NvidiaInstallerOutcome.Cancelled,
        RebootRequired or RebootInitiated => NvidiaInstallerOutcome.RebootRequired,
        _ => NvidiaInstallerOutcome.Failed,
    };

    /// <summary>The installer arguments: none when the wizard runs interactively.</summary>
    public static string Arguments(bool automatedCleanInstall) =>
        automatedCleanInstall ? AutomatedCleanArguments : string.Empty;

    /// <summary>An exit code as eight hexadecimal digits.</summary>
    public static string Hex(int exitCode) =>
        "0x" + unchecked((uint)exitCode).ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>What the user is told when the installation was cancelled.</summary>
    public static string CancelledMessage(string installedVersion) =>
        $"Clean driver installation was cancelled. Your current driver ({installedVersion}) remains active and untouched.";
}

/// <summary>
/// Removes a stripped package's folders from its <c>setup.cfg</c>, so the
/// installer no longer lists them.
/// </summary>
public static class NvidiaSetupConfig
{
    /// <summary>Single-line file, manifest or package elements with a name attribute.</summary>
    private static readonly Regex NamedElement = new(
        "^\\s*<(?:file|manifest|package)\\b[^>]*\\bname\\s*=\\s*\"(?<name>[^\"]+)\"[^>]*/>\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The setup.cfg without the lines whose element names one of
    /// <paramref name="removedFolders"/>, or the file unchanged when no line does.
    /// </summary>
    /// <remarks>
    /// Kept lines are rejoined exactly as they were. Names built from
    /// <c>${{...}}</c> variables are never removed.
    /// </remarks>
    public static string Sanitize(string setupConfig, IReadOnlyCollection<string> removedFolders)
    {
        ArgumentNullException.ThrowIfNull(setupConfig);
        ArgumentNullException.ThrowIfNull(removedFolders);
        // An empty removal set returns the input as it is, without splitting it.
        if (removedFolders.Count == 0) return setupConfig;
        string[] lines = setupConfig.Split('\n');
        List<string> kept = new(lines.Length);
        bool stripped = false;
        foreach (string line in lines)
        {
            // Lines are split on '\n' alone, and the '\r' is removed only for matching, so the
            // kept lines, CRLF endings included, are written back byte for byte.
            Match element = NamedElement.Match(line.TrimEnd('\r'));
            if (element.Success
                && !element.Groups["name"].Value.Contains("${{", StringComparison.Ordinal)
                && removedFolders.Any(folder => NvidiaSetupConfig.Contains(element.Groups["name"].Value, folder)))
            {
                stripped = true;
                continue;
            }
            kept.Add(line);
        }
        // When nothing is stripped the original string is returned as it is, which also leaves a
        // trailing newline or other layout untouched.
        return stripped ? string.Join('\n', kept) : setupConfig;
    }

    internal static bool Contains(string name, string folder)
    {
        // The folder matches either the whole name or a backslash-separated prefix, so "PhysX"
        // removes "PhysX\a.dll" but not "PhysXExtra\a.dll".
        string relative = name.Replace('/', '\\').TrimStart('.', '\\');
        return relative.Equals(folder, StringComparison.OrdinalIgnoreCase)
            || relative.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Which payload files an installer package's own manifest says it installs,
/// read from its <c>setup.cfg</c>.
/// </summary>
/// <remarks>
/// A stripped package is checked against these files, so that no file the
/// installer expects goes missing.
/// </remarks>
public static class NvidiaPackageManifest
{
    /// <summary><c>${{name}}</c>-style variables and the manifest/file blocks.</summary>
    private static readonly Regex ManifestBlock = new(@"<manifest>(?<body>.*?)</manifest>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ManifestFile = new(@"<file\b[^>]*\bname\s*=\s*""(?<name>[^""]+)""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex LocalizedBlock = new(@"<localized\b.*?</localized>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex StringsBlock = new(@"<strings>(?<body>.*?)</strings>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex StringDefinition = new(@"<string\b[^>]*\bname\s*=\s*""(?<name>[^""]+)""[^>]*\bvalue\s*=\s*""(?<value>[^""]*)""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex StringVariable = new(@"\$\{\{(?<name>[^}]+)\}\}", RegexOptions.CultureInvariant);
    private static readonly Regex AnyVariable = new(@"\$\{[^}]*\}+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Every file path the manifests name, with its variables resolved where
    /// the file itself defines them and replaced by a wildcard where it does
    /// not. Duplicates are removed (comparison ignores case), the input order
    /// is kept.
    /// </summary>
    public static IReadOnlyList<string> RequiredFilePatterns(string setupConfig)
    {
        ArgumentNullException.ThrowIfNull(setupConfig);
        // Localized blocks repeat the strings in other languages; only the base
        // definitions resolve paths, and the first definition of a name wins.
        Dictionary<string, string> definitions = new(StringComparer.Ordinal);
        // Localized blocks are removed before the strings blocks are searched, so a translated
        // value can never shadow the base definition. TryAdd keeps the first definition when a
        // name repeats.
        foreach (Match block in StringsBlock.Matches(LocalizedBlock.Replace(setupConfig, string.Empty)))
            foreach (Match definition in StringDefinition.Matches(block.Groups["body"].Value))
                definitions.TryAdd(definition.Groups["name"].Value, WebUtility.HtmlDecode(definition.Groups["value"].Value));
        List<string> patterns = [];
        foreach (Match manifest in ManifestBlock.Matches(setupConfig))
            foreach (Match file in ManifestFile.Matches(manifest.Groups["body"].Value))
            {
                string path = WebUtility.HtmlDecode(file.Groups["name"].Value);
                // Substitution repeats because a definition's value may itself name further
                // variables. The cap of eight passes stops a chain of definitions that refer to
                // each other from looping forever; whatever is still unresolved after that becomes
                // a wildcard in the next step.
                for (int pass = 0; pass < 8 && StringVariable.IsMatch(path); pass++)
                    path = StringVariable.Replace(path, variable =>
                        definitions.TryGetValue(variable.Groups["name"].Value, out string? value)
                        && !value.Contains(variable.Value, StringComparison.Ordinal) ? value : "*");
                // Leftover variables of any brace depth become wildcards, so a path such as
                // "${{x}}\a.dll" with x undefined gives "*\a.dll", and that pattern matches one
                // folder level, not any depth.
                string? pattern = AnyVariable.Replace(path, "*").Replace('/', '\\').TrimStart('.', '\\');
                // A path made only of variables and separators trims to an empty pattern and is
                // dropped, because an empty pattern would match nothing useful.
                if (pattern.Length != 0 && !patterns.Contains(pattern, StringComparer.OrdinalIgnoreCase))
                    patterns.Add(pattern);
            }
        return patterns;
    }

    /// <summary>Whether an archive path satisfies a manifest pattern (`*` matches within one path segment).</summary>
    public static bool Matches(string relativePath, string pattern)
    {
        ArgumentNullException.ThrowIfNull(relativePath);
        ArgumentNullException.ThrowIfNull(pattern);
        // Both sides are brought to backslash form without a leading ".\", so "./Display.Driver/x"
        // and "Display.Driver\x" compare as equal.
        string path = relativePath.Replace('/', '\\').TrimStart('.', '\\');
        // Escaping turns "*" into "\*", and only that sequence is widened to "[^\\]*". The
        // wildcard stops at a backslash, so "a\*.dll" matches "a\b.dll" but not "a\b\c.dll". Every
        // other character is matched literally.
        string escaped = "^" + Regex.Escape(pattern.Replace('/', '\\')).Replace("\\*", "[^\\\\]*", StringComparison.Ordinal) + "$";
        return Regex.IsMatch(path, escaped, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The package files that match a manifest pattern, without duplicates.
    /// <paramref name="packageFiles"/> are relative paths inside the archive.
    /// </summary>
    public static IReadOnlyList<string> RequiredFiles(string setupConfig, IEnumerable<string> packageFiles)
    {
        ArgumentNullException.ThrowIfNull(packageFiles);
        IReadOnlyList<string> patterns = RequiredFilePatterns(setupConfig);
        List<string> required = [];
        // The first spelling of a file is kept when names differ only in case.
        required.AddRange(packageFiles.Where(file => patterns.Any(pattern => Matches(file, pattern))).Distinct(StringComparer.OrdinalIgnoreCase));
        return required;
    }

    /// <summary>The subset of <paramref name="requiredFiles"/> under <paramref name="folder"/>.</summary>
    public static IReadOnlyList<string> KeptInside(string folder, IEnumerable<string> requiredFiles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(requiredFiles);
        // The trailing backslash keeps a sibling folder out of the result: "NvApp\" does not match
        // "NvApp.MessageBus\x".
        string prefix = folder.Replace('/', '\\').TrimEnd('\\') + "\\";
        List<string> inside = [];
        inside.AddRange(requiredFiles.Where(file => file.Replace('/', '\\').StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
        return inside;
    }

    /// <summary>The required archived files a candidate source would remove.</summary>
    public static IReadOnlyList<string> Missing(IEnumerable<string> requiredFiles, IEnumerable<string> packageFilesAfterStrip)
    {
        ArgumentNullException.ThrowIfNull(requiredFiles);
        ArgumentNullException.ThrowIfNull(packageFilesAfterStrip);
        HashSet<string> present = new(packageFilesAfterStrip.Select(file => file.Replace('/', '\\').TrimStart('.', '\\')), StringComparer.OrdinalIgnoreCase);
        List<string> missing = [];
        // The required names are normalized exactly as the present ones are, so the comparison is
        // independent of separator style and of a leading ".\".
        missing.AddRange(requiredFiles.Where(file => !present.Contains(file.Replace('/', '\\').TrimStart('.', '\\'))));
        return missing;
    }
}
/// <summary>
/// The NVIDIA driver package components a clean installation can strip, and
/// the reading of NVIDIA's product tables and driver lookup.
/// </summary>
public static class NvidiaCleanDriverDefinitions
{
    /// <summary>The entries a driver package root must contain.</summary>
    public static IReadOnlyList<string> RequiredEntries { get; } =
    [
        @"setup.exe",
        @"setup.cfg",
        @"Display.Driver\DisplayDriver.nvi",
    ];

    /// <summary>NVIDIA's telemetry; always removed.</summary>
    public static NvidiaCleanComponent Telemetry { get; } = new(
        "Telemetry",
        ["NvTelemetry"]);

    /// <summary>
    /// The NVIDIA App with its message bus and its background updater, NvBackend.
    /// </summary>
    public static NvidiaCleanComponent NvidiaApp { get; } = new(
        "NVIDIA App",
        ["NvApp", "NvApp.MessageBus", "NvBackend"]);

    /// <summary>ShadowPlay together with NvVAD.</summary>
    public static NvidiaCleanComponent ShadowPlay { get; } = new(
        "ShadowPlay",
        ["ShadowPlay", "NvVAD"]);

    /// <summary>The FrameView SDK; always removed.</summary>
    public static NvidiaCleanComponent FrameView { get; } = new(
        "FrameView",
        ["FrameViewSDK"]);

    /// <summary>PhysX, removed unless the user keeps it.</summary>
    public static NvidiaCleanComponent PhysX { get; } = new(
        "PhysX",
        ["PhysX"]);
    /// <summary>The HDMI and DisplayPort audio driver, removed unless the user keeps it.</summary>
    public static NvidiaCleanComponent HdAudio { get; } = new(
        "HDMI/DP audio",
        ["HDAudio"]);

    /// <summary>
    /// The components a clean installation with these choices strips.
    /// </summary>
    public static IReadOnlyList<NvidiaCleanComponent> Removed(NvidiaCleanInstallChoices choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        // Choices are normalized before they are read, so this method and the summary label agree
        // on what is kept.
        NvidiaCleanInstallChoices normalized = choices.Normalized();
        // Telemetry and FrameView are stripped whatever the choices are.
        List<NvidiaCleanComponent> removed = [Telemetry];
        if (!normalized.KeepNvidiaApp) removed.Add(NvidiaApp);
        if (!normalized.KeepShadowPlay) removed.Add(ShadowPlay);
        removed.Add(FrameView);
        if (!normalized.KeepPhysX) removed.Add(PhysX);
        if (!normalized.KeepHdAudio) removed.Add(HdAudio);
        return removed;
    }

    /// <summary>
    /// NVIDIA's driver version (major.minor) out of any text that names one.
    /// </summary>
    public static Version? ParseVersion(string? text)
    {
        // The word boundaries take the first three- or four-digit major with a one- or two-digit
        // minor, for example "566.36" becomes 566.36. Longer digit runs, such as the numbers in a
        // build string, do not match.
        Match match = Regex.Match(text ?? string.Empty, @"\b(\d{3,4})\.(\d{1,2})\b");
        return match.Success
            ? new Version(
                int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))
            : null;
    }

    /// <summary>Whether <paramref name="candidate"/> names a newer driver than <paramref name="installed"/>.</summary>
    /// <remarks>False when either version cannot be read, so an unverifiable
    /// succession is treated as none rather than as an upgrade.</remarks>
    public static bool IsNewer(string candidate, string installed)
    {
        var candidateVersion = ParseVersion(candidate);
        var installedVersion = ParseVersion(installed);
        // A version that cannot be read never counts as an upgrade.
        return candidateVersion is not null && installedVersion is not null && candidateVersion > installedVersion;
    }
    /// <summary>
    /// The product code for one GPU, or <see langword="null"/> when none of
    /// the given series carries that name.
    /// </summary>
    /// <param name="gpuName">Exactly the name Windows reports for the card.</param>
    /// <param name="series">Each series with its name and its lookup-values XML.</param>
    /// <param name="laptop">Whether the machine itself is a notebook: notebook series are then searched first, otherwise last.</param>
    /// <remarks>
    /// Names are compared without the "NVIDIA " prefix, ignoring case and
    /// repeated spaces.
    /// </remarks>
    public static (int Series, int ProductIndex)? FindProduct(
        string gpuName,
        IEnumerable<(int Series, string SeriesName, string LookupSource)> series,
        bool laptop)
    {
        // Prefix removal, collapsing of spaces and upper-casing make "NVIDIA  GeForce RTX 4070"
        // match "GeForce RTX 4070".
        static string Normalize(string name) => string.Join(' ', name
            .Replace("NVIDIA ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToUpperInvariant();

        ArgumentException.ThrowIfNullOrWhiteSpace(gpuName);
        string target = Normalize(gpuName);
        // Series whose notebook-ness equals the laptop flag sort first, so a name listed in both a
        // desktop and a notebook series resolves to the kind the machine actually is. OrderBy is
        // stable, so the given order holds within each group.
        foreach ((int index, _, string xml) in series.OrderByDescending(item => item.SeriesName.Contains("Notebook", StringComparison.OrdinalIgnoreCase) == laptop))
        foreach ((string name, int value) in ReadLookupValues(xml))
            {
                // The first match in that search order is returned.
                if (Normalize(name) == target) return (index, value);
            }
        return null;
    }

    /// <summary>
    /// The name and value of every <c>LookupValue</c> element that has a name
    /// and a numeric value.
    /// </summary>
    public static IReadOnlyList<(string Name, int Value)> ReadLookupValues(string xml)
    {
        // Malformed XML throws here instead of yielding an empty list.
        XDocument document = XDocument.Parse(xml);
        List<(string Name, int Value)> lookupValues = [];
        lookupValues.AddRange(document.Descendants("LookupValue")
            .Select(item => (Name: (string?)item.Element("Name") ?? string.Empty, Value: (string?)item.Element("Value") ?? string.Empty))
            .Where(item => !string.IsNullOrWhiteSpace(item.Name) && int.TryParse(item.Value, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Select(item => (item.Name, int.Parse(item.Value, CultureInfo.InvariantCulture))));
        return lookupValues;
    }

    /// <summary>
    /// The release a driver lookup response names, or <see langword="null"/>
    /// when it names none.
    /// </summary>
    /// <remarks>
    /// Throws when the named release has no readable version or no NVIDIA
    /// download address.
    /// </remarks>
    public static NvidiaDriverRelease? ReadRelease(string json, NvidiaDriverBranch branch)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("IDS", out JsonElement rows)
            || rows.ValueKind != JsonValueKind.Array
            || rows.GetArrayLength() == 0)
            return null;
        // Only the first row is read.
        JsonElement row = rows[0];
        if (!row.TryGetProperty("downloadInfo", out JsonElement info)
            || Str(info, "Success") != "1")
            return null;
        string? version = Str(info, "Version");
        string? url = Str(info, "DownloadURL");
        // A release that is named but unusable throws rather than returning null, so it is not
        // confused with "no release available".
        if (ParseVersion(version) is null
            || !Uri.TryCreate(url, UriKind.Absolute, out Uri? downloadUri)
            || !IsNvidiaDownload(downloadUri))
            throw new InvalidDataException(
                "NVIDIA's driver lookup returned a release without a readable version or an NVIDIA download address.");
        NvidiaDriverRelease release = new(
            branch,
            version,
            Uri.UnescapeDataString(Str(info, "Name") ?? string.Empty),
            Str(info, "DownloadURLFileSize") ?? string.Empty,
            downloadUri,
            Str(info, "ReleaseDateTime"))
        {
            // A missing or unexpected IsWHQL value leaves certification unknown instead of
            // guessing either way.
            IsWhql = Str(info, "IsWHQL") switch { "1" => true, "0" => false, _ => null }
        };
        return release;
    }

    /// <summary>HTTPS on NVIDIA's download host, pointing at an executable.</summary>
    public static bool IsNvidiaDownload(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps
           && uri.Host.EndsWith(".download.nvidia.com", StringComparison.OrdinalIgnoreCase)
           && uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Yields null for a missing property and for a non-string value, such as a number.
    /// </summary>
    internal static string? Str(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
/// <summary>
/// Labels for the clean driver installation summary.
/// </summary>
public static class NvidiaDriverStudioText
{
    /// <summary>The display name of a component that is stripped.</summary>
    public static string StrippedLabel(NvidiaCleanComponent component)
    {
        ArgumentNullException.ThrowIfNull(component);
        // These keys must stay identical to the component labels; an unmatched label falls back to
        // itself.
        return component.Label switch
        {
            "Telemetry" => "NVIDIA Telemetry",
            "NVIDIA App" => "NVIDIA App & Backend updater",
            "ShadowPlay" => "ShadowPlay & NvVAD",
            "FrameView" => "FrameView SDK",
            "PhysX" => "PhysX Legacy Engine",
            "HDMI/DP audio" => "HDMI & DisplayPort Audio",
            _ => component.Label
        };
    }

    /// <summary>What a given choice set installs, in the installer's own terms.</summary>
    /// <remarks>
    /// Named for what is kept rather than what is stripped because that is
    /// what the label a user reads has to say.
    /// </remarks>
    public static string Included(NvidiaCleanInstallChoices choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        NvidiaCleanInstallChoices normalized = choices.Normalized();
        List<string> included = ["Display Driver"];
        if (normalized.KeepHdAudio) included.Add("HD Audio");
        if (normalized.KeepPhysX) included.Add("PhysX");
        if (normalized.KeepNvidiaApp) included.Add("NVIDIA App");
        if (normalized.KeepShadowPlay) included.Add("ShadowPlay");
        return string.Join(" + ", included);
    }

    /// <summary>
    /// What does the installing, and whether active GPU tweaks are re-applied
    /// afterwards.
    /// </summary>
    public static string Automation(bool rootCleanInstall, bool reapply, int reapplyCount)
    {
        string installer = rootCleanInstall
            ? "Root Clean Install (-clean)"
            : "NVIDIA's installer wizard (you choose the options)";
        if (!reapply) return installer;
        // Zero active tweaks gets a separate wording, and one tweak takes the singular.
        return installer + reapplyCount switch
        {
            0 => " + re-apply of MOLDS GPU tweaks (none active now)",
            1 => " + Auto-Restore of 1 active MOLDS GPU tweak",
            var n => $" + Auto-Restore of {n} active MOLDS GPU tweaks"
        };
    }
}
