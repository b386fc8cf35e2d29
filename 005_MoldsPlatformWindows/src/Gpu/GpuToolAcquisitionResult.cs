/*
 * Holds the outcome of fetching a GPU tool: its identity, saved path, computed hash and display
 * labels. IsLaunchable needs a hash match and checks on every read that the file still exists.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Molds.Platform.Windows.Gpu;

public sealed record GpuToolAcquisitionResult
{
    public required string ToolId { get; init; }
    public required string Version { get; init; }
    public required string FilePath { get; init; }
    public required string ActualSha256 { get; init; }
    public required bool HashMatches { get; init; }
    public required bool LatestReleaseChecked { get; init; }
    public required string SignatureLabel { get; init; }
    public required string StatusLabel { get; init; }
    public bool IsLaunchable => HashMatches && File.Exists(FilePath);
}
