/*
 * Returns a frozen image per tool id, cached under a lock so each id is built once per process.
 * Ids in the known list load a bundled PNG through a pack URI; any other id falls back to the
 * vector artwork from UsefulProgramLogos.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Molds.Desktop.Controls;

/// <summary>Application glyphs for curated useful programs, loaded from bundled resources.</summary>
public static class UsefulProgramIcons
{
    public static IReadOnlyList<string> Ids { get; } = new[] { "nvidia-profile-inspector", "ddu", "msi-afterburner", "msi-mode-utility", "autoruns", "capframex", "hwinfo64", "cru", "adwcleaner", "radeon-slimmer", "device-cleanup" };
    private static readonly object Gate = new();
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.Ordinal);
    private static readonly Brush Plate = Frozen(Color.FromRgb(17, 26, 39));
    private static readonly Brush Edge = Frozen(Color.FromRgb(30, 41, 59));

    public static Uri UriFor(string id) => new("pack://application:,,,/Molds.Desktop;component/Assets/Tools/" + id + ".png", UriKind.Absolute);
    public static ImageSource For(string id)
    {
        lock (Gate)
        {
            if (Cache.TryGetValue(id, out ImageSource? cached)) return cached;
            ImageSource image;
            if (Ids.Contains(id, StringComparer.Ordinal))
            {
                BitmapImage bitmap = new();
                bitmap.BeginInit();
                bitmap.UriSource = UriFor(id);
                // OnLoad reads the whole image during EndInit, and freezing then allows the bitmap
                // to be shared across threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
            else image = UsefulProgramLogos.For(id);
            Cache[id] = image;
            return image;
        }
    }
    /// <summary>
    /// Every id gets the same frozen plate and edge brushes; the id argument is not used.
    /// </summary>
    public static Brush PlateFor(string id) => Plate;
    public static Brush EdgeFor(string id) => Edge;
    private static Brush Frozen(Color color) { SolidColorBrush brush = new(color); brush.Freeze(); return brush; }
}
