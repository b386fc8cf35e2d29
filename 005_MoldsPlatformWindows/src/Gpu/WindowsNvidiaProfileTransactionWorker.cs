/*
 * Runs as a command-line mode of the application that re-launches itself elevated, so NVIDIA
 * driver profile work happens in a separate administrator process. The caller side builds a runas
 * start request carrying the command switch, an operation, a profile slot and a fresh request id,
 * then either polls for a launch handshake or waits for exit and reads the result published under
 * that id. The worker side checks the argument shape, the allowlist, administrator membership and,
 * for some operations, an Elite licence before handing off to the profile service. Both sides go
 * through the same allowlist.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Molds.Platform.Windows.Gpu;

public static class WindowsNvidiaProfileTransactionWorker
{
    public const string CommandSwitch = "--molds-nvidia-profile-worker";
    private const int WorkerTimeoutMilliseconds = 300_000;

    /// <summary>
    /// Returns false only when the first argument is not the command switch, so the normal
    /// application can start. Once the switch is seen it returns true and reports the outcome in
    /// exitCode: 64 for a bad command, 740 when not elevated, 5 when the licence gate fails, and
    /// otherwise 0 or 1 from the service result.
    /// </summary>
    public static bool TryRunCommand(IReadOnlyList<string> arguments, out int exitCode)
    {
        exitCode = 0;
        if (arguments.Count == 0 || !arguments[0].Equals(CommandSwitch, StringComparison.Ordinal))
        {
            return false;
        }
        if (!TryParseAllowlistedCommand(arguments, out var operation, out var profileId, out var requestId))
        {
            exitCode = 64;
            return true;
        }
        if (!IsAdministrator())
        {
            exitCode = 740;
            return true;
        }
        // The restore transaction must remain recoverable on downgraded or unlicensed
        // installations. Only normal elevated application work is licence-gated.
        if ((operation.Equals("apply-smart", StringComparison.Ordinal)
                || operation.Equals("inspect", StringComparison.Ordinal))
            && !IsEliteLicensedOnThisPc())
        {
            exitCode = 5;
            return true;
        }

        // Inspect launches the interactive inspector and writes a launch result; every other
        // allowlisted operation runs as a worker transaction keyed by requestId.
        var service = new WindowsNvidiaProfileService();
        var result = operation.Equals("inspect", StringComparison.Ordinal)
            ? service.ExecuteElevatedInteractiveInspectorAndWriteLaunchResult(requestId)
            : service.ExecuteElevatedWorkerAndWriteResult(operation, profileId, requestId);
        exitCode = result.Succeeded ? 0 : 1;
        return true;
    }

    /// <summary>
    /// Polls for the handshake every 100 ms for up to 30 seconds. It returns as soon as a result is
    /// read, and stops early if the worker exits without one. A worker that is still running is
    /// left alive.
    /// </summary>
    internal static NvidiaProfileOperationResult InvokeElevatedInteractiveInspector()
    {
        // The 32-digit "N" form is the exact form TryParseAllowlistedCommand accepts in the
        // worker.
        var requestId = Guid.NewGuid().ToString("N");
        var start = CreateElevatedCurrentProcessStartInfo();
        start.ArgumentList.Add(CommandSwitch);
        start.ArgumentList.Add("inspect");
        start.ArgumentList.Add("none");
        start.ArgumentList.Add(requestId);
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException(
                "Windows did not start the elevated NVIDIA Profile Inspector worker.");
        var service = new WindowsNvidiaProfileService();
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(30))
        {
            var launched = service.ReadWorkerResult(requestId, "inspect");
            if (launched is not null)
            {
                return launched;
            }
            if (process.HasExited)
            {
                break;
            }
            Thread.Sleep(100);
        }
        return new NvidiaProfileOperationResult(false, false, false,
            process.HasExited
                ? $"The elevated Inspector worker exited with code {process.ExitCode} before a validated launch handshake."
                : "The elevated Inspector worker did not publish a validated launch handshake within 30 seconds; it was not killed and retains safe coordination if still running.");
    }

    /// <summary>
    /// Blocks for up to WorkerTimeoutMilliseconds, which is five minutes. On timeout it kills the
    /// worker's whole process tree and throws. After a normal exit it returns the published result,
    /// or a failure that carries the exit code.
    /// </summary>
    internal static NvidiaProfileOperationResult InvokeElevated(string operation, string? profileId = null)
    {
        if (!IsAllowlistedOperation(operation, profileId))
        {
            throw new ArgumentException("The NVIDIA profile worker operation is not allowlisted.", nameof(operation));
        }

        var requestId = Guid.NewGuid().ToString("N");
        var start = CreateElevatedCurrentProcessStartInfo();
        start.ArgumentList.Add(CommandSwitch);
        start.ArgumentList.Add(operation);
        start.ArgumentList.Add(profileId ?? "none");
        start.ArgumentList.Add(requestId);
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException(
                "Windows did not start the elevated NVIDIA profile transaction worker.");
        if (!process.WaitForExit(WorkerTimeoutMilliseconds))
        {
            // The InvalidOperationException is swallowed because the process may exit between the
            // wait and the kill.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw new TimeoutException(
                "The elevated NVIDIA profile transaction worker did not finish in five minutes.");
        }
        var service = new WindowsNvidiaProfileService();
        var result = service.ReadWorkerResult(requestId, operation);
        if (result is not null)
        {
            return result;
        }
        return new NvidiaProfileOperationResult(false, false, false,
            $"The elevated NVIDIA profile transaction worker returned exit code {process.ExitCode} without a validated result.");
    }

    /// <summary>
    /// Only apply-smart, restore, smoke and inspect pass, and each only when no profile id is
    /// given; "apply" and any other name are rejected.
    /// </summary>
    internal static bool IsAllowlistedOperation(string operation, string? profileId) =>
        operation switch
        {
            "apply" => false,
            "apply-smart" => profileId is null,
            "restore" => profileId is null,
            "smoke" => profileId is null,
            "inspect" => profileId is null,
            _ => false,
        };

    /// <summary>
    /// Paths are compared after full-path normalisation and without regard to case, so
    /// "C:\Tools\..\Tools\x.exe" matches "c:\tools\x.exe". The process must also still be running
    /// and have a non-zero main window handle.
    /// </summary>
    internal static bool IsVerifiedInteractiveLaunchHandshake(
        bool processExited,
        nint mainWindowHandle,
        string? actualExecutablePath,
        string expectedExecutablePath) =>
        !processExited
        && mainWindowHandle != IntPtr.Zero
        && actualExecutablePath is not null
        && Path.GetFullPath(actualExecutablePath)
            .Equals(Path.GetFullPath(expectedExecutablePath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any running count above zero blocks a launch.
    /// </summary>
    internal static bool ExistingCanonicalInspectorBlocksLaunch(int runningProcessCount) =>
        runningProcessCount > 0;

    /// <summary>
    /// Requires exactly four arguments: the switch, the operation, a profile id or "none", and a
    /// request id in the 32-hex-digit "N" Guid form. For example, switch, "restore", "none", id
    /// gives a null profileId and passes, but "restore", "abc", id fails the allowlist. Operation
    /// and profileId are already assigned when it returns false from the allowlist.
    /// </summary>
    internal static bool TryParseAllowlistedCommand(
        IReadOnlyList<string> arguments,
        out string operation,
        out string? profileId,
        out string requestId)
    {
        operation = string.Empty;
        profileId = null;
        requestId = string.Empty;
        if (arguments.Count != 4 || !Guid.TryParseExact(arguments[3], "N", out _))
        {
            return false;
        }
        operation = arguments[1];
        profileId = arguments[2].Equals("none", StringComparison.Ordinal) ? null : arguments[2];
        requestId = arguments[3];
        return IsAllowlistedOperation(operation, profileId);
    }


    /// <summary>
    /// UseShellExecute must be true for the runas verb to prompt for elevation. When the host is
    /// dotnet.exe, the entry assembly path is added first so the elevated host runs this same
    /// application before the caller appends its worker arguments.
    /// </summary>
    private static ProcessStartInfo CreateElevatedCurrentProcessStartInfo()
    {
        var assemblyPath = System.Reflection.Assembly.GetEntryAssembly()?.Location
            ?? throw new InvalidOperationException(
                "The NVIDIA profile worker host assembly could not be resolved.");
        var processPath = Environment.ProcessPath
            ?? throw new InvalidOperationException(
                "The NVIDIA profile worker host process could not be resolved.");
        var start = new ProcessStartInfo
        {
            FileName = processPath,
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory,
        };
        if (Path.GetFileName(processPath).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            start.ArgumentList.Add(assemblyPath);
        }
        return start;
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    // Only an existing, hardware-bound, verified Elite certificate can authorise the
    // unattended NVIDIA driver profile actuator. Administrator status alone is not an entitlement.
    private static bool IsEliteLicensedOnThisPc()
    {
        try
        {
            // The hardware digest is used three ways: as the vault's key source, as the required
            // bound hash and as the certificate's hardware binding.
            var hardware = Licensing.MoldsHardwareId.ComputeCurrent();
            var vault = new Licensing.LicenseVaultStore(null, () => hardware.Digest);
            var loaded = vault.Load();
            if (loaded is null || loaded.State != Licensing.LicenseVaultState.Ok
                || loaded.Record is not { } record
                || !string.Equals(record.BoundHwidHash, hardware.Digest,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The certificate is checked against the product trust anchors, the hardware digest,
            // the stored full key and the current UTC time.
            var check = Application.Licensing.LicenseCertificateCodec.Verify(
                Application.Licensing.LicenseCertificateCodec.FromJson(record.CertificateJson),
                Application.Licensing.LicenseTrustAnchors.ForProduct,
                hardware.Digest,
                record.FullLicenseKey,
                DateTimeOffset.UtcNow);
            // The verified certificate tier must be Elite. A stored tier, if present, must also
            // parse to Elite, so a mismatched record fails.
            return check.IsValid
                && check.Tier == Application.Licensing.MoldsTier.Elite
                && (record.Tier is null || Application.Licensing.MoldsTiers.Parse(record.Tier) == Application.Licensing.MoldsTier.Elite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or FormatException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for the nested result, while
    /// the record's own property names are fixed by attributes.
    /// </summary>
    private static readonly JsonSerializerOptions ResultJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Pairs the result with schemaVersion, requestId and operation, so a reader can check that a
    /// published document belongs to its own request.
    /// </summary>
    internal sealed record WorkerResultDocument(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("requestId")] string RequestId,
        [property: JsonPropertyName("operation")] string Operation,
        [property: JsonPropertyName("result")] NvidiaProfileOperationResult Result)
    {
        public string Serialize()
        {
            return JsonSerializer.Serialize(this, ResultJson);
        }

        /// <summary>
        /// Returns null when the JSON text is the literal null, and throws JsonException on
        /// malformed input.
        /// </summary>
        public static WorkerResultDocument? Deserialize(string json)
        {
            return JsonSerializer.Deserialize<WorkerResultDocument>(json, ResultJson);
        }
    }
}
