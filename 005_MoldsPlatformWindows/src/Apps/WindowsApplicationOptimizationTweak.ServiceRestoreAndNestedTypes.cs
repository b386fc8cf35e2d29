/*
 * Checks and restores Windows service state recorded in a backup, and defines the helper types the
 * application optimization tweak uses around it. Validation and restore read each service's start
 * value and running state through the service operations and compare them with the snapshot.
 * Restore declines to write when the current state does not look like one it may overwrite, and it
 * verifies after writing. PreparedApplicationAttempt guards one capture, apply and verify cycle
 * with explicit state checks. The exception types build diagnostic strings in which untrusted
 * identifiers are cut down to a short ASCII whitelist or replaced by "unknown".
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Apps;

internal sealed partial class WindowsApplicationOptimizationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Reads the start value and then the running state, checking for cancellation around each
    /// read, and throws if either differs from the snapshot. A start value outside 0 to 4 also
    /// throws. A null start passes the range test, so it fails only when the snapshot says a value
    /// existed. For example, a snapshot with no start value and a current value of 3 throws.
    /// </summary>
    private void ValidateServiceOriginal(
        ApplicationServiceSnapshot original,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var startValue = _serviceOperations.ReadStart(original.ServiceName);
        cancellationToken.ThrowIfCancellationRequested();
        var running = _serviceOperations.ReadRunning(original.ServiceName);
        cancellationToken.ThrowIfCancellationRequested();
        if (startValue is < 0 or > 4
            || (original.StartValueExisted
                ? startValue != original.StartValue
                : startValue is not null)
            || running != original.WasRunning)
            throw new InvalidOperationException(
                "The captured service configuration or runtime changed before dispatch.");
    }

    /// <summary>
    /// Applies only when a synthetic service or registry-service transport is active. The backup
    /// must then have every collection present, no process names, and empty INI, quarantine and
    /// unreadable-task lists. Registry entries must be empty under the service-only transport, and
    /// tasks must be empty unless the task transport is synthetic too. Any breach throws
    /// InvalidDataException.
    /// </summary>
    private void ValidateServiceTransportScope(ApplicationOptimizationBackup backup)
    {
        if ((_syntheticServiceTransport || _syntheticRegistryServiceTransport)
            && (backup.Registry is null
                || backup.Services is null
                || backup.Tasks is null
                || backup.IniFiles is null
                || backup.Quarantine is null
                || backup.UnreadableTaskPaths is null
                || _definition.ProcessNames.Count != 0
                || (_syntheticServiceTransport && backup.Registry.Count != 0)
                || (!_syntheticTaskTransport && backup.Tasks.Count != 0)
                || backup.IniFiles.Count != 0
                || backup.Quarantine.Count != 0
                || backup.UnreadableTaskPaths.Count != 0))
            throw new InvalidDataException(
                "Synthetic service transport cannot acquire native resource routes.");
    }

    /// <summary>
    /// Binds the real service operations to the static overload, so tests can drive the same
    /// decision logic with their own delegates.
    /// </summary>
    private ApplicationServiceRestoreOutcome RestoreCapturedService(
        ApplicationServiceSnapshot service,
        bool compareBeforeRestore) =>
        RestoreCapturedService(
            service,
            compareBeforeRestore,
            _serviceOperations.ReadStart,
            _serviceOperations.ReadRunning,
            _serviceOperations.RestoreStart,
            _serviceOperations.RequestRuntime,
            _serviceOperations.WaitForState,
            _serviceOperations.ConfigurationMutationSupported);

    /// <summary>
    /// Returns without writing when the service already matches the snapshot or when its state must
    /// be preserved. Otherwise it writes the start value, adjusts the runtime and reports whether a
    /// readback confirms the snapshot.
    /// </summary>
    internal static ApplicationServiceRestoreOutcome RestoreCapturedService(
        ApplicationServiceSnapshot service,
        bool compareBeforeRestore,
        Func<string, int?> readStart,
        Func<string, bool> readRunning,
        Action<ApplicationServiceSnapshot> restoreStart,
        Action<string, bool> requestRuntime,
        Func<string, bool, bool> waitForState,
        bool configurationMutationSupported = true)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentException.ThrowIfNullOrWhiteSpace(service.ServiceName);
        ArgumentNullException.ThrowIfNull(readStart);
        ArgumentNullException.ThrowIfNull(readRunning);
        ArgumentNullException.ThrowIfNull(restoreStart);
        ArgumentNullException.ThrowIfNull(requestRuntime);
        ArgumentNullException.ThrowIfNull(waitForState);

        // Both values are read once, up front, and every later branch decides on these readings.
        var currentStart = readStart(service.ServiceName);
        var currentRunning = readRunning(service.ServiceName);
        // A snapshot without a start value counts as original only if the value is still absent
        // and the running state matches.
        if (service.StartValueExisted
            ? currentStart == service.StartValue && currentRunning == service.WasRunning
            : currentStart is null && currentRunning == service.WasRunning)
        {
            return ApplicationServiceRestoreOutcome.AlreadyOriginal;
        }

        // A snapshot that was disabled and stopped is never written back here, even if the current
        // state differs.
        if (service.StartValueExisted
            && service.StartValue == DisabledServiceStartValue
            && !service.WasRunning)
        {
            return ApplicationServiceRestoreOutcome.ExternalStatePreserved;
        }

        // This check comes after the already-original test, so a matching service still reports
        // AlreadyOriginal when configuration writes are unsupported.
        if (!configurationMutationSupported)
            return ApplicationServiceRestoreOutcome.ConfigurationTransportUnavailable;

        // The first clause stops the code from overwriting a start value that appeared later and
        // is not the disabled value. With compareBeforeRestore set, restore proceeds only while
        // the service reads as disabled and stopped.
        if ((!service.StartValueExisted && currentStart is not null and not DisabledServiceStartValue)
            || (compareBeforeRestore && (currentStart != DisabledServiceStartValue || currentRunning)))
        {
            return ApplicationServiceRestoreOutcome.ExternalStatePreserved;
        }

        // Writes the start value before the runtime request. It starts the service if it was
        // running. It stops it only if it is running now and was not running before, and otherwise
        // sends no request.
        restoreStart(service);
        if (service.WasRunning)
            requestRuntime(service.ServiceName, true);
        else if (currentRunning)
            requestRuntime(service.ServiceName, false);
        // waitForState is called only when the final start value matches, because &&
        // short-circuits. A mismatched start therefore reports VerificationFailed without waiting.
        var finalStart = readStart(service.ServiceName);
        return service.StartValueExisted
            ? finalStart == service.StartValue
              && waitForState(service.ServiceName, service.WasRunning)
                ? ApplicationServiceRestoreOutcome.Restored
                : ApplicationServiceRestoreOutcome.VerificationFailed
            : finalStart is null && waitForState(service.ServiceName, service.WasRunning)
                ? ApplicationServiceRestoreOutcome.Restored
                : ApplicationServiceRestoreOutcome.VerificationFailed;
    }

    /// <summary>
    /// The service runtime reader gets the native status probe, an sc.exe query whose output
    /// SelectServiceQueryObservation interprets, and Thread.Sleep as its delay.
    /// </summary>
    private static readonly ApplicationServiceRuntimeReader ServiceRuntime = new(
        WindowsServiceStatusProbe.TryGetState,
        serviceName => SelectServiceQueryObservation(RunWindowsTool(
            "sc.exe",
            ["query", serviceName])),
        Thread.Sleep);
    /// <summary>
    /// The task state reader gets both the native task reader and the compatibility reader for the
    /// enabled flag.
    /// </summary>
    private static readonly ApplicationTaskStateReader TaskState = new(
        ReadNativeTaskState,
        ReadTaskEnabledCompatibility);
    /// <summary>
    /// ExecutionAndPublication runs DetectPolicyJoinState at most once, on first access, and every
    /// thread then shares its result.
    /// </summary>
    private static readonly Lazy<ApplicationPolicyJoinState> PolicyJoinState =
        new(DetectPolicyJoinState, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Keeps values of 1 to 64 characters made only of ASCII letters, digits, '.' or '_'. For
    /// example, "Task.Run_1" is kept and "a b" becomes "unknown".
    /// </summary>
    internal static string DiagnosticIdentifier(string value)
    {
        if (value.Length is > 0 and <= 64
            && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_'))
            return value;
        return "unknown";
    }
    /// <summary>
    /// Carries the browser policy reply so that callers can append its bounded diagnostic to
    /// messages.
    /// </summary>
    private sealed class PolicyDispatchException(
        ApplicationBrowserPolicyValueUpdate reply) : IOException("Policy dispatch was incomplete.")
    {
        /// <summary>
        /// The readback and cleanup segments appear only when that stage reported a type or an
        /// HRESULT. HRESULTs print as eight hex digits, so 5 becomes "00000005", and missing ones
        /// print as "unknown".
        /// </summary>
        internal string Diagnostic =>
            $" policy[entered={reply.Entered};completed={reply.Completed};afterAcquired={reply.After is not null};error={DiagnosticName(reply.ErrorType)};HRESULT={reply.ErrorHResult?.ToString("X8") ?? "unknown"}{
                (reply.ReadbackErrorType is null && reply.ReadbackErrorHResult is null
                    ? string.Empty
                    : $";readbackError={DiagnosticName(reply.ReadbackErrorType)};readbackHRESULT={reply.ReadbackErrorHResult?.ToString("X8") ?? "unknown"}")
            }{
                (reply.CleanupErrorType is null && reply.CleanupErrorHResult is null
                    ? string.Empty
                    : $";cleanupError={DiagnosticName(reply.CleanupErrorType)};cleanupHRESULT={reply.CleanupErrorHResult?.ToString("X8") ?? "unknown"}")}]";

        /// <summary>
        /// Uses the same whitelist as DiagnosticIdentifier but allows up to 80 characters.
        /// </summary>
        internal static string DiagnosticName(string? name) =>
            name is { Length: > 0 and <= 80 }
                && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_')
                    ? name
                    : "unknown";
    }

    /// <summary>
    /// Carries the quarantine rename dispatch details and any transport failures, for callers that
    /// need to know whether acquired output was already recorded.
    /// </summary>
    private sealed class TreePhaseException(
        ApplicationQuarantineRenameDispatch dispatch,
        bool acquiredOutputRecorded,
        IReadOnlyList<ApplicationQuarantineAcquisitionFailure>? transportFailures =
            null) : IOException("Tree reply or target verification is incomplete.")
    {
        internal bool AcquiredOutputRecorded => acquiredOutputRecorded;
        internal string Diagnostic
        {
            get
            {
                // Sanitises the exception type inline, using the same 64-character whitelist rule
                // as DiagnosticIdentifier.
                var errorType = dispatch.ExceptionType is { Length: > 0 and <= 64 }
                    && dispatch.ExceptionType.All(c =>
                        char.IsAsciiLetterOrDigit(c) || c is '.' or '_')
                        ? dispatch.ExceptionType : "unknown";
                // Includes at most the first three transport failures, joined by '|'. A null list
                // yields an empty transport field.
                var failures = string.Join(
                    '|',
                    (transportFailures ?? [])
                        .Take(3)
                        .Select(f => $"{DiagnosticIdentifier(f.Stage)}:{
                            DiagnosticIdentifier(f.Kind)}:HRESULT=0x{
                                f.HResult:X8}:native={f.NativeError?.ToString() ?? "unknown"}"));
                // Any missing native result, Win32 error or HRESULT prints as "unknown" rather
                // than being left out, so the field layout stays the same.
                return
                    $" rename[entered={dispatch.NativeCallEntered};reply={
                        dispatch.NativeResult?.ToString() ?? "unknown"};nativeError={
                        dispatch.Win32Error?.ToString() ?? "unknown"};exception={errorType};HRESULT={
                        dispatch.ExceptionHResult?.ToString("X8") ?? "unknown"};buffer={
                        dispatch.BufferIntact};request={
                        dispatch.RequestBytesUnchanged};cancelled={
                        dispatch.CancellationAfterEntry};transport={failures}]";
            }
        }

        /// <summary>
        /// Calls inside this class resolve to this copy. Its property pattern also maps a null
        /// value to "unknown".
        /// </summary>
        internal static string DiagnosticIdentifier(string value) =>
            value is { Length: > 0 and <= 64 }
                && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_')
                    ? value
                    : "unknown";
    }

    /// <summary>
    /// Holds the evidence, artifacts and mutation-attempt records for one attempt. Backup, its JSON
    /// and State change only through the Try methods, which each succeed once from one expected
    /// state. The path is Capturing, Prepared, Applying, then Completed or Rejected, then Verifying
    /// and Consumed.
    /// </summary>
    internal sealed class PreparedApplicationAttempt
    {
        internal BoundResourceMutationEvidence? IniEvidence;
        internal BoundResourceMutationEvidence? RecipeEvidence;
        internal BoundResourceMutationEvidence? TreeEvidence;
        internal BackupArtifact? TreeArtifact;
        internal BackupReference? IniParent;
        internal BackupArtifact? IniArtifact;
        internal ApplicationOptimizationBackup? Backup { get; private set; }
        internal string? BackupJson { get; private set; }
        internal PreparedApplicationAttemptState State { get; private set; }
        /// <summary>
        /// The attempt sets record which indices or names were touched. Task and service names
        /// compare case-insensitively, while recipe cohort keys compare ordinally.
        /// </summary>
        internal HashSet<int> RegistryMutationAttempts { get; } = [];
        internal HashSet<int> IniMutationAttempts { get; } = [];
        internal readonly Dictionary<string, ApplicationDirectoryFileBinding> RecipeParentCohorts = new(
            StringComparer.Ordinal);
        internal Dictionary<int, string> PolicyAcquiredOutputs { get; } = [];
        internal HashSet<int> TreeMutationAttempts { get; } = [];
        internal HashSet<string> TaskMutationAttempts { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> ServiceMutationAttempts { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The backup is serialised before any field is set. If serialisation throws, the attempt
        /// stays in Capturing with no backup.
        /// </summary>
        internal bool TryPublish(ApplicationOptimizationBackup backup)
        {
            ArgumentNullException.ThrowIfNull(backup);

            if (State != PreparedApplicationAttemptState.Capturing)
                return false;

            BackupJson = JsonSerializer.Serialize(backup);
            Backup = backup;
            State = PreparedApplicationAttemptState.Prepared;
            return true;
        }

        /// <summary>
        /// Ends an attempt still capturing, so a later TryPublish fails.
        /// </summary>
        internal bool TryCancelCapture()
        {
            if (State != PreparedApplicationAttemptState.Capturing)
                return false;

            State = PreparedApplicationAttemptState.Consumed;
            return true;
        }

        /// <summary>
        /// Drops a published attempt before apply, so TryClaimApply can no longer succeed.
        /// </summary>
        internal bool TryInvalidatePrepared()
        {
            if (State != PreparedApplicationAttemptState.Prepared)
                return false;

            State = PreparedApplicationAttemptState.Consumed;
            return true;
        }

        /// <summary>
        /// On failure the out value is null despite its type, so callers must check the return
        /// value first.
        /// </summary>
        internal bool TryClaimApply(out ApplicationOptimizationBackup backup)
        {
            backup = null!;
            if (State != PreparedApplicationAttemptState.Prepared || Backup is null)
                return false;

            backup = Backup;
            State = PreparedApplicationAttemptState.Applying;
            return true;
        }

        internal bool TryCompleteApply(bool rejectedBeforeMutation)
        {
            if (State != PreparedApplicationAttemptState.Applying)
                return false;

            // An apply rejected before any mutation becomes Rejected, because there is nothing to
            // verify and recovery writes nothing; otherwise verification must follow.
            State = rejectedBeforeMutation
                ? PreparedApplicationAttemptState.Rejected
                : PreparedApplicationAttemptState.Completed;
            return true;
        }

        /// <summary>
        /// Only Completed attempts can be verified, so a Rejected attempt never reaches Verifying.
        /// </summary>
        internal bool TryClaimVerification(out ApplicationOptimizationBackup backup)
        {
            backup = null!;
            if (State != PreparedApplicationAttemptState.Completed || Backup is null)
                return false;

            backup = Backup;
            State = PreparedApplicationAttemptState.Verifying;
            return true;
        }

        /// <summary>
        /// Consumed is terminal, because no Try method accepts it.
        /// </summary>
        internal bool TryCompleteVerification()
        {
            if (State != PreparedApplicationAttemptState.Verifying)
                return false;

            State = PreparedApplicationAttemptState.Consumed;
            return true;
        }
    }

    /// <summary>
    /// Counts what still differs from the optimised state in each resource kind.
    /// </summary>
    private sealed record ApplicationOptimizationAssessment(
        int RegistryPending,
        int ServicePending,
        int TaskPending,
        int IniPending,
        int UnreadableTasks,
        int QuarantinePending,
        int ProcessesRunning,
        bool HasRelevantSurface)
    {
        /// <summary>
        /// HasRelevantSurface plays no part here. For example, counts that are all zero except
        /// ProcessesRunning = 1 give false.
        /// </summary>
        public bool IsDesired =>
            RegistryPending == 0
            && ServicePending == 0
            && TaskPending == 0
            && IniPending == 0
            && UnreadableTasks == 0
            && QuarantinePending == 0
            && ProcessesRunning == 0;
    }

    internal sealed partial record ToolResult(
        int ExitCode,
        string Output,
        string? StandardOutput = null);
}
