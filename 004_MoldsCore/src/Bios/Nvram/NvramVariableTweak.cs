/*
 * Changes a single offset inside one whole UEFI variable through INvramVariablePort, keeping a
 * full snapshot of the original so it can be verified and restored. The calls must come in order.
 * DetectAsync evaluates the live variable and returns its hash as a fingerprint.
 * CaptureBackupAsync reads the variable again, requires the same fingerprint, builds the post-edit
 * bytes and holds the result in _prepared. ApplyAsync uses that capture only once: it rechecks for
 * drift, writes, reads back and records _attempted, which VerifyAsync then checks. RollbackAsync
 * rebuilds the capture from the persisted artifact, and writes the original back only if the
 * variable still holds exactly the applied bytes.
 */
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Bios.Nvram;

/// <summary>Live single-offset NVRAM recipe with a full variable snapshot.</summary>
public sealed class NvramVariableTweak : ITweak
{
    private readonly NvramOffsetBinding _binding;
    private readonly INvramVariablePort _port;
    /// <summary>
    /// This is queried again by detect, capture and apply. The two-argument constructor passes ()
    /// =&gt; false, so detection reports Blocked and capture throws.
    /// </summary>
    private readonly Func<bool> _writesQualified;
    /// <summary>
    /// CaptureBackupAsync sets this and ApplyAsync takes it. Because it is consumed, a second apply
    /// without a new capture is Blocked.
    /// </summary>
    private Saved? _prepared;
    /// <summary>
    /// Set just before the write and kept even if the write fails. VerifyAsync checks against it.
    /// </summary>
    private Saved? _attempted;

    public NvramVariableTweak(NvramOffsetBinding binding, INvramVariablePort port, Func<bool> writesQualified)
    {
        // Validation runs on the caller's binding before anything is stored.
        NvramOffsetPolicy.ValidateBinding(binding);
        // AllowedHex is copied into a new read-only array. Later changes to the caller's
        // collection therefore cannot alter this recipe or its JSON form, which ReadSaved
        // compares.
        _binding = binding with
        {
            AllowedHex = Array.AsReadOnly(binding.AllowedHex.ToArray()),
        };
        _port = port ?? throw new ArgumentNullException(nameof(port));
        _writesQualified = writesQualified ?? throw new ArgumentNullException(nameof(writesQualified));
        // The catalog uses the unprefixed id. Metadata.Id adds the prefix that
        // RequiresRiskConfirmation recognises.
        var definition = NvramTweakCatalog.Find(binding.TweakId);
        Metadata = new()
        {
            Id = "bios.nvram." + definition.Id,
            Name = definition.Name,
            Description = definition.Effect,
            Classification = TweakClassification.HardwareSpecific | TweakClassification.Experimental
                             | TweakClassification.VersionSensitive,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.SnapshotAndRestart,
            RequiresRestart = true,
            Evidence = [binding.EvidenceReference,
                "Full variable original and attributes; whole-variable drift guard; stored readback is not post-reboot validation."],
        };
    }

    public NvramVariableTweak(NvramOffsetBinding binding, INvramVariablePort port)
        : this(binding, port, () => false) { }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// The context identity is read again on every evaluation, so a changed firmware context shows
    /// up in the resulting state.
    /// </summary>
    private NvramLiveEvaluation Evaluate(NvramVariableSnapshot value) =>
        NvramOffsetPolicy.Evaluate(_binding, _port.ReadContextIdentity(), value);

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var value = _port.Read(_binding.Variable);
            var evaluation = Evaluate(value);
            // Any state other than these two blocks the tweak, passing on the evaluation's detail.
            if (evaluation.State is not ("Enabled" or "Disabled"))
                return ValueTask.FromResult(TweakDetection.Blocked(evaluation.Detail));
            // Administrator elevation alone is not evidence that the specific firmware interface, handles, APIs
            // and motherboard selector have been qualified for experimental writes.
            if (!_writesQualified()) return ValueTask.FromResult(
                TweakDetection.Blocked("Experimental firmware writes await board-specific qualification."));
            // Enabled means the target bytes are already present. Disabled means the tweak can be
            // applied. Both carry the whole-variable SHA-256 that CaptureBackupAsync compares
            // against.
            return ValueTask.FromResult(evaluation.State == "Enabled"
                ? TweakDetection.AlreadyCompliant(evaluation.Detail, value.Sha256)
                : TweakDetection.Applicable(evaluation.Detail, value.Sha256));
        }
        catch (Exception error) when (IsTransportError(error))
        {
            // IsTransportError also includes InvalidOperationException and FormatException, so
            // those end here as well.
            return ValueTask.FromResult(TweakDetection.Blocked("NVRAM read failed; nothing will be written."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty transaction is rejected, because the saved record is matched by transaction in
        // apply and verify, and ReadSaved refuses Guid.Empty.
        if (!_writesQualified() || !context.System.IsElevated || context.TransactionId == Guid.Empty)
            throw new InvalidOperationException("Qualified experimental firmware transport, administrator and transaction required.");
        var value = _port.Read(_binding.Variable);
        // A change to any single byte alters the hash. The capture then fails even if the offset
        // itself still evaluates as Disabled.
        if (Evaluate(value).State != "Disabled" || value.Sha256 != detection.StateFingerprint)
            throw new InvalidOperationException("The complete variable changed since detection; acquire a fresh original.");
        // Persist the post-edit bytes too, because the live managed buffer is unavailable after reboot.
        var applied = value.Bytes;
        // The decoded target overwrites bytes starting at Offset. For example, TargetHex "0102"
        // with Offset 5 replaces bytes 5 and 6 and keeps all the others.
        Convert.FromHexString(_binding.TargetHex).CopyTo(applied, _binding.Offset);
        var saved = new Saved(context.TransactionId, _binding, value,
            Convert.ToBase64String(applied), NvramVariableSnapshot.Hash(applied));
        // ApplyAsync refuses to write unless this field holds a capture for the same transaction.
        _prepared = saved;
        // The payload is the Saved record, which ReadSaved checks later against TweakId and
        // SchemaVersion 1.
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = new Dictionary<string, string>
            {
                ["scope"] = "bios.nvram.full-variable.v1",
                ["experimental"] = "true",
                ["variable"] = _binding.Variable.Name,
                ["original-sha256"] = value.Sha256,
                ["post-reboot-verification"] = "pending",
            },
        });
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // The slot is cleared before the checks run. A blocked call therefore also discards the
        // capture, and a fresh capture is needed before trying again.
        var saved = Interlocked.Exchange(ref _prepared, null);
        if (saved is null || saved.Transaction != context.TransactionId || !context.System.IsElevated
            || !_writesQualified())
            return ValueTask.FromResult(OperationResult.Blocked("No fresh qualified original belongs to this transaction."));
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Context and whole-variable drift are detected without writing.
            if (_port.ReadContextIdentity() != _binding.ContextIdentity
                || !saved.Original.SameValue(_port.Read(_binding.Variable)))
                return ValueTask.FromResult(OperationResult.Blocked("NVRAM context or bytes drifted; no write attempted."));
            // Recorded before the write, so the attempt is known even if the write or the readback
            // throws.
            _attempted = saved;
            // The whole variable is written with the binding's attributes, not just the bytes at
            // the offset.
            var write = _port.Write(_binding.Variable, Convert.FromBase64String(saved.AppliedBase64), _binding.Attributes);
            var final = _port.Read(_binding.Variable);
            // There are three outcomes. If the write is refused, the message says whether the
            // readback still equals the original. If it is accepted and the readback equals the
            // applied snapshot, the result is Ok. If it is accepted but the readback differs, the
            // result is Fail.
            return ValueTask.FromResult(!write.Accepted
                ? OperationResult.Fail($"Firmware write refused (Win32 {write.NativeError}); readback {(saved.Original.SameValue(final) ? "matches the original." : "requires recovery review.")}")
                : IsApplied(final, saved)
                    ? OperationResult.Ok("Stored NVRAM verified; effective setting awaits post-reboot verification.")
                    : OperationResult.Fail("The full variable readback differs; recovery is required. No write will be retried."));
        }
        catch (Exception error) when (IsTransportError(error))
        {
            // This covers both the pre-write drift check and the post-write readback. A hardware error can
            // still leave the stored value unknown, so do not imply that a previous or new state is proven.
            return ValueTask.FromResult(OperationResult.Fail(
                "NVRAM operation failed; keep the original and reconcile by reading before recovery."));
        }
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Session-boundary readback is not post-reboot validation.
        try
        {
            // Only an ApplyAsync of this same transaction that reached the write step makes
            // verification possible.
            var saved = _attempted;
            return ValueTask.FromResult(saved is not null && saved.Transaction == context.TransactionId
                && _port.ReadContextIdentity() == _binding.ContextIdentity
                && IsApplied(_port.Read(_binding.Variable), saved)
                ? OperationResult.Ok("Full stored variable and attributes verified; post-reboot verification remains pending.")
                : OperationResult.Fail("NVRAM verification is incomplete."));
        }
        catch (Exception error) when (IsTransportError(error))
        {
            return ValueTask.FromResult(OperationResult.Fail("NVRAM readback failed."));
        }
    }

    /// <summary>
    /// Writes the saved full original back only while the variable still holds exactly the bytes
    /// this recipe wrote; a variable already at its original needs no write, and any other content
    /// was changed by someone else and is preserved. The readback must equal the original.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        try
        {
            // Elevation and context are checked before the artifact is parsed or the variable is
            // read.
            if (!context.System.IsElevated || _port.ReadContextIdentity() != _binding.ContextIdentity)
                return ValueTask.FromResult(OperationResult.Blocked("Restore needs administrator rights and the reviewed firmware context; the original is retained."));
            // Schema or binding mismatches throw InvalidDataException, which the catch turns into
            // Fail.
            var saved = ReadSaved(backup);
            var current = _port.Read(_binding.Variable);
            // There are three cases. If the variable already equals the original, no write is
            // needed. If it equals the applied bytes, the original is restored. Any other content
            // is left untouched.
            if (saved.Original.SameValue(current))
                return ValueTask.FromResult(OperationResult.Ok("The stored variable already equals the saved original."));
            if (!IsApplied(current, saved))
                return ValueTask.FromResult(OperationResult.Blocked("The variable changed outside this receipt; it was preserved and no blind restore was attempted."));
            // The original's own attributes are restored, not the binding's.
            var write = _port.Write(_binding.Variable, saved.Original.Bytes, saved.Original.Attributes);
            var final = _port.Read(_binding.Variable);
            return ValueTask.FromResult(write.Accepted && saved.Original.SameValue(final)
                ? OperationResult.Ok("Full original variable restored and read back; restart required.")
                : OperationResult.Fail($"Firmware restore not verified (Win32 {write.NativeError}); the original is retained for recovery review."));
        }
        catch (Exception error) when (IsTransportError(error) || error is JsonException)
        {
            return ValueTask.FromResult(OperationResult.Fail("NVRAM restore could not be verified; retain the original."));
        }
    }

    private Saved ReadSaved(BackupArtifact backup)
    {
        if (backup.TweakId != Metadata.Id || backup.SchemaVersion != 1) throw new InvalidDataException("Wrong NVRAM backup schema.");
        var saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson) ?? throw new InvalidDataException("Missing original.");
        // The bindings are compared through their serialized JSON, so every serialized property
        // must match, including the AllowedHex contents. The original must also still evaluate as
        // Disabled under the current context.
        if (saved.Transaction == Guid.Empty || saved.Binding is null || saved.Original is null
            || JsonSerializer.Serialize(saved.Binding) != JsonSerializer.Serialize(_binding)
            || !saved.Original.IsComplete || Evaluate(saved.Original).State != "Disabled")
            throw new InvalidDataException("The original is not bound to this recipe and firmware.");
        // Rebuild the post-edit snapshot from the persisted full original and reject inconsistent metadata.
        var applied = saved.Original.Bytes;
        Convert.FromHexString(_binding.TargetHex).CopyTo(applied, _binding.Offset);
        // This rejects a payload whose stored applied bytes or hash do not equal the original with
        // the target placed at Offset.
        if (Convert.ToBase64String(applied) != saved.AppliedBase64
            || NvramVariableSnapshot.Hash(applied) != saved.AppliedSha256)
            throw new InvalidDataException("The saved target does not match the bounded offset recipe.");
        return saved;
    }

    /// <summary>
    /// Attributes are compared against the binding, and content is compared by both base64 and
    /// hash.
    /// </summary>
    private static bool IsApplied(NvramVariableSnapshot value, Saved saved) =>
        value.IsComplete && value.Variable == saved.Binding.Variable
        && value.Attributes == saved.Binding.Attributes
        && value.Base64 == saved.AppliedBase64 && value.Sha256 == saved.AppliedSha256;

    /// <summary>
    /// These exception types are treated as I/O failures and turned into Blocked or Fail results.
    /// Any other exception propagates.
    /// </summary>
    private static bool IsTransportError(Exception error) => error is IOException or InvalidDataException
                                                             or UnauthorizedAccessException or Win32Exception
                                                             or SecurityException or InvalidOperationException
                                                             or FormatException;

    /// <summary>
    /// Serialized as the backup payload, holding the full original snapshot together with the bytes
    /// and hash this recipe writes.
    /// </summary>
    private sealed record Saved(Guid Transaction, NvramOffsetBinding Binding,
        NvramVariableSnapshot Original, string AppliedBase64, string AppliedSha256);
}
