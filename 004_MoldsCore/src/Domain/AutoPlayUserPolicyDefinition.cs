namespace Molds.Core.Domain;

/// <summary>
/// One AutoPlay user-policy row: its stable ID, display name, registry key and value,
/// the desired DWORD, description and the fragment of the policy documentation it follows.
/// </summary>
public sealed record AutoPlayUserPolicyDefinition(
    string Id,
    string Name,
    string KeyPath,
    string ValueName,
    int DesiredDword,
    string Description,
    string EvidenceFragment);
