/*
 * Turns on the NumLock bit (value 2) in the InitialKeyboardIndicators string under two Registry
 * keys: the signed-in user's keyboard key and the .DEFAULT (sign-in screen) keyboard key. The
 * user's key is reached through HKEY_USERS, using the path stored as the last segment of a
 * registry context string. DetectAsync captures both targets and hashes them with that context
 * into a fingerprint. CaptureBackupAsync requires the same fingerprint and stores the prepared
 * state on the instance, and ApplyAsync accepts only that unused preparation and transaction, then
 * ORs the bit into each value while keeping all other bits. VerifyAsync compares both targets with
 * the exact values Apply should have written. RollbackAsync works only from the serialized backup,
 * restoring a target only where it still holds exactly what Apply produced.
 */
using System.Globalization;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.QualityOfLife;

/// <summary>
/// One instance carries the prepared state of a single transaction between CaptureBackupAsync,
/// ApplyAsync and VerifyAsync, so it expects those calls in that order for one transaction at a
/// time.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsNumLockStartupTweak : ITweak
{
    /// <summary>
    /// Also the logical path recorded for the HKCU target and the path passed to the session-user
    /// resolver that forms the last segment of the registry context.
    /// </summary>
    private const string KeyPath = @"Control Panel\Keyboard";
    private const string ValueName = "InitialKeyboardIndicators";
    /// <summary>
    /// ORed into the parsed value, so "0" or an absent value becomes "2" and "2147483648" becomes
    /// "2147483650"; a value that already has the bit is unchanged.
    /// </summary>
    private const ulong NumLockBit = 2UL;
    /// <summary>
    /// The six delegates below are the only paths to the Registry and the OS check; the public
    /// constructor binds them to the static members of this class.
    /// </summary>
    private readonly Func<string> _readContext;
    private readonly Func<string, NumLockStartupBackupState> _capture;
    private readonly Func<string, string, bool> _canWrite;
    private readonly Action<string, string, string> _write;
    private readonly Action<NumLockRegistryTargetState, string> _restore;
    private readonly Func<bool> _isWindows;
    /// <summary>
    /// Set only at the end of a successful CaptureBackupAsync and cleared at its start, so a failed
    /// or cancelled preparation leaves nothing that Apply will accept.
    /// </summary>
    private NumLockStartupBackupState? _prepared;
    private string? _preparedContext;
    private string? _preparedFingerprint;
    private Guid _preparedTransaction;
    /// <summary>
    /// Set just before the first write, so a second Apply on the same preparation is refused and
    /// VerifyAsync can tell that Apply ran.
    /// </summary>
    private bool _applyAttempted;

    public WindowsNumLockStartupTweak(TweakMetadata metadata)
        : this(metadata, ReadRegistryContext, CaptureState, CanWriteTarget, WriteTarget, RestoreTarget, OperatingSystem.IsWindows)
    {
    }

    internal WindowsNumLockStartupTweak(
        TweakMetadata metadata,
        Func<string> readContext,
        Func<string, NumLockStartupBackupState> capture,
        Func<string, string, bool> canWrite,
        Action<string, string, string> write,
        Action<NumLockRegistryTargetState, string> restore,
        Func<bool> isWindows)
    {
        // Only the metadata is null-checked; the delegates are stored as given.
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _readContext = readContext;
        _capture = capture;
        _canWrite = canWrite;
        _write = write;
        _restore = restore;
        _isWindows = isWindows;
    }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// Reports NotApplicable off Windows and Blocked without elevation, before any Registry read,
    /// and otherwise returns a fingerprint that later steps must match exactly.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_isWindows())
            return ValueTask.FromResult(TweakDetection.NotApplicable("The Windows NumLock startup preference is available only on Windows."));
        if (!context.System.IsElevated)
            return ValueTask.FromResult(TweakDetection.Blocked("Administrator access is required because this action coordinates the current-user and sign-in-screen NumLock defaults. No Registry value was changed."));

        NumLockStartupBackupState state;
        string registryContext;
        try
        {
            // ReadContext throws InvalidDataException for a blank context, and Capture throws it
            // for a state without exactly the two expected targets; the catch below turns these
            // and access or IO failures into Blocked.
            registryContext = ReadContext();
            state = Capture(registryContext);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Only the exception type name goes into the message.
            return ValueTask.FromResult(TweakDetection.Blocked($"The NumLock startup Registry state cannot be inspected safely ({exception.GetType().Name}). MOLDS will not change it."));
        }

        // An absent value is accepted and counts as 0, but an existing value that is not a plain
        // unsigned decimal REG_SZ or REG_EXPAND_SZ blocks the action.
        var invalid = state.Targets.FirstOrDefault(target => !CanRepresent(target.Value));
        if (invalid is not null)
            return ValueTask.FromResult(TweakDetection.Blocked(
                $"The {invalid.Hive} {ValueName} value is not a supported decimal Registry string, so MOLDS will not overwrite it."));

        // An absent value parses as 0, so it never counts as enabled; both targets need bit 2 set
        // for AlreadyCompliant.
        var alreadyCompliant = state.Targets.All(target => IsNumLockEnabled(target.Value));
        // Computed for both outcomes, so a compliant result still carries a fingerprint.
        var fingerprint = Fingerprint(state, registryContext);
        return ValueTask.FromResult(alreadyCompliant
            ? TweakDetection.AlreadyCompliant("NumLock is already enabled in the Windows defaults for the current user and sign-in screen.", fingerprint)
            : TweakDetection.Applicable("NumLock is not enabled in every supported Windows startup default managed by this action.", fingerprint));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Clears the preparation before any check that can throw, so an earlier preparation cannot
        // be reused after a failed one.
        _prepared = null;
        _preparedContext = null;
        _preparedFingerprint = null;
        _applyAttempted = false;
        cancellationToken.ThrowIfCancellationRequested();
        // An empty TransactionId is refused because Apply binds to the transaction stored below.
        if (!_isWindows() || !context.System.IsElevated || context.TransactionId == Guid.Empty)
            throw new InvalidOperationException("NumLock preparation requires a valid elevated Windows transaction.");

        var registryContext = ReadContext();
        var state = Capture(registryContext);
        var fingerprint = Fingerprint(state, registryContext);

        // Any change to either value, to key existence or to the registry context since detection
        // changes the hash, so the backup is never taken from a state other than the one that was
        // detected.
        if (!string.Equals(fingerprint, detection.StateFingerprint, StringComparison.Ordinal))
            throw new InvalidOperationException("The NumLock material or Registry context changed before backup.");

        // The payload is the System.Text.Json form of the state, and ReadBackup later accepts
        // exactly those property names; the registry-context entry is what RollbackAsync checks
        // before touching anything.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(state),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = "CurrentUserAndSignInScreenNumLock",
                ["registry-context"] = registryContext
            }
        };
        // Checked once more before the preparation is committed, so cancellation here leaves the
        // instance unprepared.
        cancellationToken.ThrowIfCancellationRequested();
        _prepared = state;
        _preparedContext = registryContext;
        _preparedFingerprint = fingerprint;
        _preparedTransaction = context.TransactionId;
        return ValueTask.FromResult(artifact);
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // This guard returns before the prepared state is inspected, so the preparation stays
        // unused and a later elevated Apply can still consume it.
        if (!_isWindows() || !context.System.IsElevated)
            return ValueTask.FromResult(OperationResult.Blocked("Apply blocked before mutation because administrator access is required for the sign-in-screen NumLock default. No Registry value was changed."));

        NumLockStartupBackupState state;
        string registryContext;
        try
        {
            // Requires a preparation from this same transaction that Apply has not used yet, and a
            // detection fingerprint equal to the one prepared.
            if (_prepared is null || _applyAttempted || _preparedTransaction != context.TransactionId
                || !string.Equals(_preparedFingerprint, detection.StateFingerprint, StringComparison.Ordinal))
                return ValueTask.FromResult(OperationResult.Blocked("NumLock Apply requires its fresh, unused backup and transaction."));
            registryContext = ReadContext();
            // The context is compared as a whole string, so a change of machine name, OS version,
            // process bitness or resolved user path blocks the action.
            if (!string.Equals(registryContext, _preparedContext, StringComparison.Ordinal))
                return ValueTask.FromResult(OperationResult.Blocked("The NumLock Registry context changed before Apply."));
            state = Capture(registryContext);
            // Every field of both targets must still equal the prepared snapshot, including
            // whether each key existed.
            if (!StatesMatch(state, _prepared!))
                return ValueTask.FromResult(OperationResult.Blocked("The NumLock original material changed before Apply."));
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return ValueTask.FromResult(OperationResult.Blocked($"Apply blocked before mutation because the NumLock Registry state cannot be inspected safely ({exception.GetType().Name})."));
        }
        // Normally already guaranteed by the equality check above; kept as a guard before
        // ParseValueOrZero, which would throw on such a value.
        if (state.Targets.Any(target => !CanRepresent(target.Value)))
            return ValueTask.FromResult(OperationResult.Blocked("Apply blocked before mutation because an InitialKeyboardIndicators value cannot be safely represented while preserving its existing flags."));
        // Both targets are checked before any write, so a missing permission on one target blocks
        // the action without changing either.
        if (state.Targets.Any(target => !_canWrite(target.Hive, registryContext)))
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply blocked before mutation because both the current-user and sign-in-screen keyboard Registry targets must be writable before MOLDS changes either one."));

        // Set before the loop, so even if a write throws halfway this preparation cannot be
        // applied again.
        _applyAttempted = true;
        foreach (var target in state.Targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Re-reads the context and both targets before each write but compares only this
            // target's hive, so the first write does not make the second check fail.
            if (!string.Equals(ReadContext(), registryContext, StringComparison.Ordinal)
                || !TargetsMatch(Capture(registryContext).Targets.Single(t => t.Hive == target.Hive), target))
                throw new InvalidOperationException("A NumLock target or context changed before its write.");
            // An absent value becomes 0, so the written value is "2"; the value is always written
            // as REG_SZ, even when it was REG_EXPAND_SZ.
            var value = ParseValueOrZero(target.Value);
            _write(target.Hive, (value | NumLockBit).ToString(CultureInfo.InvariantCulture), registryContext);
        }
        // Success means the writes returned; the stored values are checked separately by
        // VerifyAsync.
        return ValueTask.FromResult(OperationResult.Ok("NumLock was enabled in the Windows defaults for the current user and sign-in screen; all other InitialKeyboardIndicators bits were preserved."));
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Verification needs Apply to have been attempted in this transaction under the prepared
        // context; otherwise it fails without reading the targets.
        if (_prepared is null || !_applyAttempted || _preparedTransaction != context.TransactionId
            || !string.Equals(ReadContext(), _preparedContext, StringComparison.Ordinal))
            return ValueTask.FromResult(OperationResult.Fail("NumLock verification lacks its prepared transaction/context."));
        var state = Capture(_preparedContext!);
        // Both targets must now exist and hold exactly the REG_SZ value that AppliedTarget derives
        // from the prepared originals.
        return ValueTask.FromResult(IsAppliedStateRelativeTo(state, _prepared)
            ? OperationResult.Ok("The exact requested current-user and sign-in-screen NumLock Registry values were verified; physical keyboard state was not tested.")
            : OperationResult.Fail($"The requested NumLock startup state was not verified ({FormatState(state)})."));
    }

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        // ReadBackup runs first so a malformed payload throws before the bridge is given the
        // artifact, the context reader and a callback into this method.
        if (Recovery.HistoricalReceiptBridge.IsUnbound(backup))
        {
            ReadBackup(backup);
            return Recovery.HistoricalReceiptBridge.RestoreWithAcquiredContext(
                backup, ReadContext,
                bound => RollbackAsync(context, bound, cancellationToken),
                " Historical receipt without a saved account binding: restored for the signed-in " +
                "account of this session (Registry64).");
        }
        // The token is not observed from here on, so a restore that has started is not stopped by
        // cancellation.
        _ = cancellationToken;
        var snapshot = ReadBackup(backup);
        // A backup without a saved context is blocked before any Registry read.
        if (backup.Metadata is null || !backup.Metadata.TryGetValue("registry-context", out var backupContext)
            || string.IsNullOrWhiteSpace(backupContext))
            return ValueTask.FromResult(OperationResult.Blocked("The historical NumLock backup lacks Registry context; no current identity was inferred and no resource was read or changed."));
        if (!string.Equals(ReadContext(), backupContext, StringComparison.Ordinal))
            return ValueTask.FromResult(OperationResult.Blocked("The NumLock Registry context differs from its backup; recovery is incomplete."));
        // If both targets already equal the backup, this returns success without elevation or
        // writes.
        if (StatesMatch(Capture(backupContext), snapshot))
            return ValueTask.FromResult(OperationResult.Ok("The exact previous NumLock Registry state is already present; no restore write was required."));
        if (!context.System.IsElevated || !_isWindows())
            return ValueTask.FromResult(OperationResult.Blocked("Restore blocked before mutation because both NumLock Registry targets must be writable with administrator access. No Registry preference was changed; retry is available after elevation."));

        var errors = new List<Exception>();
        var targetsModified = false;
        // Restores the .DEFAULT target first and the HKCU target last, the reverse of the Apply
        // order.
        foreach (var target in snapshot.Targets.Reverse())
        {
            try
            {
                if (!string.Equals(ReadContext(), backupContext, StringComparison.Ordinal))
                    throw new InvalidOperationException("Registry context changed during NumLock recovery.");
                var originalTarget = target;
                var current = Capture(backupContext).Targets.Single(t => t.Hive == originalTarget.Hive);
                // TargetValuesMatch also accepts a key that exists now but was absent in the
                // backup, so a target whose value is already back in place is skipped.
                if (TargetValuesMatch(current, target))
                    continue;
                // A target is restored only if it holds exactly what Apply would have written; any
                // other value is left untouched and recorded as an error.
                if (!TargetsMatch(current, AppliedTarget(target)))
                    throw new InvalidOperationException("A newer external NumLock state was preserved.");
                if (!_canWrite(target.Hive, backupContext))
                    throw new UnauthorizedAccessException("The NumLock target is not writable.");
                // Set before the restore call, so a restore that throws still counts as a
                // modification and the result is Fail rather than Blocked.
                targetsModified = true;
                _restore(target, backupContext);
            }
            catch (Exception exception)
            {
                // Errors are collected so the other target is still attempted.
                errors.Add(exception);
            }
        }
        NumLockStartupBackupState final;
        try
        {
            // The final state is read again on its own; if that read fails, the result is Fail
            // whatever happened in the loop.
            if (!string.Equals(ReadContext(), backupContext, StringComparison.Ordinal))
                throw new InvalidOperationException("Registry context changed before final verification.");
            final = Capture(backupContext);
        }
        catch (Exception exception)
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"NumLock recovery remains unverified: independent final read failed ({exception.GetType().Name})."));
        }
        // Any per-target error decides the result: Fail if a restore was attempted, Blocked if
        // every target was left untouched.
        if (errors.Count != 0)
            return ValueTask.FromResult(targetsModified
                ? OperationResult.Fail("NumLock recovery is partial; conflicting or failed targets were preserved, other targets attempted, and final selected state reread.")
                : OperationResult.Blocked("NumLock recovery is incomplete; conflicting or failed targets were preserved and final selected state reread."));
        if (StatesMatch(final, snapshot))
            return ValueTask.FromResult(OperationResult.Ok("The exact previous current-user and sign-in-screen NumLock Registry state was restored and verified."));
        // This accepts a keyboard key that was absent in the backup but still exists, which
        // happens when RestoreTarget removed the value but left the key because it was not empty.
        return ValueTask.FromResult(TargetValuesMatch(final, snapshot)
            ? OperationResult.Ok("The exact saved NumLock values were restored and verified. A keyboard key container that was absent in the backup was retained only because it now contains newer external content.")
            : OperationResult.Fail("The exact previous NumLock Registry target state could not be restored."));
    }

    /// <summary>
    /// Both roots resolve to HKEY_USERS; the HKCU physical path comes from the context string,
    /// while the recorded logical paths are fixed.
    /// </summary>
    private static NumLockStartupBackupState CaptureState(string registryContext)
    {
        var (defaultHive, defaultPath) = ResolveTarget("HKCU", registryContext);
        var (runOnceHive, runOncePath) = ResolveTarget("HKU\\.DEFAULT", registryContext);
        return new NumLockStartupBackupState(
        [
            CaptureTarget("HKCU", defaultHive, defaultPath, KeyPath),
            CaptureTarget("HKU\\.DEFAULT", runOnceHive, runOncePath, @".DEFAULT\Control Panel\Keyboard")
        ]);
    }

    private static NumLockRegistryTargetState CaptureTarget(string hive, RegistryKey root, string physicalKeyPath, string logicalKeyPath)
    {
        // Opened read-only; a missing key gives an absent value snapshot and KeyExisted false.
        using var key = root.OpenSubKey(physicalKeyPath, false);
        var value = key is null ? new RegistryValueSnapshot(false, null, null) : ExactRegistryValueStore.Capture(key, ValueName);
        return new NumLockRegistryTargetState(hive, logicalKeyPath, key is not null, value);
    }

    /// <summary>
    /// NumberStyles.None accepts only digits, so "2" and "4294967296" pass, while "-1", " 2",
    /// "0x2", "" and numbers above ulong.MaxValue fail; DWORD and other non-string kinds always
    /// fail.
    /// </summary>
    private static bool CanRepresent(RegistryValueSnapshot snapshot)
    {
        if (!snapshot.Existed)
            return true;
        var value = snapshot.Kind is RegistryValueKind.String or RegistryValueKind.ExpandString
            ? snapshot.Value?.StringValue
            : null;
        return value is not null && ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Callers must have checked CanRepresent first, because an existing value is parsed with the
    /// same strict rules and would throw here otherwise.
    /// </summary>
    private static ulong ParseValueOrZero(RegistryValueSnapshot snapshot) => snapshot.Existed
        ? ulong.Parse(snapshot.Value!.StringValue!, NumberStyles.None, CultureInfo.InvariantCulture)
        : 0UL;

    private static bool IsNumLockEnabled(RegistryValueSnapshot snapshot) =>
        CanRepresent(snapshot) && (ParseValueOrZero(snapshot) & NumLockBit) == NumLockBit;

    /// <summary>
    /// CreateSubKey opens the key or creates any missing keys in the path, so the value can be
    /// written even where the keyboard key was absent.
    /// </summary>
    private static void WriteTarget(string hive, string value, string registryContext)
    {
        var (root, path) = ResolveTarget(hive, registryContext);
        using var key = root.CreateSubKey(path, true)
            ?? throw new InvalidOperationException($"The {hive} keyboard Registry key could not be opened for writing.");
        key.SetValue(ValueName, value, RegistryValueKind.String);
        key.Flush();
    }

    /// <summary>
    /// Reports writability without changing anything; any access, state or IO exception is treated
    /// as not writable.
    /// </summary>
    private static bool CanWriteTarget(string hive, string registryContext)
    {
        try
        {
            var (root, path) = ResolveTarget(hive, registryContext);
            using var key = root.OpenSubKey(path, true);
            if (key is not null)
                return true;
            // An absent terminal target is creatable only when some existing
            // ancestor in its bounded keyboard prefix permits later creation.
            for (var candidate = path; ; )
            {
                // Walks up one segment at a time, for example A\B\C tries A\B and then A, and
                // gives up when no backslash is left.
                var split = candidate.LastIndexOf('\\');
                if (split <= 0)
                    return false;
                candidate = candidate[..split];
                using var ancestor = root.OpenSubKey(candidate, true);
                if (ancestor is not null)
                    return true;
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Any wrong count, a null entry, or a hive set other than exactly HKCU and HKU\.DEFAULT is
    /// rejected, so duplicates of one hive also fail.
    /// </summary>
    private static void ValidateBackupState(NumLockStartupBackupState state)
    {
        if (state is null || state.Targets is null || state.Targets.Count != 2
            || state.Targets.Any(t => t is null))
            throw new InvalidDataException("The NumLock startup backup must contain exactly two Registry targets.");
        if (!state.Targets.Select(t => t.Hive).ToHashSet(StringComparer.Ordinal)
                .SetEquals(["HKCU", "HKU\\.DEFAULT"]))
            throw new InvalidDataException("The NumLock startup backup contains an unexpected Registry hive.");
        foreach (var target in state.Targets)
        {
            // An unknown hive maps to an empty expected path, which never matches and so is
            // rejected below.
            var expectedPath = target.Hive switch
            {
                "HKCU" => KeyPath,
                "HKU\\.DEFAULT" => @".DEFAULT\Control Panel\Keyboard",
                _ => string.Empty
            };
            // A value that exists under a key recorded as absent is contradictory and rejected;
            // key paths are compared without regard to case.
            if (!string.Equals(target.KeyPath, expectedPath, StringComparison.OrdinalIgnoreCase)
                || target.Value is null || !CanRepresent(target.Value)
                || (!target.KeyExisted && target.Value.Existed))
                throw new InvalidDataException("The NumLock startup backup contains an unsupported target or value representation.");
            ValidateSnapshot(target.Value);
        }
    }

    private string ReadContext()
    {
        var context = _readContext();
        if (string.IsNullOrWhiteSpace(context))
            throw new InvalidDataException("The Registry context is unknown.");
        return context;
    }

    /// <summary>
    /// Machine name, OS version, process bitness and the resolved user key path are joined with
    /// '|'; ResolveTarget uses the text after the last '|' as the HKCU path, so a change in any
    /// part invalidates fingerprints and backups.
    /// </summary>
    private static string ReadRegistryContext() =>
        $"{Environment.MachineName}|{Environment.OSVersion.Version}|Default{(Environment.Is64BitProcess ? 64 : 32)}|{WindowsInteractiveUserRegistry.ResolveCurrentSessionUserPath(KeyPath)}";

    /// <summary>
    /// Validates the shape and returns the targets in HKCU then .DEFAULT order, which the
    /// index-based comparisons below rely on.
    /// </summary>
    private NumLockStartupBackupState Capture(string registryContext)
    {
        var state = _capture(registryContext);
        ValidateBackupState(state);
        return new NumLockStartupBackupState(
        [
            state.Targets.Single(t => t.Hive == "HKCU"),
            state.Targets.Single(t => t.Hive == "HKU\\.DEFAULT")
        ]);
    }

    /// <summary>
    /// Checks the JSON structure before deserializing, so misspelled, extra or missing fields fail
    /// instead of falling back to default values.
    /// </summary>
    private NumLockStartupBackupState ReadBackup(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        if (backup.SchemaVersion != 1 || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal))
            throw new InvalidDataException("The NumLock backup identity/schema is unsupported.");
        using var document = JsonDocument.Parse(backup.PayloadJson);
        RequireFields(document.RootElement, "Targets");
        var targets = document.RootElement.GetProperty("Targets");
        if (targets.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The NumLock targets are incomplete.");
        foreach (var target in targets.EnumerateArray())
        {
            RequireFields(target, "Hive", "KeyPath", "KeyExisted", "Value");
            RequireBoolean(target, "KeyExisted");
            var value = target.GetProperty("Value");
            RequireFields(value, "Existed", "Kind", "Value");
            RequireBoolean(value, "Existed");
            var snapshotValue = value.GetProperty("Value");
            // A null snapshot value is allowed; an object must carry exactly the five value
            // fields.
            if (snapshotValue.ValueKind != JsonValueKind.Null)
                RequireFields(snapshotValue, "StringValue", "DWordValue", "QWordValue", "MultiStringValue", "BinaryBase64");
        }
        // Deserialized only after the structure check, then validated and put in the same order
        // that Capture uses.
        var state = JsonSerializer.Deserialize<NumLockStartupBackupState>(backup.PayloadJson)
            ?? throw new InvalidDataException("The NumLock backup is incomplete.");
        ValidateBackupState(state);
        return new NumLockStartupBackupState(
        [
            state.Targets.Single(t => t.Hive == "HKCU"),
            state.Targets.Single(t => t.Hive == "HKU\\.DEFAULT")
        ]);
    }

    /// <summary>
    /// A property name that is not in the list, even one that differs only in case, is rejected as
    /// unknown; an exact repeat fails the Add; the final count catches missing fields; a non-object
    /// throws.
    /// </summary>
    private static void RequireFields(JsonElement element, params string[] required)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("A NumLock backup object is incomplete.");
        var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
            if (!required.Contains(property.Name, StringComparer.Ordinal) || !observed.Add(property.Name))
                throw new InvalidDataException("A NumLock backup contains unknown or duplicate fields.");
        if (observed.Count != required.Length)
            throw new InvalidDataException("A NumLock backup has missing material fields.");
    }

    /// <summary>
    /// Only JSON true or false is accepted; the string "true" or a number is rejected.
    /// </summary>
    private static void RequireBoolean(JsonElement element, string name)
    {
        var kind = element.GetProperty(name).ValueKind;
        if (kind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("A NumLock backup Boolean was not acquired.");
    }

    /// <summary>
    /// An absent value must have neither kind nor payload; an existing value must be a
    /// representable string with every other payload field null.
    /// </summary>
    private static void ValidateSnapshot(RegistryValueSnapshot value)
    {
        if (!value.Existed)
        {
            if (value.Kind is not null || value.Value is not null)
                throw new InvalidDataException("An absent NumLock value has contradictory material.");
            return;
        }
        if (!CanRepresent(value) || value.Value is not { DWordValue: null, QWordValue: null, MultiStringValue: null, BinaryBase64: null })
            throw new InvalidDataException("The NumLock original has ambiguous or unsupported material.");
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes of the context, a '|' and the JSON state, returned as 64
    /// uppercase hex characters.
    /// </summary>
    private static string Fingerprint(NumLockStartupBackupState state, string registryContext) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            registryContext + "|" + JsonSerializer.Serialize(state))));

    /// <summary>
    /// The exact state Apply leaves: the key exists and the value is REG_SZ; absent or "0" becomes
    /// "2", and "3" stays "3".
    /// </summary>
    private static NumLockRegistryTargetState AppliedTarget(NumLockRegistryTargetState previous) => previous with
    {
        KeyExisted = true,
        Value = ExactRegistryValueStore.CreateExistingSnapshot(
            RegistryValueKind.String,
            (ParseValueOrZero(previous.Value) | NumLockBit).ToString(CultureInfo.InvariantCulture))
    };

    /// <summary>
    /// The strict form: key existence must be equal on both sides.
    /// </summary>
    private static bool TargetsMatch(NumLockRegistryTargetState current, NumLockRegistryTargetState previous) =>
        current.KeyExisted == previous.KeyExisted && TargetValuesMatch(current, previous);

    /// <summary>
    /// The lenient form: a key that exists now but was absent before still matches; a key that was
    /// present before but is now missing does not.
    /// </summary>
    private static bool TargetValuesMatch(NumLockRegistryTargetState current, NumLockRegistryTargetState previous) =>
        string.Equals(current.Hive, previous.Hive, StringComparison.Ordinal)
        && string.Equals(current.KeyPath, previous.KeyPath, StringComparison.OrdinalIgnoreCase)
        && (!previous.KeyExisted || current.KeyExisted)
        && SnapshotsEqual(current.Value, previous.Value);

    /// <summary>
    /// For a target whose key existed, the key is reopened or recreated and the saved value is
    /// restored; otherwise the value is removed and the key is deleted only if nothing else remains
    /// in it.
    /// </summary>
    private static void RestoreTarget(NumLockRegistryTargetState target, string registryContext)
    {
        var (root, path) = ResolveTarget(target.Hive, registryContext);
        using var key = root.OpenSubKey(path, true);
        if (target.KeyExisted)
        {
            using var restored = key ?? root.CreateSubKey(path, true)
                ?? throw new InvalidOperationException($"The {target.Hive} keyboard Registry key could not be restored.");
            ExactRegistryValueStore.Restore(restored, ValueName, target.Value);
            return;
        }
        if (key is not null)
            ExactRegistryValueStore.Restore(key, ValueName, new RegistryValueSnapshot(false, null, null));
        // Only return the key to absence after every keyboard value has been
        // removed and the key itself is empty.
        TryDeleteEmptyKey(root, path);
    }

    /// <summary>
    /// Both hives live under HKEY_USERS; for a context "a|b|c|P", the HKCU path is "P", and any
    /// other hive name throws.
    /// </summary>
    private static (RegistryKey Root, string Path) ResolveTarget(string hive, string registryContext)
    {
        return hive switch
        {
            "HKCU" => (Microsoft.Win32.Registry.Users, registryContext[(registryContext.LastIndexOf('|') + 1)..]),
            "HKU\\.DEFAULT" => (Microsoft.Win32.Registry.Users, @".DEFAULT\Control Panel\Keyboard"),
            _ => throw new InvalidDataException($"Unsupported NumLock backup hive '{hive}'.")
        };
    }

    /// <summary>
    /// Compares targets by position, which holds because Capture and ReadBackup both return HKCU
    /// first.
    /// </summary>
    private static bool IsAppliedStateRelativeTo(NumLockStartupBackupState current, NumLockStartupBackupState previous)
    {
        if (current.Targets.Count != previous.Targets.Count)
            return false;
        for (var index = 0; index < current.Targets.Count; index++)
        {
            var currentTarget = current.Targets[index];
            var previousTarget = previous.Targets[index];
            if (!TargetsMatch(currentTarget, AppliedTarget(previousTarget)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Strict positional equality of hive, key path, key existence and every snapshot field.
    /// </summary>
    private static bool StatesMatch(NumLockStartupBackupState left, NumLockStartupBackupState right)
    {
        if (left.Targets.Count != right.Targets.Count)
            return false;
        for (var index = 0; index < left.Targets.Count; index++)
        {
            var a = left.Targets[index];
            var b = right.Targets[index];
            if (!string.Equals(a.Hive, b.Hive, StringComparison.Ordinal)
                || !string.Equals(a.KeyPath, b.KeyPath, StringComparison.OrdinalIgnoreCase)
                || a.KeyExisted != b.KeyExisted
                || !SnapshotsEqual(a.Value, b.Value))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Whole-state version of the lenient match, used to accept a key that was kept because it is
    /// not empty.
    /// </summary>
    private static bool TargetValuesMatch(NumLockStartupBackupState current, NumLockStartupBackupState previous)
    {
        if (current.Targets.Count != previous.Targets.Count)
            return false;
        for (var index = 0; index < current.Targets.Count; index++)
        {
            var left = current.Targets[index];
            var right = previous.Targets[index];
            if (!TargetValuesMatch(left, right))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Multi-string values match only when both are null or both have the same elements in the same
    /// order.
    /// </summary>
    private static bool SnapshotsEqual(RegistryValueSnapshot left, RegistryValueSnapshot right) =>
        left.Existed == right.Existed
        && left.Kind == right.Kind
        && string.Equals(left.Value?.StringValue, right.Value?.StringValue, StringComparison.Ordinal)
        && left.Value?.DWordValue == right.Value?.DWordValue
        && left.Value?.QWordValue == right.Value?.QWordValue
        && string.Equals(left.Value?.BinaryBase64, right.Value?.BinaryBase64, StringComparison.Ordinal)
        && (left.Value?.MultiStringValue is null && right.Value?.MultiStringValue is null
            || left.Value?.MultiStringValue is not null && right.Value?.MultiStringValue is not null
            && left.Value.MultiStringValue.SequenceEqual(right.Value.MultiStringValue, StringComparer.Ordinal));

    /// <summary>
    /// Deletes only the last path segment, and only when it has no values and no subkeys; a path
    /// without a parent segment is never deleted.
    /// </summary>
    private static void TryDeleteEmptyKey(RegistryKey root, string path)
    {
        var split = path.LastIndexOf('\\');
        if (split <= 0)
        {
            return;
        }
        var parentPath = path[..split];
        var childName = path[(split + 1)..];
        using var parent = root.OpenSubKey(parentPath, true);
        using var child = parent?.OpenSubKey(childName, false);
        if (parent is null || child is null || child.ValueCount != 0 || child.SubKeyCount != 0)
            return;
        // The child handle is closed before its parent deletes it; passing false avoids an
        // exception if it is already gone.
        child.Dispose();
        parent.DeleteSubKey(childName, false);
    }

    /// <summary>
    /// Produces text such as "HKCU=2;HKU\.DEFAULT=&lt;absent&gt;", with "&lt;unsupported&gt;" for
    /// an existing value that has no string.
    /// </summary>
    private static string FormatState(NumLockStartupBackupState state) =>
        string.Join(";", state.Targets.Select(target => $"{target.Hive}={(target.Value.Existed ? target.Value.Value?.StringValue ?? "<unsupported>" : "<absent>")}"));
}
