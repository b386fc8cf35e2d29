/*
 * Maps each value of the ChromeBackgroundPolicy enum to an immutable record for one machine
 * browser policy. Each record holds the registry value name under KeyPath, the DWORD to write,
 * display text, a warning, an evidence link and a product decision tier. Callers get definitions
 * only through For, so the two Id constants and the switch arms must stay in step.
 */
namespace Molds.Core.Domain;

public sealed record ChromeBackgroundPolicyDefinition(
    string Id,
    string ValueName,
    int DesiredDword,
    string Name,
    string Warning,
    string EvidenceUrl,
    ProductDecision Decision
)
{
    public const string DisableBackgroundModeId =
        "apps.chrome.disable-background-mode-policy";
    public const string EnableIntensiveWakeUpThrottlingId =
        "apps.chrome.enable-intensive-wake-up-throttling-policy";
    /// <summary>
    /// Both definitions share this policy key. Only ValueName, DesiredDword, texts and Decision
    /// differ between them.
    /// </summary>
    public const string KeyPath = @"SOFTWARE\Policies\Google\Chrome";
    public const int SupportedMajorFloor = 85;

    /// <summary>
    /// Builds a fresh record on each call. Any enum value without an arm, including an integer cast
    /// to the enum, throws ArgumentOutOfRangeException instead of returning a default.
    /// </summary>
    public static ChromeBackgroundPolicyDefinition For(ChromeBackgroundPolicy policy) =>
        policy switch
        {
            ChromeBackgroundPolicy.BackgroundMode => new ChromeBackgroundPolicyDefinition(
                DisableBackgroundModeId,
                "BackgroundModeEnabled",
                0,
                "Disable Chrome background mode (policy only)",
                "Browser background work after Chrome closes may become unavailable. Background CPU activity can change, but MOLDS does not measure or verify that effect.",
                "https://raw.githubusercontent.com/chromium/chromium/main/components/policy/resources/templates/policy_definitions/Miscellaneous/BackgroundModeEnabled.yaml",
                ProductDecision.Core
            ),
            ChromeBackgroundPolicy.IntensiveWakeUpThrottling => new ChromeBackgroundPolicyDefinition(
                EnableIntensiveWakeUpThrottlingId,
                "IntensiveWakeUpThrottlingEnabled",
                1,
                "Request Chrome background timer throttling (policy only)",
                "Background website timers and site work can be delayed. Existing renderer processes may not consume the change until Chrome is reopened; no CPU or latency improvement is verified.",
                "https://raw.githubusercontent.com/chromium/chromium/main/components/policy/resources/templates/policy_definitions/Miscellaneous/IntensiveWakeUpThrottlingEnabled.yaml",
                ProductDecision.Advanced
            ),
            _ => throw new ArgumentOutOfRangeException(nameof(policy)),
        };
}
