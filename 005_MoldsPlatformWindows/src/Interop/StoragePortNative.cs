/*
 * Delegates for reading INF files: open a file, count and fetch a section's lines, read string or
 * integer fields, and query a package location by published name. Each delegate also reports a
 * nativeError through an out parameter, next to its return value. StoragePortInfContext uses
 * sequential layout, so its fields keep their declared order when passed by value to native code.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct StoragePortInfContext
{
    internal nint Inf;
    internal nint CurrentInf;
    internal uint Section;
    internal uint Line;
}

/// <summary>
/// Reads one raw service row by index, under a token. The session is disposable, so whatever it
/// holds is released on Dispose.
/// </summary>
internal interface IStoragePortServiceReadSession : IDisposable
{
    StoragePortServiceRawRow Read(uint index, CancellationToken token);
}

internal delegate nint StoragePortInfOpen(
    string path,
    string? infClass,
    uint style,
    out uint errorLine,
    out int nativeError);

internal delegate int StoragePortInfLineCount(
    nint handle,
    string section,
    out int nativeError);

internal delegate bool StoragePortInfLineByIndex(
    nint handle,
    string section,
    uint index,
    out StoragePortInfContext context,
    out int nativeError);

internal delegate uint StoragePortInfFieldCount(
    StoragePortInfContext context,
    out int nativeError);

/// <summary>
/// The caller supplies a char buffer with its capacity in characters. requiredCharacters reports
/// the count the field needs, so an undersized buffer can be replaced with one of that size.
/// </summary>
internal delegate bool StoragePortInfStringField(
    StoragePortInfContext context,
    uint index,
    char[] buffer,
    uint capacity,
    out uint requiredCharacters,
    out int nativeError);

internal delegate bool StoragePortInfIntegerField(
    StoragePortInfContext context,
    uint index,
    out int value,
    out int nativeError);

/// <summary>
/// Follows the same buffer, capacity and requiredCharacters pattern as the string-field delegate.
/// </summary>
internal delegate bool StoragePortInfPackageLocationQuery(
    string publishedName,
    char[] buffer,
    uint capacity,
    out uint requiredCharacters,
    out int nativeError);
