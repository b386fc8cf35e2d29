/*
 * Turns one declared network component's binding off on every network adapter, or in reset mode
 * back on for physical adapters, as a tweak that is detected, backed up, applied, verified and
 * rolled back. DetectAsync reads the bindings and hashes them into a fingerprint, and
 * CaptureBackupAsync re-reads them and saves a snapshot only if that fingerprint still matches.
 * ApplyAsync takes that snapshot once, checks the bindings are unchanged, writes each binding that
 * needs it, and records the written instance ids for VerifyAsync. RollbackAsync checks the stored
 * artifact and the machine context, then puts back only bindings still in the state this control
 * writes. The per-transaction state lives on the instance, so these calls must run in that order
 * on the same object.
 */
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Network;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Tweaks;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NetworkAdapterBindingTweak : ITweak
{
    /// <summary>
    /// Scope stamped into backup metadata in normal mode; ReadSaved rejects a backup whose scope
    /// does not match the instance's mode, so a reset backup can never be restored by a normal
    /// instance or the reverse.
    /// </summary>
    private const string BackupSchemaScope = "network-adapter-binding-v1";
    private const string ResetBackupScope = "network-adapter-binding-reset-v1";
    private const string ResetOperation = "windows-default-reset";
    /// <summary>
    /// ReadSaved rejects any artifact whose schema version differs from this one.
    /// </summary>
    private const int BackupSchemaVersion = 1;

    private readonly NetworkAdapterBindingDefinition _definition;
    private readonly INetworkAdapterBindingIo _io;
    /// <summary>
    /// Receives rollback of any backup that lacks this instance's scope tag, when one was supplied.
    /// </summary>
    private readonly ITweak? _legacy;
    private readonly bool _reset;
    /// <summary>
    /// Returns null when the machine qualifies, otherwise a reason that blocks detection, backup
    /// and apply.
    /// </summary>
    private readonly Func<string?> _qualification;
    /// <summary>
    /// Instance ids written during the current apply; cleared by CaptureBackupAsync, and the only
    /// bindings VerifyAsync checks.
    /// </summary>
    private readonly List<string> _changed = [];
    /// <summary>
    /// Snapshot set by CaptureBackupAsync and taken by the first ApplyAsync only.
    /// </summary>
    private Saved? _prepared;
    /// <summary>
    /// Set by ApplyAsync even when a write fails, so VerifyAsync can still read back what was
    /// attempted.
    /// </summary>
    private Saved? _applied;
    public TweakMetadata Metadata { get; }
    internal NetworkAdapterBindingDefinition Definition => _definition;

    // In reset mode this control only re-enables a binding, and only when the adapter's
    // current value reads disabled; the Windows default is enabled.
    internal bool IsWindowsDefaultReset => _reset;
    private string BackupScope => _reset ? ResetBackupScope : BackupSchemaScope;
    /// <summary>
    /// The value written to a binding: false (off) in normal mode, true (on) in reset mode.
    /// </summary>
    private bool Target => _reset;
    /// <summary>
    /// Normal mode changes every enabled binding; reset mode changes only physical bindings that
    /// read disabled, so a disabled virtual adapter stays off.
    /// </summary>
    private bool NeedsChange(NetworkAdapterBindingObservation binding) => _reset ? binding.Physical && !binding.Enabled : binding.Enabled;
    /// <summary>
    /// Joins distinct adapter names with ordinal comparison; two bindings on the same adapter name
    /// appear once.
    /// </summary>
    private static string Names(IEnumerable<NetworkAdapterBindingObservation> bindings) =>
        string.Join(", ", bindings.Select(binding => binding.AdapterName).Distinct(StringComparer.Ordinal));

    internal NetworkAdapterBindingTweak(NetworkAdapterBindingDefinition definition, INetworkAdapterBindingIo? io = null, ITweak? legacy = null, TweakMetadata? catalogMetadata = null, bool resetToWindowsDefault = false, Func<string?>? qualification = null)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        if (!ReferenceEquals(NetworkAdapterBindingDefinitions.Find(definition.Id), definition))
        {
            // A forked definition would write a binding no preparation can describe, and its
            // machine qualification would run as though the declared row had run.
            throw new ArgumentException("Only a declared network binding can be composed.", nameof(definition));
        }

        _io = io ?? NativeNetworkAdapterBindingIo.Instance;
        _legacy = legacy;
        _reset = resetToWindowsDefault;
        _qualification = qualification ?? (static () => NativeFamilyQualifications.NetworkAdapterBinding);
        // The catalog row wins over the legacy control's metadata, and whichever is used must
        // carry the definition's id, compared ignoring case.
        TweakMetadata? row = catalogMetadata ?? legacy?.Metadata;
        if (row is not null && !string.Equals(row.Id, definition.Id, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The catalog row belongs to another control.", nameof(catalogMetadata));
        }

        // Fallback metadata used only when neither a catalog row nor a legacy control is supplied.
        TweakMetadata inherited = row ?? new()
        {
            Id = definition.Id, Name = "Disable " + definition.DisplayName,
            Description = "Turns off " + definition.DisplayName + " on the network adapters.",
            Classification = TweakClassification.SafeAndDocumented | TweakClassification.HardwareSpecific,
            Decision = ProductDecision.Core, Reversibility = Reversibility.Simple
        };

        // Whatever row was inherited, reversibility, restart and evidence are overridden to
        // describe this binding-based control.
        Metadata = inherited with
        {
            Reversibility = Reversibility.Simple, RequiresRestart = false,
            Evidence = [.. definition.Evidence, "Every adapter binding's state is saved first; Restore turns back on only the bindings MOLDS turned off that still read off, and keeps any later change made outside MOLDS."]
        };
    }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context); cancellationToken.ThrowIfCancellationRequested();
        // Qualification is checked before any binding is read.
        if (_qualification() is { } blocked) { return ValueTask.FromResult(TweakDetection.NotApplicable(blocked)); }
        try
        {
            IReadOnlyList<NetworkAdapterBindingObservation> bindings = _io.Read(_definition.ComponentId);
            // The empty check runs before the elevation check, so a machine without the component
            // reads NotApplicable even without admin rights.
            if (bindings.Count == 0) { return ValueTask.FromResult(TweakDetection.NotApplicable("No network adapter on this PC has this component.")); }
            if (!context.System.IsElevated) { return ValueTask.FromResult(TweakDetection.NotApplicable("Administrator rights are required to change network adapter bindings.")); }
            // Passed on in the detection so CaptureBackupAsync can refuse a backup if anything
            // moved in between.
            string fingerprint = Fingerprint(bindings);
            if (_reset)
            {
                // Reset mode: no physical binding gives Blocked, all physical bindings on gives
                // AlreadyCompliant, and only when every binding, virtual ones included, is off is
                // the reset Applicable; for example a physical binding off with a virtual one on
                // gives Blocked.
                NetworkAdapterBindingObservation[] physical = [.. bindings.Where(binding => binding.Physical)];
                if (physical.Length == 0)
                {
                    return ValueTask.FromResult(TweakDetection.Blocked("No physical network adapter has this component, so there is nothing to reset."));
                }

                if (physical.All(binding => binding.Enabled))
                {
                    return ValueTask.FromResult(TweakDetection.AlreadyCompliant($"The Windows default is in place: {_definition.DisplayName} is on for {Names(physical)}.", fingerprint));
                }

                return ValueTask.FromResult(bindings.All(binding => !binding.Enabled)
                    ? TweakDetection.Applicable($"Set outside MOLDS: {_definition.DisplayName} is off on every adapter. Turning it off saves the current bindings and turns it back on for {Names(physical)} (the Windows default); no restart.", fingerprint)
                    : TweakDetection.Blocked("This binding is not off on every adapter, so there is nothing to reset."));
            }

            // Normal mode is compliant only when no binding is enabled; any enabled binding makes
            // it Applicable.
            NetworkAdapterBindingObservation[] enabled = [.. bindings.Where(binding => binding.Enabled)];
            return ValueTask.FromResult(enabled.Length == 0
                ? TweakDetection.AlreadyCompliant($"{_definition.DisplayName} is off on every adapter ({Names(bindings)}).", fingerprint)
                : TweakDetection.Applicable($"{_definition.DisplayName} is on for {enabled.Length} of {bindings.Count} adapter(s): {Names(enabled)}. It is turned off at once; no restart.", fingerprint));
        }
        catch (Exception error) when (IsFailure(error))
        {
            // Only exception types listed in IsFailure become Blocked here; any other exception
            // propagates to the caller.
            return ValueTask.FromResult(TweakDetection.Blocked("The network adapter bindings could not be read (" + error.GetType().Name + ")."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Per-transaction state is cleared first, so if a check below throws, ApplyAsync finds no
        // earlier snapshot to use.
        _prepared = null; _applied = null; _changed.Clear(); cancellationToken.ThrowIfCancellationRequested();
        // Anchored here, before any original is persisted.
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException("The binding backup needs a real transaction identity.");
        }

        if (_qualification() is { } blocked)
        {
            throw new InvalidOperationException(blocked);
        }

        if (!context.System.IsElevated)
        {
            throw new InvalidOperationException("Administrator rights are required.");
        }

        IReadOnlyList<NetworkAdapterBindingObservation> originals = _io.Read(_definition.ComponentId);
        // The fingerprint covers component, machine context and each binding's id, physical flag
        // and enabled state in read order, so any change since detection throws before anything is
        // stored.
        if (detection.Applicability != Applicability.Applicable
            || detection.StateFingerprint != Fingerprint(originals)
            || originals.Count == 0)
        {
            throw new InvalidOperationException("The network adapter bindings changed after detection; nothing was saved or changed.");
        }

        // The machine context is kept in the snapshot so rollback can refuse to run on a different
        // machine context.
        Saved saved = new(context.TransactionId, Metadata.Id, _definition.ComponentId, _io.ReadContext(),
            [.. originals.Select(binding => new SavedBinding(binding.InstanceId, binding.AdapterName, binding.Description, binding.Physical, binding.Enabled))]);
        _prepared = saved;
        // ReadSaved later demands exactly these keys: two in normal mode, three with the operation
        // key in reset mode.
        Dictionary<string, string> metadata = new(StringComparer.Ordinal) { ["scope"] = BackupScope, ["component"] = _definition.ComponentId };
        if (_reset)
        {
            metadata["operation"] = ResetOperation;
        }

        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id, SchemaVersion = BackupSchemaVersion, CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved), Metadata = metadata
        });
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Exchange takes and clears the snapshot in one step, so a repeated apply for the same
        // backup is Blocked rather than writing twice.
        Saved? saved = Interlocked.Exchange(ref _prepared, null);
        if (saved is null || saved.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked("No saved binding original belongs to this transaction; nothing was changed."));
        }

        // Re-qualified immediately before the write.
        if (_qualification() is { } applyBlocked)
        {
            return ValueTask.FromResult(OperationResult.Blocked(applyBlocked));
        }

        if (!context.System.IsElevated)
        {
            return ValueTask.FromResult(OperationResult.Blocked("Administrator rights are required; nothing was changed."));
        }

        try
        {
            IReadOnlyList<NetworkAdapterBindingObservation> current = _io.Read(_definition.ComponentId);
            // The comparison is order-sensitive and also checks the physical flag, so a reordered
            // or reclassified adapter list blocks the apply.
            if (!SameBindings(current, saved))
            {
                return ValueTask.FromResult(OperationResult.Blocked("The network adapter bindings changed after the original was saved; nothing was changed."));
            }

            foreach (NetworkAdapterBindingObservation binding in current.Where(NeedsChange))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The id is recorded before the write, so a write that throws still counts as
                // possibly changed for verify and the failure decision below.
                _changed.Add(binding.InstanceId);
                _io.SetEnabled(binding.InstanceId, _definition.ComponentId, Target);
            }
        }
        catch (Exception error) when (IsFailure(error) || error is OperationCanceledException)
        {
            _applied = saved;
            // Blocked when nothing was attempted or a re-read shows the bindings still match the
            // snapshot; otherwise some write may have landed and the result is Fail.
            return ValueTask.FromResult(_changed.Count == 0 || StillOriginal(saved)
                ? OperationResult.Blocked("The binding could not be changed (" + error.GetType().Name + "); nothing was changed.")
                : OperationResult.Fail("An adapter binding could not be changed (" + error.GetType().Name + "); recovery is required."));
        }

        _applied = saved;
        // The reported count is the number of bindings written, which in reset mode covers only
        // the physical ones.
        return ValueTask.FromResult(OperationResult.Ok(_reset
            ? $"{_definition.DisplayName} was turned back on for {_changed.Count} physical adapter(s), the Windows default."
            : $"{_definition.DisplayName} was turned off on {_changed.Count} adapter(s)."));
    }

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        Saved? applied = _applied;
        if (applied is null || applied.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Fail("No applied binding change belongs to this transaction."));
        }

        try
        {
            // A duplicate instance id in the read makes ToDictionary throw ArgumentException,
            // which IsFailure turns into Fail.
            Dictionary<string, NetworkAdapterBindingObservation> current = _io.Read(_definition.ComponentId).ToDictionary(binding => binding.InstanceId, StringComparer.OrdinalIgnoreCase);
            // A changed id missing from the read fails verification; with no ids changed, All is
            // true and the result is Ok.
            return ValueTask.FromResult(_changed.All(instance => current.TryGetValue(instance, out NetworkAdapterBindingObservation? binding) && binding.Enabled == Target)
                ? OperationResult.Ok($"Every changed adapter reads {_definition.DisplayName} {(Target ? "on" : "off")}.")
                : OperationResult.Fail("A changed adapter binding does not read back as written."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail("Binding readback failed (" + error.GetType().Name + ")."));
        }
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Backups without this instance's scope go to the legacy control, not cancellable; with no
        // legacy control they fall through to ReadSaved and are Blocked.
        if (_legacy is not null && (!backup.Metadata.TryGetValue("scope", out string? scope) || scope != BackupScope))
        {
            return await _legacy.RollbackAsync(context, backup, CancellationToken.None);
        }

        Saved saved;
        try { saved = ReadSaved(backup); }
        catch (InvalidDataException error) { return OperationResult.Blocked(error.Message); }
        // Restores nothing unless the machine context matches the one saved at backup time.
        if (_io.ReadContext() != saved.Context)
        {
            return OperationResult.Blocked("The machine changed; nothing was restored.");
        }

        Dictionary<string, NetworkAdapterBindingObservation> current;
        try { current = _io.Read(_definition.ComponentId).ToDictionary(binding => binding.InstanceId, StringComparer.OrdinalIgnoreCase); }
        catch (Exception error) when (IsFailure(error)) { return OperationResult.Blocked("The network adapter bindings could not be read (" + error.GetType().Name + "); nothing was restored."); }

        int restored = 0;
        int kept = 0;
        int failed = 0;
        foreach (SavedBinding original in saved.Bindings)
        {
            // A saved binding whose adapter no longer exists counts as kept, not failed.
            if (!current.TryGetValue(original.InstanceId, out NetworkAdapterBindingObservation? binding))
            {
                kept++;
                continue;
            }

            // A binding already at its saved value needs nothing and is not counted.
            if (binding.Enabled == original.Enabled)
            {
                continue;
            }

            // Only a MOLDS-made change is put back: a binding that is not in the change this
            // control makes was changed again after the apply, and the later state is the
            // right one.
            if (binding.Enabled != Target)
            {
                kept++;
                continue;
            }

            try
            {
                // Writes the saved value, then re-reads just this binding; a missing binding gives
                // null and counts as failed, and two matches make SingleOrDefault throw
                // InvalidOperationException, also counted as failed.
                _io.SetEnabled(original.InstanceId, _definition.ComponentId, original.Enabled);
                bool? now = _io.Read(_definition.ComponentId).SingleOrDefault(candidate => string.Equals(candidate.InstanceId, original.InstanceId, StringComparison.OrdinalIgnoreCase))?.Enabled;
                if (now == original.Enabled) { restored++; } else { failed++; }
            }
            catch (Exception error) when (IsFailure(error))
            {
                failed++;
            }
        }

        // Any failure gives Fail; only kept bindings give Blocked; restored plus kept gives Fail;
        // otherwise Ok, which includes restoring zero when every binding already matched. For
        // example 2 restored and 1 kept gives Fail.
        return failed > 0
            ? OperationResult.Fail($"{failed} adapter binding(s) could not be restored; review them in History.")
            : kept > 0 && restored == 0
                ? OperationResult.Blocked("The adapter bindings were changed or removed outside MOLDS and were kept as they are.")
                : kept > 0
                    ? OperationResult.Fail($"{restored} adapter binding(s) were restored; {kept} changed outside MOLDS were kept.")
                    : OperationResult.Ok($"{restored} adapter binding(s) returned to their saved state.");
    }

    internal Saved ReadSaved(BackupArtifact backup)
    {
        // The operation key must be present exactly in reset mode, and the exact key count rules
        // out any extra metadata.
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase)
            || backup.SchemaVersion != BackupSchemaVersion
            || !backup.Metadata.TryGetValue("scope", out string? scope) || scope != BackupScope
            || !backup.Metadata.TryGetValue("component", out string? component) || component != _definition.ComponentId
            || backup.Metadata.TryGetValue("operation", out string? operation) != _reset
            || (_reset && operation != ResetOperation)
            || backup.Metadata.Count != (_reset ? 3 : 2))
        {
            throw new InvalidDataException("The saved binding original has another identity, schema or component; nothing was restored.");
        }

        Saved? saved;
        // A JSON error is turned into InvalidDataException so RollbackAsync reports it as Blocked.
        try { saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson); }
        catch (JsonException) { throw new InvalidDataException("The saved binding original is malformed; nothing was restored."); }
        // The payload must carry a non-empty transaction id and context, this control's id and
        // component, 1 to 64 bindings with well-formed instance ids and adapter names, and no
        // instance id twice ignoring case.
        if (saved is null || saved.Origin == Guid.Empty || !string.Equals(saved.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase)
            || saved.ComponentId != _definition.ComponentId || string.IsNullOrWhiteSpace(saved.Context) || saved.Bindings is null
            || saved.Bindings.Count is 0 or > 64 || saved.Bindings.Any(binding =>
                binding is null || !NetworkAdapterBindingDefinitions.IsInstanceId(binding.InstanceId, _definition.ComponentId)
                || string.IsNullOrWhiteSpace(binding.AdapterName))
            || saved.Bindings.Select(binding => binding.InstanceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != saved.Bindings.Count)
        {
            throw new InvalidDataException("The saved binding original is incomplete; nothing was restored.");
        }

        return saved;
    }

    private bool StillOriginal(Saved saved)
    {
        // A failed read counts as not original, so a failed apply is then reported as needing
        // recovery.
        try { return SameBindings(_io.Read(_definition.ComponentId), saved); }
        catch (Exception error) when (IsFailure(error)) { return false; }
    }

    /// <summary>
    /// Pairs current and saved bindings by position: the counts must match and each pair must agree
    /// on instance id (ignoring case), enabled and physical; adapter name and description are
    /// ignored.
    /// </summary>
    private static bool SameBindings(IReadOnlyList<NetworkAdapterBindingObservation> current, Saved saved) =>
        current.Count == saved.Bindings.Count && current.Zip(saved.Bindings).All(pair =>
            string.Equals(pair.First.InstanceId, pair.Second.InstanceId, StringComparison.OrdinalIgnoreCase)
            && pair.First.Enabled == pair.Second.Enabled && pair.First.Physical == pair.Second.Physical);

    private string Fingerprint(IReadOnlyList<NetworkAdapterBindingObservation> bindings)
    {
        // Hashing JSON of the component, context and per-binding state gives a fixed-length
        // uppercase hex SHA-256 string that changes whenever any of those values or their order
        // changes.
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            component = _definition.ComponentId,
            context = _io.ReadContext(),
            bindings = bindings.Select(binding => new { binding.InstanceId, binding.Physical, binding.Enabled }).ToArray()
        }));
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Exception types treated as expected I/O, permission, data or management failures; the
    /// callers turn them into results instead of letting them propagate.
    /// </summary>
    private static bool IsFailure(Exception error) =>
        error is IOException or UnauthorizedAccessException or SecurityException or InvalidDataException or InvalidOperationException
            or ArgumentException or ManagementException or COMException or Win32Exception;

    /// <summary>
    /// Serialized with System.Text.Json into the backup payload, so its property names make up the
    /// stored format.
    /// </summary>
    internal sealed record SavedBinding(string InstanceId, string AdapterName, string Description, bool Physical, bool Enabled);

    /// <summary>
    /// Origin is the transaction id that created the snapshot; ApplyAsync and VerifyAsync compare
    /// it with the current transaction.
    /// </summary>
    internal sealed record Saved(Guid Origin, string TweakId, string ComponentId, string Context, IReadOnlyList<SavedBinding> Bindings);
}
