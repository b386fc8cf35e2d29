/*
 * The states are numbered from one, so a zero default matches no named member.
 */
namespace Molds.Platform.Windows.Diagnostics;

public enum OptionalFeatureProviderState
{
    Enabled = 1,
    Disabled = 2,
    Absent = 3,
    Unknown = 4
}
