/*
 * Carries the outcome of a registry storage security step as a success flag, an
 * untrusted-existing-state flag and a message; the factories build ready, failed, or
 * failed-and-untrusted results.
 */
namespace Molds.Platform.Windows.Gpu;

internal sealed record NvidiaCanonicalRegistryStorageSecurityResult(
    bool Success,
    bool ExistingStateUntrusted,
    string Message)
{
    public static NvidiaCanonicalRegistryStorageSecurityResult Ready() =>
        new(true, false, string.Empty);

    public static NvidiaCanonicalRegistryStorageSecurityResult Failed(string message) =>
        new(false, false, message);

    public static NvidiaCanonicalRegistryStorageSecurityResult UntrustedState(string message) =>
        new(false, true, message);
}
