using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Per-iteration process-scope observation for a running application.
/// </summary>
/// <param name="Context">The application whose direct scope is being observed.</param>
/// <param name="StartedAtTimestamp">System timestamp captured before the process snapshot.</param>
/// <param name="CompletedAtTimestamp">System timestamp captured after the process snapshot.</param>
/// <param name="Complete">Whether the timestamp-bounded enumeration completed without failure.</param>
/// <param name="SelectedNames">Selected process names for display and audit only.</param>
/// <param name="RunningNames">Additional running names observed for display and audit only.</param>
internal sealed record ApplicationProcessActivityObservation(
    ApplicationIniFileContext Context,
    long StartedAtTimestamp,
    long CompletedAtTimestamp,
    bool Complete,
    IReadOnlyList<string> SelectedNames,
    IReadOnlyList<string> RunningNames)
{
    /// <summary>
    /// Overrides the compiler-generated record ToString, so logs and string interpolation never
    /// print the timestamps, completion flag or process name lists; only this fixed text appears.
    /// </summary>
    public override string ToString()
    {
        // The text marks the observation as display and audit data that grants no lifecycle or
        // mutation authority.
        return "Application process-scope observation (not lifecycle or mutation authority)";
    }
}
