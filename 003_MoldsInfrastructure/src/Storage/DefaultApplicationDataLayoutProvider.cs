/*
 * Builds the application's storage layout from two base directories, one per-user and one
 * machine-wide, each defaulting to an OS special folder. GetLayout places a MoldsTweaksSuite root
 * under each base. Settings, reports, sessions, workflow state, cache, logs and the legacy paths
 * go under the user root. Transactions, backups, recovery and the journal go under the machine
 * root. The result is validated before it is returned. The two Ensure methods recompute that
 * layout on each call and create either its user or its machine directories, so the only state
 * they share is the two base fields.
 */
using Molds.Application.Storage;

namespace Molds.Infrastructure.Storage;

public sealed class DefaultApplicationDataLayoutProvider : IApplicationDataLayoutProvider
{
    /// <summary>
    /// Both fields hold absolute paths that are fixed at construction.
    /// </summary>
    private readonly string _userBaseDirectory;
    private readonly string _machineBaseDirectory;

    public DefaultApplicationDataLayoutProvider(
        string? userBaseDirectory = null,
        string? machineBaseDirectory = null)
    {
        // A null or whitespace argument falls back to the special folder, so tests can pass
        // explicit directories.
        _userBaseDirectory = ResolveBaseDirectory(
            userBaseDirectory,
            Environment.SpecialFolder.LocalApplicationData,
            "per-user");
        _machineBaseDirectory = ResolveBaseDirectory(
            machineBaseDirectory,
            Environment.SpecialFolder.CommonApplicationData,
            "machine");
    }

    public ApplicationDataLayout GetLayout()
    {
        var userRoot = Path.Combine(_userBaseDirectory, "MoldsTweaksSuite");
        var machineRoot = Path.Combine(_machineBaseDirectory, "MoldsTweaksSuite");
        var layout = new ApplicationDataLayout
        {
            UserRoot = userRoot,
            MachineRoot = machineRoot,
            SettingsDirectory = Path.Combine(userRoot, "Settings"),
            ReportsDirectory = Path.Combine(userRoot, "Reports"),
            BenchmarkSessionsDirectory = Path.Combine(userRoot, "BenchmarkSessions"),
            WorkflowStateDirectory = Path.Combine(userRoot, "WorkflowState"),
            CacheDirectory = Path.Combine(userRoot, "Cache"),
            LogsDirectory = Path.Combine(userRoot, "Logs"),
            TransactionsDirectory = Path.Combine(machineRoot, "Transactions"),
            BackupsDirectory = Path.Combine(machineRoot, "Backups"),
            RecoveryDirectory = Path.Combine(machineRoot, "Recovery"),
            JournalPath = Path.Combine(machineRoot, "journal.jsonl"),
            LegacyUserDataDirectory = Path.Combine(userRoot, "UserData"),
            LegacyUserTransactionsDirectory = Path.Combine(userRoot, "Transactions"),
            LegacyUserBackupsDirectory = Path.Combine(userRoot, "Backups"),
            LegacyUserJournalPath = Path.Combine(userRoot, "journal.jsonl")
        };
        // Validate runs on every layout before callers or the Ensure methods see it.
        layout.Validate();
        return layout;
    }

    public void EnsureUserStorage()
    {
        foreach (var directory in GetLayout().UserDirectories)
        {
            // CreateDirectory succeeds when the directory already exists, so repeated calls are
            // harmless.
            Directory.CreateDirectory(directory);
        }
    }

    public void EnsureMachineStorage()
    {
        foreach (var directory in GetLayout().MachineDirectories)
        {
            Directory.CreateDirectory(directory);
        }
    }

    private static string ResolveBaseDirectory(
        string? explicitPath,
        Environment.SpecialFolder specialFolder,
        string description)
    {
        var selected = explicitPath;
        // An explicit path of whitespace is treated like null.
        if (string.IsNullOrWhiteSpace(selected))
        {
            selected = Environment.GetFolderPath(specialFolder);
        }

        // GetFolderPath returns an empty string when the folder is unavailable, which ends here
        // with, for example, "The machine application data directory is unavailable."
        if (string.IsNullOrWhiteSpace(selected))
        {
            throw new InvalidOperationException($"The {description} application data directory is unavailable.");
        }

        // A relative explicit path is resolved against the current working directory.
        return Path.GetFullPath(selected);
    }
}
