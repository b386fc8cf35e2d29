using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Interop;

/// <summary>A registered task's definition XML, or its absence.</summary>
internal sealed record WindowsScheduledTaskState(string Path, bool Exists, string? Xml);

/// <summary>A Scheduler object was reached under another path than the one selected.</summary>
internal sealed class WindowsScheduledTaskIdentityException : InvalidOperationException
{
    public WindowsScheduledTaskIdentityException(string message) : base(message) { }
}

/// <summary>
/// One connection to the local Task Scheduler (the Schedule.Service COM object). Reads are
/// read-only; every COM object taken for a read is released before it returns.
/// </summary>
internal sealed class WindowsTaskSchedulerSession : IDisposable
{
    /// <summary>HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND): the task does not exist.</summary>
    private const int FileNotFound = unchecked((int)0x80070002);

    /// <summary>HRESULT_FROM_WIN32(ERROR_PATH_NOT_FOUND): the task folder does not exist.</summary>
    private const int PathNotFound = unchecked((int)0x80070003);

    private object? _service;

    private WindowsTaskSchedulerSession(object service) => _service = service;

    internal static WindowsTaskSchedulerSession Open()
    {
        var type = Type.GetTypeFromProgID("Schedule.Service", throwOnError: false)
            ?? throw new PlatformNotSupportedException("The local Scheduler COM service is unavailable.");
        var service = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("The local Scheduler COM service was not created.");
        try
        {
            ((dynamic)service).Connect();
            return new WindowsTaskSchedulerSession(service);
        }
        catch
        {
            Release(service);
            throw;
        }
    }

    internal WindowsScheduledTaskState Read(string path, CancellationToken cancellationToken)
    {
        var service = _service ?? throw new ObjectDisposedException(nameof(WindowsTaskSchedulerSession));
        return ReadWithTransport(
            path,
            folder => (object)((dynamic)service).GetFolder(folder),
            (folder, name) => (object)((dynamic)folder).GetTask(name),
            task => (object)((dynamic)task).Path,
            task => (object)((dynamic)task).Xml,
            Release,
            cancellationToken);
    }

    /// <summary>
    /// Looks the task up in its folder through the given lookups, requires the registered path to
    /// be the selected one, and returns its XML. A missing folder or task is an absent state; the
    /// folder and task objects are released through <paramref name="release"/> in every case.
    /// </summary>
    internal static WindowsScheduledTaskState ReadWithTransport(
        string path,
        Func<string, object?> getFolder,
        Func<object, string, object?> getTask,
        Func<object, object?> readPath,
        Func<object, object?> readXml,
        Action<object> release,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(getFolder);
        ArgumentNullException.ThrowIfNull(getTask);
        ArgumentNullException.ThrowIfNull(readPath);
        ArgumentNullException.ThrowIfNull(readXml);
        ArgumentNullException.ThrowIfNull(release);
        var separator = path.LastIndexOf('\\');
        if (!path.StartsWith('\\') || separator == path.Length - 1)
        {
            throw new ArgumentException("A task path is rooted and names a task.", nameof(path));
        }

        var folderPath = separator == 0 ? "\\" : path[..separator];
        var name = path[(separator + 1)..];
        cancellationToken.ThrowIfCancellationRequested();
        object? folder = null;
        object? task = null;
        try
        {
            try
            {
                folder = getFolder(folderPath);
                cancellationToken.ThrowIfCancellationRequested();
                task = folder is null ? null : getTask(folder, name);
            }
            catch (COMException exception) when (exception.ErrorCode is FileNotFound or PathNotFound)
            {
                return new WindowsScheduledTaskState(path, false, null);
            }

            if (task is null)
            {
                return new WindowsScheduledTaskState(path, false, null);
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (readPath(task) is not string registered || !registered.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                throw new WindowsScheduledTaskIdentityException("The registered task differs from the selected path.");
            }

            if (readXml(task) is not string xml || string.IsNullOrWhiteSpace(xml))
            {
                throw new InvalidDataException("The registered task has no definition XML.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            return new WindowsScheduledTaskState(path, true, xml);
        }
        finally
        {
            if (task is not null)
            {
                release(task);
            }

            if (folder is not null)
            {
                release(folder);
            }
        }
    }

    public void Dispose()
    {
        var service = Interlocked.Exchange(ref _service, null);
        if (service is not null)
        {
            Release(service);
        }
    }

    private static void Release(object value)
    {
        if (Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }
}
