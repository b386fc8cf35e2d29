/*
 * Immutable result records for a gaming-experience audit and for a read of the IPv6
 * DisabledComponents registry value. The IPv6 report pairs a first and last diagnosis with their
 * context hashes and stability flags, and adds fixed descriptive properties.
 */
using Molds.Core.Domain;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record GamingExperienceAuditReport
{
    public required string Status { get; init; }
    /// <summary>
    /// Items and BenchmarkGatedObservations default to empty lists when an initializer omits them,
    /// unlike the required Status and WindowsConfigurationChangesMade.
    /// </summary>
    public IReadOnlyList<GamingExperienceAuditItem> Items { get; init; } = [];
    public IReadOnlyList<GamingBenchmarkObservation> BenchmarkGatedObservations { get; init; } = [];
    public required bool WindowsConfigurationChangesMade { get; init; }
}

public sealed record Ipv6ComponentBitmapConfiguredDiagnosis(
    string State,
    bool KeyAcquired,
    bool? ValuePresent,
    string ValueKind,
    uint? RequestedScalar,
    IReadOnlyList<string> RequestedFlags);

/// <summary>
/// First and Last are taken between StartedAtUtc and CompletedAtUtc; the hash, stability and error
/// fields are nullable, so a report can be built without them.
/// </summary>
public sealed record Ipv6ComponentBitmapAuditReport(
    string ProbeStatus,
    Ipv6ComponentBitmapConfiguredDiagnosis First,
    Ipv6ComponentBitmapConfiguredDiagnosis Last,
    string? FirstContextSha256,
    string? LastContextSha256,
    bool? ContextStable,
    bool? ValueStable,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string? FailureCode,
    string? ErrorType,
    int? ErrorHResult,
    int? NativeErrorCode)
{
    public LocalMachineRegistryPreferenceContext? FirstContext { get; init; }
    public LocalMachineRegistryPreferenceContext? LastContext { get; init; }
    /// <summary>
    /// These computed properties return constants, so every instance reports the same key, value
    /// name, 64-bit view and all-false qualification flags whatever the constructor arguments.
    /// </summary>
    public int SchemaVersion => 1;
    public string Hive => "HKLM";
    public string LogicalKey => @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters";
    public string ValueName => "DisabledComponents";
    public string ContextFingerprintEncoding => "LOCAL_MACHINE_CONTEXT_JSON_UTF8_SHA256_V1";
    public string Source => "ConfiguredRegistryValueOnly";
    public string RegistryView => "Registry64";
    public bool NativeQualified => false;
    public bool EffectiveStateKnown => false;
    public bool BackupQualified => false;
    public bool MutationAuthorized => false;
    public bool AtomicSnapshot => false;
    public bool PhysicalIdentityVerified => false;
}
