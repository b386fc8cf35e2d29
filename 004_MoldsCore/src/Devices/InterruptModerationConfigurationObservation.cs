/*
 * Immutable record of one observed interrupt moderation setting: hashes, registry keyword, raw and
 * logical values, allowed values and timing.
 */
namespace Molds.Core.Devices;

public sealed record InterruptModerationConfigurationObservation(
    string ContextSha256,
    string AdapterSha256,
    string DriverSha256,
    string PropertySha256,
    string SchemaSha256,
    string RegistryKeyword,
    uint NativeKind,
    string RawBase64,
    string LogicalValue,
    IReadOnlyList<string> ValidValues,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset FinishedAtUtc);
