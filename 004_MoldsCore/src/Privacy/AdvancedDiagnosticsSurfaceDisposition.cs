namespace Molds.Core.Privacy;

/// <summary>
/// Five-valued owner vocabulary. Telemetry domains keep their
/// existing vocabulary; these cases are deliberately separate so durable Telemetry
/// evidence never changes meaning.
///
/// ProtectedTroubleshooting supersedes the retired RejectedProtected terminal.
/// WdService and DPS==2 XML verification with the measured PerfLogUtil refusal footer is that
/// safe-mode-required owner class, which the Telemetry domains do not model.
/// StorageHealthProtection owns StorTrace, whose XML-configured RootPath follows C:\ ->
/// %WINDIR%\TEMP rather than the frozen collectEtw.cmd fallback.
/// MaintenanceDiagnostic owns MpCmdRun and IndirectDetectionTrace. DeveloperToolDependency owns
/// LogProvider, which is not a service/trace session.
///
/// AdvancedReview is the only action-ineligible class; future executable inventory authority only.
///
/// Each surface carries exactly one disposition; Count(disposition) tallies against these members,
/// so adding or renaming one changes what that count reports.
/// </summary>
public enum AdvancedDiagnosticsSurfaceDisposition
{
    /// <summary>
    /// Only AdvancedReview cannot be acted on; the other four each have their own owner class.
    /// </summary>
    ProtectedTroubleshooting,
    DeveloperToolDependency,
    StorageHealthProtection,
    MaintenanceDiagnostic,
    AdvancedReview
}
