using System.Runtime.Versioning;
using System.Text;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Networking;

/// <summary>
/// One NetTCPSetting profile's receive-window auto-tuning levels. EffectiveSource names the layer
/// that wins (Local or GroupPolicy) and EffectiveLevel is the level taken from that layer when the
/// setting was read.
/// </summary>
internal sealed record TcpAutoTuningSetting(
    string SettingName,
    string LocalLevel,
    string GroupPolicyLevel,
    string EffectiveSource,
    string EffectiveLevel);

internal sealed record TcpAutoTuningSnapshot(IReadOnlyList<TcpAutoTuningSetting> Settings);

/// <summary>
/// Reads and compare-writes the local auto-tuning level of the NetTCPSetting profiles through
/// Windows PowerShell's NetTCPIP module.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class TcpAutoTuningStore
{
    /// <summary>
    /// Canonical spellings. Canonical maps any casing onto these, and strict validation then
    /// compares them ordinally, so "normal" only passes once normalized to "Normal".
    /// </summary>
    private static readonly string[] Levels = ["Disabled", "HighlyRestricted", "Restricted", "Normal", "Experimental"];
    private static readonly string[] Sources = ["Local", "GroupPolicy"];
    private const string NotConfigured = "NotConfigured";

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Rows whose local level is null are skipped. A null group-policy level becomes NotConfigured
    /// and a null effective layer becomes Local. The write script maps nulls the same way, so its
    /// comparison sees the same strings. The complete flag is emitted only after the whole
    /// enumeration, and a terminating error under Stop prevents it.
    /// </summary>
    private const string CaptureScript = @"$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$WarningPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)

$settings = @(Get-NetTCPSetting -ErrorAction Stop | Where-Object {
    $null -ne $_.AutoTuningLevelLocal
} | ForEach-Object {
    $policy = if ($null -eq $_.AutoTuningLevelGroupPolicy) { 'NotConfigured' } else { [string]$_.AutoTuningLevelGroupPolicy }
    $source = if ($null -eq $_.AutoTuningLevelEffective) { 'Local' } else { [string]$_.AutoTuningLevelEffective }
    [pscustomobject]@{
        settingName = [string]$_.SettingName
        localLevel = [string]$_.AutoTuningLevelLocal
        groupPolicyLevel = $policy
        effectiveSource = $source
    }
})

[pscustomobject]@{ complete = $true; settings = $settings } |
    ConvertTo-Json -Depth 3 -Compress";

    private readonly WindowsCommandRunner _commands = new();

    public async ValueTask<TcpAutoTuningSnapshot> CaptureAsync(CancellationToken cancellationToken)
    {
        var result = await RunPowerShellAsync(CaptureScript, cancellationToken).ConfigureAwait(false);
        // Any text on standard error counts as failure even with exit code zero.
        if (result.ExitCode != 0 || !string.IsNullOrWhiteSpace(result.StandardError))
        {
            throw new InvalidOperationException($"The TCP setting query failed with exit code {result.ExitCode}.");
        }
        return ParseSnapshot(result.StandardOutput);
    }

    internal static TcpAutoTuningSnapshot ParseSnapshot(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("The TCP setting response is empty.");
        }
        var envelope = System.Text.Json.JsonSerializer.Deserialize<TcpEnvelope>(json, JsonOptions)
            ?? throw new InvalidDataException("Windows returned an unrecognized TCP setting response.");
        // Complete must be exactly true. A missing or false flag means the enumeration is
        // rejected, not treated as empty.
        if (envelope.Complete != true || envelope.Settings is null)
        {
            throw new InvalidDataException("The TCP setting enumeration is incomplete.");
        }
        var settings = envelope.Settings.Select(row => row is null
                ? throw new InvalidDataException("The TCP setting enumeration holds an empty row.")
                : Normalize(row))
            .ToArray();
        var snapshot = new TcpAutoTuningSnapshot(settings);
        ValidateSnapshot(snapshot, requireCompleteNormalizedScope: true);
        return snapshot;
    }

    /// <summary>
    /// Checks names are present and unique. With <paramref name="requireCompleteNormalizedScope"/>
    /// every level and source must also be a known canonical name and each effective level must be
    /// the level of its effective source.
    /// </summary>
    internal static void ValidateSnapshot(TcpAutoTuningSnapshot snapshot, bool requireCompleteNormalizedScope)
    {
        if (snapshot?.Settings is null ||
            snapshot.Settings.Any(value => value is null ||
                string.IsNullOrWhiteSpace(value.SettingName) ||
                value.LocalLevel is null || value.GroupPolicyLevel is null ||
                value.EffectiveSource is null || value.EffectiveLevel is null) ||
            snapshot.Settings.Select(value => value.SettingName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != snapshot.Settings.Count)
        {
            throw new InvalidDataException("The TCP Auto-Tuning snapshot is invalid or has duplicate settings.");
        }
        if (requireCompleteNormalizedScope && snapshot.Settings.Any(value =>
                !Levels.Contains(value.LocalLevel, StringComparer.Ordinal) ||
                !(value.GroupPolicyLevel == NotConfigured || Levels.Contains(value.GroupPolicyLevel, StringComparer.Ordinal)) ||
                !Sources.Contains(value.EffectiveSource, StringComparer.Ordinal) ||
                value.EffectiveLevel != EffectiveLevelOf(value.LocalLevel, value.GroupPolicyLevel, value.EffectiveSource)))
        {
            throw new InvalidDataException("The TCP Auto-Tuning snapshot holds an unknown or inconsistent level.");
        }
    }

    public async ValueTask CompareAndSetAsync(
        TcpAutoTuningSetting expected,
        TcpAutoTuningSetting desired,
        CancellationToken cancellationToken)
    {
        // This path uses plain throw guards, and only the exit code decides success.
        var result = await RunPowerShellAsync(BuildCoreScript(expected, desired, null), cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"The TCP Auto-Tuning compare/write failed with exit code {result.ExitCode}.");
        }
    }

    internal async ValueTask CompareAndSetWithAttemptAsync(
        TcpAutoTuningSetting expected,
        TcpAutoTuningSetting desired,
        NetworkCompareWriteAttempt attempt,
        CancellationToken cancellationToken)
    {
        // The attempt must describe this very pair before any script is built from it.
        if (!attempt.MatchesTcp(expected, desired))
        {
            throw new InvalidDataException("The TCP invocation does not match its selected comparison.");
        }
        var result = await RunPowerShellAsync(BuildCoreScript(expected, desired, attempt), cancellationToken)
            .ConfigureAwait(false);
        // The attempt's own no-entry failure is checked first, so it takes precedence over the
        // generic exit-code failure.
        var noEntry = attempt.ReadNoEntryFailure(result);
        if (noEntry is not null) throw noEntry;
        if (result.ExitCode != 0 || !string.IsNullOrWhiteSpace(result.StandardError))
        {
            throw new InvalidOperationException($"The TCP Auto-Tuning compare/write failed with exit code {result.ExitCode}.");
        }
    }

    private static TcpAutoTuningSetting Normalize(TcpRow row)
    {
        var local = Canonical(row.LocalLevel, Levels);
        // A blank group-policy level means NotConfigured. A present value must still be a known
        // level or NotConfigured.
        var policy = string.IsNullOrWhiteSpace(row.GroupPolicyLevel) ? NotConfigured : Canonical(row.GroupPolicyLevel, [.. Levels, NotConfigured]);
        var source = Canonical(row.EffectiveSource, Sources);
        // A missing name becomes empty, which ValidateSnapshot rejects.
        return new TcpAutoTuningSetting(row.SettingName?.Trim() ?? string.Empty, local, policy, source, EffectiveLevelOf(local, policy, source));
    }

    /// <summary>
    /// Trims and matches case-insensitively, returning the canonical spelling. For example, "
    /// highlyrestricted " becomes "HighlyRestricted".
    /// </summary>
    private static string Canonical(string? value, IReadOnlyList<string> names) =>
        names.FirstOrDefault(name => string.Equals(name, value?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException("The TCP setting holds an unknown auto-tuning value.");

    /// <summary>
    /// If source is GroupPolicy, policy is Restricted and local is Normal, the result is
    /// Restricted. If the policy is NotConfigured, the result is NotConfigured.
    /// </summary>
    private static string EffectiveLevelOf(string local, string policy, string source) =>
        source == "GroupPolicy" ? policy : local;

    private static string BuildCoreScript(
        TcpAutoTuningSetting expected,
        TcpAutoTuningSetting desired,
        NetworkCompareWriteAttempt? attempt)
    {
        // Only presence and name are checked here, not canonical form. The desired local level is
        // checked separately because it is appended to the script unquoted.
        ValidateSnapshot(new TcpAutoTuningSnapshot([expected]), false);
        ValidateSnapshot(new TcpAutoTuningSnapshot([desired]), false);
        if (!string.Equals(expected.SettingName, desired.SettingName, StringComparison.OrdinalIgnoreCase) ||
            !Levels.Contains(desired.LocalLevel, StringComparer.Ordinal))
        {
            throw new InvalidDataException("A TCP write cannot retarget the saved setting or use an unknown level.");
        }
        // The attempt's guard script comes first, ahead of any line that may call
        // Stop-MoldsNetworkCompareBeforeSetter.
        var builder = new StringBuilder(attempt?.GuardScript ?? string.Empty);
        builder.Append("$ErrorActionPreference = 'Stop'\r\n")
            .Append("$ProgressPreference = 'SilentlyContinue'\r\n")
            .Append("$WarningPreference = 'SilentlyContinue'\r\n");
        // PowerShell -eq is case-insensitive, matching the case-insensitive uniqueness rule. Zero
        // or several matches stop the script.
        builder.Append("$rows = @(Get-NetTCPSetting -ErrorAction Stop | Where-Object { [string]$_.SettingName -eq ")
            .Append(Quote(expected.SettingName)).AppendLine(" })");
        builder.AppendLine("if ($rows.Count -ne 1) { " + Guard("The TCP setting is absent or ambiguous.", attempt) + " }");
        builder.AppendLine("$row = $rows[0]");
        builder.AppendLine("$policy = if ($null -eq $row.AutoTuningLevelGroupPolicy) { 'NotConfigured' } else { [string]$row.AutoTuningLevelGroupPolicy }");
        builder.AppendLine("$source = if ($null -eq $row.AutoTuningLevelEffective) { 'Local' } else { [string]$row.AutoTuningLevelEffective }");
        // Compare step: every identity field captured earlier must still hold, so a concurrent
        // change is refused before Set-NetTCPSetting runs.
        builder.Append("if ([string]$row.AutoTuningLevelLocal -ne ").Append(Quote(expected.LocalLevel))
            .Append(" -or $policy -ne ").Append(Quote(expected.GroupPolicyLevel))
            .Append(" -or $source -ne ").Append(Quote(expected.EffectiveSource))
            .AppendLine(") { " + Guard("The TCP setting changed before the write.", attempt) + " }");
        // When the level would not change, no Set-NetTCPSetting runs and the script only verifies
        // the row.
        if (!string.Equals(expected.LocalLevel, desired.LocalLevel, StringComparison.Ordinal))
        {
            // The level goes in without quotes. The check above limits it to one of the Levels
            // names.
            builder.Append("Set-NetTCPSetting -SettingName ").Append(Quote(expected.SettingName))
                .Append(" -AutoTuningLevelLocal ").Append(desired.LocalLevel)
                .AppendLine(" -Confirm:$false -ErrorAction Stop");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Under ErrorActionPreference Stop, a plain throw ends the script with a nonzero exit code.
    /// </summary>
    private static string Guard(string reason, NetworkCompareWriteAttempt? attempt) =>
        (attempt is null ? "throw " : "Stop-MoldsNetworkCompareBeforeSetter ") + Quote(reason);

    /// <summary>
    /// PowerShell also treats typographic single quotes as string delimiters, so each one is
    /// doubled like an ASCII quote. For example, a'b becomes 'a''b'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal)
        .Replace("\u2018", "\u2018\u2018", StringComparison.Ordinal)
        .Replace("\u2019", "\u2019\u2019", StringComparison.Ordinal)
        .Replace("\u201A", "\u201A\u201A", StringComparison.Ordinal)
        .Replace("\u201B", "\u201B\u201B", StringComparison.Ordinal) + "'";

    private async ValueTask<WindowsCommandResult> RunPowerShellAsync(string script, CancellationToken cancellationToken)
    {
        // Uses the full path under the system directory, so no PATH lookup picks another
        // powershell.exe.
        var executable = Path.Combine(
            Environment.SystemDirectory,
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe");
        // -NoProfile keeps profile scripts from running before the script or writing to its
        // output.
        return await _commands.RunAsync(
            executable,
            ["-NoLogo", "-NoProfile", "-NonInteractive", "-Command", script],
            cancellationToken).ConfigureAwait(false);
    }

    private sealed record TcpRow(string? SettingName, string? LocalLevel, string? GroupPolicyLevel, string? EffectiveSource);

    private sealed record TcpEnvelope(bool? Complete, IReadOnlyList<TcpRow?>? Settings);
}
