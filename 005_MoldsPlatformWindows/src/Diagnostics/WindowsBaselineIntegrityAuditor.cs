/*
 * Builds a read-only Windows baseline integrity report by combining a post-tweak audit, probe
 * diagnostics and a supplemental probe of three registry DWORDs plus keyboard repeat settings.
 * AuditAsync starts the two audits as tasks, then runs the supplemental probe on the calling
 * thread while they run. After both tasks finish, the mapper turns the post-tweak report and the
 * supplemental probe into engine input, and the engine assesses it. Each registry read is
 * classified as Acquired, Absent, Invalid or Unavailable instead of throwing, so one bad value
 * only lowers the status to Partial. The internal overloads take reader delegates so registry
 * access can be replaced.
 */
using Microsoft.Win32;
using Molds.Core.Recovery;
using Molds.Platform.Windows.Input;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Opens the registry only through read-only handles, and the returned report always states
/// WindowsConfigurationChangesMade as false.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsBaselineIntegrityAuditor
{
    /// <summary>
    /// These paths are relative to HKEY_LOCAL_MACHINE and are read through the 64-bit registry view
    /// in CaptureRegistryInputQueue.
    /// </summary>
    private const string MouseClassParametersPath =
        @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters";
    private const string KeyboardClassParametersPath =
        @"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters";
    private const string ControlPath = @"SYSTEM\CurrentControlSet\Control";

    /// <summary>
    /// The result is Succeeded only when all four component statuses equal "Succeeded" exactly,
    /// compared ordinally and case-sensitively. Any other value, including a differently cased one,
    /// yields Partial.
    /// </summary>
    public async ValueTask<WindowsBaselineIntegrityReport> AuditAsync(
        CancellationToken cancellationToken = default)
    {
        // Both audits are started before the synchronous supplemental probe so that the work
        // overlaps. If CaptureSupplementalProbe throws, for example on cancellation, these tasks
        // are left running and are never awaited here.
        Task<PostTweakAuditReport> postTweakTask =
            new WindowsPostTweakAuditor().AuditAsync(cancellationToken).AsTask();
        Task<WindowsProbeDiagnosticsReport> diagnosticsTask =
            new WindowsProbeDiagnosticsAuditor().AuditAsync(cancellationToken).AsTask();
        BaselineSupplementalProbe supplemental =
            CaptureSupplementalProbe(cancellationToken);

        // WhenAll surfaces a fault from either task once both are complete, so the two awaits
        // below only unwrap finished results.
        await Task.WhenAll(postTweakTask, diagnosticsTask);
        PostTweakAuditReport postTweak = await postTweakTask;
        WindowsProbeDiagnosticsReport diagnostics = await diagnosticsTask;

        // Map does not set LogicalProcessorCount, so it is filled in here with a non-destructive
        // `with` copy before assessment.
        BaselineIntegrityInput input =
            WindowsBaselineIntegrityMapper.Map(postTweak, supplemental) with
            {
                LogicalProcessorCount = Environment.ProcessorCount
            };
        BaselineIntegrityReport assessment =
            new BaselineIntegrityEngine().Assess(input);
        string status = postTweak.Status.Equals("Succeeded", StringComparison.Ordinal)
            && supplemental.Status.Equals("Succeeded", StringComparison.Ordinal)
            && diagnostics.Status.Equals("Succeeded", StringComparison.Ordinal)
            && assessment.Status.Equals("Succeeded", StringComparison.Ordinal)
                ? "Succeeded" : "Partial";

        return new WindowsBaselineIntegrityReport
        {
            Status = status,
            Assessment = assessment,
            SupplementalProbe = supplemental,
            ProbeDiagnostics = diagnostics,
            WindowsConfigurationChangesMade = false
        };
    }

    /// <summary>
    /// In production the real registry readers and KeyboardRepeatReader are passed to the overload
    /// that rejects a null repeat reader, so the keyboard repeat observation is always requested on
    /// this path.
    /// </summary>
    private static BaselineSupplementalProbe CaptureSupplementalProbe(
        CancellationToken cancellationToken) =>
        CaptureSupplementalProbe(
            CaptureRegistryInputQueue,
            CaptureSvcHostSplitThreshold,
            () => KeyboardRepeatReader.Capture(cancellationToken),
            cancellationToken);

    /// <summary>
    /// Overload that takes no repeat reader: KeyboardRepeat stays null, and the repeat observation
    /// plays no part in the Succeeded/Partial decision.
    /// </summary>
    internal static BaselineSupplementalProbe CaptureSupplementalProbe(
        Func<string, string, InputQueueRegistrySnapshot> inputQueueReader,
        Func<InputQueueRegistrySnapshot> svcHostReader) =>
        CaptureSupplementalProbeCore(
            inputQueueReader,
            svcHostReader,
            repeatReader: null,
            cancellationToken: default);

    internal static BaselineSupplementalProbe CaptureSupplementalProbe(
        Func<string, string, InputQueueRegistrySnapshot> inputQueueReader,
        Func<InputQueueRegistrySnapshot> svcHostReader,
        Func<KeyboardRepeatReadReport> repeatReader,
        CancellationToken cancellationToken = default)
    {
        // Rejecting null here keeps a missing delegate from being silently treated as "skip the
        // repeat observation", which only the two-reader overload is meant to do.
        ArgumentNullException.ThrowIfNull(repeatReader);
        return CaptureSupplementalProbeCore(
            inputQueueReader,
            svcHostReader,
            repeatReader,
            cancellationToken);
    }

    private static BaselineSupplementalProbe CaptureSupplementalProbeCore(
        Func<string, string, InputQueueRegistrySnapshot> inputQueueReader,
        Func<InputQueueRegistrySnapshot> svcHostReader,
        Func<KeyboardRepeatReadReport>? repeatReader,
        CancellationToken cancellationToken)
    {
        // The registry reads themselves cannot be cancelled, so cancellation is noticed only at
        // this check and the two later checks, which bracket the repeat read.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(inputQueueReader);
        ArgumentNullException.ThrowIfNull(svcHostReader);
        // Mouse, keyboard and split-threshold reads run in this fixed order. Each is wrapped by
        // CaptureInputQueue, so a failure in one does not stop the others.
        InputQueueAcquisition mouse = CaptureInputQueue(
            () => inputQueueReader(MouseClassParametersPath, "MouseDataQueueSize"),
            "MouseDataQueueSize");
        InputQueueAcquisition keyboard = CaptureInputQueue(
            () => inputQueueReader(KeyboardClassParametersPath, "KeyboardDataQueueSize"),
            "KeyboardDataQueueSize");
        InputQueueAcquisition split = CaptureInputQueue(
            svcHostReader,
            "SvcHostSplitThresholdInKB");
        cancellationToken.ThrowIfCancellationRequested();
        KeyboardRepeatReadReport? repeat = repeatReader?.Invoke();
        // A reader that was supplied but returned nothing is treated as a contract breach and
        // thrown, rather than being folded into a Partial status.
        if (repeatReader is not null && repeat is null)
        {
            throw new InvalidDataException(
                "The requested keyboard repeat observation is missing.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Absent counts as success because a missing value is a valid baseline. Only Invalid or
        // Unavailable reads, or a repeat report whose scalar observations are incomplete, lower
        // the status to Partial. The `repeat!` is reached only when a reader was supplied, and the
        // check above guarantees a non-null result in that case.
        return new BaselineSupplementalProbe
        {
            Status = (mouse.Status is InputQueueReadStatus.Absent or InputQueueReadStatus.Acquired)
                && (keyboard.Status is InputQueueReadStatus.Absent or InputQueueReadStatus.Acquired)
                && (split.Status is InputQueueReadStatus.Absent or InputQueueReadStatus.Acquired)
                && (repeatReader is null || repeat!.ScalarObservationsComplete)
                    ? "Succeeded" : "Partial",
            KeyboardRepeat = repeat,
            MouseDataQueueSize = mouse.Value,
            MouseDataQueueReadStatus = mouse.Status,
            MouseDataQueueValueKind = mouse.Kind,
            MouseDataQueueReadError = mouse.Error,
            KeyboardDataQueueSize = keyboard.Value,
            KeyboardDataQueueReadStatus = keyboard.Status,
            KeyboardDataQueueValueKind = keyboard.Kind,
            KeyboardDataQueueReadError = keyboard.Error,
            SvcHostSplitThresholdInKb = split.Value,
            SvcHostSplitThresholdReadStatus = split.Status,
            SvcHostSplitThresholdValueKind = split.Kind,
            SvcHostSplitThresholdReadError = split.Error
        };
    }

    /// <summary>
    /// Checks a snapshot in this order: structural completeness, missing key, enumeration
    /// integrity, presence of the name, then DWORD type. Each failed check returns a status and an
    /// error code rather than throwing.
    /// </summary>
    internal static InputQueueAcquisition CaptureInputQueue(
        Func<InputQueueRegistrySnapshot> reader,
        string valueName)
    {
        ArgumentNullException.ThrowIfNull(reader);
        try
        {
            InputQueueRegistrySnapshot snapshot = reader();
            // A null snapshot, a null name list or a blank value name is a reader or caller
            // defect. It is reported as Invalid rather than thrown, so the other probes still run.
            if (snapshot is null
                || snapshot.ValueNames is null
                || string.IsNullOrWhiteSpace(valueName))
            {
                return new InputQueueAcquisition(
                    InputQueueReadStatus.Invalid,
                    Value: null,
                    Kind: null,
                    Error: "IncompleteSnapshot");
            }
            // A missing key has to come with no names, no kind and no value. For example,
            // KeyExists false with ValueNames ["X"] is reported as InconsistentSnapshot.
            if (!snapshot.KeyExists)
            {
                if (snapshot.ValueNames.Length != 0 || snapshot.Kind is not null
                    || snapshot.Value is not null)
                {
                    return new InputQueueAcquisition(
                        InputQueueReadStatus.Invalid,
                        Value: null,
                        Kind: snapshot.Kind?.ToString(),
                        Error: "InconsistentSnapshot");
                }
                return new InputQueueAcquisition(
                    InputQueueReadStatus.Absent,
                    Value: null,
                    Kind: null,
                    Error: null);
            }
            // Names are compared case-insensitively, as Windows registry names are.
            // ["Size","size"] has a distinct count of 1 against a length of 2, so the list is
            // rejected as IncompleteEnumeration.
            if (snapshot.ValueNames.Any(static name => name is null)
                || snapshot.ValueNames.Distinct(StringComparer.OrdinalIgnoreCase).Count()
                    != snapshot.ValueNames.Length)
            {
                return new InputQueueAcquisition(
                    InputQueueReadStatus.Invalid,
                    Value: null,
                    Kind: snapshot.Kind?.ToString(),
                    Error: "IncompleteEnumeration");
            }
            // Because duplicates were rejected above, this count can only be 0 or 1.
            int matchingValues = snapshot.ValueNames.Count(name => name.Equals(
                valueName,
                StringComparison.OrdinalIgnoreCase));
            if (matchingValues == 0)
            {
                // When the name is not listed, a kind or value still being present means the
                // snapshot contradicts itself, so it is Invalid. Otherwise the value is simply
                // Absent.
                return snapshot.Kind is not null || snapshot.Value is not null
                    ? new InputQueueAcquisition(
                        InputQueueReadStatus.Invalid,
                        Value: null,
                        Kind: snapshot.Kind?.ToString(),
                        Error: "InconsistentSnapshot")
                    : new InputQueueAcquisition(
                        InputQueueReadStatus.Absent,
                        Value: null,
                        Kind: null,
                        Error: null);
            }
            // Only a DWORD kind that carries a boxed int is accepted. A QWORD, a string or a DWORD
            // kind with a mismatched payload all give ExpectedDword.
            if (snapshot.Kind != Microsoft.Win32.RegistryValueKind.DWord
                || snapshot.Value is not int raw)
            {
                return new InputQueueAcquisition(
                    InputQueueReadStatus.Invalid,
                    Value: null,
                    Kind: snapshot.Kind?.ToString(),
                    Error: "ExpectedDword");
            }
            // The signed int is reinterpreted bit for bit as uint. For example, raw -1 becomes
            // 4294967295, and unchecked keeps this from throwing in a checked build.
            return new InputQueueAcquisition(
                InputQueueReadStatus.Acquired,
                unchecked((uint)raw),
                snapshot.Kind.Value.ToString(),
                Error: null);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only I/O, access and security failures become Unavailable, with the exception type
            // name as the error. Any other exception from the reader propagates to the caller.
            return new InputQueueAcquisition(
                InputQueueReadStatus.Unavailable,
                Value: null,
                Kind: null,
                Error: exception.GetType().Name);
        }
    }

    /// <summary>
    /// Opens the 64-bit view explicitly so that a 32-bit process reads the same keys instead of
    /// redirected ones. Both handles are read-only and are disposed on return.
    /// </summary>
    private static InputQueueRegistrySnapshot CaptureRegistryInputQueue(
        string path,
        string valueName)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = root.OpenSubKey(path, writable: false);
        // A missing key becomes KeyExists false with an empty name list, which CaptureInputQueue
        // then classifies as Absent.
        if (key is null)
        {
            return new InputQueueRegistrySnapshot(
                KeyExists: false, [], Kind: null, Value: null);
        }
        string[] names = key.GetValueNames();
        // The presence check comes before GetValueKind, which throws IOException for a value that
        // does not exist. If the value disappears between these calls, that exception is reported
        // as Unavailable.
        if (!names.Contains(valueName, StringComparer.OrdinalIgnoreCase))
        {
            return new InputQueueRegistrySnapshot(
                KeyExists: true, names, Kind: null, Value: null);
        }
        RegistryValueKind kind = key.GetValueKind(valueName);
        // Environment names are left unexpanded so the stored data is returned as written. An
        // expandable string still fails the DWORD check downstream.
        object? value = key.GetValue(
            valueName,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        return new InputQueueRegistrySnapshot(
            KeyExists: true, names, kind, value);
    }

    /// <summary>
    /// The svchost threshold uses the same reader, with the Control key path, so it gets the same
    /// classification rules.
    /// </summary>
    private static InputQueueRegistrySnapshot CaptureSvcHostSplitThreshold() =>
        CaptureRegistryInputQueue(ControlPath, "SvcHostSplitThresholdInKB");
}

/// <summary>
/// ValueNames is nullable so that a malformed reader result can be represented and reported as
/// IncompleteSnapshot instead of failing.
/// </summary>
internal sealed record InputQueueRegistrySnapshot(
    bool KeyExists,
    string[]? ValueNames,
    RegistryValueKind? Kind,
    object? Value);

/// <summary>
/// Kind holds the RegistryValueKind name as text. Value is set only when Status is Acquired.
/// </summary>
internal sealed record InputQueueAcquisition(
    InputQueueReadStatus Status,
    uint? Value,
    string? Kind,
    string? Error);

public static class WindowsBaselineIntegrityMapper
{
    /// <summary>
    /// RawAuditComplete needs the audit, the supplemental probe and the kernel probe to be exactly
    /// "Succeeded", and the kernel mitigation reads to be complete. Boot settings are keyed
    /// case-insensitively, so two element names that differ only by case make ToDictionary throw
    /// ArgumentException. TDR values with case-insensitively equal names are grouped, and the first
    /// one listed is kept.
    /// </summary>
    public static BaselineIntegrityInput Map(
        PostTweakAuditReport audit,
        BaselineSupplementalProbe supplemental)
    {
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(supplemental);
        KernelMitigationProfile kernel = audit.KernelMitigations;
        // The override and mask are each turned back into a value/status pair from the four fields
        // stored on the kernel profile, so the engine receives the same shape as the supplemental
        // registry reads.
        InputQueueAcquisition featureOverride = WindowsPostTweakAuditor.ResolveKernelPolicy(
            kernel.FeatureSettingsOverride,
            kernel.FeatureSettingsOverrideReadStatus,
            kernel.FeatureSettingsOverrideValueKind,
            kernel.FeatureSettingsOverrideReadError);
        InputQueueAcquisition featureMask = WindowsPostTweakAuditor.ResolveKernelPolicy(
            kernel.FeatureSettingsOverrideMask,
            kernel.FeatureSettingsOverrideMaskReadStatus,
            kernel.FeatureSettingsOverrideMaskValueKind,
            kernel.FeatureSettingsOverrideMaskReadError);
        var exception = WindowsPostTweakAuditor.ResolveKernelException(kernel);
        var systemResponsiveness =
            WindowsPerformanceAssessmentMapper.ResolveSystemResponsivenessRead(
                audit.SchedulerAndGaming);

        return new BaselineIntegrityInput
        {
            RawAuditComplete = audit.Status.Equals("Succeeded", StringComparison.Ordinal)
                && supplemental.Status.Equals("Succeeded", StringComparison.Ordinal)
                && kernel.ProbeStatus.Equals("Succeeded", StringComparison.Ordinal)
                && WindowsPostTweakAuditor.KernelMitigationReadComplete(kernel),
            BootConfiguration = audit.BootConfiguration.TrackedExplicitSettings
                .ToDictionary(
                    static setting => setting.Element,
                    static setting => setting.Value,
                    StringComparer.OrdinalIgnoreCase),
            TdrPolicy = WindowsPerformanceAssessmentMapper.ResolveTdrPolicy(
                audit.GpuTimeoutDetection),
            TdrValues = audit.GpuTimeoutDetection.ExplicitValues
                .GroupBy(static value => value.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    static group => group.Key,
                    static group => group.First().Value,
                    StringComparer.OrdinalIgnoreCase),
            SystemResponsiveness = systemResponsiveness.Value,
            SystemResponsivenessReadStatus = systemResponsiveness.Status,
            GlobalTimerResolutionRequests =
                audit.SchedulerAndGaming.GlobalTimerResolutionRequests,
            MouseDataQueueSize = supplemental.MouseDataQueueSize,
            MouseDataQueueReadStatus = supplemental.MouseDataQueueReadStatus,
            KeyboardDataQueueSize = supplemental.KeyboardDataQueueSize,
            KeyboardDataQueueReadStatus = supplemental.KeyboardDataQueueReadStatus,
            SvcHostSplitThresholdInKb = supplemental.SvcHostSplitThresholdInKb,
            SvcHostSplitThresholdReadStatus = supplemental.SvcHostSplitThresholdReadStatus,
            FeatureSettingsOverride = featureOverride.Value,
            FeatureSettingsOverrideReadStatus = featureOverride.Status,
            FeatureSettingsOverrideMask = featureMask.Value,
            FeatureSettingsOverrideMaskReadStatus = featureMask.Status,
            DisableExceptionChainValidation = exception.Value,
            DisableExceptionChainValidationReadStatus = exception.Status
        };
    }
}
