/*
 * Pairs a directory's relative path with its security evidence; JSON input with unknown properties
 * is rejected, and ToString hides the path.
 */
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineDirectoryProtection
{
    public required string RelativePath { get; init; }
    public required ApplicationQuarantineSecurityEvidence Security { get; init; }

    public override string ToString() => "Acquired directory security subset (SACL not acquired)";
}
