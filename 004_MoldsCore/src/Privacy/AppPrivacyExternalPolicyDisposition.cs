namespace Molds.Core.Privacy;

/// <summary>
/// Four-state source-policy vocabulary. Zero policy evidence is only UserControlled when
/// accepted user control is locally verified.
/// </summary>
public enum AppPrivacyExternalPolicyDisposition
{
    /// <summary>
    /// Zero policy evidence leads to UserControlled only after local verification; otherwise the
    /// value is Unsupported.
    /// </summary>
    UserControlled,
    ForceAllow,
    ForceDeny,
    Unsupported,
    /// <summary>No source policy is configured for the value.</summary>
    Unconfigured
}
