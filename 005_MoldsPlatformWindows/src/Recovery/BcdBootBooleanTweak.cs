/*
 * Wraps one boolean element of the running Windows boot entry as a reversible tweak, reading and
 * writing it only through an injected BCD port. Each instance either drives a forward definition
 * (set the element to Yes, or remove a forced Yes) or, as a Reset instance, removes an own value
 * of either kind. The calls run in a fixed order. DetectAsync classifies the live element, and
 * CaptureBackupAsync re-reads it and hands a Saved snapshot to ApplyAsync through `_prepared`.
 * ApplyAsync writes only if nothing moved since the capture and records the entry for VerifyAsync.
 * RollbackAsync restores the snapshot from the serialized backup, using the same
 * compare-before-write rule.
 */
using System;
using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Power;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Recipes;

namespace Molds.Platform.Windows.Recovery;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class BcdBootBooleanTweak : ITweak
{
    /// <summary>
    /// Must match the shared definition table; the constructor rejects any other instance so
    /// intents and element types come only from that table.
    /// </summary>
    private readonly BcdBootBooleanDefinition _definition;
    private readonly IBcdBooleanElementPort _port;
    /// <summary>
    /// Returns null once the transport is qualified, otherwise a reason text that Detect reports as
    /// Blocked and Capture refuses outright.
    /// </summary>
    private readonly Func<string?> _qualificationPending;
    /// <summary>
    /// True when this instance is the Windows-default Reset of its Id; it changes classification,
    /// backup receipts and which backups ReadSaved accepts.
    /// </summary>
    private readonly bool _reset;
    /// <summary>
    /// Snapshot handed from CaptureBackupAsync to ApplyAsync; Apply takes it exactly once.
    /// </summary>
    private Saved? _prepared;
    /// <summary>
    /// Entry that ApplyAsync targeted, so VerifyAsync reads back the same entry rather than
    /// resolving a new one.
    /// </summary>
    private Guid? _appliedEntry;

    internal BcdBootBooleanTweak(
        BcdBootBooleanDefinition definition,
        IBcdBooleanElementPort port,
        Func<string?> qualificationPending)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // A definition equal to the declared default Reset for its Id marks a Reset instance;
        // anything else must equal the table's forward definition for that Id.
        _reset = BcdBootBooleanDefinitions.WindowsDefaultReset(definition.Id) == definition;
        if (!_reset && BcdBootBooleanDefinitions.Find(definition.Id) != definition)
        {
            throw new ArgumentException("Only a reviewed boot element definition is accepted.", nameof(definition));
        }
        _port = port ?? throw new ArgumentNullException(nameof(port));
        _qualificationPending = qualificationPending ?? throw new ArgumentNullException(nameof(qualificationPending));
        // A Reset instance takes the forward definition's metadata, so both share one TweakId and
        // differ only by the receipt keys that ReadSaved checks.
        Metadata = CreateMetadata(_reset
            ? BcdBootBooleanDefinitions.Find(definition.Id)!
            : definition);
    }

    // The native port stays dormant until the native family qualification is
    // accepted for this build.
    internal static ITweak CreateNative(BcdBootBooleanDefinition definition)
    {
        // The qualification delegate is read on every call, so an instance created before
        // qualification starts working once the family is accepted, without being rebuilt.
        return new BcdBootBooleanTweak(
            definition,
            new WmiBcdBooleanElementPort(""),
            () => NativeFamilyQualifications.BcdBootBoolean);
    }

    public TweakMetadata Metadata { get; }

    // Reset instance: restores the Windows architectural default by removing
    // the element when it is an own value.
    internal bool IsWindowsDefaultReset => _reset;

    // Builds the Reset instance through the definition table; throws for
    // definitions without a declared default so a catalog composition can
    // never silently lose its inverse.
    internal BcdBootBooleanTweak CreateWindowsDefaultReset()
    {
        // A Reset instance asks for null here, so calling this on a Reset also throws instead of
        // nesting a Reset.
        var reset = !_reset
            ? BcdBootBooleanDefinitions.WindowsDefaultReset(_definition.Id)
            : null;
        if (reset is null)
        {
            throw new NotSupportedException("No Windows default boot element reset is declared for '" + _definition.Id + "'.");
        }
        // The new instance shares this port and qualification delegate, so both directions see one
        // transport and one gate.
        return new BcdBootBooleanTweak(reset, _port, _qualificationPending);
    }

    // The evidence cites Microsoft's bcdedit reference for the debugging-only
    // status of the tick options and the restart rule, together with the
    // element identifiers; a stored value does not verify that the running
    // entry honors the tick source.
    internal static TweakMetadata CreateMetadata(BcdBootBooleanDefinition definition)
    {
        // The two platform-tick definitions are matched by identity first; every other definition
        // falls through to the intent switch below.
        if (definition == BcdBootBooleanDefinitions.ForcePlatformTick)
        {
            return new TweakMetadata
            {
                Id = definition.Id,
                Name = "Disable Synthetic Timer Tick (Use Platform Tick)",
                Description = "Sets useplatformtick on the running Windows boot entry, so the clock tick is backed by a platform timer and Windows does not use synthetic timers. Takes effect after restart; Restore returns the entry's exact original, including absence.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.SnapshotAndRestart,
                RequiresRestart = true,
                Evidence =
                [
                    "https://learn.microsoft.com/windows-hardware/drivers/devtest/bcdedit--set",
                    "Microsoft: useplatformtick [yes|no] forces the clock to be backed by a platform source with no synthetic timers and should only be used for debugging; /deletevalue returns the default (no element).",
                    "The opposite request of Remove Forced Platform Tick: both write the same element, so the newest change is the single owner.",
                    "Element 0x260000A4 of the boot loader whose GUID equals both the kernel boot identifier and the BCD {current} object, through the BCD WMI provider (type read back on an owned store, bcdqual11805).",
                    "A stored BCD value does not verify active timer behavior or a latency benefit."
                ]
            };
        }

        if (definition == BcdBootBooleanDefinitions.RemoveForcedPlatformTick)
        {
            return new TweakMetadata
            {
                Id = definition.Id,
                Name = "Remove Forced Platform Tick",
                Description = "Removes a useplatformtick override from the running Windows boot entry so the clock tick is no longer forced onto a platform timer source and Windows may use its default synthetic timers. Takes effect after restart; Restore returns the saved override.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.SnapshotAndRestart,
                RequiresRestart = true,
                Evidence =
                [
                    "https://learn.microsoft.com/windows-hardware/drivers/devtest/bcdedit--set",
                    "Microsoft: useplatformtick [yes|no] forces the clock to be backed by a platform source with no synthetic timers and should only be used for debugging; /deletevalue returns a boot option to its default (no element).",
                    "Only an own true element is removed; a value inherited from another BCD object is reported and left unchanged.",
                    "Element 0x260000A4 of the boot loader whose GUID equals both the kernel boot identifier and the BCD {current} object, through the BCD WMI provider (type read back on an owned store, bcdqual11805)."
                ]
            };
        }

        // Any intent other than SetTrue or RemoveForcedTrue throws, so a new intent needs its own
        // metadata here as well as its own arm in Classify.
        return definition.Intent switch
        {
            BcdBootBooleanIntent.SetTrue => new TweakMetadata
            {
                Id = definition.Id,
                Name = "Disable Dynamic Tick",
                Description = "Sets disabledynamictick on the running Windows boot entry for a benchmark-compared test. Takes effect after restart; idle power use and heat rise. Restore returns the entry's exact original, including absence.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.SnapshotAndRestart,
                RequiresRestart = true,
                Evidence =
                [
                    "https://learn.microsoft.com/windows-hardware/drivers/devtest/bcdedit--set",
                    "Microsoft documents disabledynamictick as a debugging option; changed boot options require a restart.",
                    "MOLDS v3 catalog: mixed evidence and higher power use; only as a level X test compared with a benchmark.",
                    "Element 0x260000A5 of the boot loader whose GUID equals both the kernel boot identifier and the BCD {current} object, through the BCD WMI provider (bcdqual11805).",
                    "A stored BCD value does not verify active timer behavior or workload benefit."
                ]
            },
            BcdBootBooleanIntent.RemoveForcedTrue => new()
            {
                Id = definition.Id,
                Name = "Remove Forced Platform Clock",
                Description = "Removes a useplatformclock override from the running Windows boot entry so Windows chooses its default clock source. Takes effect after restart; Restore returns the saved override.",
                Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.SnapshotAndRestart,
                RequiresRestart = true,
                Evidence =
                [
                    "https://learn.microsoft.com/windows-hardware/drivers/devtest/bcdedit--set",
                    "MOLDS v3 catalog: forcing the platform clock (HPET) usually raises timer-read overhead on modern CPUs; the default is no useplatformclock element.",
                    "Only an own true element is removed; a value inherited from another BCD object is reported and left unchanged.",
                    "Element 0x260000A2 of the boot loader whose GUID equals both the kernel boot identifier and the BCD {current} object, through the BCD WMI provider (bcdqual11805)."
                ]
            },
            _ => throw new ArgumentOutOfRangeException(nameof(definition))
        };
    }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        // Checks run in order: cancellation, elevation, qualification and then the read, so
        // nothing touches the port without rights and a qualified transport.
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

        BcdBooleanElementObservation observation;
        try
        {
            // The entry is resolved on each detection; a transport exception turns into Blocked,
            // while any other exception type propagates to the caller.
            observation = _port.Read(_port.ResolveCurrentEntry(), _definition.ElementType);
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            return ValueTask.FromResult(TweakDetection.Blocked(
                "The running boot entry could not be read (" + exception.GetType().Name + "); nothing will be changed."));
        }
        return ValueTask.FromResult(Classify(observation));
    }

    private TweakDetection Classify(BcdBooleanElementObservation observed)
    {
        // The state token records which layer holds the value: an own Yes gives "own:True", an
        // inherited No gives "inherited:False", and no value at all gives "absent".
        var state = observed switch
        {
            { OwnPresent: true, OwnValue: var value } => "own:" + value,
            { InheritedValue: { } inherited } => "inherited:" + inherited,
            _ => "absent"
        };
        var element = _definition.ElementName;
        if (_reset)
        {
            // For a Reset, only an own element is actionable. With no own element, an inherited
            // value blocks because the shared object is left alone, and no value at all is already
            // the default.
            if (observed.OwnPresent == false)
            {
                return observed.InheritedValue is null
                    ? TweakDetection.AlreadyCompliant("The running boot entry has no " + element + " element (the Windows default).", state)
                    : TweakDetection.Blocked(element + " is inherited from another BCD object; the shared object is not changed.");
            }
            return TweakDetection.Applicable("The running boot entry sets " + element + "=" + (observed.OwnValue == true ? "Yes" : "No") + "; the reset removes it.", state);
        }
        // The subject text is "platform tick" only for RemoveForcedPlatformTick; the
        // ForcePlatformTick branch below returns before it is used.
        var subject = _definition == BcdBootBooleanDefinitions.RemoveForcedPlatformTick
            ? "platform tick"
            : "platform clock";
        if (_definition == BcdBootBooleanDefinitions.ForcePlatformTick)
        {
            // Any effective value other than true counts as applicable, whether it is an own No,
            // an inherited No or no element. An own or inherited Yes is already compliant.
            return observed.EffectiveValue != true
                ? TweakDetection.Applicable(
                    observed.OwnPresent
                        ? "The running boot entry sets " + element + "=No."
                        : "The running boot entry has no " + element + " element; Windows may use synthetic timers.",
                    state)
                : TweakDetection.AlreadyCompliant(
                    observed.OwnPresent
                        ? "The running boot entry sets " + element + "=Yes; the clock tick uses a platform timer after restart."
                        : element + "=Yes is inherited from another BCD object; the clock tick uses a platform timer after restart.",
                    state);
        }
        return _definition.Intent switch
        {
            BcdBootBooleanIntent.SetTrue => observed.EffectiveValue == true
                ? TweakDetection.AlreadyCompliant(
                    observed.OwnPresent
                        ? "The running boot entry sets " + element + "=Yes; dynamic tick is disabled after restart."
                        : element + "=Yes is inherited from another BCD object; dynamic tick is disabled after restart.",
                    state)
                : TweakDetection.Applicable(
                    observed.OwnPresent
                        ? "The running boot entry sets " + element + "=No."
                        : "The running boot entry has no " + element + " element; Windows uses dynamic tick.",
                    state),
            BcdBootBooleanIntent.RemoveForcedTrue => observed.OwnPresent && observed.OwnValue == true
                ? TweakDetection.Applicable($"The running boot entry forces the {subject} ({element}=Yes).", state)
                : observed.OwnPresent == false && observed.InheritedValue == true
                    ? TweakDetection.Blocked(
                        element + "=Yes is inherited from another BCD object; the shared object is not changed.")
                    : TweakDetection.AlreadyCompliant(
                        observed.OwnPresent
                            ? $"The running boot entry sets {element}=No; the {subject} is not forced."
                            : subject == "platform clock"
                                ? "The platform clock is not forced; Windows chooses its clock source."
                                : "The platform tick is not forced; Windows chooses its timer source.",
                        state),
            _ => throw new InvalidOperationException()
        };
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The detection argument is not trusted. The state is read again and reclassified, so a
        // change since Detect aborts the capture. Transport exceptions here propagate unwrapped.
        if (!context.System.IsElevated || context.TransactionId == Guid.Empty || _qualificationPending() is not null)
        {
            throw new InvalidOperationException("A boot element backup needs administrator rights, a transaction and the qualified transport.");
        }
        var entryId = _port.ResolveCurrentEntry();
        var observed = _port.Read(entryId, _definition.ElementType);
        if (Classify(observed).Applicability != Applicability.Applicable)
        {
            throw new InvalidOperationException("The fresh boot element state no longer needs this change.");
        }
        // Only the own layer is saved, as presence plus value. Inherited values are never written,
        // so Restore has nothing else to return.
        var saved = new Saved(context.TransactionId, entryId, _definition.ElementName, _definition.ElementType, observed.OwnPresent, observed.OwnValue);
        // Stored before the artifact is returned, so ApplyAsync in the same transaction finds this
        // exact snapshot.
        _prepared = saved;
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["scope"] = "bcd-boot-boolean-v2",
            ["element"] = _definition.ElementName
        };
        if (_reset)
        {
            // Receipt keys mark the backup as one made by a Reset; ReadSaved requires their
            // presence to match `_reset`, because both instances share a TweakId.
            foreach (var receipt in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                WindowsDefaultResetTransport.BcdBootBoolean,
                _definition.ElementName + "=" + (observed.OwnValue == true
                    ? "Yes"
                    : "No") + " on the running boot entry"))
            {
                metadata.Add(receipt.Key, receipt.Value);
            }
        }
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 2,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = metadata
        });
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Exchange clears the snapshot atomically, so a second Apply without a fresh capture finds
        // null and is blocked.
        var saved = Interlocked.Exchange(ref _prepared, null);
        if (saved is null || saved.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked("No durable boot element original belongs to this transaction; nothing was changed."));
        }
        try
        {
            // Writes only if both the entry and its own element still match the snapshot. A
            // different running entry or an outside edit leaves the store untouched and is
            // reported as Blocked.
            if (_port.ResolveCurrentEntry() != saved.EntryId)
            {
                return ValueTask.FromResult(OperationResult.Blocked("The running boot entry differs from the saved one; nothing was changed."));
            }
            var live = _port.Read(saved.EntryId, saved.ElementType);
            if (live.OwnPresent != saved.OwnPresent || live.OwnValue != saved.OwnValue)
            {
                return ValueTask.FromResult(OperationResult.Blocked("The boot element changed after its original was saved; nothing was changed."));
            }
            // Set before the write, so even a failed write leaves an entry that VerifyAsync reads
            // back and reports as differing.
            _appliedEntry = saved.EntryId;
            // Only the SetTrue intent writes Yes; every other intent removes the element from the
            // entry.
            if (_definition.Intent == BcdBootBooleanIntent.SetTrue)
            {
                _port.Write(saved.EntryId, saved.ElementType, true);
            }
            else
            {
                _port.Delete(saved.EntryId, saved.ElementType);
            }
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Fail("The boot element write failed (" + exception.GetType().Name + ")."));
        }
        return ValueTask.FromResult(OperationResult.Ok(_definition.Intent == BcdBootBooleanIntent.SetTrue
            ? _definition.ElementName + "=Yes was written to the running boot entry; restart Windows to apply it."
            : _definition.ElementName + " was removed from the running boot entry; restart Windows to apply it."));
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Without a preceding ApplyAsync that passed its guards on this instance, there is nothing
        // to read back.
        if (_appliedEntry is not { } entryId)
        {
            return ValueTask.FromResult(OperationResult.Blocked("There is no boot element write to verify."));
        }
        try
        {
            var observed = _port.Read(entryId, _definition.ElementType);
            return ValueTask.FromResult(IsWritten(observed)
                ? OperationResult.Ok("The boot element was read back; the running state follows the next restart.")
                : OperationResult.Fail("The boot element read back differs from the requested state."));
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Fail("The boot element readback failed (" + exception.GetType().Name + ")."));
        }
    }

    private bool IsWritten(BcdBooleanElementObservation observed)
    {
        // SetTrue succeeds only on an own Yes; every other intent succeeds when the own element is
        // absent. Inherited values are ignored in both cases.
        return _definition.Intent == BcdBootBooleanIntent.SetTrue
            ? observed.OwnPresent && observed.OwnValue == true
            : observed.OwnPresent == false;
    }

    private static bool IsOriginal(BcdBooleanElementObservation observed, Saved saved)
    {
        // Compares only the own layer, the same fields that CaptureBackupAsync saved.
        return observed.OwnPresent == saved.OwnPresent && observed.OwnValue == saved.OwnValue;
    }

    public async ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Schema 1 backups come from the earlier string-value capture and are
        // restored through that recipe.
        if (backup.SchemaVersion == 1
            && _definition == BcdBootBooleanDefinitions.DisableDynamicTick
            && !_reset)
        {
            return await new MoldsBcdValueTweak(Metadata, _definition.ElementName, "Yes")
                .RollbackAsync(context, backup, default).ConfigureAwait(false);
        }
        // Validation runs outside the try, so a rejected backup throws InvalidDataException to the
        // caller instead of returning a failure result.
        var saved = ReadSaved(backup);
        try
        {
            // Uses the saved entry id, not the currently resolved one, so Restore targets the
            // entry that was actually changed.
            var live = _port.Read(saved.EntryId, saved.ElementType);
            // Already at the original counts as success, which makes a repeated Restore harmless.
            if (IsOriginal(live, saved))
            {
                return OperationResult.Ok("The boot element already holds its saved original.");
            }
            // Only a value still in this tweak's written state is reverted. For example, after
            // SetTrue from an absent original, a live own No is kept, while a live own Yes is
            // deleted and read back as absent.
            if (!IsWritten(live))
            {
                return OperationResult.Blocked("A newer boot element value was set outside this transaction and was preserved.");
            }
            if (saved.OwnPresent)
            {
                _port.Write(saved.EntryId, saved.ElementType, saved.OwnValue!.Value);
            }
            else
            {
                _port.Delete(saved.EntryId, saved.ElementType);
            }
            // The final read-back decides the result, so a write that the store silently ignores
            // is reported as a failure.
            return IsOriginal(_port.Read(saved.EntryId, saved.ElementType), saved)
                ? OperationResult.Ok("The boot element original was restored and read back; restart Windows to apply it.")
                : OperationResult.Fail("The boot element read back after Restore differs from the saved original.");
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            return OperationResult.Fail("Boot element recovery failed (" + exception.GetType().Name + ").");
        }
    }

    private Saved ReadSaved(BackupArtifact backup)
    {
        // Identity, schema, scope, element and Reset receipt must all match, so a forward instance
        // cannot replay a Reset backup and the reverse also fails.
        if (backup.TweakId != Metadata.Id
            || backup.SchemaVersion != 2
            || !backup.Metadata.TryGetValue("scope", out var scope)
            || scope != "bcd-boot-boolean-v2"
            || !backup.Metadata.TryGetValue("element", out var element)
            || element != _definition.ElementName
            || WindowsDefaultTransportResetDefinitions.IsReceipt(
                backup,
                WindowsDefaultResetTransport.BcdBootBoolean) != _reset)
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
        // Requires OwnValue to be present exactly when OwnPresent is true, so the OwnValue! access
        // in RollbackAsync always has a value. Empty transaction or entry ids are rejected.
        if (saved is null
            || saved.Origin == Guid.Empty
            || saved.EntryId == Guid.Empty
            || saved.ElementName != _definition.ElementName
            || saved.ElementType != _definition.ElementType
            || saved.OwnPresent != saved.OwnValue.HasValue)
        {
            throw new InvalidDataException("The boot element backup does not describe this element.");
        }
        return saved;
    }

    private static bool IsTransportFailure(Exception exception)
    {
        // These exception types become Blocked or Fail results in Detect, Apply, Verify and
        // Rollback; any other type propagates unchanged.
        return exception is BcdTransportException
            or System.Management.ManagementException
            or System.Runtime.InteropServices.COMException
            or UnauthorizedAccessException
            or System.Security.SecurityException
            or System.ComponentModel.Win32Exception
            or InvalidDataException
            or TimeoutException;
    }

    /// <summary>
    /// Serialized as the backup payload. Origin holds the capturing transaction id that ApplyAsync
    /// compares against, and OwnValue is null whenever OwnPresent is false.
    /// </summary>
    internal sealed record Saved(Guid Origin, Guid EntryId, string ElementName, uint ElementType, bool OwnPresent, bool? OwnValue);
}
