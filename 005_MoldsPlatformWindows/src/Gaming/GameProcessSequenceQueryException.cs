using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Carries the native status code of a failed process sequence query alongside the exception.
/// </summary>
internal sealed class GameProcessSequenceQueryException : InvalidOperationException
{
    internal int NativeStatus { get; }
}
