/*
 * Immutable record of a probe status, nullable UAC flags and a uint prompt setting.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record UacConfigurationProfile(
    string ProbeStatus,
    bool? EnableLua,
    uint? ConsentPromptBehaviorAdmin,
    bool? PromptOnSecureDesktop,
    bool? FilterAdministratorToken);
