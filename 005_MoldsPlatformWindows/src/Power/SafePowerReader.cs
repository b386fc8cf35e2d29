/*
 * Defines immutable records for two read-only observations of one power scheme, its registry
 * backing nodes and its public policy values and labels, each carrying a content hash. Fixed
 * properties state the limits of each observation, such as non-atomic reads and no authority to
 * delete. The content record also supplies the hash routine over its labels, subgroups and
 * settings.
 */
using Molds.Core.Power;

namespace Molds.Platform.Windows.Power;

/// <summary>
/// Snapshot of the registry nodes behind one scheme, read between StartedUtc and EndedUtc; every
/// flag below is constant, so none reflects what a given read found.
/// </summary>
internal sealed record PowerSchemeBackingObservation(
    Guid SchemeGuid,
    string EnvironmentContextSha256,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    IReadOnlyList<PowerBackingNode> Nodes,
    string ContentSha256)
{
    public string Hive => "HKLM";
    public string View => "Registry64";
    public string Scope => "SelectedPowerSchemeRegistryBacking";
    public bool Atomic => false;
    public bool TrustedMachineAttestation => false;
    public bool NativeBindingQualified => false;
    public bool EnumerationCompleted => true;
    public bool StableAcrossTwoReads => true;
    public string SecurityScope => "BACKUP_SECURITY_INFORMATION";
    public bool AuthorizesDeletion => false;
}

/// <summary>
/// NativeType is nullable, so a value without a reported type still keeps its raw bytes as Base64.
/// </summary>
internal sealed record PowerPolicyRawValue(uint? NativeType, string BytesBase64);

internal sealed record PowerPolicySettingContent(
    Guid Subgroup,
    Guid Setting,
    PowerPolicyRawValue Ac,
    PowerPolicyRawValue Dc);

internal sealed record PowerSchemeContentObservation(
    Guid SchemeGuid,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    PowerPolicyRawValue FriendlyName,
    PowerPolicyRawValue Description,
    IReadOnlyList<Guid> Subgroups,
    IReadOnlyList<PowerPolicySettingContent> Settings,
    string ContentSha256)
{
    public string Scope => "PublicPowerPolicyValuesAndSchemeLabels";
    public bool EnumerationCompleted => true;
    public bool StableAcrossTwoReads => true;
    public bool Atomic => false;
    /// <summary>
    /// Both false: this record holds only public values, not registry nodes or security
    /// descriptors.
    /// </summary>
    public bool BackingRegistryObserved => false;
    public bool SecurityDescriptorObserved => false;
    public bool AuthorizesDeletion => false;

    /// <summary>
    /// Upper-case hex SHA-256 of the public labels, subgroups and settings in their read order; the
    /// scheme GUID and timestamps are not part of it, so a duplicate hashes like its source.
    /// </summary>
    internal static string ComputeContentSha256(
        PowerPolicyRawValue friendlyName,
        PowerPolicyRawValue description,
        IReadOnlyList<Guid> subgroups,
        IReadOnlyList<PowerPolicySettingContent> settings)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            friendly_name = friendlyName,
            description,
            subgroups,
            settings,
        })));
}
