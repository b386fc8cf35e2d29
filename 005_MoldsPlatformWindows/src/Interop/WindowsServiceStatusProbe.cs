using System.ComponentModel;
using System.Runtime.InteropServices;
using Molds.Platform.Windows.Services;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Read-only Service Control Manager probes. Each read records the stage it reached and the Win32
/// error of the stage that failed, so a missing service (error 1060 when the service is opened)
/// is told apart from a denied or failed read. Nothing here changes a service.
/// </summary>
internal static class WindowsServiceStatusProbe
{
    /// <summary>Largest QUERY_SERVICE_CONFIG buffer accepted (the query reports at most 8 KB).</summary>
    private const uint MaximumConfigurationBytes = 64 * 1024;

    /// <summary>
    /// The current state (1 Stopped .. 7 Paused), or null when the service does not exist; any other
    /// failed read throws <see cref="Win32Exception"/> with its error.
    /// </summary>
    internal static int? TryGetState(string serviceName)
    {
        var observation = ReadObservation(serviceName);
        // A missing service yields null. Every other incomplete read throws.
        if (observation.ServiceAbsent)
        {
            return null;
        }

        if (!observation.ReadSucceeded || observation.Status is not { } status)
        {
            // A failed stage may carry no error code, and then 0 is reported.
            throw new Win32Exception(observation.ErrorCode ?? 0, $"The state of service '{serviceName}' could not be read.");
        }

        return (int)status.CurrentState;
    }

    internal static ServiceStatusObservation ReadObservation(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        // The two timestamps bracket every native call of the read.
        var started = DateTimeOffset.UtcNow;
        var acquisition = AcquireStatus(serviceName);
        return new ServiceStatusObservation(serviceName, started, DateTimeOffset.UtcNow, acquisition.Stage, acquisition.Status, acquisition.ErrorCode);
    }

    internal static ServiceConfigurationObservation ReadConfiguration(string serviceName)
    {
        // This view keeps only the scalars. The text fields and tag stay in the detailed
        // observation.
        var details = ReadBaseConfigurationDetails(serviceName);
        return new ServiceConfigurationObservation(
            details.ServiceName,
            details.StartedAtUtc,
            details.CompletedAtUtc,
            details.Stage,
            details.Configuration?.Scalars,
            details.ErrorCode,
            details.IncompleteReason);
    }

    internal static ServiceBaseConfigurationObservation ReadBaseConfigurationDetails(
        string serviceName,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        cancellationToken.ThrowIfCancellationRequested();
        var started = DateTimeOffset.UtcNow;
        var acquisition = AcquireConfiguration(serviceName, cancellationToken);
        return new ServiceBaseConfigurationObservation(
            serviceName,
            started,
            DateTimeOffset.UtcNow,
            acquisition.Stage,
            acquisition.Configuration,
            acquisition.ErrorCode,
            acquisition.IncompleteReason);
    }

    private static ServiceStatusAcquisition AcquireStatus(string serviceName)
    {
        var manager = NativeMethodsAdvapi32.OpenSCManager(null, null, NativeMethodsAdvapi32.ScManagerConnect);
        if (manager == 0)
        {
            // The error is read immediately, before any other native call.
            return new(ServiceStatusReadStage.OpenManager, null, Marshal.GetLastPInvokeError());
        }

        // The nested finally blocks close the service handle before the manager, and each only
        // after it was opened.
        try
        {
            var service = NativeMethodsAdvapi32.OpenService(manager, serviceName, NativeMethodsAdvapi32.ServiceQueryStatus);
            if (service == 0)
            {
                return new(ServiceStatusReadStage.OpenService, null, Marshal.GetLastPInvokeError());
            }

            try
            {
                if (!NativeMethodsAdvapi32.QueryServiceStatusEx(
                        service,
                        NativeMethodsAdvapi32.ScStatusProcessInfo,
                        out var status,
                        (uint)Marshal.SizeOf<NativeMethodsAdvapi32.ServiceStatusProcess>(),
                        out _))
                {
                    return new(ServiceStatusReadStage.QueryStatus, null, Marshal.GetLastPInvokeError());
                }

                return new(
                    ServiceStatusReadStage.Complete,
                    new ServiceStatusScalars(
                        status.ServiceType,
                        status.CurrentState,
                        status.ControlsAccepted,
                        status.Win32ExitCode,
                        status.ServiceSpecificExitCode,
                        status.CheckPoint,
                        status.WaitHint,
                        status.ProcessId,
                        status.ServiceFlags),
                    null);
            }
            finally
            {
                NativeMethodsAdvapi32.CloseServiceHandle(service);
            }
        }
        finally
        {
            NativeMethodsAdvapi32.CloseServiceHandle(manager);
        }
    }

    private static ServiceBaseConfigurationAcquisition AcquireConfiguration(string serviceName, CancellationToken cancellationToken)
    {
        var manager = NativeMethodsAdvapi32.OpenSCManager(null, null, NativeMethodsAdvapi32.ScManagerConnect);
        if (manager == 0)
        {
            return new(ServiceConfigurationReadStage.OpenManager, null, Marshal.GetLastPInvokeError());
        }

        try
        {
            var service = NativeMethodsAdvapi32.OpenService(manager, serviceName, NativeMethodsAdvapi32.ServiceQueryConfig);
            if (service == 0)
            {
                return new(ServiceConfigurationReadStage.OpenService, null, Marshal.GetLastPInvokeError());
            }

            try
            {
                // Cancellation is checked only between native calls. The finally blocks still
                // close both handles when it throws.
                cancellationToken.ThrowIfCancellationRequested();
                // The first call only sizes the buffer; it must fail with "insufficient buffer".
                if (NativeMethodsAdvapi32.QueryServiceConfig(service, 0, 0, out var needed))
                {
                    return new(ServiceConfigurationReadStage.SizeConfiguration, null, null, "The sizing query returned no size.");
                }

                var sizing = Marshal.GetLastPInvokeError();
                if (sizing != NativeMethodsAdvapi32.ErrorInsufficientBuffer)
                {
                    return new(ServiceConfigurationReadStage.SizeConfiguration, null, sizing);
                }

                var headerBytes = (uint)Marshal.SizeOf<NativeMethodsAdvapi32.QueryServiceConfigHeader>();
                // The same bounds apply as in the start-type session: at least the header, at most
                // 64 KB, so the int cast stays positive.
                if (needed < headerBytes || needed > MaximumConfigurationBytes)
                {
                    return new(ServiceConfigurationReadStage.AllocateBuffer, null, null, "The reported configuration size is outside its bound.");
                }

                var buffer = Marshal.AllocHGlobal((int)needed);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!NativeMethodsAdvapi32.QueryServiceConfig(service, buffer, needed, out _))
                    {
                        return new(ServiceConfigurationReadStage.ReadConfiguration, null, Marshal.GetLastPInvokeError());
                    }

                    // A managed copy is made before the buffer is freed. The text pointers are
                    // still checked against the native buffer address, because that is where they
                    // point.
                    var bytes = new byte[needed];
                    Marshal.Copy(buffer, bytes, 0, bytes.Length);
                    var header = Marshal.PtrToStructure<NativeMethodsAdvapi32.QueryServiceConfigHeader>(buffer);
                    return ReadHeader(header, buffer, bytes, headerBytes);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                NativeMethodsAdvapi32.CloseServiceHandle(service);
            }
        }
        finally
        {
            NativeMethodsAdvapi32.CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Every text pointer must be null or point inside the returned buffer past the header, and
    /// its text must end inside the buffer; otherwise the read stops at ReadHeader with a reason.
    /// </summary>
    private static ServiceBaseConfigurationAcquisition ReadHeader(
        NativeMethodsAdvapi32.QueryServiceConfigHeader header,
        nint buffer,
        byte[] bytes,
        uint headerBytes)
    {
        ServiceConfigurationText? Text(nint pointer, bool multi)
        {
            // A null pointer is a valid absent text, not a failure.
            if (pointer == 0)
            {
                return new ServiceConfigurationText(true, multi, []);
            }

            // Example: a pointer at buffer + 40 gives offset 40. It is accepted only if it is at
            // or past the header size, below the byte count, and even.
            var offset = (long)pointer - buffer;
            if (offset < headerBytes || offset >= bytes.Length || offset % sizeof(char) != 0)
            {
                return null;
            }

            // A string ends at its first UTF-16 zero; a multi-string at the zero of an empty
            // string, that is a zero right after another zero or at the very start.
            var previousZero = false;
            // The scan steps one UTF-16 unit at a time and needs both bytes of a unit inside the
            // array. A trailing odd byte is never read.
            for (var end = (int)offset; end + 1 < bytes.Length; end += sizeof(char))
            {
                var zero = bytes[end] == 0 && bytes[end + 1] == 0;
                // Example: "A\0B\0\0" ends at the second consecutive zero, while "A\0" ends at its
                // first zero. An empty multi-string ends at its zero at offset itself.
                if (zero && (!multi || previousZero || end == offset))
                {
                    // The length includes the terminator. For example, offset 40 with the
                    // terminator at 46 gives 8 bytes.
                    return new ServiceConfigurationText(false, multi, bytes.AsSpan((int)offset, end + 2 - (int)offset));
                }

                previousZero = zero;
            }

            // If no terminator is found before the buffer ends, the text is rejected.
            return null;
        }

        var binary = Text(header.BinaryPathName, false);
        var group = Text(header.LoadOrderGroup, false);
        var dependencies = Text(header.Dependencies, true);
        var account = Text(header.ServiceStartName, false);
        var display = Text(header.DisplayName, false);
        // A single bad text fails the whole read. No partial snapshot is returned.
        if (binary is null || group is null || dependencies is null || account is null || display is null)
        {
            return new(ServiceConfigurationReadStage.ReadHeader, null, null, "A configuration text lies outside the returned buffer.");
        }

        return new(
            ServiceConfigurationReadStage.Complete,
            new ServiceBaseConfigurationSnapshot(
                new ServiceConfigurationScalars(header.ServiceType, header.StartType, header.ErrorControl),
                header.TagId,
                binary,
                group,
                dependencies,
                account,
                display),
            null);
    }
}
