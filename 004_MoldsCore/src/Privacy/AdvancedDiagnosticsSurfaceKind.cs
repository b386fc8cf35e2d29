namespace Molds.Core.Privacy;

/// <summary>
/// PerfLogUtil v1 surface kind over the measured typed facts. The pack has no
/// registry/file/firewall surface. Ctl is vestigial dead data the script never routes to — it
/// is classified as a PresentMissing Autologger reference and is NOT catalog-managed
/// (never mutate a configuration smaller than the durable authority).
/// </summary>
public enum AdvancedDiagnosticsSurfaceKind
{
    /// <summary>
    /// Only these three surface kinds exist for this pack.
    /// </summary>
    Service,
    ScheduledTask,
    Autologger
}
