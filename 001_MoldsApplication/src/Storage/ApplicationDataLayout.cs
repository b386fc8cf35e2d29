using System.IO;

namespace Molds.Application.Storage;

/// <summary>Resolves application-owned provenance and recovery locations.</summary>
public sealed record ApplicationDataLayout
{
    /// <summary>Account-owned history root: Documents\Molds.</summary>
    public required string UserRoot { get; init; }

    /// <summary>Machine recovery root: ProgramData\Molds or an explicit test root.</summary>
    public required string MachineRoot { get; init; }

    /// <summary>Account-owned operator configuration.</summary>
    public required string SettingsDirectory { get; init; }

    /// <summary>Immutable reviewable reports.</summary>
    public required string ReportsDirectory { get; init; }

    /// <summary>Retained benchmark/session files.</summary>
    public required string BenchmarkSessionsDirectory { get; init; }

    /// <summary>Interrupted durable workflow checkpoints.</summary>
    public required string WorkflowStateDirectory { get; init; }

    /// <summary>Disposable, quota-bounded artifacts.</summary>
    public required string CacheDirectory { get; init; }

    /// <summary>Useful operational diagnostics and crash evidence.</summary>
    public required string LogsDirectory { get; init; }

    /// <summary>Quarantined malformed or untrusted application artifacts (AppQuarantine below the user root).</summary>
    public string ApplicationQuarantineDirectory => Path.Combine(UserRoot, "AppQuarantine");

    /// <summary>Machine-scope completed transaction ledgers.</summary>
    public required string TransactionsDirectory { get; init; }

    /// <summary>Root container for content-addressed machine-scope original-value backups.</summary>
    public required string BackupsDirectory { get; init; }

    /// <summary>Root container for machine-scope transaction journals (.intent and .terminal files).</summary>
    public required string RecoveryDirectory { get; init; }

    /// <summary>Append-only committed-change actions.</summary>
    public required string JournalPath { get; init; }

    /// <summary>Former account-level application data root (Documents\Molds).</summary>
    public required string LegacyUserDataDirectory { get; init; }

    /// <summary>Former account-owned transaction root (Documents\Molds\Transactions).</summary>
    public required string LegacyUserTransactionsDirectory { get; init; }

    /// <summary>Former account-owned backup root (Documents\Molds\Recovery).</summary>
    public required string LegacyUserBackupsDirectory { get; init; }

    /// <summary>Former account-owned journal (Documents\Molds\activity.jsonl).</summary>
    public required string LegacyUserJournalPath { get; init; }

    /// <summary>All account directories that the user's app may create.</summary>
    public IReadOnlyList<string> UserDirectories =>
    [
        UserRoot,
        SettingsDirectory,
        ReportsDirectory,
        BenchmarkSessionsDirectory,
        WorkflowStateDirectory,
        CacheDirectory,
        LogsDirectory,
        ApplicationQuarantineDirectory
    ];

    /// <summary>All machine durable-recovery directories.</summary>
    public IReadOnlyList<string> MachineDirectories =>
    [
        MachineRoot,
        TransactionsDirectory,
        BackupsDirectory,
        RecoveryDirectory
    ];

    /// <summary>Validates that generated/configured paths remain absolute and separate purposes.</summary>
    public void Validate()
    {
        // Journal and legacy paths are checked as well, though neither directory list holds them;
        // the quarantine path is built from UserRoot, so it is absolute whenever UserRoot is.
        foreach (var path in UserDirectories
                     .Concat(MachineDirectories)
                     .Append(JournalPath)
                     .Append(LegacyUserDataDirectory)
                     .Append(LegacyUserTransactionsDirectory)
                     .Append(LegacyUserBackupsDirectory)
                     .Append(LegacyUserJournalPath))
        {
            // IsPathFullyQualified rejects relative, rooted-only (\Molds) and drive-relative
            // (C:Molds) forms, so the root comparison below never resolves against the current
            // directory.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                throw new InvalidOperationException("Every application data path must be absolute and non-empty.");
        }

        // IsSameOrNested only asks whether the first path lies inside the second, so both orders
        // are needed; subdirectories are not compared with each other here.
        if (IsSameOrNested(UserRoot, MachineRoot) || IsSameOrNested(MachineRoot, UserRoot))
            throw new InvalidOperationException("Per-user and machine recovery roots must remain separate.");
    }

    private static bool IsSameOrNested(string first, string second)
    {
        // GetFullPath collapses "." and ".." segments, so a root reached through ".." is still
        // caught as nested.
        var a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(first));
        // Trailing separators are trimmed so that C:\Data\ and C:\Data compare as equal.
        var b = Path.TrimEndingDirectorySeparator(Path.GetFullPath(second));
        // Appending the separator keeps siblings apart: C:\Molds2 is not nested in C:\Molds, while
        // C:\Molds\Cache is. Case is ignored, matching Windows path comparison.
        return a.Equals(b, StringComparison.OrdinalIgnoreCase)
               || a.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
