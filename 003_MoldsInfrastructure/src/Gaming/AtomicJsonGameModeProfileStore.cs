/*
 * Stores Game Mode profiles, profile policies, session state, recovery journals, benchmark
 * workflows and reports as indented JSON files under the application data layout. Every document
 * is validated before it is written and again after it is read. When the file is missing, loads
 * return a new empty document for profiles and policies and null for everything else; a file
 * holding JSON null throws InvalidDataException. Most saves use WriteAtomicAsync, which writes a
 * uniquely named temporary file and moves it over the target. The process session and recovery
 * journal instead serialize once, check the round trip, flush to disk, publish, and then reread
 * the file byte for byte. Report saves write a file for the individual item plus a "latest" copy,
 * and the directory helpers create folders as they are needed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Application.Gaming;
using Molds.Application.Storage;
using Molds.Core.Gaming;

namespace Molds.Infrastructure.Gaming;

public sealed class AtomicJsonGameModeProfileStore : IGameModeProfileStore
{
    /// <summary>
    /// Reads and writes share these options, so every file written here reads back with the same
    /// rules. Web defaults give camelCase names and case-insensitive property matching on read. A
    /// repeated property name in a file is rejected instead of one value silently winning. Enums
    /// are written as their names, not as numbers.
    /// </summary>
    private static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,

        AllowDuplicateProperties = false,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The first six names are resolved in the settings directory. The rest go into report or
    /// benchmark-session subfolders through their matching path helpers.
    /// </summary>
    private const string ProfilesFileName = "game-mode-profiles.json";
    private const string ProfilesBackupFileName = "game-mode-profiles.last-known-good.json";
    private const string ProfilePoliciesFileName = "game-mode-profile-policies.json";
    private const string SessionDraftFileName = "game-mode-session-draft.json";
    private const string ProcessSessionFileName = "game-mode-process-session.json";
    private const string RecoveryJournalFileName = "game-mode-recovery-journal.json";
    private const string LatestSessionEvidenceFileName = "latest-game-mode-session-evidence.json";
    private const string LatestFrameTelemetryFileName = "latest-game-mode-frame-telemetry.json";
    private const string ActivePresetBenchmarkFileName = "game-mode-preset-benchmark-active.json";
    private const string LatestPresetBenchmarkResultFileName = "latest-game-mode-preset-benchmark.json";
    private const string LatestCompatibilityReportFileName = "latest-game-mode-compatibility.json";
    /// <summary>
    /// The layout is not cached. Every path lookup calls EnsureUserStorage and GetLayout again.
    /// </summary>
    private readonly IApplicationDataLayoutProvider _layoutProvider;

    public AtomicJsonGameModeProfileStore(IApplicationDataLayoutProvider layoutProvider)
    {
        _layoutProvider = layoutProvider
            ?? throw new ArgumentNullException(nameof(layoutProvider));
    }

    /// <summary>
    /// A missing file means no profiles have been saved yet, so an empty document is returned. Only
    /// the primary file is read here; the last-known-good copy written by SaveProfilesAsync is not
    /// consulted.
    /// </summary>
    public async ValueTask<GameModeProfileDocument> LoadProfilesAsync(
        CancellationToken cancellationToken)
    {
        var path = GetSettingsPath(ProfilesFileName);
        if (!File.Exists(path))
        {
            return new GameModeProfileDocument();
        }

        var document = await ReadAsync<GameModeProfileDocument>(path, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The Game Mode profile document is empty.");
        document.Validate();
        return document;
    }

    /// <summary>
    /// Before the current file is replaced, it is copied to the last-known-good file, but only if
    /// it parses to a non-null document with at least one profile. For example, if the current file
    /// holds 3 profiles, those 3 become the backup and the new document is then written. If it
    /// holds 0 profiles, the earlier backup is kept.
    /// </summary>
    public async ValueTask SaveProfilesAsync(
        GameModeProfileDocument document,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        document.Validate();
        var path = GetSettingsPath(ProfilesFileName);
        if (File.Exists(path))
        {
            // If the existing file cannot be parsed, this read throws and neither the backup nor
            // the new document is written.
            var existing = await ReadAsync<GameModeProfileDocument>(
                path,
                cancellationToken).ConfigureAwait(false);
            existing?.Validate();
            if (existing is not null && existing.Profiles.Count > 0)
            {
                await WriteAtomicAsync(
                    GetSettingsPath(ProfilesBackupFileName),
                    existing,
                    cancellationToken).ConfigureAwait(false);
            }
        }

        // The backup is written before the primary file. If the process stops between the two
        // writes, the backup already holds the previous content and the primary file is unchanged.
        await WriteAtomicAsync(path, document, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<GameModeProfilePolicyDocument> LoadProfilePoliciesAsync(
        CancellationToken cancellationToken)
    {
        var path = GetSettingsPath(ProfilePoliciesFileName);
        if (!File.Exists(path))
        {
            return new GameModeProfilePolicyDocument();
        }

        var document = await ReadAsync<GameModeProfilePolicyDocument>(
            path,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The Game Mode profile-policy document is empty.");
        document.Validate();
        return document;
    }

    /// <summary>
    /// This method is not async, so a null argument or a validation exception is thrown directly to
    /// the caller instead of through the returned ValueTask.
    /// </summary>
    public ValueTask SaveProfilePoliciesAsync(
        GameModeProfilePolicyDocument document,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        document.Validate();
        return WriteAtomicAsync(
            GetSettingsPath(ProfilePoliciesFileName),
            document,
            cancellationToken);
    }

    public async ValueTask<GameModeSessionDraft?> LoadSessionDraftAsync(
        CancellationToken cancellationToken)
    {
        var path = GetSettingsPath(SessionDraftFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        var draft = await ReadAsync<GameModeSessionDraft>(path, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The Game Mode session draft is empty.");
        draft.Validate();
        return draft;
    }

    public ValueTask SaveSessionDraftAsync(
        GameModeSessionDraft draft,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        draft.Validate();
        return WriteAtomicAsync(GetSettingsPath(SessionDraftFileName), draft, cancellationToken);
    }

    /// <summary>
    /// The delete runs synchronously and cancellation is checked only once, before it. A missing
    /// file is not an error.
    /// </summary>
    public ValueTask DeleteSessionDraftAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = GetSettingsPath(SessionDraftFileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return ValueTask.CompletedTask;
    }

    public async ValueTask<GameModeProcessSession?> LoadProcessSessionAsync(
        CancellationToken cancellationToken)
    {
        var path = GetSettingsPath(ProcessSessionFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        var session = await ReadAsync<GameModeProcessSession>(path, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The Game Mode process session is empty.");
        session.Validate();
        return session;
    }

    /// <summary>
    /// The session is validated twice: here on the input, and inside WriteVerifiedRecoveryAsync on
    /// a copy deserialized from the exact bytes being stored. The file on disk is therefore known
    /// to read back as a valid session.
    /// </summary>
    public ValueTask SaveProcessSessionAsync(
        GameModeProcessSession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        return WriteVerifiedRecoveryAsync(
            GetSettingsPath(ProcessSessionFileName),
            session,
            frozen => frozen.Validate(),
            cancellationToken);
    }

    public ValueTask DeleteProcessSessionAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = GetSettingsPath(ProcessSessionFileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return ValueTask.CompletedTask;
    }

    public async ValueTask<GameModeRecoveryJournal?> LoadRecoveryJournalAsync(
        CancellationToken cancellationToken)
    {
        var path = GetSettingsPath(RecoveryJournalFileName);
        if (!File.Exists(path)) return null;

        var journal = await ReadAsync<GameModeRecoveryJournal>(
            path,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The Game Mode recovery journal is empty.");
        journal.Validate();
        return journal;
    }

    /// <summary>
    /// Uses the same verified path as the process session, so the journal on disk is the exact byte
    /// sequence whose round-trip copy passed Validate.
    /// </summary>
    public ValueTask SaveRecoveryJournalAsync(
        GameModeRecoveryJournal journal,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        journal.Validate();
        return WriteVerifiedRecoveryAsync(
            GetSettingsPath(RecoveryJournalFileName),
            journal,
            frozen => frozen.Validate(),
            cancellationToken);
    }

    public ValueTask DeleteRecoveryJournalAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = GetSettingsPath(RecoveryJournalFileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return ValueTask.CompletedTask;
    }

    public async ValueTask<GameModeSessionEvidenceReport?> LoadLatestSessionEvidenceReportAsync(
        CancellationToken cancellationToken)
    {
        var path = GetGameModeReportsPath(LatestSessionEvidenceFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        var report = await ReadAsync<GameModeSessionEvidenceReport>(path, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The latest Game Mode session-evidence report is empty.");
        report.Validate();
        return report;
    }

    /// <summary>
    /// The file for each session is named from SessionId in "N" format, which is 32 hex digits with
    /// no hyphens. Saving the same session again overwrites its file. The latest copy is written
    /// second, so if the first write fails the latest file is left as it was. The path of the file
    /// for the individual session is returned.
    /// </summary>
    public async ValueTask<string> SaveSessionEvidenceReportAsync(
        GameModeSessionEvidenceReport report,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        report.Validate();
        var directory = GetGameModeReportsDirectory();
        var reportId = report.SessionId.ToString("N");
        var perSessionPath = Path.Combine(directory, $"game-mode-session-{reportId}.json");
        await WriteAtomicAsync(perSessionPath, report, cancellationToken).ConfigureAwait(false);
        await WriteAtomicAsync(
            GetGameModeReportsPath(LatestSessionEvidenceFileName),
            report,
            cancellationToken).ConfigureAwait(false);
        return perSessionPath;
    }

    /// <summary>
    /// Reads only the latest copy in the FrameTelemetry subfolder. Files for individual captures
    /// are not looked up here.
    /// </summary>
    public async ValueTask<GameModeFrameTelemetryCaptureReport?> LoadLatestFrameTelemetryReportAsync(
        CancellationToken cancellationToken)
    {
        var path = GetFrameTelemetryPath(LatestFrameTelemetryFileName);
        if (!File.Exists(path)) return null;

        var report = await ReadAsync<GameModeFrameTelemetryCaptureReport>(
            path,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The latest Game Mode frame-telemetry report is empty.");
        report.Validate();
        return report;
    }

    /// <summary>
    /// Same two-step pattern as session evidence: a file for the individual capture keyed by
    /// CaptureId, then the latest copy, returning the capture's own path.
    /// </summary>
    public async ValueTask<string> SaveFrameTelemetryReportAsync(
        GameModeFrameTelemetryCaptureReport report,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        report.Validate();
        var directory = GetFrameTelemetryReportsDirectory();
        var path = Path.Combine(directory, $"game-mode-frame-capture-{report.CaptureId:N}.json");
        await WriteAtomicAsync(path, report, cancellationToken).ConfigureAwait(false);
        await WriteAtomicAsync(
            GetFrameTelemetryPath(LatestFrameTelemetryFileName),
            report,
            cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// The active workflow is kept under the benchmark sessions directory, not under reports, so it
    /// is separate from finished results.
    /// </summary>
    public async ValueTask<GameModePresetBenchmarkWorkflow?> LoadActivePresetBenchmarkWorkflowAsync(
        CancellationToken cancellationToken)
    {
        var path = GetPresetBenchmarkSessionsPath(ActivePresetBenchmarkFileName);
        if (!File.Exists(path)) return null;

        var workflow = await ReadAsync<GameModePresetBenchmarkWorkflow>(
            path,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The active Game Mode preset-benchmark workflow is empty.");
        workflow.Validate();
        return workflow;
    }

    public ValueTask SaveActivePresetBenchmarkWorkflowAsync(
        GameModePresetBenchmarkWorkflow workflow,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        workflow.Validate();
        return WriteAtomicAsync(
            GetPresetBenchmarkSessionsPath(ActivePresetBenchmarkFileName),
            workflow,
            cancellationToken);
    }

    public ValueTask DeleteActivePresetBenchmarkWorkflowAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = GetPresetBenchmarkSessionsPath(ActivePresetBenchmarkFileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return ValueTask.CompletedTask;
    }

    public async ValueTask<GameModePresetBenchmarkResult?> LoadLatestPresetBenchmarkResultAsync(
        CancellationToken cancellationToken)
    {
        var path = GetPresetBenchmarkReportsPath(LatestPresetBenchmarkResultFileName);
        if (!File.Exists(path)) return null;

        var result = await ReadAsync<GameModePresetBenchmarkResult>(
            path,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The latest Game Mode preset-benchmark result is empty.");
        result.Validate();
        return result;
    }

    /// <summary>
    /// Writes a file for the individual benchmark keyed by BenchmarkId, then the latest result, and
    /// returns the benchmark's own path.
    /// </summary>
    public async ValueTask<string> SavePresetBenchmarkResultAsync(
        GameModePresetBenchmarkResult result,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(result);
        result.Validate();
        var directory = GetPresetBenchmarkReportsDirectory();
        var perBenchmarkPath = Path.Combine(
            directory,
            $"game-mode-preset-benchmark-{result.BenchmarkId:N}.json");
        await WriteAtomicAsync(perBenchmarkPath, result, cancellationToken).ConfigureAwait(false);
        await WriteAtomicAsync(
            GetPresetBenchmarkReportsPath(LatestPresetBenchmarkResultFileName),
            result,
            cancellationToken).ConfigureAwait(false);
        return perBenchmarkPath;
    }

    /// <summary>
    /// Looks up the report stored for this profile's executable path and hash, not the global
    /// latest file.
    /// </summary>
    public async ValueTask<GameModeCompatibilityCheckReport?> LoadLatestCompatibilityReportAsync(
        GameModeProfile profile,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        profile.Validate();
        var path = GetCompatibilityReportsPath(GetCompatibilityIdentityFileName(
            profile.ExecutablePath,
            profile.ExecutableSha256));
        if (!File.Exists(path)) return null;

        var report = await ReadAsync<GameModeCompatibilityCheckReport>(
            path,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The latest Game Mode compatibility report for this executable identity is empty.");
        report.Validate();
        // The file name is only a hash of the identity, so the stored report's own identity is
        // also compared with the profile. A report naming a different executable throws instead of
        // being returned.
        if (!report.MatchesExecutableIdentity(profile))
        {
            throw new InvalidDataException(
                "The saved Game Mode compatibility report does not match the requested executable identity.");
        }

        return report;
    }

    /// <summary>
    /// Makes up to three writes: one for the individual check, then the global latest file, then
    /// the per-executable file used by LoadLatestCompatibilityReportAsync.
    /// </summary>
    public async ValueTask<string> SaveCompatibilityReportAsync(
        GameModeCompatibilityCheckReport report,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        report.Validate();
        var directory = GetCompatibilityReportsDirectory();
        var checkId = report.CheckId.ToString("N");
        var perCheckPath = Path.Combine(directory, $"game-mode-compatibility-{checkId}.json");
        await WriteAtomicAsync(perCheckPath, report, cancellationToken).ConfigureAwait(false);
        await WriteAtomicAsync(
            GetCompatibilityReportsPath(LatestCompatibilityReportFileName),
            report,
            cancellationToken).ConfigureAwait(false);
        // NotChecked results still update the per-check and latest files but never replace the
        // per-executable report, so a previous definite result stays available.
        if (report.State != GameModeCompatibilityState.NotChecked)
        {
            await WriteAtomicAsync(
                GetCompatibilityReportsPath(GetCompatibilityIdentityFileName(
                    report.ExecutableIdentity.ExecutablePath,
                    report.ExecutableIdentity.Sha256)),
                report,
                cancellationToken).ConfigureAwait(false);
        }

        return perCheckPath;
    }

    /// <summary>
    /// EnsureUserStorage is called before every settings path is built. This helper does not create
    /// any directory itself.
    /// </summary>
    private string GetSettingsPath(string fileName)
    {
        _layoutProvider.EnsureUserStorage();
        return Path.Combine(_layoutProvider.GetLayout().SettingsDirectory, fileName);
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing when the folder already exists. Each nested helper
    /// below calls this one first, so every call recreates the whole chain if part of it was
    /// removed.
    /// </summary>
    private string GetGameModeReportsDirectory()
    {
        _layoutProvider.EnsureUserStorage();
        var directory = Path.Combine(_layoutProvider.GetLayout().ReportsDirectory, "GameMode");
        Directory.CreateDirectory(directory);
        return directory;
    }

    private string GetGameModeReportsPath(string fileName)
        => Path.Combine(GetGameModeReportsDirectory(), fileName);

    private string GetFrameTelemetryReportsDirectory()
    {
        var directory = Path.Combine(GetGameModeReportsDirectory(), "FrameTelemetry");
        Directory.CreateDirectory(directory);
        return directory;
    }

    private string GetFrameTelemetryPath(string fileName)
        => Path.Combine(GetFrameTelemetryReportsDirectory(), fileName);

    /// <summary>
    /// Built from BenchmarkSessionsDirectory rather than ReportsDirectory, so active workflows and
    /// finished benchmark reports live in different trees.
    /// </summary>
    private string GetPresetBenchmarkSessionsDirectory()
    {
        _layoutProvider.EnsureUserStorage();
        var directory = Path.Combine(
            _layoutProvider.GetLayout().BenchmarkSessionsDirectory,
            "GameMode");
        Directory.CreateDirectory(directory);
        return directory;
    }

    private string GetPresetBenchmarkSessionsPath(string fileName)
        => Path.Combine(GetPresetBenchmarkSessionsDirectory(), fileName);

    private string GetPresetBenchmarkReportsDirectory()
    {
        var directory = Path.Combine(
            GetGameModeReportsDirectory(),
            "PresetBenchmarks");
        Directory.CreateDirectory(directory);
        return directory;
    }

    private string GetPresetBenchmarkReportsPath(string fileName)
        => Path.Combine(GetPresetBenchmarkReportsDirectory(), fileName);

    private string GetCompatibilityReportsDirectory()
    {
        var directory = Path.Combine(GetGameModeReportsDirectory(), "Compatibility");
        Directory.CreateDirectory(directory);
        return directory;
    }

    private string GetCompatibilityReportsPath(string fileName)
        => Path.Combine(GetCompatibilityReportsDirectory(), fileName);

    /// <summary>
    /// The canonical text is the full path in upper case, then "|", then the hash in upper case.
    /// Its SHA-256 over UTF-8 becomes 64 uppercase hex characters in the file name. For example,
    /// "C:\Games\Game.exe" and "c:\games\GAME.EXE" with the same hash map to one file. A relative
    /// path is first resolved against the current directory, so the same relative path can map to
    /// different files from different working directories.
    /// </summary>
    private static string GetCompatibilityIdentityFileName(
        string executablePath,
        string executableSha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(executableSha256);
        var canonical = Path.GetFullPath(executablePath).ToUpperInvariant()
            + "|" + executableSha256.ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return "latest-game-mode-compatibility-"
            + Convert.ToHexString(hash)
            + ".json";
    }

    /// <summary>
    /// FileShare.Read lets other readers open the file at the same time but blocks writers while it
    /// is open. Literal JSON null yields null, and malformed JSON throws JsonException from the
    /// serializer.
    /// </summary>
    private static async ValueTask<T?> ReadAsync<T>(
        string path,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            16 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        return await JsonSerializer.DeserializeAsync<T>(
            stream,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The temporary file sits beside the target, so the move stays on one volume and replaces the
    /// target in one step. Readers see either the old file or the new one, never a partial file.
    /// </summary>
    private static async ValueTask WriteAtomicAsync<T>(
        string path,
        T value,
        CancellationToken cancellationToken)
    {
        // A new GUID keeps concurrent writers to the same target from sharing a temporary file.
        // CreateNew fails instead of reusing a leftover temporary file.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                16 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    value,
                    JsonOptions,
                    cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // overwrite: true replaces an existing target. Without it, every save after the first
            // would fail.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only cleans up
            // after a failed or cancelled write.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// The input is serialized to bytes exactly once, and those same bytes are deserialized and
    /// validated and then written. Validation therefore applies to what is stored, not to the
    /// in-memory object.
    /// </summary>
    private static async ValueTask WriteVerifiedRecoveryAsync<T>(
        string path,
        T value,
        Action<T> validate,
        CancellationToken cancellationToken)
        where T : class
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Serialize the exact bytes first so the durable artifact and the immutable input cannot drift.
        var expectedBytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        var roundTrip = JsonSerializer.Deserialize<T>(expectedBytes, JsonOptions)
            ?? throw new InvalidDataException("The frozen recovery artifact is empty.");
        validate(roundTrip);

        await WriteVerifiedRecoveryPayloadAsync(path, expectedBytes, cancellationToken, afterPublish: null)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The payload is copied into an array, so changes the caller makes to its buffer after this
    /// call cannot reach the file or the verification.
    /// </summary>
    internal static async ValueTask WriteVerifiedRecoveryPayloadAsync(
        string path,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken,
        Action? afterPublish = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (payload.IsEmpty)
        {
            throw new InvalidDataException("A recovery artifact cannot be empty.");
        }

        var expected = payload.ToArray();
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                16 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(expected, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the stream's buffer; Flush(flushToDisk: true) also asks the
                // operating system to write its cached data to the storage device before the file
                // is moved into place.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite: true);
            // afterPublish runs after the new file is in place and before it is verified. Any
            // exception it throws skips verification and propagates.
            afterPublish?.Invoke();
            // Verification runs after publishing, so a mismatch throws while the new file already
            // replaces the old one.
            await VerifyRecoveryPayloadAsync(path, expected, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Compares the stored file with the expected bytes in three steps: length, exact content, and
    /// the absence of any further data.
    /// </summary>
    internal static async ValueTask VerifyRecoveryPayloadAsync(
        string path,
        ReadOnlyMemory<byte> expected,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (expected.IsEmpty)
        {
            throw new InvalidDataException("The expected recovery artifact is empty.");
        }

        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            16 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // A quick length test before reading. For example, with 120 expected bytes, a 121-byte
        // file throws here without allocating a buffer for its contents.
        if (stream.Length != expected.Length)
        {
            throw new InvalidDataException("The published recovery artifact has a different length.");
        }

        var actual = new byte[expected.Length];
        await stream.ReadExactlyAsync(actual, cancellationToken).ConfigureAwait(false);
        var extra = new byte[1];
        // A read of one more byte that returns anything other than 0 shows the file grew after
        // Length was checked. Length is then tested again for the same reason.
        var extraBytes = await stream.ReadAsync(extra, cancellationToken).ConfigureAwait(false);
        if (extraBytes != 0 ||
            stream.Length != expected.Length ||
            !CryptographicOperations.FixedTimeEquals(expected.Span, actual))
        {
            throw new InvalidDataException(
                "The published recovery artifact does not match the frozen original.");
        }
    }
}
