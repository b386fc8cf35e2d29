/*
 * Port for an owned task probe: create it from a plan, open a session on it, and read whether it
 * is absent.
 */
using System.Runtime.ConstrainedExecution;

namespace Molds.Platform.Windows.Privacy;

internal interface IOwnedTaskEnabledProbePort
{
    void Create(OwnedTaskEnabledProbePlan plan);
    WindowsCompatibilityTelemetryTaskEnabledSession OpenSession(OwnedTaskEnabledProbePlan plan);
    OwnedTaskEnabledProbeAbsenceObservation ReadAbsence(OwnedTaskEnabledProbePlan plan);
}
