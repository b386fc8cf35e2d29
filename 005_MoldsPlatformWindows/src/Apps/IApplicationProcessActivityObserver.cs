namespace Molds.Platform.Windows.Apps;

/// <summary>Reports which of the selected process names currently have a running process.</summary>
internal interface IApplicationProcessActivityObserver
{
    ApplicationProcessActivityObservation Observe(IReadOnlyList<string> names, CancellationToken token);
}
