/*
 * Changes the NVIDIA ECC setting stored on each GPU, through a port, in a detect, capture, apply,
 * verify, rollback sequence. It has two modes: turning ECC off on every switchable GPU, or, as a
 * reset twin, writing each GPU's factory default back once all are stored off. DetectAsync
 * fingerprints the switchable devices. CaptureBackupAsync must see the same fingerprint, then
 * records each device's original and target and parks the record in _prepared for the same
 * transaction. ApplyAsync consumes that record once, rechecks the originals, writes only devices
 * whose target differs and leaves the record in _applied for VerifyAsync. RollbackAsync works from
 * the serialized backup after ReadSaved validates it, and writes originals back only on GPUs still
 * holding the target.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Turns NVIDIA ECC memory checking off on the GPUs whose NVAPI ECC status reports a switchable
/// configuration, or stores their factory default again. ECC off means video memory errors are
/// neither corrected nor reported; NVIDIA stores the setting on the GPU and the active mode changes
/// after a restart. The stored original is saved before the first write and read back after it.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NvidiaEccConfigurationTweak : ITweak
{
    /// <summary>
    /// Upper bound on the GPU list from the port and on the devices in a saved backup; a longer
    /// list is rejected as ambiguous rather than trimmed.
    /// </summary>
    private const int MaximumDevices = 16;

    private readonly INvidiaEccConfigurationPort _port;
    /// <summary>
    /// When true the instance writes factory defaults instead of ECC off; the flag also changes the
    /// backup scope, the fingerprint and which saved records ReadSaved accepts.
    /// </summary>
    private readonly bool _reset;
    /// <summary>
    /// A non-null reason blocks detection, capture and apply; verify and rollback never call it.
    /// </summary>
    private readonly Func<string?> _qualificationPendingReason;
    /// <summary>
    /// Set by CaptureBackupAsync and taken at most once by ApplyAsync; each capture clears both
    /// records first, so a failed capture leaves nothing to apply or verify.
    /// </summary>
    private Saved? _prepared;
    /// <summary>
    /// Set by ApplyAsync on every path after the recheck passes, and in its catch, so VerifyAsync
    /// reads back against the record that was acted on.
    /// </summary>
    private Saved? _applied;

    internal NvidiaEccConfigurationTweak(
        INvidiaEccConfigurationPort? port = null,
        bool resetToFactoryDefault = false,
        Func<string?>? qualificationPendingReason = null)
    {
        // A missing port falls back to the shared Windows implementation, and a missing delegate
        // falls back to the native family qualification.
        _port = port ?? WindowsNvidiaEccConfigurationPort.Instance;
        _reset = resetToFactoryDefault;
        _qualificationPendingReason = qualificationPendingReason
            ?? (() => NativeFamilyQualifications.NvidiaEccConfiguration);
        Metadata = new TweakMetadata
        {
            Id = "molds.nvidia.disable-ecc",
            Name = "Disable NVIDIA ECC Memory Checking",
            Description = "Turns off ECC (error-correcting) memory checking on NVIDIA GPUs that can "
                + "switch it, such as GeForce RTX 4090 and 5090 desktop cards (stored ECC configuration "
                + "off through NVAPI). Video memory errors are then no longer corrected or reported. "
                + "Takes effect after restart.",
            Classification = TweakClassification.HardwareSpecific | TweakClassification.RestartRequired,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.SnapshotAndRestart,
            RequiresRestart = true,
            Evidence =
            [
                .. NvidiaEccConfigurationDefinition.Evidence,
                "Only NVIDIA GPUs whose NVAPI ECC status reports a switchable configuration are "
                + "selected; each GPU's stored original is saved before the first write and Restore "
                + "returns only GPUs that still hold what MOLDS stored.",
            ],
        };
    }

    public TweakMetadata Metadata { get; }

    internal bool IsFactoryDefaultReset => _reset;

    /// <summary>
    /// The reset twin shares this port and qualification delegate; calling this on a twin throws,
    /// so there is only one level.
    /// </summary>
    internal NvidiaEccConfigurationTweak CreateFactoryDefaultReset() => _reset
        ? throw new InvalidOperationException("This is already the factory-default reset.")
        : new NvidiaEccConfigurationTweak(_port, true, _qualificationPendingReason);

    /// <summary>
    /// Distinct scopes stop a backup taken in one mode from passing ReadSaved in the other.
    /// </summary>
    private string BackupScope => _reset
        ? "nvidia-ecc-configuration-factory-default-v1"
        : "nvidia-ecc-configuration-v1";

    /// <summary>
    /// Value ApplyAsync writes: false (ECC off) in the normal mode, the GPU's factory default in
    /// reset mode.
    /// </summary>
    private bool Target(NvidiaEccDevice device) => _reset && device.FactoryDefault;

    /// <summary>
    /// Null from the port is passed through and read by callers as NVAPI being unavailable;
    /// otherwise only devices reporting a switchable configuration are kept.
    /// </summary>
    private IReadOnlyList<NvidiaEccDevice>? Switchable()
    {
        var all = _port.Read();
        if (all is null)
        {
            return null;
        }

        // The count and duplicate checks run on the full list before filtering. Identities are
        // matched one to one in backups and readbacks, so 17 GPUs, or two sharing an identity,
        // throw instead of being guessed at.
        if (all.Count > MaximumDevices
            || all.Select(device => device.Identity).Distinct(StringComparer.Ordinal).Count() != all.Count)
        {
            throw new InvalidDataException("The NVIDIA GPU list is ambiguous.");
        }

        List<NvidiaEccDevice> selected = [];
        selected.AddRange(all.Where(device => device.Switchable));
        return selected;
    }

    /// <summary>
    /// Repeated names collapse, so cards named A, A and B are shown as "A, B".
    /// </summary>
    private static string Names(IEnumerable<NvidiaEccDevice> devices)
        => string.Join(", ", devices.Select(device => device.Name).Distinct(StringComparer.Ordinal));

    /// <summary>
    /// The check order decides the reported reason: no driver, no switchable GPU, no elevation,
    /// then pending qualification. A fingerprint for capture is computed only after all of these
    /// pass.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var devices = Switchable();
            if (devices is null)
            {
                return ValueTask.FromResult(TweakDetection.NotApplicable(
                    "NVAPI is unavailable, so no NVIDIA driver is loaded; there is no ECC setting to change."));
            }

            if (devices.Count == 0)
            {
                return ValueTask.FromResult(TweakDetection.NotApplicable(
                    "No NVIDIA GPU here can switch ECC memory (NVAPI reports ECC configuration not supported), so there is nothing to change."));
            }

            if (!context.System.IsElevated)
            {
                return ValueTask.FromResult(TweakDetection.NotApplicable(
                    "Administrator rights are required to change the NVIDIA ECC setting."));
            }

            var names = Names(devices);
            // Stored true means ECC is stored on; for example, one of two GPUs on yields "stored
            // on for 1 of 2 GPU(s)".
            var state = devices.All(device => !device.Stored)
                ? $"ECC is stored off on {names}"
                : $"ECC is stored on for {devices.Count(device => device.Stored)} of {devices.Count} GPU(s) ({names})";
            var pending = _qualificationPendingReason();
            if (pending is not null)
            {
                return ValueTask.FromResult(TweakDetection.Blocked($"{state}. {pending}"));
            }

            var fingerprint = Fingerprint(devices);
            // Reset mode acts only when every GPU is stored off and at least one has ECC on as its
            // factory default. A mix of stored on and off counts as compliant only if it already
            // matches every factory default; otherwise it is blocked.
            if (_reset)
            {
                if (devices.All(device => !device.Stored))
                {
                    return ValueTask.FromResult(devices.All(device => !device.FactoryDefault)
                        ? TweakDetection.AlreadyCompliant(
                            $"{state}, which is the factory default of these GPUs.", fingerprint)
                        : TweakDetection.Applicable(
                            $"ECC was turned off outside MOLDS on {names}. Turning it off saves this and stores the "
                            + "factory default (ECC on) again. NVIDIA stores the ECC setting on the GPU; the active "
                            + "ECC mode changes after a Windows restart.",
                            fingerprint));
                }

                return ValueTask.FromResult(devices.All(device => device.Stored == device.FactoryDefault)
                    ? TweakDetection.AlreadyCompliant(
                        $"{state}, which is the factory default of these GPUs.", fingerprint)
                    : TweakDetection.Blocked("Only some NVIDIA GPUs have ECC stored off; nothing will be reset."));
            }

            // Normal mode is compliant once every switchable GPU is stored off. Active shows only
            // the running mode, which follows the stored one after a restart.
            return ValueTask.FromResult(devices.All(device => !device.Stored)
                ? TweakDetection.AlreadyCompliant(
                    $"{state}; the active mode follows the last restart "
                    + $"(active now: {(devices.Any(device => device.Active) ? "on" : "off")}).",
                    fingerprint)
                : TweakDetection.Applicable(
                    $"{state}. Turning this on stores ECC off. "
                    + "NVIDIA stores the ECC setting on the GPU; the active ECC mode changes after a Windows restart.",
                    fingerprint));
        }
        catch (Exception error) when (IsFailure(error))
        {
            // Only exceptions accepted by IsFailure become a Blocked result; others propagate.
            return ValueTask.FromResult(TweakDetection.Blocked(
                $"The NVIDIA ECC state could not be read ({error.GetType().Name})."));
        }
    }

    /// <summary>
    /// Repeats detection's checks against fresh state, so the saved originals describe exactly the
    /// state that detection reported.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        _prepared = null;
        _applied = null;
        cancellationToken.ThrowIfCancellationRequested();
        // The transaction id becomes Saved.Origin, which ApplyAsync, VerifyAsync and ReadSaved
        // compare.
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException("The NVIDIA ECC backup needs a real transaction identity.");
        }

        if (!context.System.IsElevated)
        {
            throw new InvalidOperationException("Administrator rights are required.");
        }

        var qualificationReason = _qualificationPendingReason();
        if (qualificationReason is not null)
        {
            throw new InvalidOperationException(qualificationReason);
        }

        var current = Switchable()
            ?? throw new InvalidOperationException("NVAPI is unavailable; nothing was saved or changed.");
        // The fingerprint covers stored values, factory defaults and the machine context, so any
        // change to these between detection and capture lands here.
        if (detection.Applicability != Applicability.Applicable
            || current.Count == 0
            || detection.StateFingerprint != Fingerprint(current)
            || (_reset && current.Any(device => device.Stored)))
        {
            throw new InvalidOperationException(
                "The NVIDIA ECC state changed after detection; nothing was saved or changed.");
        }

        var origin = context.TransactionId;
        var tweakId = Metadata.Id;
        var machineContext = _port.ReadContext();
        // Original is the stored value now and Target what ApplyAsync will write; in reset mode
        // every Original is false because the check above refuses any GPU stored on.
        Saved saved = new(
            origin,
            tweakId,
            machineContext,
            [
                .. current.Select(device => new SavedDevice(
                    device.Identity, device.Name, device.Stored, Target(device))),
            ]);
        _prepared = saved;
        // gpus lists identities joined by semicolons, in saved-device order.
        Dictionary<string, string> metadata = new(StringComparer.Ordinal)
        {
            ["scope"] = BackupScope,
            ["gpus"] = string.Join(";", saved.Devices.Select(device => device.Identity)),
        };
        // Reset backups also carry the transport receipt keys. ReadSaved requires the receipt
        // exactly when the instance is a reset, so neither mode accepts the other's backups.
        if (_reset)
        {
            foreach (var (key, value) in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                WindowsDefaultResetTransport.NvidiaEccFactoryDefault,
                $"NVIDIA ECC stored off outside MOLDS on {Names(current)}"))
            {
                metadata[key] = value;
            }
        }

        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = metadata,
        });
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Exchange reads and clears the prepared record in one step, so a second ApplyAsync for
        // the same capture is blocked.
        var saved = Interlocked.Exchange(ref _prepared, null);
        if (saved is null || saved.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "No saved NVIDIA ECC original belongs to this transaction; nothing was changed."));
        }

        if (!context.System.IsElevated)
        {
            return ValueTask.FromResult(OperationResult.Blocked("Administrator rights are required; nothing was changed."));
        }

        var qualificationReason = _qualificationPendingReason();
        if (qualificationReason is not null)
        {
            return ValueTask.FromResult(OperationResult.Blocked(qualificationReason));
        }

        var written = 0;
        try
        {
            // Fresh state is compared position by position with the saved devices, so the same
            // GPUs in another order also count as changed. Writing starts only if every stored
            // value still equals its saved original.
            var current = Switchable();
            if (current is null
                || current.Count != saved.Devices.Count
                || !current.Zip(saved.Devices).All(pair =>
                    pair.First.Identity == pair.Second.Identity
                    && pair.First.Stored == pair.Second.Original))
            {
                return ValueTask.FromResult(OperationResult.Blocked(
                    "The NVIDIA ECC state changed after the original was saved; nothing was changed."));
            }

            // GPUs already at their target are skipped; for example, with three GPUs of which two
            // are stored on, normal mode writes two and reports 2.
            foreach (var device in saved.Devices.Where(device => device.Original != device.Target))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var status = _port.SetStored(device.Identity, device.Target);
                // Counts SetStored calls that returned; the catch uses this to choose between
                // Blocked and Fail.
                written++;
                if (status != 0)
                {
                    _applied = saved;
                    return ValueTask.FromResult(OperationResult.Fail(
                        $"NVAPI refused the ECC setting on {device.Name} (status {status}); recovery is required."));
                }
            }

            _applied = saved;
            // Success also needs readback: every saved device, including skipped ones, must now
            // read its target.
            return ValueTask.FromResult(ReadsBack(saved)
                ? OperationResult.Ok(_reset
                    ? $"The factory-default ECC setting was stored on {written} GPU(s); it is active after a Windows restart."
                    : $"ECC off was stored and read back on {written} GPU(s); restart Windows to finish.")
                : OperationResult.Fail("A stored NVIDIA ECC setting does not read back as written; recovery is required."));
        }
        catch (Exception error) when (IsFailure(error) || error is OperationCanceledException)
        {
            // With no returned write the result is Blocked, otherwise Fail. A cancellation between
            // writes arrives here as OperationCanceledException.
            _applied = saved;
            return ValueTask.FromResult(written == 0
                ? OperationResult.Blocked(
                    $"The NVIDIA ECC setting could not be changed ({error.GetType().Name}); nothing was changed.")
                : OperationResult.Fail(
                    $"An NVIDIA ECC setting could not be changed ({error.GetType().Name}); recovery is required."));
        }
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Verify checks only the record ApplyAsync left for this transaction; it does not rerun
        // detection.
        var saved = _applied;
        if (saved is null || saved.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Fail("No applied NVIDIA ECC change belongs to this transaction."));
        }

        try
        {
            return ValueTask.FromResult(ReadsBack(saved)
                ? OperationResult.Ok("Every stored NVIDIA ECC setting reads back as written; it is active after a Windows restart.")
                : OperationResult.Fail("A stored NVIDIA ECC setting does not read back as written."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"NVIDIA ECC readback failed ({error.GetType().Name})."));
        }
    }

    private bool ReadsBack(Saved saved)
    {
        // Reads the full, unfiltered list. A null list reads as empty, so every device fails. A
        // duplicated identity makes SingleOrDefault throw InvalidOperationException, which the
        // callers treat as a failure.
        var current = _port.Read() ?? [];
        return saved.Devices.All(device =>
        {
            var read = current.SingleOrDefault(read => read.Identity == device.Identity);
            return read is not null && read.Stored == device.Target;
        });
    }

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        // Uses only the backup, never _prepared or _applied, so it does not depend on this
        // instance having captured or applied.
        ArgumentNullException.ThrowIfNull(backup);
        Saved saved;
        try
        {
            saved = ReadSaved(backup);
        }
        catch (InvalidDataException error)
        {
            return ValueTask.FromResult(OperationResult.Blocked(error.Message));
        }

        // Context is the port's machine description saved with the backup; any difference blocks
        // the whole restore before any device is read.
        if (_port.ReadContext() != saved.Context)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The machine changed; nothing was restored."));
        }

        var restored = 0;
        var changedOutside = 0;
        var failed = 0;
        IReadOnlyList<NvidiaEccDevice> current;
        try
        {
            current = _port.Read() ?? [];
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"The NVIDIA ECC state could not be read ({error.GetType().Name}); nothing was restored."));
        }

        // Each GPU ends as already original (not counted), changed outside, restored or failed.
        // Exceptions are caught per device, so one bad GPU does not stop the rest.
        foreach (var device in saved.Devices)
        {
            try
            {
                var read = current.SingleOrDefault(read => read.Identity == device.Identity);
                if (read is null)
                {
                    failed++;
                    continue;
                }

                if (read.Stored == device.Original)
                {
                    continue;
                }

                // With boolean values, a reading that is neither original nor target can only
                // occur when original equals target, that is, on a GPU ApplyAsync did not write
                // that has since changed.
                if (read.Stored != device.Target)
                {
                    changedOutside++;
                    continue;
                }

                if (_port.SetStored(device.Identity, device.Original) != 0)
                {
                    failed++;
                    continue;
                }

                // Rereads after each write, so a GPU counts as restored only when its new stored
                // value is seen.
                IReadOnlyList<NvidiaEccDevice> afterRead = _port.Read() ?? [];
                var afterWrite = afterRead.SingleOrDefault(after => after.Identity == device.Identity);
                if (afterWrite is not null && afterWrite.Stored == device.Original)
                {
                    restored++;
                }
                else
                {
                    failed++;
                }
            }
            catch (Exception error) when (IsFailure(error))
            {
                failed++;
            }
        }

        // For example, 2 restored and 1 changed outside gives Fail, 0 restored and 1 changed
        // outside gives Blocked, and every GPU already at its original gives Ok with 0 restored.
        return ValueTask.FromResult(failed > 0
            ? OperationResult.Fail($"{failed} NVIDIA GPU ECC setting(s) could not be restored; review them in History.")
            : changedOutside > 0 && restored == 0
                ? OperationResult.Blocked("The NVIDIA ECC setting was changed outside MOLDS and was kept as it is.")
                : changedOutside > 0
                    ? OperationResult.Fail($"{restored} NVIDIA ECC setting(s) were restored; {changedOutside} changed outside MOLDS were kept.")
                    : OperationResult.Ok($"{restored} NVIDIA ECC setting(s) returned to the exact saved original; restart Windows to finish."));
    }

    internal Saved ReadSaved(BackupArtifact backup)
    {
        // The envelope is checked before the payload: tweak id (ignoring case), schema 1, this
        // mode's scope, and a receipt exactly when resetting. Every mismatch becomes
        // InvalidDataException, which RollbackAsync reports as Blocked.
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase)
            || backup.SchemaVersion != 1
            || !backup.Metadata.TryGetValue("scope", out var scope)
            || scope != BackupScope
            || WindowsDefaultTransportResetDefinitions.IsReceipt(
                    backup, WindowsDefaultResetTransport.NvidiaEccFactoryDefault)
                != _reset)
        {
            throw new InvalidDataException("The saved NVIDIA ECC original has another identity or schema; nothing was restored.");
        }

        Saved? saved;
        try
        {
            // A JSON parse error is rethrown as InvalidDataException so RollbackAsync's single
            // catch handles it.
            saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson);
        }
        catch (JsonException)
        {
            throw new InvalidDataException("The saved NVIDIA ECC original is malformed; nothing was restored.");
        }

        // Capture's rules are enforced again. Normal backups may only target off, and reset
        // backups may only have off originals. Empty, oversized or duplicate device lists are
        // rejected as in Switchable.
        if (saved is null
            || saved.Origin == Guid.Empty
            || !string.Equals(saved.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(saved.Context)
            || saved.Devices is null
            || saved.Devices.Count > MaximumDevices
            || saved.Devices.Count == 0
            || saved.Devices.Any(device => device is null
                || string.IsNullOrWhiteSpace(device.Identity)
                || device.Name is null)
            || saved.Devices.Select(device => device.Identity).Distinct(StringComparer.Ordinal).Count()
                != saved.Devices.Count
            || (!_reset && saved.Devices.Any(device => device.Target))
            || (_reset && saved.Devices.Any(device => device.Original)))
        {
            throw new InvalidDataException("The saved NVIDIA ECC original is incomplete; nothing was restored.");
        }

        return saved;
    }

    /// <summary>
    /// Hex SHA-256 of a JSON image of the tweak id, mode, machine context and each device's
    /// identity, support, options, stored value and factory default, in list order. Name and Active
    /// are left out, so a restart that changes only the active mode keeps the fingerprint.
    /// </summary>
    private string Fingerprint(IReadOnlyList<NvidiaEccDevice> devices)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            Metadata.Id,
            Reset = _reset,
            Context = _port.ReadContext(),
            Devices = devices.Select(device => new
            {
                device.Identity,
                device.Supported,
                device.ConfigurationOptions,
                device.Stored,
                device.FactoryDefault,
            }).ToArray(),
        }))));

    /// <summary>
    /// Original is the stored ECC value at capture and Target the value ApplyAsync writes; both go
    /// into the backup payload.
    /// </summary>
    internal sealed record SavedDevice(string Identity, string Name, bool Original, bool Target);

    /// <summary>
    /// Origin is the capturing transaction id and Context the port's machine context at capture;
    /// ReadSaved requires both to be set.
    /// </summary>
    internal sealed record Saved(
        Guid Origin,
        string TweakId,
        string Context,
        IReadOnlyList<SavedDevice> Devices);

    /// <summary>
    /// Exceptions counted as read or write failures and turned into results by the callers;
    /// anything else propagates.
    /// </summary>
    private static bool IsFailure(Exception error)
        => error is IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException or ArgumentException or FormatException
            or System.Runtime.InteropServices.ExternalException or DllNotFoundException
            or EntryPointNotFoundException or BadImageFormatException;
}
