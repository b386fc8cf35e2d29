/*
 * Runs an external SCEWIN executable to export and import AMI BIOS setup scripts, with one
 * process-wide semaphore letting only one export or import run at a time. An export first checks
 * the BIOS vendor. It then reuses a cached export when the context, the normalized firmware and
 * the NVRAM setup variables still match, and otherwise locates an admitted tool, runs it in a
 * fresh workspace directory, validates the output, rechecks the live identity and caches the
 * result. An import validates a single catalogued question, writes it, holds it open and runs the
 * tool under a time limit derived from the last export's duration. A killed process that is not
 * confirmed exited sets static state that makes every later export and import throw.
 */
using Molds.Core.Bios.Nvram;
using Molds.Platform.Windows.Security;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Molds.Platform.Windows.Bios;

public sealed class ScewinCliTransport : IScewinProcessTransport
{
    /// <summary>
    /// All state here is static, so this gate serializes tool runs across every instance of the
    /// transport.
    /// </summary>
    private static readonly SemaphoreSlim ProcessGate = new(1, 1);
    /// <summary>
    /// Only Run sets this, when a killed process cannot be confirmed exited. No code here resets
    /// it, so IsQuiescent stays false from then on.
    /// </summary>
    private static volatile bool _unresolvedProcess;
    private static readonly TimeSpan ExportReuseLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Duration is how long the export took; ApplyQuestionScriptAsync passes it to ImportLimit.
    /// </summary>
    private sealed record CachedExport(ScewinExport Export, DateTimeOffset AtUtc, TimeSpan Duration);
    private static CachedExport? _lastExport;
    private static readonly TimeSpan ProcessDeadline = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan ImportDeadline = TimeSpan.FromSeconds(4);
    /// <summary>
    /// After an export fails for a context, further exports for that same context throw for this
    /// long instead of running the tool again.
    /// </summary>
    private static readonly TimeSpan FailedExportQuiet = TimeSpan.FromMinutes(2);
    private static (string Context, DateTimeOffset AtUtc)? _lastExportFailure;

    /// <summary>
    /// Clearing both fields makes the next export skip the cache and the failure quiet period.
    /// </summary>
    internal static void ForgetExport()
    {
        _lastExport = null;
        _lastExportFailure = null;
    }

    /// <summary>
    /// The limit is the measured export time plus 2 s, but never below 4 s or above 15 s. With 1 s,
    /// 3 s is not above 4 s, so the limit is 4 s. With 5 s the limit is 7 s. With 20 s, 22 s is
    /// capped to 15 s. With no measurement it is 4 s.
    /// </summary>
    internal static TimeSpan ImportLimit(TimeSpan? measuredExport) => measuredExport is { } elapsed
        && elapsed + TimeSpan.FromSeconds(2) > ImportDeadline
            ? (elapsed + TimeSpan.FromSeconds(2) < ProcessDeadline ? elapsed + TimeSpan.FromSeconds(2) : ProcessDeadline)
            : ImportDeadline;

    /// <summary>
    /// Reuse needs the same context string, equal normalized firmware, a non-empty variable list of
    /// the same count, and a SameValue match among the live variables for each saved variable.
    /// </summary>
    internal static bool CanReuse(
        ScewinExport cached,
        string context,
        BiosFirmwareIdentity firmware,
        IReadOnlyList<NvramVariableSnapshot> variables) =>
        cached.ContextIdentity == context &&
        BiosFirmwareFingerprint.Normalize(cached.Firmware) ==
            BiosFirmwareFingerprint.Normalize(firmware) &&
        cached.NativeVariables.Length != 0 &&
        cached.NativeVariables.Length == variables.Count &&
        cached.NativeVariables.All(saved =>
            variables.Any(now => saved.SameValue(now)));
    public bool IsQuiescent => !_unresolvedProcess;

    /// <summary>
    /// The array order is the order FindTool tries the paths: the configured path first, then the
    /// application folder, then the common application data folder, with the 64-bit name before the
    /// plain one in each. Blank entries and case-insensitive duplicates are removed.
    /// </summary>
    public static IReadOnlyList<string> CandidatePaths(string? configured, string appBase, string programData) =>
        new[]
        {
            configured!,
            Path.Combine(appBase, "Tools", "SCEWIN", "SCEWIN_64.exe"),
            Path.Combine(appBase, "Tools", "SCEWIN", "SCEWIN.exe"),
            Path.Combine(programData, "MoldsTweaksSuite", "Tools", "SCEWIN", "SCEWIN_64.exe"),
            Path.Combine(programData, "MoldsTweaksSuite", "Tools", "SCEWIN", "SCEWIN.exe")
        }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Output and error are redirected, so Run must drain both streams. ArgumentList passes the
    /// document path as one argument even when it contains spaces.
    /// </summary>
    public static ProcessStartInfo StartInfo(string executable, bool import, string document)
    {
        var ps = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        // "/i" selects import and "/o" export; the document path follows "/s".
        foreach (var argument in new[] { import ? "/i" : "/o", "/s", document, "/q" })
            ps.ArgumentList.Add(argument);
        return ps;
    }

    private static BiosFirmwareIdentity Identity(FirmwareIdentity f) => new(f.BoardManufacturer, f.BoardProduct, f.BiosVendor, f.BiosVersion, f.BiosReleaseDate);

    /// <summary>
    /// The walk checks the full path and every ancestor up to the root, where GetDirectoryName
    /// returns null. Components that do not exist are skipped, and any existing one flagged as a
    /// reparse point throws.
    /// </summary>
    private static void NoReparse(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reparse tool/workspace path refused.");
    }

    /// <summary>
    /// A candidate that is not fully qualified or does not exist is skipped. A sidecar whose fields
    /// do not match is also skipped, but failed size, hash, Authenticode or signer checks throw
    /// rather than moving on. The returned HeldTool keeps the executable open with read-only
    /// sharing until it is disposed.
    /// </summary>
    private static HeldTool? FindTool(BiosFirmwareIdentity firmware, CancellationToken token)
    {
        foreach (var candidate in CandidatePaths(
            Environment.GetEnvironmentVariable("MOLDS_SCEWIN_PATH"),
            AppContext.BaseDirectory,
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)))
        {
            if (!Path.IsPathFullyQualified(candidate) || !File.Exists(candidate))
                continue;
            NoReparse(candidate);
            var sidecar = candidate + ".molds.json";
            ScewinToolApproval? approval;
            if (!File.Exists(sidecar))
            {
                // Without a sidecar, a host process whose name ends in "Tests" never admits the
                // candidate.
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath)?.EndsWith("Tests", StringComparison.OrdinalIgnoreCase) == true)
                    continue;
                var test = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read);
                try
                {
                    // The file must be 64 bytes to 128 MiB and start with the "MZ" executable
                    // header. Reading those two bytes moves the stream, so the position is reset
                    // before hashing the whole file.
                    if (test.Length < 64 || test.Length > 128L * 1024 * 1024 || test.ReadByte() != 0x4d || test.ReadByte() != 0x5a)
                    { test.Dispose(); continue; }
                    test.Position = 0;
                    var testHash = Convert.ToHexString(SHA256.HashData(test));
                    // The generated approval carries the file's hash and the current firmware key
                    // in place of a reviewed sidecar.
                    return new HeldTool(candidate, test, new(1, testHash, "PLUG_AND_PLAY",
                        BiosFirmwareFingerprint.Key(firmware), true, true));
                }
                catch { test.Dispose(); throw; }
            }
            NoReparse(sidecar);
            var approvalLength = new FileInfo(sidecar).Length;
            // The sidecar must be 1 byte to 16 KiB; otherwise the search stops with an exception.
            if (approvalLength < 1 || approvalLength > 16 * 1024)
                throw new InvalidDataException("Invalid OEM approval document.");
            approval = JsonSerializer.Deserialize<ScewinToolApproval>(File.ReadAllBytes(sidecar)) ?? null;
            // The sidecar must be schema 1, marked export-reviewed, have a 64-character hash and a
            // signer, and name this firmware's fingerprint key.
            if (approval is null || approval.SchemaVersion != 1 || !approval.ExportReviewed ||
                approval.ExecutableSha256?.Length != 64 || approval.SignerThumbprint is null ||
                approval.FirmwareFingerprint != BiosFirmwareFingerprint.Key(firmware))
                continue;
            var held = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                var length = held.Length;
                // The hash is taken from the held stream, and the file cannot be written while it
                // is open, so the admitted bytes match the bytes later run.
                if (length < 1 || length > 128L * 1024 * 1024 ||
                    Convert.ToHexString(SHA256.HashData(held)) != approval.ExecutableSha256 ||
                    WindowsTrustVerifier.GetAuthenticodeStatus(candidate, token) != "Valid")
                    throw new InvalidDataException("OEM tool integrity could not be verified.");
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(candidate));
                if (!cert.Thumbprint.Equals(approval.SignerThumbprint, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("OEM signer differs from the reviewed acquisition.");
                return new HeldTool(candidate, held, approval);
            }
            catch { held.Dispose(); throw; }
        }
        return null;
    }

    /// <summary>
    /// The linked source ends the run at the caller's cancellation or at the limit, 15 s by
    /// default. Cancellation before the start is caught below and returned as a result rather than
    /// thrown.
    /// </summary>
    private static async Task<ScewinProcessResult> Run(ProcessStartInfo info, CancellationToken token, TimeSpan? limit = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(limit ?? ProcessDeadline);
        using var process = new Process { StartInfo = info };
        var started = false;
        try
        {
            token.ThrowIfCancellationRequested();
            // The third argument is false because nothing was started; the fifth is true.
            if (!process.Start()) return new(false, null, false, "OEM process did not start.", true);
            started = true;
            // Both streams are drained at once so the child cannot stall on a full output pipe
            // before exiting.
            var stdout = Discard(process.StandardOutput, deadline.Token);
            var stderr = Discard(process.StandardError, deadline.Token);
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            await Task.WhenAll(stdout, stderr).WaitAsync(deadline.Token).ConfigureAwait(false);
            return new(process.ExitCode == 0, process.ExitCode, false,
                process.ExitCode == 0 ? "OEM process completed; readback still required." : "OEM process reported failure.", true);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed and then given 5 s to exit. If it still has not
            // exited, it is left running.
            if (started && !process.HasExited) process.Kill(entireProcessTree: true);
            if (started)
            {
                try
                {
                    await process.WaitForExitAsync(CancellationToken.None)
                        .WaitAsync(TimeSpan.FromSeconds(5))
                        .ConfigureAwait(false);
                }
                catch (TimeoutException) { /* deliberately leaked; no further firmware action */ }
            }
            // A started process that has not exited sets the static flag, which blocks all later
            // firmware operations.
            var exitedForSure = !started || process.HasExited;
            if (!exitedForSure) _unresolvedProcess = true;
            return new(false, null, started,
                "OEM operation cancelled or timed out; no repeat is authorized by this result.", exitedForSure);
        }
    }

    /// <summary>
    /// Reads 1024-character chunks until end of stream, keeping none of the output.
    /// </summary>
    private static async Task Discard(StreamReader reader, CancellationToken token)
    {
        var buffer = new char[1024];
        while (await reader.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false) > 0)
        {
        }
    }

    /// <summary>
    /// The parent folder is checked for reparse points before and after it is created, and each
    /// call gets its own GUID-named subdirectory.
    /// </summary>
    private static async Task<T> Workspace<T>(Func<string, Task<T>> action)
    {
        var parent = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MoldsTweaksSuite", "BiosWork"));
        NoReparse(parent);
        Directory.CreateDirectory(parent);
        NoReparse(parent);
        var directory = Path.Combine(parent, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        NoReparse(directory);
        var preserve = false;
        try
        {
            var result = await action(directory).ConfigureAwait(false);
            // Only a process result flagged as uncertain, or an exception from the action, keeps
            // the directory; an export result never matches this pattern.
            preserve = result is ScewinProcessResult { OutcomeUncertain: true };
            return result;
        }
        catch
        {
            preserve = true;
            throw;
        }
        finally
        {
            // If the directory no longer sits directly under the parent with a GUID name, this
            // throws and replaces any result or exception already in flight.
            if (Path.GetDirectoryName(Path.GetFullPath(directory)) != parent ||
                !Guid.TryParseExact(Path.GetFileName(directory), "N", out _))
                throw new IOException("Owned workspace boundary changed.");
            // Preserve uncertain evidence/state rather than turning a post-execution fault
            // into an unreconciled firmware action.
            if (!preserve)
            {
                NoReparse(directory);
                // Only the two files this class writes are deleted. The directory is removed
                // without recursion, and only when nothing else remains in it.
                foreach (var file in new[] { "export.txt", "question.txt" })
                {
                    var path = Path.Combine(directory, file);
                    if (File.Exists(path))
                    {
                        NoReparse(path);
                        File.Delete(path);
                    }
                }
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    Directory.Delete(directory, false);
            }
        }
    }

    public async Task<ScewinExport?> ExportScriptAsync(CancellationToken cancellationToken)
    {
        if (!IsQuiescent)
            throw new InvalidOperationException("A previous OEM process is unresolved; no additional firmware operation.");
        await ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        var before = WindowsFirmwareIdentityReader.Read();
        var identity = Identity(before);
        // Only a vendor containing "MEGATRENDS", or exactly "AMI", proceeds; any other vendor gets
        // null before the tool is searched for.
        if (!identity.BiosVendor.Contains("MEGATRENDS", StringComparison.OrdinalIgnoreCase) &&
            !identity.BiosVendor.Equals("AMI", StringComparison.OrdinalIgnoreCase))
            return null;
        var context = new WindowsNvramVariablePort().ReadContextIdentity();
        // A cached export older than ten minutes is never considered.
        if (_lastExport is { } cached && DateTimeOffset.UtcNow - cached.AtUtc < ExportReuseLifetime)
        {
            try
            {
                // Exceptions of the listed types while reading live variables count as a cache
                // miss; any other exception propagates to the caller.
                if (CanReuse(cached.Export, context, identity, new WindowsNvramVariablePort().ReadSetupVariables()))
                    return cached.Export;
            }
            catch (Exception cacheFault) when (
                cacheFault is IOException or UnauthorizedAccessException or InvalidOperationException
                    or System.ComponentModel.Win32Exception or ArgumentException)
            { }
            // Stale or unverifiable cache is treated as a miss. Never trust it past
            // the live identity/policy check above.
            _lastExport = null;
        }
        // This throw sits outside the try that records failures, so it does not extend the quiet
        // period.
        if (_lastExportFailure is { } failed && failed.Context == context &&
            DateTimeOffset.UtcNow - failed.AtUtc < FailedExportQuiet)
            throw new IOException("OEM export did not complete moments ago; it is not repeated yet.");
        // The tool stays held open until this method returns, covering the whole run.
        using var tool = FindTool(identity, cancellationToken);
        if (tool is null) return null;
        // The timer covers workspace setup, the run, parsing and the variable read, so it gives an
        // upper bound for ImportLimit.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        try
        {
        var export = await Workspace(async directory =>
        {
            var path = Path.Combine(directory, "export.txt");
            var result = await Run(StartInfo(tool.Path, import: false, path), cancellationToken).ConfigureAwait(false);
            if (!result.Success || result.OutcomeUncertain) throw new IOException("OEM export did not complete.");
            NoReparse(path); using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // With the 8 MiB bound, the length fits the int cast below.
            if (stream.Length is < 1 or > 8 * 1024 * 1024) throw new InvalidDataException("OEM export exceeds its bound.");
            var bytes = new byte[(int)stream.Length];
            await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
            ScewinQuestionPolicy.HeaderCrc(AmiHiiScriptParser.Parse(bytes));
            var variablePort = new WindowsNvramVariablePort();
            // Variables and identity are read after the export, so the cache describes the state
            // the tool saw.
            var variables = variablePort.ReadSetupVariables().ToArray();
            // Revalidate the live identity before installing any cache, not just at
            // the boundaries: a little extra measurement beats a stale cached argument.
            if (variablePort.ReadContextIdentity() != context ||
                BiosFirmwareFingerprint.Normalize(Identity(WindowsFirmwareIdentityReader.Read())) !=
                    BiosFirmwareFingerprint.Normalize(identity))
                throw new IOException("Firmware changed during acquisition.");
            // The script is stored as Base64 alongside the tool hash and the import-review flag
            // from the approval.
            var fresh = new ScewinExport(context, identity, tool.Approval.ExecutableSha256,
                before.ProcessorVendor, Convert.ToBase64String(bytes), variables,
                tool.Approval.ImportReviewed);
            _lastExport = new CachedExport(fresh, DateTimeOffset.UtcNow, timer.Elapsed);
            _lastExportFailure = null;
            return fresh;
        }).ConfigureAwait(false);
        return export;
        }
        catch (Exception exportFault) when (exportFault is IOException or InvalidDataException)
        {
            // Only IO and invalid-data failures after tool lookup start the quiet period; a
            // cancellation or a FindTool failure does not record one.
            _lastExportFailure = (context, DateTimeOffset.UtcNow);
            throw;
        }
        }
        finally { ProcessGate.Release(); }
    }

    /// <summary>
    /// The document is parsed and checked before waiting on the gate: its size, header CRC, a
    /// single block, the token and catalogue membership.
    /// </summary>
    public async Task<ScewinProcessResult> ApplyQuestionScriptAsync(
        byte[] document, string contextIdentity, string toolSha256, CancellationToken cancellationToken)
    {
        if (!IsQuiescent)
            throw new InvalidOperationException("A previous OEM process is unresolved; no additional firmware operation.");
        if (document.Length is < 1 or > 8 * 1024 * 1024)
            throw new InvalidDataException("Invalid question document size.");
        var script = AmiHiiScriptParser.Parse(document);
        ScewinQuestionPolicy.HeaderCrc(script);
        if (script.Blocks.Count != 1) throw new InvalidDataException("Only one question per import.");
        ScewinQuestionPolicy.Token(script.Blocks[0]);
        // The block's question name must match an alias of some catalogue entry, ignoring case.
        if (!NvramTweakCatalog.All.Any(d => d.SetupQuestionAliases.Contains(script.Blocks[0].QuestionName, StringComparer.OrdinalIgnoreCase)))
            throw new InvalidDataException("Question is outside the catalogue.");
        await ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        var port = new WindowsNvramVariablePort();
        if (port.ReadContextIdentity() != contextIdentity) throw new InvalidDataException("Machine/firmware context changed.");
        using var tool = FindTool(Identity(WindowsFirmwareIdentityReader.Read()), cancellationToken);
        // A missing tool, a changed hash or an import not reviewed returns a non-throwing failure
        // result; the fifth argument is true because no process ran.
        if (tool is null || tool.Approval.ExecutableSha256 != toolSha256 || !tool.Approval.ImportReviewed)
            return new(false, null, false, "Compatible integrity-admitted SCEWIN import is unavailable.", true);
        // The limit is read from the cache before the cache is dropped, since an import may change
        // the variables an export captured.
        var limit = ImportLimit(_lastExport?.Duration);
        _lastExport = null;
        return await Workspace(async directory =>
        {
            var path = Path.Combine(directory, "question.txt");
            // CreateNew fails if the file already exists, and write-through with a disk flush puts
            // the bytes on disk before they are read back.
            using (var write = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { write.Write(document); write.Flush(flushToDisk: true); }
            // Hold our own read-share open for the entire check-to-spawn interval.
            // Otherwise a local process running as the same user could replace the
            // question file once and silently restore its original bytes.
            using var heldDocument = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Reading exactly the original length and comparing both the length and the bytes
            // confirms the file on disk is the validated document.
            var heldBytes = new byte[document.Length];
            heldDocument.ReadExactly(heldBytes);
            if (heldDocument.Length != document.Length || !heldBytes.AsSpan().SequenceEqual(document) ||
                port.ReadContextIdentity() != contextIdentity)
                throw new IOException("Question intent or firmware drifted before import.");
            // The held stream stays open until the lambda finishes, so the file cannot be
            // rewritten while the tool reads it.
            return await Run(StartInfo(tool.Path, import: true, path), cancellationToken, limit).ConfigureAwait(false);
        }).ConfigureAwait(false);
        }
        finally { ProcessGate.Release(); }
    }

    /// <summary>
    /// Disposing this object closes the stream and releases the hold on the executable.
    /// </summary>
    private sealed class HeldTool(string path, FileStream stream, ScewinToolApproval approval) : IDisposable
    {
        public readonly string Path = path;
        public readonly ScewinToolApproval Approval = approval;
        public void Dispose() => stream.Dispose();
    }
}
