namespace Molds.Core.Performance;

/// <summary>
/// Value identity of the measured native timer API. The wire value is deliberately stable
/// because repair/history vocabulary may need to name the non-system request kind.
/// </summary>
public enum TimerResolutionRequestScope
{
    /// <summary>
    /// The only scope: the request applies to the calling process, not the whole system.
    /// </summary>
    CallingProcess
}
