namespace Molds.Application.Bios;

/// <summary>
/// Describes one inventory/config provider in a typed, secret-free shape so callers
/// can render a provider the same way regardless of its source.
/// </summary>
public sealed record BiosProviderDiscovery
{
    /// <summary>Stable provider identifier (for example dell-wmi-base-config).</summary>
    public required string ProviderId { get; init; }

    /// <summary>
    /// Operator-facing name for the provider; unlike ProviderId it carries no promise of stability.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>Driver/library version, or empty when the provider cannot report one.</summary>
    public required string Version { get; init; }

    /// <summary>Whether the providing component (driver/tool) is actually present.</summary>
    public required bool IsPresent { get; init; }

    /// <summary>
    /// What the provider can do, reported apart from IsPresent, so a provider that is absent can
    /// still describe its capabilities.
    /// </summary>
    public required BiosProviderCapabilities Capabilities { get; init; }

    /// <summary>True only when the provider has safe whole-class write coverage.</summary>
    public bool WritesQualified { get; init; }

    /// <summary>True when this instance reports or stages simulated data.</summary>
    public bool IsSimulated { get; init; }

    /// <summary>
    /// Provenance of these facts, as a capability-scoped string.
    /// </summary>
    public required string Evidence { get; init; }

    /// <summary>Short operator-visible limitation, or null.</summary>
    public string? Limitation { get; init; }

    /// <summary>Failure encountered while discovering this provider.</summary>
    public BiosProviderFailureKind Failure { get; init; }

    /// <summary>Wall-clock time the discovery attempt took.</summary>
    public TimeSpan Duration { get; init; }
}

/// <summary>
/// One BIOS parameter reported by a provider. Immutable, comparable, and free of any
/// secret material — passwords are never part of this shape.
/// </summary>
public sealed record BiosProviderAttribute
{
    /// <summary>Provider-reported attribute name.</summary>
    public required string Name { get; init; }

    /// <summary>Value currently applied, or null when the provider cannot report it.</summary>
    public string? CurrentValue { get; init; }

    /// <summary>Value staged for the next boot, or null when nothing is staged.</summary>
    public string? PendingValue { get; init; }

    /// <summary>Values the provider reports as accepted, or empty when not reported.</summary>
    public IReadOnlyList<string> AllowedValues { get; init; } = Array.Empty<string>();

    /// <summary>Provider-native representation of the attribute, verbatim and secret-free.</summary>
    public required string NativeRepresentation { get; init; }

    /// <summary>True when the provider reports the attribute cannot be written.</summary>
    public bool IsReadOnly { get; init; }
}

/// <summary>
/// Outcome of one provider read: either a list of attributes, or a typed failure.
/// Distinguishes a genuine empty list from an unsupported/failed provider.
/// </summary>
public sealed record BiosProviderReadResult
{
    /// <summary>Provider that produced this result.</summary>
    public required string ProviderId { get; init; }

    /// <summary>Attributes read successfully; empty when the read supports none.</summary>
    public IReadOnlyList<BiosProviderAttribute> Attributes { get; init; } = Array.Empty<BiosProviderAttribute>();

    /// <summary>Failure taxonomy; <see cref="BiosProviderFailureKind.None"/> on success.</summary>
    public BiosProviderFailureKind Failure { get; init; }

    /// <summary>Human-readable detail accompanying a non-None failure.</summary>
    public string? Detail { get; init; }

    /// <summary>UTC time at which the read was taken.</summary>
    public DateTimeOffset ReadUtc { get; init; }

    /// <summary>Wall-clock time the read attempt took.</summary>
    public TimeSpan Duration { get; init; }

    /// <summary>True when the read succeeded and <see cref="Attributes"/> is authoritative.</summary>
    public bool Succeeded => Failure == BiosProviderFailureKind.None;
}
