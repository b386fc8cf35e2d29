namespace Molds.Core.Network;

/// <summary>
/// Normalized keyword selection. DeclaredValue matches an attested exact value such as
/// EEE=0; LowestDeclaredValue selects only a numerically zero value when the declaration
/// proves such a value exists; DeclaredMaximum is mandatory for TCP-only Offload.
/// </summary>
public enum NetworkAdapterKeywordTarget
{
    /// <summary>
    /// LowestDeclaredValue selects only a value equal to zero and never just the smallest nonzero
    /// value.
    /// </summary>
    DeclaredValue,
    LowestDeclaredValue,
    DeclaredMaximum
}
