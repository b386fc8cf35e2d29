namespace Molds.Core.Power;

/// <summary>
/// Context-bound read and atomic AC-only write for one measured power setting.
/// This contract locks free native requests after observation authority: an observation may be replayed
/// under the same request, but every write requires a fresh observe-then-write pair.
/// </summary>
public interface IContextBoundPowerSettingAcController
{
    /// <summary>
    /// Every WriteAc needs the observation from a fresh Observe call; reusing an old one breaks the
    /// pairing rule above.
    /// </summary>
    PowerSettingAcObservation Observe();
    void WriteAc(uint value, PowerSettingAcObservation expected);
}
