/*
 * Default caps on entries, directories and depth for directory previews.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record ApplicationDirectoryPreviewLimits(
    int MaxEntries = 4096,
    int MaxDirectories = 128,
    int MaxDepth = 4);
