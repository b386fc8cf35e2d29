using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

/// <summary>Snapshot of one quarantined item and its original location.</summary>
internal sealed record ApplicationQuarantineSnapshot
{
	/// <summary>The original path of the item.</summary>
	public required string OriginalPath { get; init; }

	/// <summary>The path the item was moved to while quarantined.</summary>
	public required string QuarantinePath { get; init; }

	/// <summary>True when the item is a directory tree.</summary>
	public required bool IsDirectory { get; init; }

	/// <summary>Details of the original file; absent for trees.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public ApplicationQuarantineFileOriginal? FileOriginal { get; init; }

	/// <summary>Details of the original tree; absent for files.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public ApplicationQuarantineTreeOriginal? TreeOriginal { get; init; }
}
