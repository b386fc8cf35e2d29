/*
 * Stores one directory member's relative path and file attributes; unknown JSON properties are
 * rejected, and ToString never shows the name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineTreeEntry
{
    public required string RelativePath { get; init; }
    public required FileAttributes Attributes { get; init; }

    public override string ToString() => "Captured directory member (name not displayed)";
}
