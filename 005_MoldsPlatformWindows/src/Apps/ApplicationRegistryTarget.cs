/*
 * Immutable record of one integer registry value, its minimum level and a support boundary that
 * defaults to AnyWindows.
 */
using Microsoft.Win32;

namespace Molds.Platform.Windows.Apps;

internal sealed record ApplicationRegistryTarget(
    RegistryHive Hive,
    string KeyPath,
    string ValueName,
    int DesiredValue,
    ApplicationOptimizationLevel MinimumLevel,
    ApplicationPolicySupportBoundary SupportBoundary =
        ApplicationPolicySupportBoundary.AnyWindows);
