/*
 * Declares the transaction boundary for stored QoS network control mappings. Apply and restore
 * each take a participant, the system profile and a token, and restore also needs the original
 * backup reference. A restore report is confirmed with a boolean result.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Application.Networking;

public interface IQosNetworkControlStoredMappingsTransactions
{
    ValueTask<QosNetworkControlStoredMappingsApplyOutcome> ApplyAsync(
        IQosNetworkControlStoredMappingsParticipant participant,
        SystemProfile system,
        ExecutionOptions options,
        CancellationToken token);

    ValueTask<QosNetworkControlStoredMappingsRestoreOutcome> RestoreAsync(
        IQosNetworkControlStoredMappingsParticipant participant,
        SystemProfile system,
        BackupReference original,
        CancellationToken token);

    ValueTask<bool> ConfirmRestoreReportAsync(TweakRestoreReport report, CancellationToken token);
}

/// <summary>
/// NotEntered is the zero value, so a default state reads as not entered.
/// </summary>
public enum QosNetworkControlStoredMappingsEntryState
{
    NotEntered,
    OutcomeAcquired,
    CompletionUnknown
}
