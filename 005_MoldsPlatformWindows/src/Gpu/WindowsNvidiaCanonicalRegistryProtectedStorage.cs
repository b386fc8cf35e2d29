namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// One consumer's view of the canonical RMElcg state. IsAvailable is false whenever the owner
/// could not read targets or trusted state, and then the other flags claim nothing.
/// </summary>
public sealed record NvidiaCanonicalRegistryConsumerState(
    bool IsAvailable,
    bool IsDesired,
    bool ConsumerActive,
    bool AnyConsumerActive,
    string Message);

/// <summary>
/// Protected machine storage of the canonical NVIDIA Registry ownership documents. The storage
/// directory carries the protected machine ACL; an existing state document must carry it too, or
/// the stored ownership is not trusted.
/// </summary>
internal static class WindowsNvidiaCanonicalRegistryProtectedStorage
{
    /// <summary>
    /// A missing directory is ready and is not created here, so detection creates nothing. An
    /// existing directory is protected (or proven protected); an existing state document must be
    /// a protected regular file and an existing lock must not be a reparse point.
    /// </summary>
    public static NvidiaCanonicalRegistryStorageSecurityResult EnsureSecureDirectory(
        string directory,
        string statePath,
        string lockPath)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return File.Exists(directory)
                    ? NvidiaCanonicalRegistryStorageSecurityResult.UntrustedState(
                        "A file occupies the canonical NVIDIA ownership directory.")
                    : NvidiaCanonicalRegistryStorageSecurityResult.Ready();
            }

            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                return NvidiaCanonicalRegistryStorageSecurityResult.UntrustedState(
                    "The canonical NVIDIA ownership directory is a reparse point.");
            }

            if (!WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(directory, out _) &&
                !WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(directory, out var directoryFailure))
            {
                return NvidiaCanonicalRegistryStorageSecurityResult.Failed(directoryFailure);
            }

            if ((File.Exists(statePath) || Directory.Exists(statePath)) &&
                !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(statePath, out var stateFailure))
            {
                return NvidiaCanonicalRegistryStorageSecurityResult.UntrustedState(
                    "The canonical NVIDIA ownership document is not protected: " + stateFailure);
            }

            if ((File.Exists(lockPath) || Directory.Exists(lockPath)) &&
                (File.GetAttributes(lockPath) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0)
            {
                return NvidiaCanonicalRegistryStorageSecurityResult.UntrustedState(
                    "The canonical NVIDIA ownership lock is not a regular file.");
            }

            return NvidiaCanonicalRegistryStorageSecurityResult.Ready();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return NvidiaCanonicalRegistryStorageSecurityResult.Failed(
                "The canonical NVIDIA ownership storage could not be secured: " + exception.Message);
        }
    }

    /// <summary>
    /// Gives a just-written ownership document the protected machine ACL.
    /// </summary>
    public static void ProtectAuthoritativeFile(string path) =>
        WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(path);
}
