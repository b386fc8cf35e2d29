/*
 * Builds a category header as a stack of text blocks: a small label line, a large title and an
 * optional description chosen for the current category, plus one extra element for three
 * categories. The constructor runs Rebuild once, and the property-changed callback runs it again
 * whenever Category changes, so the Content panel is replaced as a whole rather than updated in
 * place. Colours and fonts are looked up by resource key, so the text follows whatever resources
 * the surrounding app supplies.
 */
using System.Windows;
using System.Windows.Controls;
using Molds.Contracts.Presentation;

namespace Molds.Desktop.Controls;

public sealed class CategoryWorkspaceHeader : ContentControl
{
    /// <summary>
    /// Defaults to Home. The callback ignores the old and new values and just rebuilds, and WPF
    /// only calls it when the effective value changes, so assigning the same category again does
    /// not rebuild.
    /// </summary>
    public static readonly DependencyProperty CategoryProperty = DependencyProperty.Register(
        nameof(Category), typeof(UiCategory), typeof(CategoryWorkspaceHeader),
        new PropertyMetadata(UiCategory.Home, (owner, _) => ((CategoryWorkspaceHeader)owner).Rebuild()));

    public UiCategory Category
    {
        get => (UiCategory)GetValue(CategoryProperty);
        set => SetValue(CategoryProperty, value);
    }

    public CategoryWorkspaceHeader()
    {
        // Keeps the header itself from ever taking keyboard focus.
        Focusable = false;
        // The property callback does not fire for the default value, so without this call a header
        // left on Home would have no content.
        Rebuild();
    }

    private void Rebuild()
    {
        // Home has no arm of its own and falls to the discard case, so the default header reads
        // Basic; any other unlisted value gets the same text.
        var (eyebrow, title, body) = Category switch
        {
            UiCategory.Privacy => ("Tune · Windows", "Privacy", "Data sharing, permissions and the Windows features that depend on them. A setting already on outside MOLDS can be turned off to return the Windows default; MOLDS saves what it finds first, so History can put it back."),
            UiCategory.Power => ("Tune · Windows", "Power", "Performance, idle power and sleep behavior. Faster response can cost heat, fan noise and battery life."),
            UiCategory.Network => ("Tune · Windows", "Network", "Controls for the network adapters detected on this PC. Adapter settings appear only when the driver supports them, and changing one restarts the adapter for a few seconds. Measure latency before treating a change as an improvement."),
            UiCategory.Advanced => ("Tune · Windows", "Advanced", "Narrower controls with specific trade-offs. Read each warning before turning one on; anything this PC can't support stays unavailable."),
            UiCategory.Radeon => ("Hardware · Graphics", "Radeon", "Controls for AMD Radeon graphics. They stay unavailable until a supported Radeon GPU, its driver mechanism and a restore path are confirmed."),
            UiCategory.Bios => ("Hardware · Firmware", "BIOS", ""),
            UiCategory.Cleanup => ("Tune · Tools", "Cleanup", "Free up space safely. Each location is scanned and sized first and nothing is deleted until you confirm. Locations of this user clean as they are, Windows locations need MOLDS to run as administrator, and deleted files can't be brought back."),
            UiCategory.Appearance => ("Tune · Windows", "Appearance", "Visual and convenience preferences. They change how Windows looks and feels, not how fast games run."),
            UiCategory.Security => ("Tune · Windows", "Mitigations", "Windows security protections that can cost some performance. Turning one off lowers protection, and no speed gain is promised."),
            UiCategory.Services => ("Tune · Windows", "Services", "Windows features that run as services. Turning one off removes that feature, such as Wi-Fi, Bluetooth, VPN or printing."),
            UiCategory.Benchmarks => ("Tune · Measured", "Benchmarks", "Changes that are kept only when a measured test on this PC shows a benefit. Each test asks for your consent first."),
            _ => ("Tune · Windows", "Basic", "Everyday Windows behavior, background activity and responsiveness. Turn on what fits how you use this PC; each switch shows whether MOLDS changed it.")
        };

        var panel = new StackPanel();
        panel.Children.Add(Text(eyebrow, 12, "TextMutedBrush", FontWeights.SemiBold));
        var heading = Text(title, 28, "TextPrimaryBrush", FontWeights.SemiBold);
        heading.SetResourceReference(TextBlock.FontFamilyProperty, "IdentityDisplayFont");
        heading.Margin = new Thickness(0, 6, 0, 8);
        heading.LineHeight = 34;
        panel.Children.Add(heading);
        var description = Text(body, 13.5, "TextSecondaryBrush");
        description.MaxWidth = 760;
        description.LineHeight = 21;
        description.HorizontalAlignment = HorizontalAlignment.Left;
        // The description is added only when the body has text; otherwise the panel ends at the
        // title or the extra element.
        if (!string.IsNullOrEmpty(body))
            panel.Children.Add(description);

        // Only Network, Services and Security get a further element; every other category stops
        // after the text.
        switch (Category)
        {
            case UiCategory.Network:
                panel.Children.Add(AdapterLine());
                break;
            case UiCategory.Services:
                panel.Children.Add(Boundary("\uE7BA", "WarningBrush",
                    "Check a service's warning before turning it off. A disabled service is not automatically faster."));
                break;
            case UiCategory.Security:
                panel.Children.Add(Boundary("\uEA18", "DangerBrush",
                    "Lower protection against attacks. Only turn a protection off if you accept that risk on this PC."));
                break;
        }

        Content = panel;
    }

    private static TextBlock Text(string value, double size, string brush, FontWeight? weight = null)
    {
        // Line height defaults to 1.5 times the font size, rounded, and callers may override it:
        // the heading's 28 gives 42, replaced by 34, and the description's 13.5 gives 20, replaced
        // by 21.
        var text = new TextBlock { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, FontWeight = weight ?? FontWeights.Normal, LineHeight = Math.Round(size * 1.5) };
        // A resource reference rather than a fixed brush, so the colour updates if the resource
        // under that key is replaced.
        text.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return text;
    }

    private static FrameworkElement AdapterLine()
    {
        var line = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var label = Text("Detected adapter", 12.5, "TextMutedBrush", FontWeights.SemiBold);
        label.Margin = new Thickness(0, 0, 10, 0);
        line.Children.Add(label);
        var name = Text(string.Empty, 12.5, "TextSecondaryBrush");
        // The binding has no explicit source, so it resolves SystemOverview.Network against the
        // inherited DataContext; if that path does not resolve, the name stays empty.
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("SystemOverview.Network") { Mode = System.Windows.Data.BindingMode.OneWay });
        line.Children.Add(name);
        return line;
    }

    private static FrameworkElement Boundary(string glyph, string accent, string message)
    {
        var grid = new Grid();
        // An auto column for the icon and a star column for the message, so only the message wraps
        // when width runs short.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = Text(glyph, 13, accent);
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        icon.Margin = new Thickness(0, 2, 10, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(icon);
        var copy = Text(message, 13, "TextSecondaryBrush");
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);
        // Uses the same 760 maximum width and left alignment as the description, so the notice
        // lines up under the text.
        var border = new Border { Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 14, 0, 0), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left, Child = grid };
        border.SetResourceReference(Control.BackgroundProperty, "SurfaceSubtleBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        return border;
    }
}
