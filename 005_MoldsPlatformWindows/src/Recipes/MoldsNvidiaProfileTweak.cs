/*
 * Keeps a retired NVIDIA profile tweak id available as a read-only entry whose lifecycle methods
 * change no system state. The constructor accepts only the molds.nvidia.apply-nvpi identity and
 * rewrites its metadata to excluded and read-only. Detection, apply and verify return Blocked with
 * one shared message, and backup capture throws. Rollback only validates an old receipt through
 * ReadLegacyBackup, then reports Blocked for a well-formed receipt and Fail for a malformed one.
 */
using System.IO;
using System.Text.Json;
using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Legacy receipt payload: all three properties are required, the two flags as JSON booleans and
/// the label as a non-blank string.
/// </summary>
internal sealed record MoldsNvidiaProfileBackup(
    bool WasActive,
    bool CouldRestore,
    string StatusLabel);

/// <summary>
/// Historical, nonmutating compatibility control for the pinned DRS profile.
/// The exact recovery control remains available through the dedicated service.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsNvidiaProfileTweak : Molds.Core.Contracts.ITweak
{
    /// <summary>
    /// An exact, ordinal-compared identity, required both of the metadata passed to the constructor
    /// and of any receipt read back.
    /// </summary>
    internal const string TweakId = "molds.nvidia.apply-nvpi";
    internal const string Limitation =
        "Historical profile compatibility only. New application is retired; exact recovery through this legacy control is unavailable. Use the NVIDIA Profile feature for current comparison and owned Restore Original.";

    public MoldsNvidiaProfileTweak(TweakMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // Any other id throws ArgumentException, so this type cannot wrap a different tweak.
        if (!string.Equals(metadata.Id, TweakId, StringComparison.Ordinal))
        {
            throw new ArgumentException("The historical NVIDIA profile wrapper requires its exact identity.", nameof(metadata));
        }

        // The with-expression copies the caller's metadata and overrides only these three members.
        Metadata = metadata with
        {
            // Recorded here because this compatibility type is retained,
            // but intentionally has not been added to the immutable catalog.
            Decision = ProductDecision.Excluded,
            Reversibility = Reversibility.ReadOnly,
            Evidence =
            [
                "Pinned historical 33-entry NVIDIA profile retained for provenance and shared-service compatibility.",
                "The scalar legacy receipt does not prove association with the current protected global-profile owner.",
                "The dedicated NVIDIA Profile service retains separately qualified detection and owned Restore Original."
            ]
        };
    }

    public TweakMetadata Metadata { get; }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(TweakDetection.Blocked(Limitation));
    }

    /// <summary>
    /// Throws instead of returning a result, so no new receipt of this type can be produced.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => throw new InvalidOperationException(Limitation);

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => ValueTask.FromResult(OperationResult.Blocked(Limitation));

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => ValueTask.FromResult(OperationResult.Blocked(Limitation));

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        try
        {
            // The parsed value is discarded; only whether the call throws matters, because that
            // decides between Blocked and Fail.
            _ = ReadLegacyBackup(backup);
            // A complete historical scalar is evidence of an old observation,
            // not proof that the current DRS owner was changed by this wrapper.
            return ValueTask.FromResult(OperationResult.Blocked(Limitation));
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or ArgumentNullException)
        {
            // Only these three exception types become Fail, and ArgumentNullException covers a
            // null backup; any other exception propagates to the caller.
            return ValueTask.FromResult(OperationResult.Fail(
                "The historical NVIDIA profile receipt is invalid or incomplete. It was retained; no global profile operation was attempted."));
        }
    }

    /// <summary>
    /// Checks run in order: a null backup throws ArgumentNullException; a wrong id, a schema other
    /// than 1 or a blank payload throws InvalidDataException; unparseable JSON throws JsonException
    /// from Parse; then RequireFields is called for the three names before their kinds are checked.
    /// </summary>
    internal static MoldsNvidiaProfileBackup ReadLegacyBackup(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        if (!string.Equals(backup.TweakId, TweakId, StringComparison.Ordinal) ||
            backup.SchemaVersion != 1 || string.IsNullOrWhiteSpace(backup.PayloadJson))
        {
            throw new InvalidDataException("The historical NVIDIA profile receipt identity or schema is unsupported.");
        }
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        MoldsRegistryBundleTweak.RequireFields(root, nameof(MoldsNvidiaProfileBackup.WasActive),
            nameof(MoldsNvidiaProfileBackup.CouldRestore), nameof(MoldsNvidiaProfileBackup.StatusLabel));
        var wasActive = root.GetProperty(nameof(MoldsNvidiaProfileBackup.WasActive));
        var couldRestore = root.GetProperty(nameof(MoldsNvidiaProfileBackup.CouldRestore));
        var status = root.GetProperty(nameof(MoldsNvidiaProfileBackup.StatusLabel));
        // Example: a payload with "WasActive":"true" holds a string, not a JSON boolean, and is
        // rejected, and a StatusLabel of only whitespace is rejected too.
        if ((wasActive.ValueKind != JsonValueKind.True && wasActive.ValueKind != JsonValueKind.False) ||
            (couldRestore.ValueKind != JsonValueKind.True && couldRestore.ValueKind != JsonValueKind.False) ||
            status.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(status.GetString()))
        {
            throw new InvalidDataException("The complete historical scalar observation is required.");
        }
        // The null-forgiving GetString relies on the String-kind and non-blank checks above.
        return new MoldsNvidiaProfileBackup(wasActive.GetBoolean(), couldRestore.GetBoolean(), status.GetString()!);
    }
}
