using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recovery;

/// <summary>
/// Restores a receipt that predates account binding against the signed-in
/// account's own context.
/// </summary>
internal static class HistoricalReceiptBridge
{
    /// <summary>
    /// Its value must stay fixed, because code elsewhere may match on it.
    /// </summary>
    public const string Unit = "histbridge12828";

    public const string BoundNote =
        " Historical receipt without a saved account binding: restored for the signed-in account of this session (Registry64).";

    public const string MachineBoundNote =
        " Historical receipt without a saved machine context: restored against this PC's current machine Registry context.";

    public static bool IsUnbound(BackupArtifact backup) => Core.Recovery.HistoricalReceiptPolicy.IsUnbound(backup);
    public static bool IsFromEarlierVersion(BackupArtifact backup) => Core.Recovery.HistoricalReceiptPolicy.IsFromEarlierVersion(backup);

    /// <summary>
    /// Restores the unbound receipt against the acquired account. Acquisition
    /// failure preserves everything and writes nothing.
    /// </summary>
    public static async ValueTask<OperationResult> RestoreWithAcquiredContext(
        BackupArtifact backup,
        Func<string> acquireContext,
        Func<BackupArtifact, ValueTask<OperationResult>> restore,
        string note = BoundNote)
    {
        string context;
        try
        {
            // Any exception from acquisition outside the filtered list propagates instead of
            // becoming a Blocked result.
            context = acquireContext();
        }
        catch (Exception exception)
            when (exception is InvalidDataException or InvalidOperationException
                  or FileNotFoundException or UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Nothing has run yet when this return happens, so the receipt and its originals are
            // left exactly as stored.
            return OperationResult.Blocked(
                "This historical receipt can only be restored for the signed-in account running MOLDS, which could not be acquired. Its originals are preserved; nothing was written.");
        }

        // The copy is ordinal and its registry-context entry overwrites any saved one; null
        // metadata starts from an empty map.
        var metadata = new Dictionary<string, string>(backup.Metadata ?? new Dictionary<string, string>(), StringComparer.Ordinal)
        {
            ["registry-context"] = context,
        };
        // The copy goes to restore through a with-expression, so the caller's backup instance
        // keeps its original metadata.
        return Annotate(await restore(backup with { Metadata = metadata }).ConfigureAwait(false), bridged: true, note: note);
    }

    /// <summary>
    /// Appends the bridge note to a bridged result that was not blocked before mutation.
    /// </summary>
    public static OperationResult Annotate(OperationResult result, bool bridged, string note = BoundNote) =>
        !bridged || result.BlockedBeforeMutation ? result : result with { Message = result.Message + note };
}
