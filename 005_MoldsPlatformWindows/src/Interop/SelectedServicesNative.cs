/*
 * Stage enums for service configuration and status reads, the outcome of a start-type change, and
 * the interfaces through which start types are read and changed. The owned probe object can also
 * delete its service. Sessions and probe objects are IDisposable, so handles are released by
 * disposing them. The probe port creates a probe object from a plan, and separately reads whether
 * the service that plan describes is absent.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Interop;

internal enum ServiceConfigurationReadStage
{
    OpenManager,
    OpenService,
    SizeConfiguration,
    AllocateBuffer,
    ReadConfiguration,
    ReadHeader,
    Complete
}

internal enum ServiceStatusReadStage
{
    OpenManager,
    OpenService,
    QueryStatus,
    Complete
}

/// <summary>
/// NotStarted is the zero value, so an outcome never assigned reads as not started.
/// </summary>
internal enum ServiceStartTypeChangeOutcome
{
    NotStarted,
    BeforeReadFailed,
    OriginalMismatch,
    AlreadyRequested,
    AppliedScalarReadback,
    IncompleteAfterEntry
}

internal interface IServiceStartTypeSession : IDisposable
{
    ServiceConfigurationAcquisition ReadConfiguration();
    ServiceStartTypeWriteResult ChangeStartType(uint requested);
}

internal interface IOwnedServiceStartTypeProbeObject : IDisposable
{
    ServiceBaseConfigurationAcquisition ReadConfiguration();
    ServiceStartTypeWriteResult ChangeStartType(uint requested);
    ServiceStartTypeWriteResult Delete();
}

internal interface IOwnedServiceStartTypeProbePort
{
    IOwnedServiceStartTypeProbeObject Create(OwnedServiceStartTypeProbePlan plan);
    OwnedServiceStartTypeAbsenceObservation ReadAbsence(OwnedServiceStartTypeProbePlan plan);
}
