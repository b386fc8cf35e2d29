/*
 * Holds one read of a registry scalar: the probe status, whether its key and value exist, its kind
 * and DWORD, and when the read started and ended.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record ClearPagefilePolicyProfile(
    string ProbeStatus,
    string Configuration,
    bool? KeyPresent,
    bool? ValuePresent,
    string? ObservedKind,
    uint? ObservedDword,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc)
{
    public string ObservationScope => "HKLM / Registry64 / selected local policy";
    public bool ObservedSelectedScalarStable { get; init; }
    /// <summary>
    /// Fixed false, so the record claims only what was observed.
    /// </summary>
    public bool EffectivePolicyKnown => false;
    public bool ShutdownEffectVerified => false;
    public bool MutationAuthorized => false;
    public bool NativeQualified => false;
}
