/*
 * Carries one readiness check's display text, state and blocking flag, and its Validate method
 * rejects blank text and an inconsistent blocking flag.
 */
namespace Molds.Contracts.Presentation;

/// <summary>
/// Application-owned, sanitized presentation of one GPU Lab readiness check.
/// </summary>
public sealed record GpuLabReadinessCheckContract
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required string Summary { get; init; }

    public required string Action { get; init; }

    public required GpuLabCheckState State { get; init; }

    public bool IsBlocking { get; init; }

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(Summary);
        ArgumentException.ThrowIfNullOrWhiteSpace(Action);

        // A check may be non-blocking in any state. Setting IsBlocking on a state other than
        // Blocked throws, so every blocker reads as Blocked.
        if (IsBlocking && State is not GpuLabCheckState.Blocked)
        {
            throw new ArgumentException("Only a blocked GPU Lab check can be a workflow blocker.");
        }
    }
}
