/*
 * Runs the GPU lab part of the shell view model: it refreshes tool inspection, saved workflow
 * state and optimization card states, filters and sorts the card view, and routes card clicks to a
 * details panel, an external action, a typed confirmation or an apply/restore toggle. Slow service
 * work runs on pool threads, and continuations resume on the UI context so that cards, the
 * collection view and status text are only touched there. The busy flags (IsGpuToolBusy,
 * IsGpuOptimizationOperationBusy, IsNvidiaProfileOperationBusy) and the open-dialog flags are
 * shared state that entry points check before starting, so overlapping operations are refused.
 * Downloaded tools and profile apply/restore each run only after a warning or confirmation dialog
 * has been opened.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using Molds.Application.Presentation;
using Molds.Contracts.Hardware;
using Molds.Contracts.Presentation;
using Molds.Core.Gpu;
using Molds.Core.Power;
using Molds.Desktop.Services;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Processes;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The three refreshes run concurrently. RaiseGpuLabProperties runs only after all three
    /// finish; if one of them throws, WhenAll rethrows and the raise is skipped.
    /// </summary>
    private async Task RefreshGpuLabRuntimeAsync()
    {
        await Task.WhenAll(
            LoadGpuWorkflowStateAsync(),
            RefreshGpuToolInspectionAsync(),
            RefreshGpuOptimizationsAsync());
        RaiseGpuLabProperties();
    }

    private async Task RefreshGpuToolInspectionAsync()
    {
        // The first ToArray snapshots the applicable tools. The second ToArray starts every
        // inspection before anything is awaited, so the inspections overlap instead of running one
        // after another.
        var tasks = GpuLab.Tools
            .Where(item => item.IsApplicable)
            .ToArray()
            .Select(async tool =>
            {
                // Expected I/O, data, access and crypto failures become a tuple with a null
                // result, so one broken package does not fail the whole WhenAll. Other exceptions
                // still propagate.
                try
                {
#pragma warning disable CA2007 // Await results are immediately converted to tuples; ConfigureAwait is unnecessary in this WPF.
                    var result = await _gpuToolService.InspectAsync(tool.Id).ConfigureAwait(true);
#pragma warning restore CA2007
                    return (ToolId: tool.Id, Result: result, Status: FormatToolStatus(result));
                }
                catch (Exception exception) when (
                    exception is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException)
                {
                    // The explicit tuple cast gives both lambda branches the same nullable tuple
                    // type, so the lambda has a single return type.
                    return ((string ToolId, GpuToolAcquisitionResult? Result, string Status))
                        (tool.Id, null, "Local package inspection unavailable");
                }
            })
            .ToArray();

#pragma warning disable CA2007 // Await results are immediately converted to tuples; ConfigureAwait is unnecessary in this WPF.
        var results = await Task.WhenAll(tasks).ConfigureAwait(true);
#pragma warning restore CA2007
        // The cache is cleared only after every inspection has returned. A tool whose inspection
        // failed therefore loses its previous cached result and gets no entry.
        _gpuToolResults.Clear();

        foreach (var result in results)
        {
            if (result.Result is not null)
                _gpuToolResults[result.ToolId] = result.Result;

            // Status is updated for every inspected tool, failed ones included, so each one shows
            // either a formatted status or the fallback text.
            UpdateGpuToolStatus(result.ToolId, result.Status);
        }
    }

    /// <summary>
    /// Predicate for the card view. A card must be a card view model, visible in the simple surface
    /// and matching the search text before the filter key is even considered.
    /// </summary>
    private bool FilterGpuOptimization(object item)
    {
        if (item is not GpuOptimizationCardViewModel card ||
            !card.IsVisibleInSimpleSurface ||
            !card.Matches(GpuOptimizationSearchText))
        {
            return false;
        }

        // The switch compares the filter value exactly. Any unlisted value accepts every card that
        // passed the checks above.
        return (SelectedGpuOptimizationFilter.Value) switch
        {
            "safe" => card.Classification == GpuOptimizationClassification.SafeAction,
            "adaptive" => card.Classification == GpuOptimizationClassification.Adaptive,
            "diagnostic" => card.Classification == GpuOptimizationClassification.Diagnostic,
            "experimental" => card.Classification == GpuOptimizationClassification.ExperimentalLab,
            "critical" => card.Classification == GpuOptimizationClassification.CriticalWarning,
            "active" => card.IsEnabled,
            _ => true
        };
    }

    /// <summary>
    /// Assigning a new CustomSort makes the view re-sort with it. Every branch breaks ties or
    /// orders by a stable key, so equal cards do not reshuffle.
    /// </summary>
    private void ApplyGpuOptimizationSort()
    {
        var cards = GpuOptimizationCardsView;

        IComparer comparer = (SelectedGpuOptimizationSort.Value) switch
        {
            "name" => Comparer<GpuOptimizationCardViewModel>.Create(
                static (left, right) => string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase)),
            "risk" => Comparer<GpuOptimizationCardViewModel>.Create(
                static (left, right) =>
                {
                    // Right is compared with left, so higher risk sorts first and ties fall back
                    // to the title, ignoring case. Example: risks 3 and 1 give 1.CompareTo(3) = -1
                    // for (left=3, right=1), which puts risk 3 first.
                    var byRisk = right.Definition.Risk.CompareTo(left.Definition.Risk);
                    return byRisk == 0
                        ? string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase)
                        : byRisk;
                }),
            "class" => Comparer<GpuOptimizationCardViewModel>.Create(
                static (left, right) =>
                {
                    // Classification sorts in ascending enum order, and equal classes are ordered
                    // by title, ignoring case.
                    var byClass = left.Classification.CompareTo(right.Classification);
                    return byClass == 0
                        ? string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase)
                        : byClass;
                }),
            _ => Comparer<GpuOptimizationCardViewModel>.Create(
                static (left, right) =>
                {
                    // The default sort follows the order of the service's Definitions list. With
                    // ids [a, b, c], comparing c (index 2) with a (index 0) is positive, so c
                    // sorts after a. An id missing from the list gets index -1 and sorts first.
                    var order = WindowsNvidiaOptimizationService.Definitions
                        .Select(static definition => definition.Id)
                        .ToList();
                    return order.IndexOf(left.Id).CompareTo(order.IndexOf(right.Id));
                })
        };

        cards.CustomSort = comparer;
        OnPropertyChanged(nameof(GpuOptimizationResultsLabel));
    }

    /// <summary>
    /// Card ids and the power context are gathered on the UI thread, and all states are detected in
    /// one background call. On an expected failure, every card instead gets a placeholder state
    /// with all flags false.
    /// </summary>
    private async Task RefreshGpuOptimizationsAsync()
    {
        string[] ids;
        NvidiaDynamicPstatePolicyContext dynamicPstateContext;
        IReadOnlyDictionary<string, NvidiaOptimizationState> states;

        try
        {
            ids = GpuOptimizationCards.Select(static card => card.Id).ToArray();
            dynamicPstateContext = CreateNvidiaDynamicPstatePolicyContext();
#pragma warning disable CA2007 // The CollectionView continuation must remain on the WPF UI context.
            states = await Task.Run(() => _gpuOptimizationService.DetectMany(ids, dynamicPstateContext)).ConfigureAwait(true);
#pragma warning restore CA2007
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or InvalidOperationException
                or UnauthorizedAccessException or SecurityException)
        {
            // The fallback keys ignore case. ToDictionary requires card ids to be unique under
            // that comparison.
            states = GpuOptimizationCards.ToDictionary(
                static card => card.Id,
                static _ => new NvidiaOptimizationState(
                    false,
                    false,
                    false,
                    "Unavailable · refresh the card state"),
                StringComparer.OrdinalIgnoreCase);
        }

        foreach (var card in GpuOptimizationCards)
        {
            // A card with no entry in the returned states keeps its previous state.
            if (states.TryGetValue(card.Id, out var state))
                card.Update(state);
        }

        // Refreshing re-runs the filter and the sort, because Update can change IsEnabled, which
        // the "active" filter depends on.
        GpuOptimizationCardsView.Refresh();
        OnPropertyChanged(nameof(GpuOptimizationResultsLabel));
        RaiseGpuCommandStates();
    }

    /// <summary>
    /// A new context is built from GpuLab on each call, so every detect, apply or restore receives
    /// the current form factor and power state. The background lambdas read this object instead of
    /// GpuLab.
    /// </summary>
    private NvidiaDynamicPstatePolicyContext CreateNvidiaDynamicPstatePolicyContext() =>
        new()
        {
            IsPortable = GpuLab.IsPortable,
            HasBattery = GpuLab.HasBattery,
            IsOnExternalPower = GpuLab.IsOnExternalPower,
            IsHybridGraphics = GpuLab.IsHybridGraphics
        };

    /// <summary>
    /// Clicks are ignored while any GPU operation or dialog is active. A registry toggle that is
    /// on, not owned by this app and without default reset is also ignored, so such a card cannot
    /// be switched off from here.
    /// </summary>
    private void RequestGpuOptimization(GpuOptimizationCardViewModel? card)
    {
        if (card is null ||
            !card.IsAvailable ||
            !card.ShowsActionButton ||
            card.IsBusy ||
            IsGpuToolBusy ||
            IsGpuOptimizationOperationBusy ||
            IsNvidiaProfileOperationBusy ||
            IsNvidiaProfileActionConfirmationOpen ||
            IsGpuOptimizationConfirmationOpen ||
            IsGpuDriverWarningOpen ||
            IsGpuDduWarningOpen ||
            card.IsRegistryToggle && card.IsEnabled && !card.IsOwnedByMolds && !card.Definition.SupportsDefaultReset)
            return;

        // Turning on a blocked registry toggle shows the definition's reason and does not open a
        // confirmation.
        if (card.IsRegistryToggle && !card.IsEnabled && !card.Definition.CanRequestApply)
        {
            GpuLabOperationStatus = card.Definition.ApplyBlockReason;
            return;
        }

        // A diagnostics card opens its details panel, and the inspection runs as a discarded task.
        // The click returns at once, and the inspection reports its own expected failures through
        // the status text.
        if (card.IsRuntimeDiagnostics)
        {
            OpenGpuOptimizationDetails(card);
            _ = InspectGpuRuntimeDiagnosticsAsync(card);
            return;
        }

        CloseGpuOptimizationDetails();

        // A card that is not a registry toggle only launches its external action and changes no
        // state here.
        if (!card.IsRegistryToggle)
        {
            OpenGpuOptimizationAction(card);
            return;
        }

        // Only turning a toggle on can require the typed confirmation; turning it off goes
        // straight to the toggle. The pending card is stored and the typed text is cleared before
        // the dialog opens.
        if (!card.IsEnabled && card.RequiresExplicitConfirmation)
        {
            _pendingGpuOptimization = card;
            GpuOptimizationConfirmationText = string.Empty;
            IsGpuOptimizationConfirmationOpen = true;
            OnPropertyChanged(nameof(PendingGpuOptimizationTitle));
            OnPropertyChanged(nameof(PendingGpuOptimizationWarning));
            OnPropertyChanged(nameof(PendingGpuOptimizationScope));
            return;
        }

        // The toggle runs as a discarded task. It guards against overlap and handles expected
        // failures itself.
        _ = ToggleGpuOptimizationAsync(card);
    }

    private void OpenGpuOptimizationDetails(GpuOptimizationCardViewModel card)
    {
        if (card is null)
            return;

        SelectedGpuOptimizationDetails = card;
        IsGpuOptimizationDetailsOpen = true;
    }

    private void CloseGpuOptimizationDetails()
    {
        IsGpuOptimizationDetailsOpen = false;
        SelectedGpuOptimizationDetails = null;
    }

    /// <summary>
    /// The typed text must be exactly "APPLY" under ordinal comparison, so "apply" is rejected. The
    /// pending card is captured first because closing the dialog sets the field to null.
    /// </summary>
    private async Task ConfirmGpuOptimizationAsync()
    {
        if (!IsGpuOptimizationConfirmationOpen ||
            _pendingGpuOptimization is null ||
            !GpuOptimizationConfirmationText.Equals("APPLY", StringComparison.Ordinal))
        {
            return;
        }

        var pending = _pendingGpuOptimization;
        CloseGpuOptimizationConfirmation();
        await ToggleGpuOptimizationAsync(pending);
    }

    private void CloseGpuOptimizationConfirmation()
    {
        IsGpuOptimizationConfirmationOpen = false;
        _pendingGpuOptimization = null;
        GpuOptimizationConfirmationText = string.Empty;
        OnPropertyChanged(nameof(PendingGpuOptimizationTitle));
        OnPropertyChanged(nameof(PendingGpuOptimizationWarning));
        OnPropertyChanged(nameof(PendingGpuOptimizationScope));
    }

    /// <summary>
    /// Maps action kinds to resource keys for OpenGpuResource. NvidiaControlPanel is launched
    /// through the shell, and any other kind does nothing.
    /// </summary>
    private void OpenGpuOptimizationAction(GpuOptimizationCardViewModel card)
    {
        var resourceName = card.Definition.ActionKind switch
        {
            GpuOptimizationActionKind.WindowsGraphicsSettings => "windows-graphics",
            GpuOptimizationActionKind.NvidiaProfileInspector => "profile-inspector",
            GpuOptimizationActionKind.AsusGpuMode => "asus-gpu-mode",
            GpuOptimizationActionKind.NvidiaReflexGuide => "nvidia-reflex",
            _ => null
        };

        if (resourceName is not null)
        {
            OpenGpuResource(resourceName);
            return;
        }

        if (card.Definition.ActionKind == GpuOptimizationActionKind.NvidiaControlPanel)
        {
            try
            {
                // With UseShellExecute, the shell resolves the bare executable name. The status
                // text only states that opening was requested, because nothing confirms the window
                // appeared.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "nvcplui.exe",
                    UseShellExecute = true
                });
                GpuLabOperationStatus =
                    $"Requested opening NVIDIA Control Panel for {card.Title}. Its visible state and configuration were not verified.";
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                GpuLabOperationStatus =
                    "NVIDIA Control Panel could not be opened. Check that the NVIDIA display driver and Control Panel are installed.";
            }
        }
    }

    /// <summary>
    /// Runs only for a diagnostics card when neither the card nor another optimization operation is
    /// busy. The operation flag is raised before the await so that repeated clicks return early.
    /// </summary>
    private async Task InspectGpuRuntimeDiagnosticsAsync(GpuOptimizationCardViewModel card)
    {
        if (!card.IsRuntimeDiagnostics || card.IsBusy || IsGpuOptimizationOperationBusy)
            return;

        IsGpuOptimizationOperationBusy = true;
        card.BeginRuntimeDiagnosticInspection();
        RaiseGpuCommandStates();

        try
        {
#pragma warning disable CA1031, CA2007
            // The inspection is static and needs no context, so it runs on a pool thread. The
            // UI-context continuation then updates the card.
            var state = await Task.Run(
                static () => WindowsNvidiaOptimizationService.InspectRuntimeDiagnostics()).ConfigureAwait(true);
#pragma warning restore CA1031, CA2007
            card.Update(state);
            GpuLabOperationStatus = state.Message;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or ExternalException or ArgumentException)
        {
            // The card records its own failure state, and the global status copies the card's
            // label so both show the same text.
            card.FailRuntimeDiagnosticInspection();
            GpuLabOperationStatus = card.StatusLabel;
        }
        finally
        {
            // The finally block always clears both busy flags and re-evaluates commands, on
            // success or on an expected failure.
            card.IsBusy = false;
            IsGpuOptimizationOperationBusy = false;
            RaiseGpuCommandStates();
        }
    }

    /// <summary>
    /// The direction is taken from IsEnabled at the start: a disabled card is applied and an
    /// enabled card is restored. The apply block is checked only when turning on, so a blocked card
    /// can still be restored.
    /// </summary>
    private async Task ToggleGpuOptimizationAsync(GpuOptimizationCardViewModel? card)
    {
        if (card is null ||
            card.IsBusy ||
            IsGpuToolBusy ||
            IsGpuOptimizationOperationBusy ||
            IsNvidiaProfileOperationBusy ||
            IsNvidiaProfileActionConfirmationOpen)
            return;

        if (!card.IsEnabled && !card.Definition.CanRequestApply)
        {
            GpuLabOperationStatus = card.Definition.ApplyBlockReason;
            return;
        }

        var applying = !card.IsEnabled;
        // Busy flags are set before the first await, so a second click or confirm arriving during
        // the operation fails the guard above.
        card.BeginToggleTransition(applying);
        IsGpuOptimizationOperationBusy = true;
        card.IsBusy = true;
        card.StatusLabel = applying ? "Applying" : "Restoring";
        RaiseGpuCommandStates();

        try
        {
            var dynamicPstateContext = CreateNvidiaDynamicPstatePolicyContext();
#pragma warning disable CA2007 // Continue on the captured UI context so observable updates stay thread-safe.
            var result = await Task.Run(() =>
            {
#pragma warning disable CA1508 // Null is checked on the UI thread: only one optimization operation can be active.
                return card.IsEnabled
                    ? _gpuOptimizationService.Restore(card.Id, dynamicPstateContext)
                    : _gpuOptimizationService.Apply(card.Id, dynamicPstateContext);
#pragma warning restore CA1508
            }).ConfigureAwait(true);
            card.StatusLabel = result.Message;
            // The state is re-detected after the operation, so the card shows the state actually
            // read back instead of assuming the apply or restore worked.
            var state = await Task.Run(() => _gpuOptimizationService.Detect(card.Id, dynamicPstateContext)).ConfigureAwait(true);
#pragma warning restore CA2007
            card.Update(state);
            GpuLabOperationStatus = result.Message;
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or InvalidOperationException
                or UnauthorizedAccessException or SecurityException)
        {
            // After an expected failure, the card is re-detected with a fresh context so it
            // reflects whatever state the system was left in.
            card.StatusLabel = "Could not complete";
            GpuLabOperationStatus =
                $"{card.Title} could not be completed safely. Refresh the card state before trying again.";
#pragma warning disable CA1031, CA2007
            var state = await Task.Run(() => _gpuOptimizationService.Detect(card.Id, CreateNvidiaDynamicPstatePolicyContext())).ConfigureAwait(true);
#pragma warning restore CA1031, CA2007
            card.Update(state);
        }
        finally
        {
            // Clearing the busy flags in finally re-enables the card and the other commands
            // whatever the outcome.
            card.IsBusy = false;
            card.EndToggleTransition();
            IsGpuOptimizationOperationBusy = false;

            // The view is refreshed only when the active filter or a search is in effect.
            // Otherwise the view is left as it was.
            if (SelectedGpuOptimizationFilter.Value.Equals("active", StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(GpuOptimizationSearchText))
            {
                GpuOptimizationCardsView.Refresh();
            }

            OnPropertyChanged(nameof(GpuOptimizationResultsLabel));
            RaiseGpuCommandStates();
        }
    }

    /// <summary>
    /// Runs only from the open warning dialog on a machine with an NVIDIA GPU; the check uses
    /// HasNvidiaGpu. Closing the dialog and setting the tool busy flag before the await stops a
    /// second launch.
    /// </summary>
    private async Task AcquireAndLaunchNvCleanstallAsync()
    {
        if (!IsGpuDriverWarningOpen || IsGpuToolBusy || !HasNvidiaGpu)
            return;

        IsGpuDriverWarningOpen = false;
        IsGpuToolBusy = true;
        SetNvCleanstallToolStatus("Checking the newest official NVCleanstall release");

        try
        {
            // The Progress object is created on the UI thread, so each progress message is posted
            // back there before it updates the status.
            var progress = new Progress<string>(SetNvCleanstallToolStatus);
#pragma warning disable CA2007 // Continue on the captured UI context so observable updates stay thread-safe.
            var result = await _gpuToolService.AcquireLatestAndLaunchAsync("nvcleanstall", progress);
#pragma warning restore CA2007
            // The result and the launch time in UTC are recorded before the workflow state is
            // saved, so the save includes them.
            _gpuToolResults["nvcleanstall"] = result;
            _gpuNvCleanstallLaunchedUtc = DateTimeOffset.UtcNow;
            SetNvCleanstallToolStatus(
                $"NVCleanstall {result.Version} opened after SHA-256 verification. Choose the driver and components inside NVCleanstall.");
            await SaveGpuWorkflowStateAsync();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or InvalidOperationException or UnauthorizedAccessException or CryptographicException or Win32Exception)
        {
            // A failure is reported through the same status setter. The finally block still clears
            // the busy flag, so the tool can be retried.
            SetNvCleanstallToolStatus(FormatGpuToolFailure("NVCleanstall", exception));
        }
        finally
        {
            IsGpuToolBusy = false;
        }
    }

    /// <summary>
    /// Follows the same gate, busy-flag and save sequence as the previous launcher, using the "ddu"
    /// tool id and its own status and launch-time fields.
    /// </summary>
    private async Task AcquireAndLaunchDduAsync()
    {
        if (!IsGpuDduWarningOpen || IsGpuToolBusy || !HasNvidiaGpu)
            return;

        IsGpuDduWarningOpen = false;
        IsGpuToolBusy = true;
        SetDduToolStatus("Checking the newest official Display Driver Uninstaller release");

        try
        {
            var progress = new Progress<string>(SetDduToolStatus);
#pragma warning disable CA2007 // Continue on the captured UI context so observable updates stay thread-safe.
            var result = await _gpuToolService.AcquireLatestAndLaunchAsync("ddu", progress);
#pragma warning restore CA2007
            _gpuToolResults["ddu"] = result;
            _gpuDduLaunchedUtc = DateTimeOffset.UtcNow;
            SetDduToolStatus(
                $"DDU {result.Version} was extracted from the verified package and opened. Select the NVIDIA device family; cleanup remains fully user controlled.");
            await SaveGpuWorkflowStateAsync();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or InvalidOperationException or UnauthorizedAccessException or CryptographicException or Win32Exception)
        {
            SetDduToolStatus(FormatGpuToolFailure("Display Driver Uninstaller", exception));
        }
        finally
        {
            IsGpuToolBusy = false;
        }
    }

    /// <summary>
    /// Each tool setter writes the message both to the lab-wide status and to its own tool status,
    /// so both displays stay in step.
    /// </summary>
    private void SetNvCleanstallToolStatus(string message)
    {
        GpuLabOperationStatus = message;
        NvCleanstallToolStatus = message;
    }

    private void SetDduToolStatus(string message)
    {
        GpuLabOperationStatus = message;
        DduToolStatus = message;
    }

    /// <summary>
    /// Gate for opening a profile confirmation. It requires a GPU, fresh profile status, no running
    /// operation, no open dialog or details panel, and the action's own capability. An unknown
    /// action returns false.
    /// </summary>
    private bool CanReviewNvidiaProfileAction(NvidiaProfileUiPendingAction action) =>
        HasNvidiaGpu &&
        _isNvidiaProfileStatusFresh &&
        !IsNvidiaProfileOperationBusy &&
        !IsGpuToolBusy &&
        !IsGpuOptimizationOperationBusy &&
        !IsNvidiaProfileActionConfirmationOpen &&
        !IsGpuDriverWarningOpen &&
        !IsGpuDduWarningOpen &&
        !IsGpuOptimizationConfirmationOpen &&
        !IsGpuOptimizationDetailsOpen &&
        action switch
        {
            NvidiaProfileUiPendingAction.ApplySmart => CanApplySmartNvidiaProfile,
            NvidiaProfileUiPendingAction.RestoreOriginal => CanRestoreOriginalNvidiaProfile,
            _ => false
        };

    /// <summary>
    /// The details panel and both warnings are closed so that only one dialog is open. The pending
    /// properties are raised before the open flag so the dialog's text is current when it appears.
    /// </summary>
    private void OpenNvidiaProfileAction(NvidiaProfileUiPendingAction action)
    {
        if (!CanReviewNvidiaProfileAction(action))
            return;

        CloseGpuOptimizationDetails();
        IsGpuDriverWarningOpen = false;
        IsGpuDduWarningOpen = false;
        _pendingNvidiaProfileAction = action;
        OnPropertyChanged(nameof(PendingNvidiaProfileAction));
        OnPropertyChanged(nameof(PendingNvidiaProfileActionTitle));
        OnPropertyChanged(nameof(PendingNvidiaProfileActionDescription));
        OnPropertyChanged(nameof(PendingNvidiaProfileConfirmLabel));
        IsNvidiaProfileActionConfirmationOpen = true;
    }

    /// <summary>
    /// Matches the review gate but requires the confirmation to be open and an action to be
    /// pending. It is re-evaluated at confirm time because the status or busy flags may change
    /// while the dialog is open.
    /// </summary>
    private bool CanConfirmNvidiaProfileAction() =>
        IsNvidiaProfileActionConfirmationOpen &&
        _pendingNvidiaProfileAction is { } action &&
        HasNvidiaGpu &&
        _isNvidiaProfileStatusFresh &&
        !IsNvidiaProfileOperationBusy &&
        !IsGpuToolBusy &&
        !IsGpuOptimizationOperationBusy &&
        !IsGpuDriverWarningOpen &&
        !IsGpuDduWarningOpen &&
        !IsGpuOptimizationConfirmationOpen &&
        !IsGpuOptimizationDetailsOpen &&
        action switch
        {
            NvidiaProfileUiPendingAction.ApplySmart => CanApplySmartNvidiaProfile,
            NvidiaProfileUiPendingAction.RestoreOriginal => CanRestoreOriginalNvidiaProfile,
            _ => false
        };

    private void CloseNvidiaProfileAction()
    {
        _pendingNvidiaProfileAction = null;
        OnPropertyChanged(nameof(PendingNvidiaProfileAction));
        OnPropertyChanged(nameof(PendingNvidiaProfileActionTitle));
        OnPropertyChanged(nameof(PendingNvidiaProfileActionDescription));
        OnPropertyChanged(nameof(PendingNvidiaProfileConfirmLabel));
        IsNvidiaProfileActionConfirmationOpen = false;
    }

    private async Task ConfirmNvidiaProfileActionAsync()
    {
        // The action is captured before CloseNvidiaProfileAction sets the pending field to null.
        // The switch then runs the matching operation, and any other value does nothing.
        if (!CanConfirmNvidiaProfileAction() || _pendingNvidiaProfileAction is not { } action)
            return;

        CloseNvidiaProfileAction();

        switch (action)
        {
            case NvidiaProfileUiPendingAction.ApplySmart:
                await ApplySmartNvidiaProfileAsync();
                break;
            case NvidiaProfileUiPendingAction.RestoreOriginal:
                await RestoreOriginalNvidiaProfileAsync();
                break;
        }
    }

    /// <summary>
    /// The status is marked stale and busy before the await, so both profile gates return false
    /// while the operation runs. The finally block always awaits the post-operation refresh,
    /// whether the apply succeeded or hit an expected failure.
    /// </summary>
    private async Task ApplySmartNvidiaProfileAsync()
    {
        SetNvidiaProfileOperationMessage(
            "Applying and verifying NVIDIA SMART after fresh automatic Desktop/Laptop selection.");
        _isNvidiaProfileStatusFresh = false;
        IsNvidiaProfileOperationBusy = true;
        GpuLabOperationStatus = _nvidiaProfileOperationMessage;

        try
        {
#pragma warning disable CA1031, CA2007 // The profile service can fail on OEM/driver states; keep the one-click dialog recoverable.
            var result = await Task.Run(() => _nvidiaProfileService.ApplySmart()).ConfigureAwait(true);
#pragma warning restore CA1031, CA2007
            GpuLabOperationStatus = DescribeNvidiaProfileOperationResult(
                NvidiaProfileUiPendingAction.ApplySmart,
                result);
        }
        catch (Exception exception) when (IsExpectedNvidiaProfileUiFailure(exception))
        {
            GpuLabOperationStatus =
                "SMART could not be completed. Fresh read-only detection will determine the safe visible state.";
        }
        finally
        {
            // The refresh runs even after an expected failure, so the visible state comes from the
            // refresh rather than from the failed call.
            await RefreshNvidiaProfileAfterOperationAsync();
        }
    }

    /// <summary>
    /// Follows the same stale-flag, busy and refresh-in-finally sequence as the apply method, but
    /// calls the profile service's Restore.
    /// </summary>
    private async Task RestoreOriginalNvidiaProfileAsync()
    {
        SetNvidiaProfileOperationMessage(
            "Restoring and verifying the exact Base Profile captured before MOLDS Apply.");
        _isNvidiaProfileStatusFresh = false;
        IsNvidiaProfileOperationBusy = true;
        GpuLabOperationStatus = _nvidiaProfileOperationMessage;

        try
        {
#pragma warning disable CA1031, CA2007 // The profile service can fail on OEM/driver states; keep the one-click dialog recoverable.
            var result = await Task.Run(() => _nvidiaProfileService.Restore()).ConfigureAwait(true);
#pragma warning restore CA1031, CA2007
            GpuLabOperationStatus = DescribeNvidiaProfileOperationResult(
                NvidiaProfileUiPendingAction.RestoreOriginal,
                result);
        }
        catch (Exception exception) when (IsExpectedNvidiaProfileUiFailure(exception))
        {
            GpuLabOperationStatus =
                "Restore Original could not be completed. Fresh read-only detection will determine the safe visible state.";
        }
        finally
        {
            await RefreshNvidiaProfileAfterOperationAsync();
        }
    }
}
