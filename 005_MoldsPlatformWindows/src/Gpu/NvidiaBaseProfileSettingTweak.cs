/*
 * Applies a group of NVIDIA Base Profile DRS settings as one reversible control, in one of two
 * modes. In apply mode it writes the defined values; in reset mode it removes overrides that
 * already hold exactly those values. DetectAsync reads and fingerprints the settings.
 * CaptureBackupAsync re-reads them, checks them against that detection and keeps the original both
 * in _prepared and in a JSON payload. ApplyAsync consumes _prepared once and refuses if anything
 * moved, so Detect, Capture and Apply must run in that order on the same instance and transaction.
 * RollbackAsync works only from the payload and leaves values changed by others untouched.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gpu;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Molds.Platform.Windows.Qualification;
using static Molds.Platform.Windows.Gpu.NvidiaDrsWriteSupport;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Several settings of the NVIDIA driver's Base Profile, applied together through the
/// NVAPI DRS port. The Base Profile applies when no per-game profile overrides it.
/// </summary>
/// <remarks>
/// Rollback restores each setting that still holds the written value;
/// a value changed after Apply is preserved and reported, never overwritten.
/// Reversal is exact relative to the saved original, which may be absent: a setting
/// that had no Base Profile override is removed, so the NVIDIA driver default applies
/// again.
/// </remarks>
internal sealed class NvidiaBaseProfileSettingTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Must be a declared definition or the legacy bundle. The order of its Settings fixes the
    /// order of every read, comparison, write and positional Zip below.
    /// </summary>
    private readonly NvidiaBaseProfileSettingDefinition _definition;
    private readonly INvidiaDrsSettingPort _port;
    /// <summary>
    /// A non-null result is the reason the DRS transport is not qualified; Detect, Capture and
    /// Apply all stop on it.
    /// </summary>
    private readonly Func<string> _qualification;
    /// <summary>
    /// True makes this instance a reset participant: it removes overrides instead of writing
    /// values.
    /// </summary>
    private readonly bool _reset;
    /// <summary>
    /// Set only by a successful CaptureBackupAsync and cleared at the start of CaptureBackupAsync
    /// and ApplyAsync. Each capture therefore permits at most one Apply.
    /// </summary>
    private Saved? _prepared;
    /// <summary>
    /// The {0} placeholder receives the text returned by RefusedOriginals or RefusedTargets.
    /// </summary>
    private const string UnrestorableReset = "This NVIDIA driver no longer accepts {0}; removing the override could not be undone, so nothing will be removed.";
    private const string UnsupportedApply = "This NVIDIA driver does not accept {0}; nothing will be changed.";

    /// <summary>
    /// This constructor always builds apply mode; reset mode is reachable only through
    /// CreateDriverDefaultReset.
    /// </summary>
    internal NvidiaBaseProfileSettingTweak(NvidiaBaseProfileSettingDefinition definition, INvidiaDrsSettingPort port, Func<string> qualification)
        : this(definition, port, qualification, false)
    {
    }

    private NvidiaBaseProfileSettingTweak(NvidiaBaseProfileSettingDefinition definition, INvidiaDrsSettingPort port, Func<string> qualification, bool reset)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // The check compares references, so a separately built definition with the same Id is
        // rejected. The legacy bundle is accepted so its saved state can still be rolled back,
        // even though DetectAsync blocks it.
        if (!ReferenceEquals(NvidiaBaseProfileSettingDefinitions.Find(definition.Id), definition)
            && !ReferenceEquals(NvidiaBaseProfileSettingDefinitions.LegacyMaximumV1, definition))
        {
            throw new ArgumentException("Only a declared Base Profile control can be composed.", nameof(definition));
        }
        _port = port ?? throw new ArgumentNullException(nameof(port));
        _qualification = qualification ?? throw new ArgumentNullException(nameof(qualification));
        _reset = reset;
    }

    internal bool IsDriverDefaultReset => _reset;
    /// <summary>
    /// The reset twin shares definition, port and qualification with its source. Calling this on a
    /// reset instance throws, so only one level of reset exists.
    /// </summary>
    internal NvidiaBaseProfileSettingTweak CreateDriverDefaultReset() =>
        _reset ? throw new InvalidOperationException("The driver-default reset is already a reset participant.")
               : new(_definition, _port, _qualification, true);

    /// <summary>The controlled, reversible Base Profile controls.</summary>
    internal static IReadOnlyList<NvidiaBaseProfileSettingTweak> CreateAll() =>
        [.. NvidiaBaseProfileSettingDefinitions.All.Select(definition => new NvidiaBaseProfileSettingTweak(
            definition,
            new WindowsNvidiaDrsSettingTransport(),
            () => NativeFamilyQualifications.NvidiaDrsSettings))];

    /// <summary>
    /// Gives the two modes different scopes, so Parse refuses a backup written by the other mode.
    /// </summary>
    internal string Scope => _reset ? _definition.Scope + "-driver-default-reset" : _definition.Scope;

    public TweakMetadata Metadata => new()
    {
        Id = _definition.Id,
        Name = _definition.Name,
        Description = _definition.Description,
        Classification =
            (_definition.Experimental ? TweakClassification.Experimental : TweakClassification.SafeAndDocumented)
            | TweakClassification.HardwareSpecific,
        Decision = ProductDecision.Advanced,
        Reversibility = Reversibility.Simple,
        RequiresRestart = false,
        Evidence =
        [
            "https://github.com/Orbmu2k/nvidiaProfileInspector",
            "Setting IDs and DWORD values: "
                + string.Join("; ", _definition.Settings.Select(s => $"0x{s.SettingId:X8} {s.Name} = {s.ValueName}"))
                + ". Each pair is listed in NVIDIA Profile Inspector CustomSettingNames.xml or the SHA-256 pinned v3 .nip table.",
            "Writes setting by setting through NVAPI DRS (DRS_SetSetting, DRS_SaveSettings) in the Base Profile; each setting's exact original (no override or user value) is saved and Restore uses DRS_DeleteProfileSetting or DRS_SetSetting. The DRS write transport is Native family-qualified by its owned-profile probe (drsqual11802).",
            "A Base Profile value does not override a per-game profile that sets the same setting; FPS and latency effects depend on the game and are not measured here."
        ]
    };

    /// <summary>
    /// Built anew on each access, in definition order.
    /// </summary>
    private IReadOnlyList<uint> Ids => [.. _definition.Settings.Select(s => s.SettingId)];

    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        [.. Ids.Select(id => MutationTarget.NvidiaDrsSetting("Base Profile", id))];

    /// <summary>
    /// The hash covers the driver context, the control Id and every serialized state. Any change of
    /// context, class or value yields a different fingerprint, which is how CaptureBackupAsync ties
    /// its backup to the detection.
    /// </summary>
    private string Fingerprint(string context, IReadOnlyList<NvidiaDrsSettingState> states) =>
        BoundResourceMutationEvidence.Hash(context + "\n" + _definition.Id + "\n" + JsonSerializer.Serialize(states));

    // Reads the context around the settings; a context change mid-read rejects the
    // acquisition so the detection and the saved original describe the same driver.
    private (string Context, IReadOnlyList<NvidiaDrsSettingState> States) Acquire()
    {
        // The context is read before and again after the settings, so a change between the two
        // reads is caught.
        string context = _port.ReadContext();
        IReadOnlyList<NvidiaDrsSettingState> states = _port.ReadBase(Ids);
        // The comparison is positional. Definition [A, B] read back as [B, A] throws here, which
        // keeps every later Zip pairing a state with its own definition.
        if (states.Count != _definition.Settings.Count || states.Zip(_definition.Settings).Any(pair => pair.First.SettingId != pair.Second.SettingId))
        {
            throw new InvalidDataException("The DRS read does not cover the control exactly.");
        }
        if (_port.ReadContext() != context)
        {
            throw new InvalidDataException("The NVIDIA driver context changed during acquisition.");
        }
        return (context, states);
    }

    /// <summary>
    /// True only when each setting is a User value equal to its defined value. Absent or Predefined
    /// states count as not desired.
    /// </summary>
    private bool Desired(IReadOnlyList<NvidiaDrsSettingState> states) =>
        states.Zip(_definition.Settings).All(pair => pair.First == NvidiaDrsSettingState.UserValue(pair.Second.SettingId, pair.Second.Value));

    // No Base Profile user override: the value the driver applies when this control
    // writes nothing.
    private static bool DriverDefault(NvidiaDrsSettingState state) =>
        state.Class is NvidiaDrsSettingClass.Absent or NvidiaDrsSettingClass.Predefined;

    /// <summary>
    /// Asks the shared helper whether the driver accepts each target value. A non-null result names
    /// the refused settings and blocks the write.
    /// </summary>
    private string RefusedTargets() => NvidiaDrsWriteSupport.Refused(
        _port,
        [.. _definition.Settings.Select(s => (s.SettingId, s.Name, s.Value))]);

    // Original user values the driver no longer accepts could not be written back
    // after their override is removed.
    private string RefusedOriginals(IReadOnlyList<NvidiaDrsSettingState> states) => NvidiaDrsWriteSupport.Refused(
        _port,
        [.. states.Zip(_definition.Settings)
            .Where(pair => pair.First is { Class: NvidiaDrsSettingClass.User, Value: not null })
            .Select(pair => (pair.First.SettingId, pair.Second.Name, pair.First.Value!.Value))]);

    /// <summary>
    /// The names come from the definition's value names. That is accurate because reset only
    /// proceeds when every state equals the defined value.
    /// </summary>
    private string ResetSummary(IReadOnlyList<NvidiaDrsSettingState> states) =>
        "Base Profile " + string.Join(", ", states.Zip(_definition.Settings).Select(pair => pair.Second.Name + " = " + pair.Second.ValueName)) + " (set outside MOLDS)";

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken token)
    {
        // The checks run in order: cancellation, qualification, adapter presence, laptop-only,
        // then the legacy bundle. Only then is the driver read.
        token.ThrowIfCancellationRequested();
        string? target = _qualification();
        if (target is not null)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(target));
        }
        if (!NvidiaV3BaseProfileDefinition.HasNvidiaAdapter(context.System))
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable("No NVIDIA graphics adapter is reported."));
        }
        // The laptop-only power settings are not set by the desktop recipes.
        if (_definition.LaptopOnly && !NvidiaV3BaseProfileDefinition.IsLaptop(context.System))
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable("This is an NVIDIA laptop power feature; the desktop recipes do not set it."));
        }
        if (ReferenceEquals(_definition, NvidiaBaseProfileSettingDefinitions.LegacyMaximumV1))
        {
            // The retired managed bundle is no longer applied; only its saved state can be restored.
            return ValueTask.FromResult(TweakDetection.Blocked("The earlier MAXIMUM set is no longer applied; only its saved state can be restored."));
        }

        try
        {
            (string fingerprintContext, IReadOnlyList<NvidiaDrsSettingState> states) = Acquire();
            // Reset outcomes: all values desired and restorable gives Applicable; all at driver
            // default gives AlreadyCompliant; a mix gives Blocked. Example: with two settings, one
            // holding the value and one Absent, the result is Blocked.
            if (_reset)
            {
                if (Desired(states) && RefusedOriginals(states) is { } refused)
                {
                    return ValueTask.FromResult(TweakDetection.Blocked(string.Format(CultureInfo.InvariantCulture, UnrestorableReset, refused)));
                }
                if (Desired(states))
                {
                    return ValueTask.FromResult(TweakDetection.Applicable(
                        "The Base Profile holds these values outside MOLDS; turning off removes the overrides so the NVIDIA driver default applies.",
                        Fingerprint(fingerprintContext, states)));
                }
                return ValueTask.FromResult(states.All(DriverDefault)
                    ? TweakDetection.AlreadyCompliant("No Base Profile override is set; the NVIDIA driver default applies.", Fingerprint(fingerprintContext, states))
                    : TweakDetection.Blocked("Only some of these Base Profile settings hold the control's values; nothing will be removed."));
            }
            // In apply mode a profile that already matches is compliant, even when the driver
            // would now refuse those values.
            if (Desired(states))
            {
                return ValueTask.FromResult(TweakDetection.AlreadyCompliant("The Base Profile already holds these values.", Fingerprint(fingerprintContext, states)));
            }
            // A value the driver does not accept is refused before anything is written.
            if (RefusedTargets() is { } supportRefusal)
            {
                return ValueTask.FromResult(TweakDetection.Blocked(string.Format(CultureInfo.InvariantCulture, UnsupportedApply, supportRefusal)));
            }
            // Example: with three settings where one already holds its User value, the message
            // reads "2 of 3".
            int differing = states.Zip(_definition.Settings).Count(pair => pair.First != NvidiaDrsSettingState.UserValue(pair.Second.SettingId, pair.Second.Value));
            return ValueTask.FromResult(TweakDetection.Applicable($"{differing} of {_definition.Settings.Count} Base Profile settings differ.", Fingerprint(fingerprintContext, states)));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(TweakDetection.Blocked("The NVIDIA Base Profile could not be read (" + error.GetType().Name + ")."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Cleared first, so a capture that throws leaves no stale original for ApplyAsync.
        _prepared = null;
        token.ThrowIfCancellationRequested();
        string? target = _qualification();
        if (target is not null)
        {
            throw new InvalidOperationException(target);
        }
        // An empty transaction is refused here, and Parse refuses it again at rollback.
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidDataException("A nonempty transaction is required.");
        }
        (string fingerprintContext, IReadOnlyList<NvidiaDrsSettingState> states) = Acquire();
        // Requires an Applicable detection whose fingerprint still matches a fresh read. Reset
        // mode also needs every value desired, so an AlreadyCompliant or mixed profile never
        // produces a backup.
        if (detection.Applicability != Applicability.Applicable || detection.StateFingerprint != Fingerprint(fingerprintContext, states) || (_reset && !Desired(states)))
        {
            throw new InvalidDataException("The Base Profile original does not match a fresh applicable detection.");
        }
        // Reset mode stores no driver mirror, and Parse rejects a payload that has one.
        Saved prepared = new(context.TransactionId, fingerprintContext, states, _reset ? null : CaptureDriverMirror(_port, states));
        _prepared = prepared;
        Dictionary<string, string> metadata = new(StringComparer.Ordinal) { ["scope"] = Scope };
        if (_reset)
        {
            foreach ((string key, string value) in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                WindowsDefaultResetTransport.NvidiaBaseProfileDriverDefault,
                ResetSummary(states)))
            {
                metadata[key] = value;
            }
        }
        // CapturedAtUtc is the transaction start time, not the moment of this read.
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = _definition.Id,
            SchemaVersion = 1,
            CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = JsonSerializer.Serialize(prepared),
            Metadata = metadata
        });
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Read and cleared together, so a second Apply without a new capture is blocked.
        Saved? expected = _prepared;
        _prepared = null;
        token.ThrowIfCancellationRequested();
        string? target = _qualification();
        if (target is not null)
        {
            return ValueTask.FromResult(OperationResult.Blocked(target));
        }
        if (expected is null || expected.TransactionId != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked("Apply requires this transaction's fresh exact Base Profile original."));
        }

        try
        {
            (string fingerprintContext, IReadOnlyList<NvidiaDrsSettingState> states) = Acquire();
            // SequenceEqual compares the records element by element. Any class or value change
            // since capture blocks Apply before anything is written.
            if (fingerprintContext != expected.Context
                || !states.SequenceEqual(expected.Originals))
            {
                return ValueTask.FromResult(OperationResult.Blocked("The Base Profile changed after its original was saved."));
            }

            if (_reset)
            {
                // The check is repeated at apply time because the driver's acceptance is read
                // fresh each time.
                if (RefusedOriginals(states) is { } refused)
                {
                    return ValueTask.FromResult(OperationResult.Blocked(string.Format(CultureInfo.InvariantCulture, UnrestorableReset, refused)));
                }
                // Writing Absent for every setting asks the port to delete each Base Profile
                // override.
                _port.RestoreBase([.. _definition.Settings.Select(s => new NvidiaDrsSettingState(s.SettingId, NvidiaDrsSettingClass.Absent, null))]);
                // Success is judged by readback. A Predefined value left after deletion still
                // counts as the driver default.
                return ValueTask.FromResult(
                    _port.ReadBase(Ids).All(DriverDefault)
                        ? OperationResult.Ok($"{_definition.Settings.Count} Base Profile overrides were removed; the NVIDIA driver default applies.")
                        : OperationResult.Fail("A Base Profile override is still present after the reset; recovery is required."));
            }
            if (RefusedTargets() is { } supportRefusal)
            {
                return ValueTask.FromResult(OperationResult.Blocked(string.Format(CultureInfo.InvariantCulture, UnsupportedApply, supportRefusal)));
            }
            // Written setting by setting; the readback below decides Ok or Fail. The port's own
            // return value is not used.
            _port.WriteBase([.. _definition.Settings.Select(s => (s.SettingId, s.Value))]);
            return ValueTask.FromResult(Desired(_port.ReadBase(Ids))
                ? OperationResult.Ok($"{_definition.Settings.Count} Base Profile settings were written and read back.")
                : OperationResult.Fail("The Base Profile readback differs from the written values; recovery is required."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            // An exception after writing may leave some settings changed, so this is reported as
            // Fail, not Blocked.
            return ValueTask.FromResult(OperationResult.Fail("The Base Profile write is partial or unverified (" + error.GetType().Name + ")."));
        }
    }

    /// <summary>
    /// Verify skips the qualification and _prepared checks; it only compares a fresh read with the
    /// mode's expected state.
    /// </summary>
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            if (_reset)
            {
                return ValueTask.FromResult(
                    _port.ReadBase(Ids).All(DriverDefault)
                        ? OperationResult.Ok("No Base Profile override remains; the NVIDIA driver default applies.")
                        : OperationResult.Fail("A Base Profile override is present after the reset."));
            }
            return ValueTask.FromResult(Desired(_port.ReadBase(Ids))
                ? OperationResult.Ok("Every setting reads back as the written Base Profile value.")
                : OperationResult.Fail("The Base Profile does not hold the written values."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail("Base Profile verification is incomplete (" + error.GetType().Name + ")."));
        }
    }

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken token)
    {
        Saved saved;
        try
        {
            // A payload that fails Parse blocks rollback before any read or write of the driver.
            saved = Parse(backup);
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Blocked("The Base Profile backup is invalid (" + error.GetType().Name + ")."));
        }

        try
        {
            IReadOnlyList<NvidiaDrsSettingState> current = _port.ReadBase(Ids);
            List<NvidiaDrsSettingState> restored = [];
            int preserved = 0;
            // The three-way Zip pairs current, original and definition by position. Parse has
            // already ensured the originals match the definition's count and order.
            foreach ((NvidiaDrsSettingState state, NvidiaDrsSettingState original, NvidiaBaseProfileSetting definition) in current.Zip(saved.Originals, _definition.Settings))
            {
                // A setting already at its original is neither restored nor counted.
                if (state == original)
                {
                    continue;
                }
                // A setting is restored only if it still holds what this control left: the driver
                // default in reset mode, or the written value in apply mode. Example: Apply wrote
                // 1 over an Absent original, and someone then set 2. That setting is counted as
                // preserved and left at 2.
                if (_reset ? DriverDefault(state) : state == NvidiaDrsSettingState.UserValue(definition.SettingId, definition.Value))
                {
                    restored.Add(original);
                }
                else
                {
                    preserved++;
                }
            }
            // Restores the selected originals together with the saved driver mirror. A false
            // result is reported only after the settings readback passes.
            bool mirrorRestored = RestoreWithDriverMirror(_port, restored, saved.DriverMirror);
            IReadOnlyList<NvidiaDrsSettingState> final = _port.ReadBase(Ids);
            // Single throws InvalidOperationException if the readback lacks an id or repeats it;
            // IsFailure turns that into Fail.
            if (!restored.All(original => final.Single(state => state.SettingId == original.SettingId) == original))
            {
                return ValueTask.FromResult(OperationResult.Fail("The Base Profile readback differs from the saved originals after Restore."));
            }
            if (!mirrorRestored)
            {
                return ValueTask.FromResult(OperationResult.Fail("The Base Profile settings returned to their originals, but the NVIDIA driver's state copy still differs."));
            }
            // Preserved settings make the result Blocked rather than Ok, so a partial restore is
            // never reported as complete.
            return ValueTask.FromResult(preserved == 0
                ? OperationResult.Ok($"{restored.Count} Base Profile settings returned to their exact saved originals.")
                : OperationResult.Blocked($"{restored.Count} settings were restored; {preserved} changed after Apply were preserved."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail("Base Profile recovery is incomplete (" + error.GetType().Name + ")."));
        }
    }

    /// <summary>
    /// Serialized as the backup payload. DriverMirror is left out of the JSON when it is null.
    /// </summary>
    internal sealed record Saved(
        Guid TransactionId,
        string Context,
        IReadOnlyList<NvidiaDrsSettingState> Originals,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<NvidiaDrsDriverMirror>? DriverMirror = null);

    private Saved Parse(BackupArtifact? backup)
    {
        // The backup must match this control's Id, schema version 1 and scope. It must also be a
        // reset receipt exactly when this instance is in reset mode.
        if (backup is null || backup.TweakId != _definition.Id || backup.SchemaVersion != 1 || backup.Metadata is null
            || !backup.Metadata.TryGetValue("scope", out string? saved) || saved != Scope
            || WindowsDefaultTransportResetDefinitions.IsReceipt(backup, WindowsDefaultResetTransport.NvidiaBaseProfileDriverDefault) != _reset)
        {
            throw new InvalidDataException("The Base Profile backup identity, schema or scope is unsupported.");
        }
        Saved value = JsonSerializer.Deserialize<Saved>(backup.PayloadJson)
            ?? throw new InvalidDataException("The Base Profile backup is empty.");
        // Payload rules: a non-empty transaction; originals in the definition's count and order;
        // each class a defined enum value; a value present exactly when the class is not Absent.
        // In reset mode every original must equal the desired value. Any mirror must be non-empty,
        // apply-mode only, free of repeated ids, and must not name a setting whose original was
        // Absent.
        if (value.TransactionId != Guid.Empty && value.Originals is not null && value.Originals.Count == _definition.Settings.Count
            && !value.Originals.Zip(_definition.Settings).Any(pair => pair.First.SettingId != pair.Second.SettingId)
            && !value.Originals.Any(state => !Enum.IsDefined(state.Class) || (state.Class != NvidiaDrsSettingClass.Absent) != state.Value.HasValue)
            && (!_reset || Desired(value.Originals))
            && (value.DriverMirror is not { } mirror
                || (mirror.Count != 0 && !_reset
                    && mirror.Select(m => m.SettingId).Distinct().Count() == mirror.Count
                    && !mirror.Any(m => value.Originals.SingleOrDefault(o => o.SettingId == m.SettingId) is { Class: NvidiaDrsSettingClass.Absent }))))
        {
            return value;
        }
        throw new InvalidDataException("The Base Profile backup does not match its control.");
    }

    /// <summary>
    /// These exception types are turned into Blocked or Fail results; any other type propagates.
    /// </summary>
    private static bool IsFailure(Exception error) => error
        is IOException
        or InvalidDataException
        or UnauthorizedAccessException
        or SecurityException
        or InvalidOperationException
        or JsonException
        or Win32Exception
        or ArgumentException;
}
