/*
 * Holds one stream's name, size and allocation size; ToString hides the name.
 */
namespace Molds.Platform.Windows.Security;
using System.Runtime.CompilerServices;

internal sealed record WindowsTrustFileStreamEntry(string Name, long Size, long AllocationSize) { public override string ToString() => "Observed file stream metadata (name not displayed)"; }
