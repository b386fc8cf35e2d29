using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Molds.Desktop.Controls;

/// <summary>
/// The shell's motion policy: whether anything may animate now, the frame rate animations are
/// paced at, and the page and list entrance (a short fade with a small upward slide).
/// </summary>
public static class MoldsMotion
{
    /// <summary>
    /// The state a control is meant to move to (a switch's intended on/off state while its owner
    /// applies it); <see cref="MoldsSwitch"/> shares it.
    /// </summary>
    public static readonly DependencyProperty IntentProperty = DependencyProperty.RegisterAttached(
        "Intent", typeof(bool?), typeof(MoldsMotion), new FrameworkPropertyMetadata(null));

    public static bool? GetIntent(DependencyObject element) => (bool?)element.GetValue(IntentProperty);

    public static void SetIntent(DependencyObject element, bool? value) => element.SetValue(IntentProperty, value);

    /// <summary>The length of a page entrance.</summary>
    public static Duration EntranceDuration { get; } = new(TimeSpan.FromMilliseconds(280));

    /// <summary>The shorter length used to reveal a hint or a list.</summary>
    public static Duration RevealDuration { get; } = new(TimeSpan.FromMilliseconds(180));

    private static readonly IEasingFunction EntranceEase = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>Elements whose entrance is still running, with the fade that drives it.</summary>
    private static readonly Dictionary<UIElement, Timeline> Entering = [];

    /// <summary>
    /// The monitor's refresh rate in Hz that animations are paced at; zero or less leaves WPF's
    /// default rate.
    /// </summary>
    public static int FrameRate { get; set; }

    /// <summary>Plays motion even when Windows animations are turned off (an Account setting).</summary>
    public static bool PlaysWithoutWindowsAnimations { get; set; }

    /// <summary>Stops all motion while a Game Mode session runs, so the shell costs the game nothing.</summary>
    public static bool IsSuppressed { get; set; }

    /// <summary>
    /// True when motion may play: not suppressed, and either Windows client-area animations are on
    /// or the user chose to play motion without them.
    /// </summary>
    public static bool CanAnimate => !IsSuppressed
        && (PlaysWithoutWindowsAnimations || SystemParameters.ClientAreaAnimation);

    /// <summary>True while any page or list entrance is still playing.</summary>
    public static bool IsEntranceRunning => Entering.Count > 0;

    /// <summary>Paces a timeline at <see cref="FrameRate"/> when one is known; returns the same timeline.</summary>
    public static T AtFrameRate<T>(T timeline) where T : Timeline
    {
        ArgumentNullException.ThrowIfNull(timeline);
        Timeline.SetDesiredFrameRate(timeline, FrameRate > 0 ? FrameRate : null);
        return timeline;
    }

    /// <summary>
    /// Fades the element in while it slides up by <paramref name="offset"/> into place. Without a
    /// translate transform one is put on the element (or its existing one is used). When motion
    /// cannot play, any running entrance is cleared and the element is shown in place at once.
    /// </summary>
    public static void PlayEntrance(
        UIElement element,
        TranslateTransform? translate,
        double offset,
        Duration? fadeDuration = null,
        Duration? slideDuration = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        var transform = translate ?? EnsureTranslate(element);
        if (!CanAnimate)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            transform.Y = 0d;
            Entering.Remove(element);
            return;
        }

        var fade = new DoubleAnimation(0d, 1d, fadeDuration ?? EntranceDuration) { EasingFunction = EntranceEase };
        var slide = new DoubleAnimation(offset, 0d, slideDuration ?? EntranceDuration) { EasingFunction = EntranceEase };
        // Only the latest entrance of an element clears its mark, so a replaced one cannot end it early.
        Entering[element] = fade;
        fade.Completed += (_, _) =>
        {
            if (Entering.TryGetValue(element, out var current) && ReferenceEquals(current, fade))
            {
                Entering.Remove(element);
            }
        };
        element.BeginAnimation(UIElement.OpacityProperty, AtFrameRate(fade));
        transform.BeginAnimation(TranslateTransform.YProperty, AtFrameRate(slide));
    }

    private static TranslateTransform EnsureTranslate(UIElement element)
    {
        if (element.RenderTransform is TranslateTransform { IsFrozen: false } existing)
        {
            return existing;
        }

        var created = new TranslateTransform();
        element.RenderTransform = created;
        return created;
    }
}
