/*
 * Tracks which of two fixed consumer IDs currently want the shared RMElcg Registry value held at
 * its desired DWORD, so that the original value is restored only when the last consumer lets go.
 * Acquire and Release take an immutable consumer set and return either a new sorted, de-duplicated
 * set or a release plan. The caller then persists that result and writes or restores the Registry
 * value. Every entry point checks IDs against the ordinal supported set, and
 * IsValidPersistedConsumerList checks a stored list before it is loaded as state.
 */
namespace Molds.Core.Gpu;

/// <summary>Frozen names for the single canonical NVIDIA RmElcg Registry state.</summary>
public static class NvidiaCanonicalRegistryStateSemantics
{
    public const string RmElcgCanonicalStateId = "nvidia.engine-clocks.rmelcg";
    public const string RmElcgValueName = "RMElcg";
    public const int RmElcgDesiredDword = 0x55555555;

    public const string MoldsClockGatingConsumerId = "molds.nvidia.disable-clock-gating";
    public const string GpuEngineClocksConsumerId = "optimize-nvidia-engine-clocks";

    /// <summary>
    /// Accepts either consumer ID regardless of case, and a null id returns false rather than
    /// throwing.
    /// </summary>
    public static bool IsRmElcgConsumerId(string id) =>
        MoldsClockGatingConsumerId.Equals(id, StringComparison.OrdinalIgnoreCase) ||
        GpuEngineClocksConsumerId.Equals(id, StringComparison.OrdinalIgnoreCase);
}

public sealed record NvidiaCanonicalRegistryReleasePlan(
    NvidiaCanonicalRegistryReleaseDisposition Disposition,
    IReadOnlyList<string> RemainingConsumers);

/// <summary>Pure exact-consumer policy for the shared canonical RmElcg state.</summary>
public static class NvidiaCanonicalRegistryConsumerPolicy
{
    /// <summary>Closed set of current NVIDIA Registry consumers for one standard install.</summary>
    public static IReadOnlySet<string> SupportedConsumerIds { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            NvidiaCanonicalRegistryStateSemantics.MoldsClockGatingConsumerId,
            NvidiaCanonicalRegistryStateSemantics.GpuEngineClocksConsumerId,
        };

    /// <summary>
    /// Adds the consumer and re-normalizes, so acquiring an ID that is already active leaves the
    /// set unchanged. Validation throws ArgumentException before any set is built.
    /// </summary>
    public static NvidiaCanonicalRegistryConsumerSet Acquire(
        NvidiaCanonicalRegistryConsumerSet state,
        string consumerId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ValidateConsumerId(consumerId);

        return new NvidiaCanonicalRegistryConsumerSet(
            Normalize([.. state.ActiveConsumers, consumerId]));
    }

    public static NvidiaCanonicalRegistryReleasePlan Release(
        NvidiaCanonicalRegistryConsumerSet state,
        string consumerId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ValidateConsumerId(consumerId);

        // Normalizing first drops duplicates and surrounding whitespace, so the membership test
        // and the remaining count see each consumer once.
        var current = Normalize(state.ActiveConsumers);
        // Releasing a consumer that is not active is reported rather than thrown, and the state
        // comes back unchanged in normalized form.
        if (!current.Contains(consumerId, StringComparer.OrdinalIgnoreCase))
            return new NvidiaCanonicalRegistryReleasePlan(
                NvidiaCanonicalRegistryReleaseDisposition.ConsumerNotActive,
                current);

        var remaining = Normalize(current.Where(
            active => !active.Equals(consumerId, StringComparison.OrdinalIgnoreCase)));
        // Example: with both IDs active, releasing the clock-gating ID leaves the engine-clocks ID
        // and gives Retain. Releasing that one next leaves zero consumers and yields
        // RestoreOriginal.
        var disposition = remaining.Count == 0
            ? NvidiaCanonicalRegistryReleaseDisposition.RestoreOriginal
            : NvidiaCanonicalRegistryReleaseDisposition.Retain;
        return new NvidiaCanonicalRegistryReleasePlan(disposition, remaining);
    }

    public static bool Contains(
        NvidiaCanonicalRegistryConsumerSet state,
        string consumerId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ValidateConsumerId(consumerId);
        // Matches against the stored list as it is, without normalizing it, and ignores case.
        return state.ActiveConsumers.Contains(consumerId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws on the first invalid or unsupported entry. Ordinal distinct and sort after trimming
    /// give a stable order: for example, the clock-gating ID sorts before the engine-clocks ID
    /// because 'm' precedes 'o'.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string> consumers) =>
        consumers
            .Select(consumer =>
            {
                ValidateConsumerId(consumer);
                return consumer.Trim();
            })
            .Distinct(StringComparer.Ordinal)
            .OrderBy(consumer => consumer, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Uses an exact ordinal lookup, so a case variant or an untrimmed ID counts as unsupported
    /// here.
    /// </summary>
    public static bool IsSupportedConsumerId(string consumerId) =>
        !string.IsNullOrWhiteSpace(consumerId) && SupportedConsumerIds.Contains(consumerId);

    /// <summary>
    /// Reports the first problem as a message instead of throwing. It checks each entry in order
    /// for empty, unsupported, exact duplicate, then case conflict, and unlike Normalize it does
    /// not trim.
    /// </summary>
    public static bool IsValidPersistedConsumerList(
        IReadOnlyList<string> consumers,
        out string failure)
    {
        if (consumers is null)
        {
            failure = "The persisted canonical NVIDIA consumer list is missing.";
            return false;
        }

        var exactIds = new HashSet<string>(StringComparer.Ordinal);
        var caseInsensitiveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var consumer in consumers)
        {
            if (string.IsNullOrWhiteSpace(consumer))
            {
                failure = "A persisted canonical NVIDIA consumer ID is empty.";
                return false;
            }

            if (!IsSupportedConsumerId(consumer))
            {
                failure = "Persisted canonical NVIDIA consumer '" +
                    consumer + "' is unsupported.";
                return false;
            }

            if (!exactIds.Add(consumer))
            {
                failure = "Persisted canonical NVIDIA consumer '" +
                    consumer + "' is duplicated.";
                return false;
            }

            if (!caseInsensitiveIds.Add(consumer))
            {
                failure = "Persisted canonical NVIDIA consumer '" +
                    consumer + "' conflicts by case.";
                return false;
            }
        }

        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Trims only for the support check, so a padded ID passes here and is trimmed later by
    /// Normalize.
    /// </summary>
    private static void ValidateConsumerId(string consumerId)
    {
        if (string.IsNullOrWhiteSpace(consumerId))
            throw new ArgumentException(
                "A canonical NVIDIA Registry consumer ID is required.",
                nameof(consumerId));

        if (!IsSupportedConsumerId(consumerId.Trim()))
            throw new ArgumentException(
                "The canonical NVIDIA Registry consumer ID is not supported by this schema.",
                nameof(consumerId));
    }
}
