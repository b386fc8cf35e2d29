using System;
using System.Globalization;
using System.Windows.Data;

namespace Molds.Desktop.Converters;

/// <summary>
/// Resolves disclosure progress for the named Current Session rows from the exposed lifecycle
/// badge. Rows up to the badge's completed step read Done, the badge's active row reads Current
/// or Blocked, and every later row stays Upcoming.
/// </summary>
public sealed class SessionStepConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing or non-numeric step parameter leaves the row Upcoming instead of throwing.
        if (!int.TryParse(parameter as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var step))
        {
            return "Upcoming";
        }

        return Resolve(value as string, step);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;

    public static string Resolve(string? badge, int step)
    {
        // Each tuple is (last completed step, active step, active step blocked). An active value
        // of 0 means no row is current. An unknown badge gives (0, 0, false), so every step from 1
        // up reads Upcoming.
        var (completed, active, blocked) = badge switch
        {
            "SESSION INACTIVE" or "CHECKING IDENTITY" => (0, 1, false),
            "UPDATE DETECTED" or "SECURITY REVIEW" or "IDENTITY REVIEW" or "EXECUTABLE MISSING" => (0, 1, true),
            "PROFILE READY" => (1, 2, false),
            "DRAFT READY" => (2, 3, false),
            "WAITING" => (2, 3, false),
            "MONITORING" => (3, 4, false),
            "COMPLETE" or "RECOVERED" => (5, 0, false),
            "CANCELLED" => (3, 0, false),
            "FAILED" => (3, 4, true),
            "RECOVERY REQUIRED" => (4, 5, true),
            _ => (0, 0, false),
        };

        // A cancelled session has only steps up to 3 completed, but step 5 still reads Done. For
        // example, CANCELLED gives 1 to 3 Done, 4 Upcoming and 5 Done.
        if (badge == "CANCELLED" && step == 5)
        {
            return "Done";
        }

        if (step <= completed)
        {
            return "Done";
        }

        // This also covers terminal badges, whose active value of 0 never equals a real step.
        if (step != active)
        {
            return "Upcoming";
        }

        return blocked ? "Blocked" : "Current";
    }
}
