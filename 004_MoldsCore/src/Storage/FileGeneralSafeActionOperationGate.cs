using Molds.Core.Contracts;

namespace Molds.Core.Storage;

/// <summary>
/// A cross-process operation gate held as an exclusive open of one lock file: while the lease is
/// held no other process or thread can open the file, and disposing the lease releases it. A
/// holder that does not release in time makes AcquireAsync throw TimeoutException.
/// </summary>
public sealed class FileGeneralSafeActionOperationGate : IGeneralSafeActionOperationGate
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);
    private readonly string _lockPath;
    private readonly TimeSpan _timeout;

    public FileGeneralSafeActionOperationGate(string lockPath, TimeSpan? timeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockPath);
        _lockPath = Path.GetFullPath(lockPath);
        _timeout = timeout ?? DefaultTimeout;
    }

    public async ValueTask<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_lockPath)!);
        var deadline = DateTimeOffset.UtcNow + _timeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new Lease(new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            }
            catch (IOException) when (File.Exists(_lockPath) && DateTimeOffset.UtcNow < deadline)
            {
                // Another holder has the file open; retry until the deadline.
            }
            catch (IOException exception) when (File.Exists(_lockPath))
            {
                throw new TimeoutException("The operation gate '" + _lockPath + "' was not released in time.", exception);
            }

            await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed class Lease(FileStream stream) : IAsyncDisposable
    {
        private FileStream? _stream = stream;

        public ValueTask DisposeAsync() =>
            Interlocked.Exchange(ref _stream, null)?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
