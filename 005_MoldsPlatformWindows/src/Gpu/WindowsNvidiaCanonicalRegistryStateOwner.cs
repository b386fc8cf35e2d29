/*
 * Keeps one machine-wide Registry DWORD, the `RMElcg` value set to `0x55555555`, on every resolved
 * NVIDIA display-adapter key, and shares it among named consumers so the first one applies it and
 * the last one restores what was there before. `Acquire` and `Release` take a lock file, resolve
 * the live adapter targets, and then reconcile the persisted JSON state document, finishing any
 * interrupted apply or restore. Only after that do they join, apply, retain or restore. The
 * document records, for each target, the exact baseline snapshot, the adapter fingerprint and the
 * value this code writes, along with the consumer list and a lifecycle state. The lifecycle state
 * is saved durably before each Registry change, so an interruption leaves a record the next call
 * can act on. `DetectConsumer` reads the same targets and document without taking the lock or
 * writing anything.
 */
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Molds.Core.Gpu;
using Molds.Core.Storage;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Owns the machine-wide singular NVIDIA RMElcg Registry state.
/// </summary>
/// <remarks>
/// The authority is deliberately narrow: one canonical display-adapter HKLM path, one Registry fingerprint,
/// one RMElcg DWORD, and MOLDS' own exactly captured/owned-applied value snapshot. No broader NVIDIA component
/// is inferred from RMElcg, and this owner never writes another state's Registry identity.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsNvidiaCanonicalRegistryStateOwner
{
    /// <summary>
    /// A loaded document must carry exactly this number. Any other value fails
    /// `ValidateDocumentHeader` as an unsupported schema, and no Registry write follows.
    /// </summary>
    private const int SchemaVersion = 2;
    /// <summary>
    /// This text is written into every captured document and compared ordinally on load. Changing
    /// even one character makes every existing document fail the authority-boundary check.
    /// </summary>
    private const string AuthorityBoundary =
        "Canonical NVIDIA Registry state; the machine-scope state document coordinates consumers, " +
        "while the fixed HKLM display-adapter path, fingerprint, value name and owned-applied snapshot authorize restore.";
    /// <summary>
    /// This string is persisted and compared in the same way. It names the folder that
    /// `GetStorageDirectory` builds from `CommonApplicationData`.
    /// </summary>
    private const string MachineStorageAuthority =
        @"CommonApplicationData\MoldsTweaksSuite\Gpu\CanonicalOwnership";
    private const string PreparingLifecycleCompatibilityMessage =
        "Preparing is accepted only as a persisted compatibility/recovery state from interrupted canonical ownership preparation.";
    /// <summary>
    /// Supplies the state id, value name and desired DWORD. These three values drive the file
    /// paths, the target mutations and the header drift check.
    /// </summary>
    private readonly NvidiaCanonicalRegistryStateDefinition _definition;

    /// <summary>
    /// Initialises the owner for the supplied canonical state definition.
    /// </summary>
    /// <param name="definition">Definition.</param>
    public WindowsNvidiaCanonicalRegistryStateOwner(NvidiaCanonicalRegistryStateDefinition definition)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
    }

    /// <summary>
    /// Creates the singular RMElcg canonical-state owner.
    /// </summary>
    /// <returns>The configured owner.</returns>
    public static WindowsNvidiaCanonicalRegistryStateOwner CreateRmElcgOwner()
    {
        // These three values must agree with the literals `"RMElcg"` and `0x55555555` that
        // `IsCanonicalBackupValue` checks. Otherwise every captured value would later be rejected
        // as not canonical.
        return new WindowsNvidiaCanonicalRegistryStateOwner(
            new NvidiaCanonicalRegistryStateDefinition(
                "nvidia.engine-clocks.rmelcg",
                "RMElcg",
                0x55555555));
    }

    /// <summary>
    /// Detects one consumer's fail-open activation without changing Registry or state files.
    /// </summary>
    /// <param name="consumerId">Stable consumer identifier.</param>
    /// <returns>Coordinator consumer state.</returns>
    public NvidiaCanonicalRegistryConsumerState DetectConsumer(string consumerId)
    {
        // Only null or whitespace ids are rejected here. Nothing is locked, created or written on
        // any path through this method.
        ArgumentException.ThrowIfNullOrWhiteSpace(consumerId);
        // Targets are resolved before storage or the document is examined. An unreadable adapter
        // list is therefore reported ahead of any file problem.
        NvidiaCanonicalRegistryMutationResolution targetResolution = ResolveTargets();
        if (!targetResolution.IsAuthoritative)
        {
            return new NvidiaCanonicalRegistryConsumerState(false, false, false, false, targetResolution.FailureReason);
        }

        IReadOnlyList<NvidiaCanonicalRegistryMutation> targets = targetResolution.Mutations;
        // This check must come before `All` below, because `All` over an empty list returns `true`
        // and would report the value as desired on a machine with no adapter.
        if (targets.Count == 0)
        {
            return new NvidiaCanonicalRegistryConsumerState(false, false, false, false, "No active NVIDIA display adapter was found.");
        }

        // `desired` is `true` only when every target key currently holds a DWORD equal to
        // `0x55555555`. For example, with two adapters where one holds the value and the other
        // lacks it, the result is `false`.
        bool desired = targets.All(IsDesired);
        string statePath = GetStatePath(_definition.StateId);

        // Reading GPU targets and state creates no directories and opens no lock.
        // Storage defects therefore come only from an already present state/lock path.
        NvidiaCanonicalRegistryStorageSecurityResult storageSecurity = EnsureProtectedStorage();
        // A storage failure still reports the live `desired` result, but the first field stays
        // `false` so callers do not treat the consumer data as authoritative.
        if (!storageSecurity.Success)
        {
            return new NvidiaCanonicalRegistryConsumerState(false, desired, false, false, storageSecurity.Message);
        }

        // A missing state file is not a failure: it yields a successful load with a null document,
        // meaning no ownership is persisted.
        NvidiaCanonicalRegistryLoadResult documentResult = TryLoadDocument(statePath);
        if (!documentResult.Success)
        {
            // Corruption is reported only after a resolved managed target has been asserted current.
            // Missing GPU targets deliberately preserve the authoritative missing-target status above.
            return new NvidiaCanonicalRegistryConsumerState(false, desired, false, false, documentResult.FailureReason);
        }

        NvidiaCanonicalRegistryBackupDocument? document = documentResult.Document;
        // The ownership check runs only when a document exists. It compares the persisted adapter
        // identities with the live targets and fails if they differ in count or identity.
        if (document is not null
            && !DocumentOwnsTargets(document, targets, out string ownershipFailure))
        {
            return new NvidiaCanonicalRegistryConsumerState(false, desired, false, false, ownershipFailure);
        }

        // Any non-Active state, including an interrupted `Applying` or `Restoring`, is only
        // reported here. Repairing it happens inside `ReconcilePersistedState`, under the lock
        // taken by `Acquire` or `Release`.
        if (document is not null && document.LifecycleState != NvidiaCanonicalRegistryLifecycleState.Active)
        {
            return new NvidiaCanonicalRegistryConsumerState(
                false,
                desired,
                false,
                false,
                $"Canonical NVIDIA RMElcg ownership is {document.LifecycleState} and requires reconciliation before it can be used.");
        }

        // With no document the consumer set is empty. The result is then authoritative, with the
        // consumer inactive and no consumers listed.
        NvidiaCanonicalRegistryConsumerSet consumers = document is null
            ? new NvidiaCanonicalRegistryConsumerSet(Array.Empty<string>())
            : new NvidiaCanonicalRegistryConsumerSet(document.ActiveConsumers);
        bool consumerActive = NvidiaCanonicalRegistryConsumerPolicy.Contains(consumers, consumerId);
        // The fields are, in order: authoritative, live value desired, this consumer listed, and
        // any consumer listed. The message is chosen from `desired` first. For example, `desired`
        // true with the consumer absent gives "active without this consumer".
        return new NvidiaCanonicalRegistryConsumerState(
            true,
            desired,
            consumerActive,
            consumers.ActiveConsumers.Count > 0,
            desired
                ? consumerActive
                    ? "Canonical NVIDIA RMElcg state is active for this consumer."
                    : "Canonical NVIDIA RMElcg state is active without this consumer."
                : "Canonical NVIDIA RMElcg state is inactive.");
    }

    /// <summary>
    /// Adds one supported consumer and applies the canonical RMElcg value once.
    /// </summary>
    /// <param name="consumerId">Supported consumer identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Operation result.</returns>
    public NvidiaCanonicalRegistryOperationResult Acquire(
        string consumerId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Normalization runs before the lock is taken, and its result is not used. Only an
            // exception it raises can affect the call.
            NvidiaCanonicalRegistryConsumerPolicy.Normalize(new[] { consumerId });
            using NvidiaCanonicalRegistryOperationLease gate = AcquireOperationGate(cancellationToken);
            return AcquireCore(consumerId, cancellationToken);
        }
        catch (Exception exception) when (IsExpectedPersistenceFailure(exception))
        {
            return Blocked(
                $"Canonical NVIDIA RMElcg ownership gate or state could not be opened ({exception.GetType().Name}).");
        }
    }

    /// <summary>
    /// Removes one supported consumer and restores only while the final consumer releases.
    /// </summary>
    /// <param name="consumerId">Supported consumer identifier.</param>
    /// <param name="compareBeforeRestore">Whether final-release restore must preserve external changes.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Operation result.</returns>
    public NvidiaCanonicalRegistryOperationResult Release(
        string consumerId,
        bool compareBeforeRestore,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // As in `Acquire`, only an exception from normalization matters here. Its return value
            // is discarded.
            NvidiaCanonicalRegistryConsumerPolicy.Normalize(new[] { consumerId });
            using NvidiaCanonicalRegistryOperationLease gate = AcquireOperationGate(cancellationToken);
            return ReleaseCore(consumerId, compareBeforeRestore, cancellationToken);
        }
        catch (Exception exception) when (IsExpectedPersistenceFailure(exception))
        {
            return Blocked(
                $"Canonical NVIDIA RMElcg ownership gate or state could not be opened ({exception.GetType().Name}).");
        }
    }

    /// <summary>
    /// The steps run in a fixed order: resolve targets, check administrator rights, then reconcile
    /// the document. After that, either join the existing ownership without a Registry write, or
    /// capture the baseline and apply the value for the first consumer.
    /// </summary>
    private NvidiaCanonicalRegistryOperationResult AcquireCore(
        string consumerId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        NvidiaCanonicalRegistryMutationResolution targetResolution = ResolveTargets();
        if (!targetResolution.IsAuthoritative)
        {
            return Blocked(targetResolution.FailureReason);
        }

        IReadOnlyList<NvidiaCanonicalRegistryMutation> targets = targetResolution.Mutations;
        if (targets.Count == 0)
        {
            return Blocked("No active NVIDIA display adapter was found.");
        }

        // The administrator check comes after target resolution, so a machine without an NVIDIA
        // adapter reports that first. It comes before reconciliation, so a non-elevated call
        // leaves the document untouched.
        if (!IsAdministrator())
        {
            return Blocked("Run MOLDS as administrator to change NVIDIA driver settings.");
        }

        string statePath = GetStatePath(_definition.StateId);
        // Reconciliation may itself write the Registry, restoring an interrupted apply or restore.
        // It returns a null document when nothing is owned afterwards, and an Active document
        // otherwise.
        NvidiaCanonicalRegistryReconciliationResult reconciliation =
            ReconcilePersistedState(statePath, targets);
        if (!reconciliation.Success)
        {
            return Blocked(reconciliation.Message);
        }

        NvidiaCanonicalRegistryBackupDocument? active = reconciliation.Document;
        // This is the join path. The value is already applied, so only the consumer list in the
        // file may change.
        if (active is not null)
        {
            // If the live value has drifted from `0x55555555`, the new consumer is refused. The
            // result is a plain failure, not `Blocked`, and the document is left as it is.
            bool liveSetMatches = targets.All(IsDesired);
            if (!liveSetMatches)
            {
                return new NvidiaCanonicalRegistryOperationResult(
                    false,
                    false,
                    "Canonical NVIDIA RMElcg was changed outside MOLDS; no additional consumer was acquired.",
                    false);
            }

            NvidiaCanonicalRegistryConsumerSet currentConsumers = new(active.ActiveConsumers);
            NvidiaCanonicalRegistryConsumerSet nextConsumers =
                NvidiaCanonicalRegistryConsumerPolicy.Acquire(currentConsumers, consumerId);
            // The file is rewritten only when the policy actually changed the list under ordinal
            // comparison. Acquiring twice with the same id is then a no-op on disk.
            if (!currentConsumers.ActiveConsumers.SequenceEqual(
                    nextConsumers.ActiveConsumers,
                    StringComparer.Ordinal))
            {
                // The `with` copy keeps the baseline snapshots and fingerprints. It sets the new
                // consumer list and clears the pending and compare flags required by the Active
                // lifecycle rule.
                SaveDocumentDurably(
                    statePath,
                    active with
                    {
                        ActiveConsumers = nextConsumers.ActiveConsumers,
                        PendingConsumerId = null,
                        CompareBeforeRestore = false,
                        LifecycleState = NvidiaCanonicalRegistryLifecycleState.Active
                    });
            }
            return new NvidiaCanonicalRegistryOperationResult(
                true,
                true,
                $"Canonical NVIDIA RMElcg requirement is active for {consumerId}.",
                false);
        }

        // For the first consumer, the policy builds the initial set from an empty one. The
        // resulting list contains `consumerId`, which satisfies the `Applying` rule of a non-empty
        // list plus a pending id.
        NvidiaCanonicalRegistryConsumerSet emptySet =
            NvidiaCanonicalRegistryConsumerPolicy.Acquire(
                new NvidiaCanonicalRegistryConsumerSet(Array.Empty<string>()),
                consumerId);
        // Capture reads each target's current value as the baseline before any write. A vanished
        // key or failed fingerprint throws here, before any file or Registry write, and the
        // exception reaches `Acquire`'s `catch`.
        NvidiaCanonicalRegistryBackupDocument preparing = CaptureDocument(
            targets,
            emptySet.ActiveConsumers,
            NvidiaCanonicalRegistryLifecycleState.Applying,
            consumerId,
            false);
        // The `Applying` record is on disk before the first `SetValue`. If the process stops
        // mid-apply, the next reconciliation finds it and either promotes or restores.
        SaveDocumentDurably(statePath, preparing);

        try
        {
            // `ApplyTargets` can throw `OperationCanceledException`, which this `catch` does not
            // take. It then propagates to `Acquire`, the caller gets `Blocked`, and the `Applying`
            // record stays on disk for the next reconciliation to resolve.
            ApplyTargets(targets, cancellationToken);
            // Every target is re-read after writing. If even one does not hold the desired DWORD,
            // the state moves to `Restoring` and the whole capture is rolled back.
            if (!targets.All(IsDesired))
            {
                SaveDocumentDurably(
                    statePath,
                    preparing with
                    {
                        LifecycleState = NvidiaCanonicalRegistryLifecycleState.Restoring,
                        CompareBeforeRestore = false
                    });
                // `false` means the rollback is decided without the option to preserve external
                // changes that `Release` callers may request.
                NvidiaCanonicalRegistryRestoreReport rollback = RestoreDocument(preparing, false);
                // On a full rollback the state file is deleted, so no ownership remains. Otherwise
                // a `RecoveryRequired` record is attempted.
                CompleteRestoreOrMarkRecoveryRequired(statePath, preparing, rollback);
                return new NvidiaCanonicalRegistryOperationResult(
                    false,
                    false,
                    "Canonical NVIDIA RMElcg verification failed; the exact baseline restore was attempted.",
                    false);
            }

            // The same captured document becomes Active. Its consumer list already contains
            // `consumerId`, so only the pending id and compare flag need clearing.
            SaveDocumentDurably(
                statePath,
                preparing with
                {
                    LifecycleState = NvidiaCanonicalRegistryLifecycleState.Active,
                    PendingConsumerId = null,
                    CompareBeforeRestore = false
                });
            return new NvidiaCanonicalRegistryOperationResult(
                true,
                true,
                $"Canonical NVIDIA RMElcg requirement was applied for {consumerId}.",
                false);
        }
        catch (Exception exception) when (IsExpectedRegistryFailure(exception))
        {
            // The save may fail. The swallowing helper lets the rollback below still run even when
            // the `Restoring` transition cannot be persisted.
            TryPersistRecoveryTransition(
                statePath,
                preparing with
                {
                    LifecycleState = NvidiaCanonicalRegistryLifecycleState.Restoring,
                    CompareBeforeRestore = false
                });
            // The rollback runs from the in-memory `preparing` document, so it does not depend on
            // whether the transition above reached disk.
            NvidiaCanonicalRegistryRestoreReport rollback = RestoreDocument(preparing, false);
            CompleteRestoreOrMarkRecoveryRequired(statePath, preparing, rollback);
            return new NvidiaCanonicalRegistryOperationResult(
                false,
                false,
                $"Canonical NVIDIA RMElcg apply failed ({exception.GetType().Name}); rollback {rollback.FormatOutcome()}.",
                false);
        }
    }

    /// <summary>
    /// Targets and reconciliation come first, so an interrupted state is resolved even when the
    /// release itself turns out to be a no-op. The administrator check follows reconciliation and
    /// precedes any consumer change.
    /// </summary>
    private NvidiaCanonicalRegistryOperationResult ReleaseCore(
        string consumerId,
        bool compareBeforeRestore,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string statePath = GetStatePath(_definition.StateId);
        NvidiaCanonicalRegistryMutationResolution targetResolution = ResolveTargets();
        if (!targetResolution.IsAuthoritative)
        {
            return Blocked(targetResolution.FailureReason);
        }

        NvidiaCanonicalRegistryReconciliationResult reconciliation =
            ReconcilePersistedState(statePath, targetResolution.Mutations);
        if (!reconciliation.Success)
        {
            return Blocked(reconciliation.Message);
        }

        NvidiaCanonicalRegistryBackupDocument? active = reconciliation.Document;
        // With no persisted ownership the release succeeds as a no-op. The second field is `false`
        // because nothing is held.
        if (active is null)
        {
            return new NvidiaCanonicalRegistryOperationResult(
                true,
                false,
                $"Canonical NVIDIA RMElcg had no persisted ownership for {consumerId}; no Registry value was changed.",
                false);
        }

        if (!IsAdministrator())
        {
            return Blocked("Run MOLDS as administrator to restore NVIDIA driver settings.");
        }

        NvidiaCanonicalRegistryReleasePlan plan = NvidiaCanonicalRegistryConsumerPolicy.Release(
            new NvidiaCanonicalRegistryConsumerSet(active.ActiveConsumers),
            consumerId);
        // Releasing an id that is not in the list changes nothing. The result reports whether the
        // live value is currently desired.
        if (plan.Disposition == NvidiaCanonicalRegistryReleaseDisposition.ConsumerNotActive)
        {
            return new NvidiaCanonicalRegistryOperationResult(
                true,
                targetResolution.Mutations.All(IsDesired),
                $"Canonical NVIDIA RMElcg consumer {consumerId} was not active; no Registry value was changed.",
                false);
        }

        // Other consumers remain, so only the file is rewritten with the shorter list, and the
        // Registry keeps the applied value.
        if (plan.Disposition == NvidiaCanonicalRegistryReleaseDisposition.Retain)
        {
            SaveDocumentDurably(
                statePath,
                active with
                {
                    ActiveConsumers = plan.RemainingConsumers,
                    PendingConsumerId = null,
                    CompareBeforeRestore = false,
                    LifecycleState = NvidiaCanonicalRegistryLifecycleState.Active
                });
            return new NvidiaCanonicalRegistryOperationResult(
                true,
                targetResolution.Mutations.All(IsDesired),
                "Canonical NVIDIA RMElcg remains applied because another MOLDS consumer still requires it.",
                false);
        }

        // For the final consumer, the `Restoring` record must have an empty consumer list, which
        // its lifecycle rule requires. It also stores the caller's compare flag, so an interrupted
        // restore resumes under the same policy in `ReconcileInterruptedRestore`.
        NvidiaCanonicalRegistryBackupDocument restoring = active with
        {
            ActiveConsumers = Array.Empty<string>(),
            PendingConsumerId = null,
            CompareBeforeRestore = compareBeforeRestore,
            LifecycleState = NvidiaCanonicalRegistryLifecycleState.Restoring
        };
        SaveDocumentDurably(statePath, restoring);
        // The restore visits every value and counts outcomes rather than stopping at the first
        // failure.
        NvidiaCanonicalRegistryRestoreReport report = RestoreDocument(restoring, compareBeforeRestore);
        // Any stale or failed target leaves the state as `RecoveryRequired`. Later reconciliations
        // then refuse automatic writes until the file is dealt with.
        if (report.UnresolvedFailureCount > 0)
        {
            SaveDocumentDurably(
                statePath,
                restoring with { LifecycleState = NvidiaCanonicalRegistryLifecycleState.RecoveryRequired });
            return new NvidiaCanonicalRegistryOperationResult(
                false,
                targetResolution.Mutations.All(IsDesired),
                "Canonical NVIDIA RMElcg final-consumer restore attempted every target: " +
                report.FormatCounts() + "; " + string.Join("; ", report.Failures),
                false);
        }

        // Deleting the file is what marks ownership as gone. The next `Acquire` will capture a
        // fresh baseline.
        DeleteIfExists(statePath);
        return new NvidiaCanonicalRegistryOperationResult(
            true,
            false,
            report.PreservedExternalCount > 0
                ? "Canonical NVIDIA RMElcg ownership was released; externally changed value(s) were preserved."
                : "Canonical NVIDIA RMElcg ownership was released and the exact baseline was restored.",
            false);
    }

    /// <summary>
    /// Returns one of three outcomes. `Ready(null)` means nothing is owned, either because no file
    /// existed or because an interrupted operation was fully restored. `Ready(document)` means
    /// Active ownership. `Failed` leaves the Registry untouched unless a restore was attempted.
    /// </summary>
    private NvidiaCanonicalRegistryReconciliationResult ReconcilePersistedState(
        string path,
        IReadOnlyList<NvidiaCanonicalRegistryMutation> targets)
    {
        NvidiaCanonicalRegistryStorageSecurityResult storageSecurity = EnsureProtectedStorage();
        if (!storageSecurity.Success)
        {
            return NvidiaCanonicalRegistryReconciliationResult.Failed(storageSecurity.Message);
        }

        NvidiaCanonicalRegistryLoadResult loadResult = TryLoadDocument(path);
        if (!loadResult.Success)
        {
            return NvidiaCanonicalRegistryReconciliationResult.Failed(loadResult.FailureReason);
        }

        NvidiaCanonicalRegistryBackupDocument? document = loadResult.Document;
        if (document is null)
        {
            return NvidiaCanonicalRegistryReconciliationResult.Ready(null);
        }

        // Persisted identities must still match the live adapters before any lifecycle repair.
        // Recovery therefore never writes to a key that now belongs to a different or
        // re-enumerated adapter.
        if (!DocumentOwnsTargets(document, targets, out string ownershipFailure))
        {
            return NvidiaCanonicalRegistryReconciliationResult.Failed(ownershipFailure);
        }

        switch (document.LifecycleState)
        {
            case NvidiaCanonicalRegistryLifecycleState.Active:
                return NvidiaCanonicalRegistryReconciliationResult.Ready(document);

            // `Preparing` is not written by this class, but a loaded document in that state is
            // repaired exactly like `Applying`.
            case NvidiaCanonicalRegistryLifecycleState.Preparing:
            case NvidiaCanonicalRegistryLifecycleState.Applying:
                return ReconcileInterruptedApply(path, document);

            case NvidiaCanonicalRegistryLifecycleState.Restoring:
                return ReconcileInterruptedRestore(path, document);

            // `RecoveryRequired` is terminal here. Both `Acquire` and `Release` are blocked with
            // this message until the document changes.
            case NvidiaCanonicalRegistryLifecycleState.RecoveryRequired:
                return NvidiaCanonicalRegistryReconciliationResult.Failed(
                    "Canonical NVIDIA RMElcg ownership is in RecoveryRequired state; no automatic Registry write will be attempted.");

            default:
                return NvidiaCanonicalRegistryReconciliationResult.Failed(
                    $"Canonical NVIDIA RMElcg ownership has unsupported lifecycle state '{document.LifecycleState}'.");
        }
    }

    /// <summary>
    /// Each value is checked against its baseline first, then against the applied value. For
    /// example, if two adapters were being written and the process stopped after the first
    /// `SetValue`, neither check holds for all values, so the mixed state is restored.
    /// </summary>
    private NvidiaCanonicalRegistryReconciliationResult ReconcileInterruptedApply(
        string path,
        NvidiaCanonicalRegistryBackupDocument document)
    {
        // All values still at baseline means no effective change was made. A baseline that already
        // equalled `0x55555555` also lands here, so the file is simply dropped.
        if (AllValuesMatch(document.Values, value => value.Snapshot))
        {
            DeleteIfExists(path);
            return NvidiaCanonicalRegistryReconciliationResult.Ready(null);
        }

        // All values applied means the apply finished but its Active save did not. The consumer
        // captured with the document is kept, and the pending id is cleared.
        if (AllValuesMatch(document.Values, value => value.OwnedAppliedState))
        {
            NvidiaCanonicalRegistryBackupDocument active = document with
            {
                LifecycleState = NvidiaCanonicalRegistryLifecycleState.Active,
                PendingConsumerId = null,
                CompareBeforeRestore = false
            };
            SaveDocumentDurably(path, active);
            return NvidiaCanonicalRegistryReconciliationResult.Ready(active);
        }

        // The `Restoring` record is saved before restore writes, so a second interruption resumes
        // through `ReconcileInterruptedRestore`.
        NvidiaCanonicalRegistryBackupDocument restoring = document with
        {
            LifecycleState = NvidiaCanonicalRegistryLifecycleState.Restoring,
            CompareBeforeRestore = false
        };
        SaveDocumentDurably(path, restoring);
        NvidiaCanonicalRegistryRestoreReport report = RestoreDocument(restoring, false);
        // A fully resolved restore removes the file. The caller then proceeds as if no ownership
        // had existed.
        if (report.UnresolvedFailureCount == 0)
        {
            DeleteIfExists(path);
            return NvidiaCanonicalRegistryReconciliationResult.Ready(null);
        }

        SaveDocumentDurably(
            path,
            restoring with { LifecycleState = NvidiaCanonicalRegistryLifecycleState.RecoveryRequired });
        return NvidiaCanonicalRegistryReconciliationResult.Failed(
            "Interrupted canonical NVIDIA RMElcg apply could not be fully restored: " + report.FormatCounts() + ".");
    }

    /// <summary>
    /// An interrupted restore resumes with the compare flag that was persisted when it began. If
    /// the values are already at baseline, only the file is removed.
    /// </summary>
    private NvidiaCanonicalRegistryReconciliationResult ReconcileInterruptedRestore(
        string path,
        NvidiaCanonicalRegistryBackupDocument document)
    {
        if (AllValuesMatch(document.Values, value => value.Snapshot))
        {
            DeleteIfExists(path);
            return NvidiaCanonicalRegistryReconciliationResult.Ready(null);
        }

        // When compare is on, externally changed values may be preserved, and those count as
        // resolved.
        NvidiaCanonicalRegistryRestoreReport report = RestoreDocument(document, document.CompareBeforeRestore);
        if (report.UnresolvedFailureCount == 0)
        {
            DeleteIfExists(path);
            return NvidiaCanonicalRegistryReconciliationResult.Ready(null);
        }

        SaveDocumentDurably(
            path,
            document with { LifecycleState = NvidiaCanonicalRegistryLifecycleState.RecoveryRequired });
        return NvidiaCanonicalRegistryReconciliationResult.Failed(
            "Interrupted canonical NVIDIA RMElcg restore could not be completed: " + report.FormatCounts() + ".");
    }

    /// <summary>
    /// Adapter keys are sorted by path, ignoring case, so apply and capture visit them in a stable
    /// order. Each key becomes an `HKLM` mutation carrying the definition's value name and DWORD,
    /// plus the adapter target used for fingerprint checks.
    /// </summary>
    private NvidiaCanonicalRegistryMutationResolution ResolveTargets()
    {
        NvidiaDisplayAdapterTargetResolution targetResolution = WindowsNvidiaDisplayAdapterResolver.ResolveTargets();
        // A non-authoritative adapter read becomes an inconclusive resolution with no mutations.
        // Every caller stops on it before touching files or the Registry.
        if (!targetResolution.IsAuthoritative)
        {
            return NvidiaCanonicalRegistryMutationResolution.Inconclusive(
                "NVIDIA display adapter targets could not be read authoritatively: " +
                targetResolution.FailureReason);
        }

        NvidiaDisplayAdapterTarget[] resolvedTargets = targetResolution.Targets
            .OrderBy(target => target.KeyPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return NvidiaCanonicalRegistryMutationResolution.Success(resolvedTargets
            .Select(target => new NvidiaCanonicalRegistryMutation(
                "HKLM",
                target.KeyPath,
                _definition.ValueName,
                _definition.DesiredDword,
                target))
            .ToArray());
    }

    /// <summary>
    /// The document carries the current schema, definition values, capture time and both authority
    /// strings. A later load compares these fields exactly against the running constants.
    /// </summary>
    private NvidiaCanonicalRegistryBackupDocument CaptureDocument(
        IReadOnlyList<NvidiaCanonicalRegistryMutation> targets,
        IReadOnlyList<string> activeConsumers,
        NvidiaCanonicalRegistryLifecycleState lifecycleState,
        string? pendingConsumerId,
        bool compareBeforeRestore)
    {
        return new NvidiaCanonicalRegistryBackupDocument(
            SchemaVersion,
            _definition.StateId,
            _definition.ValueName,
            _definition.DesiredDword,
            DateTimeOffset.UtcNow,
            targets.Select(Capture).ToArray(),
            NvidiaCanonicalRegistryConsumerPolicy.Normalize(activeConsumers),
            pendingConsumerId,
            lifecycleState,
            compareBeforeRestore,
            MachineStorageAuthority,
            AuthorityBoundary);
    }

    /// <summary>
    /// The key is opened read-only and its fingerprint checked. The value's exact current form is
    /// recorded as the baseline, and the applied value is recorded as a DWORD `0x55555555`.
    /// </summary>
    private NvidiaCanonicalRegistryBackupValue Capture(NvidiaCanonicalRegistryMutation target)
    {
        using RegistryKey baseKey = OpenBaseKey(target.Hive);
        using RegistryKey key = baseKey.OpenSubKey(target.KeyPath, false)
            ?? throw new InvalidOperationException(
                "NVIDIA display adapter Registry key '" + target.KeyPath + "' disappeared before capture.");

        // A mismatch throws `InvalidOperationException`, so a key that was rebound after
        // resolution is never recorded as a baseline.
        ValidateAdapterFingerprint(target, key, "resolved NVIDIA adapter");
        RegistryValueSnapshot snapshot = ExactRegistryValueStore.Capture(key, target.ValueName);
        // Only a DWORD or an absent value is accepted as a baseline. For example, an existing
        // string-typed `RMElcg` throws `InvalidDataException` and blocks the acquire.
        ValidateCanonicalSnapshotShape(target.ValueName, snapshot);
        // `KeyExisted` is always `true` here because the key was just opened.
        // `IsCanonicalBackupValue` requires it on load.
        return new NvidiaCanonicalRegistryBackupValue(
            target.Hive,
            target.KeyPath,
            target.ValueName,
            target.DesiredDword,
            true,
            snapshot,
            new NvidiaCanonicalRegistryAdapterFingerprint(
                target.AdapterTarget.AdapterFingerprint,
                target.AdapterTarget.DisplayName,
                target.AdapterTarget.DriverVersion,
                target.AdapterTarget.DriverInf,
                target.AdapterTarget.VendorStatus,
                target.KeyPath,
                target.ValueName),
            ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.DWord, target.DesiredDword));
    }

    /// <summary>
    /// The apply runs in two passes. Every key is opened writable and fingerprint-checked before
    /// anything is written, so a missing or mismatched key aborts with no value changed. Then each
    /// key is re-validated, written and flushed.
    /// </summary>
    private static void ApplyTargets(
        IReadOnlyList<NvidiaCanonicalRegistryMutation> targets,
        CancellationToken cancellationToken)
    {
        List<NvidiaCanonicalOpenedMutationTarget> opened = new();
        try
        {
            foreach (NvidiaCanonicalRegistryMutation target in targets)
            {
                // Cancellation is checked between keys. It can end the second pass after some
                // targets were written, and those are covered by the `Applying` record already on
                // disk.
                cancellationToken.ThrowIfCancellationRequested();
                opened.Add(new NvidiaCanonicalOpenedMutationTarget(
                    target,
                    OpenMutationKeyForApply(target)));
            }

            foreach (NvidiaCanonicalOpenedMutationTarget item in opened)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The fingerprint is checked again just before the write, in case the key changed
                // between the two passes.
                ValidateAdapterFingerprint(item.Target, item.Key, "resolved NVIDIA adapter");
                item.Key.SetValue(item.Target.ValueName, item.Target.DesiredDword, RegistryValueKind.DWord);
                // `Flush` pushes the written value to the hive before the verification read in
                // `AcquireCore`.
                item.Key.Flush();
            }
        }
        finally
        {
            // Every key opened in the first pass is disposed, whether the writes succeeded or
            // threw.
            foreach (NvidiaCanonicalOpenedMutationTarget item in opened)
            {
                item.Key.Dispose();
            }
        }
    }

    /// <summary>
    /// The caller owns and must dispose the returned writable key. If validation throws, the key is
    /// disposed here so its handle is not left open.
    /// </summary>
    private static RegistryKey OpenMutationKeyForApply(NvidiaCanonicalRegistryMutation target)
    {
        using RegistryKey baseKey = OpenBaseKey(target.Hive);
        RegistryKey key = baseKey.OpenSubKey(target.KeyPath, true)
            ?? throw new InvalidOperationException(
                "NVIDIA display adapter Registry key '" + target.KeyPath + "' disappeared before mutation.");
        try
        {
            ValidateAdapterFingerprint(target, key, "resolved NVIDIA adapter");
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Each backup value is handled independently and the loop never stops early. An invalid value,
    /// a missing key or a fingerprint mismatch is recorded as stale, and expected Registry
    /// exceptions are recorded as restore failures.
    /// </summary>
    private static NvidiaCanonicalRegistryRestoreReport RestoreDocument(
        NvidiaCanonicalRegistryBackupDocument document,
        bool compareBeforeRestore)
    {
        NvidiaCanonicalRegistryRestoreReport report = new();
        foreach (NvidiaCanonicalRegistryBackupValue backup in document.Values)
        {
            try
            {
                // Values are re-validated here because a document in `Restoring` may have been
                // loaded from disk.
                if (!IsCanonicalBackupValue(backup, out string backupFailure))
                {
                    report.AddStaleFailure(backup.KeyPath + ": " + backupFailure);
                    continue;
                }

                using RegistryKey baseKey = OpenBaseKey(backup.Hive);
                using RegistryKey? key = baseKey.OpenSubKey(backup.KeyPath, true);
                if (key is null)
                {
                    report.AddStaleFailure(backup.KeyPath + ": NVIDIA adapter Registry key is missing");
                    continue;
                }

                if (!ValidateBackupAdapterFingerprint(backup, key, out string fingerprintFailure))
                {
                    report.AddStaleFailure(backup.KeyPath + ": " + fingerprintFailure);
                    continue;
                }

                // The policy receives the key path, a present flag, whether the live value matches
                // the baseline, whether it matches the applied value, and the compare flag. It
                // chooses one of four dispositions.
                NvidiaDynamicRegistryRestoreTargetDecision decision =
                    NvidiaDynamicRegistryRestorePolicy.Decide(
                        new NvidiaDynamicRegistryRestoreTargetAssessment(
                            backup.KeyPath,
                            true,
                            ExactRegistryValueStore.Matches(key, backup.ValueName, backup.Snapshot),
                            ExactRegistryValueStore.Matches(key, backup.ValueName, backup.OwnedAppliedState)),
                        compareBeforeRestore);
                switch (decision.Disposition)
                {
                    case NvidiaDynamicRegistryRestoreTargetDisposition.AlreadyBaseline:
                        report.AddAlreadyBaseline();
                        break;

                    case NvidiaDynamicRegistryRestoreTargetDisposition.PreserveExternal:
                        report.AddPreservedExternal();
                        break;

                    case NvidiaDynamicRegistryRestoreTargetDisposition.StaleOrRebound:
                        report.AddStaleFailure(
                            backup.KeyPath +
                            ": NVIDIA adapter ownership became stale before restore");
                        break;

                    case NvidiaDynamicRegistryRestoreTargetDisposition.Restore:
                        // After a restore the key is flushed and re-read. A value that still
                        // differs from the baseline counts as a restore failure, not a success.
                        ExactRegistryValueStore.Restore(key, backup.ValueName, backup.Snapshot);
                        key.Flush();
                        if (ExactRegistryValueStore.Matches(key, backup.ValueName, backup.Snapshot))
                        {
                            report.AddRestored();
                        }
                        else
                        {
                            report.AddRestoreFailure(
                                backup.KeyPath +
                                ": exact backup verification failed after restore");
                        }

                        break;

                    default:
                        // This exception is an `InvalidOperationException`, so the `catch` below
                        // turns it into a restore failure for this target instead of aborting the
                        // loop.
                        throw new InvalidOperationException(
                            $"Unsupported NVIDIA canonical restore disposition '{decision.Disposition}'.");
                }
            }
            catch (Exception exception) when (IsExpectedRegistryFailure(exception))
            {
                report.AddRestoreFailure(backup.KeyPath + ": " + exception.GetType().Name);
            }
        }

        return report;
    }

    /// <summary>
    /// Returns `false` when the key or the value is absent; the name check ignores case. Otherwise
    /// the value must be a DWORD whose boxed `int` equals the desired value, compared as a signed
    /// `int`.
    /// </summary>
    private static bool IsDesired(NvidiaCanonicalRegistryMutation mutation)
    {
        using RegistryKey baseKey = OpenBaseKey(mutation.Hive);
        using RegistryKey? key = baseKey.OpenSubKey(mutation.KeyPath, false);
        if (key is null || !key.GetValueNames().Contains(mutation.ValueName, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        return key.GetValueKind(mutation.ValueName) == RegistryValueKind.DWord
            && key.GetValue(mutation.ValueName) is int value && value == mutation.DesiredDword;
    }

    /// <summary>
    /// The header and lifecycle are checked first, then each value's canonical shape, then the live
    /// and persisted identities are compared. The comparison requires equal counts and a pairwise
    /// match after both lists are sorted. For example, a second adapter added since capture gives 2
    /// live against 1 persisted, which fails as stale.
    /// </summary>
    private bool DocumentOwnsTargets(
        NvidiaCanonicalRegistryBackupDocument document,
        IReadOnlyList<NvidiaCanonicalRegistryMutation> targets,
        out string failure)
    {
        if (!ValidateDocumentHeader(document, out failure) ||
            !ValidateDocumentLifecycle(document, out failure))
        {
            // Header and lifecycle failures get the "no Registry path was written" suffix.
            // Failures from the value loop below are returned without it.
            failure = WithNoRegistryWriteSuffix(failure);
            return false;
        }

        foreach (NvidiaCanonicalRegistryBackupValue entry in document.Values)
        {
            if (!IsCanonicalBackupValue(entry, out failure))
            {
                return false;
            }
        }

        // Identities are sorted by a key such as `HKLM|<path>|RMElcg|1431655765`; the DWORD
        // appears in decimal. The pairs produced by `Zip` then line up by target rather than by
        // resolution order.
        NvidiaDynamicPstateMutationTargetIdentity[] live = targets
            .Select(target => new NvidiaDynamicPstateMutationTargetIdentity(
                target.Hive,
                target.KeyPath,
                target.ValueName,
                target.DesiredDword,
                target.AdapterTarget.AdapterFingerprint))
            .OrderBy(value => FormatOwnershipKey(value), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        NvidiaDynamicPstateMutationTargetIdentity[] persisted = document.Values
            .Select(value => new NvidiaDynamicPstateMutationTargetIdentity(
                value.Hive,
                value.KeyPath,
                value.ValueName,
                value.DesiredDword,
                value.AdapterFingerprint.AdapterFingerprint))
            .OrderBy(value => FormatOwnershipKey(value), StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // `Zip` stops at the shorter list, so the length check must come first, or an extra live
        // adapter would go unnoticed.
        if (live.Length != persisted.Length
            || !live.Zip(persisted).All(pair =>
                NvidiaDynamicPstatePolicySemantics.BackupEntryOwnsCurrentTarget(
                    pair.Second,
                    pair.First)))
        {
            failure = "Canonical NVIDIA RMElcg ownership is stale or points to a different adapter identity.";
            return false;
        }

        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order: blank fields, schema, definition drift, storage authority,
    /// persisted consumer list, then pending consumer. The first failure found is the only one
    /// reported.
    /// </summary>
    private bool ValidateDocumentHeader(
        NvidiaCanonicalRegistryBackupDocument document,
        out string failure)
    {
        if (string.IsNullOrWhiteSpace(document.CanonicalStateId)
            || string.IsNullOrWhiteSpace(document.ValueName)
            || string.IsNullOrWhiteSpace(document.StorageAuthority)
            || string.IsNullOrWhiteSpace(document.AuthorityBoundary))
        {
            failure = "Canonical NVIDIA RMElcg ownership state is structurally incomplete; no Registry path was written.";
            return false;
        }

        if (document.SchemaVersion != SchemaVersion)
        {
            failure = "Canonical NVIDIA RMElcg ownership uses an unsupported schema; no Registry path was written.";
            return false;
        }

        if (!string.Equals(document.CanonicalStateId, _definition.StateId, StringComparison.Ordinal)
            || !string.Equals(document.ValueName, _definition.ValueName, StringComparison.Ordinal)
            || document.DesiredDword != _definition.DesiredDword)
        {
            failure = "Canonical NVIDIA RMElcg ownership has definition drift; no Registry path was written.";
            return false;
        }

        if (!string.Equals(document.StorageAuthority, MachineStorageAuthority, StringComparison.Ordinal)
            || !string.Equals(document.AuthorityBoundary, AuthorityBoundary, StringComparison.Ordinal))
        {
            failure = "Canonical NVIDIA RMElcg ownership does not match the machine-scope authority boundary.";
            return false;
        }

        if (!NvidiaCanonicalRegistryConsumerPolicy.IsValidPersistedConsumerList(
            document.ActiveConsumers,
            out failure))
        {
            return false;
        }

        // A pending id may be absent, but if present it must be non-blank and supported by the
        // consumer policy.
        if (document.PendingConsumerId is not null
            && (string.IsNullOrWhiteSpace(document.PendingConsumerId) ||
                !NvidiaCanonicalRegistryConsumerPolicy.IsSupportedConsumerId(document.PendingConsumerId)))
        {
            failure = "Canonical NVIDIA RMElcg ownership has an unsupported pending consumer.";
            return false;
        }

        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Each state has its own shape rule. `Preparing` and `Applying` need consumers and a pending
    /// id. `Active` needs consumers and no pending id. `Restoring` needs an empty consumer list.
    /// `RecoveryRequired` accepts any shape. These rules match the documents `AcquireCore` and
    /// `ReleaseCore` write in the normal flow.
    /// </summary>
    private static bool ValidateDocumentLifecycle(
        NvidiaCanonicalRegistryBackupDocument document,
        out string failure)
    {
        switch (document.LifecycleState)
        {
            case NvidiaCanonicalRegistryLifecycleState.Preparing:
            case NvidiaCanonicalRegistryLifecycleState.Applying:
                if (document.ActiveConsumers.Count != 0 && document.PendingConsumerId is not null)
                {
                    break;
                }

                failure = "Interrupted canonical NVIDIA RMElcg acquire is missing its pending consumer.";
                return false;

            case NvidiaCanonicalRegistryLifecycleState.Active:
                if (document.ActiveConsumers.Count == 0)
                {
                    failure = "Canonical NVIDIA RMElcg Active state has no active consumers.";
                    return false;
                }

                if (document.PendingConsumerId is null)
                {
                    break;
                }

                failure = "Canonical NVIDIA RMElcg Active state still has a pending consumer.";
                return false;

            case NvidiaCanonicalRegistryLifecycleState.Restoring:
                if (document.ActiveConsumers.Count == 0)
                {
                    break;
                }

                failure = "Canonical NVIDIA RMElcg Restoring state still lists active consumers.";
                return false;

            case NvidiaCanonicalRegistryLifecycleState.RecoveryRequired:
                break;

            default:
                failure = $"Canonical NVIDIA RMElcg lifecycle state '{document.LifecycleState}' is unsupported.";
                return false;
        }

        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// The suffix is added only when the message lacks it. For example, "Canonical NVIDIA RMElcg
    /// Active state has no active consumers." gains "; no Registry path was written.", while the
    /// schema message is left unchanged.
    /// </summary>
    private static string WithNoRegistryWriteSuffix(string failure)
    {
        return failure.Contains("no Registry path was written", StringComparison.Ordinal)
            ? failure
            : failure + "; no Registry path was written.";
    }


    /// <summary>
    /// Each persisted value must match the fixed identity: `HKLM`, `RMElcg`, `0x55555555`, an
    /// existing key under the display-class key prefix, and a fingerprint whose path and value name
    /// equal the value's own. Both snapshots must also have valid shapes.
    /// </summary>
    private static bool IsCanonicalBackupValue(
        NvidiaCanonicalRegistryBackupValue value,
        out string failure)
    {
        // A `null` entry can come from a JSON array and is rejected before any member access.
        if (value is null)
        {
            failure = "canonical backup value is missing";
            return false;
        }

        if (string.IsNullOrWhiteSpace(value.Hive)
            || string.IsNullOrWhiteSpace(value.KeyPath)
            || string.IsNullOrWhiteSpace(value.ValueName)
            || value.AdapterFingerprint is null)
        {
            failure = "canonical backup value is structurally incomplete";
            return false;
        }

        if (string.IsNullOrWhiteSpace(value.AdapterFingerprint.AdapterFingerprint)
            || string.IsNullOrWhiteSpace(value.AdapterFingerprint.TargetPath)
            || string.IsNullOrWhiteSpace(value.AdapterFingerprint.ValueName))
        {
            failure = "canonical backup adapter fingerprint is missing";
            return false;
        }

        if (!string.Equals(value.Hive, "HKLM", StringComparison.Ordinal)
            || !string.Equals(value.ValueName, "RMElcg", StringComparison.Ordinal)
            || value.DesiredDword != 0x55555555)
        {
            failure = "canonical backup value identity is not the fixed RMElcg HKLM target";
            return false;
        }

        if (!value.KeyExisted)
        {
            failure = "canonical RMElcg adapter key was not captured as an existing display-class key";
            return false;
        }

        // The path must match case-insensitively, but the fingerprint's value name must match
        // ordinally, which keeps the stored name as exactly `RMElcg`.
        if (!value.KeyPath.StartsWith(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\",
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(value.AdapterFingerprint.TargetPath, value.KeyPath, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(value.AdapterFingerprint.ValueName, value.ValueName, StringComparison.Ordinal))
        {
            failure = "canonical backup target path is not the fixed NVIDIA display-class adapter path";
            return false;
        }

        if (!IsCanonicalSnapshotShape(value.Snapshot) || !IsOwnedAppliedSnapshot(value.OwnedAppliedState))
        {
            failure = "canonical backup value has an invalid baseline or owned-applied shape";
            return false;
        }

        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Throws `InvalidDataException`, which `Acquire`'s filter turns into `Blocked`.
    /// </summary>
    private static void ValidateCanonicalSnapshotShape(string valueName, RegistryValueSnapshot snapshot)
    {
        if (!IsCanonicalSnapshotShape(snapshot))
        {
            throw new InvalidDataException(
                "The existing NVIDIA canonical Registry value '" + valueName + "' has an unsupported restore shape.");
        }
    }

    /// <summary>
    /// An existing baseline must be a DWORD with only its DWORD field set. An absent baseline must
    /// have neither a kind nor a value. Anything else, such as a QWORD, is rejected.
    /// </summary>
    private static bool IsCanonicalSnapshotShape(RegistryValueSnapshot? snapshot)
    {
        return snapshot is not null && (snapshot.Existed
            ? snapshot.Kind == RegistryValueKind.DWord && IsDwordOnlyValue(snapshot.Value)
            : !snapshot.Kind.HasValue && snapshot.Value is null);
    }

    /// <summary>
    /// The applied snapshot must be an existing DWORD equal to `0x55555555` with no other captured
    /// fields.
    /// </summary>
    private static bool IsOwnedAppliedSnapshot(RegistryValueSnapshot? snapshot)
    {
        return snapshot is not null && snapshot.Existed && snapshot.Kind == RegistryValueKind.DWord
            && snapshot.Value?.DWordValue == 0x55555555
            && IsDwordOnlyValue(snapshot.Value);
    }

    /// <summary>
    /// Exactly one form may be set: the DWORD, and none of the string, QWORD, multi-string or
    /// base64 binary forms.
    /// </summary>
    private static bool IsDwordOnlyValue(RegistryCapturedValue? value)
    {
        return value?.DWordValue is not null
            && value.StringValue is null
            && value.QWordValue is null
            && value.MultiStringValue is null
            && value.BinaryBase64 is null;
    }

    /// <summary>
    /// Returns `false` at the first target that is missing, fails its fingerprint, or differs from
    /// the selected snapshot. An empty list would return `true`, but loaded documents are checked
    /// to have at least one value.
    /// </summary>
    private static bool AllValuesMatch(
        IReadOnlyList<NvidiaCanonicalRegistryBackupValue> values,
        Func<NvidiaCanonicalRegistryBackupValue, RegistryValueSnapshot> expectedSelector)
    {
        foreach (NvidiaCanonicalRegistryBackupValue value in values)
        {
            using RegistryKey baseKey = OpenBaseKey(value.Hive);
            using RegistryKey? key = baseKey.OpenSubKey(value.KeyPath, false);
            if (key is null
                || !ValidateBackupAdapterFingerprint(value, key, out _)
                || !ExactRegistryValueStore.Matches(key, value.ValueName, expectedSelector(value)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Shared by both `AcquireCore` rollback paths. A clean rollback leaves no state file, and
    /// anything else tries to leave `RecoveryRequired`.
    /// </summary>
    private static void CompleteRestoreOrMarkRecoveryRequired(
        string path,
        NvidiaCanonicalRegistryBackupDocument document,
        NvidiaCanonicalRegistryRestoreReport report)
    {
        if (report.UnresolvedFailureCount == 0)
        {
            DeleteIfExists(path);
        }
        else
        {
            TryPersistRecoveryTransition(
                path,
                document with { LifecycleState = NvidiaCanonicalRegistryLifecycleState.RecoveryRequired });
        }
    }

    /// <summary>
    /// Persistence failures are swallowed here, so the earlier on-disk record stays in place. That
    /// record still routes the next call through reconciliation.
    /// </summary>
    private static void TryPersistRecoveryTransition(
        string path,
        NvidiaCanonicalRegistryBackupDocument document)
    {
        try
        {
            SaveDocumentDurably(path, document);
        }
        catch (Exception exception) when (IsExpectedPersistenceFailure(exception))
        {
            // The Registry operation has already failed. Preserve the previous authoritative document
            // when its state transition cannot be completed; it remains recoverable and fail-open.
        }
    }

    /// <summary>
    /// A mismatch throws `InvalidOperationException`, which the apply and capture paths treat as an
    /// expected Registry failure.
    /// </summary>
    private static void ValidateAdapterFingerprint(
        NvidiaCanonicalRegistryMutation target,
        RegistryKey key,
        string ownerLabel)
    {
        if (!WindowsNvidiaDisplayAdapterResolver.ValidateCurrentAdapterFingerprint(
            key,
            target.Hive,
            target.KeyPath,
            target.ValueName,
            target.DesiredDword,
            target.AdapterTarget.AdapterFingerprint,
            ownerLabel,
            out string failure))
        {
            throw new InvalidOperationException(
                "NVIDIA display adapter Registry key '" + target.KeyPath +
                "' failed identity validation: " + failure);
        }
    }

    /// <summary>
    /// Same check as above for persisted values, returning `false` with a reason instead of
    /// throwing.
    /// </summary>
    private static bool ValidateBackupAdapterFingerprint(
        NvidiaCanonicalRegistryBackupValue value,
        RegistryKey key,
        out string failure)
    {
        return WindowsNvidiaDisplayAdapterResolver.ValidateCurrentAdapterFingerprint(
            key,
            value.Hive,
            value.KeyPath,
            value.ValueName,
            value.DesiredDword,
            value.AdapterFingerprint.AdapterFingerprint,
            "MOLDS canonical backup",
            out failure);
    }

    /// <summary>
    /// An absent file yields `Ready(null)`. A file that deserializes to `null`, such as the JSON
    /// literal `null`, fails validation. Parse, IO, access and argument errors become a `Failed`
    /// result instead of an exception.
    /// </summary>
    private NvidiaCanonicalRegistryLoadResult TryLoadDocument(string path)
    {
        if (!File.Exists(path))
        {
            return NvidiaCanonicalRegistryLoadResult.Ready(null);
        }

        try
        {
            NvidiaCanonicalRegistryBackupDocument? document =
                JsonSerializer.Deserialize<NvidiaCanonicalRegistryBackupDocument>(File.ReadAllBytes(path), BackupJson);
            if (!TryValidateLoadedDocument(document, out string validationFailure))
            {
                return NvidiaCanonicalRegistryLoadResult.Failed(validationFailure);
            }

            return NvidiaCanonicalRegistryLoadResult.Ready(document);
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return NvidiaCanonicalRegistryLoadResult.Failed(
                $"Canonical NVIDIA RMElcg ownership state is corrupt or unavailable ({exception.GetType().Name}); no Registry path was written.");
        }
    }

    /// <summary>
    /// Null and empty lists and undefined enum values are rejected before the header checks. Those
    /// checks, and everything after them, rely on non-null lists.
    /// </summary>
    private bool TryValidateLoadedDocument(
        NvidiaCanonicalRegistryBackupDocument? document,
        out string failure)
    {
        if (document is null)
        {
            failure = "The canonical NVIDIA Registry backup could not be read.";
            return false;
        }

        if (document.Values is null)
        {
            failure = "Canonical NVIDIA RMElcg ownership state is missing target values; no Registry path was written.";
            return false;
        }

        if (document.Values.Count == 0)
        {
            failure = "Canonical NVIDIA RMElcg ownership state has no target values; no Registry path was written.";
            return false;
        }

        if (document.ActiveConsumers is null)
        {
            failure = "Canonical NVIDIA RMElcg ownership state is missing active consumers; no Registry path was written.";
            return false;
        }

        // `JsonStringEnumConverter` can also read integer values, so a number outside the enum
        // would otherwise arrive as an undefined state.
        if (!Enum.IsDefined(document.LifecycleState))
        {
            failure = "Canonical NVIDIA RMElcg ownership has unsupported lifecycle state; no Registry path was written.";
            return false;
        }

        if (!ValidateDocumentHeader(document, out failure) ||
            !ValidateDocumentLifecycle(document, out failure))
        {
            failure = WithNoRegistryWriteSuffix(failure);
            return false;
        }

        // Targets are keyed as `hive|path|value`, ignoring case. Two entries for the same adapter
        // key make the whole document invalid.
        HashSet<string> targetKeys = new(StringComparer.OrdinalIgnoreCase);
        foreach (NvidiaCanonicalRegistryBackupValue value in document.Values)
        {
            if (!IsCanonicalBackupValue(value, out failure))
            {
                failure = "Canonical NVIDIA RMElcg ownership state is invalid: " + failure + "; no Registry path was written.";
                return false;
            }

            string targetKey = $"{value.Hive}|{value.KeyPath}|{value.ValueName}";
            if (!targetKeys.Add(targetKey))
            {
                failure = "Canonical NVIDIA RMElcg ownership state contains duplicate adapter targets; no Registry path was written.";
                return false;
            }
        }

        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// The document is written to a unique temporary file in the same folder with write-through and
    /// a disk flush, then swapped in with `File.Replace` or `File.Move`. Readers therefore see
    /// either the old file or the complete new one. Exceptions propagate to the caller.
    /// </summary>
    private static void SaveDocumentDurably(string path, NvidiaCanonicalRegistryBackupDocument document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary name looks like `.nvidia.engine-clocks.rmelcg.<32 hex digits>.tmp`, so
        // concurrent writers never share a temporary file.
        string tempPath = Path.Combine(
            Path.GetDirectoryName(path)!,
            "." + Path.GetFileNameWithoutExtension(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(document, BackupJson);
        try
        {
            // `CreateNew` fails if the name already exists rather than writing into a file someone
            // else created.
            using (FileStream stream = new(tempPath, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.WriteThrough
            }))
            {
                stream.Write(bytes);
                // `Flush(true)` asks the OS to flush its buffers to disk, not just the .NET
                // buffer, before the rename.
                stream.Flush(true);
            }

            if (File.Exists(path))
            {
                // `File.Replace` swaps contents onto the existing path; no backup file is kept.
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path, false);
            }

            // Protection is applied to the final path after the swap, so the replaced file gets
            // the expected access settings.
            WindowsNvidiaCanonicalRegistryProtectedStorage.ProtectAuthoritativeFile(path);
        }
        finally
        {
            // The temporary file remains only when something failed before the swap. It is removed
            // here on a best-effort basis.
            if (File.Exists(tempPath))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // A stale typed temporary file cannot redirect the next protected writer.
                }
            }
        }
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Reports whether a state file exists for `stateId`. If the folder cannot be read, it returns
    /// `true`, so unknown state counts as existing ownership.
    /// </summary>
    internal static bool HasPersistedOwnership(string stateId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateId);
        try
        {
            string statePath = GetStatePath(stateId);
            string? directory = Path.GetDirectoryName(statePath);
            return directory is not null
                && Directory.Exists(directory)
                && Directory.EnumerateFiles(
                    directory,
                    Path.GetFileName(statePath),
                    SearchOption.TopDirectoryOnly).Any();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return true;
        }
    }

    /// <summary>
    /// For the RMElcg owner this resolves to
    /// `...\MoldsTweaksSuite\Gpu\CanonicalOwnership\nvidia.engine-clocks.rmelcg.json` under
    /// `CommonApplicationData`.
    /// </summary>
    private static string GetStatePath(string id)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MoldsTweaksSuite",
            "Gpu",
            "CanonicalOwnership",
            id + ".json");
    }

    /// <summary>
    /// The lock file sits beside the state file with a `.lock` extension. All owner instances for
    /// the same id contend on it.
    /// </summary>
    private static string GetLockPath(string id)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MoldsTweaksSuite",
            "Gpu",
            "CanonicalOwnership",
            id + ".lock");
    }

    private static string GetStorageDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MoldsTweaksSuite",
            "Gpu",
            "CanonicalOwnership");
    }

    /// <summary>
    /// The folder, state path and lock path are passed together, so the protected-storage check can
    /// cover both files.
    /// </summary>
    private NvidiaCanonicalRegistryStorageSecurityResult EnsureProtectedStorage()
    {
        return WindowsNvidiaCanonicalRegistryProtectedStorage.EnsureSecureDirectory(
            GetStorageDirectory(),
            GetStatePath(_definition.StateId),
            GetLockPath(_definition.StateId));
    }

    /// <summary>
    /// A failed storage check throws `InvalidOperationException`. The lock wait then blocks
    /// synchronously on the async gate, and its cancellation or timeout exceptions are among those
    /// the callers turn into `Blocked`.
    /// </summary>
    private NvidiaCanonicalRegistryOperationLease AcquireOperationGate(
        CancellationToken cancellationToken)
    {
        NvidiaCanonicalRegistryStorageSecurityResult storageSecurity = EnsureProtectedStorage();
        if (!storageSecurity.Success)
        {
            throw new InvalidOperationException(storageSecurity.Message);
        }

        FileGeneralSafeActionOperationGate gate = new(GetLockPath(_definition.StateId));
        IAsyncDisposable lease = gate.AcquireAsync(cancellationToken)
            .AsTask()
            .GetAwaiter()
            .GetResult();
        return new NvidiaCanonicalRegistryOperationLease(lease);
    }

    /// <summary>
    /// Only `HKLM` is accepted. Any other hive text, for example from an edited document, throws
    /// `InvalidDataException`.
    /// </summary>
    private static RegistryKey OpenBaseKey(string hive)
    {
        return hive switch
        {
            "HKLM" => Microsoft.Win32.Registry.LocalMachine,
            _ => throw new InvalidDataException("Unsupported canonical NVIDIA Registry hive '" + hive + "'.")
        };
    }

    private static string FormatOwnershipKey(
        NvidiaDynamicPstateMutationTargetIdentity identity)
    {
        return $"{identity.Hive}|{identity.KeyPath}|{identity.ValueName}|{identity.DesiredDword}";
    }

    /// <summary>
    /// Checks whether the current process token is in the built-in Administrators role. A token
    /// without that membership makes both `Acquire` and `Release` return `Blocked`.
    /// </summary>
    private static bool IsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// These exception types are treated as per-target Registry failures: they trigger rollback
    /// during apply and count as restore failures during restore.
    /// </summary>
    private static bool IsExpectedRegistryFailure(System.Exception exception)
    {
        return exception is UnauthorizedAccessException or System.Security.SecurityException
            or IOException or InvalidDataException or InvalidOperationException;
    }

    /// <summary>
    /// This set covers the Registry set plus lock timeout and cancellation, which can occur while
    /// waiting for the gate.
    /// </summary>
    private static bool IsExpectedPersistenceFailure(System.Exception exception)
    {
        return exception is UnauthorizedAccessException or System.Security.SecurityException
            or IOException or InvalidDataException or InvalidOperationException
            or TimeoutException or OperationCanceledException;
    }


    /// <summary>
    /// `Blocked` results set the last field to `true`. Failures that follow a Registry write
    /// attempt, such as a verification rollback, pass `false`.
    /// </summary>
    private static NvidiaCanonicalRegistryOperationResult Blocked(string message)
    {
        return new NvidiaCanonicalRegistryOperationResult(false, false, message, true);
    }

    /// <summary>
    /// The Web defaults give camelCase property names and case-insensitive reading. Enums are
    /// written as strings. Renaming a record property changes the JSON shape that existing files
    /// must match.
    /// </summary>
    private static readonly JsonSerializerOptions BackupJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };


    /// <summary>
    /// One planned write: the hive, adapter key path, value name and desired DWORD, plus the
    /// resolved adapter target used for fingerprint checks.
    /// </summary>
    private sealed record NvidiaCanonicalRegistryMutation(
        string Hive,
        string KeyPath,
        string ValueName,
        int DesiredDword,
        NvidiaDisplayAdapterTarget AdapterTarget);

    /// <summary>
    /// Pairs a mutation with the writable key opened for it. `ApplyTargets` owns and disposes the
    /// key.
    /// </summary>
    private sealed record NvidiaCanonicalOpenedMutationTarget(
        NvidiaCanonicalRegistryMutation Target,
        RegistryKey Key);

    /// <summary>
    /// `Inconclusive` carries an empty mutation list, so callers must check `IsAuthoritative`
    /// before treating zero mutations as "no adapter".
    /// </summary>
    private sealed record NvidiaCanonicalRegistryMutationResolution(
        bool IsAuthoritative,
        IReadOnlyList<NvidiaCanonicalRegistryMutation> Mutations,
        string FailureReason)
    {
        public static NvidiaCanonicalRegistryMutationResolution Success(
            IReadOnlyList<NvidiaCanonicalRegistryMutation> mutations)
        {
            return new NvidiaCanonicalRegistryMutationResolution(true, mutations, string.Empty);
        }

        public static NvidiaCanonicalRegistryMutationResolution Inconclusive(string reason)
        {
            return new NvidiaCanonicalRegistryMutationResolution(
                false,
                Array.Empty<NvidiaCanonicalRegistryMutation>(),
                reason);
        }
    }

    /// <summary>
    /// This record is the shape of the persisted JSON. `Values` holds one entry per adapter.
    /// `ActiveConsumers` and `PendingConsumerId` follow the lifecycle rules in
    /// `ValidateDocumentLifecycle`.
    /// </summary>
    private sealed record NvidiaCanonicalRegistryBackupDocument(
        int SchemaVersion,
        string CanonicalStateId,
        string ValueName,
        int DesiredDword,
        DateTimeOffset CapturedUtc,
        IReadOnlyList<NvidiaCanonicalRegistryBackupValue> Values,
        IReadOnlyList<string> ActiveConsumers,
        string? PendingConsumerId,
        NvidiaCanonicalRegistryLifecycleState LifecycleState,
        bool CompareBeforeRestore,
        string StorageAuthority,
        string AuthorityBoundary);

    /// <summary>
    /// `Snapshot` is the exact pre-apply baseline that restore writes back. `OwnedAppliedState` is
    /// the DWORD this code writes, used to tell its own value apart from external changes.
    /// </summary>
    private sealed record NvidiaCanonicalRegistryBackupValue(
        string Hive,
        string KeyPath,
        string ValueName,
        int DesiredDword,
        bool KeyExisted,
        RegistryValueSnapshot Snapshot,
        NvidiaCanonicalRegistryAdapterFingerprint AdapterFingerprint,
        RegistryValueSnapshot OwnedAppliedState);

    /// <summary>
    /// Holds descriptive adapter data alongside the fingerprint string. The restore checks here use
    /// only the fingerprint string, and the path and value name checked in
    /// `IsCanonicalBackupValue`.
    /// </summary>
    private sealed record NvidiaCanonicalRegistryAdapterFingerprint(
        string AdapterFingerprint,
        string DisplayName,
        string DriverVersion,
        string DriverInf,
        string VendorStatus,
        string TargetPath,
        string ValueName);

    /// <summary>
    /// `Success` with a null `Document` means no file exists. `Failed` always has a null document.
    /// </summary>
    private sealed record NvidiaCanonicalRegistryLoadResult(
        bool Success,
        NvidiaCanonicalRegistryBackupDocument? Document,
        string FailureReason)
    {
        public static NvidiaCanonicalRegistryLoadResult Ready(NvidiaCanonicalRegistryBackupDocument? document)
        {
            return new NvidiaCanonicalRegistryLoadResult(true, document, string.Empty);
        }

        public static NvidiaCanonicalRegistryLoadResult Failed(string failureReason)
        {
            return new NvidiaCanonicalRegistryLoadResult(false, null, failureReason);
        }
    }

    /// <summary>
    /// `Failed` never carries a document, so callers return its message and stop.
    /// </summary>
    private sealed record NvidiaCanonicalRegistryReconciliationResult(
        bool Success,
        NvidiaCanonicalRegistryBackupDocument? Document,
        string Message)
    {
        public static NvidiaCanonicalRegistryReconciliationResult Ready(
            NvidiaCanonicalRegistryBackupDocument? document)
        {
            return new NvidiaCanonicalRegistryReconciliationResult(true, document, string.Empty);
        }

        public static NvidiaCanonicalRegistryReconciliationResult Failed(string message)
        {
            return new NvidiaCanonicalRegistryReconciliationResult(false, null, message);
        }
    }

    /// <summary>
    /// Wraps the async lock lease for a `using` statement. `Interlocked.Exchange` means a second
    /// `Dispose` does nothing.
    /// </summary>
    private sealed class NvidiaCanonicalRegistryOperationLease : IDisposable
    {
        private IAsyncDisposable? _lease;

        public NvidiaCanonicalRegistryOperationLease(IAsyncDisposable lease)
        {
            _lease = lease ?? throw new ArgumentNullException(nameof(lease));
        }

        public void Dispose()
        {
            IAsyncDisposable? lease = Interlocked.Exchange(ref _lease, null);
            if (lease is null)
            {
                return;
            }

            // The lease is released synchronously, blocking until the async disposal completes.
            lease.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Counts each target's restore outcome. Only stale or rebound targets and restore failures are
    /// unresolved. Already-baseline and preserved-external targets count as resolved.
    /// </summary>
    private sealed class NvidiaCanonicalRegistryRestoreReport
    {
        private readonly List<string> _failures = new();

        public int RestoredCount { get; private set; }

        public int AlreadyBaselineCount { get; private set; }

        public int PreservedExternalCount { get; private set; }

        public int StaleOrReboundCount { get; private set; }

        public int RestoreFailureCount { get; private set; }

        public int UnresolvedFailureCount => StaleOrReboundCount + RestoreFailureCount;

        public IReadOnlyList<string> Failures => _failures;

        public void AddRestored()
        {
            RestoredCount++;
        }

        public void AddAlreadyBaseline()
        {
            AlreadyBaselineCount++;
        }

        public void AddPreservedExternal()
        {
            PreservedExternalCount++;
        }

        public void AddStaleFailure(string failure)
        {
            StaleOrReboundCount++;
            _failures.Add(failure);
        }

        public void AddRestoreFailure(string failure)
        {
            RestoreFailureCount++;
            _failures.Add(failure);
        }

        public string FormatCounts()
        {
            return
                $"{RestoredCount} restored, {AlreadyBaselineCount} already baseline, {PreservedExternalCount} external change(s) preserved, {StaleOrReboundCount} stale/rebound, {RestoreFailureCount} restore failure(s)";
        }

        /// <summary>
        /// For example, one stale target plus one failed restore gives "reported 2 unresolved
        /// target(s)". With no unresolved targets it gives "completed".
        /// </summary>
        public string FormatOutcome()
        {
            return UnresolvedFailureCount == 0
                ? "completed"
                : $"reported {UnresolvedFailureCount} unresolved target(s)";
        }
    }
}
