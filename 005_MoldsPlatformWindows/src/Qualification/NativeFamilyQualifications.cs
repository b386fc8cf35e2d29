namespace Molds.Platform.Windows.Qualification;

/// <summary>
/// The Native family qualification state of this build, one entry per native write transport
/// family. Null means the family's transport and owned recovery were qualified by its owned
/// probe and its tweaks may run; any text is the reason the family stays closed, shown as the
/// blocked reason. A family becomes qualified only by changing its entry here.
/// </summary>
internal static class NativeFamilyQualifications
{
    /// <summary>Selected AC power-index transport, qualified by familyqual11792.</summary>
    internal static string? PowerIndex => null;

    /// <summary>Hibernation reservation round trip, qualified by hibqual11801.</summary>
    internal static string? HibernationReservation => null;

    /// <summary>NVAPI DRS write transport, qualified by its owned-profile probe drsqual11802.</summary>
    internal static string? NvidiaDrsSettings => null;

    /// <summary>BCD WMI boolean element transport of the running boot entry, qualified by bcdqual11805.</summary>
    internal static string? BcdBootBoolean => null;

    /// <summary>BCD WMI element transport of the running boot entry, qualified by bcdqual11805.</summary>
    internal static string? BcdBootElement => null;

    /// <summary>The common SCM startup transport (ChangeServiceConfig with readback) and owned recovery.</summary>
    internal static string? ScmStartup => null;

    /// <summary>The service Registry Start transport, qualified by the owned-service probe.</summary>
    internal static string? ServiceRegistryStartup => null;

    /// <summary>Task Scheduler COM Enabled with exact registration readback.</summary>
    internal static string? TaskEnabled => null;

    /// <summary>The browser-family Native context and container-recovery gate, which remains closed.</summary>
    internal static string? BrowserContainers =>
        "Browser policy containers require Native context and container-recovery qualification. No browser policy will be changed.";

    /// <summary>The combined logical and stored mouse transport, whose qualification is pending.</summary>
    internal static string? MouseTransport =>
        "Mouse acceleration transport and owned recovery require Native family qualification. No mouse setting will be changed.";

    /// <summary>Network adapter binding transport with stable adapter identity; no qualifying probe yet.</summary>
    internal static string? NetworkAdapterBinding =>
        "Network adapter binding changes and owned recovery require Native family qualification. No binding will be changed.";

    /// <summary>NVAPI ECC configuration transport; no qualifying probe yet.</summary>
    internal static string? NvidiaEccConfiguration =>
        "NVIDIA ECC configuration changes and owned recovery require Native family qualification. No GPU setting will be changed.";

    /// <summary>Native Network resource evidence for TCP auto-tuning; no qualifying probe yet.</summary>
    internal static string? TcpAutoTuning =>
        "TCP auto-tuning resource evidence requires Native family qualification.";
}
