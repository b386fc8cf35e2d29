/*
 * Public enums that classify a GPU optimization: its category, from safe action to critical
 * warning; a four-step risk level; and the kind of action or tool it points to.
 */
using Microsoft.Win32;
using Molds.Core.Execution;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Detection;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Gpu;

public enum GpuOptimizationClassification
{
    SafeAction,
    Adaptive,
    Diagnostic,
    ExperimentalLab,
    CriticalWarning
}

public enum GpuOptimizationRisk { Low, Moderate, High, Critical }

public enum GpuOptimizationActionKind
{
    RegistryToggle,
    WindowsGraphicsSettings,
    NvidiaControlPanel,
    NvidiaProfileInspector,
    AsusGpuMode,
    InformationOnly,
    NvidiaReflexGuide
}
