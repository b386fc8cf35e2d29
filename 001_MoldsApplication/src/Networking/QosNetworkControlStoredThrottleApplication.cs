/*
 * Declares the transaction contract and entry states used by the QoS Network Control flow. It also
 * holds the shared parser that turns one text field into a bounded unsigned number or an error
 * message for the user.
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

    ValueTask<bool> ConfirmRestoreReportAsync(
        TweakRestoreReport report,
        CancellationToken token);
}

public enum QosNetworkControlStoredMappingsEntryState
{
    NotEntered,
    OutcomeAcquired,
    CompletionUnknown
}

internal static class ExplicitStoredConfigurationNumberParser
{
    /// <summary>
    /// Returns null with value set on success, otherwise an error message. Checks run in order:
    /// empty text, then more than 10 characters or any non-digit, then uint overflow, then range.
    /// "4294967296" passes the digit check but overflows, giving "too large". "64" with a maximum
    /// of 63 gets the range message, with value left at 64.
    /// </summary>
    internal static string? Parse(string text, uint minimum, uint maximum, out uint value)
    {
        value = 0;
        if (string.IsNullOrEmpty(text))
        {
            return "Enter a value.";
        }

        if (text.Length > 10 || text.Any(character => character is < '0' or > '9'))
        {
            return "Use 1 to 10 digits (0-9), without spaces or signs.";
        }

        if (!uint.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return "This number is too large.";
        }

        return value < minimum || value > maximum
            ? FormattableString.Invariant($"Enter a value from {minimum} to {maximum}.")
            : null;
    }
}
