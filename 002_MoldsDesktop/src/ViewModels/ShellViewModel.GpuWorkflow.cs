/*
 * Drives the GPU lab part of the shell view model: it refreshes and projects the read-only state
 * of a graphics driver profile, downloads and launches two external driver tools by id, captures a
 * recovery evidence bundle, and persists the user's step confirmations across restarts. The
 * operations share busy flags (IsGpuToolBusy, IsNvidiaProfileOperationBusy), which are set before
 * work starts and cleared in finally blocks. Each state change is followed by
 * ProjectNvidiaProfileUiState or RaiseGpuCommandStates, so bindings and command availability are
 * re-evaluated. Saved progress is tied to a SHA-256 fingerprint of the detected adapters, so a
 * different adapter set resets it instead of reusing it. The launch gates enforce an order: "ddu"
 * first, and "nvcleanstall" only after ddu has been launched and confirmed complete.
 */
using Molds.Core.Gpu;
using Molds.Core.Profiles;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Tweaks;
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Input;
using Molds.Contracts.Presentation;
using Microsoft.Win32;
using Molds.Platform.Windows.Privacy;
using Microsoft.Win32;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Runs after an apply or restore attempt to re-read the profile state. Whatever happens, it
    /// ends with the profile operation lock released.
    /// </summary>
    private async Task RefreshNvidiaProfileAfterOperationAsync()
    {
        try
        {
            await RefreshNvidiaProfileStatusAsync(forceRefresh: true);
        }
        catch (Exception exception) when (IsExpectedNvidiaProfileUiFailure(exception))
        {
            // On an expected failure the detection falls back to the initial result, which claims
            // no authority. Stale detection would otherwise keep offering apply or restore based
            // on the pre-operation state.
            _nvidiaProfileDetection = CreateInitialNvidiaProfileDetection();
            // Marking the status not fresh feeds the "other busy" input of the projection, so
            // actions stay blocked until a later refresh succeeds.
            _isNvidiaProfileStatusFresh = false;
            SetMoldsNvidiaCardDetectionFresh(false);
            ProjectNvidiaProfileUiState();
            GpuLabOperationStatus =
                "Read-only NVIDIA profile verification was incomplete. No further profile action is authorized.";
        }
        finally
        {
            // Resolve the operational lock deterministically. A later UI failure must
            // never leave the controls disabled for the remainder of the application.
            IsNvidiaProfileOperationBusy = false;
        }
    }

    /// <summary>
    /// Lists the exception types treated as a verification failure rather than a crash. Any other
    /// type passes the filter unhandled and still runs the finally block.
    /// </summary>
    private static bool IsExpectedNvidiaProfileUiFailure(Exception exception) =>
        exception is IOException
            or InvalidDataException
            or InvalidOperationException
            or UnauthorizedAccessException
            or System.Security.SecurityException
            or System.Security.Cryptography.CryptographicException;

    /// <summary>
    /// Sets the backing field directly and notifies only the overall message, because the message
    /// is all that changed.
    /// </summary>
    private void SetNvidiaProfileOperationMessage(string message)
    {
        _nvidiaProfileOperationMessage = message;
        OnPropertyChanged(nameof(NvidiaProfileOverallMessage));
    }

    /// <summary>
    /// Maps the action and the result's Succeeded/CanRestore flags to a status sentence. For
    /// example, (ApplySmart, true, false) means the apply succeeded without producing restore
    /// authority, reported as "no owned transition was required". The default arm covers a failed
    /// RestoreOriginal and any other action value.
    /// </summary>
    private static string DescribeNvidiaProfileOperationResult(
        NvidiaProfileUiPendingAction action,
        NvidiaProfileOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return (action, result.Succeeded, result.CanRestore) switch
        {
            (NvidiaProfileUiPendingAction.ApplySmart, true, true) =>
                "SMART completed and exact Restore Original authority was reported. Read-only state verification is refreshing.",
            (NvidiaProfileUiPendingAction.ApplySmart, true, false) =>
                "No owned SMART transition was required. Read-only state verification is refreshing.",
            (NvidiaProfileUiPendingAction.RestoreOriginal, true, _) =>
                "Restore Original completed. Read-only state verification is refreshing.",
            (NvidiaProfileUiPendingAction.ApplySmart, false, _) =>
                "SMART could not be completed. Fresh read-only detection will determine the safe visible state.",
            _ =>
                "Restore Original could not be completed. Fresh read-only detection will determine the safe visible state."
        };
    }

    private async Task<bool> RefreshNvidiaProfileStatusAsync(bool forceRefresh = false)
    {
        // The read-only detection runs through the Platform first-release surface, which also
        // refreshes the NVIDIA profile cards and decides whether the status counts as fresh.
        var refreshed = await RefreshNvidiaMaximumProfileStatusAsync(forceRefresh);
        // Re-projects even when the refresh reports not fresh, so the UI reflects the staleness,
        // then re-evaluates command availability.
        ProjectNvidiaProfileUiState();
        RaiseGpuCommandStates();
        return refreshed;
    }

    /// <summary>
    /// Accepts a surface result from detection and keeps only its Smart detection as the profile
    /// state that drives the projection.
    /// </summary>
    private void UpdateNvidiaProfileSurface(
        NvidiaFirstReleaseProfileSurfaceResult surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        _nvidiaProfileDetection = surface.Smart;
        ProjectNvidiaProfileUiState();
        RaiseGpuCommandStates();
    }

    /// <summary>
    /// Only the card with id "molds.nvidia.apply-nvpi" is touched. If that card is not in
    /// _cardsById, the call does nothing.
    /// </summary>
    private void SetMoldsNvidiaCardDetectionFresh(bool isFresh)
    {
        if (_cardsById.TryGetValue("molds.nvidia.apply-nvpi", out var card))
        {
            card.MarkDetectionFresh(isFresh);
        }
    }

    private void ProjectNvidiaProfileUiState()
    {
        // Tool activity, optimization activity and a non-fresh status are OR-ed into a single
        // flag. The projection therefore treats stale detection exactly like another operation in
        // progress.
        _nvidiaProfileUiState = NvidiaProfileFirstReleaseUiProjection.Project(
            _nvidiaProfileDetection,
            HasNvidiaGpu,
            IsNvidiaProfileOperationBusy,
            IsGpuToolBusy || IsGpuOptimizationOperationBusy || !_isNvidiaProfileStatusFresh,
            this.NvidiaMaximumCardState());
        // Every property derived from _nvidiaProfileUiState is notified here, because bindings
        // cannot tell which fields of the new projection differ from the old one.
        OnPropertyChanged(nameof(NvidiaProfileUiState));
        OnPropertyChanged(nameof(NvidiaProfileOverallStatus));
        OnPropertyChanged(nameof(NvidiaProfileOverallMessage));
        OnPropertyChanged(nameof(NvidiaOffStatus));
        OnPropertyChanged(nameof(NvidiaSmartStatus));
        OnPropertyChanged(nameof(NvidiaMaximumStatus));
        OnPropertyChanged(nameof(IsNvidiaOffSelected));
        OnPropertyChanged(nameof(IsNvidiaSmartSelected));
        OnPropertyChanged(nameof(CanApplySmartNvidiaProfile));
        OnPropertyChanged(nameof(CanRestoreOriginalNvidiaProfile));
        OnPropertyChanged(nameof(NvidiaSmartActionLabel));
        OnPropertyChanged(nameof(NvidiaOffActionLabel));
        OnPropertyChanged(nameof(NvidiaMaximumActionLabel));
        OnPropertyChanged(nameof(NvidiaMaximumUnavailableReason));
        OnPropertyChanged(nameof(IsNvidiaMaximumEnabled));
        (RequestNvidiaMaximumCommand as RelayCommand)?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(ShowNvidiaProfileRecoveryWarning));
        OnPropertyChanged(nameof(ShowsNvidiaProfileRestoreNotice));
    }

    /// <summary>
    /// The initial detection claims nothing: no SMART match, no MOLDS ownership, no plan and no
    /// apply or restore authority. Actions that depend on these flags therefore stay unavailable
    /// until real detection runs.
    /// </summary>
    private static NvidiaFirstReleaseProfileDetectionResult CreateInitialNvidiaProfileDetection() =>
        new(
            NvidiaFirstReleaseProfileDetectionStatus.DetectionUnavailable,
            smartValuesMatch: false,
            isMoldsOwned: false,
            isSmartOwnedActive: false,
            activeSmartPlanId: null,
            canApplySmart: false,
            canRestoreOriginal: false,
            requiresRestoreBeforeSmart: false,
            recoveryRequired: false,
            detectionBackend: NvidiaFirstReleaseProfileDetectionBackend.None,
            sanitizedDetailCode: "PageDetectionNotStarted");

    /// <summary>
    /// Downloads and verifies a tool through _gpuToolService, reporting progress into
    /// GpuLabOperationStatus. The call is ignored for a blank id or while another tool operation
    /// runs.
    /// </summary>
    private async Task DownloadGpuToolAsync(string toolId)
    {
        if (string.IsNullOrWhiteSpace(toolId) || IsGpuToolBusy)
        {
            return;
        }

        IsGpuToolBusy = true;
        // The definition is looked up before the try, because its display name is needed for both
        // the status text and the failure message.
        var definition = GpuToolCatalog.GetRequired(toolId);
        GpuLabOperationStatus = $"Checking the newest official {definition.DisplayName} release";
        try
        {
            // Progress<T> captures the current synchronization context when it is constructed, so
            // messages from the service are marshalled back before they update the bound status.
            var progress = new Progress<string>(message => GpuLabOperationStatus = message);
            var result = await _gpuToolService.AcquireAsync(toolId, progress);
            // The result is cached per id, and CanLaunchGpuTool later requires a cached,
            // launchable result before allowing a launch.
            _gpuToolResults[toolId] = result;
            UpdateGpuToolStatus(toolId, FormatToolStatus(result));
            GpuLabOperationStatus = result.StatusLabel;
        }
        catch (Exception exception) when (
            exception is HttpRequestException
                or IOException
                or InvalidDataException
                or UnauthorizedAccessException
                or CryptographicException)
        {
            // Only the filtered network, file and integrity exceptions are turned into user
            // messages. Others propagate, but the finally block still clears the busy flag.
            UpdateGpuToolStatus(toolId, "Download did not complete");
            GpuLabOperationStatus = FormatGpuToolFailure(definition.DisplayName, exception);
        }
        finally
        {
            IsGpuToolBusy = false;
        }
    }

    /// <summary>
    /// Picks a message by exception type, with the first matching arm winning. An
    /// InvalidOperationException from a launch matches no specific arm and falls through to the
    /// generic "could not be prepared safely" text.
    /// </summary>
    private static string FormatGpuToolFailure(string toolName, Exception exception) =>
        exception switch
        {
            HttpRequestException =>
                $"{toolName} could not be downloaded from an approved publisher mirror. Check the Internet connection and try again.",
            InvalidDataException or CryptographicException =>
                $"{toolName} did not pass the package integrity check. The file was removed and nothing was opened.",
            UnauthorizedAccessException =>
                $"Windows prevented MOLDS from saving {toolName}. Check Controlled Folder Access or run MOLDS with the required permission.",
            System.ComponentModel.Win32Exception =>
                $"Windows could not open the verified {toolName} package. Try again after closing any installer already running.",
            IOException =>
                $"{toolName} could not be saved or opened. Check free disk space and whether another process is using the file.",
            _ => $"{toolName} could not be prepared safely. Nothing unverified was opened."
        };

    /// <summary>
    /// Launches a previously verified tool. Only the "ddu" and "nvcleanstall" ids can pass
    /// CanLaunchGpuTool, which is why the else branch treats the other id as nvcleanstall.
    /// </summary>
    private async Task LaunchGpuToolAsync(string toolId)
    {
        if (string.IsNullOrWhiteSpace(toolId) || !CanLaunchGpuTool(toolId))
        {
            return;
        }

        IsGpuToolBusy = true;
        try
        {
            var result = await _gpuToolService.LaunchVerifiedAsync(toolId);
            _gpuToolResults[toolId] = result;
            UpdateGpuToolStatus(toolId, FormatToolStatus(result));
            if (toolId.Equals("ddu", StringComparison.OrdinalIgnoreCase))
            {
                // The launch time is recorded because the nvcleanstall gate requires
                // _gpuDduLaunchedUtc to be set before that tool is allowed.
                _gpuDduLaunchedUtc = DateTimeOffset.UtcNow;
                SetDduToolStatus("Verified DDU extracted and opened. Select NVIDIA, use the recommended Safe Mode path, then Clean and restart. The external UI remains under your control.");
            }
            else
            {
                _gpuNvCleanstallLaunchedUtc = DateTimeOffset.UtcNow;
                SetNvCleanstallToolStatus("Verified NVCleanstall launched. Start with Recommended notebook components; keep the digital signature and leave advanced MPO/MSI patches off.");
            }

            // Persists the new timestamp before raising properties, so the recorded step survives
            // a restart that follows the external tool.
            await SaveGpuWorkflowStateAsync();
            RaiseGpuLabProperties();
        }
        catch (Exception exception) when (exception is IOException or
                                          InvalidDataException or
                                          InvalidOperationException or
                                          UnauthorizedAccessException or
                                          CryptographicException or
                                          System.ComponentModel.Win32Exception)
        {
            // Failure text goes into the tool-specific status rather than the shared lab status,
            // so each tool card shows its own outcome.
            var message = FormatGpuToolFailure(
                GpuToolCatalog.GetRequired(toolId).DisplayName,
                exception);
            if (toolId.Equals("ddu", StringComparison.OrdinalIgnoreCase))
            {
                SetDduToolStatus(message);
            }
            else
            {
                SetNvCleanstallToolStatus(message);
            }
        }
        finally
        {
            IsGpuToolBusy = false;
        }
    }

    /// <summary>
    /// Captures recovery evidence for the current system profile. It requires a profile, no running
    /// tool operation, and GpuLab.CanPrepareReinstall.
    /// </summary>
    private async Task PrepareGpuRecoveryBundleAsync()
    {
        if (_currentSystemProfile is null || IsGpuToolBusy || !GpuLab.CanPrepareReinstall)
        {
            return;
        }

        IsGpuToolBusy = true;
        GpuLabOperationStatus = "Capturing pre-DDU display-driver and recovery evidence";
        try
        {
            var result = await _gpuRecoveryBundleService.CreateAsync(_currentSystemProfile);
            GpuRecoveryBundlePath = result.DirectoryPath;
            // IsComplete selects between a captured-item count and a warning count. For example, a
            // bundle with 12 captured items reports 12, and an incomplete one with 3 warnings
            // reports 3.
            GpuLabOperationStatus = result.IsComplete
                ? $"Evidence capture complete with {result.CapturedItems.Count} integrity-tracked items; exact driver recovery is not guaranteed."
                : $"Evidence capture requires review ({result.Warnings.Count} warnings); exact driver recovery is not guaranteed.";
            // The recovery workflow step mirrors the same IsComplete choice, and the bundle path
            // is saved with the workflow state so LoadGpuWorkflowStateAsync can restore this
            // label.
            UpdateGpuWorkflowStep("recovery", result.IsComplete ? "Evidence captured and SHA-256 manifested; recovery remains limited" : "Incomplete evidence · review required");
            await SaveGpuWorkflowStateAsync();
        }
        catch (Exception exception) when (exception is IOException
                                          or InvalidOperationException
                                          or UnauthorizedAccessException
                                          or JsonException
                                          or CryptographicException)
        {
            GpuLabOperationStatus =
                "The recovery bundle could not be created. Check available disk space and Windows permissions, then try again.";
        }
        finally
        {
            IsGpuToolBusy = false;
        }
    }

    /// <summary>
    /// A download is allowed only when no tool operation runs and the id matches,
    /// case-insensitively, a tool marked applicable in the current lab.
    /// </summary>
    private bool CanDownloadGpuTool(object? parameter)
    {
        var id = GetGpuToolId(parameter);
        return !IsGpuToolBusy && GpuLab.Tools.Any(tool =>
            tool.IsApplicable && tool.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Launch gating: the process must be elevated and a cached launchable result must exist for
    /// the id. After that, per-tool ordering rules apply, and an id other than the two handled ones
    /// is always rejected.
    /// </summary>
    private bool CanLaunchGpuTool(object? parameter)
    {
        var id = GetGpuToolId(parameter);
        if (IsGpuToolBusy ||
            _currentSystemProfile?.IsElevated != true ||
            !_gpuToolResults.TryGetValue(id, out var result) ||
            !result.IsLaunchable)
        {
            return false;
        }

        if (id.Equals("ddu", StringComparison.OrdinalIgnoreCase))
        {
            // DDU requires reinstall readiness and the preflight confirmations, and it is blocked
            // once its completion has been confirmed, so it cannot be launched again after the
            // step is done.
            return GpuLab.CanPrepareReinstall &&
                   HasGpuPreflightConfirmation &&
                   !GpuDduCompletedConfirmed;
        }

        // NVCleanstall requires a detected adapter of that vendor, a confirmed normal boot, a
        // recorded DDU launch plus confirmed DDU completion, and no confirmed driver install yet.
        return id.Equals("nvcleanstall", StringComparison.OrdinalIgnoreCase) &&
               GpuLab.HasNvidiaGpu && IsNormalBootConfirmed() &&
               _gpuDduLaunchedUtc is not null && GpuDduCompletedConfirmed &&
               !GpuDriverInstallCompletedConfirmed;
    }

    /// <summary>
    /// Command parameters arrive either as a tool contract or as a raw id string. Any other
    /// parameter yields an empty id.
    /// </summary>
    private static string GetGpuToolId(object? parameter) =>
        parameter is Molds.Contracts.Presentation.GpuToolContract tool
            ? tool.Id
            : parameter as string ?? string.Empty;

    /// <summary>
    /// GpuLab is replaced with a copy whose tool array has the matching entry's label changed,
    /// rather than being mutated in place. Ids that match nothing leave every entry unchanged.
    /// </summary>
    private void UpdateGpuToolStatus(string toolId, string status) =>
        GpuLab = GpuLab with
        {
            Tools = GpuLab.Tools.Select(tool => tool.Id.Equals(toolId, StringComparison.OrdinalIgnoreCase)
                    ? tool with { StatusLabel = status }
                    : tool)
                .ToArray()
        };

    /// <summary>
    /// Uses the same copy-and-replace approach for workflow steps, matched by step id
    /// case-insensitively.
    /// </summary>
    private void UpdateGpuWorkflowStep(string stepId, string status) =>
        GpuLab = GpuLab with
        {
            Workflow = GpuLab.Workflow.Select(step => step.Id.Equals(stepId, StringComparison.OrdinalIgnoreCase)
                    ? step with { StatusLabel = status }
                    : step)
                .ToArray()
        };

    /// <summary>
    /// The signature label is appended only when the hash matched, so an unverified result never
    /// shows a signature claim.
    /// </summary>
    private static string FormatToolStatus(GpuToolAcquisitionResult result) =>
        result.HashMatches
            ? $"{result.StatusLabel} · {result.SignatureLabel}"
            : result.StatusLabel;

    private void OpenMoldsUsefulProgram(object? parameter)
    {
        // The execute path requires a non-blank string id and rechecks availability, because a
        // command can be invoked after its state changed.
        if (parameter is not string programId ||
            string.IsNullOrWhiteSpace(programId) ||
            !CanOpenMoldsUsefulProgram(parameter))
        {
            return;
        }
        // Fire-and-forget: the command returns immediately while the program runs asynchronously.
        _ = RunUsefulProgramAsync(programId);
    }

    private bool CanOpenMoldsUsefulProgram(object? parameter)
    {
        // A non-string parameter reports as executable here, while OpenMoldsUsefulProgram ignores
        // it when executed.
        if (parameter is not string programId)
        {
            return true;
        }

        if (IsUsefulProgramBusy(programId))
        {
            return false;
        }

        // Only the "nvidia-profile-inspector" and "ddu" programs are blocked by profile, tool or
        // optimization activity or an open confirmation. Other program ids are limited only by
        // their own busy state.
        if ((programId.Equals(
                    "nvidia-profile-inspector",
                    StringComparison.OrdinalIgnoreCase) ||
                programId.Equals(
                    "ddu",
                    StringComparison.OrdinalIgnoreCase)) &&
            (IsNvidiaProfileOperationBusy ||
                IsGpuToolBusy ||
                IsGpuOptimizationOperationBusy ||
                IsNvidiaProfileActionConfirmationOpen))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only the "profile-inspector" parameter is gated. Every other resource key is always allowed,
    /// and unknown keys are filtered out when executed.
    /// </summary>
    private bool CanOpenGpuResource(object? parameter) =>
        parameter is not "profile-inspector" ||
            (!IsNvidiaProfileOperationBusy &&
             !IsGpuToolBusy &&
             !IsGpuOptimizationOperationBusy &&
             !IsNvidiaProfileActionConfirmationOpen);

    private void OpenGpuResource(object? parameter)
    {
        // The profile inspector is opened by its own asynchronous method rather than through the
        // shell, after rechecking the same gate.
        if (parameter is "profile-inspector")
        {
            if (!CanOpenGpuResource(parameter))
            {
                return;
            }

            _ = OpenNvidiaProfileInspectorAsync();
            return;
        }

        // Maps a resource key to a target. An unknown key yields null and the method returns
        // without any status change.
        var url = parameter switch
        {
            "ddu-release" => "https://www.wagnardsoft.com/content/Download-Display-Driver-Uninstaller-DDU-18156",
            "ddu-guide" => "https://www.wagnardsoft.com/content/ddu-guide-tutorial/",
            "nvcleanstall" => "https://www.techpowerup.com/download/techpowerup-nvcleanstall/",
            "nvidia-drivers" => "https://www.nvidia.com/en-gb/geforce/drivers/",
            "asus-drivers" => "https://www.asus.com/support/download-center/",
            "windows-graphics" => "ms-settings:display-advancedgraphics",
            "nvidia-reflex" => "https://www.nvidia.com/en-us/geforce/guides/system-latency-optimization-guide/",
            "asus-gpu-mode" => "https://rog.asus.com/support/faq/1047107/",
            _ => null
        };

        if (url is null)
        {
            return;
        }

        try
        {
            // UseShellExecute lets the shell choose the handler, such as the default browser for
            // web addresses or the Settings app for the ms-settings scheme.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // The status states only that opening was requested, since Process.Start does not
            // report what the external window then shows.
            GpuLabOperationStatus = "Requested opening the selected resource. Its visible state and configuration were not verified.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            GpuLabOperationStatus = "Windows could not open the selected resource. Check the default browser or the installed NVIDIA component and try again.";
        }
    }

    /// <summary>
    /// Shared setter for workflow confirmation checkboxes. Dependent labels, commands and the saved
    /// state are updated only when SetProperty reports a change.
    /// </summary>
    private void SetGpuConfirmation(
        ref bool field,
        bool value,
        [CallerMemberName] string? propertyName = null)
    {
        if (SetProperty(ref field, value, propertyName))
        {
            OnPropertyChanged(nameof(HasGpuPreflightConfirmation));
            OnPropertyChanged(nameof(GpuWorkflowStageLabel));
            RaiseGpuCommandStates();
            // The save is not awaited, so successive toggles can start overlapping saves, and
            // _gpuWorkflowSaveGate inside the save brackets each write.
            _ = SaveGpuWorkflowStateAsync();
        }
    }

    /// <summary>
    /// Restores saved confirmations. A missing file, a different schema version or a fingerprint
    /// without 64 characters leaves the default workflow in place.
    /// </summary>
    private async Task LoadGpuWorkflowStateAsync()
    {
        try
        {
            var workflowPath = GetGpuWorkflowStatePath();
            if (!File.Exists(workflowPath))
            {
                return;
            }

            await using var stream = File.OpenRead(workflowPath);
            var state = await JsonSerializer.DeserializeAsync<GpuWorkflowStateDocument>(stream);
            if (state is not
                    {
                        // SHA-256 as uppercase hex is 64 characters, so the length check matches
                        // what CreateGpuAdapterFingerprint produces.
                        SchemaVersion: 1,
                        AdapterFingerprint: { Length: 64 } adapterFingerprint
                    })
            {
                return;
            }

            // Progress saved for a different adapter set is discarded and deleted rather than
            // applied.
            if (!string.Equals(adapterFingerprint, CreateGpuAdapterFingerprint(), StringComparison.Ordinal))
            {
                await ResetGpuWorkflowAsync();
                GpuLabOperationStatus =
                    "Saved GPU workflow progress cleared because the detected adapter set changed. MOLDS does not guess progress from another system.";
                return;
            }

            // Backing fields are written directly, and change notifications are raised once at the
            // end through RaiseGpuLabProperties.
            _gpuRecoveryBundlePath = state.RecoveryBundlePath;
            _gpuRecoveryKeyConfirmed = state.RecoveryKeyConfirmed;
            _gpuPasswordConfirmed = state.PasswordConfirmed;
            _gpuDriverDownloadedConfirmed = state.DriverDownloadedConfirmed;
            _gpuStablePowerConfirmed = state.StablePowerConfirmed;
            _gpuOfflinePlanConfirmed = state.OfflinePlanConfirmed;
            _gpuDduCompletedConfirmed = state.DduCompletedConfirmed;
            _gpuDriverInstallCompletedConfirmed = state.DriverInstallCompletedConfirmed;
            _gpuDduLaunchedUtc = state.DduLaunchedUtc;
            _gpuNvCleanstallLaunchedUtc = state.NvCleanstallLaunchedUtc;

            // The recovery step label is restored only if the saved bundle directory still exists
            // on disk.
            if (!string.IsNullOrWhiteSpace(_gpuRecoveryBundlePath) && Directory.Exists(_gpuRecoveryBundlePath))
            {
                UpdateGpuWorkflowStep("recovery", "Evidence captured and SHA-256 manifested; recovery remains limited");
            }

            RaiseGpuLabProperties();
        }
        catch (JsonException)
        {
            try
            {
                // Unparsable state is renamed with a UTC timestamp suffix such as
                // ".invalid-20240101120000", so later loads skip it while the file is kept. A
                // failure to rename is ignored.
                File.Move(GetGpuWorkflowStatePath(), GetGpuWorkflowStatePath() + ".invalid-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"), overwrite: true);
            }
            catch (IOException) { }
        }
        catch (IOException)
        {
            // The default workflow is already safe if the progress file is unavailable.
        }
    }

    /// <summary>
    /// Writes the confirmations as JSON. Nothing is written until adapters are known, because the
    /// fingerprint binds the saved progress to them.
    /// </summary>
    private async Task SaveGpuWorkflowStateAsync()
    {
        if (_gpuLab is null || GpuLab.Adapters.Count == 0)
        {
            return;
        }

        await _gpuWorkflowSaveGate.WaitAsync();
        try
        {
            var workflowPath = GetGpuWorkflowStatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(workflowPath)!);
            // The state is written to a ".tmp" sibling and then moved over the real file, so an
            // interrupted write leaves the previous state intact.
            var temporaryPath = workflowPath + ".tmp";
            var state = new GpuWorkflowStateDocument
            {
                SchemaVersion = 1,
                AdapterFingerprint = CreateGpuAdapterFingerprint(),
                UpdatedUtc = DateTimeOffset.UtcNow,
                RecoveryBundlePath = GpuRecoveryBundlePath,
                RecoveryKeyConfirmed = GpuRecoveryKeyConfirmed,
                PasswordConfirmed = GpuPasswordConfirmed,
                DriverDownloadedConfirmed = GpuDriverDownloadedConfirmed,
                StablePowerConfirmed = GpuStablePowerConfirmed,
                OfflinePlanConfirmed = GpuOfflinePlanConfirmed,
                DduCompletedConfirmed = GpuDduCompletedConfirmed,
                DriverInstallCompletedConfirmed = GpuDriverInstallCompletedConfirmed,
                DduLaunchedUtc = _gpuDduLaunchedUtc,
                NvCleanstallLaunchedUtc = _gpuNvCleanstallLaunchedUtc
            };

            await File.WriteAllBytesAsync(
                temporaryPath,
                JsonSerializer.SerializeToUtf8Bytes(state, GpuWorkflowJson));
            // Overwrite replaces any existing state file in a single move after the temporary
            // write has finished.
            File.Move(temporaryPath, workflowPath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The user is warned because a failed save means progress would be lost across the
            // restart that the external steps may require.
            GpuLabOperationStatus =
                "GPU workflow progress could not be saved. Do not restart until the current external step is complete.";
        }
        finally
        {
            // Releasing in finally keeps a failed write from holding the gate for later saves.
            _gpuWorkflowSaveGate.Release();
        }
    }

    /// <summary>
    /// Clears the in-memory fields before touching the file, so the UI resets even if the deletion
    /// is denied. Bundle directories on disk are not deleted, only forgotten.
    /// </summary>
    private async Task ResetGpuWorkflowAsync()
    {
        ResetGpuWorkflowFields();
        UpdateGpuWorkflowStep("recovery", "Not prepared");
        var workflowPath = GetGpuWorkflowStatePath();

        try
        {
            if (File.Exists(workflowPath))
            {
                File.Delete(workflowPath);
            }

            GpuLabOperationStatus =
                "MOLDS GPU workflow confirmations were reset. Recovery bundles and verified tools were preserved.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            GpuLabOperationStatus =
                "GPU workflow confirmations could not be reset because Windows denied access to the saved state.";
        }

        await Task.CompletedTask;
        RaiseGpuLabProperties();
    }

    private void ResetGpuWorkflowFields()
    {
        _gpuRecoveryBundlePath = null;
        _gpuRecoveryKeyConfirmed = false;
        _gpuPasswordConfirmed = false;
        _gpuDriverDownloadedConfirmed = false;
        _gpuStablePowerConfirmed = false;
        _gpuOfflinePlanConfirmed = false;
        _gpuDduCompletedConfirmed = false;
        _gpuDriverInstallCompletedConfirmed = false;
        _gpuDduLaunchedUtc = null;
        _gpuNvCleanstallLaunchedUtc = null;
    }

    /// <summary>
    /// Builds a stable identity for the adapter set: adapters are sorted by id case-insensitively
    /// and each becomes "id|label", joined by newlines and hashed. For example, ids "B" and "a"
    /// always hash in the order a, B, regardless of detection order.
    /// </summary>
    private string CreateGpuAdapterFingerprint()
    {
        var canonical = string.Join(
            "\n",
            GpuLab.Adapters
                .OrderBy(adapter => adapter.Id, StringComparer.OrdinalIgnoreCase)
                .Select(adapter => $"{adapter.Id}|{adapter.IdentityLabel}"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// A normal boot counts as confirmed only if the "SafeModeActive" capability exists and parses
    /// as false. A value of "False" passes, while a missing key or a value such as "yes" does not.
    /// </summary>
    private bool IsNormalBootConfirmed()
    {
        return _currentSystemProfile is not null &&
               _currentSystemProfile.Capabilities.TryGetValue("SafeModeActive", out var value) &&
               bool.TryParse(value, out var isActive) &&
               !isActive;
    }

    /// <summary>
    /// State is stored per user under local application data, in a fixed subfolder.
    /// </summary>
    private static string GetGpuWorkflowStatePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MoldsTweaksSuite",
            "GpuLab",
            "workflow-state.json");

    private void RaiseGpuLabProperties()
    {
        OnPropertyChanged(nameof(IsGpuLabSelected));
        OnPropertyChanged(nameof(IsRegularProductAreaSelected));
        OnPropertyChanged(nameof(NvidiaGpuLabel));
        OnPropertyChanged(nameof(NvidiaDriverLabel));
        OnPropertyChanged(nameof(HasNvidiaGpu));
        OnPropertyChanged(nameof(GpuRecoveryBundleLabel));
        OnPropertyChanged(nameof(HasGpuPreflightConfirmation));
        OnPropertyChanged(nameof(GpuWorkflowStageLabel));
        // The profile projection is refreshed only after a first projection exists, so this can
        // run before profile detection without creating one.
        if (_nvidiaProfileUiState is not null)
        {
            ProjectNvidiaProfileUiState();
        }

        RaiseGpuCommandStates();
    }

    /// <summary>
    /// Commands that are not RelayCommand instances, or are still null, are skipped by the cast, so
    /// only RelayCommands re-query CanExecute.
    /// </summary>
    private void RaiseGpuCommandStates()
    {
        NvidiaSelectedGamePowerInspection?.RefreshAvailability();
        (DownloadGpuToolCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (LaunchGpuToolCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (PrepareGpuRecoveryBundleCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenGpuRecoveryBundleCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenGpuResourceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenMoldsUsefulProgramCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ResetGpuWorkflowCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleGpuOptimizationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmGpuOptimizationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelGpuOptimizationCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenGpuOptimizationDetailsCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CloseGpuOptimizationDetailsCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RefreshGpuOptimizationsCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenAdvancedNvidiaInstallerCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmAdvancedNvidiaInstallerCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelAdvancedNvidiaInstallerCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenDduToolCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmDduToolCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelDduToolCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ReviewApplySmartNvidiaProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ReviewRestoreOriginalNvidiaProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmNvidiaProfileActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelNvidiaProfileActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RefreshNvidiaProfileStateCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    public bool IsMoreAboutPcExpanded
    {
        get => _isMoreAboutPcExpanded;
        set => SetProperty(ref _isMoreAboutPcExpanded, value);
    }

    /// <summary>
    /// The command is created lazily on first access and then reused, and it only flips the
    /// expansion flag.
    /// </summary>
    public ICommand ToggleMoreAboutPcCommand => _toggleMoreAboutPcCommand ??= new RelayCommand(
        _ => IsMoreAboutPcExpanded = !IsMoreAboutPcExpanded);
}
