/*
 * Defines records for registry targets and their restore assessments, plus a policy that turns
 * each assessment into a restore decision. Decide tests in a fixed order: ownership first, then a
 * baseline match, then, only when compareBeforeRestore is set, whether the target still holds the
 * state that was applied. A target that passes every test is restored. Plan runs Decide over a
 * list and keeps the input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Molds.Core.Gpu;
public sealed record NvidiaDynamicPstateVendorResolution( NvidiaDynamicPstateVendorResolutionKind Kind, string Status );
public sealed record NvidiaDynamicPstateMutationTargetIdentity(
    string Hive,
    string KeyPath,
    string ValueName,
    int DesiredDword,
    string AdapterFingerprint );
public sealed record NvidiaDynamicRegistryRestoreTargetAssessment(
    string TargetId,
    bool IdentityOwned,
    bool MatchesBackupBaseline,
    bool MatchesBackupOwnedAppliedState );
public sealed record NvidiaDynamicRegistryRestoreTargetDecision(
    string TargetId,
    NvidiaDynamicRegistryRestoreTargetDisposition Disposition );
public static class NvidiaDynamicRegistryRestorePolicy
{
    public static NvidiaDynamicRegistryRestoreTargetDecision Decide(
        NvidiaDynamicRegistryRestoreTargetAssessment assessment,
        bool compareBeforeRestore )
    {
        ArgumentNullException.ThrowIfNull( assessment );
        // Ownership comes before the other flags, so a target that is not owned is reported as
        // stale or rebound even if it matches the baseline.
        if ( !assessment.IdentityOwned )
        {
            return new NvidiaDynamicRegistryRestoreTargetDecision(
                assessment.TargetId,
                NvidiaDynamicRegistryRestoreTargetDisposition.StaleOrRebound );
        }
        // This comes before the compare flag, so a target already at baseline is never restored,
        // whatever compareBeforeRestore is.
        if ( assessment.MatchesBackupBaseline )
        {
            return new NvidiaDynamicRegistryRestoreTargetDecision(
                assessment.TargetId,
                NvidiaDynamicRegistryRestoreTargetDisposition.AlreadyBaseline );
        }
        // With compareBeforeRestore false, an owned target that is not at baseline is restored
        // even if its applied state changed.
        if ( compareBeforeRestore && !assessment.MatchesBackupOwnedAppliedState )
        {
            return new NvidiaDynamicRegistryRestoreTargetDecision(
                assessment.TargetId,
                NvidiaDynamicRegistryRestoreTargetDisposition.PreserveExternal );
        }
        return new NvidiaDynamicRegistryRestoreTargetDecision(
            assessment.TargetId,
            NvidiaDynamicRegistryRestoreTargetDisposition.Restore );
    }
    public static IReadOnlyList<NvidiaDynamicRegistryRestoreTargetDecision> Plan(
        IReadOnlyList<NvidiaDynamicRegistryRestoreTargetAssessment> assessments,
        bool compareBeforeRestore )
    {
        ArgumentNullException.ThrowIfNull( assessments );
        // Builds the list at once, so decision i belongs to assessment i. An empty input gives an
        // empty list, and a null element makes Decide throw.
        return [.. assessments.Select( assessment => Decide( assessment, compareBeforeRestore ) )];
    }
}
