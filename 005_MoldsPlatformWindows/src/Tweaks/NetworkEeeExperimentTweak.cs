/*
 * Changes one physical adapter's standardized *EEE registry property to a fixed on or off value
 * for a benchmark session, and can put it back. The work runs as a sequence of calls on one
 * instance. DetectAsync reads the state and returns a fingerprint. CaptureBackupAsync checks that
 * fingerprint again and stores the prepared backup, target and adapter in fields. ApplyAsync
 * writes only when those fields match the same transaction and session. VerifyAsync then takes
 * stable readings on the session adapter, and RollbackAsync restores the saved value. When the
 * context carries a resource-mutation scope, each phase also records intent, outcome or external
 * change through NetworkSnapshotResourceEvidence.
 */
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Molds.Core.Benchmarking;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Networking;
using BackupArtifact = Molds.Core.Domain.BackupArtifact;
using TweakDetection = Molds.Core.Domain.TweakDetection;
using TweakExecutionContext = Molds.Core.Domain.TweakExecutionContext;
using TweakMetadata = Molds.Core.Domain.TweakMetadata;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// One of two explicit pair actions (EEE enabled or disabled). It requires a trusted
/// benchmark session and changes only the standardized EEE property on the adapter
/// recorded in that session.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class NetworkEeeExperimentTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Selects the target registry value ("1" when true, "0" otherwise) and which of the two
    /// metadata ids this instance reports.
    /// </summary>
    private readonly bool _enabled;
    private readonly NetworkEeeStore _store;
    /// <summary>
    /// Key passed to every evidence call and to the bound mutation spec built in CreateEvidence.
    /// </summary>
    private const string ResourceId = "standard-eee-property";
    /// <summary>
    /// The prepared fields are cleared at the start of CaptureBackupAsync and assigned together at
    /// its end. MatchesPreparedExecution compares them with later calls. An owned rollback clears
    /// them again.
    /// </summary>
    private string? _preparedBackupIdentity;
    private string? _preparedFingerprint;
    private string? _preparedTarget;
    private Molds.Core.Domain.BackupArtifact? _preparedArtifact;
    private Guid _preparedTransactionId;
    /// <summary>
    /// Set once ApplyPreparedResourceAsync has passed evidence creation, and it makes any second
    /// ApplyAsync return Blocked. Only CaptureBackupAsync resets it.
    /// </summary>
    private bool _applyStarted;
    /// <summary>
    /// Set only after a stable write and, with evidence, an independently observed value.
    /// VerifyAsync requires it.
    /// </summary>
    private bool _applyCompleted;
    /// <summary>
    /// Set just before the registry write. While true, CaptureBackupAsync throws, and RollbackAsync
    /// may treat the current value as this instance's attempt. Only an owned rollback clears it.
    /// </summary>
    private bool _mutationAttemptStarted;
    private NetworkEeePropertyState? _preparedAdapter;
    /// <summary>
    /// Created by ApplyPreparedResourceAsync only when the context has a mutation scope. It stays
    /// null otherwise, and then no evidence calls are made during apply.
    /// </summary>
    private NetworkSnapshotResourceEvidence? _resourceEvidence;
    public NetworkEeeExperimentTweak(bool enabled)
        : this(enabled, new NetworkEeeStore())
    {
    }

    /// <summary>
    /// Allows a custom store. A null store throws immediately, so every later _store call has a
    /// target.
    /// </summary>
    internal NetworkEeeExperimentTweak(bool enabled, NetworkEeeStore store)
    {
        _enabled = enabled;
        _store = store ?? throw new ArgumentNullException(nameof(store));
        Metadata = CreateMetadata(enabled);
    }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// CreateEvidence refuses when this is false. So a context with a mutation scope but a store
    /// without injected transport makes both ApplyAsync and RollbackAsync return Blocked.
    /// </summary>
    public bool SupportsResourceMutationEvidence => _store.HasInjectedTransport;

    /// <summary>
    /// Only Id and Name depend on the variant; the remaining metadata is shared by both pair
    /// actions.
    /// </summary>
    internal static TweakMetadata CreateMetadata(bool enabled) => new()
    {
        Id = enabled ? "experiment.network-eee.eee-enabled" : "experiment.network-eee.eee-disabled",
        Name = enabled ? "Configure EEE enabled for benchmark" : "Configure EEE disabled for benchmark",
        Description = "Configures only the standardized *EEE property on the physical adapter recorded in a trusted benchmark session. Exact captured configuration is retained for comparison; interrupted-session restoration remains unqualified. Verification follows the adapter and route and requires three consecutive stable observations.",
        Classification = TweakClassification.Experimental | TweakClassification.HardwareSpecific,
        Decision = ProductDecision.Advanced,
        Reversibility = Reversibility.ComplexRecovery,
        RequiresRestart = false,
        Evidence =
        [
            "https://learn.microsoft.com/windows-hardware/drivers/network/standardized-inf-keywords-for-power-management",
            "https://learn.microsoft.com/powershell/module/netadapter/get-netadapteradvancedproperty",
            "https://learn.microsoft.com/powershell/module/netadapter/set-netadapteradvancedproperty",
            "https://learn.microsoft.com/powershell/module/nettcpip/find-netroute"
        ]
    };

    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        // Detection requires a single active physical adapter but does not check the route. The
        // returned fingerprint is compared by exact string equality in later phases, so any change
        // in the formatted state, such as adapter names or power, invalidates it.
        var state = await _store.CaptureAsync(cancellationToken);
        var decision = Evaluate(context, state, requireUniqueActiveAdapter: true, requireRouteMatch: false);
        if (!decision.Allowed)
        {
            return TweakDetection.Blocked(decision.Message);
        }

        var fingerprint = Fingerprint(state);
        return decision.AlreadyConfigured
            ? TweakDetection.AlreadyCompliant($"EEE is already {TargetText} on the session-bound active adapter.", fingerprint)
            : TweakDetection.Applicable($"EEE can be configured as {TargetText} on the session-bound active adapter. The link may reset briefly; benchmark results are still required.", fingerprint);
    }

    /// <summary>
    /// Must follow DetectAsync on the same transaction, because the stored fingerprint must equal
    /// the one in the detection passed in.
    /// </summary>
    public async ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // A new attempt must never inherit an unresolved earlier ownership claim.
        if (_mutationAttemptStarted) throw new InvalidOperationException("An unresolved EEE attempt cannot be replaced by a new backup.");
        // Clearing everything first means a capture that throws leaves _preparedBackupIdentity
        // null, so MatchesPreparedExecution and ApplyAsync refuse afterwards.
        _applyStarted = false;
        _applyCompleted = false;
        _preparedBackupIdentity = null;
        _preparedFingerprint = null;
        _preparedTarget = null;
        _preparedAdapter = null;
        _preparedArtifact = null;
        _resourceEvidence = null;
        cancellationToken.ThrowIfCancellationRequested();
        // The transaction id becomes eeeOriginTransaction, and the architecture feeds
        // EvidenceContext. CreateEvidence rejects an empty origin transaction.
        if (context.TransactionId == Guid.Empty || string.IsNullOrWhiteSpace(context.System.Architecture))
            throw new InvalidOperationException("EEE backup needs a nonempty execution and configuration context.");
        var state = await _store.CaptureAsync(cancellationToken);
        var decision = Evaluate(context, state, requireUniqueActiveAdapter: true, requireRouteMatch: false);
        // The state is read again and must still pass policy, still need a change, and still agree
        // with its own registry values. Its fingerprint must equal the detection's, so anything
        // that moved since DetectAsync aborts the backup.
        if (!decision.Allowed || decision.AlreadyConfigured || state.Property is null
            || !NetworkEeeStore.Matches(state, state.Property!, state.Property!.RegistryValues)
            || !string.Equals(detection.StateFingerprint, Fingerprint(state), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The EEE state changed before backup and is no longer safe to mutate.");
        }

        // GetSessionTarget throws when the session has no target, so no backup exists without a
        // bound benchmark route. The "adapter" entry is later compared with the context's
        // sessionAdapter.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["adapter"] = state.AdapterFingerprint,
            ["registryKeyword"] = state.Property!.RegistryKeyword,
            ["variant"] = _enabled ? "eee-enabled" : "eee-disabled",
            ["linkResetPossible"] = "true",
            ["stableReadCount"] = 3.ToString(),
            ["sessionTarget"] = GetSessionTarget(context)
        };
        // These three entries are the contract that CreateEvidence checks during both apply and
        // rollback: the contract tag, the transaction id in "D" format, and the serialized
        // OS/architecture/target context.
        values["eeeResourceContract"] = "opaque-identity-v1";
        values["eeeOriginTransaction"] = context.TransactionId.ToString("D");
        values["eeeConfigurationContext"] = EvidenceContext(context, values["sessionTarget"]);
        // Copied only when present. MatchesPreparedExecution requires the same presence and value
        // in the later context, so a missing id on both sides still matches.
        if (context.Properties.TryGetValue("benchmarkSessionId", out var sessionId)) values["benchmarkSessionId"] = sessionId;
        // SchemaVersion 3 is the only version that RollbackAsync will write from and that
        // CreateEvidence accepts.
        var backup = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 3,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(state),
            Metadata = values
        };
        // The serialized backup, including CapturedAtUtc, serves as this attempt's identity.
        // RollbackAsync re-serializes the backup it receives and compares the two strings to
        // decide ownership.
        string? preparedBackupIdentity = JsonSerializer.Serialize(backup);
        string? preparedFingerprint = Fingerprint(state);
        string? preparedTarget = values["sessionTarget"];
        // Checked before any field is assigned, so a cancelled capture leaves the cleared state
        // rather than a half-prepared one.
        cancellationToken.ThrowIfCancellationRequested();
        _preparedBackupIdentity = preparedBackupIdentity;
        _preparedFingerprint = preparedFingerprint;
        _preparedTarget = preparedTarget;
        _preparedTransactionId = context.TransactionId;
        _preparedAdapter = state.Property;
        // MatchesPreparedExecution reads this stored artifact's metadata, and
        // ApplyPreparedResourceAsync hands it to CreateEvidence.
        _preparedArtifact = NetworkSnapshotResourceEvidence.Freeze(backup);
        return backup;
    }

    public async ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Blocks on a second apply and on any context or detection that does not match the
        // prepared backup. Nothing has been read or written at that point.
        if (_applyStarted || !MatchesPreparedExecution(context, detection))
            return OperationResult.Blocked("EEE apply requires this transaction's unchanged captured backup and no unresolved attempt.");
        var state = await _store.CaptureAsync(cancellationToken);
        var decision = Evaluate(context, state, requireUniqueActiveAdapter: true, requireRouteMatch: false);
        // Same re-check as the backup: the live fingerprint must still equal the detection's, so
        // the write only goes ahead on the exact captured state.
        if (!decision.Allowed || decision.AlreadyConfigured || state.Property is null || !string.Equals(detection.StateFingerprint, Fingerprint(state), StringComparison.Ordinal))
        {
            return OperationResult.Blocked("EEE apply was blocked because the property, active adapter, or power state changed after detection.");
        }

        return await ApplyPreparedResourceAsync(context, state, cancellationToken);
    }

    /// <summary>
    /// Returns true only when every check holds. There must be a prepared backup and artifact, the
    /// same transaction id, and the same detection fingerprint. The sessionTarget must be present
    /// and equal to the prepared one. The recorded configuration context must match the one rebuilt
    /// from the live context. The benchmarkSessionId must have the same presence and value, and the
    /// recorded adapter must equal sessionAdapter.
    /// </summary>
    private bool MatchesPreparedExecution(TweakExecutionContext context, TweakDetection detection)
    {
        if (_preparedBackupIdentity is null) return false;
        var backup = _preparedArtifact;
        return backup is not null
            && _preparedTransactionId == context.TransactionId
            && string.Equals(_preparedFingerprint, detection.StateFingerprint, StringComparison.Ordinal)
            && context.Properties.TryGetValue("sessionTarget", out var target)
            && string.Equals(_preparedTarget, target, StringComparison.Ordinal)
            && string.Equals(backup.Metadata.GetValueOrDefault("eeeConfigurationContext"), EvidenceContext(context, target), StringComparison.Ordinal)
            && backup.Metadata.ContainsKey("benchmarkSessionId") == context.Properties.ContainsKey("benchmarkSessionId")
            && string.Equals(backup.Metadata.GetValueOrDefault("benchmarkSessionId"), context.Properties.GetValueOrDefault("benchmarkSessionId"), StringComparison.Ordinal)
            && string.Equals(backup.Metadata.GetValueOrDefault("adapter"), context.Properties.GetValueOrDefault("sessionAdapter"), StringComparison.Ordinal);
    }

    public async ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // All three flags must be true, which only a completed ApplyPreparedResourceAsync
        // produces, and the original transaction and session binding must still match.
        if (!_applyCompleted || !_applyStarted || !_mutationAttemptStarted || !MatchesPreparedExecution(context, detection))
            return OperationResult.Fail("EEE verification requires a completed Apply and its original transaction, configuration and session binding.");
        // The adapter named by the session must equal the name and description of the adapter
        // captured at backup, and that captured adapter must carry identity hashes.
        var adapter = ResolveSessionAdapter(context);
        if (adapter is null || _preparedAdapter is not { } acquired || !NetworkEeeStore.HasIdentity(acquired) || adapter.Value.AdapterName != acquired.AdapterName || adapter.Value.InterfaceDescription != acquired.InterfaceDescription)
            return OperationResult.Fail("EEE verification could not resolve the exact adapter identity from the benchmark session.");
        var targetValue = _enabled ? "1" : "0";
        var target = GetSessionTarget(context);
        // Reads are taken for the captured adapter's identity hashes and the target value.
        // Evaluate then skips the single-adapter rule but requires the route to match, and
        // AlreadyConfigured must be true, meaning policy sees the target value in place.
        var state = await _store.CaptureStableForAdapterAsync(adapter.Value.AdapterName, adapter.Value.InterfaceDescription, [targetValue], target, cancellationToken, acquired.AdapterIdentitySha256, acquired.PropertyIdentitySha256);
        var property = state.Property;
        var decision = Evaluate(context, state, requireUniqueActiveAdapter: false, requireRouteMatch: true);
        if (!decision.Allowed || !decision.AlreadyConfigured || property is null || !NetworkEeeStore.StableMatches(state, acquired, [targetValue], requireRouteMatch: true))
        {
            return OperationResult.Fail("EEE verification did not reach a stable session-bound state: " + Format(state));
        }

        return OperationResult.Ok($"The standardized *EEE value {targetValue} ({TargetText}) was verified on " +
            $"'{property.AdapterName}' for 3 consecutive " +
            "checks, and the benchmark target route remained on that adapter.");
    }

    /// <summary>
    /// Schema, tweak id and the saved property are checked before any read. Ownership is derived
    /// from instance state, so only the instance that started the write can claim the attempt
    /// without evidence.
    /// </summary>
    public async ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        // The tweak ids differ per variant, so a backup from the other pair action throws here
        // instead of being restored.
        if (backup.SchemaVersion is < 1 or > 3 || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal))
            throw new InvalidDataException("The network EEE backup schema is unsupported.");
        var saved = JsonSerializer.Deserialize<NetworkEeeSystemState>(backup.PayloadJson)
            ?? throw new InvalidDataException("The network EEE backup could not be read.");
        var original = saved.Property ?? throw new InvalidDataException("The network EEE backup has no adapter property.");
        // Older schemas or a property without identity hashes are refused with Blocked, and
        // nothing is read or written.
        if (backup.SchemaVersion < 3 || !NetworkEeeStore.HasIdentity(original))
            return OperationResult.Blocked("The preserved EEE backup does not contain the qualified identity schema. Its original values remain readable; no current adapter is adopted or written.");
        // A saved probe that did not succeed, blank names, any other keyword, or anything but
        // exactly one value of "0" or "1" is treated as corrupt data.
        if (!string.Equals(saved.ProbeStatus, "Succeeded", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(original.AdapterName) || string.IsNullOrWhiteSpace(original.InterfaceDescription)
            || !string.Equals(original.RegistryKeyword, "*EEE", StringComparison.Ordinal) || original.RegistryValues is not { Count: 1 } || original.RegistryValues[0] is not ("0" or "1"))
        {
            throw new InvalidDataException("The EEE backup does not identify a complete standardized property and original value.");
        }

        // Either the result-bound transaction or the trusted live session may
        // identify the route.
        var target = backup.Metadata.TryGetValue("sessionTarget", out var recordedTarget) ? recordedTarget
            : context.Properties.TryGetValue("sessionTarget", out var liveTarget) ? liveTarget : null;
        // Without a scope, no evidence is kept, and ownership rests on ownsAttempt alone. With a
        // scope but no target, an empty target is used, and it must still match the recorded
        // configuration context.
        NetworkSnapshotResourceEvidence? evidence = null;
        if (context.ResourceMutations is { } scope)
        {
            try { evidence = CreateEvidence(scope, backup, saved, context, target ?? string.Empty); }
            catch (InvalidDataException) { return OperationResult.Blocked("The preserved EEE original does not bind to the verified parent/context; no recovery write was made."); }
        }

        // Every rollback read and write uses a token that cannot be cancelled, so the caller's
        // cancellation cannot interrupt recovery.
        var probeToken = System.Threading.CancellationToken.None;
        NetworkEeeSystemState current = await _store.CaptureForAdapterAsync(original, target, probeToken);
        if (!string.Equals(current.ProbeStatus, "Succeeded", StringComparison.Ordinal) || current.Property is null)
            return OperationResult.Blocked("The current EEE state could not be acquired; no recovery write or ownership change was made.");
        // Both comparisons use the saved adapter identity. Example: the enabled variant with
        // original "0" gives matchesOriginal when the current value is "0" and matchesAttempt when
        // it is "1".
        var matchesOriginal = NetworkEeeStore.Matches(current, original, original.RegistryValues);
        var matchesAttempt = NetworkEeeStore.Matches(current, original, [_enabled ? "1" : "0"]);
        // This instance owns the attempt only if it started a write and the backup passed in
        // serializes to exactly the prepared identity.
        var ownsAttempt = _mutationAttemptStarted
            && string.Equals(_preparedBackupIdentity, JsonSerializer.Serialize(backup), StringComparison.Ordinal);
        // When the adapter shows the attempt value and evidence is kept, the state is read again.
        // If it no longer holds the attempt value, the change is recorded as external and nothing
        // is written.
        if (!matchesOriginal && matchesAttempt && evidence is not null)
        {
            current = await _store.CaptureForAdapterAsync(original, target, probeToken).ConfigureAwait(false);
            if (!string.Equals(current.ProbeStatus, "Succeeded", StringComparison.Ordinal) || current.Property is null)
                return OperationResult.Blocked("The current EEE state could not be reacquired; no recovery write or ownership change was made.");
            // If a delayed timeout/start completes between the full capture and
            // head confirmation, record the exact observed state instead of
            // forcing the head to the stale attempt.
            if (!NetworkEeeStore.Matches(current, original, [_enabled ? "1" : "0"]))
            {
                await evidence.ExternalAsync(ResourceId).ConfigureAwait(false);
                return OperationResult.Blocked("The acquired EEE resource changed during recovery observation.");
            }
        }
        // A restore needs the attempt value to be in place. Without evidence, local ownership
        // decides. With evidence, BeginRestoreAsync decides from the hashed current state and the
        // local ownership flag.
        var restoreOwned = matchesAttempt && (evidence is null
            ? ownsAttempt
            : await evidence.BeginRestoreAsync(ResourceId, ResourceState(current.Property!), ownsAttempt).ConfigureAwait(false));
        // Any other value, or an attempt value that nobody can claim, is left in place and
        // reported as external when evidence is kept.
        if (!matchesOriginal && !restoreOwned)
        {
            if (evidence is not null) await evidence.ExternalAsync(ResourceId).ConfigureAwait(false);
            return OperationResult.Blocked("EEE restoration preserved the current state: the original is not already verified and this instance cannot establish an unchanged owned attempt.");
        }
        // The restore head is confirmed before the write, so the evidence shows the restore as
        // started before the value changes.
        if (!matchesOriginal && evidence is not null) await evidence.ConfirmRestoreHeadAsync().ConfigureAwait(false);
        // When the original is already present, only a stable read is taken and nothing is
        // written. Otherwise ConfigureAsync writes the saved value back.
        var restored = matchesOriginal
            ? await _store.CaptureStableForAdapterAsync(original.AdapterName, original.InterfaceDescription, original.RegistryValues, target, probeToken, original.AdapterIdentitySha256, original.PropertyIdentitySha256)
            : await _store.ConfigureAsync(current.Property!, original.RegistryValues, target, probeToken);
        // The route is required to match only when a target is known.
        if (!NetworkEeeStore.StableMatches(restored, original, original.RegistryValues, !string.IsNullOrWhiteSpace(target)))
            return OperationResult.Fail("The exact previous standardized *EEE registry value could not be verified in a stable state.");
        // Only after the stable check passes is the resource marked as back at its original state.
        if (evidence is not null) await evidence.OriginalAsync(ResourceId, ResourceState(restored.Property!)).ConfigureAwait(false);
        // Only the owning instance resets its flags and prepared fields, which lets
        // CaptureBackupAsync start a new attempt. A rollback by another instance leaves this
        // instance's state alone.
        if (ownsAttempt)
        {
            _mutationAttemptStarted = false;
            _applyCompleted = false;
            _preparedBackupIdentity = null;
            _preparedFingerprint = null;
            _preparedTarget = null;
            _preparedAdapter = null;
            _preparedArtifact = null;
            _resourceEvidence = null;
        }
        return OperationResult.Ok(matchesOriginal ? "The original *EEE value was already present and independently verified without a write." : "The exact previous standardized *EEE value was restored and independently verified on the recorded adapter identity.");
    }

    /// <summary>
    /// Maps the captured state and context into the safety policy input. A missing sessionAdapter
    /// becomes an empty fingerprint. A property counts as probed only with a Succeeded status and
    /// identity hashes. MatchingPropertyCount is 0 or 1 according to whether a property was found.
    /// </summary>
    private NetworkExperimentSafetyDecision Evaluate(
        TweakExecutionContext context,
        NetworkEeeSystemState state,
        bool requireUniqueActiveAdapter,
        bool requireRouteMatch)
    {
        context.Properties.TryGetValue("sessionAdapter", out var sessionAdapter);
        return NetworkExperimentSafetyPolicy.EvaluateEee(new NetworkEeeSafetyInput
        {
            IsElevated = context.System.IsElevated,
            BatteryPresent = state.BatteryPresent,
            IsOnExternalPower = state.IsOnExternalPower,
            ActivePhysicalAdapterCount = state.ActivePhysicalAdapterCount,
            RequireUniqueActiveAdapter = requireUniqueActiveAdapter,
            SessionAdapterFingerprint = sessionAdapter ?? string.Empty,
            ActualAdapterFingerprint = state.AdapterFingerprint,
            PropertyProbeSucceeded = state.ProbeStatus.Equals("Succeeded", StringComparison.Ordinal) && NetworkEeeStore.HasIdentity(state.Property),
            MatchingPropertyCount = state.Property is null ? 0 : 1,
            RegistryKeyword = state.Property?.RegistryKeyword,
            CurrentRegistryValues = state.Property?.RegistryValues ?? [],
            TargetRegistryValue = _enabled ? "1" : "0",
            RequireRouteMatch = requireRouteMatch,
            RouteMatchesSessionAdapter = state.RouteMatchesAdapter
        });
    }

    /// <summary>
    /// Prefers separate name and description properties. Otherwise it splits sessionAdapter on the
    /// first " | ". Example: "Ethernet | Example NIC" gives ("Ethernet", "Example NIC"). " | X" has
    /// the separator at 0 and returns null, and "A | " has nothing after it and returns null.
    /// </summary>
    private static (string AdapterName, string InterfaceDescription)? ResolveSessionAdapter(TweakExecutionContext context)
    {
        if (context.Properties.TryGetValue("sessionAdapterName", out var name)
            && context.Properties.TryGetValue("sessionAdapterDescription", out var description)
            && !string.IsNullOrWhiteSpace(name)
            && !string.IsNullOrWhiteSpace(description))
        {
            return (name, description);
        }

        // Older benchmark sessions record the adapter as "name | description".
        if (!context.Properties.TryGetValue("sessionAdapter", out var legacyName) || string.IsNullOrWhiteSpace(legacyName))
        {
            return null;
        }

        var separator = legacyName.IndexOf(" | ", StringComparison.Ordinal);
        if (separator <= 0 || separator + " | ".Length >= legacyName.Length)
        {
            return null;
        }

        return (legacyName[..separator], legacyName[(separator + " | ".Length)..]);
    }

    /// <summary>
    /// Throws rather than returning blank, so backup, apply and verify cannot proceed without a
    /// benchmark target.
    /// </summary>
    private static string GetSessionTarget(TweakExecutionContext context) =>
        context.Properties.TryGetValue("sessionTarget", out var target) && !string.IsNullOrWhiteSpace(target)
            ? target
            : throw new InvalidOperationException("The network experiment session is not bound to a benchmark target.");

    private string TargetText => _enabled ? "enabled" : "disabled";

    /// <summary>
    /// Adds both identity hashes to the formatted state, and these are empty when there is no
    /// property. Two adapters with the same visible values therefore still give different
    /// fingerprints.
    /// </summary>
    private static string Fingerprint(NetworkEeeSystemState state)
    {
        return Format(state) + ";adapterIdentity=" + state.Property?.AdapterIdentitySha256
            + ";propertyIdentity=" + state.Property?.PropertyIdentitySha256;
    }

    /// <summary>
    /// Has two shapes, depending on whether a property was found. The same text serves as the
    /// fingerprint base and as the detail in the verification failure message. That means
    /// stableReads and the active adapter names also take part in fingerprint equality.
    /// </summary>
    private static string Format(NetworkEeeSystemState state)
    {
        var adapters = state.ActivePhysicalAdapters.Count == 0 ? "none" : string.Join(',', state.ActivePhysicalAdapters);
        return state.Property is null
            ? $"probe={state.ProbeStatus};activeAdapters={state.ActivePhysicalAdapterCount};activeNames={adapters};property=absent;routeMatch={state.RouteMatchesAdapter?.ToString() ?? "unknown"};stableReads={state.StableMatchCount}"
            : $"probe={state.ProbeStatus};adapter={state.AdapterFingerprint};" +
              $"keyword={state.Property.RegistryKeyword};values={string.Join(',', state.Property.RegistryValues)};" +
              $"externalPower={state.IsOnExternalPower?.ToString() ?? "unknown"};" +
              $"activeAdapters={state.ActivePhysicalAdapterCount};activeNames={adapters};" +
              $"routeMatch={state.RouteMatchesAdapter?.ToString() ?? "unknown"};" +
              $"stableReads={state.StableMatchCount}";
    }

    /// <summary>
    /// Serializes the OS version, the upper-cased architecture and the target into JSON that is
    /// compared by string equality. Architectures differing only in case therefore match, while a
    /// different target or OS version does not.
    /// </summary>
    private static string EvidenceContext(TweakExecutionContext context, string target)
        => JsonSerializer.Serialize(new { os = context.System.OperatingSystemVersion.ToString(), architecture = context.System.Architecture.ToUpperInvariant(), target });

    /// <summary>
    /// Throws for anything but a complete *EEE property with identity and a single value of "0" or
    /// "1". Otherwise it hashes the identity, names, keyword and values, so equal hashes mean an
    /// equal observed resource.
    /// </summary>
    private static string ResourceState(NetworkEeePropertyState value)
    {
        if (!NetworkEeeStore.HasIdentity(value) || value.RegistryKeyword != "*EEE" || value.RegistryValues.Count != 1 || value.RegistryValues[0] is not ("1" or "0"))
            throw new InvalidDataException("No complete acquired EEE correlation/value state exists.");
        return NetworkSnapshotResourceEvidence.Hash(JsonSerializer.Serialize(new
        {
            value.AdapterIdentitySha256,
            value.PropertyIdentitySha256,
            value.AdapterName,
            value.InterfaceDescription,
            value.RegistryKeyword,
            value.RegistryValues
        }));
    }

    /// <summary>
    /// Any unmet contract condition throws InvalidDataException, which both callers turn into
    /// Blocked before writing. The spec covers one change, from the hash of the saved property to
    /// the hash of the same property holding the target value. Its identity is hashed from the two
    /// identity hashes.
    /// </summary>
    private NetworkSnapshotResourceEvidence CreateEvidence(IResourceMutationExecutionScope scope, Molds.Core.Domain.BackupArtifact original, NetworkEeeSystemState saved, TweakExecutionContext context, string target)
    {
        if (!SupportsResourceMutationEvidence || original.SchemaVersion != 3
            || original.Metadata.GetValueOrDefault("eeeResourceContract") != "opaque-identity-v1"
            || !Guid.TryParseExact(original.Metadata.GetValueOrDefault("eeeOriginTransaction"), "D", out var originTransaction)
            || originTransaction == Guid.Empty || !context.System.IsElevated
            || original.Metadata.GetValueOrDefault("eeeConfigurationContext") != EvidenceContext(context, target) || saved.Property is not { } property)
            throw new InvalidDataException("The native/contextual EEE resource evidence handoff is unqualified or incomplete.");
        var changed = property with { RegistryValues = [_enabled ? "1" : "0"] };
        var identity = NetworkSnapshotResourceEvidence.Hash("NETWORK:EEE:" + property.AdapterIdentitySha256 + ":" + property.PropertyIdentitySha256);
        var spec = new BoundResourceMutationSpec(ResourceId, identity,
            ResourceState(property), ResourceState(changed));
        return new NetworkSnapshotResourceEvidence(scope, original, Metadata.Id, originTransaction, EvidenceContext(context, target), [spec]);
    }

    /// <summary>
    /// Runs evidence creation first, then intent, a fingerprint recheck and head confirmation, then
    /// the write, a stable check, an independent re-read and the applied record. Failures inside
    /// the try are recorded as uncertain, or as a failed completion, before being rethrown.
    /// </summary>
    private async ValueTask<OperationResult> ApplyPreparedResourceAsync(
        TweakExecutionContext context, NetworkEeeSystemState before, CancellationToken token)
    {
        var target = GetSessionTarget(context);
        var value = _enabled ? "1" : "0";
        if (context.ResourceMutations is { } scope)
        {
            try { _resourceEvidence = CreateEvidence(scope, _preparedArtifact ?? throw new InvalidDataException("The acquired EEE original is missing."), before, context, target); }
            catch (InvalidDataException) { return OperationResult.Blocked("The EEE original does not bind to the verified parent and configuration context."); }
        }
        token.ThrowIfCancellationRequested();
        // Set only after evidence creation succeeded. A Blocked result from the binding check
        // therefore leaves apply callable again.
        _applyStarted = true;
        string? observedCompletionState = null;
        try
        {
            if (_resourceEvidence is { } intent)
            {
                await intent.IntentAsync(ResourceId, token).ConfigureAwait(false);
                // The state is re-fingerprinted after intent is persisted. If it differs from the
                // prepared fingerprint, the catch records the attempt as uncertain and nothing is
                // written.
                if (Fingerprint(await _store.CaptureAsync(token).ConfigureAwait(false)) != _preparedFingerprint) throw new InvalidDataException("The acquired EEE state changed during intent persistence.");
                await intent.ConfirmHeadAsync().ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();
            // Set before the write, so even a write that throws leaves an attempt that only an
            // owned rollback can clear.
            _mutationAttemptStarted = true;
            var stable = NetworkEeeStore.StableMatches(await _store.ConfigureAsync(before.Property!, [value], target, token).ConfigureAwait(false),
                before.Property!, [value], requireRouteMatch: true);
            // An unstable result is a Fail, not a throw. _applyCompleted stays false, so
            // VerifyAsync refuses, while _mutationAttemptStarted remains set for rollback.
            if (!stable)
            {
                if (_resourceEvidence is { } unsuccessful) await unsuccessful.UncertainAsync(ResourceId).ConfigureAwait(false);
                return OperationResult.Fail("The EEE command did not produce a stable state on the acquired resource.");
            }
            if (_resourceEvidence is { } observed)
            {
                // Read with an uncancellable token, and it must show the target value on the
                // acquired adapter before the applied state is recorded.
                var observedState = await _store.CaptureForAdapterAsync(before.Property!, target, CancellationToken.None).ConfigureAwait(false);
                if (!NetworkEeeStore.Matches(observedState, before.Property!, [value])) throw new InvalidDataException("The acquired EEE write was not independently observed.");
                observedCompletionState = ResourceState(observedState.Property!);
                await observed.AppliedAsync(ResourceId, observedCompletionState).ConfigureAwait(false);
            }
            _applyCompleted = true;
            return OperationResult.Ok($"EEE was configured as {TargetText} and verified on the acquired adapter/property and target route.");
        }
        catch (Exception operation)
        {
            if (_resourceEvidence is { } failed)
            {
                try
                {
                    if (observedCompletionState is { } state) await failed.RecordFailedCompletionAsync(ResourceId, state).ConfigureAwait(false);
                    else await failed.UncertainAsync(ResourceId).ConfigureAwait(false);
                }
                catch (Exception evidence) { throw new AggregateException("EEE operation and failure-evidence handling failed.", operation, evidence); }
            }
            throw;
        }
    }
}
