/*
 * Carries address-level facts about one module: base address, image size, entry point and pointer
 * width. ToString returns fixed text, so logging or interpolating the record does not print the
 * addresses that a record's default ToString would list.
 */
using System;

namespace Molds.Platform.Windows.Processes;

internal sealed record SelectedModuleMetadata
{
    public SelectedModuleMetadata(nuint BaseAddress, uint ImageBytes, nuint EntryPoint, int PointerBits)
    {
        this.BaseAddress = BaseAddress;
        this.ImageBytes = ImageBytes;
        this.EntryPoint = EntryPoint;
        this.PointerBits = PointerBits;
    }
    public nuint BaseAddress { get; init; }
    public uint ImageBytes { get; init; }
    public nuint EntryPoint { get; init; }
    public int PointerBits { get; init; }
    public override string ToString() => "Selected module metadata (addresses redacted)";

    /// <summary>
    /// Order matches the constructor.
    /// </summary>
    public void Deconstruct(out nuint BaseAddress, out uint ImageBytes, out nuint EntryPoint, out int PointerBits)
    {
        BaseAddress = this.BaseAddress;
        ImageBytes = this.ImageBytes;
        EntryPoint = this.EntryPoint;
        PointerBits = this.PointerBits;
    }
}
