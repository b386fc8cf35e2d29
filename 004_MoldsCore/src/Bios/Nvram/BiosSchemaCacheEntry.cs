using System.Text.Json.Serialization;

namespace Molds.Core.Bios.Nvram;

/// <summary>The discovered exact-firmware hidden form, canonicalized enough to be useful and no more.</summary>
public sealed record BiosSchemaCacheEntry(
    int SchemaVersion,
    BiosFirmwareIdentity Identity,
    string BundledSourceSha256,
    BiosSchemaQuestionReference[] Questions,
    string Provenance,
    DateTimeOffset AcquiredUtc,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? QuestionSource = null);
