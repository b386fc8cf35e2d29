/*
 * Builds a validated inspection record for one selected Windows .exe. It resolves the full path
 * and rejects missing or non-.exe targets, then holds one read-shared stream open while it gathers
 * version resources, a SHA-256 of the content, and the size and last-write time from that same
 * handle. It also checks for reparse points on the path, for a location under the Windows
 * directory, and for a Steam library layout. The private InspectCore overload is the one pipeline;
 * its handle hooks let InspectWithFileIdentityCore read file information before content is read
 * and after the record is built, then reopen the path for a third read compared by the observation
 * record.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Gaming;

public sealed class WindowsGameExecutableInspector
{
    /// <summary>
    /// Matches a quoted "installdir" key followed by whitespace and a quoted value in appmanifest
    /// text; the value group stops at the next double quote.
    /// </summary>
    private static readonly Regex SteamInstallDirRegex = new(
        "\\\"installdir\\\"\\s+\\\"(?<value>[^\\\"]+)\\\"",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same shape as the install-dir pattern, for the "appid" key.
    /// </summary>
    private static readonly Regex SteamAppIdRegex = new(
        "\\\"appid\\\"\\s+\\\"(?<value>[^\\\"]+)\\\"",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Public entry point with every hook left null.
    /// </summary>
    public GameExecutableInspection Inspect(string executablePath)
    {
        return InspectCore(executablePath, afterContentHash: null);
    }

    /// <summary>
    /// Exposes only the after-hash hook; both handle hooks stay null.
    /// </summary>
    internal GameExecutableInspection InspectCore(string executablePath, Action? afterContentHash)
    {
        return InspectCore(
            executablePath,
            afterContentHash,
            beforeContentRead: null,
            afterInspection: null);
    }

    private GameExecutableInspection InspectCore(
        string executablePath,
        Action? afterContentHash,
        Action<Microsoft.Win32.SafeHandles.SafeFileHandle>? beforeContentRead,
        Action<Microsoft.Win32.SafeHandles.SafeFileHandle, GameExecutableInspection>? afterInspection)
    {
        // Rejects null, empty or whitespace paths before Path.GetFullPath sees them.
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        var fullPath = Path.GetFullPath(executablePath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException(
                "The selected game executable no longer exists.",
                fullPath);
        }

        if (!string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Select the exact Windows game executable (.exe).");
        }

        var attributes = File.GetAttributes(fullPath);
        if (attributes.HasFlag(FileAttributes.Directory))
        {
            throw new InvalidOperationException("The selected Game Mode target is a directory.");
        }

        // FileShare.Read keeps the file open to other readers but refuses new write or delete
        // opens while this stream lives, so the hash, length and write time below describe one
        // unmodified file; the open fails if another handle already holds write access.
        using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 64 * 1024,
            FileOptions.SequentialScan);
        // Runs before any byte is read, so a handle-based read here sees the file as it was before
        // hashing.
        beforeContentRead?.Invoke(stream.SafeFileHandle);
        var versionInfo = TryGetVersionInfo(fullPath);
        // Takes the first non-blank value, trimmed: with a ProductName of "  " and a
        // FileDescription of "Game Client", the name is "Game Client"; with both blank,
        // C:\Games\game.exe yields "game".
        var displayName = FirstNonEmpty(
            versionInfo?.ProductName,
            versionInfo?.FileDescription,
            Path.GetFileNameWithoutExtension(fullPath));
        var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var platform = DetectPlatformIdentity(fullPath);
        // The stream is still at position 0, so the hash covers the whole file; Length and write
        // time are then read through the same handle.
        var sha256 = ComputeSha256(stream, afterContentHash);
        var fileSize = stream.Length;
        var lastWriteTimeUtc = File.GetLastWriteTimeUtc(stream.SafeFileHandle);
        var productName = Normalize(versionInfo?.ProductName);
        var companyName = Normalize(versionInfo?.CompanyName);
        var fileVersion = Normalize(versionInfo?.FileVersion);
        var productVersion = Normalize(versionInfo?.ProductVersion);
        var isReparsePoint = ContainsReparsePoint(fullPath);
        // An empty Windows folder path makes IsSameOrNested return false.
        var isWindowsSystemPath = IsSameOrNested(fullPath, systemRoot);

        var inspection = new GameExecutableInspection
        {
            ExecutablePath = fullPath,
            ExecutableFileName = Path.GetFileName(fullPath),
            DisplayName = displayName,
            Sha256 = sha256,
            FileSizeBytes = fileSize,
            LastWriteTimeUtc = lastWriteTimeUtc,
            ProductName = productName,
            CompanyName = companyName,
            FileVersion = fileVersion,
            ProductVersion = productVersion,
            SignatureState = GameExecutableSignatureState.Unknown,
            SignaturePublisher = null,
            SignatureThumbprint = null,
            PlatformKind = platform.Kind,
            PlatformAppId = platform.AppId,
            IsReparsePoint = isReparsePoint,
            IsWindowsSystemPath = isWindowsSystemPath
        };

        // Validate runs before the after-inspection hook, so that hook only ever receives a record
        // that passed validation.
        inspection.Validate();
        afterInspection?.Invoke(stream.SafeFileHandle, inspection);
        return inspection;
    }

    /// <summary>
    /// Any failure while reading version resources yields null, so naming falls back to the file
    /// name and the version fields stay null.
    /// </summary>
    private static FileVersionInfo? TryGetVersionInfo(string path)
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(path);
        }
        catch
        {
            return null;
        }
    }

    private static string ComputeSha256(FileStream stream, Action? afterContentHash)
    {
        // HashData reads from the current position to the end; ToHexString gives 64 uppercase hex
        // characters.
        var hexDigest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        afterContentHash?.Invoke();
        return hexDigest;
    }

    /// <summary>
    /// Walks from the file up through every parent to the root, refreshing the cached attributes at
    /// each step; a reparse flag on the file or on any ancestor folder returns true.
    /// </summary>
    private static bool ContainsReparsePoint(string path)
    {
        FileSystemInfo? current = new FileInfo(path);
        while (current is not null)
        {
            current.Refresh();
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return true;
            }

            current = current switch
            {
                FileInfo file => file.Directory,
                DirectoryInfo directory => directory.Parent,
                _ => null
            };
        }

        return false;
    }

    /// <summary>
    /// Finds the nearest ancestor named "common" whose parent is "steamapps". For
    /// D:\Lib\steamapps\common\MyGame\bin\game.exe, the relative path is MyGame\bin\game.exe, so
    /// "MyGame" is matched against manifests in D:\Lib\steamapps. The kind is Steam even when no
    /// app id is found; any exception yields Unknown with no id.
    /// </summary>
    private static (GameExecutablePlatformKind Kind, string? AppId) DetectPlatformIdentity(string executablePath)
    {
        try
        {
            var currentDirectory = new FileInfo(executablePath).Directory;
            while (currentDirectory is not null)
            {
                // Any folder that is not common under steamapps sends the walk one level up; the
                // loop ends after the root.
                if (!currentDirectory.Name.Equals("common", StringComparison.OrdinalIgnoreCase) ||
                    currentDirectory.Parent is not { } steamAppsDirectory ||
                    !steamAppsDirectory.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase))
                {
                    currentDirectory = currentDirectory.Parent;
                    continue;
                }

                var relativeSegments = Path.GetRelativePath(
                        currentDirectory.FullName,
                        executablePath)
                    .Split(
                        [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                        StringSplitOptions.RemoveEmptyEntries);
                var installDirName = relativeSegments.FirstOrDefault();
                var appId = string.IsNullOrWhiteSpace(installDirName)
                    ? null
                    : FindSteamAppId(steamAppsDirectory.FullName, installDirName);
                return (GameExecutablePlatformKind.Steam, appId);
            }
        }
        catch
        {
            // Best effort only.
        }

        return (GameExecutablePlatformKind.Unknown, null);
    }

    /// <summary>
    /// Scans only top-level manifests in file-system enumeration order and returns on the first
    /// whose installdir equals the folder name, ignoring case. Unreadable manifests are skipped.
    /// </summary>
    private static string? FindSteamAppId(string steamAppsDirectory, string gameDirectoryName)
    {
        foreach (var manifestPath in Directory.EnumerateFiles(
                     steamAppsDirectory,
                     "appmanifest_*.acf",
                     SearchOption.TopDirectoryOnly))
        {
            string content;
            try
            {
                content = File.ReadAllText(manifestPath);
            }
            catch
            {
                continue;
            }

            // A failed match gives an empty Value, which never equals a non-blank folder name, so
            // manifests without installdir are skipped.
            var installDir = SteamInstallDirRegex.Match(content).Groups["value"].Value;
            if (!installDir.Equals(gameDirectoryName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var appId = SteamAppIdRegex.Match(content).Groups["value"].Value;
            if (!string.IsNullOrWhiteSpace(appId))
            {
                return appId.Trim();
            }

            // With no usable appid, the id comes from the file name: appmanifest_12345.acf gives
            // "12345".
            var fallback = Path.GetFileNameWithoutExtension(manifestPath);
            return fallback.StartsWith("appmanifest_", StringComparison.OrdinalIgnoreCase)
                ? fallback["appmanifest_".Length..]
                : null;
        }

        return null;
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Enumerable.First throws InvalidOperationException when every value is null or
        // whitespace.
        return values.First(value => !string.IsNullOrWhiteSpace(value))!.Trim();
    }

    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Appending a separator keeps sibling folders apart: with a root of C:\Windows,
    /// C:\WindowsApps\x.exe is not nested, and a path equal to the folder itself does not match
    /// either.
    /// </summary>
    private static bool IsSameOrNested(string filePath, string? directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return false;
        }

        var fullFilePath = Path.GetFullPath(filePath);
        var normalizedDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
        return fullFilePath.StartsWith(
            normalizedDirectory + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Production entry point, reading file information through the native query.
    /// </summary>
    internal WindowsGameExecutableFileIdentityObservation InspectWithFileIdentity(
        string executablePath,
        CancellationToken cancellationToken = default)
    {
        return InspectWithFileIdentityCore(
            executablePath,
            WindowsTrustVerifier.QueryFileInformationNative,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Takes three file-information reads: before, through the held handle ahead of any content
    /// read; after, through the same handle once the record is built; and selected, through a fresh
    /// open of the path. Failures of the fresh open are recorded by exception type name instead of
    /// thrown.
    /// </summary>
    internal WindowsGameExecutableFileIdentityObservation InspectWithFileIdentityCore(
        string executablePath,
        WindowsTrustVerifier.FileInformationCall query,
        Action? afterContentHash = null,
        CancellationToken cancellationToken = default,
        Func<string, FileStream>? openSelectedPath = null,
        Action<WindowsTrustFileInformationRead, GameExecutableInspection>? duringInspection = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        cancellationToken.ThrowIfCancellationRequested();
        // The default opener asks only for read access with read sharing, which is compatible with
        // the inspection stream still held open.
        openSelectedPath ??= path => new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        WindowsTrustFileInformationRead? before = null;
        WindowsTrustFileInformationRead? after = null;
        WindowsTrustFileInformationRead? selected = null;
        string? selectedError = null;

        var inspection = InspectCore(
            executablePath,
            afterContentHash,
            beforeContentRead: file => before = ReadHeldInformation(file, query, cancellationToken),
            afterInspection: (file, material) =>
            {
                // Telemetry probes are action-derived, not an independent file-read invariant.
                // They must not make an already-computed inspection fail closed.
                duringInspection?.Invoke(before!, material);
                // Reached only after Validate succeeded; if the duringInspection callback throws,
                // the exception leaves InspectCore and no after read is taken.
                after = ReadHeldInformation(file, query, cancellationToken);
                // Cancellation seen after the after read skips the path reopen and records the
                // cancellation type name as the selected error.
                if (cancellationToken.IsCancellationRequested)
                {
                    selectedError = nameof(OperationCanceledException);
                    return;
                }

                // This is intentionally a fresh operating-system pathname read. Mismatch with the
                // handle-pinned identity is observable evidence, not a trust upgrade and not
                // consent to overwrite the original action snapshot.
                try
                {
                    // A null stream from a custom opener becomes an IOException, so it is recorded
                    // like a failed open.
                    using var selectedFile = openSelectedPath(material.ExecutablePath)
                        ?? throw new IOException("The selected file handle was not returned.");
                    selected = ReadHeldInformation(selectedFile.SafeFileHandle, query, cancellationToken);
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException
                        or System.Security.SecurityException or ArgumentException
                        or NotSupportedException)
                {
                    // Only the listed exception types are captured; any other exception propagates
                    // out of the inspection.
                    selectedError = exception.GetType().Name;
                }
            });
        // On a normal return, before was set by the first hook and after by the second, since the
        // hooks run on every path that reaches the return. The cancellation flag combines the
        // token with the flag from each read.
        return new WindowsGameExecutableFileIdentityObservation(
            inspection,
            before!,
            after!,
            selected,
            selectedError,
            cancellationToken.IsCancellationRequested ||
                before!.CancellationObserved ||
                after!.CancellationObserved ||
                (selected?.CancellationObserved ?? false));
    }

    /// <summary>
    /// DangerousAddRef keeps the handle from being released while the native query uses the raw
    /// value; the release runs only when the add-ref succeeded.
    /// </summary>
    private static WindowsTrustFileInformationRead ReadHeldInformation(
        Microsoft.Win32.SafeHandles.SafeFileHandle file,
        WindowsTrustVerifier.FileInformationCall query,
        CancellationToken cancellationToken)
    {
        var acquired = false;
        try
        {
            file.DangerousAddRef(ref acquired);
            return WindowsTrustVerifier.ReadPinnedFileInformation(
                file.DangerousGetHandle(),
                query,
                cancellationToken);
        }
        finally
        {
            if (acquired)
            {
                file.DangerousRelease();
            }
        }
    }
}

/// <summary>Redacted action-time identity observations for one selected executable path.</summary>
internal sealed record WindowsGameExecutableFileIdentityObservation(
    GameExecutableInspection Inspection,
    WindowsTrustFileInformationRead Before,
    WindowsTrustFileInformationRead After,
    WindowsTrustFileInformationRead? SelectedPath,
    string? SelectedPathError,
    bool CancellationObserved)
{
    /// <summary>
    /// Ticks of 1601-01-01 UTC, the FILETIME epoch, used to convert DateTime ticks to FILETIME
    /// units.
    /// </summary>
    private static readonly long FileTimeEpochTicks = DateTime.FromFileTimeUtc(0).Ticks;

    /// <summary>
    /// True only when nothing was cancelled, the path reopen raised no error, the before state is
    /// present and equals both other states, and creation times agree across all three reads. The
    /// state must also match the inspection's size and last-write time.
    /// </summary>
    internal bool StableSelectedFileObserved =>
        !CancellationObserved &&
        SelectedPathError is null &&
        Before.State is { } beforeState &&
        beforeState == After.State &&
        beforeState == SelectedPath?.State &&
        Before.Basic?.CreationTime == After.Basic?.CreationTime &&
        Before.Basic?.CreationTime == SelectedPath?.Basic?.CreationTime &&
        HasMatchingContentMetadata(beforeState, Inspection);

    /// <summary>
    /// Always false; no value of this record grants this.
    /// </summary>
    internal bool MutationAuthorized => false;

    /// <remarks>
    /// The record's synthesized string would expose executable path, identifiers, publisher, and
    /// file-system status. This type is also internal to the Windows provider.
    /// </remarks>
    public override string ToString() => "Selected executable file identity observation (redacted)";

    /// <summary>
    /// Ticks count 100-nanosecond steps from year 1; subtracting the 1601 epoch gives FILETIME
    /// units. A write time one second after 1601-01-01 UTC gives 10,000,000, which must equal the
    /// state's value.
    /// </summary>
    internal static bool HasMatchingContentMetadata(
        WindowsTrustFileState state,
        GameExecutableInspection inspection) =>
        state is not null &&
        state.Length == inspection.FileSizeBytes &&
        state.LastWriteFileTimeUtc ==
            inspection.LastWriteTimeUtc.UtcTicks - FileTimeEpochTicks;
}
