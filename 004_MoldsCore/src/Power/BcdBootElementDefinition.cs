namespace Molds.Core.Power;

/// <summary>
/// One reviewed typed element of the running Windows Boot Loader entry: the value MOLDS writes
/// (Desired), and Windows's own default (WindowsDefault; null when the element is absent by
/// default). A stored boot value takes effect only after a restart.
/// </summary>
public sealed record BcdBootElementDefinition(
    string Id,
    string Name,
    string Description,
    string ElementName,
    uint ElementType,
    BcdElementKind Kind,
    BcdElementValue Desired,
    string DesiredLabel,
    BcdElementValue? WindowsDefault,
    string DefaultLabel,
    IReadOnlyList<string> Evidence)
{
    /// <summary>True when Windows refuses to change the element while Secure Boot is on.</summary>
    public bool SecureBootLocked { get; init; }
}
