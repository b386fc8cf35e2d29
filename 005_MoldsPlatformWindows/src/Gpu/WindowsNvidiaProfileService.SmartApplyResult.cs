/*
 * Builds the outcome record of a smart profile apply transaction. The caller supplies the flags it
 * collected, and the identity and hash values come from the persisted profile state when one is
 * given, otherwise from the pre-import preparation.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// The trailing nullable flags default to null and are forwarded unchanged, so null reaches the
    /// result rather than being turned into false.
    /// </summary>
    private static NvidiaSmartApplyTransactionResult CreateApplyResult(
        NvidiaSmartApplyTransactionStatus status,
        NvidiaSmartPreImportPreparationResult preparation,
        ProfileStateDocument? state,
        bool importAttempted,
        bool postStateVerified,
        bool rollbackAttempted,
        bool rollbackVerified,
        bool recoveryRequired,
        bool restoreAuthorityAvailable,
        string detail,
        NvidiaSmartApplyTransactionStatus? failureStatus = null,
        bool? importLaunchRequested = null,
        bool? importProcessResumed = null,
        bool? processTreeQuiescenceVerified = null,
        bool? rollbackPermittedByProcessLifetime = null)
    {
        // Each field falls back to preparation on its own, so a state whose hash is null still
        // reports the prepared hash. The plan id always comes from preparation. The applied hash
        // has no fallback and stays null without a state.
        return NvidiaSmartApplyTransactionResult.Create(
            status,
            importAttempted,
            postStateVerified,
            rollbackAttempted,
            rollbackVerified,
            recoveryRequired,
            profileId: state?.ProfileId ?? preparation.ProfileId,
            planId: preparation.PlanId,
            transactionId: state?.TransactionId ?? preparation.TransactionId,
            originalProfileSha256: state?.OriginalProfileSha256 ?? preparation.OriginalProfileSha256,
            desiredProfileSha256: state?.DesiredProfileSha256 ?? preparation.DesiredProfileSha256,
            expectedProfileSha256: state?.ExpectedProfileSha256 ?? preparation.ExpectedProfileSha256,
            appliedProfileSha256: state?.AppliedProfileSha256,
            planFingerprint: state?.PlanFingerprint ?? preparation.PlanFingerprint,
            finalLifecycle: state?.Lifecycle ?? preparation.StateLifecycle,
            restoreAuthorityAvailable: restoreAuthorityAvailable,
            detail: detail,
            failureStatus: failureStatus,
            importLaunchRequested: importLaunchRequested,
            importProcessResumed: importProcessResumed,
            processTreeQuiescenceVerified: processTreeQuiescenceVerified,
            rollbackPermittedByProcessLifetime: rollbackPermittedByProcessLifetime);
    }
}
