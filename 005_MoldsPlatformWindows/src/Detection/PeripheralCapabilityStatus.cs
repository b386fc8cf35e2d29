namespace Molds.Platform.Windows.Detection;

/// <summary>
/// The values of the peripheral probe status capability (<see
/// cref="WindowsSystemDetector.PeripheralProbeStatusKey"/>).
/// </summary>
internal static class PeripheralCapabilityStatus
{
    internal static class Values
    {
        /// <summary>The peripheral probe has not run yet; it runs on demand after the fast pass.</summary>
        internal const string Deferred = "Deferred";
    }
}
