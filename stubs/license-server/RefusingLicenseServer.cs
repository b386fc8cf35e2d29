// Stand-in for the MOLDS licence server (stubs/, not part of the product). It answers the calls
// MoldsLicenseApiClient makes and ALWAYS refuses: every activation, verification and deactivation
// gets the API's error object. It holds no signing key and mints no certificate.
using System.Text.Json.Serialization;

namespace Molds.Stubs.LicenseServer;

/// <summary>
/// A loopback licence server that refuses everything. Listens on <see cref="DefaultUrl"/> unless
/// <c>--urls</c> (or <c>ASPNETCORE_URLS</c>) names another address.
/// </summary>
public static class RefusingLicenseServer
{
    /// <summary>The local website address the client probes (<c>MoldsLicenseApiClient.LocalWebsiteBaseUri</c>).</summary>
    public const string DefaultUrl = "http://127.0.0.1:3000";

    /// <summary>The error code of every refusal.</summary>
    public const string RefusedCode = "refused";

    private const string RefusedMessage =
        "This is a stand-in licence server: it activates, verifies and deactivates no licence.";

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>Builds the server; the caller starts it.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? DefaultUrl);
        var app = builder.Build();

        // The status the client's local probe accepts: this API, version 1, configured. No keyId,
        // since no key is held, and no app build is offered.
        app.MapGet("/api/v1/license/status", () => new ServerStatus("molds-license-api", 1, true));

        foreach (var call in new[] { "activate", "verify", "deactivate" })
        {
            app.MapPost($"/api/v1/license/{call}", () =>
                Results.Json(new ApiError(RefusedCode, RefusedMessage), statusCode: StatusCodes.Status403Forbidden));
        }

        return app;
    }

    /// <summary>The status reply, in the shape of <c>LicenseServerStatus</c>.</summary>
    private sealed record ServerStatus(
        [property: JsonPropertyName("service")] string Service,
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("configured")] bool Configured);

    /// <summary>The error body the client reads on a failed call, in the shape of <c>LicenseApiError</c>.</summary>
    private sealed record ApiError(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("message")] string Message);
}
