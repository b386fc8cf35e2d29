/*
 * Changes one driver keyword under each physical network adapter's Ndi\params, only on adapters
 * whose driver lists the target value as allowed. One mode writes that value; the reset mode
 * instead targets an absent value. The calls must run in order: DetectAsync produces a
 * fingerprint, CaptureBackupAsync checks it and stores the originals in _prepared, ApplyAsync
 * takes them once, writes, restarts or defers each adapter, and moves them to _applied, and
 * VerifyAsync reads back the adapters recorded in _changed. RollbackAsync works only from the
 * serialized backup and restores only adapters that still hold what was written.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Network;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>Ndi\params keywords present on physical network adapters. Reading never changes a machine.</summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NetworkAdapterKeywordTweak : ITweak, IMutationTargetSource {
    /// <summary>
    /// Must be the exact instance registered under its Id; the constructor rejects copies.
    /// </summary>
    private readonly NetworkAdapterKeywordDefinition _definition;
    private readonly INetworkAdapterKeywordIo _io;
    /// <summary>
    /// Receives rollbacks whose backup scope is not this tweak's own scope, when one was supplied.
    /// </summary>
    private readonly ITweak? _legacy;
    /// <summary>
    /// _prepared is set by CaptureBackupAsync and taken once by ApplyAsync; _applied is set only
    /// when ApplyAsync finishes without error, and VerifyAsync requires it.
    /// </summary>
    private Saved? _prepared, _applied;
    /// <summary>
    /// When true, the target state is an absent value, and NeedsChange, Desired, DetectAsync and
    /// BackupScope all switch behavior.
    /// </summary>
    private readonly bool _reset;

    // Backups written before the reset existed carry no operation marker; they remain
    // restorable by every build that knows the originals scope.
    internal const string ResetScope = "network-adapter-keyword-reset-v1";

    /// <summary>
    /// The network adapter device class key; it is used only to build the desired snapshot, while
    /// each write goes through _io by class index.
    /// </summary>
    private const string DriverBase = "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e972-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Appended to every Applicable detection in both modes.
    /// </summary>
    private const string RestartNote = "The network adapter restarts briefly (a few seconds) to apply this change; downloads, calls and online games disconnect during the restart.";

    /// <summary>
    /// The defaults give the native adapter I/O, no legacy rollback and the set-value mode.
    /// </summary>
    internal NetworkAdapterKeywordTweak(NetworkAdapterKeywordDefinition definition,
        INetworkAdapterKeywordIo? io = null, ITweak? legacy = null, bool resetToDriverDefault = false) {
        _reset = resetToDriverDefault;
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // Reference equality, so a definition with identical values that is not the registered
        // object still throws.
        if (!ReferenceEquals(NetworkAdapterKeywordDefinitions.Find(definition.Id), definition)) {
            throw new ArgumentException("Only a declared adapter keyword can be composed.", nameof(definition));
        }
        _io = io ?? NativeNetworkAdapterKeywordIo.Instance;
        _legacy = legacy;
        Metadata = new TweakMetadata {
            Id = definition.Id, Name = definition.Name, Description = definition.Description,
            Classification = TweakClassification.Experimental,
            Decision = definition.Level == 'S' ? ProductDecision.Core : ProductDecision.Advanced,
            Reversibility = Reversibility.Simple, RequiresRestart = false,
            Evidence = [
                .. definition.Evidence,
                "Only present physical adapters whose driver declares the keyword and the requested value under Ndi\\params are selected.",
                "The adapter restarts through the class installer (DIF_PROPERTYCHANGE) after the write; Restore returns only adapters that still hold what MOLDS wrote."]
        };
    }

    /// <summary>
    /// One set-value tweak per declared definition, with native I/O and no legacy handler.
    /// </summary>
    internal static IReadOnlyList<ITweak> CreateAll()
        => new List<ITweak>(NetworkAdapterKeywordDefinitions.All.Select(d => (ITweak)new NetworkAdapterKeywordTweak(d)));

    public TweakMetadata Metadata { get; }

    internal NetworkAdapterKeywordDefinition Definition => _definition;
    internal bool IsDriverDefaultReset => _reset;
    /// <summary>
    /// Reset backups use their own scope so that ReadSaved rejects them in a set-value tweak, and
    /// the reverse.
    /// </summary>
    private string BackupScope => _reset ? ResetScope : "network-adapter-keyword-v1";

    /// <summary>
    /// One HKLM value per selected adapter, named by the keyword under that adapter's class key.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)
        => [.. Select().Select(adapter => MutationTarget.RegistryValue("HKLM", adapter.ClassKeyPath, _definition.Keyword))];

    /// <summary>
    /// Filters with ordinal comparison, so an allowed value that differs only in case does not
    /// select the adapter; the filter is the same in reset mode.
    /// </summary>
    private IReadOnlyList<NetworkAdapterKeywordObservation> Select()
        => _io.Read(_definition.Keyword).Where(adapter => adapter.AllowedValues.Contains(_definition.DesiredValue, StringComparer.Ordinal)).ToArray();

    /// <summary>
    /// In set mode the snapshot comes from the recipe helper, so Verify and Rollback compare
    /// against exactly what Apply wrote.
    /// </summary>
    private RegistryValueSnapshot Desired => _reset
        ? new RegistryValueSnapshot(false, null, null)
        : ExactRegistryRecipeTweak.DesiredSnapshot(new RecipeRegistryValue(RecipeRegistryHive.LocalMachine, DriverBase, _definition.Keyword, null, _definition.DesiredValue));

    /// <summary>
    /// Reset changes only adapters that hold an explicit value; set mode changes any adapter whose
    /// effective value differs.
    /// </summary>
    private bool NeedsChange(NetworkAdapterKeywordObservation adapter)
        => _reset ? adapter.Current.Existed : adapter.EffectiveValue != _definition.DesiredValue;

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        try {
            var adapters = Select();
            // Unsupported hardware is reported before elevation, so a non-elevated user on such a
            // machine sees the hardware reason.
            if (adapters.Count == 0) return ValueTask.FromResult(TweakDetection.NotApplicable("Not supported by current network adapter."));
            if (!context.System.IsElevated) return ValueTask.FromResult(TweakDetection.NotApplicable("Administrator rights are required to change network adapter settings."));
            var names = string.Join(", ", adapters.Select(adapter => adapter.Description).Distinct(StringComparer.Ordinal));
            var fingerprint = Fingerprint(adapters);
            if (_reset) {
                // Reset is compliant when every adapter either has no explicit value or has a
                // driver default equal to the target. It is applicable only when every adapter is
                // actively at the target, and it is blocked otherwise.
                bool allActive = adapters.All(adapter => adapter.EffectiveValue == _definition.DesiredValue), allDriverDefault = adapters.All(adapter => !adapter.Current.Existed || adapter.DefaultValue == _definition.DesiredValue);
                return ValueTask.FromResult(allDriverDefault
                    ? TweakDetection.AlreadyCompliant($"The driver defaults are in place on {names}.", fingerprint)
                    : allActive ? TweakDetection.Applicable($"Set outside MOLDS on {names}. Turning it off saves the current values and resets the driver defaults. {RestartNote}", fingerprint)
                    : TweakDetection.Blocked("This adapter setting is not active, so there is nothing to reset."));
            }
            // For example, with 3 selected adapters of which 1 differs, the message reads "1 of 3
            // adapter(s) can be changed".
            int needs = adapters.Count(NeedsChange);
            // IsDefaultState is true only when every selected driver's default already equals the
            // target value.
            var allDefault = adapters.All(adapter => adapter.DefaultValue == _definition.DesiredValue);
            return ValueTask.FromResult(needs switch {
                > 0 => TweakDetection.Applicable($"{needs} of {adapters.Count} adapter(s) can be changed: {names}. {RestartNote}", fingerprint),
                _ => TweakDetection.AlreadyCompliant(
                        allDefault
                            ? $"{_definition.Keyword} is {_definition.DesiredValue} on {names}, the driver default; runtime behavior is not measured."
                            : $"{_definition.Keyword} is {_definition.DesiredValue} on {names}; runtime behavior is not measured.",
                        fingerprint) with { IsDefaultState = allDefault }
            });
        } catch (Exception error) when (IsFailure(error)) {
            // Only exception types accepted by IsFailure become a Blocked detection; any other
            // exception propagates.
            return ValueTask.FromResult(TweakDetection.Blocked($"The network adapter settings could not be read ({error.GetType().Name})."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) {
        // Clearing this state first means a failed capture never leaves an earlier transaction's
        // originals ready for ApplyAsync.
        _prepared = _applied = null;
        _changed.Clear();
        // Guid.Empty is refused because ApplyAsync, VerifyAsync and ReadSaved all key on Origin.
        if (context.TransactionId == Guid.Empty) throw new InvalidOperationException("The adapter backup needs a real transaction identity.");
        if (!context.System.IsElevated) throw new InvalidOperationException("Administrator rights are required.");
        var adapters = Select();
        // A fresh fingerprint must equal the detection's fingerprint, so any change in class
        // index, instance, stored value or registry context since detection aborts before anything
        // is saved.
        if (detection.Applicability != Applicability.Applicable || detection.StateFingerprint != Fingerprint(adapters))
            throw new InvalidOperationException("The network adapters changed after detection; nothing was saved or changed.");
        // Every selected adapter is saved, including ones that need no change, and the read
        // context is stored so that rollback can refuse a different machine or registry view.
        var saved = new Saved(context.TransactionId, Metadata.Id, _definition.Keyword, _io.ReadContext(),
            [.. adapters.Select(adapter => new SavedAdapter(adapter.ClassIndex, adapter.InstanceId, adapter.Description, adapter.DefaultValue, adapter.Current))]);
        _prepared = saved;
        return ValueTask.FromResult(new BackupArtifact {
            TweakId = Metadata.Id, SchemaVersion = 1, CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["scope"] = BackupScope, ["keyword"] = _definition.Keyword,
                ["operation"] = _reset ? "windows-default-reset" : null!}.Where(item => item.Value is not null).ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal)
        });
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) {
        // The exchange consumes the prepared originals, so a second Apply without a new capture is
        // blocked.
        var saved = Interlocked.Exchange(ref _prepared, null);
        if (saved is null || saved.Origin != context.TransactionId) return ValueTask.FromResult(OperationResult.Blocked("No saved adapter original belongs to this transaction; nothing was changed."));
        if (!context.System.IsElevated) return ValueTask.FromResult(OperationResult.Blocked("Administrator rights are required; nothing was changed."));
        int restarted = 0, deferred = 0;
        try {
            var adapters = Select();
            // Count, order, identity and stored value must all match the capture; otherwise
            // nothing is written.
            if (!SameAdapters(adapters, saved)) return ValueTask.FromResult(OperationResult.Blocked("The network adapters changed after the original was saved; nothing was changed."));
            foreach (var adapter in adapters.Where(NeedsChange)) {
                cancellationToken.ThrowIfCancellationRequested();
                // The index is recorded before the write, so a write that throws still turns the
                // outcome into Fail (recovery required) rather than Blocked.
                _changed.Add(adapter.ClassIndex);
                _io.Write(adapter.ClassIndex, _definition.Keyword, Desired);
                // RestartOrDefer returns true when the adapter restarted now; otherwise the
                // restart is counted as deferred to the end of the operation.
                if (NetworkAdapterRestartBatch.RestartOrDefer(adapter.ClassIndex, RestartAction(adapter.ClassIndex))) restarted++; else deferred++;
            }
        } catch (Exception error) when (IsFailure(error) || error is OperationCanceledException) {
            // Cancellation is handled like a failure here: before the first write it blocks, and
            // after one it fails.
            return ValueTask.FromResult(_changed.Count == 0
                ? OperationResult.Blocked($"The adapter setting could not be changed ({error.GetType().Name}); nothing was changed.")
                : OperationResult.Fail($"An adapter could not be changed or restarted ({error.GetType().Name}); recovery is required."));
        }
        // Reached only when every needed write and restart request returned without throwing.
        _applied = saved;
        // For example, with restarted 1 and deferred 2 the text is "1 restarted now and 2 once
        // when this operation ends".
        var timing = deferred == 0 ? "which were restarted" : restarted == 0 ? "which restart once when this operation ends" : $"{restarted} restarted now and {deferred} once when this operation ends";
        return ValueTask.FromResult(OperationResult.Ok(_reset
            ? $"{_definition.Keyword} was reset to the driver default on {restarted + deferred} adapter(s), {timing}."
            : $"{_definition.Keyword} was set to {_definition.DesiredValue} on {restarted + deferred} adapter(s), {timing}."));
    }

    /// <summary>
    /// The closure captures only the class index and defers the actual restart call to the batch.
    /// </summary>
    private Action RestartAction(string classIndex) => () => _io.Restart(classIndex);

    /// <summary>
    /// The class indexes that Apply attempted in the current transaction; CaptureBackupAsync clears
    /// them.
    /// </summary>
    private readonly List<string> _changed = [];

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) {
        var saved = _applied;
        if (saved is null || saved.Origin != context.TransactionId) return ValueTask.FromResult(OperationResult.Fail("No applied adapter change belongs to this transaction."));
        try {
            var current = Select().ToDictionary(adapter => adapter.ClassIndex, StringComparer.Ordinal);
            // If no adapter needed a change, _changed is empty and All returns true, so
            // verification succeeds. An adapter that has dropped out of the selection fails it.
            return ValueTask.FromResult(_changed.All(index => current.TryGetValue(index, out var adapter) && ExactRegistryRecipeTweak.Matches(adapter.Current, Desired))
                ? OperationResult.Ok("Every changed adapter reads back the requested setting; runtime behavior is not measured.")
                : OperationResult.Fail("A changed adapter does not read back the requested setting."));
        } catch (Exception error) when (IsFailure(error)) { return ValueTask.FromResult(OperationResult.Fail("Adapter readback failed (" + error.GetType().Name + ").")); }
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(backup);
        // When no legacy handler exists, a foreign scope falls through to ReadSaved, which throws,
        // so the result is Blocked.
        if (_legacy is not null && !(backup.Metadata.TryGetValue("scope", out var scope) && scope == BackupScope)) return await _legacy.RollbackAsync(context, backup, CancellationToken.None);
        Saved saved;
        try { saved = ReadSaved(backup); } catch (InvalidDataException error) { return OperationResult.Blocked(error.Message); }
        // A changed registry context blocks the whole restore before any adapter is read.
        if (_io.ReadContext() != saved.Context) return OperationResult.Blocked("The machine or Registry view changed; nothing was restored.");
        Dictionary<string, NetworkAdapterKeywordObservation> current;
        // Reads every adapter with the keyword without the allowed-value filter, so an adapter
        // whose driver list changed can still be restored.
        try { current = _io.Read(_definition.Keyword).ToDictionary(adapter => adapter.ClassIndex, StringComparer.Ordinal); }
        catch (Exception error) when (IsFailure(error)) { return OperationResult.Blocked("The network adapters could not be read (" + error.GetType().Name + "); nothing was restored."); }
        // An adapter that already holds its original is counted in none of these totals.
        int restored = 0, skippedForeign = 0, failed = 0;
        foreach (var adapter in saved.Adapters) {
            // A device that is gone or was replaced cannot hold anything (that must not block
            // restoring the adapters that are still present).
            if (!current.TryGetValue(adapter.ClassIndex, out var now) || now.InstanceId != adapter.InstanceId) { skippedForeign++; continue; }
            // Adapters that already hold the original are left alone.
            if (ExactRegistryRecipeTweak.Matches(now.Current, adapter.Snapshot)) continue;
            // Only put the value back when this tweak is demonstrably still the one holding it;
            // otherwise a change made outside MOLDS would be silently overwritten.
            if (!ExactRegistryRecipeTweak.Matches(now.Current, Desired)) { skippedForeign++; continue; }
            // The restart result is not counted; only a thrown failure marks the adapter as
            // failed.
            try { _io.Write(adapter.ClassIndex, _definition.Keyword, adapter.Snapshot); NetworkAdapterRestartBatch.RestartOrDefer(adapter.ClassIndex, RestartAction(adapter.ClassIndex)); restored++; }
            catch (Exception error) when (IsFailure(error)) { failed++; }
        }
        // Any failure wins. Skipped adapters with nothing restored give Blocked, a mix gives Fail,
        // and otherwise the result is Ok, including "0 adapter(s)" when all adapters already held
        // their originals.
        return failed > 0 ? OperationResult.Fail($"{failed} adapter(s) could not be restored; review them in History.")
            : skippedForeign > 0 && restored == 0 ? OperationResult.Blocked("The adapters were changed or removed outside MOLDS and were kept as they are.")
            : skippedForeign > 0 ? OperationResult.Fail($"{restored} adapter(s) were restored; {skippedForeign} changed outside MOLDS were kept.")
            : OperationResult.Ok($"{restored} adapter(s) were restored to their saved setting and restarted.");
    }

    /// <summary>
    /// Throws InvalidDataException for every rejection, which RollbackAsync turns into Blocked.
    /// </summary>
    internal Saved ReadSaved(BackupArtifact backup) {
        // The tweak id is compared case-insensitively, while scope and keyword must match exactly.
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase) || backup.SchemaVersion != 1 || !backup.Metadata.TryGetValue("scope", out var scope) || scope != BackupScope || !backup.Metadata.TryGetValue("keyword", out var keyword) || keyword != _definition.Keyword) throw new InvalidDataException("The saved adapter original has another identity, schema or keyword; nothing was restored.");
        Saved? saved;
        try { saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson); } catch (JsonException) { throw new InvalidDataException("The saved adapter original is malformed; nothing was restored."); }
        // Each class index must be exactly four ASCII digits, and each entry needs a snapshot and
        // a non-blank instance id. An empty adapter list is rejected.
        if (saved is null || saved.Origin == Guid.Empty || saved.Keyword != _definition.Keyword || saved.Adapters is null || saved.Adapters.Count == 0 || saved.Adapters.Any(adapter => adapter?.Snapshot is null || adapter.ClassIndex is not { Length: 4 } || !adapter.ClassIndex.All(char.IsAsciiDigit) || string.IsNullOrWhiteSpace(adapter.InstanceId))) throw new InvalidDataException("The saved adapter original is incomplete; nothing was restored.");
        return saved;
    }

    /// <summary>
    /// Zip pairs adapters by position, so the same adapters in a different order count as changed.
    /// </summary>
    private static bool SameAdapters(IReadOnlyList<NetworkAdapterKeywordObservation> current, Saved saved)
        => current.Count == saved.Adapters.Count && current.Zip(saved.Adapters).All(pair =>
            pair.First.ClassIndex == pair.Second.ClassIndex && pair.First.InstanceId == pair.Second.InstanceId
            // Cards restart right after reading, so their own flags can read differently with no
            // change by anyone else. The Registry value is the state that is read back, tweaked against and restored.
            && ExactRegistryRecipeTweak.Matches(pair.First.Current, pair.Second.Snapshot));

    /// <summary>
    /// Hex SHA-256 of the JSON of keyword, context and each adapter's index, instance and stored
    /// value. Descriptions, defaults and allowed values are not included, so changes to them do not
    /// alter the fingerprint.
    /// </summary>
    private string Fingerprint(IReadOnlyList<NetworkAdapterKeywordObservation> adapters) {
        var state = new { _definition.Keyword, Context = _io.ReadContext(),
            Adapters = adapters.Select(adapter => new { adapter.ClassIndex, adapter.InstanceId, adapter.Current }).ToArray() };
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state))));
    }

    /// <summary>
    /// Exception types outside this list propagate from every caller instead of becoming a Blocked
    /// or Fail result.
    /// </summary>
    private static bool IsFailure(Exception error)
        => error is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or InvalidDataException or InvalidOperationException or ArgumentException or Win32Exception;

    /// <summary>
    /// One adapter's identity, its driver default and its stored value at capture time.
    /// </summary>
    internal sealed record SavedAdapter(string ClassIndex, string InstanceId, string Description,
        string DefaultValue, RegistryValueSnapshot Snapshot);
    /// <summary>
    /// Origin ties the backup to the transaction that captured it, and Context is compared with the
    /// live read context on rollback.
    /// </summary>
    internal sealed record Saved(Guid Origin, string TweakId, string Keyword, string Context,
        IReadOnlyList<SavedAdapter> Adapters);
}
