/*
 * Records what was read from a PE header prefix; each nullable field stays null when that value
 * was not read, and ValidationError marks a failed layout.
 */
namespace Molds.Platform.Windows.Security;

internal sealed record WindowsTrustPeHeaderRead(
    int ObservedPrefixBytes,
    uint? PeOffset,
    ushort? Machine,
    ushort? NumberOfSections,
    ushort? OptionalHeaderBytes,
    ushort? Characteristics,
    ushort? OptionalMagic,
    uint? NumberOfRvaAndSizes,
    string Format,
    long? SectionTableOffset,
    string? ValidationError)
{
    internal bool HeaderLayoutObserved => ValidationError is null;

    /// <summary>
    /// Bit 0x2000 is the PE file-header DLL characteristic; yields null when Characteristics was
    /// not read.
    /// </summary>
    internal bool? DllFlagObserved => Characteristics is { } value ? (value & 0x2000) != 0 : null;
}
