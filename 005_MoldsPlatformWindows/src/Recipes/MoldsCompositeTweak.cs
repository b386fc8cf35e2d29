/*
 * Combines several child tweaks into one decision and fans detection, backup, apply, verify and
 * rollback out to them in turn. Two identifiers, page combining and hidden-power, are held
 * read-only. For them, mutation targets, backup, apply and verify throw or return Blocked, and
 * rollback only checks the historical backup before it reports. For any other identifier, apply
 * walks the children in declared order and rollback walks them in reverse. ApplyAsync can record
 * fingerprints of children it skipped, and VerifyAsync uses them only under the same transaction
 * and context. CaptureBackupAsync, ApplyAsync and RollbackAsync each clear that record first.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Reversible and verifiable composition of existing primitives into one
/// user-visible decision.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsCompositeTweak : ITweak, IMutationTargetSource, IResourceMutationWriterSource, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Every branch compares this with ordinal ==, so the constructor must reject case variants, or
    /// such an id would bypass the read-only guards.
    /// </summary>
    internal const string PageCombiningId = "molds.advanced.disable-page-combining";
    /// <summary>
    /// Used as the exception text or Blocked message on every page-combining path, including the
    /// rollback that only inspects the backup.
    /// </summary>
    internal const string PageCombiningLimitation =
        "The private Registry recipe and documented MMAgent capability are distinct. Compound context, ownership and exact recovery are unqualified; this control is read-only. Historical originals are retained, not restored.";

    /// <summary>
    /// Children in declared order: apply and backup go forward through this list, and rollback and
    /// the hidden-power observations go backward.
    /// </summary>
    private readonly IReadOnlyList<ITweak> _children;
    /// <summary>
    /// Transaction id recorded by ApplyAsync when it skipped compliant children. Guid.Empty means
    /// nothing is recorded.
    /// </summary>
    private Guid _skippedVerificationTransaction;
    /// <summary>
    /// Serialized context snapshot from the same apply. VerifyAsync needs an equal string before it
    /// trusts the recorded fingerprints.
    /// </summary>
    private string? _skippedVerificationContext;
    /// <summary>
    /// Maps a child id to the state fingerprint it had when ApplyAsync found it already compliant
    /// and skipped it.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _skippedVerificationFingerprints;

    public MoldsCompositeTweak(TweakMetadata metadata, params ITweak[] children)
    {
        // The metadata is checked before the children, so a bad identifier fails even when the
        // children would also be invalid.
        ArgumentNullException.ThrowIfNull(metadata);
        // Only case variants of the two canonical ids are rejected. For example,
        // "Molds.Network.Hidden-Power" throws, while the exact id and any unrelated id pass.
        if ((metadata.Id != PageCombiningId &&
             string.Equals(metadata.Id, PageCombiningId, StringComparison.OrdinalIgnoreCase)) ||
            (metadata.Id != "molds.network.hidden-power" &&
             string.Equals(metadata.Id, "molds.network.hidden-power", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException(
                "Reviewed composite declarations require their canonical identifier.",
                nameof(metadata));
        }
        // Only the hidden-power identifier has its metadata passed through
        // MoldsGenericNicAdmission.Restrict. Any other metadata is stored as given.
        Metadata = metadata.Id == "molds.network.hidden-power"
            ? MoldsGenericNicAdmission.Restrict(metadata)
            : metadata;
        ArgumentNullException.ThrowIfNull(children);
        if (children.Length == 0)
        {
            throw new ArgumentException("A composite MOLDS tweak requires at least one child.", nameof(children));
        }
        // Any() stops at the first null child, so GroupBy never dereferences null. Ids are grouped
        // case-insensitively, so "x.a" and "X.A" count as duplicates.
        if (children.Any(child => child is null || string.IsNullOrWhiteSpace(child.Metadata.Id)) ||
            children.GroupBy(child => child.Metadata.Id, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
        {
            throw new ArgumentException("Composite children must be non-null and have distinct identities.", nameof(children));
        }
        // Copies the params array, so a caller who later changes that array cannot change the
        // composite's children.
        _children = children.ToArray();
    }

    public TweakMetadata Metadata { get; }

    internal IReadOnlyList<ITweak> Children => _children;

    /// <summary>
    /// These pairs are appended to the backup metadata with Dictionary.Add, so a key equal to
    /// "source" or "restore" makes CaptureBackupAsync throw.
    /// </summary>
    internal IReadOnlyDictionary<string, string>? ResetReceiptMetadata { get; init; }

    /// <summary>
    /// True only when every child opts in and none is itself a composite. The constructor
    /// guarantees at least one child, so this never holds vacuously.
    /// </summary>
    public bool SupportsResourceMutationEvidence =>
        _children.All(child => child is not MoldsCompositeTweak &&
                               child is IResourceMutationEvidenceParticipant { SupportsResourceMutationEvidence: true });

    /// <summary>
    /// The writers are the child ids in declared order, not the composite's own id.
    /// </summary>
    public IReadOnlyCollection<string> DescribeResourceMutationWriters() =>
        _children.Select(child => child.Metadata.Id).ToArray();

    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)
    {
        // The read-only identifiers admit no mutation targets at all. Their callers get an
        // exception instead of an empty set.
        if (Metadata.Id == PageCombiningId)
        {
            throw new InvalidOperationException(PageCombiningLimitation);
        }
        if (Metadata.Id == "molds.network.hidden-power")
        {
            throw new InvalidOperationException(
                "Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.");
        }
        // For other identifiers, the targets come from the children through
        // MutationTargetSources.Union.
        return MutationTargetSources.Union(context, _children);
    }

    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        // Hidden-power still asks every child for detection so their messages reach the user. A
        // child whose acquisition fails with an observation failure adds a note and does not stop
        // the others. The result is always Blocked.
        if (Metadata.Id == "molds.network.hidden-power")
        {
            var messages = new List<string>(_children.Count);
            foreach (var child in _children)
            {
                try
                {
                    messages.Add((await child.DetectAsync(context, cancellationToken)).Message);
                }
                catch (Exception exception) when (MoldsGenericNicAdmission.IsObservationFailure(exception))
                {
                    // A failed adapter acquisition produced no mutation.
                    messages.Add($"Selected child acquisition failed ({exception.GetType().Name}).");
                }
            }
            return TweakDetection.Blocked(
                $"{string.Join(" ", messages)} Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.");
        }
        // The first child that is Blocked or NotApplicable ends detection with its message
        // prefixed by the composite name, and later children are not asked.
        var detections = new List<TweakDetection>(_children.Count);
        foreach (var child in _children)
        {
            var detection = await child.DetectAsync(context, cancellationToken);
            if (detection.Applicability == Applicability.Blocked)
            {
                return TweakDetection.Blocked($"{Metadata.Name}: {detection.Message}");
            }
            if (detection.Applicability == Applicability.NotApplicable)
            {
                return TweakDetection.NotApplicable($"{Metadata.Name}: {detection.Message}");
            }
            detections.Add(detection);
        }
        // Compliant only when every child is. For example, one compliant child and one applicable
        // child give Applicable.
        return detections.All(item => item.Applicability == Applicability.AlreadyCompliant)
            ? TweakDetection.AlreadyCompliant($"{Metadata.Name} is already enabled.")
            : TweakDetection.Applicable($"{Metadata.Name} is available.");
    }

    public async ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Clears any recorded skip, so a verify after this new backup cannot reuse fingerprints
        // from an older apply.
        InvalidateSkippedVerification();
        if (Metadata.Id == PageCombiningId)
        {
            throw new InvalidOperationException(PageCombiningLimitation);
        }
        if (Metadata.Id == "molds.network.hidden-power")
        {
            throw new InvalidOperationException(
                "Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.");
        }
        // The detection passed in is ignored. Each child is re-detected and backed up in declared
        // order, and an invalid child envelope throws before any composite backup exists.
        var children = new List<MoldsCompositeChildBackup>(_children.Count);
        foreach (var child in _children)
        {
            var childDetection = await child.DetectAsync(context, cancellationToken);
            var childBackup = await child.CaptureBackupAsync(context, childDetection, cancellationToken);
            if (!HasMatchingChildBackup(childBackup, child.Metadata.Id))
            {
                throw new InvalidDataException(
                    $"The exact backup envelope for child '{child.Metadata.Id}' is invalid; no composite backup was published.");
            }
            children.Add(new MoldsCompositeChildBackup(child.Metadata.Id, childBackup));
        }
        // Ordinal keys. ResetReceiptMetadata entries are added after these two fixed keys.
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["source"] = "MOLDS before/after audit",
            ["restore"] = "exact-composite-reverse-order"
        };
        if (ResetReceiptMetadata is not null)
        {
            foreach (var pair in ResetReceiptMetadata)
            {
                metadata.Add(pair.Key, pair.Value);
            }
        }
        // The payload is the serialized MoldsCompositeBackup. RollbackAsync reads it back as the
        // same type and requires schema 1 and this tweak's id.
        return new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(new MoldsCompositeBackup(children)),
            Metadata = metadata
        };
    }

    public async ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        InvalidateSkippedVerification();
        if (Metadata.Id == PageCombiningId)
        {
            return OperationResult.Blocked(PageCombiningLimitation);
        }
        if (Metadata.Id == "molds.network.hidden-power")
        {
            return OperationResult.Blocked(
                "Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.");
        }
        // Tracks whether any child has already changed state. This decides between Blocked, where
        // nothing changed, and Fail, where a partial change remains.
        var earlierChildApplied = false;
        var skipped = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var child in _children)
        {
            var childDetection = await child.DetectAsync(context, cancellationToken);
            // Compliant children are not applied. Only dynamic machine registry children that
            // support skipped verification and report a non-empty fingerprint are recorded for
            // VerifyAsync.
            if (childDetection.Applicability == Applicability.AlreadyCompliant)
            {
                if (child is MoldsDynamicMachineRegistryTweak dynamic
                    && dynamic.SupportsSkippedCompositeApplyVerification
                    && !string.IsNullOrEmpty(childDetection.StateFingerprint))
                {
                    skipped.Add(child.Metadata.Id, childDetection.StateFingerprint);
                }
                continue;
            }
            if (childDetection.Applicability is Applicability.NotApplicable or Applicability.Blocked)
            {
                var message = $"{Metadata.Name} stopped at child '{child.Metadata.Id}': {childDetection.Message}";
                // For example, if child one was applied and child two is Blocked, the result is
                // Fail, because child one's change is left in place.
                return earlierChildApplied ? OperationResult.Fail(message) : OperationResult.Blocked(message);
            }
            var result = await child.ApplyAsync(context, childDetection, cancellationToken);
            if (!result.Success)
            {
                // A child's BlockedBeforeMutation failure becomes Fail once an earlier child has
                // applied. Otherwise the child's own result is returned unchanged.
                return earlierChildApplied && result.BlockedBeforeMutation
                    ? OperationResult.Fail(result.Message)
                    : result;
            }
            earlierChildApplied = true;
        }
        // Cancellation after all children have applied throws before anything is recorded, so the
        // state cleared at the top stays cleared.
        cancellationToken.ThrowIfCancellationRequested();
        // The record is only made under a non-empty transaction id. With nothing recorded, the
        // null context string can never equal a serialized snapshot in VerifyAsync.
        if (skipped.Count > 0 && context.TransactionId != Guid.Empty)
        {
            _skippedVerificationTransaction = context.TransactionId;
            _skippedVerificationContext = SkippedVerificationContext(context);
            _skippedVerificationFingerprints = skipped;
        }
        return OperationResult.Ok($"{Metadata.Name} was applied.");
    }

    public async ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Verify does not clear the skip record, so it can run more than once after one apply.
        if (Metadata.Id == PageCombiningId)
        {
            return OperationResult.Blocked(PageCombiningLimitation);
        }
        if (Metadata.Id == "molds.network.hidden-power")
        {
            return OperationResult.Blocked(
                "Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var child in _children)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each child must first detect as AlreadyCompliant, and the first child that does not
            // fails the whole verification.
            var childDetection = await child.DetectAsync(context, cancellationToken);
            if (childDetection.Applicability != Applicability.AlreadyCompliant)
            {
                return OperationResult.Fail($"{Metadata.Name} verification failed: {childDetection.Message}");
            }
            OperationResult result;
            // The skipped-apply check applies only to a child that ApplyAsync skipped under the
            // same transaction id and an equal context snapshot. Every other child uses its own
            // VerifyAsync.
            if (child is MoldsDynamicMachineRegistryTweak dynamic &&
                dynamic.SupportsSkippedCompositeApplyVerification &&
                _skippedVerificationTransaction == context.TransactionId &&
                _skippedVerificationContext == SkippedVerificationContext(context) &&
                _skippedVerificationFingerprints is not null &&
                _skippedVerificationFingerprints.TryGetValue(child.Metadata.Id, out var skippedFingerprint))
            {
                result = dynamic.VerifySkippedCompositeApply(context, skippedFingerprint, cancellationToken);
            }
            else
            {
                result = await child.VerifyAsync(context, childDetection, cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // A null outcome, or one that claims both success and blocked-before-mutation, is
            // treated as a failure of that child's verification.
            if (result is null || (result.Success && result.BlockedBeforeMutation))
            {
                return OperationResult.Fail($"{Metadata.Name} verification failed for child '{child.Metadata.Id}': invalid verification outcome.");
            }
            if (!result.Success)
            {
                return OperationResult.Fail($"{Metadata.Name} verification failed for child '{child.Metadata.Id}': {result.Message}");
            }
        }
        return OperationResult.Ok($"{Metadata.Name} was verified.");
    }

    public async ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        // Cleared even on the read-only paths, so no earlier apply record survives a rollback.
        InvalidateSkippedVerification();
        if (Metadata.Id == PageCombiningId)
        {
            // The read-only identifiers go to validation-only paths that never call a child's
            // RollbackAsync.
            return RetainUnqualifiedPageCombining(backup);
        }
        if (Metadata.Id == "molds.network.hidden-power")
        {
            return ObserveUnqualifiedHiddenPower(backup);
        }
        // The null check sits after the special branches, because those helpers test backup for
        // null themselves.
        ArgumentNullException.ThrowIfNull(backup);
        if (backup.SchemaVersion != 1 || !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The MOLDS composite backup schema or identity is invalid.");
        }
        var envelope = JsonSerializer.Deserialize<MoldsCompositeBackup>(backup.PayloadJson);
        if (envelope is null)
        {
            throw new InvalidDataException("The MOLDS composite backup could not be read.");
        }
        if (envelope.Children is null)
        {
            throw new InvalidDataException("The MOLDS composite child backups are missing.");
        }
        // Ids must match the declared children exactly, while seen is case-insensitive. An entry
        // that repeats an id in any casing is rejected.
        var expected = _children.Select(child => child.Metadata.Id).ToHashSet(StringComparer.Ordinal);
        var map = new Dictionary<string, MoldsCompositeChildBackup>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any invalid entry aborts before a single child is rolled back, so a malformed envelope
        // changes nothing.
        foreach (var child in envelope.Children)
        {
            if (child is null || string.IsNullOrWhiteSpace(child.TweakId) ||
                !expected.Contains(child.TweakId) || !seen.Add(child.TweakId) ||
                !HasMatchingChildBackup(child.Backup, child.TweakId))
            {
                throw new InvalidDataException("The MOLDS composite child backup identity or representation is invalid.");
            }
            map.Add(child.TweakId, child);
        }

        var failures = new List<string>();
        var restored = 0;
        // Children are restored in reverse of apply order. A missing backup, a failed result or an
        // exception is recorded, and the loop moves on to the remaining children.
        foreach (var child in _children.Reverse())
        {
            if (!map.TryGetValue(child.Metadata.Id, out var childBackup))
            {
                failures.Add($"Exact restore backup for child '{child.Metadata.Id}' is missing.");
                continue;
            }
            try
            {
                // CancellationToken.None keeps a restore from being interrupted part way through.
                // The method's own token is not used on this path.
                var result = await child.RollbackAsync(context, childBackup.Backup, CancellationToken.None);
                if (result.Success)
                {
                    restored++;
                    continue;
                }
                failures.Add($"Child '{child.Metadata.Id}' restore failed: {result.Message}");
            }
            catch (Exception exception)
            {
                failures.Add($"Child '{child.Metadata.Id}' restore threw {exception.GetType().Name}.");
            }
        }

        // For example, three children with one failing restore give "(2/3 children restored)"
        // followed by the collected failure messages.
        if (failures.Count > 0)
        {
            return OperationResult.Fail(
                $"Exact composite restore is incomplete ({restored}/{_children.Count} children restored). {string.Join(" ", failures)}");
        }

        return OperationResult.Ok($"The exact previous state for {Metadata.Name} was restored and verified.");
    }

    private void InvalidateSkippedVerification()
    {
        _skippedVerificationTransaction = Guid.Empty;
        _skippedVerificationContext = null;
        _skippedVerificationFingerprints = null;
    }

    /// <summary>
    /// Snapshots the start time, operating system, version, architecture and elevation as one JSON
    /// string. VerifyAsync compares these strings, so any changed field voids the recorded skips.
    /// </summary>
    private static string SkippedVerificationContext(TweakExecutionContext context) =>
        JsonSerializer.Serialize(new
        {
            context.StartedAtUtc,
            context.System.OperatingSystem,
            OperatingSystemVersion = context.System.OperatingSystemVersion.ToString(),
            context.System.Architecture,
            context.System.IsElevated
        });

    /// <summary>
    /// A loose check: the id must match ordinally, the schema must be 1 or higher and the payload
    /// must not be blank. The payload itself is not parsed here.
    /// </summary>
    private static bool HasMatchingChildBackup(BackupArtifact backup, string childId) =>
        backup is not null &&
        string.Equals(backup.TweakId, childId, StringComparison.Ordinal) &&
        backup.SchemaVersion >= 1 &&
        !string.IsNullOrWhiteSpace(backup.PayloadJson);

    /// <summary>
    /// Validates the historical page-combining envelope structurally before any typed read. Exactly
    /// two children with the two fixed ids are allowed, each once. Every nested backup needs the
    /// required fields with the right JSON kinds, schema 1, a parseable CapturedAtUtc and
    /// string-only metadata. Malformed input throws, and a valid backup still returns Blocked with
    /// nothing restored.
    /// </summary>
    private OperationResult RetainUnqualifiedPageCombining(BackupArtifact backup)
    {
        if (backup is null || backup.TweakId != Metadata.Id || backup.SchemaVersion != 1 ||
            string.IsNullOrWhiteSpace(backup.PayloadJson))
        {
            throw new InvalidDataException("The Page Combining backup identity or schema is invalid.");
        }
        using var envelope = JsonDocument.Parse(backup.PayloadJson);
        MoldsRegistryBundleTweak.RequireFields(envelope.RootElement, "Children");
        var children = envelope.RootElement.GetProperty("Children");
        // Anything other than an array of exactly two entries is rejected, whether a child is
        // missing or an extra one is present.
        if (children.ValueKind != JsonValueKind.Array || children.GetArrayLength() != 2)
        {
            throw new InvalidDataException("Both historical Page Combining child originals are required.");
        }
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in children.EnumerateArray())
        {
            MoldsRegistryBundleTweak.RequireFields(item, "TweakId", "Backup");
            if (item.GetProperty("TweakId").ValueKind != JsonValueKind.String ||
                item.GetProperty("TweakId").GetString() is not
                ("molds.advanced.disable-page-combining.registry" or "molds.advanced.disable-page-combining.mmagent") ||
                !identities.Add(item.GetProperty("TweakId").GetString()!))
            {
                throw new InvalidDataException("A Page Combining child is missing, foreign or duplicated.");
            }
            var childBackup = item.GetProperty("Backup");
            MoldsRegistryBundleTweak.RequireFields(
                childBackup,
                "TweakId", "SchemaVersion", "CapturedAtUtc", "PayloadJson", "Metadata");
            if (childBackup.GetProperty("TweakId").ValueKind != JsonValueKind.String ||
                childBackup.GetProperty("TweakId").GetString() != item.GetProperty("TweakId").GetString() ||
                childBackup.GetProperty("SchemaVersion").ValueKind != JsonValueKind.Number ||
                !childBackup.GetProperty("SchemaVersion").TryGetInt32(out var schemaVersion) ||
                schemaVersion != 1 ||
                childBackup.GetProperty("CapturedAtUtc").ValueKind != JsonValueKind.String ||
                !childBackup.GetProperty("CapturedAtUtc").TryGetDateTimeOffset(out _) ||
                childBackup.GetProperty("PayloadJson").ValueKind != JsonValueKind.String ||
                childBackup.GetProperty("Metadata").ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("The Page Combining child envelope is incomplete.");
            }
            // Metadata names must be unique regardless of case, and every value must be a JSON
            // string.
            var childMetadataNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in childBackup.GetProperty("Metadata").EnumerateObject())
            {
                if (!childMetadataNames.Add(entry.Name) || entry.Value.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException("The Page Combining child metadata is ambiguous.");
                }
            }
        }

        // Both child parsers remain the executable authority for their distinct legacy object shapes.
        var registry = _children.SingleOrDefault(child =>
            child.Metadata.Id == "molds.advanced.disable-page-combining.registry") as MoldsRegistryBundleTweak;
        var mmagent = _children.SingleOrDefault(child =>
            child.Metadata.Id == "molds.advanced.disable-page-combining.mmagent") as MoldsMMAgentTweak;
        // Both backends must be present with these exact types, and the MMAgent backend must
        // report the page-combining capability.
        if (_children.Count != 2 || registry is null || mmagent is null || !mmagent.IsPageCombiningCapability)
        {
            throw new InvalidDataException("The exact Page Combining child backends are required.");
        }
        // Typed deserialization runs only after the raw JSON checks, so the Single lookups below
        // find exactly one entry per id.
        var envelopeObject = JsonSerializer.Deserialize<MoldsCompositeBackup>(backup.PayloadJson) ??
            throw new InvalidDataException("The Page Combining originals could not be read.");
        registry.ReadLegacyBackup(envelopeObject.Children.Single(child =>
            child.TweakId == "molds.advanced.disable-page-combining.registry").Backup);
        var mmagentBackup = envelopeObject.Children.Single(child =>
            child.TweakId == "molds.advanced.disable-page-combining.mmagent").Backup;
        // The MMAgent payload must carry WasEnabled before its backend reads the legacy backup.
        using var mmagentJson = JsonDocument.Parse(mmagentBackup.PayloadJson);
        MoldsRegistryBundleTweak.RequireFields(mmagentJson.RootElement, "WasEnabled");
        mmagent.ReadLegacyBackup(mmagentBackup);
        // Even after both originals parse, the result is Blocked. The originals are kept, not
        // restored.
        return OperationResult.Blocked(PageCombiningLimitation);
    }

    /// <summary>
    /// Applies the same structural checks to the hidden-power envelope, with the nic and ndis child
    /// ids. Each child's backup is then read through its own backend, and each backend's recovery
    /// observation is collected without restoring anything.
    /// </summary>
    private OperationResult ObserveUnqualifiedHiddenPower(BackupArtifact backup)
    {
        if (backup is null || backup.TweakId != Metadata.Id || backup.SchemaVersion != 1 ||
            string.IsNullOrWhiteSpace(backup.PayloadJson))
        {
            throw new InvalidDataException("The hidden-power backup identity or schema is invalid.");
        }
        using var envelope = JsonDocument.Parse(backup.PayloadJson);
        MoldsGenericNicAdmission.RequireFields(envelope.RootElement, "Children");
        var children = envelope.RootElement.GetProperty("Children");
        if (children.ValueKind != JsonValueKind.Array || children.GetArrayLength() != 2)
        {
            throw new InvalidDataException("Both historical hidden-power child backups are required.");
        }
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in children.EnumerateArray())
        {
            MoldsGenericNicAdmission.RequireFields(item, "TweakId", "Backup");
            if (item.GetProperty("TweakId").ValueKind != JsonValueKind.String ||
                item.GetProperty("TweakId").GetString() is not
                ("molds.network.hidden-power.nic" or "molds.network.hidden-power.ndis") ||
                !identities.Add(item.GetProperty("TweakId").GetString()!))
            {
                throw new InvalidDataException("The hidden-power child identity is foreign or duplicated.");
            }
            var childBackup = item.GetProperty("Backup");
            MoldsGenericNicAdmission.RequireFields(
                childBackup,
                "TweakId", "SchemaVersion", "CapturedAtUtc", "PayloadJson", "Metadata");
            if (childBackup.GetProperty("TweakId").ValueKind != JsonValueKind.String ||
                childBackup.GetProperty("TweakId").GetString() != item.GetProperty("TweakId").GetString() ||
                childBackup.GetProperty("SchemaVersion").ValueKind != JsonValueKind.Number ||
                !childBackup.GetProperty("SchemaVersion").TryGetInt32(out var schemaVersion) ||
                schemaVersion != 1 ||
                childBackup.GetProperty("CapturedAtUtc").ValueKind != JsonValueKind.String ||
                !childBackup.GetProperty("CapturedAtUtc").TryGetDateTimeOffset(out _) ||
                childBackup.GetProperty("PayloadJson").ValueKind != JsonValueKind.String ||
                childBackup.GetProperty("Metadata").ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("The hidden-power child backup envelope is incomplete.");
            }
            var childMetadataNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in childBackup.GetProperty("Metadata").EnumerateObject())
            {
                if (!childMetadataNames.Add(entry.Name) || entry.Value.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException("The historical child metadata is ambiguous.");
                }
            }
        }
        var envelopeObject = JsonSerializer.Deserialize<MoldsCompositeBackup>(backup.PayloadJson) ??
            throw new InvalidDataException("The historical hidden-power backup could not be read.");
        var dynamic = _children.SingleOrDefault(child =>
            child.Metadata.Id == "molds.network.hidden-power.nic") as MoldsDynamicMachineRegistryTweak;
        var bundle = _children.SingleOrDefault(child =>
            child.Metadata.Id == "molds.network.hidden-power.ndis") as MoldsRegistryBundleTweak;
        // Exactly two children of the declared backend types are needed for the observation to
        // proceed.
        if (_children.Count != 2 || dynamic is null || bundle is null)
        {
            throw new InvalidDataException("The hidden-power recovery observation requires its exact declared backends.");
        }
        var dynamicState = dynamic.ReadUnqualifiedNicBackup(
            envelopeObject.Children.Single(item => item.TweakId == "molds.network.hidden-power.nic").Backup);
        var bundleState = bundle.ReadLegacyBackup(
            envelopeObject.Children.Single(item => item.TweakId == "molds.network.hidden-power.ndis").Backup);
        var observations = new List<OperationResult>(_children.Count);
        // Observations follow rollback order. With two children checked above, any child that is
        // not ndis is the nic child.
        foreach (var child in _children.Reverse())
        {
            observations.Add(child.Metadata.Id == "molds.network.hidden-power.ndis"
                ? bundle.ObserveUnqualifiedNdisRecovery(bundleState)
                : dynamic.ObserveUnqualifiedNicRecovery(dynamicState));
        }
        var message = string.Join(" ", observations.Select(result => result.Message));
        // Fail if any observation reports something other than blocked-before-mutation. Otherwise
        // the combined messages come back as Blocked.
        return observations.Any(result => !result.BlockedBeforeMutation)
            ? OperationResult.Fail(message)
            : OperationResult.Blocked(message);
    }
}
