/*
 * Reads and changes the Receive Side Scaling state of physical network adapters by running Windows
 * PowerShell scripts. CaptureAsync runs a fixed query script, checks the exit code and error
 * output, and passes the JSON through ParseSnapshot. That method rejects duplicate fields,
 * requires a completion flag and validates adapter identities. The compare-and-set methods build a
 * script that re-reads one adapter by GUID and confirms its name, description, status and current
 * RSS flag still equal the expected record. Only after those checks does it call Enable- or
 * Disable-NetAdapterRss.
 */
using System.Runtime.Versioning;
using System.Text;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Networking;

/// <summary>
/// Enabled is required in JSON, so a missing value fails deserialization instead of silently
/// becoming false.
/// </summary>
internal sealed record ReceiveSideScalingAdapter(
    Guid InterfaceGuid,
    string Name,
    string InterfaceDescription,
    string Status,
    [property: System.Text.Json.Serialization.JsonRequired] bool Enabled);

internal sealed record ReceiveSideScalingSnapshot(IReadOnlyList<ReceiveSideScalingAdapter> Adapters);

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class ReceiveSideScalingStore
{
    /// <summary>
    /// Web defaults read the script's camelCase keys, and case-insensitive matching is why
    /// ValidateUniqueFields compares names ignoring case.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Keeps only adapters whose HardwareInterface is a true boolean and throws on any missing or
    /// blank field. For each adapter it requires exactly one RSS row whose Name and
    /// InterfaceDescription match case-sensitively. It emits compact UTF-8 JSON with complete set
    /// to true.
    /// </summary>
    private const string CaptureScript = @"$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$WarningPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)

$adapters = @(Get-NetAdapter -ErrorAction Stop | Where-Object {
    $physical = $_.PSObject.Properties['HardwareInterface']
    if ($null -eq $physical -or $physical.Value -isnot [bool]) {
        throw 'Adapter physical-interface state was not acquired.'
    }
    $physical.Value
} | ForEach-Object {
    $adapter = $_
    foreach ($field in @('Name', 'InterfaceDescription', 'Status')) {
        $property = $adapter.PSObject.Properties[$field]
        if ($null -eq $property -or $property.Value -isnot [string] -or
            [string]::IsNullOrWhiteSpace($property.Value)) {
            throw 'Adapter textual identity/material was not acquired.'
        }
    }
    $identity = $adapter.PSObject.Properties['InterfaceGuid']
    if ($null -eq $identity -or ($identity.Value -isnot [guid] -and $identity.Value -isnot [string])) {
        throw 'Adapter GUID representation was not acquired.'
    }
    $interfaceGuid = [guid]$identity.Value
    if ($interfaceGuid -eq [guid]::Empty) { throw 'Adapter GUID was empty.' }
    $literalRssName = [System.Management.Automation.WildcardPattern]::Escape([string]$adapter.Name)
    $rss = @(Get-NetAdapterRss -Name $literalRssName -ErrorAction Stop)
    if ($rss.Count -ne 1) {
        throw 'RSS support/state could not be acquired unambiguously.'
    }
    foreach ($field in @('Name', 'InterfaceDescription')) {
        $property = $rss[0].PSObject.Properties[$field]
        if ($null -eq $property -or $property.Value -isnot [string] -or
            [string]::IsNullOrWhiteSpace($property.Value) -or $property.Value -cne $adapter.$field) {
            throw 'RSS result identity differs from the selected adapter.'
        }
    }
    $enabled = $rss[0].PSObject.Properties['Enabled']
    if ($null -eq $enabled -or $enabled.Value -isnot [bool]) {
        throw 'RSS boolean state was not acquired.'
    }
    [pscustomobject]@{
        interfaceGuid = $interfaceGuid
        name = [string]$adapter.Name
        interfaceDescription = [string]$adapter.InterfaceDescription
        status = [string]$adapter.Status
        enabled = $enabled.Value
    }
})

[pscustomobject]@{ complete = $true; adapters = $adapters } |
    ConvertTo-Json -Depth 3 -Compress";

    /// <summary>
    /// When set, this replaces the PowerShell process for CaptureAsync only; the compare-and-set
    /// methods always launch PowerShell.
    /// </summary>
    private readonly Func<string, CancellationToken, ValueTask<WindowsCommandResult>>? _captureCommand;
    private readonly WindowsCommandRunner _commands = new();

    internal ReceiveSideScalingStore()
    {
    }

    internal ReceiveSideScalingStore(
        Func<string, CancellationToken, ValueTask<WindowsCommandResult>> captureCommand)
    {
        _captureCommand = captureCommand ??
            throw new ArgumentNullException(nameof(captureCommand));
    }

    public async ValueTask<ReceiveSideScalingSnapshot> CaptureAsync(CancellationToken cancellationToken)
    {
        // Either path receives the same CaptureScript text.
        var result = _captureCommand is null
            ? await RunPowerShellAsync(CaptureScript, cancellationToken)
            : await _captureCommand(CaptureScript, cancellationToken);
        // Any text on standard error counts as failure even when the exit code is 0.
        if (result.ExitCode != 0 || !string.IsNullOrWhiteSpace(result.StandardError))
        {
            throw new InvalidOperationException($"The RSS query failed with exit code {result.ExitCode}.");
        }
        return ParseSnapshot(result.StandardOutput);
    }

    internal static ReceiveSideScalingSnapshot ParseSnapshot(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("The RSS adapter response is empty.");
        }
        // The JSON is parsed into a document first so duplicate fields can be checked before
        // binding to records.
        using var document = System.Text.Json.JsonDocument.Parse(json);
        ValidateUniqueFields(document.RootElement);
        var envelope = System.Text.Json.JsonSerializer.Deserialize<RssEnvelope>(
            document.RootElement,
            JsonOptions) ?? throw new InvalidDataException("Windows returned an unrecognized RSS response.");
        // Complete is nullable, so a missing flag and an explicit false both fail here.
        if (envelope.Complete != true || envelope.Adapters is null)
        {
            throw new InvalidDataException("The RSS adapter enumeration is incomplete.");
        }
        var snapshot = new ReceiveSideScalingSnapshot(envelope.Adapters.ToArray());
        ValidateSnapshot(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Walks objects and arrays recursively. Because binding ignores case, keys such as "name" and
    /// "Name" in one object would be ambiguous, so any case-insensitive repeat throws.
    /// </summary>
    private static void ValidateUniqueFields(System.Text.Json.JsonElement element)
    {
        if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InvalidDataException("The RSS response has ambiguous duplicate fields.");
                }
                ValidateUniqueFields(property.Value);
            }
            return;
        }
        if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                ValidateUniqueFields(child);
            }
        }
    }

    /// <summary>
    /// Rejects a null list, null entries, an empty GUID, blank text fields, repeated GUIDs, or
    /// names that repeat ignoring case. An empty list passes only when allowEmpty is true.
    /// </summary>
    internal static void ValidateSnapshot(ReceiveSideScalingSnapshot snapshot, bool allowEmpty = false)
    {
        if (snapshot.Adapters is null ||
            (!allowEmpty && snapshot.Adapters.Count == 0) ||
            snapshot.Adapters.Any(adapter => adapter is null ||
                adapter.InterfaceGuid == Guid.Empty ||
                string.IsNullOrWhiteSpace(adapter.Name) ||
                string.IsNullOrWhiteSpace(adapter.InterfaceDescription) ||
                string.IsNullOrWhiteSpace(adapter.Status)) ||
            snapshot.Adapters.Select(adapter => adapter.InterfaceGuid).Distinct().Count() != snapshot.Adapters.Count ||
            snapshot.Adapters.Select(adapter => adapter.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != snapshot.Adapters.Count)
        {
            throw new InvalidDataException("The RSS snapshot is empty, invalid or has duplicate identities.");
        }
    }

    /// <summary>
    /// Throws only on a nonzero exit code; standard error is not inspected here.
    /// </summary>
    public async ValueTask CompareAndSetAsync(
        ReceiveSideScalingAdapter expected,
        ReceiveSideScalingAdapter desired,
        CancellationToken cancellationToken)
    {
        var result = await RunPowerShellAsync(BuildCompareAndSetScript(expected, desired), cancellationToken);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"The RSS compare/write failed with exit code {result.ExitCode}.");
        }
    }

    /// <summary>
    /// The attempt's no-entry failure, when it returns one, is thrown before the generic exit-code
    /// and stderr check.
    /// </summary>
    internal async ValueTask CompareAndSetWithAttemptAsync(
        ReceiveSideScalingAdapter expected,
        ReceiveSideScalingAdapter desired,
        NetworkCompareWriteAttempt attempt,
        CancellationToken cancellationToken)
    {
        var result = await RunPowerShellAsync(BuildAttemptScript(expected, desired, attempt), cancellationToken)
            .ConfigureAwait(false);
        var noEntry = attempt.ReadNoEntryFailure(result);
        if (noEntry is not null) throw noEntry;
        if (result.ExitCode != 0 || !string.IsNullOrWhiteSpace(result.StandardError))
        {
            throw new InvalidOperationException($"The RSS compare/write failed with exit code {result.ExitCode}.");
        }
    }

    private static string BuildCompareAndSetScript(ReceiveSideScalingAdapter expected, ReceiveSideScalingAdapter desired) =>
        BuildCoreScript(expected, desired, null);

    /// <summary>
    /// The attempt must match this exact expected/desired pair before its guard text is used.
    /// </summary>
    internal static string BuildAttemptScript(ReceiveSideScalingAdapter expected,
        ReceiveSideScalingAdapter desired, NetworkCompareWriteAttempt attempt)
    {
        if (!attempt.MatchesRss(expected, desired))
        {
            throw new InvalidDataException("The RSS invocation does not match its selected comparison.");
        }
        return BuildCoreScript(expected, desired, attempt);
    }

    private static string BuildCoreScript(
        ReceiveSideScalingAdapter expected,
        ReceiveSideScalingAdapter desired,
        NetworkCompareWriteAttempt? attempt)
    {
        // Each record is validated as a one-adapter snapshot, so empty GUIDs or blank names never
        // reach the script.
        ValidateSnapshot(new ReceiveSideScalingSnapshot(new[] { expected }));
        ValidateSnapshot(new ReceiveSideScalingSnapshot(new[] { desired }));
        // Record equality compares every member, so only Enabled may differ. A change to Name,
        // Status or the GUID throws.
        if (expected with { Enabled = desired.Enabled } != desired)
        {
            throw new InvalidDataException("An RSS write cannot retarget the saved adapter identity.");
        }
        // Any GuardScript text from the attempt is placed ahead of the generated body.
        var builder = new StringBuilder(attempt?.GuardScript ?? string.Empty);
        builder.Append("$ErrorActionPreference = 'Stop'\r\n")
            .Append("$ProgressPreference = 'SilentlyContinue'\r\n")
            .Append("$WarningPreference = 'SilentlyContinue'\r\n");
        var expectedGuid = expected.InterfaceGuid.ToString("D");
        // -as [guid] yields null for an unconvertible value, so such rows just fail to match
        // instead of throwing.
        builder.Append("$rows = @(Get-NetAdapter -ErrorAction Stop | Where-Object { ($_.InterfaceGuid -as [guid]) -eq [guid]'")
            .Append(expectedGuid)
            .AppendLine("' })");
        builder.AppendLine("if ($rows.Count -ne 1) { " + Guard("The RSS adapter is absent or ambiguous.", attempt) + " }");
        builder.AppendLine("$adapter = $rows[0]");
        builder.AppendLine($$"""
            $physical = $adapter.PSObject.Properties['HardwareInterface']
            if ($null -eq $physical -or $physical.Value -isnot [bool] -or -not $physical.Value) {
                {{Guard("RSS physical-interface state changed or was not acquired.", attempt)}}
            }
            foreach ($field in @('Name', 'InterfaceDescription', 'Status')) {
                $property = $adapter.PSObject.Properties[$field]
                if ($null -eq $property -or $property.Value -isnot [string] -or
                    [string]::IsNullOrWhiteSpace($property.Value)) {
                    {{Guard("RSS adapter textual identity/state was not acquired.", attempt)}}
                }
            }
            $identity = $adapter.PSObject.Properties['InterfaceGuid']
            if ($null -eq $identity -or ($identity.Value -isnot [guid] -and $identity.Value -isnot [string])) {
                {{Guard("RSS adapter GUID representation was not acquired.", attempt)}}
            }
            $interfaceGuid = [guid]$identity.Value
            if ($interfaceGuid -eq [guid]::Empty) { {{Guard("RSS adapter GUID was empty.", attempt)}} }
            """);
        // These -ne comparisons against the saved name, description and status ignore case,
        // whereas the RSS row checks below use case-sensitive -cne.
        builder.Append("if ($interfaceGuid -ne [guid]'").Append(expectedGuid).Append("'")
            .Append(" -or $adapter.Name -ne ").Append(Quote(expected.Name))
            .Append(" -or [string]$adapter.InterfaceDescription -ne ").Append(Quote(expected.InterfaceDescription))
            .Append(" -or [string]$adapter.Status -ne ").Append(Quote(expected.Status))
            .AppendLine(") { " + Guard("RSS adapter identity/state changed.", attempt) + " }");
        // Get-NetAdapterRss -Name treats its argument as a wildcard pattern, so characters like [
        // or * in a name are escaped to match literally.
        builder.AppendLine("$literalRssName = [System.Management.Automation.WildcardPattern]::Escape([string]$adapter.Name)");
        builder.AppendLine("$rss = @(Get-NetAdapterRss -Name $literalRssName -ErrorAction Stop)");
        builder.AppendLine("if ($rss.Count -ne 1) { " + Guard("RSS state changed before the write.", attempt) + " }");
        builder.AppendLine($$"""
            foreach ($field in @('Name', 'InterfaceDescription')) {
                $property = $rss[0].PSObject.Properties[$field]
                if ($null -eq $property -or $property.Value -isnot [string] -or
                    [string]::IsNullOrWhiteSpace($property.Value) -or $property.Value -cne $adapter.$field) {
                    {{Guard("RSS result identity differs from the selected adapter.", attempt)}}
                }
            }
            """);
        builder.AppendLine("$enabled = $rss[0].PSObject.Properties['Enabled']");
        // The live RSS flag must still equal expected.Enabled. If another change already flipped
        // it, the guard fires instead of writing.
        builder.Append("if ($null -eq $enabled -or $enabled.Value -isnot [bool] -or $enabled.Value -ne ")
            .Append(expected.Enabled ? "$true" : "$false").Append(")")
            .AppendLine(" { " + Guard("RSS state changed before the write.", attempt) + " }");
        // The write goes through the RSS object just read and checked, and its output is
        // discarded.
        builder.Append(desired.Enabled ? "$null = Enable-NetAdapterRss" : "$null = Disable-NetAdapterRss")
            .AppendLine(" -InputObject $rss[0] -Confirm:$false -ErrorAction Stop");
        return builder.ToString();
    }

    /// <summary>
    /// Without an attempt each failed check throws; with one, it calls
    /// Stop-MoldsNetworkCompareBeforeSetter with the reason instead.
    /// </summary>
    private static string Guard(string reason, NetworkCompareWriteAttempt? attempt) =>
        (attempt is null ? "throw " : "Stop-MoldsNetworkCompareBeforeSetter ") + Quote(reason);

    /// <summary>
    /// PowerShell treats the ASCII apostrophe and these four Unicode single quotes as quote
    /// characters inside single-quoted strings, so each is doubled. For example, Lab's NIC becomes
    /// 'Lab''s NIC'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal)
        .Replace("\u2018", "\u2018\u2018", StringComparison.Ordinal)
        .Replace("\u2019", "\u2019\u2019", StringComparison.Ordinal)
        .Replace("\u201A", "\u201A\u201A", StringComparison.Ordinal)
        .Replace("\u201B", "\u201B\u201B", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Launches powershell.exe by absolute path under the system directory with the profile skipped
    /// and no interactive prompts. The script is passed as the -Command argument.
    /// </summary>
    private async ValueTask<WindowsCommandResult> RunPowerShellAsync(string script, CancellationToken cancellationToken)
    {
        var executable = Path.Combine(
            Environment.SystemDirectory,
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");
        return await _commands.RunAsync(
            executable,
            new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", script },
            cancellationToken);
    }

    /// <summary>
    /// Complete is nullable so an absent flag can be told apart from true.
    /// </summary>
    private sealed record RssEnvelope(
        bool? Complete,
        IReadOnlyList<ReceiveSideScalingAdapter>? Adapters);
}
