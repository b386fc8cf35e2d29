/*
 * A disposable session captures and compare-sets a compatibility telemetry task's enabled state.
 * Beside it are restore outcomes for the task and for a component, and the service phase. Both
 * restore outcome enums have identical members, but as separate types neither can be passed where
 * the other is expected.
 */
using Microsoft.Win32;
using System.Runtime.ConstrainedExecution;
using Molds.Core.Privacy;

namespace Molds.Platform.Windows.Privacy;

internal interface ICompatibilityTelemetryTaskEnabledSession : IDisposable
{
    string? QualificationPendingReason { get; }
    CompatibilityTelemetryTaskState Capture(CancellationToken token);
    CompatibilityTelemetryTaskState CompareSet(
        CompatibilityTelemetryTaskState expected,
        bool enabled,
        Action setterEntered,
        CancellationToken token);
}

internal enum CompatibilityTelemetryTaskRestoreOutcome
{
    AlreadyOriginal,
    Restored,
    ExternalPreserved,
    MissingWriteEvidence,
}

internal enum CompatibilityTelemetryComponentRestoreOutcome
{
    AlreadyOriginal,
    Restored,
    ExternalPreserved,
    MissingWriteEvidence,
}

internal enum CompatibilityTelemetryServicePhase
{
    Startup,
    Runtime,
}
