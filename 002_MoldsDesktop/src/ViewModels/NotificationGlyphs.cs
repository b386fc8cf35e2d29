/*
 * Notification centre glyph constants, each a single private-use Unicode character; how each one
 * looks depends on the font the UI draws it with.
 */
namespace Molds.Desktop.ViewModels;

/// <summary>
/// The notification centre glyph ids.
/// </summary>
public static class NotificationGlyphs
{
    public const String Licence = "\uE8D7";
    public const String Alert = "\uE7BA";
    public const String Update = "\uE895";
    public const String Download = "\uE896";
    public const String UpToDate = "\uE930";
    public const String Driver = "\uE7F4";
    public const String PreFlight = "\uE7FC";
}
