/*
 * Reports a failed read of a process sequence number; it keeps the native NTSTATUS code and shows
 * it as eight hexadecimal digits in the message.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Gaming;

internal sealed class GameProcessSequenceQueryException : InvalidOperationException
{
    internal GameProcessSequenceQueryException(int nativeStatus)
        : base($"The process sequence number could not be read (NTSTATUS 0x{nativeStatus:X8}).")
        => NativeStatus = nativeStatus;

    internal int NativeStatus { get; }
}
