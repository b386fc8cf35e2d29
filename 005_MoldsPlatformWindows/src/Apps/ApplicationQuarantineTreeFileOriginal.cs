/*
 * Ties a tree file's relative path to its captured original; unknown JSON properties are rejected,
 * and ToString omits the path.
 */
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineTreeFileOriginal
{
    public required string RelativePath { get; init; }
    public required ApplicationQuarantineFileOriginal Original { get; init; }

    public override string ToString() => "Captured tree file (coverage explicit)";
}
