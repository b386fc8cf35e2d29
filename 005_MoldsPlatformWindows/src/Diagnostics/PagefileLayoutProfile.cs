/*
 * Two read-only diagnostic records that turn raw observations into derived verdicts.
 * PagefileLayoutProfile combines a configured and a runtime observation set into one status.
 * LegacyNetFx3AuditReport maps a single raw install-state row onto the provider-state enum. Both
 * expose capability flags fixed at false, whatever data they hold.
 */
using System;
using System.Buffers;
using System.Collections.Immutable;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Diagnostics;
public sealed record PagefileLayoutProfile(
    PagefileObservedSet<ConfiguredPagefileRow> Configured,
    PagefileObservedSet<RuntimePagefileRow> Runtime) {
    public string NameDigestEncoding { get; init; }
    /// <summary>
    /// Gives "Succeeded" only if both sets report complete enumeration with status "Succeeded",
    /// have initialized Rows, and finished no earlier than they started. If, say, Runtime has
    /// EnumerationComplete false, the result is "Partial".
    /// </summary>
    public string ProbeStatus =>
        Configured is { EnumerationComplete: true, ProbeStatus: "Succeeded" } &&
        Runtime is { EnumerationComplete: true, ProbeStatus: "Succeeded" } &&
        !Configured.Rows.IsDefault &&
        !Runtime.Rows.IsDefault &&
        Configured.CompletedAtUtc >= Configured.StartedAtUtc &&
        Runtime.CompletedAtUtc >= Runtime.StartedAtUtc ? "Succeeded" : "Partial";
    /// <summary>
    /// These flags are constants, so they read false for every instance.
    /// </summary>
    public bool AtomicSnapshot => false;
    public bool ProvesNoPagefile => false;
    public bool SystemCommitLimitKnown => false;
    public bool MutationAuthorized => false;
    public bool NativeQualified => false;
}
public sealed record OptionalFeatureProviderRow(string Name, uint? RawInstallState);
public sealed record LegacyNetFx3AuditReport(
    string Status,
    bool QueryCompleted,
    System.Version? SystemVersion,
    ImmutableArray<OptionalFeatureProviderRow> Rows,
    DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc,
    string? InconclusiveReason) {
    /// <summary>
    /// Returns null unless the query completed with exactly one row whose raw value is within 1–4,
    /// which is then cast directly. For example, a raw value of 2 is cast, while 0, 5, null or two
    /// rows give null.
    /// </summary>
    public OptionalFeatureProviderState? ProviderState => QueryCompleted && Rows.Length == 1
        && Rows[0].RawInstallState is uint raw && raw is >= 1 and <= 4
        ? (OptionalFeatureProviderState)raw : null;
    /// <summary>
    /// Any other cast value, or a null state, reads as unknown.
    /// </summary>
    public bool ObservedStateKnown => ProviderState is OptionalFeatureProviderState.Enabled
        or OptionalFeatureProviderState.Disabled or OptionalFeatureProviderState.Absent;
    public bool ServicingPendingStateKnown => false;
    public bool RestartRequirementKnown => false;
    public bool RecoveryQualified => false;
    public bool MutationAuthorized => false;
    public bool Atomic => false;
}
