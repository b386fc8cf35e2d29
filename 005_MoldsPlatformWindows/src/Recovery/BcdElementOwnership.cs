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
