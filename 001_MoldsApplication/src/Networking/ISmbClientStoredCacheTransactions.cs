/*
 * Declares the same transaction shape for the stored SMB client cache: apply with execution
 * options, restore from an original backup reference, and a boolean confirmation of a restore
 * report. Internal enums name both stored registry families and a shared entry state.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Application.Networking;

public interface ISmbClientStoredCacheTransactions
{
    ValueTask<SmbClientStoredCacheApplyOutcome> ApplyAsync(
        ISmbClientStoredCacheConfigurationParticipant participant,
        SystemProfile system,
        ExecutionOptions options,
        CancellationToken token);

    ValueTask<SmbClientStoredCacheRestoreOutcome> RestoreAsync(
        ISmbClientStoredCacheConfigurationParticipant participant,
        SystemProfile system,
        BackupReference original,
        CancellationToken token);

    ValueTask<bool> ConfirmRestoreReportAsync(TweakRestoreReport report, CancellationToken token);
}

public enum SmbClientStoredCacheEntryState
{
    NotEntered,
    OutcomeAcquired,
    CompletionUnknown
}

/// <summary>
/// Internal tag covering both stored configuration families; the entry state enum below mirrors the
/// public per-family ones member for member.
/// </summary>
internal enum StoredRegistryConfigurationFamily
{
    SmbClientCache,
    NetworkControlQos
}

internal enum StoredRegistryConfigurationEntryState
{
    NotEntered,
    OutcomeAcquired,
    CompletionUnknown
}
