namespace Molds.Core.Gpu;

/// <summary>
/// Host-facing writer gate decision. Preserve refusal semantics are represented by
/// BlockForRecovery until user-visible manual-conflict actions exist.
/// </summary>
public enum NvidiaProfileMutationAuthorityDecision
{
    /// <summary>
    /// Anything other than Proceed blocks profile writes.
    /// </summary>
    Proceed,
    BlockForRecovery
}
