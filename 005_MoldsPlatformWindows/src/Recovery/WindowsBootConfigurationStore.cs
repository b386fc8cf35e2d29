/*
 * Describes a BCD boolean element as read for one entry, whether set directly or inherited, plus a
 * BCD transport exception.
 */
using System.Runtime.Versioning;
using Molds.Core.Power;

namespace Molds.Platform.Windows.Recovery;

internal sealed record BcdBooleanElementObservation(
    Guid EntryId,
    bool OwnPresent,
    bool? OwnValue,
    Guid? InheritedSource,
    bool? InheritedValue)
{
    /// <summary>
    /// An own entry takes precedence, even when its value is null.
    /// </summary>
    public bool? EffectiveValue => OwnPresent ? OwnValue : InheritedValue;
}

internal sealed class BcdTransportException : InvalidOperationException
{
    public BcdTransportException(string message, Exception? inner = null) : base(message, inner) { }
}
