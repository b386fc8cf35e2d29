/*
 * Drives the durable lifecycle of a SMART profile transaction: it persists validated, time-ordered
 * state-document transitions, creates the applied snapshot, reconciles interrupted lifecycles, and
 * maps preparation and claim outcomes to apply results. Every state change goes through
 * PersistSmartStateTransition. It re-reads the durable state and requires it to equal the caller's
 * copy, then validates the edge and its artifacts, writes the document, and requires the read-back
 * to equal the candidate exactly. The applied snapshot is written create-only and checked against
 * the expected snapshot before its hash is recorded, and a failed write removes only the files its
 * creation receipt recorded. Test failpoints throw at named persistence steps, but only when a
 * test fixture receipt is supplied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Molds.Core.Gpu;
using CoreSmartStateSnapshot = Molds.Core.Gpu.NvidiaProfileStateSnapshot;
using CoreSmartTransactionLifecycle = Molds.Core.Gpu.NvidiaProfileTransactionLifecycle;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Gives an Applying state its applied-snapshot hash. The applied file is created if absent or
    /// reused if present, and in both cases it must equal the expected snapshot exactly. The state
    /// is then re-persisted as Applying with AppliedProfileSha256 set. Applying to Applying is an
    /// allowed edge, and once the hash is set ValidateSmartStateTransition forbids changing it, so
    /// later transitions keep pointing at this file.
    /// </summary>
    private static ProfileStateDocument CompleteSmartApplyingSnapshotAuthority(
        ProfileStateDocument applyingState,
        string verifiedExportPath,
        NvidiaSmartStatePaths paths,
        NvidiaSmartTestFixtureReceipt? testFixture,
        NvidiaSmartApplyTestPersistenceFailpoint testFailpoint =
            NvidiaSmartApplyTestPersistenceFailpoint.None)
    {
        // Only an Applying state qualifies. A Preparing state has not reached import, and the
        // Active and Restoring states are handled elsewhere.
        if (applyingState.Lifecycle != CoreSmartTransactionLifecycle.Applying)
            throw new InvalidOperationException(
                "Only a validated SMART Applying state may acquire applied-snapshot authority.");
        // The expected snapshot is read once, so the create path and the reuse path are compared
        // against the same reference.
        var expectedState = ReadSnapshot(paths.ExpectedPath);
        // The path has three outcomes: Absent leads to creation, Present leads to reuse, and any
        // other presence value throws below.
        var presence = GetSmartPathPresence(paths.AppliedPath);
        if (presence == SmartPathPresence.Absent)
        {
            // After creation, control falls through to the same exact-equality check as a file
            // that was already there.
            CreateSmartAppliedSnapshotCreateOnly(
                verifiedExportPath, expectedState, paths, testFixture, testFailpoint);
        }
        else if (presence != SmartPathPresence.Present)
        {
            // Any presence other than Absent or Present is rejected rather than guessed at.
            throw new InvalidDataException(
                "The SMART applied snapshot presence is ambiguous.");
        }
        // This check runs even on a freshly written file. It also rejects a leftover applied file
        // from an earlier run that no longer matches the expected post-state.
        if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(
                ReadSnapshot(paths.AppliedPath), expectedState))
        {
            throw new InvalidDataException(
                "The SMART applied snapshot is not the exact expected full post-state.");
        }
        // The hash is taken from the file on disk after it passed the equality check, so the state
        // records the bytes that were verified.
        var appliedHash = ComputeSha256(paths.AppliedPath);
        // The `with` copy keeps every immutable field, so ValidateSmartStateTransition accepts it.
        // The lifecycle stays Applying, and UpdatedUtc is advanced by at least one tick.
        var nextState = applyingState with
        {
            AppliedProfileSha256 = appliedHash,
            Lifecycle = CoreSmartTransactionLifecycle.Applying,
            UpdatedUtc = NextSmartUpdatedUtc(applyingState.UpdatedUtc)
        };
        // applyingState is the expected durable current. If another writer changed the state file
        // since the caller loaded it, the transition throws instead of overwriting.
        return PersistSmartStateTransition(
            applyingState, nextState, paths, testFixture, testFailpoint);
    }

    /// <summary>
    /// Writes the applied snapshot from the verified export or from the expected settings. On any
    /// failure it removes what it created and throws a residue error if that removal cannot be
    /// confirmed.
    /// </summary>
    private static void CreateSmartAppliedSnapshotCreateOnly(
        string verifiedExportPath,
        CoreSmartStateSnapshot expected,
        NvidiaSmartStatePaths paths,
        NvidiaSmartTestFixtureReceipt? testFixture,
        NvidiaSmartApplyTestPersistenceFailpoint testFailpoint =
            NvidiaSmartApplyTestPersistenceFailpoint.None)
    {
        // This stays null when no export path is given, which selects the write-from-expected
        // branch below.
        CoreSmartStateSnapshot? verifiedExportState = null;
        // The export is parsed again in LiveExport mode right before use, so a file that changed
        // after verification is caught before it becomes the applied snapshot.
        if (!string.IsNullOrWhiteSpace(verifiedExportPath))
        {
            verifiedExportState = ToCoreSnapshot(
                ReadBaseProfileSettings(
                    verifiedExportPath, NvidiaNipProfileValidationMode.LiveExport));
            if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(
                    verifiedExportState, expected))
                throw new InvalidDataException(
                    "The verified export selected for the applied snapshot changed unexpectedly.");
        }
        // The receipt records each artifact this call creates, with its identity and expected
        // bytes, so cleanup can delete only those artifacts.
        var creationReceipt = new NvidiaSmartCreationReceipt();
        // This is set only after the fixture has recorded the file, so the fixture is asked to
        // acknowledge cleanup only for a file it knows about.
        var productionArtifactCaptured = false;
        try
        {
            // With no export, the snapshot is serialized from the expected settings. Otherwise the
            // export file is written to the applied path, with both paths recorded on the same
            // receipt.
            if (verifiedExportState is null)
                WriteStrictSnapshot(
                    paths.AppliedPath,
                    ToProfileSettingSnapshots(expected),
                    creationReceipt);
            else
                PersistStrictSnapshot(verifiedExportPath, paths.AppliedPath, creationReceipt);

            // A test fixture records the exact bytes the receipt expects, so the harness can later
            // confirm that production cleanup removed exactly that file.
            if (testFixture is not null)
            {
                testFixture.CaptureExactFile(
                    paths.AppliedPath,
                    creationReceipt.GetExpectedBytes(paths.AppliedPath));
                productionArtifactCaptured = true;
            }
            // This failpoint fires after the file exists, which exercises the cleanup path below
            // with a real artifact present.
            ThrowIfSmartApplyTestPersistenceFailpoint(
                testFixture,
                testFailpoint,
                NvidiaSmartApplyTestPersistenceFailpoint.AfterAppliedSnapshotCreated);
        }
        catch
        {
            // Cleanup runs for every exception, including the failpoint exception and failures of
            // the export comparison's write.
            var cleanupVerified = CleanupReceiptBoundAppliedSnapshot(
                creationReceipt, paths);
            // When the fixture captured the file, its acknowledgement must also succeed for
            // cleanup to count as verified.
            if (cleanupVerified && productionArtifactCaptured && testFixture is not null)
            {
                cleanupVerified = testFixture.TryAcknowledgeVerifiedProductionCleanup(
                    creationReceipt.Artifacts,
                    null,
                    null);
            }
            // Unverified cleanup replaces the original exception with a residue error, so callers
            // can tell that a protected file may remain.
            if (!cleanupVerified)
                throw new InvalidDataException(
                    "The incomplete applied snapshot retained protected residue.");
            // A bare rethrow keeps the original exception and stack trace when cleanup was
            // confirmed.
            throw;
        }
    }

    /// <summary>
    /// Returns true only when no applied snapshot remains and the current state set is exact
    /// without it. The check runs inside the receipt's ExecuteCleanup callback.
    /// </summary>
    private static bool CleanupReceiptBoundAppliedSnapshot(
        NvidiaSmartCreationReceipt receipt,
        NvidiaSmartStatePaths paths)
    {
        return receipt.ExecuteCleanup(() =>
        {
            try
            {
                // This cleanup undoes only the applied snapshot. A receipt showing that the state
                // root was created or the state document written is refused.
                if (receipt.StateRootCreated || receipt.StateWritten)
                    return false;
                // If nothing was created, nothing is deleted, and success depends only on the
                // applied path being absent with the remaining set exact.
                if (!receipt.HasCreatedArtifacts)
                    return GetSmartPathPresence(paths.AppliedPath)
                           == SmartPathPresence.Absent
                           && HasExactSmartCurrentSet(paths, false);
                // Exactly one artifact, the applied snapshot, is accepted. Zero artifacts was
                // handled above, and two or more is refused.
                if (receipt.Artifacts.Count != 1)
                    return false;
                // Every check below must pass before deletion. If any check fails, the method
                // returns false and the file is left in place.
                var artifact = receipt.Artifacts[0];
                // The path comparison ignores case, as Windows paths do. The file must also carry
                // a recorded identity, exist, and sit directly under the state root. Deletion is
                // bound to that identity and to the expected bytes.
                if (!artifact.Path.Equals(
                        paths.AppliedPath,
                        StringComparison.OrdinalIgnoreCase)
                    || artifact.Identity is not { } appliedIdentity
                    || GetSmartPathPresence(artifact.Path)
                       != SmartPathPresence.Present
                    || !IsDirectChild(artifact.Path, paths.StateRoot)
                    || !TryDeleteReceiptBoundFile(
                        artifact.Path,
                        appliedIdentity,
                        artifact.ExpectedBytes,
                        true))
                {
                    return false;
                }
                // Presence is checked again after deletion, so a file that reappeared or was not
                // removed yields false.
                return GetSmartPathPresence(paths.AppliedPath)
                       == SmartPathPresence.Absent
                       && HasExactSmartCurrentSet(paths, false);
            }
            catch (Exception ex) when (IsSmartExpectedFailure(ex))
            {
                // Expected failures become false, so the caller raises the residue error instead
                // of letting this exception escape.
                return false;
            }
        });
    }

    /// <summary>
    /// Writes a lifecycle transition as an optimistic compare-and-replace. It reloads the durable
    /// state and requires it to equal `current`, validates the edge and the candidate's artifacts,
    /// writes the candidate, and reads it back. The method returns the read-back copy.
    /// </summary>
    private static ProfileStateDocument PersistSmartStateTransition(
        ProfileStateDocument current,
        ProfileStateDocument candidate,
        NvidiaSmartStatePaths paths,
        NvidiaSmartTestFixtureReceipt? testFixture,
        NvidiaSmartApplyTestPersistenceFailpoint testFailpoint =
            NvidiaSmartApplyTestPersistenceFailpoint.None)
    {
        // A missing state file means there is nothing to transition from, so the call throws
        // instead of writing a new document.
        var observedCurrent = LoadState(paths) ?? throw new InvalidDataException(
            "The durable SMART state disappeared before transition.");
        // If the durable state differs from the caller's copy, another writer has acted, and the
        // transition aborts before any write.
        if (observedCurrent != current)
            throw new InvalidDataException("The durable SMART state changed before transition.");
        // The failpoint is chosen by the target lifecycle. Active and RecoveryRequired targets
        // have named points, and every other target maps to None, which never throws.
        ThrowIfSmartApplyTestPersistenceFailpoint(
            testFixture,
            testFailpoint,
            candidate.Lifecycle switch
            {
                CoreSmartTransactionLifecycle.Active =>
                    NvidiaSmartApplyTestPersistenceFailpoint.BeforeActiveState,
                CoreSmartTransactionLifecycle.RecoveryRequired =>
                    NvidiaSmartApplyTestPersistenceFailpoint.BeforeRecoveryRequiredState,
                _ => NvidiaSmartApplyTestPersistenceFailpoint.None
            });
        // Both validations run before serialization, so a rejected transition leaves the state
        // file untouched.
        ValidateSmartStateTransition(current, candidate);
        ValidateSmartStateArtifacts(candidate, paths);
        // The document is serialized once. The same bytes are written as text and handed to the
        // fixture, so the fixture's expected bytes match what was written.
        var serialized = SmartStrictUtf8.GetBytes(
            JsonSerializer.Serialize(candidate, StateJson));
        // The fixture checks the file it recorded before the owned write, so the test detects any
        // outside change made before this mutation.
        testFixture?.VerifyRecordedFileForOwnedMutation(paths.StatePath);
        WindowsNvidiaProfileProtectedStorage.WriteDurableProtectedText(
            paths.StatePath,
            SmartStrictUtf8.GetString(serialized));
        testFixture?.CaptureDurableReplacementAfterOwnedMutation(
            paths.StatePath, serialized);
        // At this point the durable file already holds the candidate. Tests use this point to
        // check recovery when the read-back never ran.
        ThrowIfSmartApplyTestPersistenceFailpoint(
            testFixture,
            testFailpoint,
            NvidiaSmartApplyTestPersistenceFailpoint.AfterStateWriteBeforeReadBack);
        // The document is loaded from disk again, not taken from memory, so a write that did not
        // land or landed differently is detected.
        var observed = LoadState(paths);
        if (observed is null)
            throw new InvalidDataException(
                "The SMART transition state disappeared after persistence.");
        if (observed != candidate)
            throw new InvalidDataException(
                "The SMART transition failed exact durable read-back.");
        // The returned value is the loaded copy, which equals the candidate.
        return observed;
    }

    /// <summary>
    /// Builds the result for a failed Applying persistence. It reports whichever durable state can
    /// be confirmed, and it always records that no import was attempted.
    /// </summary>
    private static NvidiaSmartApplyTransactionResult CreateApplyingStatePersistenceFailureResult(
        NvidiaSmartPreImportPreparationResult preparation,
        ProfileStateDocument previous,
        ProfileStateDocument candidate,
        NvidiaSmartStatePaths paths)
    {
        // The observed state is the previous or candidate document when either is confirmed on
        // disk, and null otherwise.
        var observed = TryResolveSmartStateAfterTransitionFailure(
            previous, candidate, paths);
        // When nothing is confirmed, previous is reported, and the message says the lifecycle
        // could not be confirmed.
        var result = CreateApplyResult(
            NvidiaSmartApplyTransactionStatus.ApplyingStatePersistenceFailed,
            preparation,
            observed ?? previous,
            importAttempted: false,
            postStateVerified: false,
            rollbackAttempted: false,
            rollbackVerified: false,
            recoveryRequired: false,
            restoreAuthorityAvailable: false,
            observed is null
                ? "The SMART Applying transition failed and its durable lifecycle "
                    + "could not be confirmed; no import was attempted."
                : "The SMART Applying transition failed its initial persistence "
                    + $"acknowledgement; the exact durable {observed.Lifecycle} state was "
                    + "re-established and no import was attempted.");
        // A null observation also marks the ownership lifecycle as unconfirmed, so callers do not
        // treat the reported previous state as durable fact.
        return observed is not null
            ? result
            : result.WithUnconfirmedOwnershipLifecycle();
    }

    /// <summary>
    /// Returns the durable state only when it exactly equals previous or candidate. A missing file,
    /// any third state, or an expected failure yields null.
    /// </summary>
    private static ProfileStateDocument? TryResolveSmartStateAfterTransitionFailure(
        ProfileStateDocument previous,
        ProfileStateDocument candidate,
        NvidiaSmartStatePaths paths)
    {
        try
        {
            var observed = LoadState(paths);
            // LoadState returning null equals neither non-null document, so a vanished state file
            // also resolves to null.
            return observed == previous || observed == candidate ? observed : null;
        }
        catch (Exception ex) when (IsSmartExpectedFailure(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Throws only when a fixture is present, the current point is not None, and it matches the
    /// requested point. With no fixture it never throws, whatever failpoint is passed.
    /// </summary>
    private static void ThrowIfSmartApplyTestPersistenceFailpoint(
        NvidiaSmartTestFixtureReceipt? testFixture,
        NvidiaSmartApplyTestPersistenceFailpoint requested,
        NvidiaSmartApplyTestPersistenceFailpoint current)
    {
        if (testFixture is not null
            && current != NvidiaSmartApplyTestPersistenceFailpoint.None
            && requested == current)
        {
            throw new NvidiaSmartApplyTestPersistenceException(current);
        }
    }

    private static void ValidateSmartStateTransition(
        ProfileStateDocument current,
        ProfileStateDocument candidate)
    {
        // The current state must carry a SMART profile id. Schema, transaction, profile id,
        // profile hashes, plan fingerprint, inspector version and creation time must all match.
        // UpdatedUtc must be UTC and strictly later, so equal timestamps are rejected. An applied
        // hash may go from null to set but, once set, must not change.
        if (!IsSmartStateProfileId(current.ProfileId)
            || current.SchemaVersion != candidate.SchemaVersion
            || !current.TransactionId.Equals(candidate.TransactionId, StringComparison.Ordinal)
            || !current.ProfileId.Equals(candidate.ProfileId, StringComparison.Ordinal)
            || !current.ProfileSha256.Equals(candidate.ProfileSha256, StringComparison.Ordinal)
            || !current.OriginalProfileSha256.Equals(candidate.OriginalProfileSha256, StringComparison.Ordinal)
            || !string.Equals(current.DesiredProfileSha256, candidate.DesiredProfileSha256, StringComparison.Ordinal)
            || !string.Equals(current.ExpectedProfileSha256, candidate.ExpectedProfileSha256, StringComparison.Ordinal)
            || !string.Equals(current.PlanFingerprint, candidate.PlanFingerprint, StringComparison.Ordinal)
            || !current.InspectorVersion.Equals(candidate.InspectorVersion, StringComparison.Ordinal)
            || current.CreatedUtc != candidate.CreatedUtc
            || candidate.UpdatedUtc.Offset != TimeSpan.Zero
            || candidate.UpdatedUtc <= current.UpdatedUtc
            || (current.AppliedProfileSha256 is not null
                && !string.Equals(
                    current.AppliedProfileSha256,
                    candidate.AppliedProfileSha256,
                    StringComparison.Ordinal)))
        {
            // A single message covers both immutable-field and timestamp violations.
            throw new InvalidDataException(
                "The SMART transition changed immutable authority or violated monotonic time.");
        }
        // Allowed edges: Preparing to Applying or RecoveryRequired; Applying to
        // itself, Active, Restoring or RecoveryRequired; Active and Restoring to each other or
        // RecoveryRequired; RecoveryRequired only to itself.
        var valid = (current.Lifecycle, candidate.Lifecycle) switch
        {
            (CoreSmartTransactionLifecycle.Preparing,
                CoreSmartTransactionLifecycle.Applying
                or CoreSmartTransactionLifecycle.RecoveryRequired) => true,
            (CoreSmartTransactionLifecycle.Applying,
                CoreSmartTransactionLifecycle.Applying
                or CoreSmartTransactionLifecycle.Active
                or CoreSmartTransactionLifecycle.Restoring
                or CoreSmartTransactionLifecycle.RecoveryRequired) => true,
            (CoreSmartTransactionLifecycle.Active,
                CoreSmartTransactionLifecycle.Restoring
                or CoreSmartTransactionLifecycle.RecoveryRequired) => true,
            (CoreSmartTransactionLifecycle.Restoring,
                CoreSmartTransactionLifecycle.Active
                or CoreSmartTransactionLifecycle.RecoveryRequired) => true,
            (CoreSmartTransactionLifecycle.RecoveryRequired,
                CoreSmartTransactionLifecycle.RecoveryRequired) => true,
            _ => false
        };
        // Entering Active or Restoring additionally requires a recorded applied-snapshot hash, so
        // those states always point at a durable applied snapshot.
        if (!valid || (candidate.Lifecycle == CoreSmartTransactionLifecycle.Active
                       && current.Lifecycle is not
                           (CoreSmartTransactionLifecycle.Applying
                           or CoreSmartTransactionLifecycle.Restoring))
            || (candidate.Lifecycle is CoreSmartTransactionLifecycle.Active
                    or CoreSmartTransactionLifecycle.Restoring
                && string.IsNullOrWhiteSpace(candidate.AppliedProfileSha256)))
        {
            // Active to Active is absent from the table, so an Active state is never re-persisted
            // as Active. Reconciliation returns such a state unchanged instead. Preparing cannot
            // move directly to Active, and every lifecycle may move to RecoveryRequired.
            throw new InvalidOperationException(
                "The SMART lifecycle transition is not authorized.");
        }
    }

    /// <summary>
    /// Moves the durable state to RecoveryRequired without a fixture, so no failpoint can fire.
    /// Returns the resulting state, or null on an expected failure.
    /// </summary>
    private static ProfileStateDocument? TryPersistSmartRecoveryRequired(
        ProfileStateDocument state,
        NvidiaSmartStatePaths paths)
    {
        ProfileStateDocument? durable;
        try
        {
            // If the file is missing, the supplied state is used as the expected current. The
            // persist call then finds no durable state and throws.
            durable = LoadState(paths) ?? state;
            // An existing RecoveryRequired state is returned as is, because re-persisting it would
            // only advance UpdatedUtc.
            if (durable.Lifecycle == CoreSmartTransactionLifecycle.RecoveryRequired)
                return durable;
            return PersistSmartStateTransition(
                durable,
                durable with
                {
                    Lifecycle = CoreSmartTransactionLifecycle.RecoveryRequired,
                    UpdatedUtc = NextSmartUpdatedUtc(durable.UpdatedUtc)
                },
                paths,
                testFixture: null);
        }
        catch (Exception ex) when (IsSmartExpectedFailure(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Reconciles an interrupted transaction against the live settings in `current`. Returns the
    /// resulting state, or null when ownership is archived, and reports the chosen decision through
    /// recoveryDecision.
    /// </summary>
    private static ProfileStateDocument? ReconcileSmartStateAtPaths(
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> current,
        NvidiaSmartStatePaths paths,
        NvidiaSmartTestFixtureReceipt? testFixture,
        bool archiveProductionState,
        out NvidiaProfileRecoveryDecision recoveryDecision,
        bool provenNoExecution = false)
    {
        // A missing state is an error here, not a sign that there is no transaction.
        var state = LoadState(paths)
            ?? throw new InvalidDataException(
                "The SMART state disappeared before reconciliation.");
        // Only SMART profile ids are reconciled, and other ownership records are rejected.
        if (!IsSmartStateProfileId(state.ProfileId))
            throw new InvalidDataException("The SMART reconciler received historical ownership.");
        // RecoveryRequired blocks immediately, before any snapshot is read.
        if (state.Lifecycle == CoreSmartTransactionLifecycle.RecoveryRequired)
        {
            recoveryDecision = NvidiaProfileRecoveryDecision.BlockForRecovery;
            return state;
        }
        // Original and expected snapshots must be readable, while the applied snapshot is optional
        // and read only when present.
        var original = ReadSnapshot(paths.OriginalPath);
        var expected = ReadSnapshot(paths.ExpectedPath);
        var applied = GetSmartPathPresence(paths.AppliedPath) == SmartPathPresence.Present
            ? ReadSnapshot(paths.AppliedPath)
            : null;
        // The shortcut applies only with proof that nothing executed, an Applying state, and live
        // settings exactly equal to the original. Such a transaction is archived as if it never
        // mutated, bypassing the adjudicator.
        if (provenNoExecution
            && state.Lifecycle == CoreSmartTransactionLifecycle.Applying
            && NvidiaProfileOwnershipAdjudicator.ExactStateEquals(
                ToCoreSnapshot(current), original))
        {
            recoveryDecision =
                NvidiaProfileRecoveryDecision.ArchivePreparingWithoutMutation;
            // Archiving is skipped when archiveProductionState is false, but the method still
            // returns null with the same decision.
            if (archiveProductionState)
                ArchiveCurrentState("pre-resume-proved-no-mutation");
            return null;
        }
        // The adjudicator chooses a decision from the lifecycle, the live settings, and the
        // original, expected and applied snapshots.
        var adjudication =
            NvidiaProfileOwnershipAdjudicator.AdjudicateInterruptedLifecycle(
                state.Lifecycle, ToCoreSnapshot(current), original, expected, applied);
        // The decision is reported before any persistence below runs.
        recoveryDecision = adjudication.Decision;
        // Decisions that bind or clear ownership return the resulting state or null; any other
        // decision escalates to RecoveryRequired.
        return adjudication.Decision switch
        {
            NvidiaProfileRecoveryDecision.ContinueActive =>
                state.Lifecycle == CoreSmartTransactionLifecycle.Active
                    ? state
                    : PersistSmartStateTransition(
                        state,
                        state with
                        {
                            Lifecycle = CoreSmartTransactionLifecycle.Active,
                            UpdatedUtc = NextSmartUpdatedUtc(state.UpdatedUtc)
                        },
                        paths,
                        testFixture),
            NvidiaProfileRecoveryDecision.CompleteApplyingAsActive =>
                CompleteSmartApplyingAsActive(
                    state, verifiedExportPath: null, paths, testFixture),
            NvidiaProfileRecoveryDecision.ArchivePreparingWithoutMutation =>
                ArchiveAndReturnNone(),
            NvidiaProfileRecoveryDecision.CompleteRestoringAsRestored =>
                ArchiveAndReturnNone(),
            _ => PersistSmartStateTransition(
                state,
                state with
                {
                    Lifecycle = CoreSmartTransactionLifecycle.RecoveryRequired,
                    UpdatedUtc = NextSmartUpdatedUtc(state.UpdatedUtc)
                },
                paths,
                testFixture)
        };

        // Both archive decisions return null and differ only in the archive label: restored for
        // CompleteRestoringAsRestored, and no active ownership otherwise.
        ProfileStateDocument? ArchiveAndReturnNone()
        {
            if (archiveProductionState)
                ArchiveCurrentState(
                    adjudication.Decision == NvidiaProfileRecoveryDecision.CompleteRestoringAsRestored
                        ? "crash-adjudicated-restored"
                        : "crash-adjudicated-no-active-ownership");
            return null;
        }
    }

    /// <summary>
    /// Produces a strictly later UTC timestamp than `previous`. For example, if `previous` is
    /// 10:00:00.0000005 and the clock reads 10:00:00.0000003 or the same instant, the result is
    /// 10:00:00.0000006. This satisfies the strictly-later rule in ValidateSmartStateTransition.
    /// </summary>
    private static DateTimeOffset NextSmartUpdatedUtc(DateTimeOffset previous)
    {
        var now = DateTimeOffset.UtcNow;
        return now > previous ? now : previous.AddTicks(1);
    }

    /// <summary>
    /// Checks the prepared NIP immediately before import. Its length must equal
    /// SmartPlanNipByteLength, and its SHA-256, as uppercase hex, must match a fixed digest. Its
    /// bytes must equal the plan authority's serialization, and it must be a protected machine
    /// file. Any mismatch throws before parsing.
    /// </summary>
    private static void ValidatePreparedSmartNipForImport(
        string preparedNipPath,
        NvidiaSmartPlanAuthority authority)
    {
        var preparedBytes = File.ReadAllBytes(preparedNipPath);
        if (preparedBytes.Length != SmartPlanNipByteLength
            || !Convert.ToHexString(SHA256.HashData(preparedBytes))
                .Equals("C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD",
                    StringComparison.Ordinal)
            || !preparedBytes.AsSpan().SequenceEqual(
                authority.Serialized.GetBytes())
            || !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(
                preparedNipPath, out _))
        {
            throw new CryptographicException(
                "The prepared SMART NIP failed its immediate import-bound identity check.");
        }
        // The same file is parsed in Snapshot and PackagedProfile modes, and the two setting sets
        // must agree exactly. A file that the two modes read differently is rejected.
        var snapshotParse = NvidiaNipProfileParser.ParseBaseProfile(
            preparedNipPath, NvidiaNipProfileValidationMode.Snapshot);
        var exportParse = NvidiaNipProfileParser.ParseBaseProfile(
            preparedNipPath, NvidiaNipProfileValidationMode.PackagedProfile);
        if (!SettingsEqual(
                snapshotParse.Settings.ToDictionary(
                    pair => pair.Key,
                    pair => new ProfileSettingSnapshot(
                        pair.Value.SettingId,
                        pair.Value.ValueType.ToString(),
                        pair.Value.Value)),
                exportParse.Settings.ToDictionary(
                    pair => pair.Key,
                    pair => new ProfileSettingSnapshot(
                        pair.Value.SettingId,
                        pair.Value.ValueType.ToString(),
                        pair.Value.Value))))
        {
            throw new InvalidDataException(
                "The prepared SMART NIP parsers did not agree on the exact setting set.");
        }
    }

    /// <summary>
    /// A null state yields false rather than an exception.
    /// </summary>
    private static bool IsExactPreparedState(
        ProfileStateDocument? state,
        NvidiaSmartPreImportPreparationResult preparation,
        NvidiaSmartPlanAuthority authority,
        NvidiaSmartStatePaths paths)
    {
        // A prepared state matches only if it is still Preparing, every identity and hash
        // field equals the preparation, and the current state set is exact without archiving
        // orphans.
        return state is not null
               && state.Lifecycle == CoreSmartTransactionLifecycle.Preparing
               && state.ProfileId.Equals(authority.ProfileId, StringComparison.Ordinal)
               && state.TransactionId.Equals(preparation.TransactionId, StringComparison.Ordinal)
               && state.ProfileSha256.Equals(preparation.ProfileSha256, StringComparison.Ordinal)
               && state.OriginalProfileSha256
                   .Equals(preparation.OriginalProfileSha256, StringComparison.Ordinal)
               && string.Equals(
                   state.DesiredProfileSha256,
                   preparation.DesiredProfileSha256,
                   StringComparison.Ordinal)
               && string.Equals(
                   state.ExpectedProfileSha256,
                   preparation.ExpectedProfileSha256,
                   StringComparison.Ordinal)
               && string.Equals(
                   state.PlanFingerprint,
                   preparation.PlanFingerprint,
                   StringComparison.Ordinal)
               && HasExactSmartCurrentSet(paths, includeApplied: false);
    }

    /// <summary>
    /// Maps a preparation that grants no import authority to an apply result. Both no-mutation
    /// statuses become NoMutationNeeded. RecoveryRequired becomes StateAuthorityUnavailable while
    /// keeping the recovery flag set, and any unlisted status becomes InvalidPreparation.
    /// </summary>
    private static NvidiaSmartApplyTransactionResult MapPreparationToPrivateApplyResult(
        NvidiaSmartPreImportPreparationResult preparation)
    {
        var status = preparation.Status switch
        {
            NvidiaSmartPreImportPreparationStatus.MatchedExternallyNoOwnership
            or NvidiaSmartPreImportPreparationStatus.AlreadyOwnedCurrentDefinition
                => NvidiaSmartApplyTransactionStatus.NoMutationNeeded,
            NvidiaSmartPreImportPreparationStatus.RequiresRestoreBeforeSwitch
                => NvidiaSmartApplyTransactionStatus.RequiresRestoreBeforeSwitch,
            NvidiaSmartPreImportPreparationStatus.RequiresRestoreBeforeDefinitionUpdate
                => NvidiaSmartApplyTransactionStatus.RequiresRestoreBeforeDefinitionUpdate,
            NvidiaSmartPreImportPreparationStatus.RecoveryRequired
            or NvidiaSmartPreImportPreparationStatus.StateAuthorityUnavailable
                => NvidiaSmartApplyTransactionStatus.StateAuthorityUnavailable,
            NvidiaSmartPreImportPreparationStatus.ProcessQuiescenceUnverifiedRecoveryRequired
                => NvidiaSmartApplyTransactionStatus.ProcessQuiescenceUnverifiedRecoveryRequired,
            NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue
                => NvidiaSmartApplyTransactionStatus.CleanupFailedProtectedResidue,
            _ => NvidiaSmartApplyTransactionStatus.InvalidPreparation
        };
        // Restore authority exists only where preparation found existing MOLDS ownership.
        var restoreAuthorityAvailable = preparation.Status is
            NvidiaSmartPreImportPreparationStatus.AlreadyOwnedCurrentDefinition
            or NvidiaSmartPreImportPreparationStatus.RequiresRestoreBeforeSwitch
            or NvidiaSmartPreImportPreparationStatus.RequiresRestoreBeforeDefinitionUpdate;
        // No state is attached. The recovery flag is set only for the two recovery-required
        // preparation statuses.
        return CreateApplyResult(
            status,
            preparation,
            state: null,
            importAttempted: false,
            postStateVerified: false,
            rollbackAttempted: false,
            rollbackVerified: false,
            preparation.Status is NvidiaSmartPreImportPreparationStatus.RecoveryRequired
                or NvidiaSmartPreImportPreparationStatus.ProcessQuiescenceUnverifiedRecoveryRequired,
            restoreAuthorityAvailable,
            "The private SMART preparation completed without import authority.");
    }

    /// <summary>
    /// Only a CleanupFailedProtectedResidue cleanup status changes the result, and every other
    /// status returns it unchanged. The message depends on whether restore authority was available.
    /// </summary>
    private static NvidiaSmartApplyTransactionResult ApplySmartWorkspaceCleanupOutcome(
        NvidiaSmartApplyTransactionResult transactionResult,
        NvidiaSmartPreImportPreparationStatus cleanupStatus)
    {
        if (cleanupStatus != NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue)
            return transactionResult;
        return transactionResult.WithTerminalStatus(
            NvidiaSmartApplyTransactionStatus.CleanupFailedProtectedResidue,
            transactionResult.RestoreAuthorityAvailable
                ? "The SMART state outcome remains exact and restorable, but the " +
                  "protected transaction workspace retained residue."
                : "The SMART transaction outcome is not successful because the " +
                  "protected transaction workspace retained residue.");
    }

    /// <summary>
    /// Forces the residue outcome onto a given result. A null result throws ArgumentNullException.
    /// </summary>
    internal static NvidiaSmartApplyTransactionResult ProjectWorkspaceCleanupFailureForTests(
        NvidiaSmartApplyTransactionResult transactionResult)
    {
        ArgumentNullException.ThrowIfNull(transactionResult);
        return ApplySmartWorkspaceCleanupOutcome(
            transactionResult,
            NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue);
    }

    /// <summary>
    /// Maps a refused mutation claim to an apply result with every attempt, verification, recovery
    /// and restore flag false. Unknown claim statuses become InvalidPreparation.
    /// </summary>
    private static NvidiaSmartApplyTransactionResult CreateClaimFailureResult(
        NvidiaSmartPreImportPreparationResult preparation,
        NvidiaSmartPreparedMutationClaimStatus claimStatus)
    {
        var status = claimStatus switch
        {
            NvidiaSmartPreparedMutationClaimStatus.ContextAlreadyConsumed
                => NvidiaSmartApplyTransactionStatus.ContextAlreadyConsumed,
            NvidiaSmartPreparedMutationClaimStatus.WorkspaceUnavailable
                => NvidiaSmartApplyTransactionStatus.WorkspaceUnavailable,
            NvidiaSmartPreparedMutationClaimStatus.StateAuthorityUnavailable
                => NvidiaSmartApplyTransactionStatus.StateAuthorityUnavailable,
            _ => NvidiaSmartApplyTransactionStatus.InvalidPreparation
        };
        return CreateApplyResult(
            status,
            preparation,
            state: null,
            importAttempted: false,
            postStateVerified: false,
            rollbackAttempted: false,
            rollbackVerified: false,
            recoveryRequired: false,
            restoreAuthorityAvailable: false,
            "The retained SMART preparation could not grant an exclusive mutation claim.");
    }
}
