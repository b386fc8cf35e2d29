/*
 * Exposes the force-p0-state NVIDIA policy through the tweak lifecycle by forwarding detection,
 * apply and verify to a WindowsNvidiaOptimizationService, and recording only an observation of
 * that policy as its backup. Capture serializes a four-field record plus fixed metadata keys, and
 * rollback accepts that receipt only after checking its identity, schema, metadata and exact JSON
 * shape. Rollback then either confirms that an externally configured policy is still present and
 * unowned, or hands the restore to the service. Restore and recovery detection go through
 * delegates that the internal constructor can replace, while detection, capture, apply and verify
 * always call the service field directly.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Gpu;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Compatibility alias for the single canonical NVIDIA Performance State policy.
/// It never writes a separate recovery contract for the same machine value.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class MoldsNvidiaDynamicPstatePolicyTweak : ITweak
{
    /// <summary>
    /// Created per instance; every lifecycle method except rollback calls it with the fixed id
    /// force-p0-state.
    /// </summary>
    private readonly WindowsNvidiaOptimizationService _service = new();
    /// <summary>
    /// Used only by rollback; the public constructor binds both delegates to _service, and the
    /// internal constructor then overwrites them.
    /// </summary>
    private readonly Func<string, NvidiaOptimizationOperationResult> _restore;
    private readonly Func<string, NvidiaOptimizationState> _detectRecovery;

    // Historical identity only. New execution delegates to force-p0-state.
    private readonly MoldsDynamicMachineRegistryTweak _legacyRestoreTweak;

    public MoldsNvidiaDynamicPstatePolicyTweak(TweakMetadata metadata)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        // The lambdas capture this, so they reach the _service field when they are invoked.
        _restore = id => _service.Restore(id);
        _detectRecovery = id => _service.Detect(id);
        _legacyRestoreTweak = new(
            metadata,
            MoldsDynamicRegistrySelectors.NvidiaDisplayClassKeys,
            [new("DisableDynamicPstate", RegistryValueKind.DWord, 1)]);
    }

    /// <summary>
    /// Chains to the public constructor first, so metadata is null-checked and _service and the
    /// default delegates exist, then replaces both rollback delegates; a null delegate throws.
    /// </summary>
    internal MoldsNvidiaDynamicPstatePolicyTweak(
        TweakMetadata metadata,
        Func<string, NvidiaOptimizationOperationResult> restore,
        Func<string, NvidiaOptimizationState> detectRecovery)
        : this(metadata)
    {
        _restore = restore ?? throw new ArgumentNullException(nameof(restore));
        _detectRecovery = detectRecovery ?? throw new ArgumentNullException(nameof(detectRecovery));
    }

    public TweakMetadata Metadata { get; }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // There are three outcomes: an unavailable state gives NotApplicable, an applied policy
        // gives AlreadyCompliant with wording that depends on MOLDS ownership, and anything else
        // gives Applicable; the service message is passed through as detail in each case.
        var state = _service.Detect("force-p0-state");
        if (!state.IsAvailable)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable(state.Message));
        }

        return ValueTask.FromResult(state.IsApplied
            ? TweakDetection.AlreadyCompliant(
                state.IsOwnedByMolds
                    ? "NVIDIA Performance State policy is configured and owned by MOLDS."
                    : "NVIDIA Performance State policy is configured outside MOLDS.",
                state.Message)
            : TweakDetection.Applicable(
                "Requests NVIDIA's aggressive performance-state policy through the canonical MOLDS NVIDIA backend.",
                state.Message));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Detects afresh rather than using the detection argument, so the receipt reflects the
        // state at capture time.
        var state = _service.Detect("force-p0-state");
        var backup = new MoldsNvidiaDynamicPstateAliasBackup(
            "force-p0-state",
            state.IsApplied,
            state.IsOwnedByMolds,
            state.Message);
        // TweakId, SchemaVersion 1 and the metadata keys canonicalOptimizationId, mutationOwnerId
        // and restore are exactly what TryReadCanonicalReceipt later requires; changing any of
        // these values here makes every new receipt fail the rollback check.
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(backup),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["canonicalOptimizationId"] = "force-p0-state",
                ["aliasId"] = "molds.nvidia.force-p0",
                ["mutationOwnerId"] = "force-p0-state",
                ["valueName"] = "DisableDynamicPstate",
                ["ownership"] = "canonical-nvidia-optimization-service",
                ["restore"] = "delegates-to-canonical-exact-registry-backup"
            }
        });
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = _service.Apply("force-p0-state");
        // A failed apply is reported as Blocked rather than Fail.
        return ValueTask.FromResult(result.Succeeded ? OperationResult.Ok(result.Message) : OperationResult.Blocked(result.Message));
    }

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only the applied flag is checked, not ownership, so a policy configured outside MOLDS
        // also verifies Ok.
        var state = _service.Detect("force-p0-state");
        return ValueTask.FromResult(state.IsApplied
            ? OperationResult.Ok("NVIDIA Performance State policy configured; runtime P-state is observed separately.")
            : OperationResult.Fail("NVIDIA Performance State policy did not verify: " + state.Message));
    }

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        // A receipt that fails any canonical check blocks rollback before any detection or restore
        // is attempted.
        if (!TryReadCanonicalReceipt(backup, out var legacy))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Historical, incomplete or foreign P-state receipt has no qualified canonical recovery authority. Preserve the backup for exact-owner review."));
        }

        // Example: a receipt with WasConfigured=true and WasOwnedByMolds=false means the policy
        // was already set outside MOLDS, so nothing is restored; the result is Ok only if the
        // current state is still available, applied and unowned, and Blocked otherwise. Receipts
        // with WasConfigured=false or WasOwnedByMolds=true fall through to the delegated restore.
        if (legacy.WasConfigured && !legacy.WasOwnedByMolds)
        {
            var current = _detectRecovery("force-p0-state");
            return ValueTask.FromResult(current.IsAvailable && current.IsApplied && !current.IsOwnedByMolds
                ? OperationResult.Ok("The currently observed external P-state policy was preserved; no MOLDS restore was performed.")
                : OperationResult.Blocked("The saved external P-state policy does not match an available, configured and unowned current state. No restore was performed."));
        }

        // A restore failure maps to Fail, whereas a failed Apply maps to Blocked.
        var result = _restore("force-p0-state");
        return ValueTask.FromResult(result.Succeeded ? OperationResult.Ok(result.Message) : OperationResult.Fail(result.Message));
    }

    /// <summary>
    /// A receipt is canonical only when it is this alias's schema-1 envelope, its metadata names
    /// the canonical force-p0-state owner and delegated restore, and its payload holds exactly the
    /// four observation fields for that owner.
    /// </summary>
    private bool TryReadCanonicalReceipt(BackupArtifact backup, out MoldsNvidiaDynamicPstateAliasBackup receipt)
    {
        // Assigned first because an out parameter must be set on every return path; callers read
        // it only when the method returns true.
        receipt = null!;
        // GetValueOrDefault yields null for a missing key, so an absent metadata entry fails its
        // comparison instead of throwing.
        if (backup is null
            || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal)
            || backup.SchemaVersion != 1
            || backup.Metadata is null
            || backup.Metadata.GetValueOrDefault("canonicalOptimizationId") != "force-p0-state"
            || backup.Metadata.GetValueOrDefault("mutationOwnerId") != "force-p0-state"
            || backup.Metadata.GetValueOrDefault("restore") != "delegates-to-canonical-exact-registry-backup"
            || string.IsNullOrWhiteSpace(backup.PayloadJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            var root = document.RootElement;
            // The names come from nameof on the record, so they follow a rename; indexes 1 and 2
            // are the two boolean fields checked below.
            string[] fields = [nameof(MoldsNvidiaDynamicPstateAliasBackup.CanonicalOptimizationId), nameof(MoldsNvidiaDynamicPstateAliasBackup.WasConfigured), nameof(MoldsNvidiaDynamicPstateAliasBackup.WasOwnedByMolds), nameof(MoldsNvidiaDynamicPstateAliasBackup.Observation)];
            // Sorting both name lists ordinally and comparing them requires exactly these four
            // properties; a payload with an extra or repeated property has five names and fails.
            // Both flags must be JSON true or false, not strings or numbers.
            if (root.ValueKind != JsonValueKind.Object
                || !root.EnumerateObject().Select(property => property.Name).Order(StringComparer.Ordinal).SequenceEqual(fields.Order(StringComparer.Ordinal), StringComparer.Ordinal)
                || root.GetProperty(fields[1]).ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                || root.GetProperty(fields[2]).ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return false;
            }

            // After the shape check, the payload is deserialized into the record, and its id must
            // also equal force-p0-state.
            var parsed = JsonSerializer.Deserialize<MoldsNvidiaDynamicPstateAliasBackup>(backup.PayloadJson);
            if (parsed is null || parsed.CanonicalOptimizationId != "force-p0-state")
            {
                return false;
            }

            receipt = parsed;
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON from either Parse or Deserialize is treated as a non-canonical
            // receipt, so rollback returns Blocked instead of throwing.
            return false;
        }
    }
}

/// <summary>
/// What the alias observed of the canonical force-p0-state policy when its backup was taken; the
/// exact Registry original belongs to the canonical owner.
/// </summary>
internal sealed record MoldsNvidiaDynamicPstateAliasBackup(
    string CanonicalOptimizationId,
    bool WasConfigured,
    bool WasOwnedByMolds,
    string Observation);
