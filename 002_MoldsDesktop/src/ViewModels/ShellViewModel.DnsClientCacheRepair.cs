/*
 * Two change handlers link the shell to its DNS client cache repair component. Navigation changes
 * show or hide the component. Changes to any of the listed busy or dialog flags make it recompute
 * its availability. When the component's own IsBusy changes, the shell re-raises its
 * general-activity properties and command states.
 */
using System.ComponentModel;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    private void OnDnsClientCacheRepairScopeChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SelectedNavigation))
        {
            // The component's visibility is set before ShowsDnsClientCacheRepair is raised, so
            // bindings reading it see the updated state. The early return skips the availability
            // refresh for navigation-only changes.
            DnsClientCacheRepair.SetVisible(ShowsDnsClientCacheRepair);
            OnPropertyChanged(nameof(ShowsDnsClientCacheRepair));
            return;
        }

        if (args.PropertyName is nameof(IsGeneralActionBusy)
            or nameof(IsGameModeSetupBusy)
            or nameof(HasGeneralActionRecoveryRequired)
            or nameof(IsGeneralRestoreConfirmationOpen)
            or nameof(IsExecutionRecoveryRequired)
            or nameof(IsGeneralActionConfirmationOpen)
            or nameof(IsGameModeProcessSessionRunning)
            or nameof(IsGameModePresetBenchmarkActive)
            or nameof(IsGameModeFrameTelemetryRunning)
            or nameof(IsApplicationOptimizationLevelSelectorOpen)
            or nameof(IsExecutionRunning)
            or nameof(IsExecutionOverlayOpen)
            or nameof(IsLiveBenchmarkRunning)
            or nameof(IsBenchmarkConsentOpen)
            or nameof(HasPendingGameModeRecovery)
            or nameof(IsGameModeCompatibilityCheckRunning))
        {
            // Any of these flags can block or unblock the repair, so each change re-evaluates its
            // availability.
            DnsClientCacheRepair.RefreshAvailability();
        }
    }

    private void OnDnsClientCacheRepairChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only the component's IsBusy matters here. Its other property changes are ignored.
        if (args.PropertyName != "IsBusy")
            return;

        // These shell properties are re-raised so that close and general-tweak gating re-reads its
        // values when the repair starts or finishes.
        OnPropertyChanged(nameof(IsGeneralActionBusy));
        OnPropertyChanged(nameof(CanInteractWithGeneralTweakSurface));
        OnPropertyChanged(nameof(CanCloseApplication));
        RaiseGeneralSafeActionCommandStates();
    }
}
