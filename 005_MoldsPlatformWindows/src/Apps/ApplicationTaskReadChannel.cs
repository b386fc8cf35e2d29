namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Route that produced a scheduled-task Enabled reading: the Task Scheduler service, or the
/// schtasks XML compatibility query used when the native read is refused.
/// </summary>
internal enum ApplicationTaskReadChannel
{
    Native = 0,
    Compatibility = 1,
}
