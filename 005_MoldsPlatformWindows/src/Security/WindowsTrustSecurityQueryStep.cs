/*
 * Records one security query attempt against a buffer of the given capacity; JSON reading rejects
 * unknown members and needs every property present, even one whose value is null.
 */
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Security;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record WindowsTrustSecurityQueryStep(
    [property: JsonRequired] uint Capacity,
    [property: JsonRequired] uint? RequiredBytes,
    [property: JsonRequired] int? NativeResult,
    [property: JsonRequired] int? Win32Error,
    [property: JsonRequired] string? ExceptionType,
    [property: JsonRequired] bool BufferIntact,
    [property: JsonRequired] long StartedTimestamp,
    [property: JsonRequired] long EndedTimestamp);
