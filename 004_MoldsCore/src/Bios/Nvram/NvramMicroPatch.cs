namespace Molds.Core.Bios.Nvram;

/// <summary>
/// A generated MMTool micro patch. Its source is still always the extracted base; MMTool remains the
/// final validator and serializer.
/// </summary>
public sealed record NvramMicroPatch(
    string FileName,
    string Text,
    IReadOnlyList<string> TweakIds,
    int BlockCount);
