namespace Molds.Application.Licensing;

/// <summary>
/// The license server the app talks to. <see cref="LicenseServerSource.LocalWebsite"/> means the website's
/// licensing API on this machine; <see cref="LicenseServerSource.Remote"/> means a hosted server.
/// </summary>
public sealed record LicenseServerAddress(Uri BaseUri, LicenseServerSource Source)
{
    /// <summary>A short human-readable label.</summary>
    public string Label => Source == LicenseServerSource.LocalWebsite
        ? $"local MOLDS website ({BaseUri.Host}:{BaseUri.Port})"
        : BaseUri.Host;
}
