/*
 * Holds one leaf query's outcome with its start and end timestamps.
 */
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Security;

/// <summary>
/// Deserialization fails on unknown members or any absent property, even a nullable one.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record WindowsTrustDestinationQuery(
    [property: JsonRequired] uint? Attributes,
    [property: JsonRequired] int? Win32Error,
    [property: JsonRequired] string ExceptionType,
    [property: JsonRequired] long StartedTimestamp,
    [property: JsonRequired] long EndedTimestamp);
