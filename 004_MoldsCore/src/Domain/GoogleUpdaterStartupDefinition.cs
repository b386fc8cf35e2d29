/*
 * Defines the two Google updater service startup targets, which are matched by service-name prefix
 * rather than exact name. For() hands out one of two shared static definitions, and both carry the
 * same warning. IsValidServiceName screens a name that was found before it can be treated as a
 * target. MaximumServices and DesiredStart are exposed for callers.
 */
namespace Molds.Core.Domain;

/// <summary>
/// Service names are matched case-insensitively by their declared prefix.
/// </summary>
public sealed record GoogleUpdaterStartupDefinition(
    string Id,
    string Prefix,
    string Name,
    string Warning)
{
    public bool IsValidServiceName(string? name)
    {
        // Length must be 1 to 256, with no leading or trailing whitespace, and only ASCII letters,
        // digits, space, '-', '.' and '_' are allowed. For example, "googleupdaterservice 1.2"
        // passes, and " GoogleUpdaterService" fails the trim check.
        // "GoogleUpdaterInternalService..." does not start with "GoogleUpdaterService", so each
        // definition matches only its own family.
        return name is { Length: >= 1 and <= 256 }
            && name == name.Trim()
            && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            && name.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '.' or '_');
    }
}

public static class GoogleUpdaterStartupDefinitions
{
    public const string ServiceId = "apps.chrome.disable-current-update-service-startup";
    public const string InternalServiceId = "apps.chrome.disable-current-update-internal-service-startup";
    public const string ServicePrefix = "GoogleUpdaterService";
    public const string InternalServicePrefix = "GoogleUpdaterInternalService";
    public const string ServicesRoot = @"SYSTEM\CurrentControlSet\Services";

    public const int MaximumServices = 32;
    /// <summary>
    /// 4 is the disabled Start value, the same upper bound that Function Discovery accepts.
    /// </summary>
    public const int DesiredStart = 4;

    public const string Warning = "Matching service names can be shared by Google applications. Disabling startup can delay automatic updates, including security fixes; a running service may continue. Names alone do not verify vendor or executable identity. Other update routes remain separate; neither all updates being blocked nor a working manual route is verified. No performance benefit is established.";
    public const string EvidenceUrl = "https://raw.githubusercontent.com/chromium/chromium/main/docs/updater/design_doc.md";

    /// <summary>
    /// Built once; For() returns this same reference on every call.
    /// </summary>
    private static readonly GoogleUpdaterStartupDefinition Service = new(
        ServiceId,
        ServicePrefix,
        "Disable current Google updater service startup",
        Warning);

    private static readonly GoogleUpdaterStartupDefinition InternalService = new(
        InternalServiceId,
        InternalServicePrefix,
        "Disable current Google updater internal service startup",
        Warning);

    /// <summary>
    /// Any scope outside the two members throws instead of falling back to a default.
    /// </summary>
    public static GoogleUpdaterStartupDefinition For(GoogleUpdaterStartupScope scope)
        => scope switch
        {
            GoogleUpdaterStartupScope.Service => Service,
            GoogleUpdaterStartupScope.InternalService => InternalService,
            _ => throw new ArgumentOutOfRangeException(nameof(scope)),
        };
}
