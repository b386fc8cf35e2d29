/*
 * A record for one useful-program card: the category, source label and logo are all derived from
 * Id, and the action label is read from a card state object that the record creates itself.
 */
using System.Windows.Media;
using Molds.Core.Tools;
using Molds.Desktop.Controls;

namespace Molds.Desktop.ViewModels;

public sealed record MoldsUsefulProgramViewModel(
    string Id,
    string Name,
    string Description,
    string SourceLabel,
    bool ShowsWarning = false,
    string Warning = "")
{
    internal static UsefulProgramDefinition? Definition(string id) =>
        UsefulProgramCatalog.Find(id);

    /// <summary>
    /// The string switch is case-sensitive, so only exact lower-case ids get a named category; any
    /// other id, including "DDU" in capitals, falls to "Utility".
    /// </summary>
    public string Category => Id switch
    {
        "nvidia-profile-inspector" or "ddu" or "radeon-slimmer" => "GPU & Drivers",
        "msi-afterburner" => "GPU Overclock & Fan",
        "msi-mode-utility" => "Interrupts & Latency",
        "device-cleanup" or "autoruns" => "System Internals",
        "capframex" => "Frame-Time & 1% Low",
        "hwinfo64" => "Hardware Sensors",
        "cru" => "Display & Refresh Rate",
        "adwcleaner" => "Security & Cleanup",
        _ => "Utility"
    };

    /// <summary>
    /// Created once per instance; a with-copy of this record shares the same State object, because
    /// the record copy constructor copies fields shallowly.
    /// </summary>
    public UsefulProgramCardState State { get; } = new();
    public string ActionLabel => State.ActionLabel;

    /// <summary>
    /// The NVIDIA editor id is tested case-insensitively before the catalog lookup, so it keeps its
    /// own label even without a catalog definition. The warning suffix is appended to whichever of
    /// the three labels was chosen.
    /// </summary>
    public string CustomerSourceLabel => (string.Equals(
        Id,
        "nvidia-profile-inspector",
        StringComparison.OrdinalIgnoreCase)
            ? "Verified editor · integrity checked before launch"
            : Definition(Id) is null
                ? "Not available in this MOLDS build · not verified by MOLDS"
                : "Downloaded, verified and launched directly by MOLDS")
        + (ShowsWarning ? " · read the compatibility note first" : string.Empty);

    public override string ToString() => Name;

    public ImageSource Logo => UsefulProgramIcons.For(Id);
    public Brush LogoPlate => UsefulProgramIcons.PlateFor(Id);
    public Brush LogoEdge => UsefulProgramIcons.EdgeFor(Id);
}
