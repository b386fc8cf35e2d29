/*
 * Builds a recovery folder of GPU-related system evidence under local application data and returns
 * what was captured. It writes a JSON snapshot of the system profile, exports from four Windows
 * tools and a plain-text note, then a manifest giving the size and SHA-256 of every file in the
 * folder. CreateAsync runs these steps in a fixed order and passes the shared captured and
 * warnings lists to CaptureCommandAsync. CaptureCommandAsync adds a name to captured only when its
 * tool exits with 0 and its file exists. GpuRecoveryBundleResult then judges completeness from
 * those two lists.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Gpu;

public sealed record GpuRecoveryBundleResult
{
    /// <summary>
    /// These are the six files CreateAsync writes besides the manifest. IsComplete needs each of
    /// them in CapturedItems, matched without regard to case.
    /// </summary>
    private static readonly string[] RequiredEvidenceItems =
    [
        "gpu-system-profile.json",
        "display-driver-inventory.xml",
        "graphics-class.reg",
        "graphics-scheduler.reg",
        "current-boot-entry.txt",
        "nvidia-profile-backup.txt",
    ];

    public required string DirectoryPath { get; init; }
    public required string ManifestPath { get; init; }
    public required IReadOnlyList<string> CapturedItems { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
    /// <summary>
    /// Both conditions must hold. A failed bcdedit run, for example, adds a warning and leaves
    /// current-boot-entry.txt out of CapturedItems, so the result is false on either count.
    /// </summary>
    public bool IsComplete => Warnings.Count == 0 &&
        RequiredEvidenceItems.All(required => CapturedItems.Contains(
            required, StringComparer.OrdinalIgnoreCase));
}

[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsGpuRecoveryBundleService
{
    /// <summary>
    /// Web defaults write property names in camelCase, so the snapshot and the manifest use keys
    /// such as capturedAt. Indentation keeps the files readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(
        JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// One runner is created per service instance and reused for every tool call.
    /// </summary>
    private readonly Processes.WindowsCommandRunner _commands = new();

    public async ValueTask<GpuRecoveryBundleResult> CreateAsync(
        SystemProfile profile,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        cancellationToken.ThrowIfCancellationRequested();

        string root = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "MoldsTweaksSuite",
            "GpuLab",
            "RecoveryBundles");
        // The folder name is a UTC time stamp to the second followed by a 32-hex-digit GUID with
        // no hyphens, so two bundles started in the same second still get separate folders.
        string directory = Path.Combine(
            root,
            $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        // This also creates the root path if it is missing.
        Directory.CreateDirectory(directory);

        List<string> captured = [];
        List<string> warnings = [];
        string profilePath = Path.Combine(directory, "gpu-system-profile.json");
        // Only the eight listed capability keys are copied into the snapshot; any other capability
        // entries are dropped.
        var profileSnapshot = new
        {
            CapturedAt = DateTimeOffset.UtcNow,
            profile.OperatingSystem,
            WindowsVersion = profile.OperatingSystemVersion.ToString(),
            profile.Architecture,
            profile.IsElevated,
            profile.ComputerIdentity,
            profile.PowerSource,
            profile.GraphicsAdapters,
            GpuProtocolEvidence = profile.Capabilities
                .Where(static item => item.Key is
                    "WindowsBuild" or "WindowsRevision" or
                    "DisplayVersion" or "SafeModeActive" or
                    "HagsRegistryMode" or "NetworkAvailable" or
                    "PendingReboot" or "BitLockerProtectionStatus")
                .ToDictionary(static item => item.Key, static item => item.Value),
        };
        // This write is not wrapped in a try, so a failure here escapes CreateAsync, unlike the
        // tool captures that follow.
        await File.WriteAllBytesAsync(
            profilePath,
            JsonSerializer.SerializeToUtf8Bytes(
                profileSnapshot,
                JsonOptions),
            cancellationToken);
        captured.Add(Path.GetFileName(profilePath));

        // pnputil writes its own output file, so the path in the arguments must equal directory
        // plus the first argument; CaptureCommandAsync checks that combined path to decide
        // success.
        await CaptureCommandAsync(
            "display-driver-inventory.xml",
            Path.Combine(
                Environment.SystemDirectory,
                "pnputil.exe"),
            [
                "/enum-drivers",
                "/class",
                "Display",
                "/files",
                "/format",
                "xml",
                "/output-file",
                Path.Combine(directory, "display-driver-inventory.xml"),
            ],
            outputWrittenByCommand: true,
            directory,
            captured,
            warnings,
            cancellationToken);
        // The reg export of the class key named by the GUID uses /y so that an existing file is
        // overwritten without a prompt.
        await CaptureCommandAsync(
            "graphics-class.reg",
            Path.Combine(
                Environment.SystemDirectory,
                "reg.exe"),
            [
                "export",
                "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\" +
                    "{4d36e968-e325-11ce-bfc1-08002be10318}",
                Path.Combine(directory, "graphics-class.reg"),
                "/y",
            ],
            outputWrittenByCommand: true,
            directory,
            captured,
            warnings,
            cancellationToken);
        await CaptureCommandAsync(
            "graphics-scheduler.reg",
            Path.Combine(
                Environment.SystemDirectory,
                "reg.exe"),
            [
                "export",
                "HKLM\\SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers",
                Path.Combine(directory, "graphics-scheduler.reg"),
                "/y",
            ],
            outputWrittenByCommand: true,
            directory,
            captured,
            warnings,
            cancellationToken);
        // bcdedit prints to standard output, so false makes CaptureCommandAsync save that text
        // itself.
        await CaptureCommandAsync(
            "current-boot-entry.txt",
            Path.Combine(
                Environment.SystemDirectory,
                "bcdedit.exe"),
            ["/enum", "{current}", "/v"],
            outputWrittenByCommand: false,
            directory,
            captured,
            warnings,
            cancellationToken);

        string instructionsPath = Path.Combine(
            directory,
            "nvidia-profile-backup.txt");
        // The note is written and counted as captured whatever happened with the tools before it.
        await File.WriteAllTextAsync(
            instructionsPath,
            "Before DDU, export all customized NVIDIA profiles with the " +
                "official NVIDIA Profile Inspector.\r\n" +
                "Keep that .nip file in this recovery bundle. Do not import " +
                "the supplied reference 'hidden nip latency.nip': it is " +
                "global, opaque, and not driver-version mapped.\r\n",
            cancellationToken);
        captured.Add(Path.GetFileName(instructionsPath));

        string manifestPath = Path.Combine(
            directory,
            "recovery-manifest.json");
        // Manifest entries come from the files actually on disk, not from the captured list. A
        // failed bcdedit run still leaves its standard-output file, which is therefore hashed even
        // though a warning names it.
        var files = new List<object>();
        // Sorting makes the order of manifest entries the same from run to run.
        foreach (string file in Directory.EnumerateFiles(directory)
            .Order(StringComparer.OrdinalIgnoreCase))
        {
            if (string.Equals(file, manifestPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Each file is read once, in order, through a 64 KiB buffer.
            await using var stream = new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                65536,
                FileOptions.Asynchronous |
                    FileOptions.SequentialScan);
            byte[] hash = await SHA256.HashDataAsync(
                stream,
                cancellationToken);
            // Length is the size of the file, so reading it after the hash has consumed the stream
            // still gives the full byte count.
            files.Add(new
            {
                Name = Path.GetFileName(file),
                Bytes = stream.Length,
                Sha256 = Convert.ToHexString(hash),
            });
        }

        // The manifest repeats the captured and warnings lists so that the folder can be judged
        // without the returned result.
        await File.WriteAllBytesAsync(
            manifestPath,
            JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    SchemaVersion = 1,
                    CapturedAt = DateTimeOffset.UtcNow,
                    Purpose = "MOLDS GPU Lab pre-DDU recovery evidence",
                    Limitation = "This bundle is evidence and exact Registry " +
                        "export data; it is not a blind one-click restore package.",
                    CapturedItems = captured,
                    Warnings = warnings,
                    Files = files,
                },
                JsonOptions),
            cancellationToken);

        return new GpuRecoveryBundleResult
        {
            DirectoryPath = directory,
            ManifestPath = manifestPath,
            CapturedItems = captured,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// With shell execution, the directory path opens in the shell's default handler for folders. A
    /// missing folder throws instead of starting anything.
    /// </summary>
    public static void OpenDirectory(string directoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        if (!Directory.Exists(directoryPath))
        {
            throw new DirectoryNotFoundException(
                "The GPU recovery bundle directory no longer exists.");
        }

        _ = Process.Start(new ProcessStartInfo
        {
            FileName = directoryPath,
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Runs one tool and records its outcome under fileName. When outputWrittenByCommand is false,
    /// the tool's standard output is saved to the file first, whatever the exit code. Only IO,
    /// invalid-operation and access failures become warnings. Cancellation and every other
    /// exception propagate, leaving a partial folder with no manifest.
    /// </summary>
    private async ValueTask CaptureCommandAsync(
        string fileName,
        string executable,
        IReadOnlyList<string> arguments,
        bool outputWrittenByCommand,
        string directory,
        ICollection<string> captured,
        ICollection<string> warnings,
        CancellationToken cancellationToken)
    {
        try
        {
            Processes.WindowsCommandResult result = await _commands.RunAsync(
                executable,
                arguments,
                cancellationToken);
            string outputPath = Path.Combine(directory, fileName);
            if (!outputWrittenByCommand)
            {
                await File.WriteAllTextAsync(
                    outputPath,
                    result.StandardOutput,
                    cancellationToken);
            }

            // Both tests are needed, because a tool whose output is saved here always leaves a
            // file even when it fails. A nonzero exit adds a warning, and the file stays on disk
            // uncounted.
            if (result.ExitCode == 0 && File.Exists(outputPath))
            {
                captured.Add(fileName);
                return;
            }

            warnings.Add($"{fileName}: command exit code {result.ExitCode}.");
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or
                UnauthorizedAccessException)
        {
            // Only the exception's type name is kept, so the warning carries no message text.
            warnings.Add($"{fileName}: {exception.GetType().Name}.");
        }
    }
}
