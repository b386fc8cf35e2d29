/*
 * Opens an existing preference file on a fixed local drive through an unshared Win32 handle, then
 * reads and writes it by offset while re-checking that the held handle still resolves to the path
 * that was selected. OpenExistingCore normalizes the path, checks the drive type and requires the
 * path to expand to exactly one file entry. It then opens the handle and validates the final path
 * before handing out the session, disposing the handle on any failure. The information, stream and
 * security reads are bracketed by ValidatePath, and every mutation passes RequireWritable first.
 * The file also declares an audit record for service runtime reads and delegate bundles for
 * service and task operations.
 */
using Molds.Core;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Audit of one service read; its computed members are fixed: never atomic, never
/// mutation-qualified, zero configuration writes, and a Scope text limiting what the observations
/// claim.
/// </summary>
internal sealed record ApplicationServiceRuntimeReadAudit(
    string ServiceName,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    string Status,
    ApplicationServiceReadPoint NativeBefore,
    ApplicationServiceReadPoint Runtime,
    ApplicationServiceReadPoint Compatibility,
    ApplicationServiceReadPoint NativeAfter)
{
    public bool Atomic => false;
    public bool MutationQualified => false;
    public int ConfigurationWriteCalls => 0;
    public string Scope => "Selected runtime observations only;not Start configuration,backup ownership,absence through the interval or native Apply/Restore qualification.";
}
/// <summary>
/// Groups the start-configuration and runtime delegates for a service so callers can supply them
/// together; ConfigurationMutationSupported is true unless set otherwise.
/// </summary>
internal sealed record ApplicationServiceOperations(
    Func<string, int?> ReadStart,
    Func<string, bool> ReadRunning,
    Action<string, int> WriteStart,
    Action<ApplicationServiceSnapshot> RestoreStart,
    Action<string, bool> RequestRuntime,
    Func<string, bool, bool> WaitForState,
    bool ConfigurationMutationSupported = true);
internal sealed record ApplicationTaskOperations(Func<string, bool?> ReadEnabled, Func<string, bool, bool> SetEnabled);
internal sealed partial class WindowsApplicationPreferenceFileSession : IApplicationPreferenceFileSession,
    IApplicationPreferenceFileStreamsSession,
    IApplicationPreferenceFileSecuritySession
{
    /// <summary>
    /// CreateFile's OPEN_EXISTING disposition, so the open fails when the file is absent instead of
    /// creating it.
    /// </summary>
    private const uint OpenExistingDisposition = 3;
    private const uint FileAttributeNormal = 0x00000080;
    /// <summary>
    /// FILE_FLAG_OPEN_REPARSE_POINT: a reparse point is opened as itself rather than followed to
    /// its target.
    /// </summary>
    private const uint OpenReparsePoint = 0x00200000;
    /// <summary>
    /// 4 MiB cap shared by reads, writes and SetLength.
    /// </summary>
    private const int MaximumFileLength = 4194304;

    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _file;
    private readonly string _normalizedPath;
    private readonly bool _readOnly;

    private WindowsApplicationPreferenceFileSession(
        string path,
        Microsoft.Win32.SafeHandles.SafeFileHandle file,
        bool readOnly)
    {
        _normalizedPath = path;
        _file = file;
        _readOnly = readOnly;
    }

    /// <summary>
    /// Plain OpenExisting yields a read-write session, the same as OpenExistingForUpdate.
    /// </summary>
    internal static WindowsApplicationPreferenceFileSession OpenExisting(string path) =>
        OpenExistingForUpdate(path);

    internal static WindowsApplicationPreferenceFileSession OpenExistingForUpdate(string path) =>
        OpenExistingCore(path, readOnly: false);

    internal static WindowsApplicationPreferenceFileSession OpenExistingReadOnly(string path) =>
        OpenExistingCore(path, readOnly: true);

    private static WindowsApplicationPreferenceFileSession OpenExistingCore(string path, bool readOnly)
    {
        if (!Security.WindowsTrustVerifier.TryReadFilePath(path, out string normalized))
            throw new InvalidDataException("A restricted absolute local file path is required.");
        // Takes the first three characters as the drive root, such as C:\ for C:\x\p.json;
        // GetDriveType returns 3 for a fixed drive.
        if (Security.WindowsTrustVerifier.QueryDriveTypeNative(normalized[..3]) !=
            3u)
        {
            throw new InvalidDataException("The selected preference file is not on an observed fixed drive.");
        }
        ApplicationPathPatternReader acquisition = new(
            File.GetAttributes,
            Directory.EnumerateFileSystemEntries,
            null);
        // The expansion must produce exactly one entry and that entry must be a file; zero or
        // several matches are rejected.
        var entries = acquisition.Expand(normalized, default);
        if (entries.Count != 1 || !acquisition.IsFile(normalized))
            throw new IOException("The selected existing preference file was not acquired.");

        // The \\?\ prefix skips Win32 path parsing. Access is GENERIC_READ alone, or GENERIC_WRITE
        // with GENERIC_READ. A share mode of 0 keeps other opens out while this handle lives.
        var file = CreateFileW(
            "\\\\?\\" + normalized,
            readOnly ? 0x80000000u : 0x40000000u | 0x80000000u,
            0,
            IntPtr.Zero,
            OpenExistingDisposition,
            OpenReparsePoint | FileAttributeNormal,
            IntPtr.Zero);
        if (file.IsInvalid)
        {
            // The last error is read before Dispose so that closing the handle cannot overwrite
            // it.
            int error = Marshal.GetLastWin32Error();
            file.Dispose();
            throw new Win32Exception(error,
                "The existing preference file could not be opened with ordinary exclusive rights.");
        }
        WindowsApplicationPreferenceFileSession session = new(normalized, file, readOnly);
        // If the held object does not resolve back to the selected path, the session is disposed
        // so the exclusive handle is not leaked.
        try
        {
            session.ValidatePath(CancellationToken.None);
            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Resolves the handle's final path, requires the \\?\ prefix, strips those four characters,
    /// re-normalizes the rest and compares it case-insensitively with the stored path. The
    /// AddRef/Release pair keeps the raw handle from closing during the native query, and Release
    /// runs only if AddRef succeeded.
    /// </summary>
    private void ValidatePath(CancellationToken token)
    {
        bool referenced = false;
        try
        {
            _file.DangerousAddRef(ref referenced);
            string? path = Security.WindowsTrustVerifier.ReadFinalPath(
                _file.DangerousGetHandle(),
                Security.WindowsTrustVerifier.QueryFinalPathNative,
                new List<Security.WindowsTrustFinalPathStep>(),
                token,
                out string? failure);
            // Cancellation is thrown before the result is judged, so a cancelled read does not
            // surface as a path mismatch.
            token.ThrowIfCancellationRequested();
            if (failure is not null || path is null || !path.StartsWith("\\\\?\\", StringComparison.Ordinal) ||
                !Security.WindowsTrustVerifier.TryReadFilePath(path[4..], out string heldPath) ||
                !heldPath.Equals(_normalizedPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The held preference object does not retain its selected nominal path.");
            }
        }
        finally
        {
            if (referenced)
                _file.DangerousRelease();
        }
    }

    public Security.WindowsTrustFileInformationRead ReadInformation(CancellationToken token)
    {
        // The path is checked before the handle is borrowed, so the file information comes from a
        // handle already bound to the selected path.
        ValidatePath(token);
        bool referenced = false;
        try
        {
            _file.DangerousAddRef(ref referenced);
            return Security.WindowsTrustVerifier.ReadPinnedFileInformation(
                _file.DangerousGetHandle(),
                Security.WindowsTrustVerifier.QueryFileInformationNative,
                token);
        }
        finally
        {
            if (referenced)
                _file.DangerousRelease();
        }
    }

    public Security.WindowsTrustFileStreamsRead ReadStreams(CancellationToken token)
    {
        ValidatePath(token);
        Security.WindowsTrustFileStreamsRead result =
            Security.WindowsTrustVerifier.ObserveHeldFileStreams(
                _file,
                Security.WindowsTrustVerifier.QueryFileInformationNative,
                token);
        // Validating again after the observation ties the result to the same path at both ends of
        // the read.
        ValidatePath(token);
        return result;
    }

    public Security.WindowsTrustFileSecurityRead ReadSecurity(CancellationToken token)
    {
        ValidatePath(token);
        Security.WindowsTrustFileSecurityRead result =
            Security.WindowsTrustVerifier.ObserveHeldFileSecurity(
                _file,
                Security.WindowsTrustVerifier.QueryFileInformationNative,
                Security.WindowsTrustVerifier.QueryKernelSecurityNative,
                false,
                token);
        ValidatePath(token);
        return result;
    }

    public byte[] ReadExactBytes(int length) =>
        ReadExactBytesFromHandle(_file, length);

    /// <summary>
    /// Reads from offset 0 until <paramref name="length"/> bytes are held or the file ends, so a
    /// shorter file returns fewer bytes and callers comparing lengths see the difference.
    /// </summary>
    internal static byte[] ReadExactBytesFromHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, int length)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (length < 0 || length > MaximumFileLength)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }
        var buffer = new byte[length];
        var read = 0;
        while (read < length)
        {
            // Each read resumes at the current offset. A count of 0 means end of file; for
            // example, a 10-byte file asked for 16 gives 10 bytes, then 0, so a 10-byte copy is
            // returned.
            var count = RandomAccess.Read(file, buffer.AsSpan(read), read);
            if (count == 0)
            {
                break;
            }
            read += count;
        }
        return read == length ? buffer : buffer[..read];
    }

    /// <summary>
    /// Writes from offset 0 without changing the file length; when the new content is shorter,
    /// SetLength is needed to drop the old tail.
    /// </summary>
    public void WriteContent(ReadOnlySpan<byte> content)
    {
        RequireWritable();
        if (content.Length >
            MaximumFileLength)
        {
            throw new ArgumentOutOfRangeException(nameof(content));
        }
        RandomAccess.Write(_file, content, 0);
    }

    public void SetLength(int length)
    {
        RequireWritable();
        if (length < 0 || length >
            MaximumFileLength)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }
        RandomAccess.SetLength(_file, length);
    }

    /// <summary>
    /// Flushing counts as a mutation too, so read-only sessions reject it.
    /// </summary>
    public void FlushToDisk()
    {
        RequireWritable();
        RandomAccess.FlushToDisk(_file);
    }

    private void RequireWritable()
    {
        if (_readOnly)
            throw new InvalidOperationException("A read-only application file session cannot dispatch a mutation.");
    }

    /// <summary>
    /// Closing the handle also ends the exclusive open taken by CreateFileW.
    /// </summary>
    public void Dispose() => _file.Dispose();

    [LibraryImport("kernel32.dll", SetLastError = true, EntryPoint = "CreateFileW",
        StringMarshalling = StringMarshalling.Utf16)]
    private static partial Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
        string name,
        uint access,
        uint sharing,
        IntPtr security,
        uint creation,
        uint flags,
        IntPtr template);

}

/// <summary>
/// Forwards to the optimization catalog, so the tweak list is defined there.
/// </summary>
internal static class WindowsApplicationPreferenceTweaks
{
    public static IReadOnlyList<Core.Contracts.ITweak> CreateAll() =>
        WindowsApplicationOptimizationCatalog.CreateAll();
}
