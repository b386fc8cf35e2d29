/*
 * Keeps a current-user Registry override under a CLSID InprocServer32 key, where an empty string
 * default value is what counts as the classic File Explorer right-click menu being enabled on
 * Windows 11. Each instance runs in one of two modes: enable mode writes the override, and reset
 * mode removes it. The steps run in order: DetectAsync fingerprints the Registry context together
 * with the captured state, CaptureBackupAsync must see that same fingerprint and records the
 * prepared state and transaction, ApplyAsync writes at most once per prepared backup, and
 * VerifyAsync needs that attempt. RollbackAsync works only from the saved backup and writes only
 * while the current state is still the one this tweak produced; otherwise it keeps the newer
 * external state.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Recovery;
using System.Text;
using System.Text.Json;

namespace Molds.Platform.Windows.QualityOfLife;

/// <summary>
/// GetUnsupportedReason adds a runtime check on top of this attribute: builds below 22000 are
/// reported as unsupported.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsClassicContextMenuTweak : ITweak
{
    /// <summary>
    /// The path is relative to HKEY_CURRENT_USER. The InprocServer32 path below is built from it,
    /// so both always refer to the same CLSID key.
    /// </summary>
    private const string ClsidPath = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
    private const string InprocPath = ClsidPath + @"\InprocServer32";
    /// <summary>
    /// Every read, write and delete of the override goes through this one value name on the
    /// InprocServer32 key.
    /// </summary>
    private const string DefaultValueName = "";
    /// <summary>
    /// These are the Registry transport delegates. The public constructor binds them to the static
    /// HKCU methods below, and the internal constructor lets callers supply other implementations.
    /// </summary>
    private readonly Func<ClassicContextMenuBackupState> _capture;
    private readonly Action _apply;
    private readonly Action<ClassicContextMenuBackupState> _restore;
    private readonly Func<bool> _canWrite;
    private readonly Func<string> _readContext;
    private readonly Func<TweakExecutionContext, string?> _unsupportedReason;
    private readonly Action? _removeOverride;
    /// <summary>
    /// True for the reset variant. Detection, apply, verify, backup metadata and rollback all
    /// branch on this flag.
    /// </summary>
    private readonly bool _reset;
    /// <summary>
    /// The prepared fields are set only by a successful CaptureBackupAsync. ApplyAsync and
    /// VerifyAsync compare against them, which ties both steps to one backup and one transaction on
    /// this instance.
    /// </summary>
    private ClassicContextMenuBackupState? _prepared;
    private string? _preparedContext;
    private string? _preparedFingerprint;
    private Guid _preparedTransaction;
    /// <summary>
    /// Set before the write in ApplyAsync. It blocks a second Apply on the same backup and is
    /// required before VerifyAsync will run.
    /// </summary>
    private bool _applyAttempted;

    /// <summary>
    /// Enable-mode instance bound to the real HKCU transport, including its override removal, so
    /// CreateWindowsDefaultReset works on it.
    /// </summary>
    public WindowsClassicContextMenuTweak(TweakMetadata metadata) : this(metadata, CaptureState, ApplyState, RestoreState, CanWriteContextMenuPath, ReadRegistryContext, GetUnsupportedReason, RemoveOverrideState, false)
    {
    }

    /// <summary>
    /// Reset mode cannot work without a removal delegate, so that combination is rejected here
    /// rather than failing later at Apply.
    /// </summary>
    internal WindowsClassicContextMenuTweak(TweakMetadata metadata, Func<ClassicContextMenuBackupState> capture, Action apply, Action<ClassicContextMenuBackupState> restore, Func<bool> canWrite, Func<string> readContext, Func<TweakExecutionContext, string?> unsupportedReason, Action? removeOverride = null, bool windowsDefaultReset = false)
    { Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata)); _capture = capture; _apply = apply; _restore = restore; _canWrite = canWrite; _readContext = readContext; _unsupportedReason = unsupportedReason; _removeOverride = removeOverride; _reset = windowsDefaultReset; if (windowsDefaultReset && removeOverride is null) throw new ArgumentNullException(nameof(removeOverride), "A Windows default reset needs its override removal transport."); }

    /// <summary>
    /// Builds the reset variant with the same transport delegates. If no removal delegate was
    /// supplied, this throws NotSupportedException.
    /// </summary>
    internal WindowsClassicContextMenuTweak CreateWindowsDefaultReset() => new(Metadata, _capture, _apply, _restore, _canWrite, _readContext, _unsupportedReason, _removeOverride ?? throw new NotSupportedException("This classic-menu transport has no override removal."), true);

    internal bool IsWindowsDefaultReset => _reset;

    /// <summary>
    /// Only the presence of the default value is checked. An empty InprocServer32 or CLSID key left
    /// behind still counts as the Windows default.
    /// </summary>
    private static bool IsWindowsDefaultState(ClassicContextMenuBackupState state) => !state.DefaultValue.Existed;

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// Unsupported contexts return NotApplicable before any Registry read. Only the four listed
    /// exception types become Blocked; any other exception propagates to the caller.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var unsupported = _unsupportedReason(context);
        if (!string.IsNullOrWhiteSpace(unsupported)) return ValueTask.FromResult(TweakDetection.NotApplicable(unsupported));
        ClassicContextMenuBackupState state;
        string registryContext, fingerprint;
        bool applied;
        // The context is read before the state, matching the order used in CaptureBackupAsync, so
        // both fingerprints cover the same inputs.
        try { registryContext = ReadContext(); state = Capture(); }
        catch (Exception ex) when (ex is InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException or IOException)
        { return ValueTask.FromResult(TweakDetection.Blocked("The classic context-menu Registry state cannot be inspected safely (" + ex.GetType().Name + "). MOLDS will not change it.")); }
        applied = IsAppliedState(state);
        // Both results carry this fingerprint. CaptureBackupAsync then refuses to run unless the
        // Registry still produces the same value.
        fingerprint = Fingerprint(state, registryContext);
        // In reset mode, compliance is inverted: the absence of the default value means the target
        // is already reached.
        if (_reset) return ValueTask.FromResult(IsWindowsDefaultState(state) ? TweakDetection.AlreadyCompliant("The Windows 11 context menu is in place; no classic override is set.", fingerprint) : TweakDetection.Applicable("The classic override is set; turning it off removes it and returns the Windows 11 menu.", fingerprint));
        return ValueTask.FromResult(applied ? TweakDetection.AlreadyCompliant("The classic File Explorer right-click menu preference is already enabled.", fingerprint) : TweakDetection.Applicable("Windows 11 is using the modern context-menu path or the classic override is not explicitly enabled.", fingerprint));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // The preparation is cleared first, so if any check below throws, ApplyAsync stays blocked
        // and no earlier backup can be reused.
        _prepared = null; _preparedContext = null; _preparedFingerprint = null; _applyAttempted = false;
        cancellationToken.ThrowIfCancellationRequested();
        // Guid.Empty is rejected because the stored transaction id is what later ties ApplyAsync
        // and VerifyAsync to this backup.
        if (!string.IsNullOrWhiteSpace(_unsupportedReason(context)) || context.TransactionId == Guid.Empty) throw new InvalidOperationException("The classic-menu backup requires a supported account/build and valid transaction.");
        var registryContext = ReadContext(); var state = Capture(); var fingerprint = Fingerprint(state, registryContext);
        // A fingerprint mismatch means the Registry context or state changed between detection and
        // backup, so the backup would not describe what Apply is about to overwrite.
        if (!string.Equals(fingerprint, detection.StateFingerprint, StringComparison.Ordinal)) throw new InvalidOperationException("The classic-menu material or context changed before backup.");
        // The payload is the serialized state that ReadBackup parses strictly. The
        // "registry-context" entry is required by RollbackAsync, and in reset mode ResetMetadata
        // appends receipt entries.
        var backup = new BackupArtifact { TweakId = Metadata.Id, SchemaVersion = 1, CapturedAtUtc = DateTimeOffset.UtcNow, PayloadJson = JsonSerializer.Serialize(state), Metadata = ResetMetadata(state, new(StringComparer.Ordinal) { ["scope"] = "CurrentUserClassicContextMenu", ["registry-context"] = registryContext }) };
        cancellationToken.ThrowIfCancellationRequested();
        // The preparation is recorded only after the second cancellation check, so a capture
        // cancelled at that point leaves nothing usable.
        _prepared = state; _preparedContext = registryContext; _preparedFingerprint = fingerprint; _preparedTransaction = context.TransactionId;
        return ValueTask.FromResult(backup);
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var unsupported = _unsupportedReason(context);
        if (!string.IsNullOrWhiteSpace(unsupported)) return ValueTask.FromResult(OperationResult.Blocked("Apply blocked before mutation. " + unsupported));
        // Apply is blocked without a fresh backup, after an earlier attempt, under a different
        // transaction, or when the caller's detection fingerprint differs from the one the backup
        // was prepared against.
        if (_prepared is null || _applyAttempted || _preparedTransaction != context.TransactionId || !string.Equals(_preparedFingerprint, detection.StateFingerprint, StringComparison.Ordinal)) return ValueTask.FromResult(OperationResult.Blocked("The classic-menu Apply requires its fresh, unused backup and transaction."));
        // The state is re-read and compared exactly with the prepared snapshot, so Apply never
        // overwrites material the backup does not hold.
        if (!string.Equals(ReadContext(), _preparedContext, StringComparison.Ordinal) || !StatesMatch(Capture(), _prepared)) return ValueTask.FromResult(OperationResult.Blocked("The classic-menu original material or context changed before Apply."));
        if (!_canWrite()) return ValueTask.FromResult(OperationResult.Blocked("Apply blocked before mutation because the current-user context-menu Registry path is not writable."));
        // The same check is repeated after the writability probe, which narrows the window between
        // the last read and the write.
        if (!string.Equals(ReadContext(), _preparedContext, StringComparison.Ordinal) || !StatesMatch(Capture(), _prepared)) return ValueTask.FromResult(OperationResult.Blocked("The classic-menu state changed before its write."));
        cancellationToken.ThrowIfCancellationRequested();
        // The flag is set before the write, so even a write that throws counts as attempted:
        // Verify can still run, and a retry needs a new backup.
        _applyAttempted = true;
        // The null-forgiving operator relies on the constructor's check that reset mode always has
        // a removal delegate.
        if (_reset) { _removeOverride!(); return ValueTask.FromResult(OperationResult.Ok("The classic override was removed; the Windows 11 context menu is the default again. Explorer may need to be refreshed.")); }
        _apply();
        return ValueTask.FromResult(OperationResult.Ok("The classic File Explorer right-click menu preference was enabled. Explorer may need to be refreshed before the shell uses it."));
    }

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var unsupported = _unsupportedReason(context);
        if (!string.IsNullOrWhiteSpace(unsupported)) return ValueTask.FromResult(OperationResult.Fail(unsupported));
        // Verification needs an attempted Apply under the same transaction and an unchanged
        // context. The fingerprint is not compared here, because Apply is expected to have changed
        // the state.
        if (_prepared is null || !_applyAttempted || _preparedTransaction != context.TransactionId || !string.Equals(ReadContext(), _preparedContext, StringComparison.Ordinal)) return ValueTask.FromResult(OperationResult.Fail("The classic-menu verification lacks its prepared transaction/context."));
        var state = Capture();
        // The state is captured fresh and judged by the goal of each mode, not by comparison with
        // the prepared snapshot.
        if (_reset) return ValueTask.FromResult(IsWindowsDefaultState(state) ? OperationResult.Ok("The classic override is absent; the Windows default was verified.") : OperationResult.Fail("The classic override is still present (" + FormatState(state) + ")."));
        return ValueTask.FromResult(IsAppliedState(state) ? OperationResult.Ok("The classic context-menu Registry override was verified.") : OperationResult.Fail("The classic context-menu Registry override was not verified (" + FormatState(state) + ")."));
    }

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        // A backup without a saved account binding is first validated by ReadBackup. It is then
        // handed to HistoricalReceiptBridge with a callback that re-enters RollbackAsync with the
        // bound backup.
        if (HistoricalReceiptBridge.IsUnbound(backup)) { _ = ReadBackup(backup); return HistoricalReceiptBridge.RestoreWithAcquiredContext(backup, ReadContext, bound => RollbackAsync(context, bound, cancellationToken), " Historical receipt without a saved account binding: restored for the signed-in account of this session (Registry64)."); }
        // ReadBackup runs before any context or Registry read, so a malformed or mismatched backup
        // throws InvalidDataException instead of returning a result.
        _ = cancellationToken; var previous = ReadBackup(backup);
        // Rollback never substitutes the current identity. Without a recorded context it returns
        // Blocked before touching the Registry.
        if (backup.Metadata is null || !backup.Metadata.TryGetValue("registry-context", out var backupContext) || string.IsNullOrWhiteSpace(backupContext)) return ValueTask.FromResult(OperationResult.Blocked("The historical classic-menu backup lacks Registry context; no current identity was inferred and no resource was read or changed."));
        var unsupported = _unsupportedReason(context);
        if (!string.IsNullOrWhiteSpace(unsupported)) return ValueTask.FromResult(OperationResult.Blocked(WindowsCurrentUserRegistryExecutionSafety.BuildRestoreBlockedMessage(unsupported)));
        // The context string joins machine, OS version, process bitness and user SID. A backup
        // from another account or a 32-bit process therefore never matches and is not restored.
        if (!string.Equals(ReadContext(), backupContext, StringComparison.Ordinal)) return ValueTask.FromResult(OperationResult.Blocked("The classic-menu context differs from its backup; recovery is incomplete."));
        var current = Capture();
        if (_reset) return ValueTask.FromResult(RestoreReset(current, previous, backupContext));
        // An exact match of both key flags and the value means nothing needs to be written.
        if (StatesMatch(current, previous)) return ValueTask.FromResult(OperationResult.Ok("The exact previous classic context-menu Registry state is already present; no restore write was required."));
        // Example: the backup had no CLSID key, no InprocServer32 key and no value, and now both
        // keys exist with no value. The saved value is absent in both, so this returns Ok and the
        // extra keys are kept.
        if (TargetValueMatches(current, previous)) return ValueTask.FromResult(OperationResult.Ok("The exact original context-menu value is already present; changed key containers were retained and are not claimed recovered."));
        // If the current state is neither the backup nor the applied override, something else
        // changed it after Apply, and that newer state is left untouched.
        if (!IsAppliedState(current))
        {
            // This extra read only turns an unreadable state into Fail; a readable one gives
            // Blocked.
            try { _ = Capture(); } catch (Exception ex) { return ValueTask.FromResult(OperationResult.Fail("Classic-menu conflict was preserved; final read failed (" + ex.GetType().Name + ").")); }
            return ValueTask.FromResult(OperationResult.Blocked("Classic-menu recovery remains incomplete: the newer external state was preserved."));
        }
        // Failures during the guarded write are stored rather than thrown, so the final
        // independent read below still runs and can report what is actually present.
        Exception? mutationFailure = null;
        // The context and the applied override are checked again just before writing, so the
        // restore only replaces the value this tweak itself wrote.
        try { if (!string.Equals(ReadContext(), backupContext, StringComparison.Ordinal) || !IsAppliedState(Capture())) throw new InvalidOperationException("The classic-menu state changed before recovery."); if (!_canWrite()) throw new UnauthorizedAccessException("The classic-menu target is not writable."); _restore(previous); }
        catch (Exception ex) { mutationFailure = ex; }
        ClassicContextMenuBackupState final;
        try { if (!string.Equals(ReadContext(), backupContext, StringComparison.Ordinal)) throw new InvalidOperationException("The classic-menu context changed before final verification."); final = Capture(); }
        catch (Exception ex) { return ValueTask.FromResult(OperationResult.Fail("Classic-menu recovery remains unverified: final read failed (" + ex.GetType().Name + ").")); }
        if (mutationFailure is not null) return ValueTask.FromResult(OperationResult.Fail("Classic-menu recovery remains incomplete (" + mutationFailure.GetType().Name + "); independent final selected state was acquired."));
        // An exact match is reported first. The looser target match that follows covers keys that
        // RestoreState keeps because they still hold content.
        if (StatesMatch(final, previous)) return ValueTask.FromResult(OperationResult.Ok("The exact previous classic context-menu Registry state was restored and verified. Explorer may need to be refreshed before the shell reflects it."));
        if (TargetValueMatches(final, previous)) return ValueTask.FromResult(OperationResult.Ok("The exact saved context-menu value was restored and verified. A key container that was absent in the backup was retained only because it now contains newer external content."));
        return ValueTask.FromResult(OperationResult.Fail("The exact previous classic context-menu Registry target state could not be restored."));
    }

    /// <summary>
    /// Reset-mode counterpart of the rollback path. A restore is written only when the Registry is
    /// still at the Windows default that the reset produced.
    /// </summary>
    private OperationResult RestoreReset(ClassicContextMenuBackupState current, ClassicContextMenuBackupState previous, string registryContext)
    {
        if (StatesMatch(current, previous)) return OperationResult.Ok("The saved classic override is already present; no restore write was required.");
        // A value that reappeared or changed after the reset belongs to someone else, so it is
        // kept and Blocked is returned.
        if (!IsWindowsDefaultState(current)) return OperationResult.Blocked("The context-menu override changed outside MOLDS after the reset; the newer state was preserved.");
        Exception? mutationFailure = null;
        try { if (!string.Equals(ReadContext(), registryContext, StringComparison.Ordinal) || !IsWindowsDefaultState(Capture())) throw new InvalidOperationException("The classic-menu state changed before recovery."); if (!_canWrite()) throw new UnauthorizedAccessException("The classic-menu target is not writable."); _restore(previous); }
        catch (Exception ex) { mutationFailure = ex; }
        ClassicContextMenuBackupState final;
        try { if (!string.Equals(ReadContext(), registryContext, StringComparison.Ordinal)) throw new InvalidOperationException("The classic-menu context changed before final verification."); final = Capture(); }
        catch (Exception ex) { return OperationResult.Fail("Classic-menu recovery remains unverified: final read failed (" + ex.GetType().Name + ")."); }
        if (mutationFailure is not null) return OperationResult.Fail("Classic-menu recovery remains incomplete (" + mutationFailure.GetType().Name + "); independent final selected state was acquired.");
        // Either an exact match or a target-value match counts as restored, the same tolerance
        // used in enable-mode rollback.
        if (!StatesMatch(final, previous) && !TargetValueMatches(final, previous)) return OperationResult.Fail("The saved classic override could not be restored.");
        return OperationResult.Ok("The saved classic override was restored and verified. Explorer may need to be refreshed.");
    }

    /// <summary>
    /// Enable mode returns the dictionary unchanged. In reset mode, Dictionary.Add throws
    /// ArgumentException if a receipt key repeats one already present, such as "scope".
    /// </summary>
    private IReadOnlyDictionary<string, string> ResetMetadata(ClassicContextMenuBackupState state, Dictionary<string, string> metadata)
    {
        if (!_reset) return metadata;
        // The receipt text is built from the captured state, so the backup records whether the
        // override was set and whether the CLSID key existed.
        foreach (var entry in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(WindowsDefaultResetTransport.ClassicContextMenu, "classic override " + (IsAppliedState(state) ? "set (empty InprocServer32 default value)" : "present") + "; CLSID key " + (state.ClsidKeyExisted ? "present" : "absent"))) metadata.Add(entry.Key, entry.Value);
        return metadata;
    }

    /// <summary>
    /// The value is deleted before pruning. Keys are pruned child first, so the CLSID key can only
    /// become empty, and be removed, once InprocServer32 is gone.
    /// </summary>
    private static void RemoveOverrideState()
    {
        using (var inprocKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(InprocPath, true))
            if (inprocKey is not null) { inprocKey.DeleteValue(DefaultValueName, false); inprocKey.Flush(); }
        TryDeleteEmptyKey(InprocPath);
        TryDeleteEmptyKey(ClsidPath);
    }

    /// <summary>
    /// Both keys are opened read-only and independently. An absent InprocServer32 key yields an
    /// absent snapshot with null kind and value, which ValidateState requires.
    /// </summary>
    private static ClassicContextMenuBackupState CaptureState()
    {
        using var clsidKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClsidPath, false);
        using var inprocKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(InprocPath, false);
        var snapshot = inprocKey is null ? new(false, null, null) : CaptureDefaultValue(inprocKey);
        return new ClassicContextMenuBackupState(clsidKey is not null, inprocKey is not null, snapshot);
    }

    /// <summary>
    /// CreateSubKey creates any missing parent keys, including the CLSID key, so after this call
    /// IsAppliedState can hold for any prior state.
    /// </summary>
    private static void ApplyState()
    {
        using var inprocKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(InprocPath, true) ?? throw new InvalidOperationException("The classic context-menu Registry key could not be opened for writing.");
        // The value kind is String, not ExpandString, because IsAppliedState accepts only String
        // with exactly an empty value.
        inprocKey.SetValue(DefaultValueName, string.Empty, RegistryValueKind.String);
        inprocKey.Flush();
    }

    /// <summary>
    /// The shared current-user safety reason takes precedence. After that, for example, build 19045
    /// gives the Windows 11 message and build 22631 gives null.
    /// </summary>
    private static string? GetUnsupportedReason(TweakExecutionContext context)
    {
        var registryReason = WindowsCurrentUserRegistryExecutionSafety.GetUnsupportedReason(context);
        if (registryReason is not null) return registryReason;
        return !OperatingSystem.IsWindows() || Environment.OSVersion.Version.Build < 22000
            ? "This compatibility override is intended only for Windows 11."
            : null;
    }

    private static string ReadRegistryContext()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Gives "machine|OS version|Default64 or Default32|user SID". A missing SID throws, which
        // callers treat as an unreadable context.
        return Environment.MachineName + "|" + Environment.OSVersion.Version + "|Default" + (Environment.Is64BitProcess ? "64" : "32") + "|" + (identity.User?.Value ?? throw new InvalidOperationException("The current-user Registry SID is unknown."));
    }

    /// <summary>
    /// A blank context throws InvalidDataException, which DetectAsync turns into Blocked and which
    /// CaptureBackupAsync lets propagate.
    /// </summary>
    private string ReadContext() { var value = _readContext(); return string.IsNullOrWhiteSpace(value) ? throw new InvalidDataException("The Registry context is unknown.") : value; }
    /// <summary>
    /// Every live capture goes through ValidateState, so no comparison or fingerprint is ever
    /// computed over contradictory material.
    /// </summary>
    private ClassicContextMenuBackupState Capture() { var state = _capture(); ValidateState(state); return state; }

    private ClassicContextMenuBackupState ReadBackup(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // The reset flag must match the receipt type, so a reset instance refuses an enable-mode
        // backup and the reverse.
        if (backup.SchemaVersion != 1 || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal) || _reset != WindowsDefaultTransportResetDefinitions.IsReceipt(backup, WindowsDefaultResetTransport.ClassicContextMenu)) throw new InvalidDataException("The classic-menu backup identity/schema is unsupported.");
        using var document = JsonDocument.Parse(backup.PayloadJson);
        var root = document.RootElement;
        // The JSON is checked structurally before deserialization: exact field names, real JSON
        // booleans, and a nested value object with exactly five fields when it is not null.
        RequireFields(root, nameof(ClassicContextMenuBackupState.ClsidKeyExisted), nameof(ClassicContextMenuBackupState.InprocServer32KeyExisted), nameof(ClassicContextMenuBackupState.DefaultValue));
        RequireBoolean(root, nameof(ClassicContextMenuBackupState.ClsidKeyExisted));
        RequireBoolean(root, nameof(ClassicContextMenuBackupState.InprocServer32KeyExisted));
        var defaultValue = root.GetProperty(nameof(ClassicContextMenuBackupState.DefaultValue));
        RequireFields(defaultValue, nameof(RegistryValueSnapshot.Existed), nameof(RegistryValueSnapshot.Kind), nameof(RegistryValueSnapshot.Value));
        RequireBoolean(defaultValue, nameof(RegistryValueSnapshot.Existed));
        var captured = defaultValue.GetProperty(nameof(RegistryValueSnapshot.Value));
        if (captured.ValueKind != JsonValueKind.Null) RequireFields(captured, nameof(RegistryCapturedValue.StringValue), nameof(RegistryCapturedValue.DWordValue), nameof(RegistryCapturedValue.QWordValue), nameof(RegistryCapturedValue.MultiStringValue), nameof(RegistryCapturedValue.BinaryBase64));
        // Deserialization alone would accept missing or extra fields with defaults, so the checks
        // above run first and ValidateState applies the same invariants as a live capture.
        var state = JsonSerializer.Deserialize<ClassicContextMenuBackupState>(backup.PayloadJson) ?? throw new InvalidDataException("The classic-menu backup is incomplete.");
        ValidateState(state); return state;
    }

    /// <summary>
    /// Rejects non-objects, names outside the required list (ordinal, case-sensitive) and repeated
    /// names. The final count then catches missing ones; for example, Existed and Kind without
    /// Value gives 2 against 3 and throws.
    /// </summary>
    private static void RequireFields(JsonElement element, params string[] required)
    {
        if (element.ValueKind is not JsonValueKind.Object) throw new InvalidDataException("A classic-menu backup object is incomplete.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
            if (!required.Contains(property.Name, StringComparer.Ordinal) || !names.Add(property.Name)) throw new InvalidDataException("A classic-menu backup has unknown or duplicate fields.");
        if (names.Count != required.Length) throw new InvalidDataException("A classic-menu backup has missing material fields.");
    }
    /// <summary>
    /// RequireFields has already confirmed the property exists, so GetProperty cannot fail here.
    /// Numbers, strings and null are rejected.
    /// </summary>
    private static void RequireBoolean(JsonElement element, string name) { var kind = element.GetProperty(name).ValueKind; if (kind is not (JsonValueKind.True or JsonValueKind.False)) throw new InvalidDataException("A classic-menu backup Boolean was not acquired."); }

    private static void ValidateState(ClassicContextMenuBackupState state)
    {
        // Invariants: an InprocServer32 key implies its CLSID parent, and a present value implies
        // the InprocServer32 key.
        if (state is null || state.DefaultValue is null || (!state.ClsidKeyExisted && state.InprocServer32KeyExisted) || (!state.InprocServer32KeyExisted && state.DefaultValue.Existed)) throw new InvalidDataException("The classic-menu key/value presence is contradictory.");
        var snapshot = state.DefaultValue;
        // An absent value must carry neither a kind nor a value, which keeps SnapshotEquals and
        // the fingerprint unambiguous.
        if (!snapshot.Existed) { if (snapshot.Kind is not null || snapshot.Value is not null) throw new InvalidDataException("An absent classic-menu value has contradictory material."); return; }
        // A present value must be String or ExpandString with only StringValue set. Every other
        // combination, including a null Value, is rejected below.
        if (snapshot.Kind is RegistryValueKind.String or RegistryValueKind.ExpandString && snapshot.Value is { StringValue: not null, DWordValue: null, QWordValue: null, MultiStringValue: null, BinaryBase64: null }) return;
        throw new InvalidDataException("The classic-menu original has unsupported or ambiguous typed material.");
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes of context, "|" and the state JSON, as uppercase hex. Any
    /// change in the account, the keys or the value changes the result.
    /// </summary>
    private static string Fingerprint(ClassicContextMenuBackupState state, string registryContext) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(registryContext + "|" + JsonSerializer.Serialize(state))));
    /// <summary>
    /// A value of any other kind is rejected at capture time with InvalidDataException, so
    /// DetectAsync reports Blocked instead of overwriting it.
    /// </summary>
    private static RegistryValueSnapshot CaptureDefaultValue(Microsoft.Win32.RegistryKey key) { var snapshot = ExactRegistryValueStore.CaptureDefaultRoundTripChecked(key); return snapshot.Existed && snapshot.Kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString) ? throw new InvalidDataException("The classic context-menu default Registry value has an unsupported kind.") : snapshot; }
    /// <summary>
    /// Applied requires both keys, the String kind and exactly an empty string. An empty
    /// ExpandString value or a non-empty string does not count.
    /// </summary>
    private static bool IsAppliedState(ClassicContextMenuBackupState state) => state.ClsidKeyExisted && state.InprocServer32KeyExisted && state.DefaultValue.Existed && state.DefaultValue.Kind == RegistryValueKind.String && string.Equals(state.DefaultValue.Value?.StringValue, string.Empty, StringComparison.Ordinal);
    private static bool StatesMatch(ClassicContextMenuBackupState left, ClassicContextMenuBackupState right) => left.ClsidKeyExisted == right.ClsidKeyExisted && left.InprocServer32KeyExisted == right.InprocServer32KeyExisted && SnapshotEquals(left.DefaultValue, right.DefaultValue);

    /// <summary>
    /// Compares every typed field. Multi-string arrays are equal when both are null or when both
    /// hold the same items in order, compared ordinally.
    /// </summary>
    private static bool SnapshotEquals(RegistryValueSnapshot left, RegistryValueSnapshot right) =>
        left.Existed == right.Existed && left.Kind == right.Kind
        && string.Equals(left.Value?.StringValue, right.Value?.StringValue, StringComparison.Ordinal)
        && left.Value?.DWordValue == right.Value?.DWordValue && left.Value?.QWordValue == right.Value?.QWordValue
        && string.Equals(left.Value?.BinaryBase64, right.Value?.BinaryBase64, StringComparison.Ordinal)
        && ((left.Value?.MultiStringValue is null && right.Value?.MultiStringValue is null) || (left.Value?.MultiStringValue is not null && right.Value?.MultiStringValue is not null && left.Value.MultiStringValue.SequenceEqual(right.Value.MultiStringValue, StringComparer.Ordinal)));

    /// <summary>
    /// Keys the backup had must still exist, extra keys are tolerated, and the value snapshot must
    /// match exactly.
    /// </summary>
    private static bool TargetValueMatches(ClassicContextMenuBackupState current, ClassicContextMenuBackupState previous) => (!previous.ClsidKeyExisted || current.ClsidKeyExisted) && (!previous.InprocServer32KeyExisted || current.InprocServer32KeyExisted) && SnapshotEquals(current.DefaultValue, previous.DefaultValue);

    /// <summary>
    /// Probes write access on the deepest key that exists: InprocServer32, then CLSID, then the
    /// CLSID parent. Nothing is created, and access or I/O errors return false.
    /// </summary>
    private static bool CanWriteContextMenuPath()
    {
        try
        {
            using var inprocKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(InprocPath, true);
            if (inprocKey is not null) return true;
            using var clsidKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClsidPath, true);
            if (clsidKey is not null) return true;
            using var classesKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID", true);
            return classesKey is not null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return false; }
    }

    /// <summary>
    /// When the backup had an InprocServer32 key, its value is written into the existing key or a
    /// recreated one. Otherwise only the value is removed from a key that now exists.
    /// </summary>
    private static void RestoreState(ClassicContextMenuBackupState previous)
    {
        using (var inprocKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(InprocPath, true))
        {
            if (previous.InprocServer32KeyExisted)
            {
                if (inprocKey is not null) { RestoreDefaultValue(inprocKey, previous.DefaultValue); inprocKey.Flush(); }
                else { using var recreatedKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(InprocPath, true) ?? throw new InvalidOperationException("The classic context-menu Registry key could not be restored."); RestoreDefaultValue(recreatedKey, previous.DefaultValue); recreatedKey.Flush(); }
            }
            else if (inprocKey is not null) { inprocKey.DeleteValue(DefaultValueName, false); inprocKey.Flush(); }
        }
        // Keys are pruned only where the backup had none, and only when empty. A key that holds
        // other content stays, which the "retained" results describe.
        if (!previous.InprocServer32KeyExisted) TryDeleteEmptyKey(InprocPath);
        if (!previous.ClsidKeyExisted) TryDeleteEmptyKey(ClsidPath);
    }

    private static void RestoreDefaultValue(Microsoft.Win32.RegistryKey key, RegistryValueSnapshot snapshot)
    {
        if (!snapshot.Existed) { key.DeleteValue(DefaultValueName, false); return; }
        // Only string kinds are restorable, matching what ValidateState allows. The original kind
        // is passed on, so an ExpandString value comes back as ExpandString.
        if (snapshot.Kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString) || snapshot.Value?.StringValue is not { } stringValue) throw new InvalidDataException("The classic context-menu default-value snapshot is incomplete.");
        key.SetValue(DefaultValueName, stringValue, snapshot.Kind!.Value);
    }

    private static void TryDeleteEmptyKey(string path)
    {
        // Splits at the last backslash. For the CLSID path, the parent is Software\Classes\CLSID
        // and the child is the GUID key name.
        var separatorIndex = path.LastIndexOf('\\'); if (separatorIndex <= 0) return; var parentPath = path[..separatorIndex]; var childName = path[(separatorIndex + 1)..];
        using var parentKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(parentPath, true); using var childKey = parentKey?.OpenSubKey(childName, false);
        // A key with any value or subkey is left alone, so content added by others is never
        // deleted.
        if (parentKey is null || childKey is null || childKey.ValueCount != 0 || childKey.SubKeyCount != 0) return;
        // The child handle is disposed before deletion. The false argument makes a concurrently
        // removed key a no-op instead of an exception.
        childKey.Dispose(); parentKey.DeleteSubKey(childName, false);
    }
    /// <summary>
    /// Shown in failure messages. "&lt;non-string&gt;" marks a present value that has no
    /// StringValue.
    /// </summary>
    private static string FormatState(ClassicContextMenuBackupState state) => $"clsid={(state.ClsidKeyExisted ? "present" : "absent")};inproc={(state.InprocServer32KeyExisted ? "present" : "absent")};default={(state.DefaultValue.Existed ? state.DefaultValue.Value?.StringValue ?? "<non-string>" : "<absent>")}";
}
