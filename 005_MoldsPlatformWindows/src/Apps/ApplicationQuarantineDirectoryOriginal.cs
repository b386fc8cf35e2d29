/*
 * Holds a captured directory's relative path, its Before and After bindings and its member list;
 * JSON input with unknown properties is rejected.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineDirectoryOriginal
{
    public required string RelativePath { get; init; }
    public required ApplicationDirectoryFileBinding Before { get; init; }
    public required ApplicationDirectoryFileBinding After { get; init; }
    public required IReadOnlyList<ApplicationQuarantineTreeEntry> Members { get; init; }

    /// <summary>
    /// Fixed text keeps the path and members out of string output.
    /// </summary>
    public override string ToString() => "Captured directory original (security not acquired)";
}
