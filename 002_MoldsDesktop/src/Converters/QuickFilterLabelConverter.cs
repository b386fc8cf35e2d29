using System;
using System.Globalization;
using System.Windows.Data;
using Molds.Desktop.ViewModels;

namespace Molds.Desktop.Converters;

/// <summary>
/// Presentation-only label projection. The canonical "all" option is stored as "All" so the Adam
/// page toggle has an exact segment, while every other option continues to use its ViewModel label.
/// </summary>
public sealed class QuickFilterLabelConverter : IValueConverter
{
    /// <summary>
    /// The "all" check uses the Value, not the Label, so a relabelled "all" option still shows
    /// "All". A null option yields an empty string.
    /// </summary>
    public static string ForOption(SelectionOptionViewModel? option)
        => option?.Value == "all" ? "All" : option?.Label ?? string.Empty;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        ForOption(value as SelectionOptionViewModel);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
