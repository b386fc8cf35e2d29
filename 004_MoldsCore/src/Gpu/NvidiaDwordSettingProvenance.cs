/*
 * Holds one DWORD setting's raw provenance fields as given and derives from them where the value
 * comes from and what a restore would need. Instances come only from TryDescribe, because the
 * constructor is private. TryDescribe turns away a zero setting id and a predefined value whose
 * presence disagrees with its validity flag. Origin reads the raw location,
 * HasCurrentProfileUserValue reads Origin, and RestoreRequirement reads that, so an unknown
 * location ends as Unresolved.
 */
using System.Diagnostics.CodeAnalysis;
namespace Molds.Core.Gpu;
public sealed record NvidiaDwordSettingProvenance
{
    private NvidiaDwordSettingProvenance( uint settingId, uint location, uint isCurrentPredefined, uint isPredefinedValid, uint currentValue, uint? predefinedValue )
    {
        SettingId = settingId;
        RawLocation = location;
        RawIsCurrentPredefined = isCurrentPredefined;
        RawIsPredefinedValid = isPredefinedValid;
        CurrentValue = currentValue;
        PredefinedValue = predefinedValue;
    }
    public uint SettingId { get; }
    public uint RawLocation { get; }
    public uint RawIsCurrentPredefined { get; }
    public uint RawIsPredefinedValid { get; }
    public uint CurrentValue { get; }
    public uint? PredefinedValue { get; }
    /// <summary>
    /// Locations 0 through 3 map to the four profile levels, and any other value, such as 7, gives
    /// Unknown.
    /// </summary>
    public NvidiaDwordValueOrigin Origin => RawLocation switch
    {
        0u => NvidiaDwordValueOrigin.CurrentProfile,
        1u => NvidiaDwordValueOrigin.GlobalProfile,
        2u => NvidiaDwordValueOrigin.BaseProfile,
        3u => NvidiaDwordValueOrigin.DefaultProfile,
        _ => NvidiaDwordValueOrigin.Unknown,
    };
    /// <summary>
    /// Location 0 with isCurrentPredefined 0 gives true, location 0 with isCurrentPredefined 1
    /// gives false, location 1 gives false and location 9 gives null.
    /// </summary>
    public bool? HasCurrentProfileUserValue => Origin is NvidiaDwordValueOrigin.Unknown
        ? null
        : Origin == NvidiaDwordValueOrigin.CurrentProfile && RawIsCurrentPredefined == 0u;
    public NvidiaDwordRestoreRequirement RestoreRequirement => HasCurrentProfileUserValue switch
    {
        true => NvidiaDwordRestoreRequirement.RecordedLocalUserValue,
        false => NvidiaDwordRestoreRequirement.RemoveOwnedLocalOverrideAndRevalidateInheritance,
        null => NvidiaDwordRestoreRequirement.Unresolved,
    };
    /// <summary>
    /// Fixed at false whatever the raw fields hold.
    /// </summary>
    public bool MutationAuthorized => false;
    public static bool TryDescribe(
        uint settingId,
        uint location,
        uint isCurrentPredefined,
        uint isPredefinedValid,
        uint currentValue,
        uint? predefinedValue,
        [NotNullWhen(true)] out NvidiaDwordSettingProvenance? observation )
    {
        // Set first so the out value is null on every false return.
        observation = null;
        // The second test fails the call when flag and value disagree: a flag of 0 with a value,
        // or a nonzero flag with null, such as isPredefinedValid 1 and predefinedValue null.
        if ( settingId == 0u || ( isPredefinedValid == 0u ) == predefinedValue.HasValue )
        {
            return false;
        }
        observation = new NvidiaDwordSettingProvenance(
            settingId,
            location,
            isCurrentPredefined,
            isPredefinedValid,
            currentValue,
            predefinedValue );
        return true;
    }
}
