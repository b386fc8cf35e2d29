using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Opens one Windows program, such as a settings window. Whatever is chosen inside that program is
/// outside MOLDS: nothing is acquired beforehand and nothing is restored afterwards.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsProcessActionTweak : ITweak
{
    private readonly string _fileName;
    private readonly string _arguments;
    /// <summary>
    /// When false, Detect is NotApplicable, capture throws, and Apply and Verify are Blocked; the
    /// program is never started.
    /// </summary>
    private readonly bool _available;
    private readonly string _completedMessage;

    /// <param name="available">False keeps the action unavailable; the program is never started.</param>
    public MoldsProcessActionTweak(TweakMetadata metadata, string fileName, string arguments, bool available, string completedMessage)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentException.ThrowIfNullOrWhiteSpace(completedMessage);
        _fileName = fileName;
        _arguments = arguments;
        _available = available;
        _completedMessage = completedMessage;
    }

    public TweakMetadata Metadata { get; }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_available) return ValueTask.FromResult(TweakDetection.NotApplicable(Metadata.Description));
        // File.Exists resolves a relative name against the current directory, not the search path.
        // A bare program name therefore reads as not present unless that directory holds it.
        return ValueTask.FromResult(File.Exists(_fileName)
            ? TweakDetection.Applicable($"{Metadata.Name} can be started.")
            : TweakDetection.NotApplicable($"{Path.GetFileName(_fileName)} is not present on this system."));
    }

    /// <summary>
    /// The receipt names only the program that was started; there is no prior state to keep.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_available) throw new InvalidOperationException(Metadata.Description);
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(new { Program = Path.GetFileName(_fileName) }),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal) { ["restore"] = "none-direct-action" }
        });
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_available) return ValueTask.FromResult(OperationResult.Blocked(Metadata.Description));
        try
        {
            // The handle is disposed at once. The program keeps running and is not waited for, so
            // Ok means only that a process was started.
            using var process = Process.Start(new ProcessStartInfo(_fileName, _arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = Environment.SystemDirectory,
            });
            return ValueTask.FromResult(process is null
                ? OperationResult.Fail($"{Path.GetFileName(_fileName)} could not be started.")
                : OperationResult.Ok(_completedMessage));
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return ValueTask.FromResult(OperationResult.Fail($"{Path.GetFileName(_fileName)} could not be started ({exception.GetType().Name})."));
        }
    }

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Nothing is read back here. Ok reflects only that the action is available.
        return ValueTask.FromResult(_available
            ? OperationResult.Ok(_completedMessage + " Choices made in that program are not verified by MOLDS.")
            : OperationResult.Blocked(Metadata.Description));
    }

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // A foreign receipt is a failure. This control's own receipt is Blocked, because there is
        // nothing to restore.
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal))
            return ValueTask.FromResult(OperationResult.Fail("The action receipt belongs to a different control."));
        return ValueTask.FromResult(OperationResult.Blocked(
            "MOLDS does not restore choices made in the opened program; nothing was changed."));
    }
}
