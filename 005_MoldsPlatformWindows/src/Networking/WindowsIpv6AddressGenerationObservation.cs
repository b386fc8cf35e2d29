/*
 * Reads the two IPv6 address-generation settings from a single CIM query row, stamps the read with
 * start and finish times, and turns the raw result into either a typed state or a reason string.
 * The parameterless Read binds the native query and the system clock, while the injectable
 * overload accepts both as delegates. Project runs its checks in a fixed order: acquisition
 * failure, row and property count, property names, then scalar types and ranges. It returns at the
 * first failed check.
 */
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Networking;

// Observes the IPv6 address-generation randomization modifiers and
// correlates the pair from one cardinality-one snapshot.
internal sealed record Ipv6AddressGenerationObservation(
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    Ipv6AddressGenerationState? State,
    string? IncompleteReason)
{
    /// <summary>
    /// True only when a state exists and no reason is set; Read always yields exactly one of the
    /// two, because Project clears the reason only on its success path.
    /// </summary>
    public bool ReadSucceeded => State is not null && IncompleteReason is null;
    /// <summary>
    /// Fixed label, identical for every instance and independent of what was read.
    /// </summary>
    public string StoreProvenance => "UnselectedProviderView";
}

internal static class WindowsIpv6AddressGenerationObservation
{
    /// <summary>
    /// Column list handed to the query; it matches the SELECT list and the names Project checks
    /// for.
    /// </summary>
    private static readonly string[] Properties =
        ["RandomizeIdentifiers", "UseTemporaryAddresses"];

    internal static Ipv6AddressGenerationObservation Read(
        CancellationToken cancellationToken = default)
        => Read(AcquireNative, () => DateTimeOffset.UtcNow, cancellationToken);

    /// <summary>
    /// Cancellation is checked before the start stamp and again after acquire, so a token cancelled
    /// during acquisition throws instead of returning an observation. ToUniversalTime normalizes an
    /// injected clock that reports a non-zero offset.
    /// </summary>
    internal static Ipv6AddressGenerationObservation Read(
        Func<CancellationToken, Ipv6AddressGenerationAcquisition> acquire,
        Func<DateTimeOffset> utcNow,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(acquire);
        ArgumentNullException.ThrowIfNull(utcNow);
        cancellationToken.ThrowIfCancellationRequested();
        var startedAtUtc = utcNow().ToUniversalTime();
        var acquisition = acquire(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        var completedAtUtc = utcNow().ToUniversalTime();
        var state = Project(acquisition, out var reason);
        return new(startedAtUtc, completedAtUtc, state, reason);
    }

    private static Ipv6AddressGenerationAcquisition AcquireNative(
        CancellationToken token)
    {
        // The query's out reason carries a query-level failure and is passed unchanged into the
        // acquisition for Project to surface.
        var rows = WindowsCimDcomQuery.Execute(
            "root\\StandardCimv2",
            "SELECT RandomizeIdentifiers, UseTemporaryAddresses FROM MSFT_NetIPv6Protocol",
            Properties,
            token,
            out var reason);
        return new(rows, reason);
    }

    internal static Ipv6AddressGenerationState? Project(
        Ipv6AddressGenerationAcquisition acquisition, out string? reason)
    {
        // Preset so that any early return still carries a reason; only the success path sets it to
        // null.
        reason = "Ipv6AddressGeneration.IncompleteProviderObservation";
        // An acquisition failure outranks every row check; an empty string counts as no failure.
        if (!string.IsNullOrEmpty(acquisition.IncompleteReason))
        {
            reason = acquisition.IncompleteReason;
            return null;
        }

        // Requires exactly one instance with exactly two properties; a null Rows, zero rows or
        // several instances all give Cardinality.
        if (acquisition.Rows is not { Count: 1 } rows || rows[0] is not { Count: 2 } row)
        {
            reason = "Ipv6AddressGeneration.Cardinality";
            return null;
        }

        var fields = row.ToArray();
        // Rejects duplicate or foreign names case-insensitively: keys "randomizeidentifiers" and
        // "RandomizeIdentifiers" give a distinct count of 1, so the row fails.
        if (fields.Select(static field => field.Key)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2 ||
            fields.Count(static field => string.Equals(
                field.Key, "RandomizeIdentifiers",
                StringComparison.OrdinalIgnoreCase)) != 1 ||
            fields.Count(static field => string.Equals(
                field.Key, "UseTemporaryAddresses",
                StringComparison.OrdinalIgnoreCase)) != 1)
        {
            reason = "Ipv6AddressGeneration.PropertyIdentity";
            return null;
        }

        // Single cannot throw here because the check above proved each name occurs once.
        var randomization = fields.Single(static field => string.Equals(
            field.Key, "RandomizeIdentifiers",
            StringComparison.OrdinalIgnoreCase)).Value;
        var temporary = fields.Single(static field => string.Equals(
            field.Key, "UseTemporaryAddresses",
            StringComparison.OrdinalIgnoreCase)).Value;
        // Values must be boxed exactly as byte and uint; an int or string fails even when in
        // range. Accepted ranges are 0–1 and 0–2 before the enum casts.
        if (randomization is not byte parsedRandomization || parsedRandomization > 1 ||
            temporary is not uint parsedTemporary || parsedTemporary > 2)
        {
            reason = "Ipv6AddressGeneration.UnsupportedScalarRepresentation";
            return null;
        }

        reason = null;
        return new(
            (Ipv6IdentifierRandomization)parsedRandomization,
            (Ipv6TemporaryAddressGeneration)parsedTemporary);
    }
}
