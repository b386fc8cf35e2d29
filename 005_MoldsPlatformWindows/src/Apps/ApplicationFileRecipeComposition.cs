namespace Molds.Platform.Windows.Apps;

/// <summary>
/// The composed resource graph of one file recipe: the capture, the file and quarantine
/// transports it must use, the process observer and, for mixed browser recipes, the policy
/// transport.
/// </summary>
internal sealed record ApplicationFileRecipeComposition(
    ApplicationFileRecipeCapture Capture,
    IApplicationIniFileResourceTransport Files,
    IApplicationQuarantineResourceTransport Quarantine,
    IApplicationProcessActivityObserver Processes,
    IApplicationBrowserPolicyResourceTransport? Policies = null);
