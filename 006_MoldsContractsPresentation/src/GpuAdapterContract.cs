namespace Molds.Contracts.Presentation;

/// <summary>
/// Application-owned, sanitized presentation of one detected GPU.
/// </summary>
/// <remarks>
/// Raw hardware identifiers such as PNP IDs, board serials, and driver paths remain model internals. The UI receives
/// only product-safe labels and role flags.
/// </remarks>
public sealed record GpuAdapterContract
{
    /// <summary>
    /// Every field below must be non-blank for Validate to pass; labels are display text only.
    /// </summary>
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Vendor { get; init; }

    public required string RoleLabel { get; init; }

    public required string DriverLabel { get; init; }

    public required string IdentityLabel { get; init; }

    public required string PackageLabel { get; init; }

    public required string StatusLabel { get; init; }

    /// <summary>
    /// Vendor and integration flags are independent of the label strings and are not cross-checked
    /// against them.
    /// </summary>
    public bool IsNvidia { get; init; }

    public bool IsIntegrated { get; init; }

    /// <summary>
    /// Only presence of text is checked; content, uniqueness of Id and flag consistency are not.
    /// </summary>
    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Name);
        ArgumentException.ThrowIfNullOrWhiteSpace(Vendor);
        ArgumentException.ThrowIfNullOrWhiteSpace(RoleLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(DriverLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(IdentityLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(PackageLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(StatusLabel);
    }
}
