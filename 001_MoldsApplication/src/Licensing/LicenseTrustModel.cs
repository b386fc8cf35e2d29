/*
 * Decides which signing keys to trust for licences, checks the shape of licence keys, and hashes
 * and masks keys and order IDs. It also parses app version strings and works out whether an update
 * is available. The trusted-key list is fixed once from the API client's development flag and
 * whether a production origin is configured. For an update check, CheckAsync first resolves a
 * server and then reads its status. It passes that status to Evaluate, and with the default
 * resolver it then drops any download link that points at a different origin from the server.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Molds.Application.Licensing;

public static class LicenseTrustAnchors
{
    public const string DevelopmentKeyId = "molds-dev-2026-11";
    public const string WebsiteKeyId = "molds-web-2026-11";
    private const string DevelopmentPublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE37oeppnPm4xAOF2X/rysEg/GPcRjtjKwLotoVBmA7hjpgu4VknYHqOcM4qr1bWWy7ZB124SK7WE6Oam413I82g==";
    private const string WebsitePublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIcUjNS+HmWLHW5Si3tTjak9aFVgsSsO7yVPt5gFxuAQQUyW6Gnp6iwTKA1c2J1lhTX73IYMg1SdMEBziGVMhGQ==";

    /// <summary>
    /// The development key is trusted when development licensing is on or when no production origin
    /// exists. For example, (false, true) yields only Website, while (false, false) yields Website
    /// then Development.
    /// </summary>
    public static IReadOnlyList<LicenseTrustAnchor> SelectForProduct(bool developmentLicensing, bool hasProductionOrigin)
        => developmentLicensing || !hasProductionOrigin
            ? Array.AsReadOnly(new[] { Website, Development })
            : Array.AsReadOnly(new[] { Website });

    public static LicenseTrustAnchor Development { get; } =
        new(DevelopmentKeyId, DevelopmentPublicKeySpki, "development");

    public static LicenseTrustAnchor Website { get; } =
        new(WebsiteKeyId, WebsitePublicKeySpki, "website");

    public static IReadOnlyList<LicenseTrustAnchor> All { get; } =
        [Website, Development];

    /// <summary>
    /// Computed once when the type initialises. Because IsDevelopmentLicensingEnabled returns
    /// false, the result depends only on whether OfficialBaseUri is present.
    /// </summary>
    public static IReadOnlyList<LicenseTrustAnchor> ForProduct { get; } =
        SelectForProduct(
            MoldsLicenseApiClient.IsDevelopmentLicensingEnabled,
            MoldsLicenseApiClient.OfficialBaseUri is not null);
}

public static class LicenseKeyFormat
{
    public const string PremiumPrefix = "MLD-PREM-";
    public const string ElitePrefix = "MLD-ELITE-";
    public const string PremiumPattern = "MLD-PREM-XXXX-XXXX-XXXX";
    public const string ElitePattern = "MLD-ELITE-XXXX-XXXX-XXXX";

    public static MoldsTier? TierOf(string key)
    {
        var normalized = Normalize(key);
        if (normalized is null) return null;
        // Input is trimmed and upper-cased first, so " mld-prem-00ab-12cd-ef34 " gives Premium.
        // Each group must be exactly four hex digits.
        var match = Regex.Match(normalized, "^MLD-(PREM|ELITE)-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$");
        return match.Success ? match.Groups[1].Value == "PREM" ? MoldsTier.Premium : MoldsTier.Elite : null;
    }

    public static string? Normalize(string? key) => string.IsNullOrWhiteSpace(key) ? null : key.Trim().ToUpperInvariant();

    /// <summary>True when the key has the shape of a Premium or Elite key (<see cref="TierOf"/> names a tier).</summary>
    public static bool IsValid([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? key) => key is not null && TierOf(key) is not null;
    /// <summary>
    /// Hashing the normalized key makes case and whitespace variants hash alike, and a blank key
    /// hashes the empty string. Order IDs are lower-cased instead, so the two hashes are not
    /// interchangeable.
    /// </summary>
    public static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(value) ?? string.Empty)));
    public static string OrderSha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim().ToLowerInvariant())));

    public static string Mask(string? key)
    {
        var normalized = Normalize(key);
        if (normalized is null) return "Not available";
        // Text that already contains a bullet, or is 12 characters or fewer, is returned as it is,
        // so masking twice changes nothing.
        if (normalized.Contains('•', StringComparison.Ordinal) || normalized.Length <= 12) return normalized;
        // A key that does not start with the Premium prefix gets the Elite prefix. For example,
        // "MLD-PREM-00AB-12CD-EF34" becomes "MLD-PREM-••••-34".
        return (normalized.StartsWith(PremiumPrefix, StringComparison.Ordinal) ? PremiumPrefix : ElitePrefix)
            + "••••-" + normalized[^2..];
    }

    public static string MaskOrder(string? orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId)) return "Not available";
        var value = orderId.Trim();
        if (value.Contains('•', StringComparison.Ordinal) || value.Length <= 6) return value;
        // Keeps the first three and last two characters, so "ORD123456" becomes "ORD•••••56".
        return value[..3] + "•••••" + value[^2..];
    }
}

internal static class Base64Url
{
    public static string Encode(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] Decode(string value)
    {
        // Padding is restored from the length mod 4. A remainder of 1 cannot come from valid
        // base64 and throws FormatException.
        var padded = value.Replace('-', '+').Replace('_', '/') switch
        {
            var normalized when normalized.Length % 4 == 2 => normalized + "==",
            var normalized when normalized.Length % 4 == 3 => normalized + "=",
            var normalized when normalized.Length % 4 == 0 => normalized,
            _ => throw new FormatException("Invalid base64url."),
        };
        return Convert.FromBase64String(padded);
    }
}

public static class MoldsAppRelease
{
    public const string CurrentVersion = "0.85.0";

    public static string Display(string version)
    {
        var value = Parse(version);
        if (value is null) return version;
        // A zero build is hidden and the minor part is padded to two digits. For example, "0.85.0"
        // becomes "v0.85" and "1.2.3" becomes "v1.02.3".
        return value.Build <= 0 ? $"v{value.Major}.{value.Minor:00}" : $"v{value.Major}.{value.Minor:00}.{value.Build}";
    }

    public static Version? Parse(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (text[0] is 'v' or 'V') text = text[1..];
        var parts = text.Split('.');
        if (parts.Length is < 2 or > 3) return null;
        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length > 6 || parts[i].Length == 0 || !parts[i].All(char.IsAsciiDigit)
                || !int.TryParse(parts[i], out numbers[i]))
                return null;
        }
        return new Version(numbers[0], numbers[1], numbers[2]);
    }

    public static bool IsNewer(string? published, string current = CurrentVersion)
    {
        var latest = Parse(published);
        var installed = Parse(current);
        // If either string does not parse, the answer is "not newer".
        return latest is not null && installed is not null && latest > installed;
    }
}

public sealed record MoldsAppUpdateStatus(
    MoldsAppUpdateState State,
    string CurrentVersion,
    string? LatestVersion,
    Uri? DownloadUri,
    string? ReleaseNotes,
    string? ServerLabel)
{
    /// <summary>
    /// Placeholder status shown before any server answer arrives.
    /// </summary>
    public static MoldsAppUpdateStatus Checking { get; } =
        new(MoldsAppUpdateState.Checking, MoldsAppRelease.CurrentVersion, null, null, null, null);
}

public static class MoldsAppUpdateCheck
{
    public static MoldsAppUpdateStatus Evaluate(
        LicenseServerStatus? status,
        Uri? serverBase,
        string? serverLabel = null,
        string current = MoldsAppRelease.CurrentVersion)
    {
        // Without a status, a base address or a parseable published version, the result is
        // Unavailable, though the server label is kept.
        if (status is null || serverBase is null || MoldsAppRelease.Parse(status.LatestAppVersion) is null)
            return new MoldsAppUpdateStatus(
                MoldsAppUpdateState.Unavailable, current, null, null, null, serverLabel);

        var published = status.LatestAppVersion!.Trim();
        var downloadUri = ResolveDownload(serverBase, status.DownloadUrl);
        var notes = string.IsNullOrWhiteSpace(status.ReleaseNotes) ? null : status.ReleaseNotes.Trim();
        // Equal or older published versions count as UpToDate, but the download link and notes are
        // still carried along.
        if (!MoldsAppRelease.IsNewer(published, current))
            return new(MoldsAppUpdateState.UpToDate, current, published, downloadUri, notes, serverLabel);
        return new(MoldsAppUpdateState.UpdateAvailable, current, published, downloadUri, notes, serverLabel);
    }

    public static Uri? ResolveDownload(Uri serverBase, string? downloadUrl)
    {
        ArgumentNullException.ThrowIfNull(serverBase);
        var value = downloadUrl?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        // A rooted path such as "/dl/app.zip" resolves against the server base. A
        // protocol-relative "//host" is kept out of this branch, so it has to pass the absolute
        // check below.
        if (value.StartsWith('/') && !value.StartsWith("//", StringComparison.Ordinal))
            return Uri.TryCreate(serverBase, value, out var relative) ? relative : null;
        // An absolute link is kept only if it is https or loopback http.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var absolute)
            || !MoldsLicenseApiClient.IsAllowedBase(absolute))
            return null;
        return absolute;
    }

    public static async Task<MoldsAppUpdateStatus> CheckAsync(
        Func<CancellationToken, Task<LicenseServerAddress?>>? resolve = null,
        Func<Uri, CancellationToken, Task<LicenseServerStatus?>>? read = null,
        CancellationToken cancellationToken = default)
    {
        // Both delegates can be replaced. The defaults resolve the product server and read its
        // status endpoint.
        var server = await (resolve ?? MoldsLicenseApiClient.ResolveForProductAsync).Invoke(cancellationToken)
            .ConfigureAwait(false);
        if (server is null)
            return new MoldsAppUpdateStatus(
                MoldsAppUpdateState.Unavailable, MoldsAppRelease.CurrentVersion, null, null, null, null);
        var status = await (read ?? MoldsLicenseApiClient.ReadStatusAsync)
            .Invoke(server.BaseUri, cancellationToken).ConfigureAwait(false);
        var result = Evaluate(status, server.BaseUri, server.Label);
        // With the default resolver, the download link must share scheme, host and port with the
        // server and carry no user info, or it is cleared. Injected resolvers skip this check.
        if (resolve is null && !MoldsLicenseApiClient.IsDevelopmentLicensingEnabled
            && result.DownloadUri is { } downloadUri
            && (downloadUri.GetLeftPart(UriPartial.Authority)
                    != server.BaseUri.GetLeftPart(UriPartial.Authority)
                || downloadUri.UserInfo.Length > 0))
            return result with { DownloadUri = null };
        return result;
    }
}
