using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Changes one service's start type through the Service Control Manager: the configuration is
/// read, compared with the expected scalars, the start type alone is written, and the
/// configuration is read back through the same handle. Every step is reported, not thrown.
/// </summary>
internal static class WindowsServiceStartTypeTransport
{
    /// <summary>
    /// This overload opens a real SCM session. The overload that takes openService lets another
    /// session source be supplied.
    /// </summary>
    internal static ServiceStartTypeChangeObservation Change(
        string serviceName,
        ServiceConfigurationScalars expected,
        uint requested,
        CancellationToken token) =>
        Change(serviceName, expected, requested, NativeServiceStartTypeSession.Open, token);

    /// <summary>
    /// A cancellation before the setter is entered propagates; once it is entered the change is
    /// read back regardless and only recorded as CancellationAfterEntry.
    /// </summary>
    internal static ServiceStartTypeChangeObservation Change(
        string serviceName,
        ServiceConfigurationScalars expected,
        uint requested,
        Func<string, IServiceStartTypeSession> openService,
        CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ArgumentNullException.ThrowIfNull(openService);
        // Only the documented start types, boot (0) to disabled (4), can be requested.
        if (requested > ServiceConfigurationNativeApi.ServiceDisabled)
            throw new ArgumentOutOfRangeException(nameof(requested));
        token.ThrowIfCancellationRequested();
        var observation = new ServiceStartTypeChangeObservation();
        IServiceStartTypeSession? session = null;
        // A cancellation that happens before entry is held here. It is rethrown only after the
        // session has been disposed.
        Exception? cancelled = null;
        try
        {
            session = openService(serviceName)
                ?? throw new InvalidDataException("The service configuration session was not acquired.");
            var before = session.ReadConfiguration();
            // An incomplete or empty read ends the change before any write is attempted.
            if (before.Stage != ServiceConfigurationReadStage.Complete || before.Configuration is not { } original)
            {
                observation = Failed(observation with { Outcome = ServiceStartTypeChangeOutcome.BeforeReadFailed },
                    "ReadBefore", null, before);
            }
            else if (original != expected)
            {
                // Service type, start type and error control must all equal the expected values.
                // Any difference leaves the service unwritten.
                observation = observation with { Before = original, Outcome = ServiceStartTypeChangeOutcome.OriginalMismatch };
            }
            else if (original.StartType == requested)
            {
                // Nothing is written when the start type already equals the requested one.
                observation = observation with { Before = original, Outcome = ServiceStartTypeChangeOutcome.AlreadyRequested };
            }
            else
            {
                // This is the last point where cancellation propagates. Once SetterEntered is set,
                // the change is always read back.
                token.ThrowIfCancellationRequested();
                // From here on the outcome stays incomplete unless the write is acknowledged and
                // the readback differs from the expected scalars in the start type alone.
                observation = observation with
                {
                    Before = original,
                    SetterEntered = true,
                    Outcome = ServiceStartTypeChangeOutcome.IncompleteAfterEntry,
                };
                var write = session.ChangeStartType(requested);
                // The write result is recorded before the readback, so it survives a failed
                // readback.
                observation = observation with { NativeAcknowledged = write.Succeeded, NativeErrorCode = write.ErrorCode };
                // The readback runs even when the write failed, so After shows the state actually
                // left behind.
                var after = session.ReadConfiguration();
                observation = observation with
                {
                    After = after.Configuration,
                    CancellationAfterEntry = token.IsCancellationRequested,
                };
                if (after.Stage != ServiceConfigurationReadStage.Complete || after.Configuration is null)
                {
                    observation = Failed(observation, "ReadAfter", null, after);
                }
                else if (write.Succeeded && write.ErrorCode is null &&
                    after.Configuration == expected with { StartType = requested })
                {
                    observation = observation with { Outcome = ServiceStartTypeChangeOutcome.AppliedScalarReadback };
                }
            }
        }
        catch (OperationCanceledException exception) when (!observation.SetterEntered)
        {
            cancelled = exception;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure before entry, including one raised by the first read, is recorded under
            // the stage "Open".
            observation = Failed(observation with
            {
                Outcome = observation.SetterEntered
                    ? ServiceStartTypeChangeOutcome.IncompleteAfterEntry
                    : ServiceStartTypeChangeOutcome.BeforeReadFailed,
            }, observation.SetterEntered ? "ChangeStartType" : "Open", exception, null);
        }
        finally
        {
            // A failed Dispose is recorded as a failure, not thrown, so it cannot replace the
            // observation already built.
            try { session?.Dispose(); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                observation = Failed(observation, "Dispose", exception, null);
            }
        }

        // The only failure possible at this point comes from Dispose. If there is one, the
        // observation is returned instead of rethrowing, so that failure is not lost.
        if (cancelled is not null && observation.Failures.Count == 0)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cancelled).Throw();
        return observation;
    }

    /// <summary>
    /// Failures are appended to a new read-only array, and earlier entries are kept. A reported
    /// incomplete read has no exception, so it is named IncompleteConfigurationRead with HResult 0.
    /// </summary>
    private static ServiceStartTypeChangeObservation Failed(
        ServiceStartTypeChangeObservation observation,
        string stage,
        Exception? exception,
        ServiceConfigurationAcquisition? read) =>
        observation with
        {
            Failures = Array.AsReadOnly([
                .. observation.Failures,
                new ServiceStartTypeFailure(
                    stage,
                    exception?.GetType().Name ?? "IncompleteConfigurationRead",
                    exception?.HResult ?? 0,
                    exception is Win32Exception native ? native.NativeErrorCode : null,
                    read?.Stage,
                    read?.ErrorCode),
            ]),
        };

    /// <summary>
    /// One SCM service handle opened for configuration query and change, with its manager handle.
    /// </summary>
    private sealed class NativeServiceStartTypeSession : IServiceStartTypeSession
    {
        /// <summary>Largest QUERY_SERVICE_CONFIG buffer accepted.</summary>
        private const uint MaximumConfigurationBytes = 64 * 1024;

        private nint _manager;
        private nint _service;

        private NativeServiceStartTypeSession(nint manager, nint service)
        {
            _manager = manager;
            _service = service;
        }

        internal static IServiceStartTypeSession Open(string serviceName)
        {
            var manager = NativeMethodsAdvapi32.OpenSCManager(null, null, NativeMethodsAdvapi32.ScManagerConnect);
            if (manager == 0)
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "The Service Control Manager could not be opened.");
            var service = NativeMethodsAdvapi32.OpenService(manager, serviceName,
                NativeMethodsAdvapi32.ServiceQueryConfig | ServiceConfigurationNativeApi.ServiceChangeConfig);
            if (service == 0)
            {
                // The error is taken before CloseServiceHandle runs, because that call can
                // overwrite the last error.
                var error = Marshal.GetLastPInvokeError();
                // No session owns the manager handle yet, so it is closed here.
                NativeMethodsAdvapi32.CloseServiceHandle(manager);
                throw new Win32Exception(error, $"Service '{serviceName}' could not be opened for configuration.");
            }
            return new NativeServiceStartTypeSession(manager, service);
        }

        public ServiceConfigurationAcquisition ReadConfiguration()
        {
            ObjectDisposedException.ThrowIf(_service == 0, this);
            // The first call only sizes the buffer and must fail with "insufficient buffer".
            if (NativeMethodsAdvapi32.QueryServiceConfig(_service, 0, 0, out var needed))
                return new(ServiceConfigurationReadStage.SizeConfiguration, null, null, "The sizing query returned no size.");
            var sizing = Marshal.GetLastPInvokeError();
            if (sizing != NativeMethodsAdvapi32.ErrorInsufficientBuffer)
                return new(ServiceConfigurationReadStage.SizeConfiguration, null, sizing);
            var headerBytes = (uint)Marshal.SizeOf<NativeMethodsAdvapi32.QueryServiceConfigHeader>();
            // The size must cover the fixed header and stay within 64 KB. The upper bound also
            // keeps the int cast of needed positive.
            if (needed < headerBytes || needed > MaximumConfigurationBytes)
                return new(ServiceConfigurationReadStage.AllocateBuffer, null, null, "The reported configuration size is outside its bound.");
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!NativeMethodsAdvapi32.QueryServiceConfig(_service, buffer, needed, out _))
                    return new(ServiceConfigurationReadStage.ReadConfiguration, null, Marshal.GetLastPInvokeError());
                var header = Marshal.PtrToStructure<NativeMethodsAdvapi32.QueryServiceConfigHeader>(buffer);
                // Only the scalars are kept. This read does not look at the text pointers.
                return new(ServiceConfigurationReadStage.Complete,
                    new ServiceConfigurationScalars(header.ServiceType, header.StartType, header.ErrorControl), null);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public ServiceStartTypeWriteResult ChangeStartType(uint requested)
        {
            ObjectDisposedException.ThrowIf(_service == 0, this);
            var succeeded = ServiceConfigurationNativeApi.ChangeServiceConfig(
                _service,
                ServiceConfigurationNativeApi.ServiceNoChange,
                requested,
                ServiceConfigurationNativeApi.ServiceNoChange,
                null, null, 0, null, null, null, null);
            // The error is read directly after the call, before any other P/Invoke can replace it.
            return new ServiceStartTypeWriteResult(succeeded, succeeded ? null : Marshal.GetLastPInvokeError());
        }

        public void Dispose()
        {
            // Exchanging each handle with 0 makes Dispose idempotent. A second call finds zeros
            // and closes nothing, and the service handle is closed before its manager.
            var service = Interlocked.Exchange(ref _service, 0);
            var manager = Interlocked.Exchange(ref _manager, 0);
            if (service != 0) NativeMethodsAdvapi32.CloseServiceHandle(service);
            if (manager != 0) NativeMethodsAdvapi32.CloseServiceHandle(manager);
        }
    }
}
