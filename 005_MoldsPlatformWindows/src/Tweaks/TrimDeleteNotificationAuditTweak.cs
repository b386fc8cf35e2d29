/*
 * Runs fsutil.exe from the Windows system directory to query DisableDeleteNotify, parses its text
 * output into NTFS and ReFS values, and reports the result as a detection without changing
 * anything. DetectAsync checks elevation first, then runs the command, then passes the output to
 * TryParse, then uses FormatRefsState for the ReFS part of the message. TryParse relies on three
 * generated regexes: one finds the lines that name a file system, one reads a 0 or 1 value, and
 * one recognizes the ReFS "not currently set" wording. The backup, apply, verify and rollback
 * methods all throw the same read-only exception.
 */
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// Reports whether delete notifications ("TRIM") are enabled for NTFS and ReFS.
/// This version only audits the current state; it does not change the Windows setting.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed partial class TrimDeleteNotificationAuditTweak : ITweak
{
    private readonly WindowsCommandRunner _commands = new();

    public TweakMetadata Metadata { get; } = new()
    {
        Id = "storage.trim-delete-notification",
        Name = "TRIM/delete notification audit",
        Description = "Reads the NTFS and ReFS delete-notification state without changing Windows.",
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Informational,
        Reversibility = Reversibility.ReadOnly,
        RequiresRestart = false,
        Evidence = ["https://learn.microsoft.com/windows-server/administration/windows-commands/fsutil-behavior"]
    };

    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        if (!context.System.IsElevated)
        {
            return TweakDetection.Blocked("Administrator privileges are required to query this Windows storage setting.");
        }

        // The full path from Environment.SystemDirectory means the fsutil.exe in the system
        // directory is started rather than one found by a PATH search.
        var fsutilPath = Path.Combine(Environment.SystemDirectory, "fsutil.exe");
        var result = await _commands.RunAsync(fsutilPath, ["behavior", "query", "DisableDeleteNotify"], cancellationToken);
        // Any text on standard error blocks the result, even when the exit code is 0.
        if (result.ExitCode != 0 || !string.IsNullOrWhiteSpace(result.StandardError))
        {
            return TweakDetection.Blocked(
                $"Windows could not query delete notifications (fsutil exit code {result.ExitCode}).");
        }

        // A successful parse that found only ReFS information is still blocked, because the
        // verdict depends on the NTFS value.
        if (!TryParse(result.StandardOutput, out var state) ||
            !state.Ntfs.HasValue)
        {
            return TweakDetection.Blocked("Windows returned an unrecognized delete-notification status.");
        }

        var refsSummary = FormatRefsState(state);
        var details = $"ntfs={state.Ntfs.Value};refs={refsSummary}";
        // Only 0 or 1 can reach this point, so any value other than 0 is the disabled case; for
        // example NTFS 1 with ReFS not set gives details "ntfs=1;refs=not explicitly set (reported
        // by Windows)".
        return state.Ntfs.Value == 0
            ? TweakDetection.AlreadyCompliant(
                $"NTFS delete notifications are enabled (DisableDeleteNotify = 0); ReFS is {refsSummary}.",
                details)
            : TweakDetection.Applicable(
                $"NTFS delete notifications are disabled (DisableDeleteNotify = 1); ReFS is {refsSummary}. This version will not change the setting.",
                details);
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => throw ReadOnlyException();

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => throw ReadOnlyException();

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => throw ReadOnlyException();

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
        => throw ReadOnlyException();

    /// <summary>
    /// Returns false when a file system is reported twice or when a target line has a format it
    /// does not recognize. Other lines are skipped, so empty output or output with no target lines
    /// also returns false.
    /// </summary>
    internal static bool TryParse(string output, out TrimDeleteNotificationState state)
    {
        ArgumentNullException.ThrowIfNull(output);

        int? ntfs = null;
        int? refs = null;
        var refsNotSet = false;
        var reportedFileSystems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' alone leaves a trailing '\r' on each line; the regexes end in \s*$, so
        // they still match.
        foreach (var rawLine in output.Split('\n'))
        {
            var lineMatch = TargetLineRegex().Match(rawLine);
            if (!lineMatch.Success)
            {
                continue;
            }

            var fileSystem = lineMatch.Groups["fileSystem"].Value;
            // A second line for the same file system (case-insensitive) makes the output
            // ambiguous, so the whole parse fails.
            if (!reportedFileSystems.Add(fileSystem))
            {
                state = new TrimDeleteNotificationState(null, null);
                return false;
            }

            var statusMatch = StatusLineRegex().Match(rawLine);
            if (statusMatch.Success)
            {
                // The value group matches only 0 or 1, so int.Parse cannot fail here.
                var value = int.Parse(statusMatch.Groups["value"].Value);
                // TargetLineRegex admits only NTFS or ReFS, so any file system other than NTFS is
                // ReFS.
                if (fileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                {
                    ntfs = value;
                }
                else
                {
                    refs = value;
                }
            }
            else if (RefsNotSetRegex().IsMatch(rawLine))
            {
                refsNotSet = true;
            }
            else
            {
                state = new TrimDeleteNotificationState(null, null);
                return false;
            }
        }

        state = new TrimDeleteNotificationState(ntfs, refs, refsNotSet);
        return ntfs.HasValue || refs.HasValue || refsNotSet;
    }

    /// <summary>
    /// A numeric ReFS value takes precedence over the not-set flag.
    /// </summary>
    internal static string FormatRefsState(TrimDeleteNotificationState state)
        => state.Refs.HasValue
            ? state.Refs.Value.ToString()
            : state.RefsNotSet
                ? "not explicitly set (reported by Windows)"
                : "not reported";

    private static InvalidOperationException ReadOnlyException()
        => new("This diagnostic is read-only and can be used only in DryRun mode.");

    /// <summary>
    /// Allows an optional parenthesized note after the value, but nothing else may follow it on the
    /// line.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<fileSystem>NTFS|ReFS)\s+DisableDeleteNotify\s*=\s*(?<value>[01])(?:\s+\([^\r\n]*\))?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StatusLineRegex();

    /// <summary>
    /// Matches only the line prefix, so a line that names a file system but is otherwise malformed
    /// is still found and then rejected by TryParse.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<fileSystem>NTFS|ReFS)\s+DisableDeleteNotify\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TargetLineRegex();

    [GeneratedRegex(@"^\s*ReFS\s+DisableDeleteNotify\s+is not currently set\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RefsNotSetRegex();

    internal sealed record TrimDeleteNotificationState(int? Ntfs, int? Refs, bool RefsNotSet = false);
}
