namespace Molds.Core.Privacy;

/// <summary>
/// Holds the fixed wording for the advanced telemetry option and converts evidence snapshots into
/// the single pending-groups line that ExtractPendingSummary later reads back.
/// </summary>
public static class AdvancedTelemetryPresentation
{
    // Current core plus profile roster. Keep these count constants and the ordinary
    // description aligned when a protection group is added or its write scope changes.
    public const int ProtectionGroupCount = 11;
    /// <summary>
    /// Like ProtectionGroupCount, this is a fixed figure and is not computed from any catalog.
    /// </summary>
    public const int ControlledSurfaceCount = 25;
    /// <summary>
    /// Both prefixes are searched for verbatim by ExtractPendingSummary, so editing either one
    /// breaks round-tripping of existing summaries.
    /// </summary>
    public const string PendingSinglePrefix = "Pending protection group:";
    public const string PendingPluralPrefix = "Pending protection groups:";

    // This must remain below the themed preview panel. A taller resting summary would make
    // every gaming-profile restart visibly resize Settings just as the decision button is
    // about to disappear. Required privacy qualifiers, transaction reach, and consequences
    // remain exact; optional background wording is intentionally not duplicated here.
    public const string Description =
        "Configures selected Windows and PowerShell telemetry settings where supported. Disabling Device Management WAP Push can interrupt Intune synchronization. Effective data collection is not verified. Restore covers only configuration backed up and owned by this transaction.";

    public const string ConsequenceSummary =
        "Advanced choice · Restart depends on the groups actually changed · Effective data collection is not verified · Disabling Device Management WAP Push can interrupt Intune synchronization.";

    public static string FormatPendingGroups(
        IEnumerable<(string Label, string Description)> groups)
    {
        // A null sequence throws, while null labels or descriptions inside it only cause that
        // group to be dropped.
        ArgumentNullException.ThrowIfNull(groups);

        // Normalize an evidence snapshot before presentation rather than passing raw
        // descriptions through. A blank failed result must not cite the source criterion.
        var pendingGroups = groups
            .Select(group => (Label: group.Label?.Trim() ?? string.Empty,
                Description: FirstSentence(group.Description)))
            .Where(group => !string.IsNullOrWhiteSpace(group.Label) &&
                !string.IsNullOrWhiteSpace(group.Description))
            .ToArray();
        // When no group survives normalization the result is empty, not a bare prefix, which lets
        // callers treat empty as nothing pending.
        if (pendingGroups.Length == 0)
        {
            return string.Empty;
        }

        // For one group the output is "Pending protection group: A — x"; for two it is "Pending
        // protection groups: A — x; B — y".
        string prefix = pendingGroups.Length == 1 ? PendingSinglePrefix : PendingPluralPrefix;
        return prefix + " " + string.Join("; ", pendingGroups.Select(group =>
            group.Label + " — " + group.Description));
    }

    // ApplyPending later derives its exact transaction scope from this evidence summary.
    // Keep parsing beside the presenter so the complete ordered group list survives refreshes
    // without duplicating the advanced preview logic into the WinForms shell.
    public static string ExtractPendingSummary(string? message)
    {
        // Null, empty and whitespace messages all give an empty summary.
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        int singleIndex = message.IndexOf(PendingSinglePrefix, StringComparison.Ordinal);
        int pluralIndex = message.IndexOf(PendingPluralPrefix, StringComparison.Ordinal);
        // Takes the earlier prefix when both occur. Math.Max chooses whichever one was found when
        // only one matched, and stays -1 when neither matched.
        int index = singleIndex >= 0 && pluralIndex >= 0
            ? Math.Min(singleIndex, pluralIndex)
            : Math.Max(singleIndex, pluralIndex);
        if (index < 0)
        {
            return string.Empty;
        }

        // The summary ends at the first ". " after the prefix; descriptions were already cut to
        // their first sentence, so the group list itself contains no ". " separator.
        int sentenceEnd = message.IndexOf(". ", index, StringComparison.Ordinal);
        string summary = sentenceEnd >= 0
            ? message[index..sentenceEnd]
            : message[index..];
        // Strips trailing periods so that a message ending in "." gives the same summary as a
        // message with more text after it.
        return summary.Trim().TrimEnd('.');
    }

    private static string FirstSentence(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        string normalized = text.Trim();
        // Only ". " counts as a sentence break, so a trailing period or an abbreviation without a
        // following space keeps the text whole.
        int sentenceEnd = normalized.IndexOf(". ", StringComparison.Ordinal);
        string sentence = sentenceEnd < 0 ? normalized : normalized[..sentenceEnd];
        return sentence.Trim().TrimEnd('.');
    }

    public static IReadOnlyList<string> SafetyPoints { get; } =
    [
        "Only supported groups selected for this transaction are changed. Disabling Device Management WAP Push can interrupt Intune synchronization.",
        "Windows Update readiness is not checked; security logging and protected diagnostics are not targeted.",
        "The grouped Restore covers only configuration backed up and owned by this transaction."
    ];
}
