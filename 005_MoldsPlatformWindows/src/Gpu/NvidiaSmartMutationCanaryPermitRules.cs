/*
 * Gates a live NVIDIA smart-mutation canary and its recovery run behind exact command-line
 * confirmation. Each command-line class checks that the argument list is exactly the command
 * followed by one phrase. It then builds a permit from the phrase and hands out the permit only
 * when the permit's IsValid check passes. Loose detection through IsPotentialInvocation is kept
 * separate from strict parsing through TryParse. The two result records carry the outcome of a
 * synthetic transaction and of a restore.
 */
namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// The four trailing flags default to false when a caller leaves them out, so only Status and
/// RestoreAuthorityAvailable must be given.
/// </summary>
internal sealed record NvidiaSmartSyntheticTransactionResult(
    NvidiaSmartSyntheticTransactionStatus Status,
    bool RestoreAuthorityAvailable,
    bool ImportLaunchRequested = false,
    bool ImportProcessResumed = false,
    bool ProcessTreeQuiescenceVerified = false,
    bool ImportAttempted = false);

internal sealed record NvidiaSmartSyntheticRestoreResult(
    NvidiaSmartSyntheticRestoreStatus Status,
    bool CurrentOwnershipPresent,
    bool ExactOriginalStateVerified);

internal sealed record NvidiaSmartMutationCanaryPermit(
    NvidiaSmartMutationCanaryPurpose Purpose,
    bool MandatoryPrecondition,
    bool MandatoryProductSmartApply,
    bool MandatoryProductRestore,
    bool MandatoryNaturalSafetyRestore,
    string ConfirmationPhrase,
    int SchemaVersion)
{
    /// <summary>
    /// Compared ordinally, so a phrase that differs only in letter case or has surrounding spaces
    /// fails IsValid.
    /// </summary>
    public const string ExactConfirmationPhrase =
        "MOLDS-CONFIRM-SMART-CANARY-PRECONDITION-APPLY-RESTORE-AND-NATURAL-RESTORE";

    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Purpose, all four mandatory flags and the schema version are fixed here, so for a permit
    /// made by Create, IsValid depends only on the supplied phrase.
    /// </summary>
    internal static NvidiaSmartMutationCanaryPermit Create(string confirmationPhrase) => new(
        NvidiaSmartMutationCanaryPurpose.SmartMutationAcceptanceCanary,
        true,
        true,
        true,
        true,
        confirmationPhrase,
        CurrentSchemaVersion);

    internal bool IsValid =>
        Purpose == NvidiaSmartMutationCanaryPurpose.SmartMutationAcceptanceCanary &&
        MandatoryPrecondition &&
        MandatoryProductSmartApply &&
        MandatoryProductRestore &&
        MandatoryNaturalSafetyRestore &&
        SchemaVersion == CurrentSchemaVersion &&
        string.Equals(ConfirmationPhrase, ExactConfirmationPhrase, StringComparison.Ordinal);
}

internal static class NvidiaSmartMutationCanaryCommandLine
{
    public const string Command = "--nvidia-smart-live-mutation-canary";

    /// <summary>
    /// Compares case-insensitively and ignores the argument count, so an upper-case command with
    /// three arguments counts here even though TryParse rejects it.
    /// </summary>
    internal static bool IsPotentialInvocation(IReadOnlyList<string> arguments) =>
        arguments.Count > 0 && string.Equals(
            arguments[0],
            Command,
            StringComparison.OrdinalIgnoreCase);

    internal static bool TryParse(
        IReadOnlyList<string> arguments,
        out NvidiaSmartMutationCanaryPermit? permit)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        permit = null;
        // The command match here is case-sensitive and the count must be exactly two. For example,
        // the command, the phrase and one extra argument give false, and permit stays null.
        if (arguments.Count != 2 || !string.Equals(arguments[0], Command, StringComparison.Ordinal))
        {
            return false;
        }

        var candidate = NvidiaSmartMutationCanaryPermit.Create(arguments[1]);
        if (!candidate.IsValid)
        {
            return false;
        }

        permit = candidate;
        return true;
    }
}

/// <summary>
/// Unlike the canary permit, this one has no mandatory-step flags. Validity rests on purpose,
/// schema version and an exact ordinal phrase match.
/// </summary>
internal sealed record NvidiaSmartMutationCanaryRecoveryPermit(
    NvidiaSmartMutationCanaryRecoveryPurpose Purpose,
    string ConfirmationPhrase,
    int SchemaVersion)
{
    public const string ExactConfirmationPhrase =
        "MOLDS-CONFIRM-SMART-CANARY-RECOVER-NATURAL-STATE";

    public const int CurrentSchemaVersion = 1;

    internal static NvidiaSmartMutationCanaryRecoveryPermit Create(string confirmationPhrase) => new(
        NvidiaSmartMutationCanaryRecoveryPurpose.SmartMutationCanaryRecovery,
        confirmationPhrase,
        CurrentSchemaVersion);

    internal bool IsValid =>
        Purpose == NvidiaSmartMutationCanaryRecoveryPurpose.SmartMutationCanaryRecovery &&
        SchemaVersion == CurrentSchemaVersion &&
        string.Equals(ConfirmationPhrase, ExactConfirmationPhrase, StringComparison.Ordinal);
}

internal static class NvidiaSmartMutationCanaryRecoveryCommandLine
{
    public const string Command = "--nvidia-smart-live-mutation-canary-recover";

    /// <summary>
    /// The second comparison trims the first argument, so a padded spelling such as "
    /// --nvidia-smart-live-mutation-canary-recover " is also recognised.
    /// </summary>
    internal static bool IsPotentialInvocation(IReadOnlyList<string> arguments) =>
        arguments.Count > 0 &&
        (string.Equals(
            arguments[0],
            Command,
            StringComparison.OrdinalIgnoreCase) ||
         string.Equals(
             arguments[0].Trim(),
             Command,
             StringComparison.OrdinalIgnoreCase));

    internal static bool TryParse(
        IReadOnlyList<string> arguments,
        out NvidiaSmartMutationCanaryRecoveryPermit? permit)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        permit = null;

        // Neither trimming nor case folding happens here, so a padded or differently cased command
        // that IsPotentialInvocation accepted still returns false.
        if (arguments.Count != 2 ||
            !string.Equals(arguments[0], Command, StringComparison.Ordinal))
        {
            return false;
        }

        var candidate = NvidiaSmartMutationCanaryRecoveryPermit.Create(arguments[1]);
        if (!candidate.IsValid)
        {
            return false;
        }

        permit = candidate;
        return true;
    }
}
