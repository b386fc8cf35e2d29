/*
 * Keeps open FileStream handles for as long as a caller needs them. A launch object holds any
 * number of handles alongside an executable path and releases them all on Dispose. An import lease
 * holds one stream with its SHA-256 string and length, and it reports whether it is still held and
 * bound to a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;

namespace Molds.Platform.Windows.Gpu;

internal sealed record NvidiaProfileInspectorRequiredFile(string Name, string Hash);

internal sealed class VerifiedNvidiaProfileInspectorLaunch : IDisposable
{
    private readonly List<FileStream> _handles;

    public VerifiedNvidiaProfileInspectorLaunch(string executablePath, IReadOnlyList<FileStream> handles)
    {
        ExecutablePath = executablePath ?? throw new ArgumentNullException(nameof(executablePath));
        // The handles are copied into a private list, so Dispose can clear it without changing the
        // caller's list.
        _handles = handles.ToList();
    }

    public string ExecutablePath { get; }
    public string? WorkingDirectory => Path.GetDirectoryName(ExecutablePath);
    internal int HeldFileLeaseCount => _handles.Count;
    internal bool IsHeld => _handles.Count > 0;

    public void Dispose()
    {
        foreach (var handle in _handles)
            handle.Dispose();
        // Clearing the list makes IsHeld false and turns a second Dispose into a no-op.
        _handles.Clear();
    }
}

internal sealed class VerifiedNvidiaProfileInspectorImportLease : IDisposable
{
    private FileStream? _stream;
    private readonly string _canonicalPath;

    internal VerifiedNvidiaProfileInspectorImportLease(string canonicalPath, string sha256, long length, FileStream stream)
    {
        _canonicalPath = canonicalPath;
        Sha256 = sha256;
        Length = length;
        _stream = stream;
    }

    internal string Sha256 { get; }
    internal long Length { get; }
    internal bool IsHeld => _stream != null;

    internal bool BindsCanonicalPath(string path) =>
        _stream != null && _canonicalPath.Equals(path, StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        // Only the first caller gets the non-null stream back from the exchange, so concurrent or
        // repeated Dispose calls dispose it once.
        Interlocked.Exchange(ref _stream, null)?.Dispose();
    }
}
