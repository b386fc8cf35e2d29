using Molds.Application.Trust;
using Molds.Application.Updates;
using Molds.Core.Applications;
using Molds.Core.Gpu;
using Molds.Core.Inventory;
using Molds.Core.Operations;
using Molds.Core.Profiles;
using Molds.Core.Serialization;
using Molds.Desktop.Graphics;
using Molds.Desktop.Navigation;
using Molds.Infrastructure.State;
using Molds.Infrastructure.Update;
using Molds.Platform.Windows.Client;
using Molds.Platform.Windows.Applications;
using Molds.Platform.Windows.Browsers;
using Molds.Platform.Windows.Execution;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Inventory;
using Molds.Platform.Windows.Tweaks;
using System.Buffers;
using Molds.Catalog.Definitions;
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
using Molds.Application.Updates;
using Molds.Contracts.Presentation;
using Microsoft.Win32;
using Molds.Profile.Imports;
using Molds.Profile.Imports.WinUtil;
using Molds.Platform.Windows.Performance;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Reliability;
using Molds.Platform.Windows.Telemetry;
using Microsoft.Win32;
using Molds.Platform.Windows.Repair;

// The first commit's whole-catalogue NVIDIA profile refresh and its no-argument Profile Inspector launch, kept
// as they stood in ShellViewModel.GpuWorkflow.cs. They rest on a bundled catalogue folder and on types that no file
// holds; the class uses RefreshNvidiaMaximumProfileStatusAsync (GameIdentityCheck) and OpenNvidiaProfileInspectorAsync (GeneralHistory)
// for the same jobs, so this file stays parked (see the README).
namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    private async Task<bool> RefreshAllNvidiaProfileStatesAsync(bool forceRefresh = false)
    {
        // The gate is released only when WaitAsync actually succeeded. Releasing a SemaphoreSlim
        // that was never taken would raise its count and let two detections run at once.
        var detectionLocked = false;
        var refreshed = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await _nvidiaProfileCoordinator.DetectionGate.WaitAsync(cancellationToken);
            }
            catch (ObjectDisposedException)
            {
                // A disposed gate means the coordinator is being torn down. Returning false
                // reports a refresh that did not happen instead of surfacing an error during
                // shutdown.
                return false;
            }

            detectionLocked = true;
            var surface = await detectionService.DetectSurfaceAsync(
                "Verified offline registry indices and typed DRS values",
                "Required editable NVIDIA profile values are absent",
                forceRefresh,
                cancellationToken);
            UpdateNvidiaProfileSurface(surface);
            // From here on the base surface is current. Catalog failures below do not undo it;
            // they only disable the profile editor.
            refreshed = true;
            var resourceRoot = Path.Combine(AppContext.BaseDirectory, "Resources", "NVIDIA");
            if (Directory.Exists(resourceRoot))
            {
                try
                {
                    // The same authenticated stream is read by both the core detection and the
                    // Inspector detection, so it must stay open until both finish. The await using
                    // closes it when the try block ends.
                    await using var archiveStream = new NvidiaSafeProfileArchiveReader()
                        .OpenReadAuthenticatedStream(resourceRoot);
                    var core = await new NvidiaProfileCoreDetectionService(
                            new NvidiaNativeDrsRuntimeSource(
                                smartProvider:
                                    () => surface.Smart.Status == NvidiaFirstReleaseProfileDetectionStatus.Failed
                                        ? NvidiaDetectedProfileValues.Empty
                                        : new NvidiaDetectedProfileValues
                                        {
                                            CompatibilityPhysxIndicator = surface.Smart.CompatibilityPhysxIndicator,
                                            DeviceId = surface.Smart.IsPresent == true ? 1u : 0u,
                                            Cuda = true,
                                            Nvapi = surface.Smart.IsPresent == true,
                                            Physx = surface.Smart.PhysxEnabled
                                        },
                                smartFingerprintProvider:
                                    () => surface.Smart.Status == NvidiaFirstReleaseProfileDetectionStatus.Failed
                                        ? string.Empty
                                        : surface.Smart.NativeRuntimeFingerprint,
                                rawCoreRuntimeProvider:
                                    () => surface.Smart.RawNativeRuntimeFingerprint),
                            new NvidiaUntrustedComponentStaging(Path.GetTempPath()))
                        .DetectAsync(archiveStream, cancellationToken);
                    var uiSurface = new NvidiaProfileSurfaceProjector().Project(core);
                    _coreNativeSurface = uiSurface.CoreNative;
                    _smartCompatibilityState = uiSurface.SmartCompatibility;
                    _nvidiaProfileUiState = NvidiaProfileUiStateFactory.Create(
                        _smartCompatibilityState,
                        _coreNativeSurface,
                        IsNvidiaProfileOperationBusy,
                        HasNvidiaGpu);
                    var inspectorManifest = JsonSerializer.Deserialize<
                            NvidiaBundledProfileInspectorManifest>(
                            await File.ReadAllTextAsync(
                                Path.Combine(resourceRoot, "profile-inspector-manifest.json"),
                                cancellationToken),
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? throw new InvalidDataException(
                            "The pinned Inspector package is not authoritative.");
                    var inspector = await new NvidiaMoldsProfileInspectorService(
                            new NvidiaProfileInspectorStateSource(Path.Combine(
                                AppContext.BaseDirectory,
                                "plugins",
                                NvidiaBundledProfileInspectorManifest.CanonicalPluginDirectoryName)),
                            archiveStream,
                            inspectorManifest,
                            new NvidiaUntrustedOperationStaging(Path.GetTempPath()))
                        .DetectAsync(cancellationToken);
                    // Inspector data is exposed only for the Available and BackupAvailable states.
                    // Every other state clears it so the editor cannot show stale values.
                    NvidiaProfileInspectorData = inspector.StateKind is
                        NvidiaMoldsProfileInspectorDetectionResult.Kind.Available or
                        NvidiaMoldsProfileInspectorDetectionResult.Kind.BackupAvailable
                        ? inspector.Assessment?.Data
                        : null;
                    NvidiaProfileInspectorState = inspector.StateKind.ToString();
                    try
                    {
                        // The metadata path goes two directory levels above Resources/NVIDIA, then
                        // into NVIDIA-Profile-Inspector. Under the application base directory this
                        // is a sibling of the base folder, not a folder inside Resources.
                        var settingMetadataPath = Path.Combine(
                            Path.GetDirectoryName(Path.GetDirectoryName(resourceRoot)!)!,
                            "NVIDIA-Profile-Inspector",
                            "setting-metadata.json");
                        NvidiaProfileInspectorMetadata =
                            await new NvidiaProfileInspectorMetadataCatalog()
                                .LoadAndVerifyAsync(settingMetadataPath, cancellationToken);
                    }
                    catch (IOException)
                    {
                        NvidiaProfileInspectorData = null;
                        NvidiaProfileInspectorState = "MetadataUnavailable";
                    }
                    catch (InvalidDataException)
                    {
                        NvidiaProfileInspectorData = null;
                        NvidiaProfileInspectorState = "MetadataUnavailable";
                    }
                    ProjectNvidiaProfileUiState();
                    RaiseGpuCommandStates();
                    SetMoldsNvidiaCardDetectionFresh(true);
                    // The successful path returns early, so the catalog-unavailable reset below
                    // runs only when the resource folder is absent or one of the catches above
                    // swallowed a failure.
                    return true;
                }
                catch (InvalidDataException)
                {
                    await new StructuredTweakLogger().LogAsync(
                        "WARN",
                        "nvidia-profile-inspector.catalog-invalid",
                        "The bundled NVIDIA profile catalog failed authenticated validation. The editor remains disabled.");
                }
                catch (IOException)
                {
                    await new StructuredTweakLogger().LogAsync(
                        "WARN",
                        "nvidia-profile-inspector.catalog-read-failed",
                        "The bundled NVIDIA profile catalog could not be read. The editor remains disabled.");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    await new StructuredTweakLogger().LogAsync(
                        "WARN",
                        "nvidia-profile-inspector.catalog-failed",
                        $"The bundled NVIDIA profile catalog could not be verified. Editor disabled. {exception.Message}");
                }
            }

            // Reached when the catalog is missing or invalid. All Inspector state is cleared and
            // the UI state is rebuilt from the last native and compatibility results. Detection is
            // still marked fresh and false is returned, meaning the catalog part did not refresh.
            NvidiaProfileInspectorData = null;
            NvidiaProfileInspectorMetadata = null;
            NvidiaProfileInspectorState = "CatalogUnavailable";
            _nvidiaProfileUiState = NvidiaProfileUiStateFactory.Create(
                _smartCompatibilityState,
                _coreNativeSurface,
                IsNvidiaProfileOperationBusy,
                HasNvidiaGpu);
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
            RaiseGpuCommandStates();
            SetMoldsNvidiaCardDetectionFresh(true);
            return false;
        }
        finally
        {
            if (detectionLocked)
            {
                _nvidiaProfileCoordinator.DetectionGate.Release();
            }
        }
    }

    private Task LaunchNvidiaProfileInspectorAsync()
    {
        // This runs on a worker thread because the lock wait, file checks and process start block.
        // UI updates are marshalled back through the dispatcher.
        return Task.Run(() =>
        {
            _gpuResourceLaunchLock.Wait();
            try
            {
                FinishCompletedNvidiaProfileDownload();

                // The two known executable names are checked and only existing files are kept.
                // Launch continues only when exactly one is present; with both or neither, the
                // releases page is opened instead.
                var candidates = new[]
                {
                    Path.Combine(_shellOwnedUtilityPath, "nvidiaProfileInspector.exe"),
                    Path.Combine(_shellOwnedUtilityPath, "NVIDIA Profile Inspector.exe")
                }.Where(File.Exists)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .ToArray();
                if (candidates.Length == 1)
                {
                    var startInfo = NvidiaProfileInspectorLaunch.Create(
                        _shellOwnedUtilityPath,
                        candidates[0]);
                    // A null start info means the private runtime did not pass the launch checks.
                    // File activation is turned off until the catalog has been verified again.
                    if (startInfo is null)
                    {
                        FileActivationAllowed = false;
                        _ = ApplicationDispatcher.InvokeAsync(() =>
                        {
                            GpuLabOperationStatus =
                                "The verified private runtime is no longer intact. Verify the catalog again before opening NVIDIA Profile Inspector.";
                            (OpenGpuResourceCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        });
                        return;
                    }

                    using var started = Process.Start(startInfo);
                    if (started is null)
                    {
                        throw new InvalidOperationException(
                            "Windows did not retain a tool process.");
                    }

                    var executableName = candidates[0];
                    // The started process is recorded in a session so it can be observed after the
                    // local Process handle is disposed.
                    _nvidiaProfileInspectorLaunchSessions.Add(
                        NvidiaProfileInspectorProcessSession.Observe(started, executableName));

                    _ = ApplicationDispatcher.InvokeAsync(() =>
                        SetNvidiaProfileOperationMessage(
                            "NVIDIA Profile Inspector was opened in its Molds-private application and verified offline runtime folder. Separate it from Molds, click Load in NPI, edit Unknown Settings only when they exist, then Apply, Rescan, close NPI, and refresh Molds. No reboot is required."));
                    return;
                }

                var url = "https://github.com/Orbmu2k/nvidiaProfileInspector/releases";
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                _ = ApplicationDispatcher.InvokeAsync(() =>
                    SetNvidiaProfileOperationMessage(
                        "No unresolved Molds-owned executable was found. Choose a safely staged root WinRAR or 7-Zip portable executable in Settings, then run the controlled NPI action."));
                FileActivationAllowed = false;
            }
            catch (Exception exception) when (
                exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                _ = ApplicationDispatcher.InvokeAsync(() =>
                    SetNvidiaProfileOperationMessage(
                        "Windows could not open NVIDIA Profile Inspector safely from Molds. Close any already-open copy and retry."));
                FileActivationAllowed = false;
            }
            finally
            {
                _gpuResourceLaunchLock.Release();
            }
        });
    }
}
