using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Gpu;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Catalog control that takes part in the canonical NVIDIA RMElcg state as one named consumer. The
/// canonical owner is the single writer: it saves the exact per-adapter originals, applies the
/// value once for all consumers, and restores only when its last consumer releases.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsNvidiaCanonicalRegistryStateTweak : ITweak
{
    private readonly WindowsNvidiaCanonicalRegistryStateOwner _owner;
    /// <summary>
    /// The adapter counter can be supplied by the caller. The public constructor counts NVIDIA
    /// display class keys.
    /// </summary>
    private readonly Func<int> _countAdapters;

    public MoldsNvidiaCanonicalRegistryStateTweak(TweakMetadata metadata, WindowsNvidiaCanonicalRegistryStateOwner owner)
        : this(metadata, owner, () => MoldsDynamicRegistrySelectors.NvidiaDisplayClassKeys().Count)
    {
    }

    internal MoldsNvidiaCanonicalRegistryStateTweak(
        TweakMetadata metadata,
        WindowsNvidiaCanonicalRegistryStateOwner owner,
        Func<int> countAdapters)
    {
        // Metadata is assigned before the id check, so null metadata throws ArgumentNullException
        // instead of ArgumentException.
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        // The catalog id is the consumer identity the canonical owner records, so only a declared
        // consumer may be wrapped.
        if (!string.Equals(metadata.Id, NvidiaCanonicalRegistryStateSemantics.MoldsClockGatingConsumerId, StringComparison.Ordinal))
            throw new ArgumentException("Only the declared canonical RMElcg consumer can be wrapped.", nameof(metadata));
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _countAdapters = countAdapters ?? throw new ArgumentNullException(nameof(countAdapters));
    }

    public TweakMetadata Metadata { get; }

    private string ConsumerId => Metadata.Id;

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With zero adapters the result is NotApplicable, and the canonical owner is never
        // consulted.
        if (_countAdapters() == 0)
            return ValueTask.FromResult(TweakDetection.NotApplicable("No compatible NVIDIA display-driver target was detected on this system."));
        var state = _owner.DetectConsumer(ConsumerId);
        if (!state.IsAvailable) return ValueTask.FromResult(TweakDetection.Blocked(state.Message));
        // The fingerprint covers only three flags. For example, IsDesired true, ConsumerActive
        // false and AnyConsumerActive true always hash the same, so a per-adapter value change
        // that leaves these flags unchanged goes undetected.
        var fingerprint = Fingerprint(state);
        // A value already requested by other consumers is still reported as Applicable until this
        // consumer is registered.
        return ValueTask.FromResult(state.IsDesired && state.ConsumerActive
            ? TweakDetection.AlreadyCompliant(state.Message, fingerprint)
            : TweakDetection.Applicable(state.Message, fingerprint));
    }

    /// <summary>
    /// The receipt records whether this consumer was already registered and whether the value was
    /// already requested; the exact Registry originals stay with the canonical owner.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var state = _owner.DetectConsumer(ConsumerId);
        // Capture throws on the same conditions under which Apply returns Blocked.
        if (!state.IsAvailable) throw new InvalidOperationException(state.Message);
        if (Fingerprint(state) != detection.StateFingerprint)
            throw new InvalidOperationException("The canonical RMElcg state changed after detection.");
        // The payload records WasDesired, but RollbackAsync reads only WasConsumer.
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(new MoldsNvidiaCanonicalConsumerBackup(
                NvidiaCanonicalRegistryStateSemantics.RmElcgCanonicalStateId, ConsumerId, state.ConsumerActive, state.IsDesired)),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["canonicalStateId"] = NvidiaCanonicalRegistryStateSemantics.RmElcgCanonicalStateId,
                ["consumerId"] = ConsumerId,
                ["restore"] = "release-canonical-consumer"
            }
        });
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var state = _owner.DetectConsumer(ConsumerId);
        if (!state.IsAvailable) return ValueTask.FromResult(OperationResult.Blocked(state.Message));
        if (Fingerprint(state) != detection.StateFingerprint)
            return ValueTask.FromResult(OperationResult.Blocked("The canonical RMElcg state changed after detection; nothing was changed."));
        return ValueTask.FromResult(_owner.Acquire(ConsumerId, cancellationToken).ToOperationResult());
    }

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var state = _owner.DetectConsumer(ConsumerId);
        // Verification requires all three flags together. An unavailable state always fails.
        return ValueTask.FromResult(state is { IsAvailable: true, IsDesired: true, ConsumerActive: true }
            ? OperationResult.Ok("The RMElcg request is present on every NVIDIA display adapter and this control is a registered consumer; runtime clock gating is not measured.")
            : OperationResult.Fail("The canonical RMElcg state did not verify: " + state.Message));
    }

    /// <summary>
    /// A consumer that was already registered before this receipt is left registered. Otherwise
    /// the consumer is released; the owner restores the saved originals only when no other
    /// consumer remains.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        // There is no cancellation check here. Release gets CancellationToken.None, so a release
        // that has started is not cut short by the caller's token.
        var saved = ReadBackup(backup);
        if (saved.WasConsumer)
            return ValueTask.FromResult(OperationResult.Ok("This control was already a registered RMElcg consumer before the change; its registration was kept."));
        var state = _owner.DetectConsumer(ConsumerId);
        // Only a confirmed inactive consumer skips the release. An unavailable state still falls
        // through to Release.
        if (state.IsAvailable && !state.ConsumerActive)
            return ValueTask.FromResult(OperationResult.Ok("This control is no longer a registered RMElcg consumer; nothing was released."));
        return ValueTask.FromResult(_owner.Release(
            ConsumerId,
            GeneralSafeActionPolicy.ShouldCompareBeforeRestore(context),
            CancellationToken.None).ToOperationResult());
    }

    /// <summary>
    /// The anonymous property names are part of the serialized JSON. Renaming one changes every
    /// fingerprint, so detections taken before the change no longer match.
    /// </summary>
    private static string Fingerprint(NvidiaCanonicalRegistryConsumerState state) =>
        BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(new { state.IsDesired, state.ConsumerActive, state.AnyConsumerActive }));

    private MoldsNvidiaCanonicalConsumerBackup ReadBackup(BackupArtifact backup)
    {
        // Missing Metadata yields null through the null-conditional call, which fails the identity
        // comparison.
        if (backup is null || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal) || backup.SchemaVersion != 1
            || backup.Metadata?.GetValueOrDefault("canonicalStateId") != NvidiaCanonicalRegistryStateSemantics.RmElcgCanonicalStateId)
            throw new InvalidDataException("The canonical RMElcg receipt identity or schema is unsupported.");
        var saved = JsonSerializer.Deserialize<MoldsNvidiaCanonicalConsumerBackup>(backup.PayloadJson)
            ?? throw new InvalidDataException("The canonical RMElcg receipt is empty.");
        // The payload is checked as well as the metadata, so a receipt whose two parts disagree is
        // refused.
        if (saved.StateId != NvidiaCanonicalRegistryStateSemantics.RmElcgCanonicalStateId || saved.ConsumerId != ConsumerId)
            throw new InvalidDataException("The canonical RMElcg receipt belongs to another consumer.");
        return saved;
    }
}

/// <summary>
/// The consumer registration observed before a canonical RMElcg change.
/// </summary>
internal sealed record MoldsNvidiaCanonicalConsumerBackup(string StateId, string ConsumerId, bool WasConsumer, bool WasDesired);
