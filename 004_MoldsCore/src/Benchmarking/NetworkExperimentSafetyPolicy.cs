namespace Molds.Core.Benchmarking;

/// <summary>
/// Already-measured adapter and system state for the safety policy.
/// The safety policy deliberately receives already-measured values instead of
/// reading global adapter state at call time. This keeps the rule testable.
/// </summary>
public sealed record NetworkEeeSafetyInput
{
    public required bool IsElevated { get; init; }
    public required bool BatteryPresent { get; init; }

    /// <summary>
    /// Null means the AC state could not be proven. Portable-system
    /// measurements therefore fail closed instead of assuming external power.
    /// </summary>
    public bool? IsOnExternalPower { get; init; }

    public required int ActivePhysicalAdapterCount { get; init; }
    public bool RequireUniqueActiveAdapter { get; init; } = true;
    public required string SessionAdapterFingerprint { get; init; }
    public required string ActualAdapterFingerprint { get; init; }

    /// <summary>True only when the advanced-property query succeeded.</summary>
    public required bool PropertyProbeSucceeded { get; init; }

    /// <summary>
    /// Number of matching `*EEE` records. Values other than one are unsafe:
    /// zero means unsupported, while multiple matches are ambiguous.
    /// </summary>
    public required int MatchingPropertyCount { get; init; }

    public required string RegistryKeyword { get; init; }
    public required IReadOnlyList<string> CurrentRegistryValues { get; init; }
    public required string TargetRegistryValue { get; init; }
    public bool RequireRouteMatch { get; init; }
    public bool? RouteMatchesSessionAdapter { get; init; }
}

/// <summary>
/// Result of a mutation-admission decision. A blocked result carries the exact
/// safety reason.
/// </summary>
public sealed record NetworkExperimentSafetyDecision(
    bool Allowed,
    bool AlreadyConfigured,
    string Message);

public static class NetworkExperimentSafetyPolicy
{
    /// <summary>
    /// Decides whether the session-bound adapter may be switched between the
    /// two standardized 0/1 values of the vendor-neutral `*EEE` property.
    /// </summary>
    public static NetworkExperimentSafetyDecision EvaluateEee(
        NetworkEeeSafetyInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The checks run in a fixed order and the first failure is returned, so each blocked
        // message names a single reason.
        if (!input.IsElevated)
        {
            return Block(
                "The EEE experiment requires an elevated Administrator session.");
        }

        // When RequireUniqueActiveAdapter is turned off, the adapter count is not checked at all.
        if (input.RequireUniqueActiveAdapter &&
            input.ActivePhysicalAdapterCount != 1)
        {
            return Block(
                "Exactly one active physical network adapter is required before " +
                "mutation so the experiment cannot target an ambiguous route.");
        }

        // A session that was never bound still holds an empty or template fingerprint. It is
        // caught here so the comparison below never matches two unset values.
        if (IsPlaceholder(input.SessionAdapterFingerprint))
        {
            return Block(
                "The benchmark session is not bound to an adapter. Collect " +
                "baseline samples before changing EEE.");
        }

        // An ordinal comparison means any difference in case or whitespace between the recorded
        // and actual fingerprint blocks the change.
        if (!string.Equals(
                input.SessionAdapterFingerprint,
                input.ActualAdapterFingerprint,
                StringComparison.Ordinal))
        {
            return Block(
                "The exact adapter no longer matches the adapter recorded in " +
                "the benchmark session.");
        }

        // A null power state counts as unproven, so any machine with a battery is blocked unless
        // external power is confirmed as true.
        if (input.BatteryPresent &&
            input.IsOnExternalPower is not true)
        {
            return Block(
                "Portable-system network experiments require confirmed " +
                "external AC power.");
        }

        if (!input.PropertyProbeSucceeded)
        {
            return Block(
                "Windows did not expose a reliable advanced-property state " +
                "for the session adapter.");
        }

        // Zero matches means the property is not supported, and more than one is ambiguous; both
        // block the change.
        if (input.MatchingPropertyCount != 1)
        {
            return Block(
                "The session adapter must expose exactly one standardized " +
                "*EEE property.");
        }

        if (!string.Equals(
                input.RegistryKeyword,
                "*EEE",
                StringComparison.Ordinal))
        {
            return Block(
                "Only the standardized *EEE property is accepted by this " +
                "experiment.");
        }

        // The value must be exactly one entry equal to "0" or "1". An empty list, several entries,
        // or other spellings such as " 1" are all blocked, which also guards the index below.
        if (input.CurrentRegistryValues.Count != 1 ||
            input.CurrentRegistryValues[0] is not ("0" or "1"))
        {
            return Block(
                "The current *EEE value is not the standardized single-value " +
                "0/1 state.");
        }

        if (input.TargetRegistryValue is not ("0" or "1"))
        {
            return Block("The requested *EEE target is invalid.");
        }

        // A null route result is treated like a mismatch when a route match is required; when it
        // is not required, the value is ignored.
        if (input.RequireRouteMatch &&
            input.RouteMatchesSessionAdapter is not true)
        {
            return Block(
                "The benchmark target route is not confirmed on the " +
                "session-bound adapter.");
        }

        // Reaching this point means every check passed, so a matching value is reported as allowed
        // but needing no change.
        if (string.Equals(
                input.CurrentRegistryValues[0],
                input.TargetRegistryValue,
                StringComparison.Ordinal))
        {
            return new NetworkExperimentSafetyDecision(
                Allowed: true,
                AlreadyConfigured: true,
                Message:
                    "The standardized *EEE property is already configured " +
                    "for this variant.");
        }

        return new NetworkExperimentSafetyDecision(
            Allowed: true,
            AlreadyConfigured: false,
            Message:
                "The session-bound adapter exposes one standardized *EEE " +
                "property and can be changed with exact rollback.");
    }

    private static NetworkExperimentSafetyDecision Block(string message)
    {
        return new NetworkExperimentSafetyDecision(
            Allowed: false,
            AlreadyConfigured: false,
            Message: message);
    }

    /// <summary>
    /// The match is case-insensitive and ignores leading whitespace, so "  replace with ..." also
    /// counts as unset.
    /// </summary>
    private static bool IsPlaceholder(string value)
    {
        return string.IsNullOrWhiteSpace(value) ||
               value.TrimStart().StartsWith(
                   "Replace with",
                   StringComparison.OrdinalIgnoreCase);
    }
}
