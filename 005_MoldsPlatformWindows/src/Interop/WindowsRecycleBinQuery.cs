/*
 * Reads the Recycle Bin's total size and item count for the drive that holds the Windows system
 * directory, stamped with start and finish times. Read checks the executing account and the system
 * directory, derives a root such as C:\, and runs the query. It then reads the account and the
 * clock again, so a drifted run is marked unknown instead of returning counts. The default
 * constructor uses the current Windows identity, Environment.SystemDirectory, SHQueryRecycleBinW
 * and UTC time, and the other constructor accepts substitutes.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Reads Recycle Bin aggregate metadata from an explicit system-drive root.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsRecycleBinQuery
{
    private readonly Func<string> _readSystemDirectory;
    private readonly Func<string> _readAccount;
    private readonly Func<string, RecycleBinQueryResult> _query;
    private readonly Func<DateTimeOffset> _clock;

    internal WindowsRecycleBinQuery()
        : this(
            () => Environment.SystemDirectory,
            ReadExecutionAccount,
            QueryNative,
            () => DateTimeOffset.UtcNow)
    {
    }

    /// <summary>
    /// A null delegate throws ArgumentNullException at construction rather than later inside Read.
    /// </summary>
    internal WindowsRecycleBinQuery(
        Func<string> readSystemDirectory,
        Func<string> readAccount,
        Func<string, RecycleBinQueryResult> query,
        Func<DateTimeOffset> clock)
    {
        _readSystemDirectory = readSystemDirectory
            ?? throw new ArgumentNullException(nameof(readSystemDirectory));
        _readAccount = readAccount ?? throw new ArgumentNullException(nameof(readAccount));
        _query = query ?? throw new ArgumentNullException(nameof(query));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Cancellation is checked between steps, so a cancelled token throws
    /// OperationCanceledException rather than returning a partial observation.
    /// </summary>
    internal RecycleBinQueryObservation Read(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DateTimeOffset started = _clock();
        // This first value is the baseline that the account read after the query is compared
        // against.
        string account = _readAccount();
        if (string.IsNullOrWhiteSpace(account) || account.Any(char.IsControl))
            throw new InvalidDataException("The query account is unavailable.");

        cancellationToken.ThrowIfCancellationRequested();
        string systemDirectory = _readSystemDirectory();
        // Rejects wildcard and percent characters, relative paths and any . or .. segment, so the
        // root below comes from a plain absolute path.
        if (string.IsNullOrWhiteSpace(systemDirectory)
            || systemDirectory.IndexOfAny(['*', '?', '%']) >= 0
            || !Path.IsPathFullyQualified(systemDirectory)
            || systemDirectory.Split(['\\', '/']).Any(part => part is "." or ".."))
        {
            throw new InvalidDataException("The Windows system directory is not qualified.");
        }

        // For C:\Windows\System32 the root is C:\ (length 3); a UNC path yields a longer root and
        // fails the check below.
        string? root = Path.GetPathRoot(systemDirectory);
        if (root is not { Length: 3 }
            || !char.IsAsciiLetter(root[0])
            || root[1] != ':' || root[2] != '\\')
        {
            throw new InvalidDataException("The query requires one explicit local system-drive root.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        RecycleBinQueryResult result = _query(root);
        cancellationToken.ThrowIfCancellationRequested();
        string accountAfter = _readAccount();
        cancellationToken.ThrowIfCancellationRequested();
        DateTimeOffset finished = _clock();
        cancellationToken.ThrowIfCancellationRequested();

        // The first matching reason wins: if the account changed and the HResult is also nonzero,
        // the reason is ExecutionAccountChanged. A clock that went backwards, a null result, a
        // nonzero HResult or a negative count also void the reading.
        string? unknown = account != accountAfter
            ? "ExecutionAccountChanged"
            : finished < started ? "ObservationClockChanged"
            : result is null ? "MissingQueryResult"
            : result.HResult != 0 ? "QueryHResult"
            : result.SizeBytes < 0 || result.ItemCount < 0 ? "InvalidAggregateCounts"
            : null;

        // HResult is reported whenever a result exists, but size and count only when no reason was
        // found; otherwise both are null.
        return new RecycleBinQueryObservation(
            started,
            finished,
            result?.HResult,
            unknown is null ? result!.SizeBytes : null,
            unknown is null ? result!.ItemCount : null,
            unknown);
    }

    /// <summary>
    /// Returns the SID string of the current identity and refuses to run under impersonation, so
    /// Read compares the process user.
    /// </summary>
    private static string ReadExecutionAccount()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        if (identity.ImpersonationLevel != TokenImpersonationLevel.None)
            throw new InvalidOperationException("An impersonated Recycle Bin observation is unsupported.");

        return identity.User?.Value
            ?? throw new InvalidDataException("The query account is unavailable.");
    }

    /// <summary>
    /// Chooses the struct layout that matches process bitness. Both externs bind to
    /// SHQueryRecycleBinW and differ only in the struct they pass.
    /// </summary>
    private static RecycleBinQueryResult QueryNative(string root)
    {
        if (Environment.Is64BitProcess)
        {
            var info64 = new QueryInfo64
            {
                Size = (uint)Marshal.SizeOf<QueryInfo64>()
            };
            return new RecycleBinQueryResult(Query64(root, ref info64), info64.Bytes, info64.Items);
        }

        var info32 = new QueryInfo32
        {
            Size = (uint)Marshal.SizeOf<QueryInfo32>()
        };
        return new RecycleBinQueryResult(Query32(root, ref info32), info32.Bytes, info32.Items);
    }

    [DllImport(
        "shell32.dll",
        ExactSpelling = true,
        CharSet = CharSet.Unicode,
        EntryPoint = "SHQueryRecycleBinW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int Query32(string root, ref QueryInfo32 info);

    [DllImport(
        "shell32.dll",
        ExactSpelling = true,
        CharSet = CharSet.Unicode,
        EntryPoint = "SHQueryRecycleBinW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int Query64(string root, ref QueryInfo64 info);

    /// <summary>
    /// Pack = 1 puts Bytes directly after Size at offset 4, so Marshal.SizeOf gives 20 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct QueryInfo32
    {
        internal uint Size;
        internal long Bytes;
        internal long Items;
    }

    /// <summary>
    /// Pack = 8 pads after Size so Bytes starts at offset 8, so Marshal.SizeOf gives 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct QueryInfo64
    {
        internal uint Size;
        internal long Bytes;
        internal long Items;
    }
}
