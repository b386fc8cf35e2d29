using System.Text.Json.Serialization;

namespace Molds.Application.Licensing;

/// <summary>
/// The license server's status: service name, version and whether it is configured. Also carries the
/// server's latest app build (<see cref="LatestAppVersion"/> / <see cref="DownloadUrl"/> / <see cref="ReleaseNotes"/>).
/// </summary>
public sealed record LicenseServerStatus(
    [property: JsonPropertyName("service")] string Service,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("configured")] bool Configured,
    [property: JsonPropertyName("keyId")] string? KeyId = null,
    [property: JsonPropertyName("latestAppVersion")] string? LatestAppVersion = null,
    [property: JsonPropertyName("downloadUrl")] string? DownloadUrl = null,
    [property: JsonPropertyName("releaseNotes")] string? ReleaseNotes = null);
