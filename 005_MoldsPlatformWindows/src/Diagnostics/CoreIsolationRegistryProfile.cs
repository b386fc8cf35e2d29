/*
 * Immutable record holding a probe status string and four nullable core isolation flags.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record CoreIsolationRegistryProfile(
    string ProbeStatus,
    bool? HvciEnabled,
    bool? HvciLocked,
    bool? VulnerableDriverBlocklistEnabled,
    bool? VirtualizationBasedSecurityPolicyEnabled);
