namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Where OBS keeps its language setting: LegacyGlobal reads it from global.ini alone, while
/// UserConfiguration follows global.ini to user.ini.
/// </summary>
internal enum ObsLocaleConfigurationLayout
{
    LegacyGlobal = 0,
    UserConfiguration = 1,
}
