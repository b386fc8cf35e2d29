using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Molds.Core.Power;

namespace Molds.Platform.Windows.Recovery;

/// <summary>
/// elementType is a raw uint. The Boolean port below drops the kind and value wrapper for bool
/// elements.
/// </summary>
internal interface IBcdBootElementPort
{
    Guid ResolveCurrentEntry();
    BcdElementObservation Read(Guid entry, uint elementType, BcdElementKind kind);
    void Write(Guid entry, uint elementType, BcdElementValue value);
    void Delete(Guid entry, uint elementType);
}

internal interface IBcdBooleanElementPort
{
    Guid ResolveCurrentEntry();
    BcdBooleanElementObservation Read(Guid entry, uint elementType);
    void Write(Guid entry, uint elementType, bool value);
    void Delete(Guid entry, uint elementType);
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
