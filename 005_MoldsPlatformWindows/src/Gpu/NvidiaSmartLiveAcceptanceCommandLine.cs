/*
 * Recognizes the live acceptance command and turns its second argument into a permit, which is
 * handed out only when the phrase matches exactly. IsPotentialInvocation is a loose check of the
 * first argument. TryParse applies the strict rules: it builds the permit through Create and
 * accepts it only if IsValid holds.
 */
namespace Molds.Platform.Windows.Gpu;
internal sealed record NvidiaSmartLiveAcceptancePermit(NvidiaSmartLiveAcceptancePurpose Purpose, bool MandatoryRestore, string ConfirmationPhrase, int SchemaVersion)
{
    public const string ExactConfirmationPhrase = "MOLDS-CONFIRM-SMART-APPLY-AND-EXACT-RESTORE";
    public const int CurrentSchemaVersion = 1;

    internal static NvidiaSmartLiveAcceptancePermit Create(string confirmationPhrase) => new(NvidiaSmartLiveAcceptancePurpose.SmartLiveAcceptance, true, confirmationPhrase, CurrentSchemaVersion);
    /// <summary>
    /// Create fixes the purpose, the restore flag and the schema version, so for permits built
    /// there only a wrong phrase can fail this check, and the phrase is compared case-sensitively.
    /// </summary>
    internal bool IsValid => Purpose == NvidiaSmartLiveAcceptancePurpose.SmartLiveAcceptance && MandatoryRestore && SchemaVersion == CurrentSchemaVersion && string.Equals(ConfirmationPhrase, ExactConfirmationPhrase, StringComparison.Ordinal);
}

internal static class NvidiaSmartLiveAcceptanceCommandLine
{
    public const string Command = "--nvidia-smart-live-acceptance";

    /// <summary>
    /// This matches case-insensitively, unlike TryParse, so "--NVIDIA-SMART-LIVE-ACCEPTANCE" counts
    /// as a potential invocation yet fails parsing.
    /// </summary>
    internal static bool IsPotentialInvocation(IReadOnlyList<string> arguments)
        => arguments.Count > 0 && string.Equals(arguments[0], Command, StringComparison.OrdinalIgnoreCase);

    internal static bool TryParse(IReadOnlyList<string> arguments, out NvidiaSmartLiveAcceptancePermit? permit)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        permit = null;
        if (arguments.Count != 2 || !string.Equals(arguments[0], Command, StringComparison.Ordinal))
            return false;
        var created = NvidiaSmartLiveAcceptancePermit.Create(arguments[1]);
        if (!created.IsValid)
            return false;
        permit = created;
        return true;
    }
}
