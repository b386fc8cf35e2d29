using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Molds.Contracts.Presentation;
using Molds.Desktop.ViewModels;

namespace Molds.Desktop.Converters;

/// <summary>
/// Projects a page section's presentation-only detection-row class from the system overview that
/// the current detection actually produced, keyed off the section's own detection ids. Unknown
/// or not-yet-detected sections return UnsetValue so no legacy tinted row ever appears.
/// </summary>
public sealed class HardwareDetectionConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2
            || values[0] is not SystemOverviewContract overview
            || values[1] is not ProductAreaSectionViewModel section)
        {
            return DependencyProperty.UnsetValue;
        }

        var detectionId = DetectionId(section.Section);
        // Peripherals have a dedicated item on the overview rather than an entry in
        // DetectionItems, so they are looked up there.
        var item = detectionId is null
            ? null
            : detectionId == "peripherals"
                ? overview.PeripheralsItem
                : overview.DetectionItems.FirstOrDefault(candidate => candidate.Id == detectionId);

        // A fresh view model is built on each conversion from the detected item's fields.
        return item is null
            ? DependencyProperty.UnsetValue
            : new SystemMetricViewModel(item.Title, item.Value, item.IconGlyph, item.StatusLabel, item.Facts);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Only these four sections have detection rows. Every other section maps to null and therefore
    /// to UnsetValue.
    /// </summary>
    public static string? DetectionId(ProductAreaSection section) => section switch
    {
        ProductAreaSection.HardwareCpu => "cpu",
        ProductAreaSection.HardwareMemory => "memory",
        ProductAreaSection.HardwareStorage => "storage",
        ProductAreaSection.HardwarePeripherals => "peripherals",
        _ => null,
    };
}
