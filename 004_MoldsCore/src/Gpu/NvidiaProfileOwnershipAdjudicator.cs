using System.Text;

namespace Molds.Core.Gpu;

/// <summary>
/// Pure apply-time ownership partition for NVIDIA profile settings.
/// Decides, before any profile mutation, whether a fresh live state can be
/// adopted as an exact restore baseline, whether existing MOLDS ownership
/// continues, whether ownership must continue through a supported
/// restore-before-switch path, whether an external change has blocked the
/// mutation, or whether recovery must resolve an interrupted lifecycle.
/// </summary>
public static class NvidiaProfileOwnershipAdjudicator
{
    /// <summary>
    /// Classifies the Apply decision before any profile mutation begins.
    /// A <c>null</c> ownership means no MOLDS ownership exists for the
    /// selected profile. With ownership, the lifecycle must be
    /// <see cref="NvidiaProfileTransactionLifecycle.Active"/> for the
    /// ownership-backed branches; every other lifecycle blocks for recovery.
    /// </summary>
    public static NvidiaProfileApplyDecision DecideApply(
        NvidiaProfileTransactionLifecycle? lifecycle,
        NvidiaProfileStateSnapshot current,
        NvidiaProfileOwnershipState? existingOwnership,
        string profileId,
        NvidiaProfileStateSnapshot desiredOwnedDelta)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentException.ThrowIfNullOrWhiteSpace(profileId);
        ArgumentNullException.ThrowIfNull(desiredOwnedDelta);

        if (existingOwnership is null)
        {
            return new NvidiaProfileApplyDecision(
                NvidiaProfileApplyDecisionKind.ApplyFresh,
                current,
                BuildExpectedFullPostState(current, desiredOwnedDelta),
                "No existing MOLDS ownership is active; the exact current state becomes the restore baseline.");
        }

        // The post-state is built from the recorded original, not from the live state, so repeated
        // applies never stack one delta on top of an earlier applied delta.
        var expectedPostState = BuildExpectedFullPostState(existingOwnership.Original, desiredOwnedDelta);

        // Lifecycle is checked before any state comparison, so a non-Active record blocks for
        // recovery even when the live state happens to match the applied state.
        if (lifecycle != NvidiaProfileTransactionLifecycle.Active)
        {
            return new NvidiaProfileApplyDecision(
                NvidiaProfileApplyDecisionKind.RecoveryRequired,
                existingOwnership.Original,
                expectedPostState,
                "Existing ownership is not in the Active lifecycle.");
        }

        // The comparison is against the recorded applied state, not the expected post-state, so
        // any outside edit blocks before the profile switch or the definition update is
        // considered.
        if (!ExactStateEquals(current, existingOwnership.Applied))
        {
            return new NvidiaProfileApplyDecision(
                NvidiaProfileApplyDecisionKind.BlockExternalChange,
                existingOwnership.Original,
                expectedPostState,
                "The exact current state no longer equals the state MOLDS applied.");
        }

        // A differing profile ID wins over the definition check, so switching plans always goes
        // back through the original baseline, even when both plans would produce the same
        // settings.
        if (!existingOwnership.ProfileId.Equals(profileId, StringComparison.OrdinalIgnoreCase))
        {
            return new NvidiaProfileApplyDecision(
                NvidiaProfileApplyDecisionKind.RestoreThenSwitchProfile,
                existingOwnership.Original,
                expectedPostState,
                "The current MOLDS-owned profile must return to the original baseline before switching plans.");
        }

        // Reaching here, the live state equals the applied state. If it still differs from the
        // newly built post-state, the packaged delta has changed since the last apply.
        if (!ExactStateEquals(current, expectedPostState))
        {
            return new NvidiaProfileApplyDecision(
                NvidiaProfileApplyDecisionKind.RestoreThenApplyUpdatedDefinition,
                existingOwnership.Original,
                expectedPostState,
                "The same profile definition changed and must be reapplied from the exact original baseline.");
        }

        return new NvidiaProfileApplyDecision(
            NvidiaProfileApplyDecisionKind.NoOpCurrentDefinition,
            existingOwnership.Original,
            expectedPostState,
            "The exact owned state already equals the current packaged definition.");
    }

    /// <summary>
    /// Immediately before a profile mutation, the intended pre-mutation
    /// state must still equal the exact live state. If it does <b>not</b>,
    /// the external setting changed and the mutation must be blocked so the
    /// app cannot overwrite that external state with a stale intended
    /// pre-state.
    /// </summary>
    public static NvidiaProfileMutationAuthorityDecision AdjudicateImmediatePreMutation(
        NvidiaProfileStateSnapshot intendedPreMutationState,
        NvidiaProfileStateSnapshot freshLiveState)
    {
        ArgumentNullException.ThrowIfNull(intendedPreMutationState);
        ArgumentNullException.ThrowIfNull(freshLiveState);

        // Any difference blocks, including one that would be harmless. Writing over it would put
        // the intended pre-state in place of a change made outside MOLDS.
        if (!ExactStateEquals(intendedPreMutationState, freshLiveState))
        {
            return NvidiaProfileMutationAuthorityDecision.BlockForRecovery;
        }

        return NvidiaProfileMutationAuthorityDecision.Proceed;
    }

    /// <summary>
    /// Produces the expected post-state for every non-blocking apply branch
    /// (<see cref="NvidiaProfileApplyDecisionKind.ApplyFresh"/>,
    /// <see cref="NvidiaProfileApplyDecisionKind.RestoreThenSwitchProfile"/>,
    /// <see cref="NvidiaProfileApplyDecisionKind.RestoreThenApplyUpdatedDefinition"/>,
    /// or
    /// <see cref="NvidiaProfileApplyDecisionKind.NoOpCurrentDefinition"/>).
    /// The blocked or recovery kinds throws; no generic no-op
    /// for blocked or recovery outcomes is exposed here.
    /// </summary>
    public static NvidiaProfileApplyPlan PlanProfileApply(
        NvidiaProfileStateSnapshot current,
        NvidiaProfileOwnershipState? existingOwnership,
        string profileId,
        NvidiaProfileStateSnapshot desiredOwnedDelta)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentException.ThrowIfNullOrWhiteSpace(profileId);
        ArgumentNullException.ThrowIfNull(desiredOwnedDelta);

        // With ownership present the lifecycle is assumed Active, so the RecoveryRequired branch
        // is never reached from here. Callers that hold a real lifecycle must call DecideApply
        // themselves.
        var decision = DecideApply(
            existingOwnership is null ? null : NvidiaProfileTransactionLifecycle.Active,
            current,
            existingOwnership,
            profileId,
            desiredOwnedDelta);

        if (decision.Kind is NvidiaProfileApplyDecisionKind.BlockExternalChange
            or NvidiaProfileApplyDecisionKind.RecoveryRequired)
        {
            throw new InvalidOperationException(decision.Reason);
        }

        // The new ownership keeps the decision's Original. For an existing owner this is the first
        // recorded baseline, so a switch or an update never adopts an owned state as its baseline.
        return new NvidiaProfileApplyPlan(
            decision.ExpectedFullPostState,
            new NvidiaProfileOwnershipState(profileId, decision.Original, decision.ExpectedFullPostState));
    }

    /// <summary>
    /// Exact-original Restore. With a valid ownership, the current live
    /// state must still equal the MOLDS-applied state exactly; otherwise
    /// the external profile changed and Restore must block with no
    /// mutation. Without ownership, Restore has no restore point at all
    /// and must block; Restore never seeds a baseline from the current
    /// state.
    /// </summary>
    public static NvidiaProfileStateSnapshot PlanRestore(
        NvidiaProfileStateSnapshot current,
        NvidiaProfileOwnershipState? ownership)
    {
        ArgumentNullException.ThrowIfNull(current);

        if (ownership is null)
        {
            throw new InvalidOperationException("No MOLDS-owned NVIDIA profile restore point exists.");
        }

        if (!ExactStateEquals(current, ownership.Applied))
        {
            throw new InvalidOperationException("The NVIDIA global profile changed outside MOLDS.");
        }

        return ownership.Original;
    }

    /// <summary>
    /// Constructs the expected full post-state of an apply: the exact
    /// original full state, with the desired owned setting delta overlaid
    /// on top, keyed on the setting ID.
    /// </summary>
    public static NvidiaProfileStateSnapshot BuildExpectedFullPostState(
        NvidiaProfileStateSnapshot original,
        NvidiaProfileStateSnapshot desiredOwnedDelta)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(desiredOwnedDelta);

        // The copy keeps the original snapshot's map untouched. Delta entries replace entries with
        // the same key and add entries for new keys. No entry of the original is ever removed.
        var merged = original.Settings.ToDictionary(pair => pair.Key, pair => pair.Value);
        foreach (var pair in desiredOwnedDelta.Settings)
        {
            merged[pair.Key] = pair.Value;
        }

        return new NvidiaProfileStateSnapshot(merged);
    }

    /// <summary>
    /// Exact-state equality keyed on the full setting identity, value type,
    /// and verbatim value contents. No semantic interpretation or
    /// renderer-produced differences are allowed to mask unexpected
    /// changes.
    /// </summary>
    public static bool ExactStateEquals(NvidiaProfileStateSnapshot left, NvidiaProfileStateSnapshot right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        return ExactStateEquals(left.Settings, right.Settings);
    }

    /// <summary>
    /// Exact-state equality over two raw settings maps, using the same
    /// canonical snapshot guards as snapshot construction. Maps that fail
    /// those guards with <see cref="System.IO.InvalidDataException"/> are
    /// never equal.
    /// </summary>
    public static bool ExactStateEquals(
        IReadOnlyDictionary<uint, NvidiaProfileSettingState> left,
        IReadOnlyDictionary<uint, NvidiaProfileSettingState> right)
    {
        try
        {
            // Both sides go through the same canonicalisation as snapshot construction, so raw
            // maps and snapshots compare alike. A map that fails it can never count as equal, even
            // to itself.
            left = NvidiaProfileStateSnapshot.CaptureSettings(left);
            right = NvidiaProfileStateSnapshot.CaptureSettings(right);
        }
        catch (System.IO.InvalidDataException)
        {
            return false;
        }

        // The count check plus a one-way lookup prove equal key sets. The value type is compared
        // ignoring case, while the value must match byte for byte (ordinal), so any change to the
        // stored value text counts as a difference.
        return left.Count == right.Count && left.All(pair =>
            right.TryGetValue(pair.Key, out var other)
            && pair.Value.SettingId == other.SettingId
            && pair.Value.ValueType.Equals(other.ValueType, StringComparison.OrdinalIgnoreCase)
            && pair.Value.Value.Equals(other.Value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Restore requires an Active lifecycle and an unchanged
    /// applied state.
    /// </summary>
    public static bool CanRestore(NvidiaProfileTransactionLifecycle lifecycle, NvidiaProfileStateSnapshot current, NvidiaProfileStateSnapshot applied) =>
        lifecycle == NvidiaProfileTransactionLifecycle.Active
        && ExactStateEquals(current, applied);

    /// <summary>
    /// Rollback of a known MOLDS-produced state is permitted only when the
    /// live state matches one of the known produced states exactly.
    /// </summary>
    public static bool CanRollbackKnownProducedState(
        NvidiaProfileStateSnapshot current,
        IReadOnlyList<NvidiaProfileStateSnapshot> knownProducedStates)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(knownProducedStates);
        return knownProducedStates.Any(known => ExactStateEquals(current, known));
    }

    /// <summary>
    /// Classifies an interrupted lifecycle against the exact live full
    /// NVIDIA state. Any state that does not prove a safe continuation or
    /// rollback blocks for recovery.
    /// </summary>
    public static NvidiaProfileRecoveryAdjudication AdjudicateInterruptedLifecycle(
        NvidiaProfileTransactionLifecycle lifecycle,
        NvidiaProfileStateSnapshot current,
        NvidiaProfileStateSnapshot? original,
        NvidiaProfileStateSnapshot? expected,
        NvidiaProfileStateSnapshot? applied)
    {
        ArgumentNullException.ThrowIfNull(current);

        // The arms are tried in order. For Applying, a match with the expected post-state is
        // checked before a match with the original, so a delta that changes nothing completes as
        // Active instead of being archived.
        return lifecycle switch
        {
            NvidiaProfileTransactionLifecycle.Active when applied is not null
                && ExactStateEquals(current, applied) =>
                new NvidiaProfileRecoveryAdjudication(
                    NvidiaProfileRecoveryDecision.ContinueActive,
                    "The exact MOLDS-applied full state remains current."),

            NvidiaProfileTransactionLifecycle.Applying when expected is not null
                && ExactStateEquals(current, expected) =>
                new NvidiaProfileRecoveryAdjudication(
                    NvidiaProfileRecoveryDecision.CompleteApplyingAsActive,
                    "The interrupted Apply reached the exact expected full post-state."),

            NvidiaProfileTransactionLifecycle.Applying when original is not null
                && ExactStateEquals(current, original) =>
                new NvidiaProfileRecoveryAdjudication(
                    NvidiaProfileRecoveryDecision.ArchivePreparingWithoutMutation,
                    "Applying was durable, but the exact original state proves no owned post-state is active."),

            NvidiaProfileTransactionLifecycle.Restoring when original is not null
                && ExactStateEquals(current, original) =>
                new NvidiaProfileRecoveryAdjudication(
                    NvidiaProfileRecoveryDecision.CompleteRestoringAsRestored,
                    "The interrupted Restore reached the exact original full state."),

            NvidiaProfileTransactionLifecycle.Restoring when applied is not null
                && ExactStateEquals(current, applied) =>
                new NvidiaProfileRecoveryAdjudication(
                    NvidiaProfileRecoveryDecision.ContinueActive,
                    "Restore had not changed the exact owned applied state."),

            NvidiaProfileTransactionLifecycle.Preparing when original is not null
                && ExactStateEquals(current, original) =>
                new NvidiaProfileRecoveryAdjudication(
                    NvidiaProfileRecoveryDecision.ArchivePreparingWithoutMutation,
                    "Preparing persisted evidence but no profile mutation occurred."),

            _ => new NvidiaProfileRecoveryAdjudication(
                NvidiaProfileRecoveryDecision.BlockForRecovery,
                "The current full DRS state does not prove a safe automatic continuation or rollback."),
        };
    }

    /// <summary>
    /// Deterministic, order-independent SHA256 fingerprint of a setting
    /// snapshot: each entry is setting ID, upper-cased value type, and the
    /// Base64-encoded UTF-8 value contents concatenated in ascending setting
    /// ID order.
    /// </summary>
    public static string ComputeFingerprint(IReadOnlyDictionary<uint, NvidiaProfileSettingState> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Canonicalising first makes the fingerprint agree with ExactStateEquals. Invalid data
        // throws here rather than returning false.
        settings = NvidiaProfileStateSnapshot.CaptureSettings(settings);

        var builder = new StringBuilder();
        foreach (var entry in settings.OrderBy(item => item.Key))
        {
            // The invariant culture and the '|' and newline separators keep the encoding
            // unambiguous. Base64 cannot contain either separator, so a value can never imitate a
            // field boundary.
            builder.Append(entry.Key.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
            // Upper-casing matches the case-insensitive value-type comparison, so states that
            // compare equal hash the same.
            builder.Append(entry.Value.ValueType.ToUpperInvariant()).Append('|');
            builder.Append(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(entry.Value.Value))).Append('\n');
        }

        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(builder.ToString())));
    }
}
