/*
 * Supplies the fixed description, consequence summary and safety points for the compatibility
 * telemetry lockdown, plus a formatter for the components still pending.
 */
namespace Molds.Core.Privacy;

public static class CompatibilityTelemetryLockdownPresentation
{
    public const string Description =
        "Reduces recurring Windows compatibility telemetry while keeping update checks and protected diagnostics untouched. " +
        "Disabling Device Management WAP Push can interrupt Intune synchronization. " +
        "Running task instances may continue. Effective collection is not verified. Restore covers only backed up and owned configuration; conflicts are preserved.";

    public const string ConsequenceSummary =
        "Advanced choice · Windows restart requested for changed autologger settings · Effective collection is not verified · Disabling Device Management WAP Push can interrupt Intune synchronization.";

    /// <summary>Formats the distinct, trimmed names of pending components for display.</summary>
    public static string FormatPendingComponents(IEnumerable<string> componentNames)
    {
        ArgumentNullException.ThrowIfNull(componentNames);
        // Blank entries are dropped and names are trimmed before the ordinal, case-sensitive
        // de-duplication. So " Foo ", "Foo", "" and "Bar" give "2 components pending: Foo, Bar",
        // while "foo" and "Foo" would count as two.
        string[] names = componentNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // If nothing is left after filtering, including when the input is empty, the result is an
        // empty string rather than a "0 components" text.
        if (names.Length == 0) return string.Empty;
        return names.Length == 1
            ? "1 component pending: " + names[0]
            : $"{names.Length} components pending: {string.Join(", ", names)}";
    }

    public static IReadOnlyList<string> SafetyPoints { get; } =
    [
        "MOLDS controls only recurring compatibility telemetry components. Disabling " +
        "Device Management WAP Push can interrupt Intune synchronization.",
        "Windows update-readiness checks and protected diagnostics remain unchanged.",
        "Only components actually changed by MOLDS are included in Restore."
    ];
}
