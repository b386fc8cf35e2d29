using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Molds.Core.Gaming;

namespace Molds.Desktop.Converters;

/// <summary>
/// Projects a preset id onto its scheduling-improvement fact labels at the view layer only.
/// Priority and Timer are listed for every preset; the catalog policy enums supply the
/// remaining axes, so the facts cannot drift from the behavior they describe.
/// </summary>
public sealed class PresetPoliciesConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string presetId ? Describe(presetId) : Array.Empty<string>();

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;

    public static IReadOnlyList<string> Describe(string presetId)
    {
        // The catalog definitions are rebuilt on every call and matched by ordinal, case-sensitive
        // id. An unknown id returns no facts.
        var definition = GameModePresetCatalog.CreateDefinitions()
            .FirstOrDefault(candidate => candidate.Id.Equals(presetId, StringComparison.Ordinal));
        if (definition is null)
        {
            return Array.Empty<string>();
        }

        // Custom presets stop after "Your choices", so their policy modes never add further facts.
        var facts = new List<string> { "Priority", "Timer" };
        if (definition.IsCustom)
        {
            facts.Add("Your choices");
            return facts;
        }

        // Any mode other than WindowsManaged counts, so the facts follow the catalog enums rather than
        // fixed text. A preset using all three axes yields five labels.
        if (definition.CpuSetPolicyMode != GameModeCpuSetPolicyMode.WindowsManaged)
        {
            facts.Add("Performance cores");
        }

        if (definition.PowerPolicyMode != GameModePowerPolicyMode.WindowsManaged)
        {
            facts.Add("Plugged-in plan");
        }

        if (definition.NetworkPolicyMode != GameModeNetworkPolicyMode.WindowsManaged)
        {
            facts.Add("Traffic priority");
        }

        return facts;
    }
}
