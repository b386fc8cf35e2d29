/*
 * Holds one page's raw attribute word, address and pointer width, exposing single-bit flags;
 * LargePage is null unless Valid is set, and ToString omits the address.
 */
using System.Collections.Immutable;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Processes;

internal sealed record SelectedProcessPage(nuint Address, ulong RawFlags, int PointerBits)
{
    public bool Valid => (RawFlags & 0x1UL) != 0;
    public bool? LargePage => Valid ? (RawFlags & 0x800000UL) != 0 : null;
    public bool Shared => (RawFlags & 0x8000UL) != 0;
    public bool Bad => (RawFlags & 0x80000000UL) != 0;
    public override string ToString() => "Selected page attributes (address redacted)";
}
