/*
 * Records for a captured key tree backing power settings, holding per-node metadata, typed values,
 * child names and raw bytes as Base64 text.
 */
namespace Molds.Platform.Windows.Power;
internal sealed record PowerBackingValue(string Name, uint Type, string BytesBase64);
internal sealed record PowerBackingNode(string RelativePath, string ClassBytesBase64,
    long LastWriteFileTime, uint SecurityInformation, string SecurityBytesBase64,
    IReadOnlyList<PowerBackingValue> Values, IReadOnlyList<string> Children, bool EnumerationCompleted);
