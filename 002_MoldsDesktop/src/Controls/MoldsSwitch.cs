using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;

namespace Molds.Desktop.Controls;

/// <summary>
/// A toggle button that does not advance its own checked state; the owner applies the
/// state from the click. Carries an <see cref="Intent"/> value shared with
/// <see cref="MoldsMotion"/>.
/// </summary>
public sealed class MoldsSwitch : ToggleButton
{
    public static readonly DependencyProperty IntentProperty =
        MoldsMotion.IntentProperty.AddOwner(typeof(MoldsSwitch));

    /// <summary>
    /// The state the switch is meant to move to.
    /// </summary>
    public bool? Intent
    {
        get => (bool?)GetValue(IntentProperty);
        set => SetValue(IntentProperty, value);
    }

    /// <summary>
    /// Deliberately empty: a click raises Click without advancing IsChecked.
    /// </summary>
    protected override void OnToggle()
    {
    }

    /// <summary>The automation Toggle step lands on the same path a click does.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new MoldsSwitchAutomationPeer(this);

    /// <summary>Routes Toggle through OnClick so it takes the same path as a click.</summary>
    private sealed class MoldsSwitchAutomationPeer(MoldsSwitch owner)
        : ToggleButtonAutomationPeer(owner), System.Windows.Automation.Provider.IToggleProvider
    {
        protected override string GetClassNameCore() => "MoldsSwitch";

        /// <summary>
        /// Explicit re-implementation sends automation Toggle through ToggleFromAutomation rather
        /// than the base provider.
        /// </summary>
        void System.Windows.Automation.Provider.IToggleProvider.Toggle() => ((MoldsSwitch)Owner).ToggleFromAutomation();

        System.Windows.Automation.ToggleState System.Windows.Automation.Provider.IToggleProvider.ToggleState =>
            ((MoldsSwitch)Owner).IsChecked switch
            {
                true => System.Windows.Automation.ToggleState.On,
                false => System.Windows.Automation.ToggleState.Off,
                null => System.Windows.Automation.ToggleState.Indeterminate,
            };
    }

    /// <summary>Refuses while disabled, matching the platform's toggle provider.</summary>
    internal void ToggleFromAutomation()
    {
        if (!IsEnabled)
        {
            throw new System.Windows.Automation.ElementNotEnabledException();
        }
        // OnClick raises Click while OnToggle stays empty, so automation changes no state either;
        // the owner does that.
        OnClick();
    }
}
