namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Management condition under which a declared browser policy is honoured. AnyWindows (0) is the
/// default; the other two are selected only when the device's join state satisfies them.
/// </summary>
internal enum ApplicationPolicySupportBoundary
{
    AnyWindows = 0,
    ManagedWindows = 1,
    ActiveDirectoryDomainJoined = 2,
}
