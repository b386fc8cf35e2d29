/*
 * Runs one pinned firmware NVRAM recipe through detect, backup, apply, verify and rollback against
 * an INvramVariablePort. Each step first checks elevation and that the port's context identity
 * still equals the admitted one. CaptureBackupAsync builds per-variable target bytes and parks
 * them in _prepared. ApplyAsync takes that record once, writes each variable, and keeps the record
 * in _attempted for VerifyAsync. The same class also serves as a reset variant (documented default
 * or documented OFF), created from a forward instance that receives its write-refusal messages.
 */
namespace Molds.Core.Bios.Nvram;

using System.ComponentModel;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Recovery;

public sealed class NvramRecipeTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Written into every backup's metadata and required again by RollbackAsync, so receipts from
    /// another scope are rejected.
    /// </summary>
    public const string Scope = "bios.nvram.experimental-recipe.v2";
    private readonly NvramRecipeDefinition _recipe;
    private readonly INvramVariablePort _port;
    private readonly string _admittedContext;
    private readonly Func<bool> _admitted;
    private readonly bool _reset, _documentedOff;
    /// <summary>
    /// _prepared is set by CaptureBackupAsync and taken atomically by ApplyAsync. _attempted keeps
    /// the same record for VerifyAsync once ApplyAsync passes its first drift check.
    /// </summary>
    private Saved? _prepared, _attempted;
    /// <summary>
    /// Last write-refusal text. DetectAsync shows it in place of its usual message until a fully
    /// verified apply clears it.
    /// </summary>
    private string? _lastRefusal;
    /// <summary>
    /// The forward instance that created this reset variant; SetLastRefusal copies messages to it
    /// so its detection shows the reset's refusal.
    /// </summary>
    private NvramRecipeTweak? _statusOwner;
    /// <summary>
    /// Holds the original snapshot and the whole variable with the target field bytes overlaid, as
    /// Base64 and as a hash.
    /// </summary>
    private sealed record SavedVariable(NvramVariableSnapshot Original, string TargetBase64, string TargetSha256);
    private sealed record Saved(Guid Origin, string ContextIdentity, string RecipeId, string EvidenceSha256, bool Reset, SavedVariable[] Variables, bool DocumentedOff = false);

    /// <summary>
    /// True only for candidates under "bios.nvram." when any NVRAM tweak's history record, not just
    /// this recipe's, is in RecoveryRequired. One unresolved NVRAM recovery therefore blocks every
    /// NVRAM candidate.
    /// </summary>
    public static bool HasRecoveryBlocker(string candidateId, IEnumerable<GeneralSafeActionHistoryRecord> records) =>
        candidateId.StartsWith("bios.nvram.", StringComparison.Ordinal) && records.Any(r => r.Result.TweakId.StartsWith("bios.nvram.", StringComparison.Ordinal) && r.State is GeneralSafeActionHistoryState.RecoveryRequired);

    /// <summary>
    /// Reset to false at each apply. It is set only when a write was refused with native error 5,
    /// the context still matches, and every variable still reads equal to its original.
    /// </summary>
    public bool CanAttemptScriptFallback { get; private set; }

    public NvramRecipeTweak(NvramRecipeDefinition recipe, INvramVariablePort port, string admittedContext, Func<bool> admitted, bool reset = false, bool documentedOff = false)
    {
        // The recipe must be the very instance registered under its id; an equal but separate
        // definition is refused by reference comparison.
        if (NvramRecipeDefinitions.Find(recipe.Id) is not { } known || !ReferenceEquals(known, recipe)) throw new ArgumentException("Only pinned firmware recipes are admitted.");
        _recipe = recipe; _port = port; _admittedContext = admittedContext; _admitted = admitted; _reset = reset; _documentedOff = documentedOff;
        // A documented-OFF instance must also be a reset, and the recipe must define an OFF
        // option.
        if (documentedOff && (!reset || !recipe.HasDocumentedOff)) throw new ArgumentException("A documented OFF option is required.");
        Metadata = new TweakMetadata { Id = recipe.Id, Name = recipe.Definition.Name, Description = recipe.Definition.Effect, Decision = ProductDecision.Advanced, Classification = TweakClassification.HardwareSpecific | TweakClassification.Experimental | TweakClassification.VersionSensitive, Reversibility = Reversibility.SnapshotAndRestart, RequiresRestart = true, Evidence = [recipe.EvidenceSha256, "Owner-admitted experimental stored NVRAM recipe; historical IFR conditions/callbacks and effective post-reboot behaviour are not certified."] };
    }
    public TweakMetadata Metadata { get; }
    public bool IsDefaultReset => _reset && !_documentedOff;
    public bool IsDocumentedOffReset => _documentedOff;
    public bool HasDocumentedDefault => _recipe.HasCompleteDefault;
    public string ContextIdentity => _admittedContext;
    public IReadOnlyList<NvramVariableId> Variables
    {
        // Each variable appears once, in the same sequence that ReadAll reads and that
        // ValidateSaved requires receipts to follow.
        get { var values = new List<NvramVariableId>(); values.AddRange(_recipe.Fields.Select(f => f.Variable).Distinct()); return values.AsReadOnly(); }
    }
    /// <summary>
    /// Reset variants cannot be created from a reset instance. A default reset also needs a
    /// complete documented default.
    /// </summary>
    public NvramRecipeTweak CreateDefaultReset() => _reset || !HasDocumentedDefault ? throw new NotSupportedException("No complete scalar default was acquired for this recipe.") : new NvramRecipeTweak(_recipe, _port, _admittedContext, _admitted, true) { _statusOwner = this };
    public NvramRecipeTweak CreateTurnOff() => _reset || !_recipe.HasDocumentedOff ? throw new NotSupportedException("No distinct documented OFF option exists for every selected field.") : new NvramRecipeTweak(_recipe, _port, _admittedContext, _admitted, true, true) { _statusOwner = this };
    /// <summary>
    /// Yields one target per byte, so a field at offset 4 with width 2 gives bytes 4 and 5.
    /// Overlapping fields collapse by Identity.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        _recipe.Fields.SelectMany(f => Enumerable.Range(f.Offset, f.Width).Select(offset => MutationTarget.FirmwareByte(f.VariableName, f.VendorGuid, offset))).DistinctBy(t => t.Identity).ToArray();
    /// <summary>
    /// Fields with the same offset and width count once, so a duplicated entry is neither written
    /// nor checked twice.
    /// </summary>
    private IEnumerable<NvramRecipeField> Fields(NvramVariableId variable) => _recipe.Fields.Where(f => f.Variable == variable).DistinctBy(f => (f.Offset, f.Width));
    /// <summary>
    /// Forward instances use the recipe target, default resets use DefaultHex, and documented-OFF
    /// resets use DocumentedOff. A missing value throws InvalidDataException, which Failure treats
    /// as a handled failure.
    /// </summary>
    private string Target(NvramRecipeField f) => _reset ? (!_documentedOff ? f.DefaultHex ?? throw new InvalidDataException("No documented default.") : _recipe.DocumentedOff(f) ?? throw new InvalidDataException("No documented OFF option.")) : _recipe.Target(f);
    private bool ContextMatches() => _admitted() && _port.ReadContextIdentity() == _admittedContext;
    private NvramVariableSnapshot[] ReadAll() => _recipe.Fields.Select(f => f.Variable).Distinct().Select(_port.Read).ToArray();
    /// <summary>
    /// A snapshot is accepted only when it is complete, has attributes exactly 7, and has at least
    /// one field. Every field must also see the expected variable length and a current hex value
    /// listed among its options, so any unknown value invalidates the whole variable.
    /// </summary>
    private bool Valid(NvramVariableSnapshot v) => v.IsComplete && v.Attributes == 7u && Fields(v.Variable).Any() && Fields(v.Variable).All(f => v.Bytes.Length == f.VariableLength && f.Options.Any(o => o.Hex == Convert.ToHexString(v.Bytes.AsSpan(f.Offset, f.Width))));
    private bool Matches(NvramVariableSnapshot v, Func<NvramRecipeField,string> value) => Fields(v.Variable).All(f => Convert.ToHexString(v.Bytes.AsSpan(f.Offset,f.Width)) == value(f));
    /// <summary>
    /// Hashes each snapshot's variable, attributes and byte hash in read order, so a change to any
    /// byte changes the fingerprint that CaptureBackupAsync compares against detection.
    /// </summary>
    private static string Fingerprint(IEnumerable<NvramVariableSnapshot> values) => NvramVariableSnapshot.Hash(JsonSerializer.SerializeToUtf8Bytes(values.Select(v => new { v.Variable, v.Attributes, v.Sha256 }).ToArray()));

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Checks run in order: admission, default availability, schema validity, then compliance.
        // IsDefaultState is computed only in the already-compliant branch and requires every field
        // to equal its default.
        try { if (!context.System.IsElevated || !ContextMatches()) return ValueTask.FromResult(TweakDetection.Blocked("Experimental BIOS writes are not admitted for this exact machine and firmware.")); if (_reset && !_documentedOff && !HasDocumentedDefault) return ValueTask.FromResult(TweakDetection.Blocked("No complete documented firmware default; unknown originals are not invented.")); var current = ReadAll(); if (current.Any(v => !Valid(v))) return ValueTask.FromResult(TweakDetection.Blocked("Firmware variable, size, attributes or option domain differs from the pinned schema.")); var fp = Fingerprint(current); var result = !current.All(v => Matches(v,Target)) ? TweakDetection.Applicable(_lastRefusal ?? "Experimental firmware change; a full variable backup is saved first. Restart required.", fp) : TweakDetection.AlreadyCompliant(_lastRefusal ?? "Stored NVRAM target; hardware effect requires restart.", fp) with { IsDefaultState = HasDocumentedDefault && current.All(v => Matches(v, f => f.DefaultHex!)) }; return ValueTask.FromResult(result); }
        catch (Exception ex) when (Failure(ex)) { return ValueTask.FromResult(TweakDetection.Blocked("Live NVRAM read unavailable; no firmware write is admitted.")); }
    }
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (context.TransactionId == Guid.Empty || !context.System.IsElevated || !ContextMatches()) throw new InvalidOperationException("Fresh admitted firmware context required.");
        // The backup is refused if the state moved between detection and capture, as shown by a
        // differing fingerprint.
        var current = ReadAll(); if (current.Any(v => !Valid(v))) throw new InvalidOperationException("NVRAM drift before backup."); if (Fingerprint(current) != detection.StateFingerprint) throw new InvalidOperationException("NVRAM drift before backup.");
        // Clones each variable and overlays each field's target at its offset, leaving other bytes
        // as read. For example, a field at offset 3, width 1, target "01" turns 00 00 00 00 into
        // 00 00 00 01.
        var variables = current.Select(v => { var bytes = (byte[])v.Bytes.Clone(); foreach (var f in Fields(v.Variable)) Convert.FromHexString(Target(f)).CopyTo(bytes, f.Offset); return new SavedVariable(v, Convert.ToBase64String(bytes), NvramVariableSnapshot.Hash(bytes)); }).ToArray();
        // Only the latest capture is kept; a second capture replaces an unapplied one.
        var saved = new Saved(context.TransactionId, _admittedContext, Metadata.Id, _recipe.EvidenceSha256, _reset, variables, _documentedOff); _prepared = saved;
        // Schema version 3 marks documented-OFF receipts and 2 all others; RollbackAsync demands
        // the number matching its own direction.
        var metadata=new System.Collections.Generic.Dictionary<string,string>{["scope"]=Scope,["experimental"]="true",["restart"]="required",["post-reboot-verification"]="pending"}; if(_reset)metadata["operation"]=_documentedOff?"bios-documented-option-reset":"bios-documented-default-reset";return ValueTask.FromResult(new BackupArtifact { TweakId = Metadata.Id, SchemaVersion = _documentedOff?3:2, CapturedAtUtc = DateTimeOffset.UtcNow, PayloadJson = JsonSerializer.Serialize(saved), Metadata=metadata});
    }
    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Exchange clears the prepared record, so one capture can feed at most one apply. A
        // transaction mismatch also consumes it.
        CanAttemptScriptFallback=false;var saved=Interlocked.Exchange(ref _prepared,null); if(saved is null||saved.Origin!=context.TransactionId||!context.System.IsElevated)return ValueTask.FromResult(OperationResult.Blocked("No exact original belongs to this transaction."));
        try
        {
            // Every variable must still equal its backed-up original before anything is written.
            if (!ContextMatches() || saved.Variables.Any(v => !v.Original.SameValue(_port.Read(v.Original.Variable)))) return ValueTask.FromResult(OperationResult.Blocked("Firmware changed after backup; no write attempted."));
            _attempted = saved;
            foreach (var v in saved.Variables)
            {
                // Rechecked before each variable because earlier writes may already have landed.
                // From here on, drift is reported as Fail rather than Blocked.
                cancellationToken.ThrowIfCancellationRequested(); if (!ContextMatches() || !v.Original.SameValue(_port.Read(v.Original.Variable))) return ValueTask.FromResult(OperationResult.Fail("Firmware drift before the next variable; reconcile the retained original."));
                // Variables already holding their target bytes are not written.
                if (v.Original.Base64 != v.TargetBase64)
                {
                    var write = _port.Write(v.Original.Variable, Convert.FromBase64String(v.TargetBase64), v.Original.Attributes); var after = _port.Read(v.Original.Variable);
                    // A write counts only if it was accepted and the readback is complete with the
                    // target bytes and the original attributes. Refusal is told whether the
                    // readback still equals the original.
                    if (!write.Accepted || after.Base64 != v.TargetBase64 || after.Attributes != v.Original.Attributes || !after.IsComplete) { CanAttemptScriptFallback=write.NativeError==5&&!write.Accepted&&ContextMatches()&&saved.Variables.All(item=>item.Original.SameValue(_port.Read(item.Original.Variable))); var refusal=Refusal(write,v.Original.SameValue(after));SetLastRefusal(refusal);return ValueTask.FromResult(OperationResult.Fail(refusal)); }
                }
            }
            // Clears the refusal on this instance and on its owner.
            SetLastRefusal(null); return ValueTask.FromResult(OperationResult.Ok("NVRAM stored and read back. Restart required; hardware effect is not yet verified."));
        }
        catch (Exception ex) when (Failure(ex)) { return ValueTask.FromResult(OperationResult.Fail("Firmware outcome requires readback review; original and write intent are preserved.")); }
    }
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Passes only for the record attempted in this same transaction, with every variable
        // re-read and matching its target bytes and original attributes.
        cancellationToken.ThrowIfCancellationRequested(); try { var saved=_attempted; return ValueTask.FromResult(saved is not null && saved.Origin==context.TransactionId&&ContextMatches()&&saved.Variables.All(v=>{var after=_port.Read(v.Original.Variable);return after.IsComplete&&after.Attributes==v.Original.Attributes&&after.Base64==v.TargetBase64;})?OperationResult.Ok("Stored bytes verified; restart required."):OperationResult.Fail("NVRAM readback is incomplete.")); } catch(Exception ex)when(Failure(ex)){return ValueTask.FromResult(OperationResult.Fail("Firmware readback failed."));}
    }
    /// <summary>
    /// Restores a receipt of this exact recipe and direction: each variable, in reverse order, gets
    /// back only the bytes of its selected fields. Every variable is attempted, and the first
    /// refusal or failure is reported. Cancellation does not interrupt a restore.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        try
        {
            // Returns Blocked before the receipt is parsed, leaving it untouched.
            if (!context.System.IsElevated || !ContextMatches()) return ValueTask.FromResult(OperationResult.Blocked("Restore needs the admitted firmware context and administrator rights; the receipt is retained."));
            if (backup.TweakId != Metadata.Id || backup.SchemaVersion != (_documentedOff ? 3 : 2) || backup.Metadata.GetValueOrDefault("scope") != Scope) throw new InvalidDataException("Wrong NVRAM recipe receipt.");
            var saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson) ?? throw new InvalidDataException("Missing original.");
            ValidateSaved(saved);
            // ToArray forces every variable's restore to run even after an earlier one fails.
            var results = Enumerable.Reverse(saved.Variables).Select(item => RestoreVariable(context, saved, item)).ToArray();
            return ValueTask.FromResult(results.FirstOrDefault(r => !r.Success) ?? OperationResult.Ok("Selected NVRAM fields restored and read back. Restart required."));
        }
        catch (Exception ex) when (Failure(ex) || ex is JsonException) { return ValueTask.FromResult(OperationResult.Fail("NVRAM recovery receipt could not be verified; retain it.")); }
    }
    /// <summary>
    /// For each field, bytes equal to the original are left alone, and bytes equal to the receipt
    /// target get the original copied back. Any other value blocks the whole variable without a
    /// write. With original 00 and target 01, a current 01 becomes 00, while a current 02 is
    /// blocked.
    /// </summary>
    private OperationResult RestoreVariable(TweakExecutionContext context, Saved saved, SavedVariable item)
    {
        var current = _port.Read(item.Original.Variable); if (!Valid(current)) return OperationResult.Blocked("Firmware size, attributes or scalar domain changed; no blind restore.");
        var currentBytes = (byte[])current.Bytes.Clone(); var bytes = (byte[])currentBytes.Clone(); var original=(byte[])item.Original.Bytes.Clone(); var expected=Convert.FromBase64String(item.TargetBase64); var selected=new HashSet<int>(); foreach(var f in Fields(current.Variable)){foreach(var offset in Enumerable.Range(f.Offset,f.Width))selected.Add(offset);var slice=bytes.AsSpan(f.Offset,f.Width);
            if(!slice.SequenceEqual(original.AsSpan(f.Offset,f.Width))){ if(!slice.SequenceEqual(expected.AsSpan(f.Offset,f.Width)))return OperationResult.Blocked("A selected field changed outside this receipt and was preserved."); original.AsSpan(f.Offset,f.Width).CopyTo(slice); }}
        // Only when rollback runs in the apply's transaction: any byte outside the recipe fields
        // that differs from the original is reported as Fail after the fields are restored.
        var unmanagedChanged=context.TransactionId==saved.Origin&&Enumerable.Range(0,bytes.Length).Any(i=>!selected.Contains(i)&&currentBytes[i]!=original[i]);
        // Writes only if a field changed. It first rechecks the receipt's context identity and
        // that the variable has not moved since it was first read, then verifies the readback byte
        // for byte.
        if (!bytes.AsSpan().SequenceEqual(current.Bytes)) { if (_port.ReadContextIdentity() != saved.ContextIdentity || !current.SameValue(_port.Read(current.Variable))) return OperationResult.Blocked("NVRAM drift during Restore; no retry or overwrite."); var write = _port.Write(current.Variable, bytes, current.Attributes); var after = _port.Read(current.Variable); if (!write.Accepted || !after.IsComplete || after.Attributes != current.Attributes || !after.Bytes.AsSpan().SequenceEqual(bytes)) return OperationResult.Fail(Refusal(write,current.SameValue(after))); }
        return unmanagedChanged?OperationResult.Fail("Additional unowned firmware bytes changed during Apply; review retained originals."):OperationResult.Ok("Owned bytes verified.");
    }
    /// <summary>
    /// The receipt must match this instance's context, recipe, evidence hash and direction, and
    /// list variables in the recipe's order. Each target is recomputed from its original and
    /// compared with the stored Base64 and hash, so an altered target is rejected.
    /// </summary>
    private void ValidateSaved(Saved saved) { if (saved.Origin == Guid.Empty || saved.ContextIdentity != _admittedContext || saved.RecipeId != Metadata.Id || saved.EvidenceSha256 != _recipe.EvidenceSha256 || saved.Reset != _reset || saved.DocumentedOff != _documentedOff || saved.Variables is null || saved.Variables.Any(v=>v is null||v.Original is null) || !saved.Variables.Select(v=>v.Original.Variable).SequenceEqual(_recipe.Fields.Select(f=>f.Variable).Distinct())) throw new InvalidDataException("Receipt context or cohort differs."); foreach (var v in saved.Variables) { if (!Valid(v.Original)) throw new InvalidDataException("Invalid original."); var bytes=(byte[])v.Original.Bytes.Clone();foreach(var f in Fields(v.Original.Variable))Convert.FromHexString(Target(f)).CopyTo(bytes,f.Offset);if(Convert.ToBase64String(bytes)!=v.TargetBase64||NvramVariableSnapshot.Hash(bytes)!=v.TargetSha256)throw new InvalidDataException("Receipt target changed.");} }
    private void SetLastRefusal(string? message) { _lastRefusal = message; if (_statusOwner is not null) _statusOwner._lastRefusal = message; }
    /// <summary>
    /// Native error 19 gets a fixed write-protection message. Other codes report the number and
    /// whether the original bytes survived.
    /// </summary>
    private static string Refusal(NvramWriteResult result, bool unchanged) => result.NativeError == 19 ? "Locked by motherboard BIOS Write-Protection (Win32 19)." : $"Firmware write not verified (Win32 {result.NativeError}); {(unchanged ? "original bytes unchanged. Firmware or Windows may refuse runtime writes." : "recovery review required.")}";
    /// <summary>
    /// Only these exception types become failure results; any other exception propagates to the
    /// caller.
    /// </summary>
    private static bool Failure(Exception e) => e is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or Win32Exception or SecurityException or FormatException;
}
