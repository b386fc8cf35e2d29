/*
 * Constants for the QoS Network Control stored-mappings tweak: its id, confirmation revision, a
 * base policy key with three subkeys, one value name, an id for each mapping, a reference link and
 * the pending-qualification reason.
 */
namespace Molds.Core.Domain;

public static class QosNetworkControlStoredMappingsDefinition
{
    public const string Id = "network.qos-network-control-stored-mappings";
    /// <summary>
    /// The revision is a plain versioned string, so changing it makes it unequal to any revision
    /// recorded under the earlier text.
    /// </summary>
    public const string ConfirmationRevision = "qos-network-control-stored-mappings-confirmation-v1";
    public const string BaseKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\Psched";
    /// <summary>
    /// Subkey paths are built by compile-time concatenation, so ConformingKeyPath is BaseKeyPath, a
    /// backslash, then DiffservByteMappingConforming.
    /// </summary>
    public const string ConformingKeyPath = BaseKeyPath + @"\DiffservByteMappingConforming";
    public const string NonConformingKeyPath = BaseKeyPath + @"\DiffservByteMappingNonConforming";
    public const string PriorityKeyPath = BaseKeyPath + @"\UserPriorityMapping";
    /// <summary>
    /// One value name is declared for all three subkey paths.
    /// </summary>
    public const string ValueName = "ServiceTypeNetworkControl";
    public const string ConformingId = "ConformingDscp";
    public const string NonConformingId = "NonConformingDscp";
    public const string PriorityId = "Layer2Priority";
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-qos";
    public const string QualificationPendingReason =
        "Network Control QoS stored mappings require target-Windows applicability, exact mutation/recovery and activation qualification. No value will be changed.";
}
