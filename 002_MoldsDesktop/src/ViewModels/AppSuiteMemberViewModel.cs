/*
 * String filter keys for app suite members, plus their state and restore-kind enums; Missing and
 * None are the zero defaults.
 */
namespace Molds.Desktop.ViewModels;

public static class AppSuiteFilters
{
    public const string All = "all";
    public const string Installed = "installed";
    public const string Optimized = "optimized";
    public const string CanBeOptimized = "optimizable";
}

public enum AppSuiteMemberState
{
    Missing,
    Checking,
    Unavailable,
    Pending,
    Blocked,
    Active
}

public enum AppSuiteRestoreKind
{
    None,
    Original,
    WindowsDefault
}
