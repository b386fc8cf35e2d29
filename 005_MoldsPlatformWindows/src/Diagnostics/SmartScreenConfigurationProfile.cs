/*
 * Immutable record of a probe status with nullable SmartScreen flags and string states.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record SmartScreenConfigurationProfile(
    string ProbeStatus,
    bool? PolicyEnabled,
    string? PolicyLevel,
    string? ExplorerState,
    bool? WebContentEvaluation);
