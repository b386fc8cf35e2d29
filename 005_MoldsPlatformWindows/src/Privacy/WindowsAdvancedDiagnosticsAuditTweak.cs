/*
 * Produces a read-only text inventory of diagnostic services, scheduled tasks and ETW autologger
 * settings, plus a SHA-256 fingerprint of that text. DetectAsync walks the surface catalog once
 * per kind. Service probes read the Services registry key, then ask sc.exe for live state and, if
 * needed, the binary path. Task probes export XML through schtasks.exe and parse it, and
 * autologger probes read a Start value under HKLM. Each probe returns a display string that
 * FormatSurface joins with the surface's disposition, and service start types are kept for the
 * closing assessment counts. The backup, apply, verify and rollback entry points all throw.
 */
using System.IO;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Apps;
using Molds.Platform.Windows.Registry;
using Microsoft.Win32;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Read-only Windows inventory for advanced diagnostics and administrative maintenance.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed partial class WindowsAdvancedDiagnosticsAuditTweak : ITweak
{
    /// <summary>
    /// Stable identifier, reused as Metadata.Id.
    /// </summary>
    public const string Id = "privacy.advanced-diagnostics-audit";
    /// <summary>
    /// One process runner per instance, shared by every sc.exe and schtasks.exe call made during
    /// detection.
    /// </summary>
    private readonly WindowsCommandRunner _commands = new();

    /// <summary>
    /// The ReadOnly reversibility declared here matches the four mutation methods below, which
    /// throw instead of acting.
    /// </summary>
    public TweakMetadata Metadata { get; } = new()
    {
        Id = Id,
        Name = "Advanced Windows diagnostics audit",
        Description = "Checks advanced Windows troubleshooting, disk-health, maintenance, and ETW diagnostic components without changing their service, task, or autologger state.",
        Classification = TweakClassification.Privacy,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.ReadOnly,
        RequiresRestart = false,
        Evidence =
        [
            "The read-only inventory retains five historical service startup references for review; these are not verified defaults for the current Windows 11 installation.",
            "Microsoft Windows Server 2016 guidance supplies reference startup types for Diagnostics Hub, Diagnostic Policy Service, and the WDI hosts. The retained Diagnostic Execution Service reference is not independently qualified here for current Windows 11 builds.",
            "Matching a retained reference does not prove service health. Missing, malformed, or unavailable startup values remain unqualified; no reference comparison authorizes a repair.",
            "Disk Diagnostic tasks, Power Efficiency Diagnostics, and WdiContextLog remain read-only until a measurable benefit, dependency test, and exact recovery contract exist."
        ]
    };

    /// <summary>
    /// Probes run one at a time in catalog order, and cancellation is checked before each surface,
    /// so a cancelled run throws instead of returning a partial report. When it completes, the
    /// result is always Applicable and carries the evidence text with its fingerprint.
    /// </summary>
    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The header line reports OS name, build number and whether the process is elevated,
        // followed by a blank line and the first section title. The final evidence is these lines
        // joined with newlines.
        List<string> lines =
        [
            $"SYSTEM · {context.System.OperatingSystem} · build {context.System.OperatingSystemVersion.Build} · {(context.System.IsElevated ? "Administrator" : "Standard user")}",
            string.Empty,
            "SERVICES"
        ];
        // Keeps each service surface paired with its result, so the assessment can compare
        // acquired start types with the documented reference after all probes finish.
        List<(AdvancedDiagnosticsSurfaceDefinition Surface, ServiceAuditResult Result)> serviceAudits = [];

        foreach (AdvancedDiagnosticsSurfaceDefinition surface in AdvancedDiagnosticsSurfaceCatalog.All
                     .Where(static item => item.Kind == AdvancedDiagnosticsSurfaceKind.Service))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The result carries both the display text and the parsed start type; only the start
            // type feeds the counts below.
            ServiceAuditResult result = await AuditServiceAsync(surface, cancellationToken);
            serviceAudits.Add((surface, result));
            lines.Add(FormatSurface(surface, result.DisplayText));
        }

        lines.Add(string.Empty);
        lines.Add("SCHEDULED TASKS");
        // Task states are displayed only and do not affect any assessment count.
        foreach (AdvancedDiagnosticsSurfaceDefinition surface in AdvancedDiagnosticsSurfaceCatalog.All.Where(static item => item.Kind == AdvancedDiagnosticsSurfaceKind.ScheduledTask))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string state = await AuditTaskAsync(surface, cancellationToken);
            lines.Add(FormatSurface(surface, state));
        }

        lines.Add(string.Empty);
        lines.Add("WDI AUTOLOGGER");
        foreach (AdvancedDiagnosticsSurfaceDefinition surface in AdvancedDiagnosticsSurfaceCatalog.All.Where(static item => item.Kind == AdvancedDiagnosticsSurfaceKind.Autologger))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Autologger probes are synchronous registry reads with no external process.
            lines.Add(FormatSurface(surface, AuditAutologger(surface)));
        }

        // Counts only services that carry a documented reference, whether or not their start value
        // could be read.
        int documentedBaselines = serviceAudits.Count(item => item.Surface.DocumentedStartType.HasValue);
        // A null StartType never equals a reference, so unreadable or absent start values cannot
        // count as matches.
        int matchingBaselines = serviceAudits.Count(item => item.Surface.DocumentedStartType.HasValue && item.Result.StartType == item.Surface.DocumentedStartType);
        int acquiredReferenceStarts = serviceAudits.Count(item => item.Surface.DocumentedStartType.HasValue && item.Result.StartType.HasValue);
        // Both counts are limited to referenced services, so this cannot go negative. Example: 5
        // references with 4 readable start values gives 1 unavailable.
        int unavailableReferenceStarts = documentedBaselines - acquiredReferenceStarts;
        // Lists services whose reference is not Disabled (4) but whose current Start is 4.
        // Services whose reference is itself Disabled are never listed here.
        string[] disabledServices = serviceAudits
            .Where(item => item.Surface.DocumentedStartType.HasValue && item.Surface.DocumentedStartType.Value != 4 && item.Result.StartType == 4)
            .Select(static item => item.Surface.DisplayName)
            .ToArray();
        // Subtracts from the presentation constant rather than from the catalog. Example:
        // SurfaceCount 9 with 5 referenced services gives observationOnly=4.
        int observationOnlyTargets = AdvancedDiagnosticsAuditPresentation.SurfaceCount - documentedBaselines;
        // Uses "none" for an empty list, so the key=value line never has an empty field.
        string disabledNameSummary = disabledServices.Length == 0 ? "none" : string.Join("|", disabledServices);

        lines.Add(string.Empty);
        // Machine-readable summary as key=value pairs on a single line.
        lines.Add(
            $"ASSESSMENT · surfaceCount={AdvancedDiagnosticsAuditPresentation.SurfaceCount} · " +
            $"documentedBaselines={documentedBaselines} · " +
            $"matchingBaselines={matchingBaselines} · " +
            $"disabledDocumentedServices={disabledServices.Length} · " +
            $"observationOnly={observationOnlyTargets} · disabledNames={disabledNameSummary} · " +
            $"acquiredReferenceStarts={acquiredReferenceStarts} · unavailableReferenceStarts={unavailableReferenceStarts}");
        // Repeats the same counts in prose and states that tasks and loggers are only observed.
        lines.Add(
            $"BOUNDARY · {documentedBaselines} retained service startup references · " +
            $"{acquiredReferenceStarts} startup values acquired · {unavailableReferenceStarts} unavailable · " +
            $"{matchingBaselines} reference matches · {disabledServices.Length} disabled reference-listed service(s) · " +
            $"{observationOnlyTargets} configured targets without a startup reference; no task/logger completion claim.");
        lines.Add("No system change was made. This audit offers no Apply, backup, or Restore operation.");

        string evidence = string.Join(Environment.NewLine, lines);
        // Hashes the UTF-8 bytes of the full evidence and encodes them as uppercase hex. Any
        // change in a live state, a path or the header line changes the fingerprint.
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(evidence)));
        return TweakDetection.Applicable(evidence, fingerprint);
    }

    /// <summary>
    /// All four mutation operations throw InvalidOperationException rather than returning a failed
    /// OperationResult.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw ReadOnlyException();
    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw ReadOnlyException();
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw ReadOnlyException();
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken) => throw ReadOnlyException();

    private async ValueTask<ServiceAuditResult> AuditServiceAsync(
        AdvancedDiagnosticsSurfaceDefinition surface,
        CancellationToken cancellationToken)
    {
        using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + surface.Path, false);
        // When the key is absent, sc.exe is not queried at all and StartType is null, so a
        // referenced service counts as unavailable.
        if (key is null)
        {
            return new ServiceAuditResult("Service Registry entry absent; live service presence not queried", null);
        }

        // A capture that fails with one of the handled exceptions yields null, which later renders
        // as "unknown" rather than "absent".
        RegistryValueSnapshot? startSnapshot = CaptureServiceValue(key, "Start");
        RegistryValueSnapshot? delaySnapshot = CaptureServiceValue(key, "DelayedAutoStart");
        // DoNotExpandEnvironmentNames keeps variables such as %SystemRoot% unexpanded, so the
        // registry text is shown as stored.
        string? imagePath = key.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            using RegistryKey? parameters = key.OpenSubKey("Parameters", false);
            // Falls back to Parameters\ServiceDll when ImagePath is missing or blank.
            imagePath = parameters?.GetValue("ServiceDll", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
        }

        // Only a well-formed DWORD from 0 to 4 becomes a start type; anything else is null.
        int? startType = ReadServiceStart(startSnapshot);
        string startLabel = DescribeServiceStart(startSnapshot);
        string baselineLabel = DescribeServiceStartupReference(startType, surface.DocumentedStartType);
        string delayedLabel = DescribeDelayedAutoStart(delaySnapshot);
        string? liveState = await QueryServiceStateAsync(surface.Path, cancellationToken);
        // A null or blank live result is replaced with the text "live state unavailable".
        liveState = DescribeServiceRuntimeState(liveState);

        if (string.IsNullOrWhiteSpace(imagePath))
        {
            // Last fallback for the binary path: parses the output of sc.exe qc.
            imagePath = await QueryServiceImagePathAsync(surface.Path, cancellationToken);
        }

        // The path is whitespace-collapsed and capped at 100 characters; a null path becomes
        // Compact's "not reported" text.
        return new ServiceAuditResult(
            $"Service Registry entry present · {startLabel} · {baselineLabel} · {delayedLabel} · {liveState} · ImagePath={Compact(imagePath, 100)}",
            startType);
    }

    /// <summary>
    /// Only IO, access, security and not-supported failures are absorbed here; any other exception
    /// from the capture propagates out of DetectAsync.
    /// </summary>
    private static RegistryValueSnapshot? CaptureServiceValue(RegistryKey key, string valueName)
    {
        try
        {
            return ExactRegistryValueStore.Capture(key, valueName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: DWORD 3 gives 3, DWORD 7 gives null, and a REG_SZ value gives null.
    /// </summary>
    internal static int? ReadServiceStart(RegistryValueSnapshot? snapshot)
        => TryReadDword(snapshot, out int value) && value is >= 0 and <= 4 ? value : null;

    /// <summary>
    /// Three outcomes: a valid start type with its label, an acquired absence, or unknown for
    /// unreadable or out-of-range data.
    /// </summary>
    internal static string DescribeServiceStart(RegistryValueSnapshot? snapshot)
    {
        int? startType = ReadServiceStart(snapshot);
        if (startType is not null)
        {
            return $"Start={startType.Value} ({FormatServiceStart(startType.Value)})";
        }

        return IsAcquiredAbsence(snapshot) ? "Start=absent" : "Start=unknown";
    }

    internal static string DescribeServiceStartupReference(int? start, int? reference)
    {
        // The reference is checked first, so with no usable reference the current value is never
        // compared.
        if (reference is not { } expected || expected is < 0 or > 4)
        {
            return "no startup reference asserted";
        }

        if (start is not { } actual || actual is < 0 or > 4)
        {
            return "startup reference comparison unavailable";
        }

        // Example: start 3 with reference 2 gives "retained startup reference=Automatic (differs;
        // current Windows default not verified)".
        return $"retained startup reference={FormatServiceStart(expected)} " +
            $"({(start == reference ? "match; current Windows default not verified" : "differs; current Windows default not verified")})";
    }

    internal static string DescribeDelayedAutoStart(RegistryValueSnapshot? snapshot)
    {
        if (!TryReadDword(snapshot, out int value))
        {
            return IsAcquiredAbsence(snapshot) ? "DelayedAutoStart=absent" : "DelayedAutoStart=unknown";
        }

        // Prints the raw DWORD as unsigned hex; for example -1 shows as 0xFFFFFFFF. No meaning is
        // assigned to the value.
        return $"DelayedAutoStart DWORD=0x{(uint)value:X8} (effective delay not verified)";
    }

    /// <summary>
    /// True only when a snapshot was acquired and recorded the value as missing. A null snapshot
    /// means acquisition failed and is not treated as absence.
    /// </summary>
    private static bool IsAcquiredAbsence(RegistryValueSnapshot? snapshot)
        => snapshot is { Existed: false, Kind: null, Value: null };

    private static bool TryReadDword(RegistryValueSnapshot? snapshot, out int value)
    {
        // Accepts only an existing DWord value whose snapshot fills the DWord field and no other
        // representation.
        if (snapshot is { Existed: true, Kind: RegistryValueKind.DWord, Value: { StringValue: null, DWordValue: { } dword, QWordValue: null, MultiStringValue: null, BinaryBase64: null } })
        {
            value = dword;
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Tries queryex first, then query, and returns the first result that passes strict validation;
    /// null if neither does or sc.exe is missing.
    /// </summary>
    private async ValueTask<string?> QueryServiceStateAsync(string serviceName, CancellationToken cancellationToken)
    {
        // Resolves sc.exe from the system directory rather than from PATH.
        string scPath = Path.Combine(Environment.SystemDirectory, "sc.exe");
        if (!File.Exists(scPath))
        {
            return null;
        }

        foreach (string verb in new[] { "queryex", "query" })
        {
            WindowsCommandResult result = await _commands.RunAsync(scPath, [verb, serviceName], cancellationToken);
            string? state = DescribeServiceQueryResult(serviceName, result);
            if (state is not null)
            {
                return state;
            }
        }

        return null;
    }

    internal static string DescribeServiceRuntimeState(string? acquiredState)
        => string.IsNullOrWhiteSpace(acquiredState) ? "live state unavailable" : acquiredState;

    internal static string? DescribeServiceQueryResult(string serviceName, WindowsCommandResult result)
    {
        // Blank service names and a null result throw instead of returning null.
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ArgumentNullException.ThrowIfNull(result);

        // Rejects a non-zero exit code, empty output, or any error text. A null StandardError is
        // also rejected.
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput) || result.StandardError is null || !string.IsNullOrWhiteSpace(result.StandardError))
        {
            return null;
        }

        // Label-only and full-line patterns are counted separately. A label line with a malformed
        // value counts 1 label but 0 values and is rejected, and output listing two services is
        // rejected as well.
        MatchCollection serviceNameLabels = ServiceNameLabelRegex().Matches(result.StandardOutput);
        MatchCollection serviceNames = ServiceNameRegex().Matches(result.StandardOutput);
        MatchCollection stateLabels = ServiceStateLabelRegex().Matches(result.StandardOutput);
        MatchCollection states = ServiceStateRegex().Matches(result.StandardOutput);
        // The reported name must equal the requested one, ignoring case and surrounding spaces,
        // and the numeric state must be 1–7. Example: "STATE : 4 RUNNING" yields 4, which formats
        // as "Running".
        if (serviceNameLabels.Count != 1 ||
            serviceNames.Count != 1 ||
            stateLabels.Count != 1 ||
            states.Count != 1 ||
            !string.Equals(serviceNames[0].Groups["name"].Value.Trim(), serviceName, StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(
                states[0].Groups["state"].Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int state) ||
            state is < 1 or > 7)
        {
            return null;
        }

        return FormatServiceState(state);
    }

    /// <summary>
    /// Unlike the state query, the exit code is not checked here, and error text is scanned
    /// together with standard output.
    /// </summary>
    private async ValueTask<string?> QueryServiceImagePathAsync(string serviceName, CancellationToken cancellationToken)
    {
        string scPath = Path.Combine(Environment.SystemDirectory, "sc.exe");
        if (!File.Exists(scPath))
        {
            return null;
        }

        WindowsCommandResult result = await _commands.RunAsync(scPath, ["qc", serviceName], cancellationToken);
        string output = result.StandardOutput + Environment.NewLine + result.StandardError;
        // Returns the text after the first colon on the first line whose label matches either
        // accepted form. The && pair binds before ||, so the alternative form must contain both
        // words.
        foreach (string line in output.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            // Lines with no colon, or with a colon in the first position, are skipped.
            int separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            string label = line[..separator].Trim();
            if (label.Equals("BINARY_PATH_NAME", StringComparison.OrdinalIgnoreCase) ||
                label.Contains("CAMINHO", StringComparison.OrdinalIgnoreCase) &&
                label.Contains("BIN", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first colon separates label from value, so a drive colon stays in the
                // path. Example: "BINARY_PATH_NAME : C:\Windows\system32\svchost.exe -k x" returns
                // "C:\Windows\system32\svchost.exe -k x".
                return line[(separator + 1)..].Trim();
            }
        }

        return null;
    }

    private async ValueTask<string> AuditTaskAsync(
        AdvancedDiagnosticsSurfaceDefinition surface,
        CancellationToken cancellationToken)
    {
        // Resolves schtasks.exe from the system directory; when the file is missing, the surface
        // gets a fixed unavailable message.
        string schtasksPath = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
        if (!File.Exists(schtasksPath))
        {
            return "Audit unavailable (schtasks.exe missing)";
        }

        // Exports the task definition as XML for the catalog path; nothing is changed.
        WindowsCommandResult result = await _commands.RunAsync(
            schtasksPath,
            ["/Query", "/TN", surface.Path, "/XML"],
            cancellationToken);
        return DescribeTaskQueryResult(result);
    }

    /// <summary>
    /// Checks run in a fixed order: exit code, then empty output, then error text. Only output that
    /// passes all three is parsed.
    /// </summary>
    internal static string DescribeTaskQueryResult(WindowsCommandResult result)
    {
        if (result.ExitCode != 0)
        {
            return $"Audit unavailable (task query exit code {result.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
        }

        if (string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return "Audit unavailable (task query returned no XML)";
        }

        if (!string.IsNullOrWhiteSpace(result.StandardError))
        {
            return "Audit unavailable (task query reported an error)";
        }

        return DescribeTaskXml(result.StandardOutput);
    }

    /// <summary>
    /// The reader prohibits DTDs and has no resolver. Parse failures become a message naming the
    /// exception type instead of propagating.
    /// </summary>
    internal static string DescribeTaskXml(string xml)
    {
        try
        {
            using StringReader textReader = new(xml);
            using XmlReader reader = XmlReader.Create(textReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            return DescribeTaskXml(XDocument.Load(reader));
        }
        catch (Exception exception) when (exception is System.Xml.XmlException or InvalidOperationException)
        {
            return $"Audit unavailable · XML parse failed ({exception.GetType().Name})";
        }
    }

    private static string DescribeTaskXml(XDocument document)
    {
        // Rejects any DOCTYPE, and any root other than Task in the task scheduler namespace.
        if (document.DocumentType is not null ||
            document.Root?.Name != XName.Get("Task", "http://schemas.microsoft.com/windows/2004/02/mit/task"))
        {
            return "Audit unavailable (task XML identity not recognized)";
        }

        // Enabled is tri-state: null from the shared parser becomes "Enabled state unknown".
        string state = ApplicationTaskXmlStateParser.ParseEnabled(document) switch
        {
            true => "Enabled",
            false => "Disabled",
            null => "Enabled state unknown"
        };
        // Uses the first Triggers element anywhere in the document and lists its child element
        // names once each, ignoring case. Example: two TimeTrigger and one BootTrigger give
        // "TimeTrigger | BootTrigger".
        string[] triggers = document.Descendants()
            .FirstOrDefault(static element => element.Name.LocalName.Equals("Triggers", StringComparison.OrdinalIgnoreCase))
            ?.Elements()
            .Select(static element => element.Name.LocalName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? [];
        // Actions are formatted one by one; blank results are dropped, and duplicates are removed
        // ignoring case.
        string[] actions = document.Descendants()
            .FirstOrDefault(static element => element.Name.LocalName.Equals("Actions", StringComparison.OrdinalIgnoreCase))
            ?.Elements()
            .Select(FormatTaskAction)
            .Where(static action => !string.IsNullOrWhiteSpace(action))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? [];

        // Triggers are capped at 80 characters and actions at 110, each with a fallback text when
        // empty.
        string triggerSummary = triggers.Length == 0 ? "No explicit XML trigger" : Compact(string.Join(" | ", triggers), 80);
        string actionSummary = actions.Length == 0 ? "No readable XML action" : Compact(string.Join(" | ", actions), 110);
        return $"Present · {state} · {triggerSummary} · {actionSummary}";
    }

    private static string FormatTaskAction(XElement action)
    {
        if (action.Name.LocalName.Equals("Exec", StringComparison.OrdinalIgnoreCase))
        {
            string? command = action.Elements().FirstOrDefault(static element => element.Name.LocalName.Equals("Command", StringComparison.OrdinalIgnoreCase))?.Value;
            string? arguments = action.Elements().FirstOrDefault(static element => element.Name.LocalName.Equals("Arguments", StringComparison.OrdinalIgnoreCase))?.Value;
            // Example: Command "x.exe" with Arguments "/a" gives "x.exe /a". With no arguments the
            // command alone is used, or "Exec" if that is missing too.
            return string.IsNullOrWhiteSpace(arguments) ? command ?? "Exec" : (command + " " + arguments).Trim();
        }

        if (action.Name.LocalName.Equals("ComHandler", StringComparison.OrdinalIgnoreCase))
        {
            string? classId = action.Elements().FirstOrDefault(static element => element.Name.LocalName.Equals("ClassId", StringComparison.OrdinalIgnoreCase))?.Value;
            return string.IsNullOrWhiteSpace(classId) ? "COM handler" : "COM handler " + classId;
        }

        // Any other action kind is reported only by its element name.
        return action.Name.LocalName;
    }

    private static string AuditAutologger(AdvancedDiagnosticsSurfaceDefinition surface)
    {
        return ReadAutologgerObservation(() =>
        {
            // Strips a leading "HKLM\" (5 characters) because the key is opened under
            // LocalMachine; other paths are used as given.
            string subKey = surface.Path.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase)
                ? surface.Path[5..]
                : surface.Path;
            using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, false);
            // A missing key reports not present and skips the value capture.
            return key is null
                ? (false, null)
                : (true, ExactRegistryValueStore.Capture(key, surface.ValueName ?? string.Empty));
        });
    }

    /// <summary>
    /// Maps the capture outcome to text. The four handled exception types, thrown while opening the
    /// key or capturing the value, become an unavailable line; other exceptions propagate.
    /// </summary>
    internal static string ReadAutologgerObservation(Func<(bool Present, RegistryValueSnapshot? Start)> capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        try
        {
            (bool present, RegistryValueSnapshot? start) = capture();
            return present
                ? DescribeAutologgerStart(start)
                : "Absent (key not present) · observation only";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException)
        {
            return $"AutoLogger acquisition unavailable ({exception.GetType().Name}) · observation only";
        }
    }

    /// <summary>
    /// Example: DWORD 1 gives "Start=0x00000001 (1) · configured to start at next boot". Values
    /// other than 0 and 1 are marked unqualified.
    /// </summary>
    internal static string DescribeAutologgerStart(RegistryValueSnapshot? start)
    {
        if (IsAcquiredAbsence(start))
        {
            return "Present · Start value absent · observation only";
        }

        // A non-DWORD or malformed snapshot, including a null one from a failed capture, is
        // reported as unknown representation.
        if (!TryReadDword(start, out int value))
        {
            return "Present · Start representation unknown · observation only";
        }

        string meaning = value switch
        {
            0 => "configured not to start at next boot",
            1 => "configured to start at next boot",
            _ => "configuration meaning unqualified"
        };
        return $"Present · DWord · Start=0x{(uint)value:X8} ({value.ToString(CultureInfo.InvariantCulture)}) · {meaning} · active session not queried · observation only";
    }

    /// <summary>
    /// Each line is a bullet with the name, the probe text and the disposition label, separated by
    /// middle dots.
    /// </summary>
    private static string FormatSurface(AdvancedDiagnosticsSurfaceDefinition surface, string detectedState)
        => $"• {surface.DisplayName}: {detectedState} · {FormatDisposition(surface.Disposition)}";

    /// <summary>
    /// Unlisted disposition values fall back to the enum name.
    /// </summary>
    private static string FormatDisposition(AdvancedDiagnosticsSurfaceDisposition disposition) => disposition switch
    {
        AdvancedDiagnosticsSurfaceDisposition.ProtectedTroubleshooting => "protected troubleshooting dependency",
        AdvancedDiagnosticsSurfaceDisposition.DeveloperToolDependency => "developer/ETW dependency review",
        AdvancedDiagnosticsSurfaceDisposition.StorageHealthProtection => "storage-health state preserved; observed only",
        AdvancedDiagnosticsSurfaceDisposition.MaintenanceDiagnostic => "maintenance state preserved; observed only",
        AdvancedDiagnosticsSurfaceDisposition.AdvancedReview => "advanced review; no default mutation",
        _ => disposition.ToString()
    };

    /// <summary>
    /// Labels for start values 0–4; ReadServiceStart already limits callers to that range.
    /// </summary>
    private static string FormatServiceStart(int value) => value switch
    {
        0 => "Boot",
        1 => "System",
        2 => "Automatic",
        3 => "Manual",
        4 => "Disabled",
        _ => "Unknown"
    };

    /// <summary>
    /// Labels for the sc.exe state codes; the validator only passes 1–7.
    /// </summary>
    private static string FormatServiceState(int value) => value switch
    {
        1 => "Stopped",
        2 => "Start pending",
        3 => "Stop pending",
        4 => "Running",
        5 => "Continue pending",
        6 => "Pause pending",
        7 => "Paused",
        _ => $"State={value}"
    };

    /// <summary>
    /// Blank input becomes a fixed "not reported" text. Otherwise whitespace is collapsed and the
    /// result is truncated so its total length never exceeds the limit.
    /// </summary>
    private static string Compact(string value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "not reported by Registry or Service Control Manager";
        }

        // A null separator splits on any whitespace, so runs of spaces, tabs or newlines become
        // single spaces.
        string compacted = string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Example: 120 characters with a limit of 100 gives the first 99 characters plus "…", 100
        // in total.
        return compacted.Length <= maximumLength
            ? compacted
            : compacted[..(maximumLength - 1)] + "…";
    }

    /// <summary>
    /// Shared exception for the four mutation entry points.
    /// </summary>
    private static InvalidOperationException ReadOnlyException()
        => new("The Advanced Windows diagnostics audit is read-only and cannot create, apply, verify, or restore a mutation.");

    /// <summary>
    /// Label-only pattern, used to count label lines even when their value does not parse.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*(?:SERVICE_NAME|NOME_DO_SERVIÇO|NOME_DO_SERVICO)[ \t]*:", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ServiceNameLabelRegex();

    /// <summary>
    /// Captures the rest of the line as the name; Multiline anchors make each output line a
    /// separate candidate.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*(?:SERVICE_NAME|NOME_DO_SERVIÇO|NOME_DO_SERVICO)[ \t]*:[ \t]*(?<name>[^\r\n]+)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ServiceNameRegex();

    /// <summary>
    /// Label-only pattern for the state line, with two accepted spellings.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*(?:STATE|ESTADO)[ \t]*:", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ServiceStateLabelRegex();

    /// <summary>
    /// Requires digits, then whitespace, then a non-blank word on the same line, so a bare number
    /// without a state name does not match.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*(?:STATE|ESTADO)[ \t]*:[ \t]*(?<state>\d+)[ \t]+[^\s\r\n][^\r\n]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ServiceStateRegex();

    /// <summary>
    /// Display text plus the validated start type, which is null when unreadable.
    /// </summary>
    private sealed record ServiceAuditResult(string DisplayText, int? StartType);
}
