using Molds.Core.Domain;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Identifies one canonical NVIDIA registry value Molds may affect.
/// </summary>
internal sealed record NvidiaCanonicalRegistryStateDefinition(
    string StateId,
    string ValueName,
    int DesiredDword);

/// <summary>
/// Process-neutral outcome for a canonical NVIDIA registry read or mutation.
/// </summary>
internal sealed record NvidiaCanonicalRegistryOperationResult(
    bool Success,
    bool IsDesired,
    string Message,
    bool BlockedBeforeMutation = false)
{
    /// <summary>
    /// Converts the process-neutral result to the Molds result envelope.
    /// </summary>
    /// <returns>The matching successful or failed Molds operation result.</returns>
    public OperationResult ToOperationResult()
        => Success
            ? OperationResult.Ok(Message)
            : BlockedBeforeMutation
                ? OperationResult.Blocked(Message)
                : OperationResult.Fail(Message);
}
