namespace Molds.Core.Bios;

/// <summary>Where a field of the observed context came from.</summary>
public enum BiosValueProvenance
{
    /// <summary>Read directly from the operating system or firmware.</summary>
    ProviderRead,
    /// <summary>Declared or manually input by the owner.</summary>
    UserDeclared,
    /// <summary>Produced by the simulation provider.</summary>
    Simulated,
    /// <summary>No value source has been recorded yet.</summary>
    None,
}

/// <summary>The condition of an observed value — distinct from its content.</summary>
public enum BiosValueState
{
    /// <summary>No observation has been attempted.</summary>
    NotRead,
    /// <summary>An attempt was made but the value could not be determined.</summary>
    Unknown,
    /// <summary>The machine's firmware does not expose this setting to software.</summary>
    NotSupported,
    /// <summary>The firmware exposes the setting but this process is not permitted to read it.</summary>
    AccessDenied,
    /// <summary>The firmware does not have this setting at all.</summary>
    Absent,
    /// <summary>A value is available.</summary>
    Observed,
    /// <summary>A value is available and a read-back confirmed an applied write.</summary>
    Verified,
    /// <summary>The value is automatically managed by the firmware.</summary>
    Auto,
    /// <summary>Withdrawn setting.</summary>
    Retired,
    /// <summary>The value could not be observed.</summary>
    Unobservable,
    /// <summary>Sources disagree about this value.</summary>
    Contradicted,
    /// <summary>The value is controlled by an operating system policy.</summary>
    PolicyManaged,
}

/// <summary>
/// One observed fact about this machine. When the value could not be read, the state says so
/// and <see cref="Detail"/> carries the reason.
/// </summary>
public sealed record BiosObservedValue
{
    /// <summary>
    /// State is required because it decides whether Value counts at all; HasValue is false unless
    /// the state is Observed or Verified and Value is non-null.
    /// </summary>
    public required BiosValueState State { get; init; }

    public string? Value { get; init; }

    /// <summary>The value as the vendor names it.</summary>
    public string? NativeRepresentation { get; init; }

    /// <summary>
    /// Defaults to ProviderRead, so a value built without an explicit provenance counts as read
    /// from the machine in IsVerifiedOriginal.
    /// </summary>
    public BiosValueProvenance Provenance { get; init; }

    /// <summary>Which provider produced this value.</summary>
    public string? ProviderId { get; init; }

    public DateTimeOffset? ObservedUtc { get; init; }

    /// <summary>Why this value has this state.</summary>
    public string? Detail { get; init; }

    /// <summary>Whether a usable value is present.</summary>
    public bool HasValue => State is BiosValueState.Observed or BiosValueState.Verified
        && Value is not null;

    /// <summary>Whether this value was read from the machine it refers to.</summary>
    public bool IsVerifiedOriginal => HasValue && Provenance == BiosValueProvenance.ProviderRead;

    /// <summary>Operator-facing plain language for this observed state.</summary>
    public string DisplayText => State switch
    {
        BiosValueState.NotRead => "Not read",
        BiosValueState.Unknown => "Unknown",
        BiosValueState.NotSupported => "Not exposed",
        BiosValueState.AccessDenied => "Access denied",
        BiosValueState.Absent => "Not on this firmware",
        BiosValueState.Auto => Value is null ? "Auto" : $"Auto ({Value})",
        _ => Value ?? "Unknown",
    } + Provenance switch
    {
        BiosValueProvenance.UserDeclared => " · declared",
        BiosValueProvenance.Simulated => " · simulated",
        _ => "",
    };

    /// <summary>
    /// Shared instance for "never attempted"; records are immutable, so callers can use it without
    /// copying.
    /// </summary>
    public static BiosObservedValue NotRead { get; } = new() { State = BiosValueState.NotRead };
}

/// <summary>
/// The machine context this console observes.
/// </summary>
public sealed record BiosMachineContext
{
    /// <summary>Motherboard manufacturer.</summary>
    public string? BoardManufacturer { get; init; }

    /// <summary>Motherboard product.</summary>
    public string? BoardProduct { get; init; }

    public string? BiosVendor { get; init; }

    public string? BiosVersion { get; init; }

    public DateTimeOffset? BiosReleaseDate { get; init; }

    /// <summary>The boot mode the operating system reports, e.g. "UEFI Secure Boot On".</summary>
    public string? BootMode { get; init; }

    public BiosCpuVendor CpuVendor { get; init; }

    public string? CpuName { get; init; }

    public BiosFormFactor FormFactor { get; init; }

    public string? WindowsBuild { get; init; }

    /// <summary>Which provider produced this context.</summary>
    public string Source { get; init; } = "Not detected";

    /// <summary>True when the simulation provider manufactured the context.</summary>
    public bool IsSimulated { get; init; }

    /// <summary>
    /// Nullable so a context built without a boot identifier is still valid; BootId is not part of
    /// BindingHash.
    /// </summary>
    public string? BootId { get; init; }

    /// <summary>Whether external power was observed; null when it could not be read.</summary>
    public bool? OnExternalPower { get; init; }

    /// <summary>Whether the identity is present enough to look up a profile.</summary>
    public bool IsIdentified => !string.IsNullOrWhiteSpace(BoardProduct)
        && !string.IsNullOrWhiteSpace(BiosVersion);

    /// <summary>A hash over the machine identity.</summary>
    public string BindingHash()
    {
        // Fields are joined with the unit separator character, so values holding ordinary
        // punctuation cannot shift into a neighbouring field. A missing field becomes an empty
        // string, so null and empty give the same hash.
        var text = string.Join('\u001F',
            BoardManufacturer ?? "",
            BoardProduct ?? "",
            BiosVendor ?? "",
            BiosVersion ?? "",
            BiosReleaseDate?.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            BootMode ?? "",
            CpuVendor.ToString(),
            IsSimulated ? "simulated" : "real");
        // The result is 64 uppercase hex characters, the 32-byte SHA-256 digest. Any change to
        // field order, separator, date format or the "simulated"/"real" marker changes every
        // stored hash.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Derives the CPU vendor from its display name. "Intel" is tested first, so a name containing
    /// both "Intel" and "AMD" yields Intel. Null or whitespace gives Unknown, and any other
    /// non-empty name gives Other.
    /// </summary>
    public static BiosCpuVendor CpuVendorFromName(string? cpuName)
    {
        if (string.IsNullOrWhiteSpace(cpuName))
        {
            return BiosCpuVendor.Unknown;
        }

        if (cpuName.Contains("Intel", StringComparison.OrdinalIgnoreCase))
        {
            return BiosCpuVendor.Intel;
        }

        // "Ryzen" is matched as well, so a name such as "Ryzen 7 5800X" without "AMD" still maps
        // to Amd.
        if (cpuName.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || cpuName.Contains("Ryzen", StringComparison.OrdinalIgnoreCase))
        {
            return BiosCpuVendor.Amd;
        }

        return BiosCpuVendor.Other;
    }
}
