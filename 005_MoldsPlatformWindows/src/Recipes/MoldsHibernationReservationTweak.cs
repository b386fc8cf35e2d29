/*
 * Runs one hibernation setting through a detect, back up, apply, verify and rollback sequence, and
 * in either of two modes: turning hibernation off, or (in reset mode) turning it back on. All
 * reads and the on/off command go through the injected port, and a context string is read around
 * each read so that a change mid-step blocks the step. CaptureBackupAsync must run before
 * ApplyAsync in the same transaction: it checks the state against the detection fingerprint, then
 * hands the saved state to Apply through the _prepared field, which Apply consumes. Rollback
 * parses the serialized Saved receipt, refuses to undo changes it cannot attribute to this tweak,
 * restores the two hiberfile settings and the switch, and reads the result back.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsHibernationReservationTweak(
    TweakMetadata metadata,
    IHibernationReservationPort port,
    Func<string?> qualification,
    MoldsHibernationTweak legacy,
    bool windowsDefaultReset = false) : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Scope tag written into every off-mode receipt's metadata; ReadBackup accepts only the tag
    /// matching the instance's mode.
    /// </summary>
    internal const string Scope = "hibernation-reservation-v2";
    // Same route, distinct store scope: a reset receipt and an off receipt
    // never claim each other.
    internal const string ResetScope = "hibernation-default-reset-v1";
    private readonly IHibernationReservationPort _port =
        port ?? throw new ArgumentNullException(nameof(port));
    private readonly Func<string?> _qualification =
        qualification ?? throw new ArgumentNullException(nameof(qualification));
    private readonly MoldsHibernationTweak _legacy =
        legacy ?? throw new ArgumentNullException(nameof(legacy));
    /// <summary>
    /// Chooses the mode for every step: true means the target is hibernation on, false means the
    /// target is hibernation off.
    /// </summary>
    private readonly bool _reset = windowsDefaultReset;
    /// <summary>
    /// Set by CaptureBackupAsync and cleared by both Capture and Apply, so a backup authorizes at
    /// most one Apply, and only within the same transaction.
    /// </summary>
    private (Guid TransactionId, Saved Saved)? _prepared;
    /// <summary>
    /// Transaction whose Apply reached the on/off command; a successful rollback of that
    /// transaction's receipt resets it to Guid.Empty.
    /// </summary>
    private Guid _applied;

    /// <summary>
    /// Shares the port, qualification and legacy tweak with this instance, but the copy has its own
    /// _prepared and _applied state.
    /// </summary>
    internal MoldsHibernationReservationTweak CreateWindowsDefaultReset() => new(
        Metadata, _port, _qualification, _legacy, true);

    internal bool IsWindowsDefaultReset => _reset;

    /// <summary>
    /// The legacy tweak, used only for rolling back schema-1 off receipts, gets the same metadata
    /// marked as simply reversible.
    /// </summary>
    internal static MoldsHibernationReservationTweak CreateNative(TweakMetadata metadata) => new(
        metadata,
        new NativeHibernationReservationPort(),
        static () => NativeFamilyQualifications.HibernationReservation,
        new MoldsHibernationTweak(metadata with { Reversibility = Reversibility.Simple }));

    public TweakMetadata Metadata { get; } =
        metadata ?? throw new ArgumentNullException(nameof(metadata));

    /// <summary>
    /// Reports the same three registry values in both modes, since the reset path touches the
    /// switch and both hiberfile settings.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        [.. new[]
        {
            "HibernateEnabled",
            "HiberFileType",
            "HiberFileSizePercent"
        }.Select(name => MutationTarget.RegistryValue("HKLM", @"SYSTEM\CurrentControlSet\Control\Power", name))];

    /// <summary>
    /// Binds a detection to both the context and the full serialized state, so CaptureBackupAsync
    /// can tell whether anything moved since detection.
    /// </summary>
    private static string Fingerprint(string context, HibernationReservationState state) =>
        BoundResourceMutationEvidence.Hash(context + "\n" +
                                           JsonSerializer.Serialize(state));

    /// <summary>
    /// Every state read from the port or from a receipt passes through here before any decision
    /// uses Enabled or the settings.
    /// </summary>
    private static void Validate(HibernationReservationState state)
    {
        if (state is null)
        {
            throw new InvalidDataException("The hibernation configuration was not acquired.");
        }

        foreach (RegistryValueSnapshot value in new[]
                 {
                     state.HibernateEnabled, state.HiberFileType, state.HiberFileSizePercent
                 })
        {
            MoldsRegistryBundleTweak.ValidateMaterial(value);
        }

        // Enabled must be known, because every mode check compares it with true or false, and null
        // would match neither branch as intended.
        if (state.Enabled is null)
        {
            throw new InvalidDataException("HibernateEnabled was not acquired as a DWORD.");
        }

        // The two hiberfile settings may be absent, but if they exist they must be DWORDs so they
        // can be compared and restored exactly.
        foreach (RegistryValueSnapshot optional in new[] { state.HiberFileType, state.HiberFileSizePercent })
        {
            if (optional.Existed && optional.Kind != RegistryValueKind.DWord)
            {
                throw new InvalidDataException("A hiberfile reservation setting has an unknown representation.");
            }
        }
    }

    /// <summary>
    /// Equality by serialized JSON, so a difference in any field of any snapshot counts, not only
    /// the switch.
    /// </summary>
    private static bool Same(HibernationReservationState left, HibernationReservationState right) =>
        JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);

    /// <summary>
    /// Qualification is checked first, so a blocked host never touches the port; cancellation
    /// before the try throws instead of returning Blocked.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        if (_qualification() is { } block)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(block));
        }

        try
        {
            // The context is read before and after the state; if it differs, the state may belong
            // to another context, so detection blocks.
            string before = _port.ReadContext();
            HibernationReservationState state = _port.Read();
            Validate(state);
            // In off mode, enabled means applicable; in reset mode, off means applicable. Both
            // results carry the same fingerprint that Capture recomputes.
            return _port.ReadContext() != before
                ? ValueTask.FromResult(TweakDetection.Blocked("The execution context changed during detection."))
                : ValueTask.FromResult(_reset
                    ? state.Enabled == true
                        ? TweakDetection.AlreadyCompliant("Hibernation is on, the Windows default.",
                            Fingerprint(before, state))
                        : TweakDetection.Applicable(
                            "Hibernation is off; turning it back on recreates the hiberfile. " +
                            "Fast Startup is a separate setting.",
                            Fingerprint(before, state))
                    : state.Enabled == true
                        ? TweakDetection.Applicable(
                            "Hibernation is enabled; turning it off removes the hiberfile and Fast Startup.",
                            Fingerprint(before, state))
                : TweakDetection.AlreadyCompliant("Hibernation is off.", Fingerprint(before, state)));
        }
        catch (Exception error) when (IsFailure(error))
        {
            // Only exceptions accepted by IsFailure become Blocked; any other exception type
            // propagates to the caller.
            return ValueTask.FromResult(TweakDetection.Blocked(
                "The hibernation configuration could not be acquired (" + error.GetType().Name + ")."));
        }
    }

    /// <summary>
    /// Throws rather than returning a result, so a mismatch stops the transaction before Apply can
    /// run.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken token)
    {
        // Cleared before any check, so a capture that throws leaves nothing for a later Apply to
        // consume.
        _prepared = null;
        token.ThrowIfCancellationRequested();

        if (_qualification() is { } block)
        {
            throw new InvalidOperationException(block);
        }

        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidDataException("A nonempty transaction is required.");
        }

        string capturedContext = _port.ReadContext();
        HibernationReservationState original = _port.Read();
        Validate(original);
        // The original must be enabled in off mode and off in reset mode, must hash to the
        // detection's fingerprint, and the context must not have changed during the read.
        if (original.Enabled != !_reset ||
            detection.StateFingerprint != Fingerprint(capturedContext, original) ||
            _port.ReadContext() != capturedContext)
        {
            throw new InvalidDataException("The original does not match a fresh hibernation detection.");
        }

        // The payload is the Saved record, whose three property names ReadBackup later requires
        // exactly.
        Saved saved = new(context.TransactionId, original, capturedContext);
        _prepared = (context.TransactionId, saved);
        Dictionary<string, string> metadata = new(StringComparer.Ordinal) { ["scope"] = _reset ? ResetScope : Scope };

        // Reset receipts also carry the shared reset-definition metadata, describing the off state
        // they would return to, e.g. "hibernation off; HiberFileType 0, HiberFileSizePercent
        // absent".
        if (_reset)
        {
            foreach (KeyValuePair<string, string> entry
                     in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                         WindowsDefaultResetTransport.Hibernation,
                         "hibernation off; HiberFileType " + Describe(original.HiberFileType) +
                         ", HiberFileSizePercent " + Describe(original.HiberFileSizePercent)))
            {
                metadata.Add(entry.Key, entry.Value);
            }
        }

        // Schema 2 marks this route's receipts; schema 1 off receipts are sent to the legacy tweak
        // on rollback.
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 2,
            CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = metadata
        });
    }

    public async ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken token)
    {
        (Guid TransactionId, Saved Saved)? prepared = _prepared;
        // The prepared backup is taken and cleared in one step, so a second Apply without a new
        // capture is blocked.
        _prepared = null;
        token.ThrowIfCancellationRequested();

        if (_qualification() is { } block)
        {
            return OperationResult.Blocked(block);
        }

        // Blocks when no capture ran or when it ran for a different transaction.
        if (prepared is not { TransactionId: var transaction } || transaction != context.TransactionId)
        {
            return OperationResult.Blocked("Hibernation Apply requires this transaction's fresh exact backup.");
        }

        try
        {
            // The state is read again and compared with the saved original; any change since
            // capture blocks before the command runs.
            HibernationReservationState current = _port.Read();
            Validate(current);
            if (_port.ReadContext() != prepared.Value.Saved.Context ||
                !Same(current, prepared.Value.Saved.State))
            {
                return OperationResult.Blocked("The hibernation configuration changed after its original was saved.");
            }

            // Turning hibernation on recreates the hiberfile, so the system
            // volume must have room for it first.
            if (_reset)
            {
                (long capacity, ulong memory) = _port.ReadCapacity();
                // The current state equals the saved original at this point, so its size percent
                // sizes the hiberfile to be recreated.
                if (capacity < RequiredFreeBytes(current, memory))
                {
                    return OperationResult.Blocked(
                        "The system volume lacks free space to recreate the hiberfile; nothing was changed.");
                }

                // Recorded before the command runs, so a command that fails or throws still leaves
                // the transaction marked as applied.
                _applied = context.TransactionId;
                WindowsCommandResult on = await _port.ReserveAsync(true, token).ConfigureAwait(false);
                if (on.ExitCode != 0)
                {
                    return OperationResult.Fail(
                        $"The hibernation-on command failed (exit code {on.ExitCode}); recovery is required.");
                }

                // A zero exit code is not trusted alone; success requires the switch to read back
                // as on.
                HibernationReservationState after = _port.Read();
                Validate(after);
                return after.Enabled == true
                    ? OperationResult.Ok("Hibernation is on, the Windows default, and the stored switch was read back.")
                    : OperationResult.Fail("The hibernation-on command returned, but the stored switch still reports off.");
            }

            // Off mode is the same sequence without a capacity check, because turning hibernation
            // off frees space.
            _applied = context.TransactionId;
            WindowsCommandResult off = await _port.ReserveAsync(false, token).ConfigureAwait(false);
            if (off.ExitCode != 0)
            {
                return OperationResult.Fail(
                    $"The hibernation-off command failed (exit code {off.ExitCode}); recovery is required.");
            }

            HibernationReservationState next = _port.Read();
            Validate(next);
            return next.Enabled == false
                ? OperationResult.Ok("Hibernation is off and the stored switch was read back.")
                : OperationResult.Fail("The hibernation-off command returned, but the stored switch still reports enabled.");
        }
        catch (Exception error) when (IsFailure(error))
        {
            return OperationResult.Fail("Hibernation Apply is partial or unverified (" + error.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Checks only the switch; the hiberfile settings and the context do not take part in
    /// verification.
    /// </summary>
    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            HibernationReservationState state = _port.Read();
            Validate(state);
            return ValueTask.FromResult(_reset
                ? state.Enabled == true
                    ? OperationResult.Ok("HibernateEnabled reads 1; hibernation is on, the Windows default.")
                    : OperationResult.Fail("HibernateEnabled does not read 1.")
                : state.Enabled == false
                    ? OperationResult.Ok("HibernateEnabled reads 0; the hiberfile reservation is off.")
                    : OperationResult.Fail("HibernateEnabled does not read 0."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail(
                "Hibernation verification is incomplete (" + error.GetType().Name + ")."));
        }
    }

    // The hiberfile at the saved percent, or at the default 40 percent when no
    // percent in range was recorded, plus 2 GiB of headroom.
    internal static long RequiredFreeBytes(HibernationReservationState original, ulong physicalMemory)
    {
        // Uses the saved percent only when it is a DWORD from 1 to 100, e.g. 16 GiB of memory
        // (17179869184 bytes) at 40 percent gives 17179869184 / 100 = 171798691, times 40 =
        // 6871947640, plus 2147483648 = 9019431288 bytes. Dividing before multiplying drops the
        // remainder.
        int percent = original.HiberFileSizePercent is { Existed: true, Value.DWordValue: { } recorded } &&
                      recorded is > 0 and <= 100
            ? recorded
            : 40;
        // The whole product is checked: a memory size wild enough to wrap the
        // hiberfile estimate past 25 EiB of free space would proceed unchecked.
        return checked((long)(physicalMemory / 100UL * (ulong)percent) + 2147483648L);
    }

    /// <summary>
    /// The caller's token is never passed on, so a rollback, once started, runs to completion
    /// rather than stopping halfway.
    /// </summary>
    public async ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken token)
    {
        // Version-1 off receipts belong to the earlier off-only tweak.
        if (backup is { SchemaVersion: 1 } && !_reset)
        {
            // Reset mode never routes to the legacy tweak; a schema-1 receipt in reset mode fails
            // ReadBackup's schema check and is blocked.
            return await _legacy.RollbackAsync(context, backup, CancellationToken.None).ConfigureAwait(false);
        }

        Saved saved;
        try
        {
            // Any identity, shape or content problem in the receipt becomes Blocked, before the
            // system is touched.
            saved = ReadBackup(backup);
        }
        catch (Exception error) when (IsFailure(error))
        {
            return OperationResult.Blocked("The hibernation backup is invalid (" + error.GetType().Name + ").");
        }

        if (_reset)
        {
            return await RestoreResetAsync(saved).ConfigureAwait(false);
        }

        HibernationReservationState original = saved.State;
        OperationResult? failure = null;
        bool attempted = false;
        try
        {
            // Restoring into a different context than the one captured is refused outright.
            if (_port.ReadContext() != saved.Context)
            {
                return OperationResult.Blocked("The restore context differs from the saved hibernation original.");
            }

            HibernationReservationState current = _port.Read();
            Validate(current);
            // Matching the whole original means there is nothing to undo, so it succeeds without
            // calling the port.
            if (Same(current, original))
            {
                return OperationResult.Ok("The saved hibernation configuration is already present.");
            }

            // Off now is necessarily Molds' own change once the original is
            // on; anything else is an external change this receipt must not undo.
            if (current.Enabled != false)
            {
                // Any state other than off, including an unknown one, means hibernation is no
                // longer in this tweak's applied state.
                return OperationResult.Blocked("Hibernation was changed externally after Apply; the newer state was preserved.");
            }

            (long capacity, ulong physicalMemory) = _port.ReadCapacity();
            // ReadBackup already requires an enabled original in off mode, so this check applies
            // to every receipt reaching it.
            if (original.Enabled == true && capacity < RequiredFreeBytes(original, physicalMemory))
            {
                return OperationResult.Blocked(
                    "The system volume lacks free space to recreate the hiberfile; nothing was changed.");
            }

            // Saved settings first, then the switch.
            foreach ((string name, RegistryValueSnapshot value) in Settings(original))
            {
                // Only settings that differ are written; attempted records that the system was
                // changed, which later turns a mismatch into Fail rather than Blocked.
                if (!SameSnapshot(Setting(current, name), value))
                {
                    attempted = true;
                    _port.RestoreSetting(name, value);
                }
            }

            if (original.Enabled == true)
            {
                attempted = true;
                // The switch goes on after the settings are written, and the result is checked
                // again below because the command can rewrite them.
                WindowsCommandResult enable = await _port.ReserveAsync(true, CancellationToken.None)
                    .ConfigureAwait(false);
                if (enable.ExitCode != 0)
                {
                    failure = OperationResult.Fail(
                        $"The hibernation-on command failed (exit code {enable.ExitCode}).");
                }
                else
                {
                    // The switch may rewrite the reservation settings; the
                    // saved ones are reapplied where they differ.
                    HibernationReservationState after = _port.Read();
                    Validate(after);
                    foreach ((string name, RegistryValueSnapshot value) in Settings(original))
                    {
                        if (!SameSnapshot(Setting(after, name), value))
                        {
                            _port.RestoreSetting(name, value);
                        }
                    }
                }
            }
        }
        catch (Exception error) when (IsFailure(error))
        {
            // A failure is kept rather than returned, so the final read still runs and reports the
            // end state.
            failure = OperationResult.Fail(
                "Hibernation recovery was incomplete (" + error.GetType().Name + ").");
        }

        try
        {
            // The final read always runs, even after a failure, so the outcome reflects what is
            // actually stored.
            HibernationReservationState final = _port.Read();
            Validate(final);
            // A recorded failure takes precedence over a final state that happens to match.
            if (failure is not null)
            {
                return failure;
            }

            // Without any write, a mismatch is Blocked (nothing changed); after writes, it is Fail
            // (partly changed).
            if (!Same(final, original))
            {
                return attempted
                    ? OperationResult.Fail("The final hibernation configuration differs from the saved original.")
                    : OperationResult.Blocked(
                        "The hibernation configuration differs from the saved original; nothing was changed.");
            }

            // Clears the applied marker only when this receipt belongs to the transaction that
            // applied.
            if (_applied == saved.TransactionId)
            {
                _applied = Guid.Empty;
            }

            return OperationResult.Ok(
                "The saved hibernation switch and reservation settings were restored and read back. " +
                "Hiberfile contents are recreated by Windows.");
        }
        catch (Exception error) when (IsFailure(error))
        {
            // When both the recovery and the final read failed, the two messages are joined.
            return OperationResult.Fail((failure is null ? string.Empty : failure.Message + " ") +
                "The final hibernation read was incomplete (" + error.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Reset-mode counterpart to the off-mode restore: it turns hibernation off again, then
    /// restores the saved settings, with the same context check and final read.
    /// </summary>
    private async ValueTask<OperationResult> RestoreResetAsync(Saved saved)
    {
        HibernationReservationState original = saved.State;
        OperationResult? failure = null;
        bool attempted = false;
        try
        {
            // The context check comes before any read, as in the off-mode restore.
            if (_port.ReadContext() != saved.Context)
            {
                return OperationResult.Blocked("The restore context differs from the saved hibernation state.");
            }

            HibernationReservationState current = _port.Read();
            Validate(current);
            if (Same(current, original))
            {
                return OperationResult.Ok("The saved hibernation configuration is already present.");
            }

            // On now is necessarily Molds' own reset; any other value is an
            // external change this receipt must not undo.
            if (current.Enabled != true)
            {
                // Only an on state can be this tweak's reset; anything else is kept as it is.
                return OperationResult.Blocked(
                    "Hibernation was changed outside MOLDS after the reset; the newer state was preserved.");
            }

            // No capacity precondition here: hibernation-off frees space.
            attempted = true;
            // Turning hibernation off comes first here, and the settings are written afterwards
            // only where the command left them different.
            WindowsCommandResult disable =
                await _port.ReserveAsync(false, CancellationToken.None).ConfigureAwait(false);
            if (disable.ExitCode != 0)
            {
                failure = OperationResult.Fail(
                    $"The hibernation-off command failed (exit code {disable.ExitCode}).");
            }
            else
            {
                // The switch may rewrite the reservation settings; the saved
                // ones are reapplied where they differ.
                HibernationReservationState after = _port.Read();
                Validate(after);
                foreach ((string name, RegistryValueSnapshot baseline) in Settings(original))
                {
                    if (!SameSnapshot(Setting(after, name), baseline))
                    {
                        _port.RestoreSetting(name, baseline);
                    }
                }
            }
        }
        catch (Exception error) when (IsFailure(error))
        {
            failure = OperationResult.Fail(
                "Hibernation recovery was incomplete (" + error.GetType().Name + ").");
        }

        try
        {
            // The final read and the Fail/Blocked choice work the same as in the off-mode path.
            HibernationReservationState final = _port.Read();
            Validate(final);
            if (failure is not null)
            {
                return failure;
            }

            if (!Same(final, original))
            {
                return attempted
                    ? OperationResult.Fail("The final hibernation configuration differs from the saved state.")
                    : OperationResult.Blocked(
                        "The hibernation configuration differs from the saved state; nothing was changed.");
            }

            // Clears the applied marker only for the transaction this receipt belongs to.
            if (_applied == saved.TransactionId)
            {
                _applied = Guid.Empty;
            }

            return OperationResult.Ok(
                "Hibernation is off again and the saved reservation settings were restored and read back.");
        }
        catch (Exception error) when (IsFailure(error))
        {
            return OperationResult.Fail((failure is null ? string.Empty : failure.Message + " ") +
                "The final hibernation read was incomplete (" + error.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Gives the DWORD as an invariant-culture number, "set" for a value that exists but is not a
    /// DWORD, and "absent" for a missing one.
    /// </summary>
    private static string Describe(RegistryValueSnapshot value) =>
        value is { Existed: true, Value.DWordValue: { } number }
            ? number.ToString(CultureInfo.InvariantCulture)
            : value.Existed ? "set" : "absent";

    /// <summary>
    /// Fixes the order in which both restore paths write the settings.
    /// </summary>
    private static IEnumerable<(string Name, RegistryValueSnapshot Value)> Settings(
        HibernationReservationState state) =>
        [
            ("HiberFileType", state.HiberFileType),
            ("HiberFileSizePercent", state.HiberFileSizePercent)
        ];

    /// <summary>
    /// Any name other than "HiberFileType" maps to the size percent, so only the two names from
    /// Settings should be passed.
    /// </summary>
    private static RegistryValueSnapshot Setting(HibernationReservationState state, string name) =>
        name == "HiberFileType" ? state.HiberFileType : state.HiberFileSizePercent;

    // Settings are compared by their serialized form, every field included.
    private static bool SameSnapshot(RegistryValueSnapshot left, RegistryValueSnapshot right) =>
        JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);

    /// <summary>
    /// Every receipt is checked in stages: identity and scope from its metadata, then the shape of
    /// the JSON, then the contents of the deserialized record.
    /// </summary>
    private Saved ReadBackup(BackupArtifact backup)
    {
        // A receipt is claimed only by a schema and scope this route understands;
        // a reset receipt and an off receipt reject each other.
        if (backup is null || backup.TweakId != Metadata.Id || backup.SchemaVersion != 2 ||
            backup.Metadata is not { } metadata ||
            !metadata.TryGetValue("scope", out string? scope) ||
            scope != (_reset ? ResetScope : Scope) ||
            _reset != WindowsDefaultTransportResetDefinitions.IsReceipt(
                backup, WindowsDefaultResetTransport.Hibernation))
        {
            throw new InvalidDataException("The hibernation backup identity, schema or scope is unsupported.");
        }

        // The sorted property names must be exactly the three Saved fields, so extra, missing or
        // duplicated names are all rejected before deserializing.
        using (JsonDocument document = JsonDocument.Parse(backup.PayloadJson))
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.EnumerateObject().Select(property => property.Name)
                    .Order(StringComparer.Ordinal).SequenceEqual(["Context", "State", "TransactionId"], StringComparer.Ordinal))
            {
                throw new InvalidDataException("The hibernation backup fields are ambiguous or unsupported.");
            }
        }

        // A payload of JSON null would already have failed the object check above, so this throw
        // guards only what the parse cannot.
        Saved saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson) ??
                      throw new InvalidDataException("The hibernation backup is empty.");
        // A receipt without a transaction or context could not be matched against the live context
        // or the applied marker.
        if (saved.TransactionId == Guid.Empty || string.IsNullOrWhiteSpace(saved.Context))
        {
            throw new InvalidDataException("The hibernation backup is incomplete.");
        }

        Validate(saved.State);
        // The saved original must be the opposite of the mode's target: enabled for off receipts,
        // off for reset receipts.
        if (saved.State.Enabled != !_reset)
        {
            throw new InvalidDataException(_reset
                ? "Only an off original is a hibernation reset receipt."
                : "Only an enabled original is a hibernation-off backup.");
        }

        return saved;
    }

    /// <summary>
    /// The exception types treated as expected failures and turned into results; any other type
    /// propagates. Cancellation is included, so a cancelled command inside Apply becomes Fail.
    /// </summary>
    private static bool IsFailure(Exception error) =>
        error is IOException or InvalidDataException or UnauthorizedAccessException or SecurityException or
            InvalidOperationException or NotSupportedException or JsonException or Win32Exception or
            OperationCanceledException;

    /// <summary>
    /// Serialized as the receipt payload; its property names are the exact set ReadBackup requires.
    /// </summary>
    internal sealed record Saved(Guid TransactionId, HibernationReservationState State, string Context);
}
