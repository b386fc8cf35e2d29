using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Molds.Desktop.Controls;

/// <summary>Keeps ordinary button hit testing from putting desktop shortcuts into a global focus mode.</summary>
public static class FocusHygiene
{
    /// <param name="sink">An invisible child of the window. Its focus visual is removed.</param>
    public static void Attach(
        Window window,
        FrameworkElement sink,
        Func<TextBox, bool> isSearchBox,
        Func<ButtonBase, bool> releasesAfterClick)
    {
        // Registers window-level handlers and never removes them, so they last as long as the
        // window.
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(isSearchBox);
        ArgumentNullException.ThrowIfNull(releasesAfterClick);

        sink.Focusable = true;
        sink.FocusVisualStyle = null;
        // The sink takes focus programmatically but Tab never lands on it.
        KeyboardNavigation.SetIsTabStop(sink, false);
        window.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            // Tunnelling preview runs before any control under the pointer can take focus on mouse
            // down.
            if (!KeepsKeyboardFocus(e.OriginalSource as DependencyObject))
            {
                Release(window, sink);
            }
        }));
        // handledEventsToo so Enter or Escape still leaves the search box after the box's own
        // handling marks them handled.
        window.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            if ((e.Key == Key.Enter || e.Key == Key.Escape) &&
                e.OriginalSource is TextBox searchBox && isSearchBox(searchBox))
            {
                // Marked handled so the key does not continue to other handlers as a shortcut.
                e.Handled = true;
                Release(window, sink);
            }
        }), handledEventsToo: true);
        // Moves the remembered focus to the sink so reactivating the window does not restore focus
        // to a button.
        window.Deactivated += (_, _) => Release(window, sink);
        // Return focus after the button's own click handling.
        window.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // Only buttons the callback selects give up focus after clicking.
            if (e.OriginalSource is ButtonBase { } button && releasesAfterClick(button))
            {
                Release(window, sink);
            }
        }), handledEventsToo: true);
    }

    public static bool KeepsKeyboardFocus(DependencyObject? source)
    {
        // A source whose presentation root is not the Window, such as popup or menu content, keeps
        // focus.
        if ((source is Visual or ContentElement) &&
            PresentationSource.FromDependencyObject(source) is { RootVisual: not null and not Window })
        {
            // Transient UI is not fully connected to the Window's visual tree.
            // It must retain focus while it is actually loaded.
            return true;
        }

        // Any text input, dropdown or Popup in the chain keeps focus, so
        // ordinary typing is not taken as a global shortcut.
        for (var current = source; current is not null; current = Parent(current))
        {
            if (current is TextBoxBase or PasswordBox or ComboBox or Popup)
            {
                return true;
            }
            if (current is Window)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Moves keyboard focus to the invisible sink without activating or focusing any visible
    /// control. A pointer click on a non-focusable text block or panel must not turn its parent
    /// category button into a keyboard-focused button and let a later character reach its KeyDown
    /// shortcut handler.
    /// </summary>
    public static void Release(Window window, FrameworkElement sink)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(sink);

        // Clears only focus held inside this window; focus elsewhere is left alone.
        if (!ReferenceEquals(Keyboard.FocusedElement, sink) &&
            Keyboard.FocusedElement is DependencyObject focusedElement &&
            Window.GetWindow(focusedElement) == window)
        {
            // Release the text caret. FocusManager below records the sink
            // as the window's focused element for later activation.
            Keyboard.ClearFocus();
        }

        // Recorded even when inactive, so the sink receives focus when the window is next
        // activated.
        FocusManager.SetFocusedElement(window, sink);

        // When the window is already foreground, set real keyboard focus immediately.
        if (window.IsActive || window.IsKeyboardFocusWithin)
        {
            Keyboard.Focus(sink);
        }
    }

    private static DependencyObject? Parent(DependencyObject current)
    {
        // Visual parents are preferred; the logical parent covers elements outside the visual
        // tree, such as popup content.
        if (current is Visual or Visual3D)
        {
            return VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        }
        if (current is FrameworkContentElement content)
        {
            return content.Parent;
        }
        return LogicalTreeHelper.GetParent(current);
    }
}
