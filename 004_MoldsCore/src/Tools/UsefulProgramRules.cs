using System.Globalization;
using System.Text.RegularExpressions;

namespace Molds.Core.Tools;

public static class UsefulProgramRules
{
    /// <summary>
    /// Accepts only absolute https URIs with no user info whose host is in the definition's
    /// approved list. A null URI is refused rather than thrown on.
    /// </summary>
    public static bool IsApprovedUri(UsefulProgramDefinition definition, Uri uri)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        foreach (var host in definition.ApprovedHosts)
        {
            // A "*.x" pattern matches subdomains of x only, never x itself:
            // "download3.mediafire.com" passes, "mediafire.com" does not.
            if (host.StartsWith("*.", StringComparison.Ordinal))
            {
                var suffix = host[2..];
                // The leading dot keeps a host such as "notmediafire.com" from matching
                // "*.mediafire.com".
                if (uri.Host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                continue;
            }
            if (uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only 3-4 digit builds on the official files path match. The timeout bounds matching time on
    /// a large or hostile page.
    /// </summary>
    private static readonly Regex HwinfoPortable =
        new(@"https://www\.hwinfo\.com/files/hwi_(?<build>\d{3,4})\.zip", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));

    /// <summary>
    /// The highest build number found on the download page is the current release.
    /// The version string is the build with a decimal point after its first digit
    /// (864 to 8.64), and the file name is derived from that same build.
    /// </summary>
    public static (Uri Uri, string Version, string FileName)? ResolveHwinfoPortable(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        var best = 0;
        foreach (Match match in HwinfoPortable.Matches(html))
        {
            if (int.TryParse(match.Groups["build"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var build) && build > best)
            {
                best = build;
            }
        }
        if (best == 0)
        {
            return null;
        }

        var number = best.ToString(CultureInfo.InvariantCulture);
        // For example, 854 gives "8.54" and "hwi_854.zip". A 4-digit build such as 1001 gives
        // "1.001".
        var version = number.Length > 1 ? $"{number[..1]}.{number[1..]}" : number;
        var fileName = $"hwi_{number}.zip";
        return (new Uri($"https://www.hwinfo.com/files/{fileName}"), version, fileName);
    }

    /// <summary>
    /// MediaFire's live HTML contains the redirect target right before the
    /// downloader script. The anchor deliberately ignores the page suffix and
    /// opaque key, while still requiring the catalogue file name.
    /// </summary>
    public static Uri? ResolveMediaFireDownload(string html, string fileName)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        // The file name is escaped so that its dots match literally. Only numbered download hosts
        // are accepted, and the link must end in the exact catalogue file name.
        var pattern = @"href\s*=\s*""(?<uri>https://download\d*\.mediafire\.com/[^""\s<>]+/" + Regex.Escape(fileName) + @")""";
        var match = new Regex(
            pattern,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(2)).Match(html);
        return match.Success && Uri.TryCreate(match.Groups["uri"].Value, UriKind.Absolute, out var uri)
            ? uri
            : null;
    }

    /// <summary>
    /// Zip entries with "..", a drive colon or an absolute path are
    /// path-traversal attempts and never extract.
    /// </summary>
    public static bool IsSafeArchiveEntry(string entryName)
    {
        // A colon rules out drive letters and NTFS alternate data streams. A NUL character could
        // truncate the path.
        if (string.IsNullOrWhiteSpace(entryName) || entryName.Contains('\0') || entryName.Contains(':'))
        {
            return false;
        }

        // Zip tools differ on backslashes, so both '/' and '\' are treated as separators.
        var normalized = entryName.Replace('\\', '/');
        if (normalized.StartsWith('/'))
        {
            return false;
        }

        foreach (var segment in normalized.Split('/'))
        {
            // Rejects any segment made only of dots with length above one, such as ".." or "...".
            // Windows trims trailing dots, which would turn "..." into a parent step. A single "."
            // is allowed.
            if (segment == ".." || (segment.EndsWith('.') && segment.Trim('.').Length == 0 && segment.Length > 1))
            {
                return false;
            }
        }
        return true;
    }

    public static string LaunchedNotice(string displayName, bool downloaded) =>
        downloaded ? displayName + " downloaded and launched." : displayName + " launched.";

    public static bool IsClientRefusal(int status) => status is 401 or 403 or 406 or 429;

    /// <summary>
    /// For example, 50 of 200 bytes gives 25. The clamp keeps the value at 100 if more bytes arrive
    /// than the stated total.
    /// </summary>
    public static int? Percent(long received, long? total) =>
        total is > 0 ? (int)Math.Clamp(received * 100 / total.Value, 0, 100) : null;

    public static string ToolDirectory(string root, UsefulProgramDefinition definition)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(definition);
        // The Id is used as a single path segment. Limiting its characters keeps Path.Combine from
        // leaving root.
        if (definition.Id.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-'))
        {
            throw new ArgumentException("A Useful Program id is a fixed catalogue id.", nameof(definition));
        }
        return Path.Combine(root, definition.Id);
    }

    /// <summary>
    /// SAC.sk republishes HWiNFO alone, so only a HWiNFO portable archive name
    /// maps to a mirror there; any other file name has none.
    /// </summary>
    public static Uri? HwinfoMirrorOf(string fileName) =>
        Regex.IsMatch(fileName, @"^hwi_\d{3,4}\.zip$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))
            ? new Uri($"https://www.sac.sk/download/utildiag/{fileName}")
            : null;

    /// <summary>
    /// Layout: &lt;app&gt;/Tools/UsefulPrograms/&lt;id&gt;.
    /// </summary>
    public static string LocalPackageFolder(string applicationFolder, UsefulProgramDefinition definition) =>
        ToolDirectory(Path.Combine(applicationFolder, "Tools", "UsefulPrograms"), definition);
}
