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
    /// The element's own setting takes precedence over the inherited value even when the own value
    /// is null.
    /// </summary>
    public bool? EffectiveValue => OwnPresent ? OwnValue : InheritedValue;
}

/// <summary>
/// One typed element of a boot entry: the entry's own value when it has one, and otherwise the
/// value it inherits and the object it inherits it from.
/// </summary>
internal sealed record BcdElementObservation(
    Guid EntryId,
    bool OwnPresent,
    BcdElementValue? Own,
    Guid? InheritedSource,
    BcdElementValue? Inherited)
{
    /// <summary>The entry's own setting takes precedence over the inherited value.</summary>
    public BcdElementValue? Effective => OwnPresent ? Own : Inherited;
}

internal sealed class BcdTransportException : InvalidOperationException
{
    public BcdTransportException(string message, Exception? inner = null) : base(message, inner) { }
}
