/*
 * Talks to the MOLDS licence server over HTTP. Static helpers choose the server: first an
 * environment variable, then an https origin from assembly metadata, then a probe of a local
 * website. They also read the server's status endpoint. Instances post activate, verify and
 * deactivate requests as JSON and wrap every outcome, including transport failures, in
 * LicenseApiResult without throwing. Every HttpClient built here has redirects and cookies off,
 * and any base address must be https or http on loopback.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Molds.Application.Licensing;

public sealed class MoldsLicenseApiClient
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching, and null properties are
    /// left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Shared 20-second client used when the constructor gets none. The probe and status reads
    /// build their own short-lived clients with shorter timeouts.
    /// </summary>
    private static readonly HttpClient LicenseHttp = CreateHttpClient(TimeSpan.FromSeconds(20));

    private readonly HttpClient _http;

    public const string BaseUriEnvironmentVariable = "MOLDS_LICENSE_API_BASE";
    public static Uri? OfficialBaseUri { get; } = ReadOfficialOrigin();
    public static Uri LocalWebsiteBaseUri { get; } = new("http://127.0.0.1:3000/");

    /// <summary>
    /// With automatic redirects off, a 3xx response reaches the caller, and PostAsync reports it as
    /// redirect_refused.
    /// </summary>
    private static HttpClient CreateHttpClient(TimeSpan timeout) => new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
    }) { Timeout = timeout };

    public MoldsLicenseApiClient(Uri baseUri, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        if (!IsAllowedBase(baseUri))
            throw new ArgumentException("The licence server must be an https address.", nameof(baseUri));
        BaseUri = baseUri;
        _http = http ?? LicenseHttp;
    }

    public Uri BaseUri { get; }

    public static Uri? ConfiguredBaseUri(Func<string, string?>? readVariable = null)
    {
        // The variable, or an injected reader, is trimmed before parsing. An unparseable or
        // disallowed value gives null rather than an error.
        var raw = (readVariable ?? Environment.GetEnvironmentVariable)(BaseUriEnvironmentVariable)?.Trim();
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri) && IsAllowedBase(uri) ? uri : null;
    }

    public static bool IsAllowedBase(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps
            || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;

    public static bool IsDevelopmentLicensingEnabled => false;

    private static Uri? ReadOfficialOrigin()
    {
        var metadata = typeof(MoldsLicenseApiClient).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "MoldsProductionLicenseOrigin");
        if (!Uri.TryCreate(metadata?.Value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.IsLoopback
            || uri.HostNameType != UriHostNameType.Dns || !uri.IdnHost.Contains('.')
            || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            return null;
        return uri;
    }

    public static Task<LicenseServerAddress?> ResolveForProductAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With an official origin and development licensing off, that origin is returned directly
        // and nothing is probed. Otherwise the full fallback chain runs.
        if (OfficialBaseUri is null || IsDevelopmentLicensingEnabled)
            return ResolveAsync(cancellationToken: cancellationToken);
        return Task.FromResult<LicenseServerAddress?>(new(OfficialBaseUri, LicenseServerSource.Official));
    }

    public static async Task<LicenseServerAddress?> ResolveAsync(
        Func<string, string?>? readVariable = null, Uri? official = null,
        Func<Uri, CancellationToken, Task<bool>>? probeLocal = null,
        CancellationToken cancellationToken = default)
    {
        // The order is configured variable, then official https origin, then a probe of the local
        // website. If the probe fails, there is no server.
        if (ConfiguredBaseUri(readVariable) is { } configured)
            return new(configured, LicenseServerSource.Configured);
        if ((official ?? OfficialBaseUri) is { Scheme: "https" } officialBase)
            return new(officialBase, LicenseServerSource.Official);
        var local = LocalWebsiteBaseUri;
        var reachable = await (probeLocal ?? ProbeLocalWebsiteAsync).Invoke(local, cancellationToken).ConfigureAwait(false);
        return reachable ? new(local, LicenseServerSource.LocalWebsite) : null;
    }

    public static async Task<bool> ProbeLocalWebsiteAsync(
        Uri baseUri, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        // Non-loopback addresses are never probed.
        if (!baseUri.IsLoopback) return false;
        try
        {
            using var http = CreateHttpClient(TimeSpan.FromSeconds(2));
            using var response = await http.GetAsync(
                new Uri(baseUri, "api/v1/license/status"), cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return false;
            var status = await response.Content.ReadFromJsonAsync<LicenseServerStatus>(Json, cancellationToken)
                .ConfigureAwait(false);
            // The status must name the licence service, report version 1 and say it is configured.
            // Any listed transport or parse error means "not there".
            return status is { Service: "molds-license-api", Version: 1, Configured: true };
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        { return false; }
    }

    public static async Task<LicenseServerStatus?> ReadStatusAsync(
        Uri baseUri, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        // Unlike the probe, this accepts any allowed base but checks only the service name, not
        // version or configured state.
        if (!IsAllowedBase(baseUri)) return null;
        try
        {
            using var http = CreateHttpClient(TimeSpan.FromSeconds(5));
            using var response = await http.GetAsync(
                new Uri(baseUri, "api/v1/license/status"), cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var status = await response.Content.ReadFromJsonAsync<LicenseServerStatus>(Json, cancellationToken)
                .ConfigureAwait(false);
            return status?.Service == "molds-license-api" ? status : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                               or JsonException or NotSupportedException or InvalidOperationException)
        { return null; }
    }

    public Task<LicenseApiResult<LicenseActivationResponse>> ActivateAsync(
        LicenseActivationRequest request, CancellationToken cancellationToken = default)
        => PostAsync<LicenseActivationRequest, LicenseActivationResponse>("api/v1/license/activate", request, cancellationToken);

    public Task<LicenseApiResult<LicenseVerificationResponse>> VerifyAsync(
        LicenseVerificationRequest request, CancellationToken cancellationToken = default)
        => PostAsync<LicenseVerificationRequest, LicenseVerificationResponse>("api/v1/license/verify", request, cancellationToken);

    public Task<LicenseApiResult<LicenseDeactivationResponse>> DeactivateAsync(
        LicenseDeactivationRequest request, CancellationToken cancellationToken = default)
        => PostAsync<LicenseDeactivationRequest, LicenseDeactivationResponse>("api/v1/license/deactivate", request, cancellationToken);

    private async Task<LicenseApiResult<TResponse>> PostAsync<TRequest, TResponse>(
        string path, TRequest request, CancellationToken cancellationToken)
        where TResponse : class
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(BaseUri, path), request, Json, cancellationToken)
                .ConfigureAwait(false);
            // This check runs before IsSuccessStatusCode because 3xx is not a success code and
            // would otherwise be reported as a generic http_error.
            if (response.StatusCode is >= HttpStatusCode.MultipleChoices and < HttpStatusCode.BadRequest)
                return LicenseApiResult<TResponse>.Fail((int)response.StatusCode, "redirect_refused",
                    "The licence server returned a redirect.");
            if (!response.IsSuccessStatusCode)
            {
                LicenseApiError? error = null;
                // The error body is read on a best-effort basis. If it is not JSON, the fallback
                // code and a message with the status number are used.
                try { error = await response.Content.ReadFromJsonAsync<LicenseApiError>(Json, cancellationToken).ConfigureAwait(false); }
                catch (JsonException) { } catch (NotSupportedException) { }
                return LicenseApiResult<TResponse>.Fail((int)response.StatusCode,
                    error?.Code ?? "http_error", error?.Message ?? $"The licence server answered {(int)response.StatusCode}.");
            }
            var value = await response.Content.ReadFromJsonAsync<TResponse>(Json, cancellationToken).ConfigureAwait(false);
            // A successful status with a JSON null body is still reported as a failure.
            return value is null
                ? LicenseApiResult<TResponse>.Fail((int)response.StatusCode, "empty_response", "The licence server sent an empty answer.")
                : LicenseApiResult<TResponse>.Ok(value);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        { return LicenseApiResult<TResponse>.Fail(0, "unreachable", "The MOLDS licence server could not be reached."); }
    }
}
