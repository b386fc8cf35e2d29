namespace Molds.Core.Power;

/// <summary>Exact active-AC value read by Windows for one unique power setting.</summary>
public sealed record PowerSettingAcObservation(
    Guid SchemeGuid,
    Guid ActiveSchemeGuid,
    Guid SubgroupGuid,
    Guid SettingGuid,
    uint AcValue,
    uint DcValue,
    PowerSchemeSelectionContext Context);

/// <summary>No active AC value for a unique setting is currently retrievable.</summary>
public sealed class PowerSettingAcNotStoredException : IOException
{
    /// <summary>
    /// Derives from IOException, so callers that catch IOException also catch this.
    /// </summary>
    public PowerSettingAcNotStoredException(string message) : base(message)
    {
    }
}

/// <summary>The effective AC value disagrees with the expected value.</summary>
public sealed class PowerSettingAcEffectiveMismatchException(string message) : IOException(message);
