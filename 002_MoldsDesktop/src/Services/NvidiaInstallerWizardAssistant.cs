/*
 * Automates an installer wizard through UI Automation. RunAsync polls every 700 ms over the
 * top-level windows that belong to the root process or to "setup" processes started near launch.
 * In each window it finds the Custom radio button, the clean-install checkbox and the Next button
 * by their exact labels. Decide is a pure state machine over Custom, Clean and Done that maps what
 * is visible to one action, and the loop ends at Done, after 20 minutes, or on cancellation.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace Molds.Desktop.Services;

/// <summary>Drives only a fresh installer's Custom -> Next -> clean checkbox -> Next path.</summary>
public static class NvidiaInstallerWizardAssistant
{
    /// <summary>
    /// Labels are compared ordinally after trimming, so every casing and translation must be listed
    /// separately.
    /// </summary>
    public static IReadOnlyList<string> CustomNames { get; } = ["Custom (Advanced)", "Custom (advanced)", "Personalizada (avançada)", "Personalizada (Avançada)"];
    public static IReadOnlyList<string> CleanNames { get; } = ["Perform a clean installation", "Efectuar uma instalação de raiz", "Efetuar uma instalação de raiz", "Realizar uma instalação limpa"];
    public static IReadOnlyList<string> NextNames { get; } = ["Next", "NEXT", "Seguinte", "SEGUINTE", "Avançar"];
    public enum Step { Custom, Clean, Done }
    /// <summary>
    /// If a Custom radio button and a Next button are both present, Custom is selected and the step
    /// becomes Clean. If the checkbox is already present, the step moves to Clean with no action.
    /// At Clean, an unchecked box is toggled before Next and a checked one only gets Next.
    /// Otherwise the step is kept, so the loop waits. Example: (Clean, visible, unchecked, Next
    /// visible) gives (Done, "check-clean-then-next").
    /// </summary>
    public static (Step Step, string? Action) Decide(
        Step step, bool customVisible, bool cleanVisible, bool cleanChecked, bool nextVisible) => step switch
        {
            Step.Custom when customVisible & nextVisible => (Step.Clean, "select-custom-then-next"),
            Step.Custom when cleanVisible => (Step.Clean, null),
            Step.Clean when cleanVisible & nextVisible => (Step.Done, cleanChecked ? "next" : "check-clean-then-next"),
            _ => (step, null)
        };
    public static async Task RunAsync(int rootProcessId, CancellationToken token)
    {
        // Set five seconds back in local time, the same clock Process.StartTime reports, so a
        // setup process launched just before this call still counts as part of this installer.
        var started = DateTime.Now.AddSeconds(-5);
        var step = Step.Custom;
        var deadline = DateTime.UtcNow.AddMinutes(20);
        while (step != Step.Done && DateTime.UtcNow < deadline && !token.IsCancellationRequested)
        {
            try
            {
                foreach (var window in InstallerWindows(rootProcessId, started))
                {
                    var custom = FindNamed(window, ControlType.RadioButton, CustomNames);
                    var clean = FindNamed(window, ControlType.CheckBox, CleanNames);
                    var next = FindNamed(window, ControlType.Button, NextNames);
                    // Counts as unchecked when the checkbox is absent or exposes no TogglePattern.
                    var cleanChecked = clean?.TryGetCurrentPattern(TogglePattern.Pattern, out var checkedPattern) == true
                        && ((TogglePattern)checkedPattern).Current.ToggleState == ToggleState.On;
                    var decision = Decide(step, custom is not null, clean is not null, cleanChecked, next is not null);
                    switch (decision.Action)
                    {
                        case "select-custom-then-next":
                            // If the radio button has no SelectionItemPattern, selection is
                            // skipped but Next is still pressed.
                            if (custom!.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var selected)) ((SelectionItemPattern)selected).Select();
                            Invoke(next!);
                            break;
                        case "check-clean-then-next":
                            if (clean!.TryGetCurrentPattern(TogglePattern.Pattern, out var toggled)) ((TogglePattern)toggled).Toggle();
                            Invoke(next!);
                            break;
                        case "next":
                            Invoke(next!);
                            break;
                    }
                    // The step is assigned even when there is no action, which is how Custom moves
                    // to Clean once the checkbox page is already showing.
                    step = decision.Step;
                    // After acting, the remaining windows are skipped so the next poll sees the
                    // page the wizard moves to.
                    if (decision.Action is not null) break;
                }
            }
            catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException or ArgumentException or Win32Exception or COMException)
            {
            }
            // Cancellation during the wait ends the loop quietly instead of throwing.
            try { await Task.Delay(TimeSpan.FromMilliseconds(700), token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
    private static void Invoke(AutomationElement button)
    {
        if (button.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern)) ((InvokePattern)pattern).Invoke();
    }
    private static AutomationElement? FindNamed(AutomationElement window, ControlType type, IReadOnlyList<string> names)
    {
        var elements = window.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, type));
        foreach (AutomationElement element in elements)
        {
            // Disabled controls are ignored, so a greyed-out Next counts as absent and the step
            // waits.
            if (names.Contains(element.Current.Name.Trim(), StringComparer.Ordinal) && element.Current.IsEnabled)
                return element;
        }
        return null;
    }
    private static IEnumerable<AutomationElement> InstallerWindows(int rootProcessId, DateTime started)
    {
        var owned = new HashSet<int> { rootProcessId };
        // Any process named "setup" that started at or after the cutoff is claimed, whatever its
        // parent.
        foreach (var process in Process.GetProcessesByName("setup"))
        {
            using (process)
            {
                try { if (process.StartTime >= started) owned.Add(process.Id); }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
            }
        }
        // Only top-level windows are matched by process id here; FindNamed then searches their
        // descendants.
        foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            if (owned.Contains(window.Current.ProcessId))
                yield return window;
    }
}
