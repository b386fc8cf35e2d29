/*
 * Decides whether safe actions may go ahead by comparing mutation targets between owners, checking
 * tweak metadata for immediate apply/restore cycles, and reading notification policy flags. Both
 * apply-conflict and restore-blocker checks pass through one shared matcher. That matcher builds
 * an ordinal identity set from the given targets and reports every other owner that shares any
 * identity, with the most recently applied owner first. Immediate-cycle evaluation blocks tweaks
 * that need a restart or are not simply reversible. The notification checks turn a policy snapshot
 * into toast and restore decisions.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Execution;

public sealed record MutationTargetConflict(
    MutationTargetOwner Owner,
    IReadOnlyList<MutationTarget> SharedTargets);

public static class GeneralSafeActionTargetOwnershipPolicy
{
    /// <summary>
    /// Registry container targets are removed on the candidate side only, so two owners that share
    /// nothing but a container produce no conflict. Any owner whose id equals candidateOwnerId,
    /// ignoring case, is never reported.
    /// </summary>
    public static IReadOnlyList<MutationTargetConflict> FindApplyConflicts(
        string candidateOwnerId,
        IReadOnlyCollection<MutationTarget> candidateTargets,
        IEnumerable<MutationTargetOwner> activeOwners)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(candidateOwnerId);
        ArgumentNullException.ThrowIfNull(candidateTargets);
        ArgumentNullException.ThrowIfNull(activeOwners);

        return FindConflicts(
            candidateOwnerId,
            candidateTargets
                .Where(target => target.Kind != MutationTargetKind.RegistryContainer)
                .ToArray(),
            activeOwners);
    }

    public static IReadOnlyList<MutationTargetConflict> FindRestoreBlockers(
        MutationTargetOwner restoring,
        IEnumerable<MutationTargetOwner> activeOwners)
    {
        ArgumentNullException.ThrowIfNull(restoring);
        ArgumentNullException.ThrowIfNull(activeOwners);

        // Only owners from another transaction that were applied at the same instant as, or later
        // than, the restoring owner can block its restore; earlier owners are ignored even if they
        // share targets.
        return FindConflicts(
            restoring.OwnerId,
            restoring.Targets,
            activeOwners.Where(
                owner => owner.TransactionId != restoring.TransactionId
                    && owner.AppliedAtUtc >= restoring.AppliedAtUtc));
    }

    public static bool IsCompositeHandoff(
        IReadOnlyCollection<MutationTarget> first,
        IReadOnlyCollection<MutationTarget> second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        var firstIdentities = ValueIdentities(first);
        var secondIdentities = ValueIdentities(second);
        // True only for a partial overlap of non-container identities: {A,B} with {B,C} is true,
        // {A,B} with {A,B} is false, {A} with {C} is false, and any side left empty after
        // filtering gives false.
        return firstIdentities.Count > 0
            && secondIdentities.Count > 0
            && firstIdentities.Overlaps(secondIdentities)
            && !firstIdentities.SetEquals(secondIdentities);

        static HashSet<string> ValueIdentities(IEnumerable<MutationTarget> targets)
        {
            return targets
                .Where(target => target.Kind != MutationTargetKind.RegistryContainer)
                .Select(target => target.Identity)
                .ToHashSet(StringComparer.Ordinal);
        }
    }

    private static IReadOnlyList<MutationTargetConflict> FindConflicts(
        string ownerId,
        IReadOnlyCollection<MutationTarget> targets,
        IEnumerable<MutationTargetOwner> others)
    {
        // An empty target list yields no conflicts, which is also the case when every candidate
        // target in an apply check was a registry container.
        if (targets.Count == 0) return [];

        var identities = targets.Select(target => target.Identity).ToHashSet(StringComparer.Ordinal);
        // Owner ids are compared case-insensitively, while target identities are compared
        // ordinally. DistinctBy keeps the first target for each shared identity, and conflicts are
        // sorted newest AppliedAtUtc first.
        return others
            .Where(owner => !string.Equals(owner.OwnerId, ownerId, StringComparison.OrdinalIgnoreCase))
            .Select(owner => new MutationTargetConflict(
                owner,
                owner.Targets
                    .Where(target => identities.Contains(target.Identity))
                    .DistinctBy(target => target.Identity)
                    .ToArray()))
            .Where(conflict => conflict.SharedTargets.Count > 0)
            .OrderByDescending(conflict => conflict.Owner.AppliedAtUtc)
            .ToArray();
    }
}

public sealed record ImmediateCyclePolicyResult
{
    /// <summary>
    /// The defaults give an allowed result an empty blocking list rather than null.
    /// </summary>
    public ImmediateCyclePolicyResult()
    {
        BlockingTweakIds = [];
        Message = string.Empty;
    }

    public required bool Allowed { get; init; }

    public IReadOnlyList<string> BlockingTweakIds { get; init; }

    public string Message { get; init; }
}

public static class ImmediateCyclePolicy
{
    public static ImmediateCyclePolicyResult Evaluate(IReadOnlyList<ITweak> tweaks)
    {
        ArgumentNullException.ThrowIfNull(tweaks);

        // A tweak is blocked if it needs a restart or its reversibility is anything other than
        // Simple. Ids are de-duplicated ordinally and keep their first-seen order.
        var blocked = tweaks
            .Where(tweak => tweak.Metadata.RequiresRestart
                || tweak.Metadata.Reversibility != Reversibility.Simple)
            .Select(tweak => tweak.Metadata.Id)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        if (blocked.Length > 0)
        {
            return new ImmediateCyclePolicyResult
            {
                Allowed = false,
                BlockingTweakIds = blocked,
                Message = "Immediate cycles require non-restart, simply reversible tweaks only."
            };
        }

        return new ImmediateCyclePolicyResult
        {
            Allowed = true,
            Message = "Every selected tweak supports an immediate exact apply/restore cycle."
        };
    }
}

public sealed record NotificationPolicySnapshot(
    bool PolicyReadComplete,
    bool CurrentUserDisablesApplicationToasts,
    bool LocalMachineDisablesApplicationToasts,
    bool CurrentUserDisablesLockScreenToasts,
    bool LocalMachineDisablesLockScreenToasts,
    bool CurrentUserDisablesNotificationCenter,
    bool LocalMachineDisablesNotificationCenter)
{
    /// <summary>
    /// Only application-toast flags count here; lock-screen and notification-center flags feed only
    /// HasRelatedNotificationPolicy.
    /// </summary>
    public bool EnforcesToastSuppression
        => CurrentUserDisablesApplicationToasts || LocalMachineDisablesApplicationToasts;

    public bool HasRelatedNotificationPolicy
        => EnforcesToastSuppression
            || CurrentUserDisablesLockScreenToasts
            || LocalMachineDisablesLockScreenToasts
            || CurrentUserDisablesNotificationCenter
            || LocalMachineDisablesNotificationCenter;
}

public static class NotificationPolicySafetyPolicy
{
    public static bool IsToastEffectivelyDisabled(NotificationPolicySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return snapshot.EnforcesToastSuppression;
    }

    public static bool ShouldBlockManualRestore(
        NotificationPolicySnapshot snapshot,
        NotificationPreferenceRestoreIntent restoreIntent)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A restore with any intent other than None is blocked while toasts are suppressed by
        // policy, and also while the policy read is incomplete, because unread flags cannot rule
        // out suppression.
        return (snapshot.EnforcesToastSuppression || !snapshot.PolicyReadComplete)
            && restoreIntent != NotificationPreferenceRestoreIntent.None;
    }
}
