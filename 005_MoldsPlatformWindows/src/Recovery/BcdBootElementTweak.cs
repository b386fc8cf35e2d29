/*
 * Changes one boot configuration element on the boot entry Windows is running from, through an
 * injected port, and returns it to its saved original on rollback. DetectAsync reads the element
 * and Classify turns it into an applicability result. CaptureBackupAsync re-reads the element,
 * keeps the original in _prepared and serializes it as the backup payload. ApplyAsync consumes
 * that prepared original and writes only if the element is unchanged, then records the entry for
 * VerifyAsync. The calls must run in that order on one instance within one transaction.
 * RollbackAsync works from the backup alone and restores the original only while the element still
 * holds this mode's target.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Power;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Recovery;

// Sets one reviewed element on the running boot entry, or in reset mode returns it to Windows's
// default. The exact original (own presence and typed value) is saved before the write, and Restore
// returns it only while the element still holds what this tweak wrote. A stored boot value takes
// effect only after a restart, so a read-back verifies the stored value, not the running state.
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class BcdBootElementTweak : ITweak
{
    private readonly BcdBootElementDefinition _definition;
    private readonly IBcdBootElementPort _port;
    /// <summary>
    /// Returns null once the BCD transport is qualified; otherwise it returns the reason text that
    /// blocks detection and backup.
    /// </summary>
    private readonly Func<string?> _qualificationPending;
    /// <summary>
    /// True for a Windows-default reset participant; it switches Target, Classify's rules and the
    /// backup receipt metadata.
    /// </summary>
    private readonly bool _reset;
    /// <summary>
    /// Used only by RollbackAsync in optimize mode, for backups that do not carry this class's
    /// scope.
    /// </summary>
    private readonly ITweak? _legacy;
    /// <summary>
    /// Injectable Secure Boot reader; Classify consults it only in optimize mode and only for
    /// Secure Boot-locked definitions.
    /// </summary>
    private readonly Func<bool> _secureBootEnabled;
    /// <summary>
    /// Set by CaptureBackupAsync and taken exactly once by ApplyAsync; a later capture overwrites
    /// an unconsumed one.
    /// </summary>
    private Saved? _prepared;
    // The entry the latest Apply wrote to (null when none); Verify reads back only that write.
    private Guid? _appliedEntry;

    internal BcdBootElementTweak(
        BcdBootElementDefinition definition,
        IBcdBootElementPort port,
        Func<string?> qualificationPending,
        bool reset = false,
        ITweak? legacy = null,
        Func<bool>? secureBootEnabled = null)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // Only a definition the reviewed catalogue holds is accepted.
        if (BcdBootElementDefinitions.Find(definition.Id) != definition)
        {
            throw new ArgumentException("Only a reviewed boot element definition is accepted.", nameof(definition));
        }
        _port = port ?? throw new ArgumentNullException(nameof(port));
        _qualificationPending = qualificationPending ?? throw new ArgumentNullException(nameof(qualificationPending));
        _reset = reset;
        _legacy = legacy;
        // Without an injected reader, the registry reader below is used.
        _secureBootEnabled = secureBootEnabled ?? ReadSecureBootEnabled;
        Metadata = CreateMetadata(definition);
    }

    /// <summary>
    /// Builds the production optimize-mode instance over the WMI port, gated by the native
    /// qualification state for this family.
    /// </summary>
    internal static ITweak CreateNative(BcdBootElementDefinition definition, ITweak? legacy = null) =>
        new BcdBootElementTweak(
            definition,
            new WmiBcdBooleanElementPort(),
            () => NativeFamilyQualifications.BcdBootElement,
            false,
            legacy);

    public TweakMetadata Metadata { get; }

    internal bool IsWindowsDefaultReset => _reset;

    // The reviewed definition behind this instance, whichever mode it runs.
    internal BcdBootElementDefinition Definition => _definition;

    /// <summary>
    /// The reset twin shares the port, qualification gate and Secure Boot reader but gets no legacy
    /// tweak, so its rollback never delegates.
    /// </summary>
    internal BcdBootElementTweak CreateWindowsDefaultReset()
    {
        if (_reset)
        {
            throw new NotSupportedException("A reset participant has no further reset.");
        }

        // Passing true here makes the new instance target Windows's default and mark its backups
        // as reset receipts.
        return new BcdBootElementTweak(_definition, _port, _qualificationPending, true, null, _secureBootEnabled);
    }

    /// <summary>
    /// Static so callers can build metadata without an instance; the definition's evidence comes
    /// first and one fixed statement is appended.
    /// </summary>
    internal static TweakMetadata CreateMetadata(BcdBootElementDefinition definition) =>
        new()
        {
            Id = definition.Id,
            Name = definition.Name,
            Description = definition.Description,
            Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.SnapshotAndRestart,
            RequiresRestart = true,
            Evidence = definition.Evidence.Append("Exact original (presence and typed value of the entry's "
                + "own element) saved before the write; Restore returns it only while the element still holds "
                + "what MOLDS wrote. A stored boot value does not verify the running state before a restart.")
                .ToArray()
        };

    // Whether Secure Boot is on, read from Windows's published state (the default reader for
    // secureBootEnabled). A read that cannot reach it counts as off.
    private static bool ReadSecureBootEnabled()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the native hive rather than the
            // redirected one.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            // Only an integer value of 1 counts as on; a missing key, a missing value or any other
            // type counts as off.
            return key?.GetValue("UEFISecureBootEnabled") is int enabled && enabled == 1;
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
    }

    // The COM error code with which the boot store refuses a write that Secure Boot policy locks.
    private const int SecureBootPolicyRefusal = unchecked((int)0xD0430002);

    /// <summary>
    /// Looks one level into InnerException as well, so a refusal wrapped once by the transport is
    /// still recognised.
    /// </summary>
    private static bool IsSecureBootRefusal(Exception exception) =>
        exception is System.Runtime.InteropServices.COMException { ErrorCode: SecureBootPolicyRefusal }
        || exception.InnerException is System.Runtime.InteropServices.COMException { ErrorCode: SecureBootPolicyRefusal };

    // What this mode writes and reads: the optimized value in optimize mode, Windows's default in
    // reset mode. No value means the element is removed.
    private BcdElementValue Target => _reset ? _definition.WindowsDefault : _definition.Desired;
    /// <summary>
    /// Compares only the entry's own element. With no target value, the element counts as on target
    /// only when it is absent, whatever is inherited.
    /// </summary>
    private bool IsTarget(BcdElementObservation observed) =>
        Target is { } target ? target.Matches(observed.Own) : !observed.OwnPresent;

    /// <summary>
    /// Checks run in a fixed order: elevation, then transport qualification, then the read. Only
    /// transport failures become Blocked; other exceptions propagate.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!context.System.IsElevated)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable(
                "Administrator rights are required to read the boot configuration."));
        }

        var pending = _qualificationPending();
        if (pending is not null)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(pending));
        }

        BcdElementObservation observed;
        try
        {
            // The entry is resolved fresh on every detection, so a change of boot entry between
            // calls is picked up.
            observed = _port.Read(_port.ResolveCurrentEntry(), _definition.ElementType, _definition.Kind);
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            return ValueTask.FromResult(TweakDetection.Blocked(
                $"The running boot entry could not be read ({exception.GetType().Name}); nothing will be changed."));
        }

        return ValueTask.FromResult(Classify(observed));
    }

    /// <summary>
    /// An own value wins over an inherited one. For example, with no own element and an inherited
    /// value whose text is "x", the result is "inherited:x".
    /// </summary>
    private static string Fingerprint(BcdElementObservation observed) =>
        observed.Own switch
        {
            { } own => "own:" + own.Text,
            null when observed.Inherited is { } inherited => "inherited:" + inherited.Text,
            _ => "absent"
        };

    // The operator-facing name of a value: the definition's label for its optimized or default
    // value, otherwise the value's own text.
    private string Label(BcdElementValue? value)
    {
        if (value is null)
        {
            return "absent";
        }

        // The optimized value is tested first, so a value matching both known states gets
        // DesiredLabel.
        if (_definition.Desired.Matches(value))
        {
            return _definition.DesiredLabel;
        }

        if (_definition.WindowsDefault is { } windowsDefault && windowsDefault.Matches(value))
        {
            return _definition.DefaultLabel;
        }

        return value.Text;
    }

    // Optimize mode applies the optimized value over anything that is not it; reset mode applies
    // toward Windows's default and blocks anything that is neither of the two known states.
    private TweakDetection Classify(BcdElementObservation observed)
    {
        // The fingerprint goes into every detection result below, including Blocked ones that
        // carry none.
        var fingerprint = Fingerprint(observed);
        var element = _definition.ElementName;
        if (_reset)
        {
            // This test runs before IsTarget. When the default means removal, an absent own
            // element would otherwise pass as compliant while the inherited optimized value still
            // takes effect.
            if (!observed.OwnPresent && _definition.Desired.Matches(observed.Inherited))
            {
                return TweakDetection.Blocked($"{element} is inherited from another BCD object; the shared object is not changed.");
            }

            // With a default that means removal, an entry without its own element is compliant
            // here.
            if (IsTarget(observed))
            {
                return TweakDetection.AlreadyCompliant(
                    $"The running boot entry holds the Windows default ({_definition.DefaultLabel}).",
                    fingerprint);
            }

            // Three outcomes: an own optimized value is reset; no own element with a non-default
            // inherited value is blocked; any other own value is blocked as unknown.
            return _definition.Desired.Matches(observed.Own)
                ? TweakDetection.Applicable(
                    $"The running boot entry sets {element} {_definition.DesiredLabel}; the reset returns {_definition.DefaultLabel}.",
                    fingerprint)
                : !observed.OwnPresent
                    ? TweakDetection.Blocked($"{element} is inherited from another BCD object; the shared object is not changed.")
                : TweakDetection.Blocked(
                    $"The running boot entry sets {element} {Label(observed.Own)}, "
                    + "which is neither this optimization nor the Windows default; nothing will be changed.");
        }

        // A Secure Boot-locked element cannot be changed while Secure Boot is on.
        if (!_definition.Desired.Matches(observed.Effective)
            && _definition.SecureBootLocked && _secureBootEnabled())
        {
            return TweakDetection.NotApplicable(
                "Windows locks this boot setting while Secure Boot is on, so it can't be changed here. "
                + "It becomes available with Secure Boot turned off in the firmware setup.");
        }

        // Optimize mode judges by the effective value, so an optimized value inherited from
        // another object counts as compliant and nothing is written. The Secure Boot check above
        // is skipped in that case.
        return _definition.Desired.Matches(observed.Effective)
            ? TweakDetection.AlreadyCompliant(
                observed.OwnPresent
                    ? $"The running boot entry sets {element} {_definition.DesiredLabel}; it applies after restart."
                    : $"{element} {_definition.DesiredLabel} is inherited from another BCD object; it applies after restart.",
                fingerprint)
            : TweakDetection.Applicable(
                observed.OwnPresent
                    ? $"The running boot entry sets {element} {Label(observed.Own)}."
                    : $"The running boot entry has no own {element} element.",
                fingerprint);
    }

    /// <summary>
    /// Re-reads instead of trusting the detection argument; read failures here are not caught and
    /// propagate to the caller.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Refusing here means no original is prepared, and ApplyAsync will then block.
        if (!context.System.IsElevated
            || context.TransactionId == Guid.Empty
            || _qualificationPending() is not null)
        {
            throw new InvalidOperationException("A boot element backup needs administrator rights, a transaction and the qualified transport.");
        }

        // The entry and the element are read fresh and saved together, so ApplyAsync can detect a
        // switch to another boot entry.
        var entryId = _port.ResolveCurrentEntry();
        var observed = _port.Read(entryId, _definition.ElementType, _definition.Kind);
        // The fresh state must still need the change before its original is saved.
        if (Classify(observed).Applicability != Applicability.Applicable)
        {
            throw new InvalidOperationException("The fresh boot element state no longer needs this change.");
        }

        // Only the own element is saved; an inherited value is never written or restored by this
        // class.
        var saved = new Saved(context.TransactionId, entryId, _definition.ElementName, _definition.ElementType, observed.Own);
        _prepared = saved;
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["scope"] = "bcd-boot-element-v1",
            ["element"] = _definition.ElementName
        };
        // Reset backups carry the receipt metadata; ReadSaved later requires its presence to match
        // the reading instance's mode.
        if (_reset)
        {
            foreach (var property in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                WindowsDefaultResetTransport.BcdBootElement,
                $"{_definition.ElementName} {Label(observed.Own)} on the running boot entry"))
            {
                metadata.Add(property.Key, property.Value);
            }
        }
        // The serialized record is the payload that ReadSaved deserializes and validates during
        // rollback.
        var payload = JsonSerializer.Serialize(saved);
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = payload,
            Metadata = metadata
        });
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // The exchange empties _prepared, so a second Apply without a new capture is blocked even
        // for the same transaction.
        var saved = Interlocked.Exchange(ref _prepared, null);
        if (saved is null || saved.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked("No durable boot element original belongs to this transaction; nothing was changed."));
        }

        try
        {
            var current = _port.ResolveCurrentEntry();
            // Booting a different entry after capture blocks the write instead of changing an
            // entry whose original was not saved.
            if (current != saved.EntryId)
            {
                return ValueTask.FromResult(OperationResult.Blocked("The running boot entry differs from the saved one; nothing was changed."));
            }

            var liveOriginal = _port.Read(saved.EntryId, saved.ElementType, _definition.Kind);
            // A compare-before-write: any change to the own element since capture, including a new
            // or removed element, stops the write.
            if (!IsOriginal(liveOriginal, saved))
            {
                return ValueTask.FromResult(OperationResult.Blocked("The boot element changed after its original was saved; nothing was changed."));
            }

            // Set before the write so VerifyAsync knows which entry to read; only the Secure Boot
            // refusal below clears it.
            _appliedEntry = saved.EntryId;
            // A null target means the desired state is the element's absence, so the element is
            // deleted instead of written.
            if (Target is { } target)
            {
                _port.Write(saved.EntryId, saved.ElementType, target);
            }
            else
            {
                _port.Delete(saved.EntryId, saved.ElementType);
            }
        }
        catch (Exception exception) when (IsSecureBootRefusal(exception))
        {
            // The element itself refuses the write while Secure Boot is on.
            _appliedEntry = null;
            return ValueTask.FromResult(OperationResult.Blocked(
                "Windows locks this boot setting while Secure Boot is on, so it can't be changed here. "
                + "It becomes available with Secure Boot turned off in the firmware setup."));
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Fail($"The boot element write failed ({exception.GetType().Name})."));
        }

        // Ok means only that the stored value was written; the running state changes after a
        // restart.
        return ValueTask.FromResult(OperationResult.Ok(
            Target is not null
                ? $"{_definition.ElementName} {(_reset ? _definition.DefaultLabel : _definition.DesiredLabel)} was written to the running boot entry; restart Windows to apply it."
                : $"{_definition.ElementName} was removed from the running boot entry; restart Windows to apply it."));
    }

    /// <summary>
    /// Reads back only the own element on the recorded entry. _appliedEntry is not cleared here, so
    /// repeated calls re-read the same entry.
    /// </summary>
    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (_appliedEntry is not { } entryId)
        {
            return ValueTask.FromResult(OperationResult.Blocked("There is no boot element write to verify."));
        }

        try
        {
            var observed = _port.Read(entryId, _definition.ElementType, _definition.Kind);
            return ValueTask.FromResult(IsTarget(observed)
                ? OperationResult.Ok("The boot element was read back; the running state follows the next restart.")
                : OperationResult.Fail("The boot element read back differs from the requested state."));
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Fail($"The boot element readback failed ({exception.GetType().Name})."));
        }
    }

    /// <summary>
    /// An original with no own element is matched only by absence; inherited values play no part.
    /// </summary>
    private static bool IsOriginal(BcdElementObservation observed, Saved saved) =>
        saved.Own is { } own ? own.Matches(observed.Own) : !observed.OwnPresent;

    /// <summary>
    /// Idempotent: a value already at the original succeeds without writing, and a value that is
    /// neither original nor target is left untouched.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Delegation happens only in optimize mode, with a legacy tweak present and a backup
        // lacking this class's scope. The legacy call gets no cancellation token.
        if (!_reset && _legacy is not null && !IsOwnSchema(backup))
        {
            return _legacy.RollbackAsync(context, backup, CancellationToken.None);
        }

        // Validation runs outside the try block, so an InvalidDataException from a bad backup
        // propagates instead of becoming a Fail result.
        var saved = ReadSaved(backup);
        try
        {
            var observed = _port.Read(saved.EntryId, saved.ElementType, _definition.Kind);
            if (IsOriginal(observed, saved))
            {
                return ValueTask.FromResult(OperationResult.Ok("The boot element already holds its saved original."));
            }

            // The guard uses this instance's mode, so a backup is restored only by an instance
            // whose target matches what was written.
            if (!IsTarget(observed))
            {
                return ValueTask.FromResult(OperationResult.Blocked(
                    "A newer boot element value was set outside this transaction and was preserved."));
            }

            if (saved.Own is { } own)
            {
                _port.Write(saved.EntryId, saved.ElementType, own);
            }
            else
            {
                _port.Delete(saved.EntryId, saved.ElementType);
            }

            // The restore is read back, so a write the store silently ignores reports Fail rather
            // than Ok.
            observed = _port.Read(saved.EntryId, saved.ElementType, _definition.Kind);
            return ValueTask.FromResult(IsOriginal(observed, saved)
                ? OperationResult.Ok("The boot element original was restored and read back; restart Windows to apply it.")
                : OperationResult.Fail("The boot element read back after Restore differs from the saved original."));
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Fail($"Boot element recovery failed ({exception.GetType().Name})."));
        }
    }

    // Validates a saved boot element document against the definition and the mode.
    internal static Saved ReadSaved(
        BcdBootElementDefinition definition,
        BackupArtifact backup,
        bool reset)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(backup);
        // The receipt test must equal the mode, so a reset instance rejects optimize backups and
        // an optimize instance rejects reset receipts.
        if (!string.Equals(backup.TweakId, definition.Id, StringComparison.Ordinal)
            || backup.SchemaVersion != 1
            || !backup.Metadata.TryGetValue("scope", out var scope)
            || scope != "bcd-boot-element-v1"
            || !backup.Metadata.TryGetValue("element", out var element)
            || element != definition.ElementName
            || WindowsDefaultTransportResetDefinitions.IsReceipt(backup, WindowsDefaultResetTransport.BcdBootElement)
                != reset)
        {
            throw new InvalidDataException("The boot element backup identity, schema or scope is unsupported.");
        }

        Saved? saved;
        try
        {
            saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The boot element backup is malformed.", exception);
        }

        // Because && binds tighter than ||, the kind and well-formedness checks apply only when
        // Own is present; a null Own is valid and means the element was absent.
        if (saved is null
            || saved.Origin == Guid.Empty || saved.EntryId == Guid.Empty
            || saved.ElementName != definition.ElementName
            || saved.ElementType != definition.ElementType
            || saved.Own is { } own
            && (own.Kind != definition.Kind || !own.IsWellFormed))
        {
            throw new InvalidDataException("The boot element backup does not describe this element.");
        }

        return saved;
    }

    /// <summary>
    /// Reads with this instance's definition and mode.
    /// </summary>
    private Saved ReadSaved(BackupArtifact backup) => ReadSaved(_definition, backup, _reset);

    /// <summary>
    /// Checks only the scope key; full validation is left to ReadSaved.
    /// </summary>
    private static bool IsOwnSchema(BackupArtifact backup) =>
        backup.Metadata.TryGetValue("scope", out var scope) && scope == "bcd-boot-element-v1";

    // The BCD transport's expected failure class; none of these are host bugs.
    private static bool IsTransportFailure(Exception exception) =>
        exception is BcdTransportException or System.Management.ManagementException
            or System.Runtime.InteropServices.COMException or UnauthorizedAccessException or
            System.Security.SecurityException or System.ComponentModel.Win32Exception or InvalidDataException
            or TimeoutException;

    /// <summary>
    /// The persisted original: Origin is the capturing transaction, and a null Own records that the
    /// entry had no own element.
    /// </summary>
    internal sealed record Saved(
        Guid Origin,
        Guid EntryId,
        string ElementName,
        uint ElementType,
        BcdElementValue? Own);
}
