namespace Molds.Core.Network;

/// <summary>
/// Commands supervisor's positive proof that it did not start flushdns.exe. The engine maps
/// this to TransactionStatus.FailedBeforeMutation on the intent entry.
/// </summary>
public enum DnsCacheRepairOutcome
{
    /// <summary>
    /// NotEntered proves flushdns.exe was never started; CompletionUnknown must not be read as
    /// success.
    /// </summary>
    NotEntered,
    ReportedSucceeded,
    ReportedFailed,
    CompletionUnknown
}
