using System;
using System.Windows;

namespace Molds.Desktop.Controls;

/// <summary>
/// An attached flag marking an element as the shield that paints the ground under a tooltip host.
/// </summary>
public static class MoldsHintShield
{
    /// <summary>
    /// The flag only marks the element. Nothing here reads it, so its effect depends on whoever
    /// queries it.
    /// </summary>
    public static readonly DependencyProperty IsShieldProperty =
        DependencyProperty.RegisterAttached(
            "IsShield",
            typeof(bool),
            typeof(MoldsHintShield),
            new PropertyMetadata(false));

    public static bool GetIsShield(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(IsShieldProperty);
    }

    public static void SetIsShield(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsShieldProperty, value);
    }
}
