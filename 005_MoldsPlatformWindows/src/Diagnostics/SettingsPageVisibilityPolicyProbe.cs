/*
 * Declares immutable data records with no behavior: one positional record holding the outcome of a
 * single policy read, with timing, presence flags and interpretation results, and three records
 * that make up an audit report from per-item findings and protected capabilities.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record SettingsPageVisibilityPolicyProfile(
    string Hive,
    string View,
    string KeyPath,
    string ValueName,
    string AccountContext,
    DateTimeOffset ReadStartedUtc,
    DateTimeOffset ReadCompletedUtc,
    string ProbeStatus,
    bool? KeyPresent,
    bool? ValuePresent,
    string ValueKind,
    bool? SyntaxInterpreted,
    string ConfiguredMode,
    int? IdentifierCount,
    bool? HomeIdentifierPresent,
    bool? LimitExceeded,
    string Summary,
    string ReadError);

public sealed record PrivacyPermissionAuditItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required ProductDecision Decision { get; init; }
    public required TweakClassification Classification { get; init; }
    public required Applicability Applicability { get; init; }
    public required string Assessment { get; init; }
    /// <summary>
    /// Every member marked required must be set in each object initializer or compilation fails;
    /// this fingerprint is the only optional item member.
    /// </summary>
    public string? StateFingerprint { get; init; }
    public required bool RequiresRestart { get; init; }
}

public sealed record PrivacyProtectedCapability
{
    public required string Capability { get; init; }
    public required string Reason { get; init; }
}

public sealed record PrivacyPermissionsAuditReport
{
    public required string Status { get; init; }
    /// <summary>
    /// Both lists default to empty collections when an initializer omits them.
    /// </summary>
    public IReadOnlyList<PrivacyPermissionAuditItem> Items { get; init; } = [];
    public IReadOnlyList<PrivacyProtectedCapability> ProtectedCapabilities { get; init; } = [];
    public required bool WindowsConfigurationChangesMade { get; init; }
}
