using System.Collections.Generic;

namespace Molds.Core.Gpu;

/// <summary>
/// NVIDIA ECC (error-correcting) memory checking on NVIDIA GPUs that can switch it, such as
/// GeForce RTX 4090 and 5090 desktop cards. MOLDS stores the disabled ECC configuration through
/// NVAPI without the immediate flag; the driver picks up the setting after a restart.
/// MOLDS saves the stored original ECC configuration before changing it and stores it back on
/// Restore.
/// </summary>
/// <remarks>
/// NVIDIA stores the ECC setting on the GPU; the active ECC mode changes after a Windows restart.
/// Base Profile setting 0x2092D3BE is OpenGL SLI GPU Multicast in Profile Inspector, not ECC.
/// </remarks>
public static class NvidiaEccConfigurationDefinition
{
    /// <summary>
    /// Stable identifier for this option; stored state and settings refer to it, so changing the
    /// text orphans state saved under the old value.
    /// </summary>
    public const string Id = "molds.nvidia.disable-ecc";
    public const string Name = "Disable NVIDIA ECC Memory Checking";
    /// <summary>
    /// Scope for state that holds each GPU's saved original ECC configuration, which Restore writes
    /// back.
    /// </summary>
    public const string Scope = "nvidia-ecc-configuration-v1";
    /// <summary>
    /// Separate scope used when ECC was already off before MOLDS touched it: turning the row off
    /// then stores the factory default NVAPI reports instead of a saved original.
    /// </summary>
    public const string ResetScope = "nvidia-ecc-configuration-factory-default-v1";
    public const string Description =
        "Turns off ECC (error-correcting) memory checking on NVIDIA GPUs that can switch it, such as " +
        "GeForce RTX 4090 and 5090 desktop cards (stored ECC configuration off through NVAPI). Video " +
        "memory errors are then no longer corrected or reported. Takes effect after restart.";
    /// <summary>
    /// Same text as the last Evidence entry and the class remarks; keep the three in step when
    /// editing.
    /// </summary>
    public const string RestartNote =
        "NVIDIA stores the ECC setting on the GPU; the active ECC mode changes after a Windows restart.";

    /// <summary>
    /// Shown as supporting evidence for the option; each entry is one self-contained statement, and
    /// order is display order.
    /// </summary>
    public static IReadOnlyList<string> Evidence { get; } =
    [
        "NVIDIA NVAPI (nvapi.h, docs/research/catalog-final/audits/primary3047/nvapi.h): NvAPI_GPU_GetECCStatusInfo reports isSupported, the configuration options (0 not supported, 1 deferred: changes need a POST, 2 immediate) and the active setting; NvAPI_GPU_GetECCConfigurationInfo reports the configuration stored in non-volatile memory and the static factory default; NvAPI_GPU_SetECCConfiguration(gpu, bEnable, bEnableImmediately) stores a new setting and needs administrator rights.",
        "Interface IDs from NVIDIA's nvapi_interface.h (audit sources of unit 12820): GetECCStatusInfo 0xCA1DDAF3, GetECCConfigurationInfo 0x77A796F3, SetECCConfiguration 0x1CF639D9.",
        "Reference Disable NVIDIA ECC (Test185, CASE_4f9686c0538541ada89e) ran nvidia-smi -e 0 (the NVML ECC switch) and changed no Registry value; on the development RTX 5090 Laptop GPU the ECC getter reports not supported. No RMDisableEcc Registry value has a source, and Base Profile setting 0x2092D3BE is OpenGL SLI GPU Multicast in Profile Inspector, not ECC.",
        "MOLDS stores ECC off without the immediate flag, saves each GPU's stored original first and Restore stores it back; when ECC was turned off outside MOLDS, turning the row off stores the GPU's factory default reported by NVAPI.",
        "ECC detects and corrects video memory errors; without it a memory error can corrupt a frame, a computation or crash the application. The performance benefit depends on the GPU and workload and is not measured.",
        "NVIDIA stores the ECC setting on the GPU; the active ECC mode changes after a Windows restart.",
    ];
}
