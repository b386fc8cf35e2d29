using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Molds.Desktop.Services;

/// <summary>
/// One row of the theme catalogue: the accent, soft accent and window colors a theme is
/// derived from, plus the text the settings list shows for it.
/// </summary>
public sealed record MoldsThemeDefinition(
    MoldsTheme Theme,
    string Id,
    string Name,
    string AccentHex,
    string AccentSoftHex,
    string WindowHex,
    string Tagline);

public static class MoldsThemeCatalog
{
    /// <summary>
    /// Resolve and the settings list both read this order; the first entry is not the fallback,
    /// IceCyan is named explicitly.
    /// </summary>
    public static IReadOnlyList<MoldsThemeDefinition> All { get; } =
    [
        new(
            MoldsTheme.IceCyan,
            "ice-cyan",
            "MOLDS Ice Cyan",
            "#38BDF8",
            "#00D2FF",
            "#0B0F17",
            "Default · Sapphire surface with electric ice-cyan accents"),

        new(
            MoldsTheme.OledPitchBlack,
            "oled-pitch-black",
            "OLED Pitch Black",
            "#38BDF8",
            "#38BDF8",
            "#000000",
            "True #000000 zero-glow surface for OLED displays with cyan accents"),
    ];

    /// <summary>
    /// Every brush the theme rewrites. A listed key missing from a theme's ramp keeps its
    /// current value, which is what makes adding a new token safe -- the worst a half-updated
    /// ramp can produce is one stale surface, never an unreadable window.
    /// </summary>
    internal static IReadOnlyList<string> ThemeableBrushKeys { get; } =
    [
        "WindowBackgroundBrush",
        "SidebarBackgroundBrush",
        "SurfaceSubtleBrush",
        "SurfaceBrush",
        "SurfaceQuietBrush",
        "SurfaceRaisedBrush",
        "SurfaceHoverBrush",
        "AccentBrush",
        "AccentStrongBrush",
        "AccentPressedBrush",
        "AccentMutedBrush",
        "AccentSoftBrush",
        "StateOwnedBrush",
        "StateOwnedSoftBrush",
        "SwitchOnBrush",
        "CardHoverEdgeBrush",
    ];

    public static MoldsThemeDefinition Get(MoldsTheme theme)
        => All.First(definition => definition.Theme == theme);

    public static MoldsTheme Resolve(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return MoldsTheme.IceCyan;

        // Ids match after trimming and without regard to case, so " ICE-CYAN" resolves; an unknown
        // id falls back to IceCyan rather than failing.
        return All.FirstOrDefault(definition =>
                   string.Equals(definition.Id, id.Trim(), StringComparison.OrdinalIgnoreCase))?.Theme
               ?? MoldsTheme.IceCyan;
    }

    public static string IdOf(MoldsTheme theme) => Get(theme).Id;

    /// <summary>
    /// ConvertFromString throws on a string it cannot parse as a color, so catalogue hex values
    /// must be valid.
    /// </summary>
    public static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Linear blend of two colors per channel; <paramref name="amount"/> is clamped to 0..1,
    /// where 0 gives <paramref name="from"/> and 1 gives <paramref name="to"/>.
    /// </summary>
    internal static Color Mix(Color from, Color to, double amount)
    {
        amount = Math.Clamp(amount, 0d, 1d);
        // Worked case: x = 0x0B, y = 0xFF at amount 0.02 gives 11 + 244 × 0.02 = 15.88, which
        // rounds to 16.
        byte Lerp(byte x, byte y) => (byte)Math.Round(x + (y - x) * amount);
        return Color.FromRgb(Lerp(from.R, to.R), Lerp(from.G, to.G), Lerp(from.B, to.B));
    }

    /// <summary>
    /// Derives the surface ramp plus the accent family from one accent and one window color.
    /// Ice Cyan bypasses this and keeps its hand-tuned sapphire ramp from the shipped
    /// resources.
    /// </summary>
    internal static IReadOnlyDictionary<string, Color> Ramp(MoldsThemeDefinition definition)
    {
        var window = Parse(definition.WindowHex);
        var accent = Parse(definition.AccentHex);
        var accentSoft = Parse(definition.AccentSoftHex);
        var white = Color.FromRgb(0xFF, 0xFF, 0xFF);

        // Surfaces step UP from the window color toward white. "Toward white" rather than
        // "lighter" because a picked surface near white would otherwise have nowhere to go;
        // the steps saturate together and keep their ORDER, which is all a ramp needs.
        Color Surface(double amount) => Mix(window, white, amount);

        // Ordinal keys match the lookup in Apply; an entry whose key is not in ThemeableBrushKeys
        // is never written.
        return new Dictionary<string, Color>(StringComparer.Ordinal)
        {
            ["WindowBackgroundBrush"] = window,
            ["SidebarBackgroundBrush"] = Surface(0.020),
            ["SurfaceSubtleBrush"] = Surface(0.030),
            ["SurfaceBrush"] = Surface(0.055),
            ["SurfaceQuietBrush"] = Surface(0.075),
            ["SurfaceRaisedBrush"] = Surface(0.100),
            ["SurfaceHoverBrush"] = Surface(0.145),

            ["AccentBrush"] = accent,
            ["AccentStrongBrush"] = Mix(accent, white, 0.22),
            ["AccentPressedBrush"] = Mix(accent, window, 0.25),
            ["AccentMutedBrush"] = Mix(window, accent, 0.28),
            ["AccentSoftBrush"] = Mix(window, accent, 0.16),

            ["StateOwnedBrush"] = accent,
            ["StateOwnedSoftBrush"] = Mix(window, accent, 0.30),
            ["SwitchOnBrush"] = accent,
            ["CardHoverEdgeBrush"] = Mix(accent, window, 0.40),

            // The gradient endpoint color. It is not among the themeable brush keys, so
            // Apply does not write it.
            ["AccentSoftColorBrushForGradient"] = accentSoft,
        };
    }
}

/// <summary>
/// Applies the chosen theme to a running window by rewriting only the themeable brush keys.
///
/// A mutable brush is recolored in place, so every existing holder and every new reference
/// sees the change at once and the brush keeps its identity. A frozen brush refuses writes,
/// so its slot gets a fresh brush instead.
/// </summary>
public sealed class MoldsThemeService
{
    private readonly Dictionary<string, Color> _iceCyanSnapshot = new(StringComparer.Ordinal);
    private ResourceDictionary? _resources;

    public static MoldsThemeService Instance { get; } = new();

    public MoldsTheme CurrentTheme { get; private set; } = MoldsTheme.IceCyan;

    public event EventHandler? ThemeChanged;

    /// <summary>
    /// Records the shipped palette BEFORE any theme is applied, which is the only reliable way
    /// to ever return to Ice Cyan: a brush that was replaced in the table is gone, and one
    /// that was merely recolored is recolored beyond recall unless we copied it first.
    /// </summary>
    public void Initialize(ResourceDictionary resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        _resources = resources;

        // The snapshot is taken only once; a second Initialize after a theme was applied would
        // otherwise record the themed colors as the Ice Cyan ones.
        if (_iceCyanSnapshot.Count != 0) return;

        foreach (var key in MoldsThemeCatalog.ThemeableBrushKeys)
        {
            // Only solid brushes are recorded, so a key held by another brush type is left
            // untouched when Ice Cyan is restored.
            if (resources[key] is SolidColorBrush brush) _iceCyanSnapshot[key] = brush.Color;
        }
    }

    public void Apply(MoldsTheme theme)
    {
        var resources = _resources ?? System.Windows.Application.Current?.Resources;
        if (resources == null) return;

        // If Initialize was never called, the palette is snapshotted now, before the first write
        // changes it.
        if (_iceCyanSnapshot.Count == 0) Initialize(resources);

        if (theme == MoldsTheme.IceCyan)
        {
            // The snapshot holds colors, not brushes, so a slot that received a fresh brush gets
            // back the shipped color either way.
            foreach (var (key, color) in _iceCyanSnapshot) SetBrush(resources, key, color);
        }
        else
        {
            var ramp = MoldsThemeCatalog.Ramp(MoldsThemeCatalog.Get(theme));
            foreach (var key in MoldsThemeCatalog.ThemeableBrushKeys)
            {
                if (ramp.TryGetValue(key, out var color)) SetBrush(resources, key, color);
            }
        }

        CurrentTheme = theme;
        // The event fires after every brush is written, so handlers reading CurrentAccent see the
        // new color.
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The effective AccentBrush color, so checkboxes / radios / switches / tabs that spell
    /// the literal out can re-read it on theme change. Exposed because a raw
    /// <c>Color="#00E5FF"</c> in a custom control template is a literal the tree can never
    /// rebind to.
    /// </summary>
    public Color CurrentAccent()
    {
        var resources = _resources ?? System.Windows.Application.Current?.Resources;
        // If the resource is missing or not a solid brush, the catalogue accent for the current
        // theme is used instead.
        return resources?["AccentBrush"] is SolidColorBrush brush
            ? brush.Color
            : MoldsThemeCatalog.Parse(MoldsThemeCatalog.Get(CurrentTheme).AccentHex);
    }

    /// <summary>
    /// Writes one token. A frozen brush cannot be recolored, so the slot gets a fresh brush
    /// instead; a mutable one is recolored in place.
    /// </summary>
    private static void SetBrush(ResourceDictionary resources, string key, Color color)
    {
        if (resources[key] is SolidColorBrush existing && !existing.IsFrozen)
        {
            existing.Color = color;
            return;
        }

        // A key that was missing or not a solid brush also ends up here and receives a new
        // SolidColorBrush.
        resources[key] = new SolidColorBrush(color);
    }
}
