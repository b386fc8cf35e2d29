/*
 * Defines two immutable value records for canary recovery: one reports a status plus eleven
 * boolean step flags, and one holds a receipt identifier with three SHA-256 digest and byte-length
 * pairs.
 */
using Molds.Platform.Windows.Services;

namespace Molds.Platform.Windows.Gpu;

internal sealed record NvidiaSmartMutationCanaryRecoveryResult(
    NvidiaSmartMutationCanaryRecoveryStatus Status,
    bool ReceiptValidated,
    bool CurrentMatchedNatural,
    bool CurrentMatchedPrecondition,
    bool ProductionOwnershipPresent,
    bool ProductRestoreAttempted,
    bool ProductRestoreVerified,
    bool NaturalSafetyRestoreAttempted,
    bool NaturalSafetyRestoreVerified,
    bool EvidenceCleaned,
    bool RecoveryRequired,
    bool Complete)
{
    /// <summary>
    /// Builds a result with only the given status set and all eleven flags false, so Complete and
    /// RecoveryRequired also read false.
    /// </summary>
    internal static NvidiaSmartMutationCanaryRecoveryResult Empty(
        NvidiaSmartMutationCanaryRecoveryStatus status)
    {
        return new NvidiaSmartMutationCanaryRecoveryResult(
            status,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false);
    }
}

/// <summary>
/// Each digest string is stored next to its byte length. Records compare by value, so receipts with
/// equal fields are equal.
/// </summary>
internal sealed record NvidiaSmartMutationCanarySafetyReceipt(
    string ReceiptId,
    string NaturalSnapshotSha256,
    int NaturalSnapshotByteLength,
    string PreconditionDesiredSha256,
    int PreconditionDesiredByteLength,
    string PreconditionExpectedSha256,
    int PreconditionExpectedByteLength);
