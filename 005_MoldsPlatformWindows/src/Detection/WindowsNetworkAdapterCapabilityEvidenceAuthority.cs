namespace Molds.Platform.Windows.Detection;

/// <summary>
/// States how far the detector's network adapter list may be relied on. The adapters come from the
/// interface list joined to the network class rows, which is supplemental evidence: it never
/// qualifies an adapter setting change, which the owning tweak reads for itself.
/// </summary>
internal static class WindowsNetworkAdapterCapabilityEvidenceAuthority
{
    internal const string CapabilityKey = "NetworkAdapterEvidenceAuthority";

    /// <summary>Advisory inventory only; adapter tweaks acquire their own evidence.</summary>
    internal const string Supplemental = "Supplemental";

    internal static void WriteCapabilities(IDictionary<string, string> capabilities, string authority)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        if (authority != Supplemental)
        {
            throw new ArgumentException("Only supplemental network adapter evidence is published by the detector.", nameof(authority));
        }
        capabilities[CapabilityKey] = authority;
    }
}
