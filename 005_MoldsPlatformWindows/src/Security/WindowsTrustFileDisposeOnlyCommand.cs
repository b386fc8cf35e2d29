/*
 * Immutable records hold diagnostics for one file-open attempt: the outcome, the stage and error
 * that failed, cleanup state, timestamps, and a list of final-path steps.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Security;

/// <summary>
/// Each step records the buffer capacity tried and the native result, Win32 error or exception type
/// name it produced.
/// </summary>
internal sealed record WindowsTrustFinalPathStep(
    uint Capacity,
    uint? NativeResult,
    int? Win32Error,
    string? ExceptionType,
    bool BufferIntact);

internal sealed record WindowsTrustFileOpenReport(
    uint? ObservedDriveType,
    bool OpenAttempted,
    int? OpenWin32Error,
    string? FailureStage,
    string? ValidationError,
    string? ExceptionType,
    bool CancellationObserved,
    bool NominalPathMatched,
    WindowsTrustFileInformationRead? InitialInformation,
    IReadOnlyList<WindowsTrustFinalPathStep> PathSteps,
    bool DisposeRequested,
    string? CleanupExceptionType,
    long StartedTimestamp,
    long EndedTimestamp);
