using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Molds.Application.Licensing;

namespace Molds.Tests.Licensing;

/// <summary>
/// The collection is named after the environment variable, so tests that change it do not run in
/// parallel.
/// </summary>
[Collection(MoldsLicenseApiClient.BaseUriEnvironmentVariable)]
public sealed class AppUpdateCheckTests
{
    [Fact]
    public async Task A_newer_version_is_offered_with_its_link_on_the_licence_host_and_a_link_to_another_host_is_dropped()
    {
        string? downloadUrl = null;
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS choose a free port; server.Urls then reports the bound address.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        // The handler reads downloadUrl on every request, so changing it between checks changes
        // the served link.
        server.MapGet("/api/v1/license/status",
            () => new LicenseServerStatus("molds-license-api", 1, true, LatestAppVersion: "0.86.0", DownloadUrl: downloadUrl));
        await server.StartAsync();
        var baseUri = new Uri(server.Urls.Single() + "/");

        var previous = Environment.GetEnvironmentVariable(MoldsLicenseApiClient.BaseUriEnvironmentVariable);
        Environment.SetEnvironmentVariable(MoldsLicenseApiClient.BaseUriEnvironmentVariable, baseUri.ToString());
        try
        {
            downloadUrl = new Uri(baseUri, "downloads/MOLDS-0.86.0.exe").ToString();
            // The check finds the server through the environment variable set above.
            var sameHost = await MoldsAppUpdateCheck.CheckAsync();

            Assert.Equal(MoldsAppUpdateState.UpdateAvailable, sameHost.State);
            Assert.Equal("0.86.0", sameHost.LatestVersion);
            Assert.Equal(new Uri(downloadUrl), sameHost.DownloadUri);

            downloadUrl = "https://downloads.example.com/MOLDS-0.86.0.exe";
            var otherHost = await MoldsAppUpdateCheck.CheckAsync();

            Assert.Equal(MoldsAppUpdateState.UpdateAvailable, otherHost.State);
            // A link to another host is dropped, but the update itself is still offered.
            Assert.Null(otherHost.DownloadUri);
        }
        finally
        {
            // Put the variable back so later tests in the collection see their previous value.
            Environment.SetEnvironmentVariable(MoldsLicenseApiClient.BaseUriEnvironmentVariable, previous);
        }
    }
}
