using Molds.Application.Licensing;
using Molds.Stubs.LicenseServer;

namespace Molds.Tests.Licensing;

public sealed class LicenseServerRefusalTests
{
    [Fact]
    public async Task Activation_at_the_stand_in_server_is_refused_with_its_error_and_no_certificate()
    {
        // Port 0 picks a free port; logging is limited to warnings.
        await using var server = RefusingLicenseServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        var baseUri = new Uri(server.Urls.Single() + "/");

        // Found the way the service finds it: the environment variable first, and the status probe
        // that the local website must pass.
        var address = await MoldsLicenseApiClient.ResolveAsync(
            name => name == MoldsLicenseApiClient.BaseUriEnvironmentVariable ? baseUri.ToString() : null);
        // The status probe must accept the server before a client is built on its address.
        Assert.True(await MoldsLicenseApiClient.ProbeLocalWebsiteAsync(baseUri, CancellationToken.None));
        var client = new MoldsLicenseApiClient(address!.BaseUri);

        var result = await client.ActivateAsync(new LicenseActivationRequest(
            "user@example.com", "MLD-PREM-1A2B-3C4D-5E6F",
            new LicenseMachine("HWID", "HW-ID", "Test PC", "Linux", "0.85", null)));

        Assert.False(result.Success);
        // The refusal arrives as a 403 with the server's code, and no certificate is returned.
        Assert.Equal(403, result.StatusCode);
        Assert.Equal(RefusingLicenseServer.RefusedCode, result.ErrorCode);
        Assert.Contains("stand-in", result.Message);
        Assert.Null(result.Value);
    }
}
