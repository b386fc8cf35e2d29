/*
 * Parses one summary line from a text inventory into counts for autologgers, verbose WMI channels,
 * permanent WMI consumers and data-collection tasks. Parse finds the first line with the
 * assessment prefix and splits it into key=value fields separated by middle dots. Each field is
 * read two ways: leniently from a first-wins dictionary for the positional counts, and strictly
 * (exactly one occurrence, non-negative integer) for the nullable recorded counts set through init
 * properties. The autologger fields are also cross-checked to decide whether that inventory is
 * complete.
 */
using System.Globalization;

namespace Molds.Core.Privacy;

/// <summary>
/// Summarizes evidence that Windows creates persistent tracing or WMI collection
/// facilities the user did not request.  It never modifies ETW, WMI, or tasks.
/// </summary>
public sealed record PrivacyInfrastructureAuditAssessment(
    int AutologgerCount,
    int EnabledAutologgerCount,
    int ExistingMoldsAutologgerCount,
    int SelectiveReviewAutologgerCount,
    int ProtectedOrGuardedAutologgerCount,
    int DiagnosticAutologgerCount,
    int UnknownAutologgerCount,
    int VerboseWmiChannelCount,
    string PermanentWmiStatus,
    int? PermanentConsumerCount,
    int? ExecutablePermanentConsumerCount,
    int DataCollectionBinaryCount,
    int DataCollectionTaskCount,
    string NduStart)
{
    /// <summary>
    /// Returned when there is nothing to parse. Consumer counts stay null rather than zero, and the
    /// init properties keep their defaults: null counts, "Unknown" status and an incomplete
    /// inventory.
    /// </summary>
    public static PrivacyInfrastructureAuditAssessment Empty { get; } = new(
        AutologgerCount: 0,
        EnabledAutologgerCount: 0,
        ExistingMoldsAutologgerCount: 0,
        SelectiveReviewAutologgerCount: 0,
        ProtectedOrGuardedAutologgerCount: 0,
        DiagnosticAutologgerCount: 0,
        UnknownAutologgerCount: 0,
        VerboseWmiChannelCount: 0,
        PermanentWmiStatus: "Unknown",
        PermanentConsumerCount: null,
        ExecutablePermanentConsumerCount: null,
        DataCollectionBinaryCount: 0,
        DataCollectionTaskCount: 0,
        NduStart: "unknown");

    /// <summary>
    /// Strict readings filled only by Parse. Each is null when its key is absent, appears more than
    /// once, is negative or is not an integer, so null means "not recorded" where a positional
    /// count would show 0.
    /// </summary>
    public int? AutologgerRecordedCount { get; init; }
    public int? EnabledAutologgerRecordedCount { get; init; }
    public int? AutologgerAcquisitionUnknownCount { get; init; }
    public string AutologgerInventoryStatus { get; init; } = "Unknown";
    public bool AutologgerInventoryComplete { get; init; }
    public int? DataCollectionTaskRecordedCount { get; init; }
    public int? DataCollectionTaskUnknownCount { get; init; }
    public int? VerboseWmiChannelRecordedCount { get; init; }
    public int? VerboseWmiChannelUnknownCount { get; init; }

    public static PrivacyInfrastructureAuditAssessment Parse(string? inventory)
    {
        if (string.IsNullOrWhiteSpace(inventory))
        {
            return Empty;
        }

        // Only the first line carrying the prefix is used, and any later assessment lines are
        // ignored. Prefix matching is ordinal and case-sensitive, unlike the keys.
        var assessmentLine = inventory
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line => line.StartsWith("ASSESSMENT · ", StringComparison.Ordinal));
        if (assessmentLine is null)
        {
            return Empty;
        }

        // Items without '=' become one-element arrays. They stay in pairs, so strict reads count
        // them as another occurrence of that key, but they never reach the dictionary.
        var pairs = assessmentLine["ASSESSMENT · ".Length..]
            .Split('·', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => item.Split('=', 2, StringSplitOptions.TrimEntries))
            .ToArray();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in pairs.Where(pair => pair.Length == 2))
        {
            // Duplicate keys throw, except autologger, task and WMI channel fields. For those, the
            // dictionary keeps the first value and the strict reads below turn the duplicate into
            // null. Keys ignore case, so "Autologgers" and "autologgers" collide.
            if (!values.TryAdd(pair[0], pair[1])
                && !IsTaskCountKey(pair[0])
                && !IsWmiChannelCountKey(pair[0])
                && !IsAutologgerKey(pair[0]))
            {
                throw new ArgumentException("The privacy infrastructure assessment contains duplicate fields.");
            }
        }

        // Order matters: index 0 is the total, index 1 is the enabled count, and indexes 2 through
        // 6 are the five categories that must add up to the total.
        var autologgerCounts = new[] { "autologgers", "enabledAutologgers", "existingMoldsAutologgers",
            "selectiveReviewAutologgers", "protectedOrGuardedAutologgers", "diagnosticAutologgers",
            "unknownAutologgers" }.Select(key => ReadUniqueNonNegativeInt(pairs, key)).ToArray();
        var autologgerUnknown = ReadUniqueNonNegativeInt(pairs, "autologgerAcquisitionUnknown");
        // The list pattern accepts exactly one status field that has a value; none, several or a
        // bare key give null and end up "Unknown". Accepted values come back in their canonical
        // casing.
        var rawStatus = pairs.Where(pair => pair[0].Equals("autologgerInventoryStatus",
            StringComparison.OrdinalIgnoreCase)).ToArray() is [[_, var rawValue]] ? rawValue : null;
        var status = new[] { "Complete", "Absent", "Partial", "Unavailable" }.FirstOrDefault(
            value => value.Equals(rawStatus, StringComparison.OrdinalIgnoreCase)) ?? "Unknown";
        // Example: autologgers=10, enabledAutologgers=4, categories 1,3,2,3,1, acquisition unknown
        // 0 and status Complete give true; status Absent would need a total of 0. Any null count
        // or a null unknown count fails the check. The sum is taken as long so large counts cannot
        // overflow before the comparison.
        var complete = autologgerCounts.All(count => count is not null)
            && autologgerUnknown == 0
            && status is "Complete" or "Absent"
            && autologgerCounts[1] <= autologgerCounts[0]
            && autologgerCounts.Skip(2).Sum(count => (long)count!.Value) == autologgerCounts[0]!.Value
            && (status != "Absent" || autologgerCounts[0] == 0);
        var taskCount = ReadUniqueNonNegativeInt(pairs, "dataCollectionTasks");
        // The unknown companions are read only when their main count was recorded; otherwise they
        // stay null.
        var taskUnknown = taskCount is null ? null : ReadUniqueNonNegativeInt(pairs, "dataCollectionTaskUnknown");
        var wmiCount = ReadUniqueNonNegativeInt(pairs, "verboseWmiChannels");
        var wmiUnknown = wmiCount is null ? null : ReadUniqueNonNegativeInt(pairs, "verboseWmiChannelUnknown");
        // An explicit status always wins. When it is missing, it defaults to "Complete" only if
        // both consumer counts parse, and to "Unknown" otherwise.
        var wmiStatus = ReadText(values, "permanentWmiStatus", "Complete");
        var consumers = ReadNullableInt(values, "permanentConsumers");
        var executable = ReadNullableInt(values, "executablePermanentConsumers");
        if (consumers is null || executable is null)
        {
            wmiStatus = ReadText(values, "permanentWmiStatus", "Unknown");
        }

        // Positional counts use the lenient first-wins reading, so they can be nonzero or negative
        // even when the matching recorded property is null. DataCollectionTaskCount instead
        // follows the strict task reading and falls back to 0.
        return new PrivacyInfrastructureAuditAssessment(
            AutologgerCount: ReadInt(values, "autologgers"),
            EnabledAutologgerCount: ReadInt(values, "enabledAutologgers"),
            ExistingMoldsAutologgerCount: ReadInt(values, "existingMoldsAutologgers"),
            SelectiveReviewAutologgerCount: ReadInt(values, "selectiveReviewAutologgers"),
            ProtectedOrGuardedAutologgerCount: ReadInt(values, "protectedOrGuardedAutologgers"),
            DiagnosticAutologgerCount: ReadInt(values, "diagnosticAutologgers"),
            UnknownAutologgerCount: ReadInt(values, "unknownAutologgers"),
            VerboseWmiChannelCount: ReadInt(values, "verboseWmiChannels"),
            PermanentWmiStatus: wmiStatus,
            PermanentConsumerCount: consumers,
            ExecutablePermanentConsumerCount: executable,
            DataCollectionBinaryCount: ReadInt(values, "dataCollectionBinaries"),
            DataCollectionTaskCount: taskCount ?? 0,
            NduStart: ReadText(values, "nduStart", "unknown"))
        {
            AutologgerRecordedCount = autologgerCounts[0],
            EnabledAutologgerRecordedCount = autologgerCounts[1],
            AutologgerAcquisitionUnknownCount = autologgerUnknown,
            AutologgerInventoryStatus = status,
            AutologgerInventoryComplete = complete,
            DataCollectionTaskRecordedCount = taskCount,
            DataCollectionTaskUnknownCount = taskUnknown,
            VerboseWmiChannelRecordedCount = wmiCount,
            VerboseWmiChannelUnknownCount = wmiUnknown
        };
    }

    private static bool IsAutologgerKey(string key) =>
        key.Equals("autologgerInventoryStatus", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("autologgerAcquisitionUnknown", StringComparison.OrdinalIgnoreCase)
        || new[] { "autologgers", "enabledAutologgers", "existingMoldsAutologgers",
            "selectiveReviewAutologgers", "protectedOrGuardedAutologgers",
            "diagnosticAutologgers", "unknownAutologgers" }.Contains(key, StringComparer.OrdinalIgnoreCase);
    private static bool IsTaskCountKey(string key) => key.Equals("dataCollectionTasks", StringComparison.OrdinalIgnoreCase)
        || key.Equals("dataCollectionTaskUnknown", StringComparison.OrdinalIgnoreCase);
    private static bool IsWmiChannelCountKey(string key) => key.Equals("verboseWmiChannels", StringComparison.OrdinalIgnoreCase)
        || key.Equals("verboseWmiChannelUnknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null unless the key occurs exactly once (ignoring case), has a value and parses as
    /// an invariant-culture integer of 0 or more; "-1", "1.5" or a repeated key all give null.
    /// </summary>
    private static int? ReadUniqueNonNegativeInt(string[][] pairs, string key)
    {
        var matches = pairs.Where(pair => pair[0].Equals(key, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length != 1 || matches[0].Length != 2 || !int.TryParse(matches[0][1],
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// Lenient: a missing or unparsable value gives 0, and negative values pass through unchanged.
    /// </summary>
    private static int ReadInt(IReadOnlyDictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var value) && int.TryParse(value, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;

    /// <summary>
    /// Like ReadInt, but a missing or unparsable value gives null, so callers can tell an absent
    /// count from zero.
    /// </summary>
    private static int? ReadNullableInt(IReadOnlyDictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var value) && int.TryParse(value, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Blank values count as missing, so "key=" yields the fallback.
    /// </summary>
    private static string ReadText(
        IReadOnlyDictionary<string, string> values, string key, string fallback) =>
        values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
}
