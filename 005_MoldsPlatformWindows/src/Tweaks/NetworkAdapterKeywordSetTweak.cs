/*
 * Reads the driver-declared keyword parameters of network adapters, picks a target value for each
 * keyword in one declared definition, and writes those values under each adapter's class key,
 * restarting every changed adapter once. DetectAsync selects and fingerprints the adapters.
 * CaptureBackupAsync repeats the selection, checks it against that fingerprint, and serializes the
 * prior values into a backup. ApplyAsync takes that saved state exactly once, rechecks the
 * adapters, writes and restarts. VerifyAsync reads back only what was written. RollbackAsync
 * validates the backup and restores only values that still hold what was written; in reset mode
 * the written target is an absent value instead of the chosen one.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Network;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Registry;
namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// Per-transaction state lives in _prepared, _applied and _written, so capture, apply, verify and
/// rollback for one transaction must run in that order on the same instance.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NetworkAdapterKeywordSetTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Upper bound on adapters, enforced both when reading live adapters in Select and when
    /// validating a saved backup in ReadSaved.
    /// </summary>
    private const int MaximumAdapters = 64;
    /// <summary>
    /// Snapshot of a value that does not exist; reset mode writes it as the target, which the
    /// messages describe as returning the driver default.
    /// </summary>
    private static readonly RegistryValueSnapshot Absent = new(false, null, null);
    private readonly NetworkAdapterKeywordSetDefinition _definition;
    private readonly INetworkAdapterKeywordSetIo _io;
    /// <summary>
    /// Receives rollbacks whose backup has no scope or a scope from another mode; without it those
    /// backups fall through to ReadSaved and are rejected.
    /// </summary>
    private readonly ITweak? _legacy;
    private readonly bool _reset;
    /// <summary>
    /// Set by CaptureBackupAsync and taken exactly once by ApplyAsync through Interlocked.Exchange.
    /// </summary>
    private Saved? _prepared;
    /// <summary>
    /// Set only after ApplyAsync finishes without error; VerifyAsync refuses to run unless its
    /// origin is the current transaction.
    /// </summary>
    private Saved? _applied;
    /// <summary>
    /// Every (class index, keyword) pair written by the current apply; cleared at capture, read by
    /// VerifyAsync and used to tell a clean block from a partial failure.
    /// </summary>
    private readonly List<(string ClassIndex, string Keyword)> _written = [];

    internal NetworkAdapterKeywordSetTweak(
        NetworkAdapterKeywordSetDefinition definition,
        INetworkAdapterKeywordSetIo? io = null, ITweak? legacy = null, bool resetToDriverDefault = false)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // Reference equality rejects a copied definition that merely shares a declared Id.
        if (!ReferenceEquals(NetworkAdapterKeywordSetDefinitions.Find(definition.Id), definition))
        {
            throw new ArgumentException("Only a declared adapter keyword set can be composed.", nameof(definition));
        }
        // Without an injected implementation, the native Registry and device access is used.
        _io = io ?? NativeNetworkAdapterKeywordIo.Instance;
        _legacy = legacy;
        _reset = resetToDriverDefault;
        // A definition at level 'S' becomes a Core decision and every other level becomes
        // Advanced.
        Metadata = new TweakMetadata
        {
            Id = definition.Id,
            Name = definition.Name,
            Description = definition.Description,
            Classification = TweakClassification.HardwareSpecific,
            Decision = definition.Level == 'S' ? ProductDecision.Core : ProductDecision.Advanced,
            Reversibility = Molds.Core.Domain.Reversibility.Simple,
            RequiresRestart = false,
            Evidence = [.. definition.Evidence, "Only present physical adapters whose driver declares a keyword under Ndi\\params are selected, and only declared keywords are written.", "Each changed adapter restarts once through the class installer (DIF_PROPERTYCHANGE); inside a multi-action operation it restarts once when the operation ends. Restore returns only keywords that still hold what MOLDS wrote."]
        };
    }

    /// <summary>
    /// One adapting (non-reset) instance per declared definition, with native IO and no legacy
    /// rollback handler.
    /// </summary>
    internal static IReadOnlyList<ITweak> CreateAll() =>
        [.. NetworkAdapterKeywordSetDefinitions.All.Select(definition => (ITweak)new NetworkAdapterKeywordSetTweak(definition))];

    public TweakMetadata Metadata { get; }
    internal NetworkAdapterKeywordSetDefinition Definition => _definition;
    // Whether this instance resets to the driver defaults or adapts to the machine.
    internal bool IsDriverDefaultReset => _reset;
    /// <summary>
    /// The scope differs by mode, so a backup taken in one mode is routed to the legacy handler or
    /// rejected by the other mode.
    /// </summary>
    private string BackupScope => _reset ? "network-adapter-keyword-set-reset-v1" : "network-adapter-keyword-set-v1";
    /// <summary>
    /// Order follows the definition's entries; the comma-joined list is stored in backup metadata
    /// and compared exactly, so reordering entries invalidates earlier backups.
    /// </summary>
    private IReadOnlyList<string> Keywords => [.._definition.Entries.Select(entry => entry.Keyword)];

    /// <summary>
    /// Runs a fresh selection on each call, giving one Registry target per adapter keyword that
    /// resolved to a value.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        [.. Select().SelectMany(adapter => adapter.Keywords.Select(keyword => MutationTarget.RegistryValue(
            "HKLM", $@"SYSTEM\CurrentControlSet\Control\Class\{{4d36e972-e325-11ce-bfc1-08002be10318}}\{adapter.ClassIndex}", keyword.Parameter.Keyword)))];

    /// <summary>
    /// Returns the text to write for one entry on one adapter, or null when the driver's
    /// declaration does not support the entry, which skips that keyword.
    /// </summary>
    internal static string? Resolve(NetworkAdapterKeywordEntry entry, NetworkAdapterParameter parameter)
    {
        switch (entry.Target)
        {
            // The value must appear in the driver's allowed list by case-sensitive comparison, and
            // so must every required enum value; with allowed {"0","1"}, entry value "1" resolves
            // to "1", while allowed {"0"} gives null.
            case NetworkAdapterKeywordTarget.DeclaredValue:
                string? value = entry.Value;
                return value is not null && parameter.AllowedValues.Contains(value, StringComparer.Ordinal)
                       && entry.RequiredEnumValues.All(required => parameter.AllowedValues.Contains(required, StringComparer.Ordinal))
                    ? value : null;
            // An empty allowed list gives null. Otherwise every allowed value must parse as an
            // unsigned integer with no sign or spaces: {"0","1","2"} gives "0", {"1","2"} gives
            // null and {"0","off"} gives null. The driver's own text is returned.
            case NetworkAdapterKeywordTarget.LowestDeclaredValue:
                if (parameter.AllowedValues.Count == 0) return null;
                (string Text, bool Numeric, long Number)[] numbers = [.. parameter.AllowedValues.Select(text => (Text: text, Numeric: long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long number), Number: number))];
                // Only a declared value of zero is selected, never just the smallest nonzero one.
                return numbers.All(item => item.Numeric) && numbers.MinBy(item => item.Number) is { Number: 0 } lowest ? lowest.Text : null;
            case NetworkAdapterKeywordTarget.DeclaredMaximum:
                // Only int, long, word and dword parameter types, in any case, qualify for the
                // maximum.
                string? kind = parameter.Type;
                if (kind is null || (!kind.Equals("int", StringComparison.OrdinalIgnoreCase)
                    && !kind.Equals("long", StringComparison.OrdinalIgnoreCase)
                    && !kind.Equals("word", StringComparison.OrdinalIgnoreCase)
                    && !kind.Equals("dword", StringComparison.OrdinalIgnoreCase)))
                    return null;
                string? numberBase = parameter.Base;
                // A missing or empty base counts as decimal; any base other than "10" is refused.
                if (numberBase is { Length: > 0 } && numberBase != "10") return null;
                string? driverMaximum = parameter.Maximum;
                // The maximum must parse unsigned; an optional minimum may carry a sign but must
                // parse and not exceed the maximum. Minimum "-5" with maximum "100" gives "100",
                // maximum "-1" gives null, and minimum "200" with maximum "100" gives null.
                // Reformatting turns "0100" into "100".
                if (driverMaximum is null || !long.TryParse(driverMaximum, NumberStyles.None, CultureInfo.InvariantCulture, out long driverMaximumValue)
                    || (parameter.Minimum is not null && (!long.TryParse(parameter.Minimum, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long driverMinimumValue) || driverMinimumValue > driverMaximumValue)))
                    return null;
                // The driver publishes its own boundaries, so the maximum the driver declares is the value written.
                return driverMaximumValue.ToString(CultureInfo.InvariantCulture);
            default:
                return null;
        }
    }

    /// <summary>
    /// Reads all adapters for the declared keywords, then resolves entries in definition order,
    /// adapter by adapter. That order matters because SameAdapters compares capture and apply
    /// positionally.
    /// </summary>
    private IReadOnlyList<Resolved> Select()
    {
        IReadOnlyList<NetworkAdapterParameterSet> adapters = _io.Read(Keywords);
        // Exceeding the bound throws InvalidDataException, which IsFailure treats as a read
        // failure.
        if (adapters.Count > MaximumAdapters) throw new InvalidDataException("The network adapter selection exceeds its bound.");
        var result = new List<Resolved>();
        foreach (NetworkAdapterParameterSet adapter in adapters)
        {
            var keywords = new List<(NetworkAdapterParameter Parameter, string Desired)>();
            foreach (NetworkAdapterKeywordEntry entry in _definition.Entries)
            {
                // Keyword match ignores case; two parameters matching one keyword make
                // SingleOrDefault throw InvalidOperationException, which callers handle as a
                // failure.
                NetworkAdapterParameter? parameter = adapter.Parameters.SingleOrDefault(value => string.Equals(value.Keyword, entry.Keyword, StringComparison.OrdinalIgnoreCase));
                if (parameter is not null && Resolve(entry, parameter) is { } desired) keywords.Add((parameter, desired));
            }
            // Adapters on which no entry resolves are dropped, so an empty result means no adapter
            // supports the set.
            if (keywords.Count > 0) result.Add(new Resolved(adapter.ClassIndex, adapter.InstanceId, adapter.Description, keywords));
        }
        return result;
    }

    /// <summary>
    /// Path and value name are fixed, so the snapshot varies only with the desired text; it is used
    /// both as the write target and for exact comparisons.
    /// </summary>
    private static RegistryValueSnapshot DesiredSnapshot(string desired) =>
        ExactRegistryRecipeTweak.DesiredSnapshot(new RecipeRegistryValue(RecipeRegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}", "Keyword", null, desired));

    private RegistryValueSnapshot Target(string desired) => _reset ? Absent : DesiredSnapshot(desired);

    // When resetting, only a value that still matches what MOLDS would write is cleared to the driver default.
    private bool NeedsChange(NetworkAdapterParameter parameter, string desired) => !_reset
        ? parameter.EffectiveValue != desired
        : parameter.Current.Existed && ExactRegistryRecipeTweak.Matches(parameter.Current, DesiredSnapshot(desired));

    /// <summary>
    /// Compares the effective value to the desired text by ordinal string equality.
    /// </summary>
    private static bool IsActive(NetworkAdapterParameter parameter, string desired) =>
        parameter.EffectiveValue == desired;

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            IReadOnlyList<Resolved> adapters = Select();
            // Unsupported hardware is reported before elevation is checked, so a non-administrator
            // still sees NotApplicable for missing support.
            if (adapters.Count == 0)
            {
                return ValueTask.FromResult(TweakDetection.NotApplicable("Not supported by current network adapter."));
            }
            if (!context.System.IsElevated)
            {
                return ValueTask.FromResult(TweakDetection.NotApplicable("Administrator rights are required to change network adapter settings."));
            }
            string names = string.Join(", ", adapters.Select(adapter => adapter.Description).Distinct(StringComparer.Ordinal));
            string keywords = string.Join(", ", adapters.SelectMany(adapter => adapter.Keywords.Select(keyword => keyword.Parameter.Keyword)).Distinct(StringComparer.OrdinalIgnoreCase));
            // Capture recomputes this fingerprint and refuses to continue unless it is identical.
            string fingerprint = Fingerprint(adapters);
            (NetworkAdapterParameter Parameter, string Desired)[] all = [.. adapters.SelectMany(adapter => adapter.Keywords)];
            // Reset requires every resolved keyword to be active; if so, each still holding
            // exactly what would be written counts for reset. With three active keywords, one such
            // match gives Applicable and none gives AlreadyCompliant.
            if (_reset)
            {
                int needsReset = all.Count(pair => NeedsChange(pair.Parameter, pair.Desired));
                return ValueTask.FromResult(!all.All(pair => IsActive(pair.Parameter, pair.Desired))
                    ? TweakDetection.Blocked("These adapter settings are not all active, so there is nothing to reset.")
                    : needsReset == 0
                    ? TweakDetection.AlreadyCompliant($"The driver defaults are in place on {names}.", fingerprint)
                    : TweakDetection.Applicable($"Set outside MOLDS on {names}. Turning it off saves the current values and resets the driver defaults. The network adapter restarts briefly (a few seconds) to apply this change; downloads, calls and online games disconnect during the restart.", fingerprint));
            }
            (NetworkAdapterParameter Parameter, string Desired)[] changes = [.. all.Where(pair => NeedsChange(pair.Parameter, pair.Desired))];
            // Counts keyword pairs, not adapters, so two adapters each needing one keyword report
            // 2.
            int needsChange = changes.Length;
            string proposed = string.Join(", ", changes.Select(pair => pair.Parameter.Keyword).Distinct(StringComparer.OrdinalIgnoreCase));
            return ValueTask.FromResult(needsChange == 0
                ? TweakDetection.AlreadyCompliant($"The requested values ({keywords}) are already set on {names}; runtime behavior is not measured.", fingerprint)
                : TweakDetection.Applicable($"{needsChange} adapter setting(s) can be changed ({proposed}) on {names}. The network adapter restarts briefly (a few seconds) to apply this change; downloads, calls and online games disconnect during the restart.", fingerprint));
        }
        catch (Exception error) when (IsFailure(error))
        {
            // Only the exception types listed in IsFailure become Blocked; any other exception
            // propagates to the caller.
            return ValueTask.FromResult(TweakDetection.Blocked($"The network adapter settings could not be read ({error.GetType().Name})."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // State is cleared first, so a capture that throws leaves nothing for ApplyAsync to use.
        _prepared = null;
        _applied = null;
        _written.Clear();
        // An empty transaction id could not be matched by ApplyAsync or pass ReadSaved, which
        // rejects an empty origin.
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException("The adapter backup needs a real transaction identity.");
        }
        if (!context.System.IsElevated)
        {
            throw new InvalidOperationException("Administrator rights are required.");
        }
        IReadOnlyList<Resolved> adapters = Select();
        // Any change in Registry context, adapter identity, desired values or current snapshots
        // since detection alters the fingerprint and stops the capture.
        if (detection.Applicability != Applicability.Applicable || detection.StateFingerprint != Fingerprint(adapters))
        {
            throw new InvalidOperationException("The network adapters changed after detection; nothing was saved or changed.");
        }
        // Each keyword keeps its current snapshot, the exact value rollback writes back, together
        // with the desired text used to recognize what was written.
        var saved = new Saved(context.TransactionId, Metadata.Id, _io.ReadContext(), [.. adapters.Select(adapter => new SavedAdapter(adapter.ClassIndex, adapter.InstanceId, adapter.Description, [.. adapter.Keywords.Select(pair => new SavedKeyword(pair.Parameter.Keyword, pair.Desired, pair.Parameter.DefaultValue, pair.Parameter.Current))]))]);
        _prepared = saved;
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["scope"] = BackupScope,
            ["keywords"] = string.Join(",", Keywords)
        };
        // ReadSaved requires this marker to be present exactly when the instance is in reset mode.
        if (_reset)
        {
            metadata["operation"] = "windows-default-reset";
        }
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = metadata
        });
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Exchange reads and clears in one step, so a second apply in the same transaction finds
        // nothing and is blocked.
        Saved? prepared = Interlocked.Exchange(ref _prepared, null);
        if (prepared is null || prepared.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked("No saved adapter original belongs to this transaction; nothing was changed."));
        }
        if (!context.System.IsElevated)
        {
            return ValueTask.FromResult(OperationResult.Blocked("Administrator rights are required; nothing was changed."));
        }
        int restarted = 0,deferred = 0;
        string registered;
        try
        {
            IReadOnlyList<Resolved> current = Select();
            // The adapters are re-read and compared with the saved state so that writes only touch
            // values whose original was captured.
            if (!SameAdapters(current, prepared)) return ValueTask.FromResult(OperationResult.Blocked("The network adapters changed after the original was saved; nothing was changed."));
            foreach (Resolved adapter in current)
            {
                bool changed = false;
                // Only pairs that need a change are written; in reset mode these are the values
                // still matching the snapshot that would be written.
                foreach ((NetworkAdapterParameter parameter, string desired) in adapter.Keywords.Where(pair => NeedsChange(pair.Parameter, pair.Desired)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The pair is recorded before the write, so a write that throws still counts
                    // as attempted and the result becomes Fail instead of Blocked.
                    _written.Add((adapter.ClassIndex, parameter.Keyword)); _io.Write(adapter.ClassIndex, parameter.Keyword, Target(desired));
                    changed = true;
                }
                // A true result from the batch counts as an immediate restart and false as one
                // deferred to the end of the operation.
                if (changed) { if (NetworkAdapterRestartBatch.RestartOrDefer(adapter.ClassIndex, RestartAction(adapter.ClassIndex))) restarted++; else deferred++; }
            }
        }
        catch (Exception error) when (IsFailure(error) || error is OperationCanceledException)
        {
            // With nothing recorded as written the failure is a clean block; once any write was
            // attempted, recovery is required.
            return ValueTask.FromResult(_written.Count == 0
                ? OperationResult.Blocked($"The adapter settings could not be changed ({error.GetType().Name}); nothing was changed.")
                : OperationResult.Fail($"An adapter setting could not be changed or the adapter could not be restarted ({error.GetType().Name}); recovery is required."));
        }
        _applied = prepared;
        // Two restarted and none deferred reads "each adapter was restarted once"; none restarted
        // and three deferred reads "restarts once when this operation ends"; one and two gives the
        // mixed count form.
        registered = deferred == 0 ? "and each adapter was restarted once" : restarted == 0 ? "and each adapter restarts once when this operation ends" : $"{restarted} adapter(s) restarted now and {deferred} once when this operation ends";
        return ValueTask.FromResult(OperationResult.Ok(_reset ? $"{_written.Count} adapter setting(s) were reset to the driver default on {restarted + deferred} adapter(s), {registered}." : $"{_written.Count} adapter setting(s) were written on {restarted + deferred} adapter(s), {registered}."));
    }

    /// <summary>
    /// The closure captures the class index so the restart can run immediately or later from the
    /// batch.
    /// </summary>
    private Action RestartAction(string classIndex) => () => _io.Restart(classIndex);

    /// <summary>
    /// Checks every recorded write against the exact target for its keyword, looked up by class
    /// index and upper-cased keyword; an empty write list passes. Duplicate class indexes make
    /// ToDictionary throw ArgumentException, which becomes a readback failure.
    /// </summary>
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        if (_applied is null || _applied.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Fail("No applied adapter change belongs to this transaction."));
        }
        try
        {
            var current = _io.Read(Keywords).ToDictionary(adapter => adapter.ClassIndex, StringComparer.Ordinal);
            var desired = _applied.Adapters.SelectMany(adapter => adapter.Keywords.Select(keyword => (adapter.ClassIndex, keyword.Keyword, keyword.Desired))).ToDictionary(item => (item.ClassIndex, item.Keyword.ToUpperInvariant()), item => item.Desired);
            return ValueTask.FromResult(_written.All(item =>
                current.TryGetValue(item.ClassIndex, out NetworkAdapterParameterSet? adapter)
                && adapter.Parameters.SingleOrDefault(value => string.Equals(value.Keyword, item.Keyword, StringComparison.OrdinalIgnoreCase)) is { } parameter
                && ExactRegistryRecipeTweak.Matches(parameter.Current, Target(desired[(item.ClassIndex, item.Keyword.ToUpperInvariant())])))
                ? OperationResult.Ok("Every changed adapter setting reads back as written; runtime behavior is not measured.")
                : OperationResult.Fail("A changed adapter setting does not read back as written."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail($"Adapter readback failed ({error.GetType().Name})."));
        }
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Backups without this mode's scope go to the legacy handler, called with
        // CancellationToken.None so it is not interrupted.
        if (_legacy is not null && (!backup.Metadata.TryGetValue("scope", out string? scope) || scope != BackupScope))
        {
            return await _legacy.RollbackAsync(context, backup, CancellationToken.None);
        }
        Saved saved;
        try { saved = ReadSaved(backup); }
        catch (InvalidDataException error) { return OperationResult.Blocked(error.Message); }
        // A backup from another machine or Registry view is refused before anything is read or
        // written.
        if (_io.ReadContext() != saved.Context)
        {
            return OperationResult.Blocked("The machine or Registry view changed; nothing was restored.");
        }
        Dictionary<string, NetworkAdapterParameterSet> current;
        try { current = _io.Read(Keywords).ToDictionary(adapter => adapter.ClassIndex, StringComparer.Ordinal); }
        catch (Exception error) when (IsFailure(error)) { return OperationResult.Blocked($"The network adapters could not be read ({error.GetType().Name}); nothing was restored."); }
        int restored = 0, kept = 0, failed = 0;
        foreach (SavedAdapter adapter in saved.Adapters)
        {
            // When the adapter is gone or its class index now holds another instance, all of its
            // keywords are counted as kept.
            if (!current.TryGetValue(adapter.ClassIndex, out NetworkAdapterParameterSet? present) || present.InstanceId != adapter.InstanceId)
            {
                kept += adapter.Keywords.Count;
                continue;
            }
            bool changed = false;
            foreach (SavedKeyword keyword in adapter.Keywords)
            {
                NetworkAdapterParameter? parameter = present.Parameters.SingleOrDefault(value => string.Equals(value.Keyword, keyword.Keyword, StringComparison.OrdinalIgnoreCase));
                if (parameter is null) { kept++; continue; }
                // A keyword already holding its saved value is skipped without counting as
                // restored or kept.
                if (ExactRegistryRecipeTweak.Matches(parameter.Current, keyword.Snapshot)) continue;
                // A value that is neither the saved one nor what was written was changed
                // elsewhere, so it is kept.
                if (!ExactRegistryRecipeTweak.Matches(parameter.Current, Target(keyword.Desired)))
                {
                    kept++;
                    continue;
                }
                // A failed write is counted and the loop continues, so the remaining keywords and
                // adapters are still restored.
                try { _io.Write(adapter.ClassIndex, keyword.Keyword, keyword.Snapshot); restored++; changed = true; }
                catch (Exception error) when (IsFailure(error)) { failed++; }
            }
            if (changed)
            {
                // Each adapter with at least one restored value is restarted or deferred once, and
                // a restart failure counts as a failure.
                try { NetworkAdapterRestartBatch.RestartOrDefer(adapter.ClassIndex, RestartAction(adapter.ClassIndex)); }
                catch (Exception error) when (IsFailure(error)) { failed++; }
            }
        }
        // Any failure gives Fail; kept values with no restores give Blocked; kept and restored
        // together give Fail. Two restored and none kept gives Ok, as does a backup whose values
        // were all already back in place.
        return failed > 0
            ? OperationResult.Fail($"{failed} adapter setting(s) or restart(s) could not be restored; review them in History.")
            : kept > 0 && restored == 0
            ? OperationResult.Blocked("The adapter settings were changed or removed outside MOLDS and were kept as they are.")
            : kept > 0
            ? OperationResult.Fail($"{restored} adapter setting(s) were restored; {kept} changed outside MOLDS were kept.")
            : OperationResult.Ok($"{restored} adapter setting(s) were restored to their saved values and each changed adapter restarted once.");
    }

    internal Saved ReadSaved(BackupArtifact backup)
    {
        // Tweak id, schema 1, scope, exact keyword list and the reset marker must all match this
        // instance before the payload is parsed.
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase) || backup.SchemaVersion != 1
            || !backup.Metadata.TryGetValue("scope", out string? scopeMetadata) || scopeMetadata != BackupScope
            || !backup.Metadata.TryGetValue("keywords", out string? keywords) || keywords != string.Join(",", Keywords)
            || _reset != (backup.Metadata.TryGetValue("operation", out string? operation) && operation == "windows-default-reset"))
        {
            throw new InvalidDataException("The saved adapter original has another identity, schema or keyword set; nothing was restored.");
        }
        Saved? saved;
        // Malformed JSON becomes InvalidDataException, which RollbackAsync reports as Blocked.
        try { saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson); }
        catch (JsonException) { throw new InvalidDataException("The saved adapter original is malformed; nothing was restored."); }
        HashSet<string> declared = Keywords.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The payload must have a nonempty origin and context, 1 to 64 adapters with distinct
        // four-ASCII-digit class indexes such as "0007", instance ids, and unique declared
        // keywords whose snapshot existence agrees with having both a kind and a value.
        if (saved is null || saved.Origin == Guid.Empty || !string.Equals(saved.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(saved.Context) || saved.Adapters is not { Count: > 0 and <= MaximumAdapters }
            || saved.Adapters.Select(adapter => adapter?.ClassIndex).Distinct(StringComparer.Ordinal).Count() != saved.Adapters.Count
            || saved.Adapters.Any(adapter => adapter is null || adapter.ClassIndex is not { Length: 4 } || !adapter.ClassIndex.All(char.IsAsciiDigit)
                    || string.IsNullOrWhiteSpace(adapter.InstanceId) || adapter.Keywords is not { Count: > 0 }
                    || adapter.Keywords.Select(k => k?.Keyword?.ToUpperInvariant()).Distinct(StringComparer.Ordinal).Count() != adapter.Keywords.Count
                    || adapter.Keywords.Any(k => k is null || k.Snapshot is null || string.IsNullOrWhiteSpace(k.Desired) || !declared.Contains(k.Keyword)
                        || k.Snapshot.Existed != (k.Snapshot.Kind.HasValue && k.Snapshot.Value is not null))))
        {
            throw new InvalidDataException("The saved adapter original is incomplete; nothing was restored.");
        }
        return saved;
    }

    /// <summary>
    /// Compares adapters and keywords positionally, so selection must yield the same order at
    /// capture and apply; class index, instance id and desired text use ordinal equality and
    /// snapshots must match exactly.
    /// </summary>
    private static bool SameAdapters(IReadOnlyList<Resolved> current, Saved saved) => current.Count == saved.Adapters.Count &&
        current.Zip(saved.Adapters).All(pair => pair.First.ClassIndex == pair.Second.ClassIndex && pair.First.InstanceId == pair.Second.InstanceId
            && pair.First.Keywords.Count == pair.Second.Keywords.Count && pair.First.Keywords.Zip(pair.Second.Keywords).All(k =>
                string.Equals(k.First.Parameter.Keyword, k.Second.Keyword, StringComparison.OrdinalIgnoreCase)
                && k.First.Desired == k.Second.Desired
                && ExactRegistryRecipeTweak.Matches(k.First.Parameter.Current, k.Second.Snapshot)));

    /// <summary>
    /// Uppercase hex SHA-256 of a JSON form of the definition id, IO context, adapter class indexes
    /// and instance ids, and each keyword's desired text and current snapshot; descriptions are
    /// excluded, so they do not affect it.
    /// </summary>
    private string Fingerprint(IReadOnlyList<Resolved> adapters) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        JsonSerializer.Serialize(new { Definition = _definition.Id, Context = _io.ReadContext(), Adapters = adapters.Select(adapter => new { adapter.ClassIndex, adapter.InstanceId, Keywords = adapter.Keywords.Select(k => new { Keyword = k.Parameter.Keyword, Desired = k.Desired, Snapshot = k.Parameter.Current }).ToArray() }).ToArray() }))));

    /// <summary>
    /// The saved records form the serialized backup payload checked by ReadSaved.
    /// </summary>
    internal sealed record SavedKeyword(string Keyword, string Desired, string? DefaultValue, RegistryValueSnapshot Snapshot);
    internal sealed record SavedAdapter(string ClassIndex, string InstanceId, string Description, IReadOnlyList<SavedKeyword> Keywords);
    internal sealed record Saved(Guid Origin, string TweakId, string Context, IReadOnlyList<SavedAdapter> Adapters);
    /// <summary>
    /// One selected adapter with the driver parameters that resolved, each paired with its desired
    /// text.
    /// </summary>
    private sealed record Resolved(string ClassIndex, string InstanceId, string Description, IReadOnlyList<(NetworkAdapterParameter Parameter, string Desired)> Keywords);

    /// <summary>
    /// Exception types handled as expected read, write or validation failures; any other type
    /// propagates from the callers' filters.
    /// </summary>
    private static bool IsFailure(Exception error) => error is IOException or UnauthorizedAccessException or SecurityException
        or InvalidDataException or InvalidOperationException or ArgumentException or Win32Exception;
}
