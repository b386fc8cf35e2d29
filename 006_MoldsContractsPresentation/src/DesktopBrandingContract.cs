using System;

namespace Molds.Contracts.Presentation;

/// <summary>
/// Official Cortex desktop brand assets used by the native WPF shell.
/// </summary>
public sealed record DesktopBrandingContract
{
    /// <summary>
    /// Gets the committed title-bar logo path.
    /// </summary>
    public required string TitleBarAsset { get; init; }

    /// <summary>
    /// Gets the committed sidebar logo path.
    /// </summary>
    public required string SidebarAsset { get; init; }

    /// <summary>
    /// Gets the committed hero logo path.
    /// </summary>
    public required string HeroAsset { get; init; }

    /// <summary>
    /// Gets the committed Windows application icon path.
    /// </summary>
    public required string ApplicationIconAsset { get; init; }

    /// <summary>
    /// Gets a value indicating whether every brand surface preserves its original aspect ratio.
    /// </summary>
    public bool PreserveAspectRatio { get; init; }

    /// <summary>
    /// Gets the required transparent padding, expressed as a percentage of the available surface height/width.
    /// </summary>
    public int TitleBarSafeAreaPercent { get; init; }

    /// <summary>
    /// Gets the required transparent padding, expressed as a percentage of the available surface height/width.
    /// </summary>
    public int SidebarSafeAreaPercent { get; init; }

    /// <summary>
    /// Gets the required transparent padding, expressed as a percentage of the available surface height/width.
    /// </summary>
    public int HeroSafeAreaPercent { get; init; }

    /// <summary>
    /// Validates aspect-ratio and safe-area requirements for all desktop branding surfaces.
    /// </summary>
    public void Validate()
    {
        // All four asset paths must be non-blank; the icon path is checked here even though it has
        // no safe-area rule below.
        ArgumentException.ThrowIfNullOrWhiteSpace(TitleBarAsset);
        ArgumentException.ThrowIfNullOrWhiteSpace(SidebarAsset);
        ArgumentException.ThrowIfNullOrWhiteSpace(HeroAsset);
        ArgumentException.ThrowIfNullOrWhiteSpace(ApplicationIconAsset);
        // Turning aspect-ratio preservation off fails validation, so this flag can only ever be
        // true on a valid contract.
        if (!PreserveAspectRatio)
        {
            throw new ArgumentException("Desktop branding must preserve the official logo aspect ratio.");
        }

        // The three surfaces share one inclusive range of 5 to 40 percent; the application icon
        // has no safe-area value and is not checked.
        foreach (var safeArea in new[] { TitleBarSafeAreaPercent, SidebarSafeAreaPercent, HeroSafeAreaPercent })
        {
            if (safeArea is < 5 or > 40)
            {
                // The parameter name is always the title-bar property, even when the sidebar or
                // hero value is the one out of range, so the message text matters more than the
                // name.
                throw new ArgumentOutOfRangeException(nameof(TitleBarSafeAreaPercent), "Brand safe-area percentages must remain between 5 and 40.");
            }
        }
    }
}
