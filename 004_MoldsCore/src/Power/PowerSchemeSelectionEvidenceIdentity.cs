using System.Text;
using Molds.Core.Execution;

namespace Molds.Core.Power;

/// <summary>
/// The hashes that bind active power-scheme selection evidence: the acquired account and resource
/// context, the selected resource, and a selection state (the active scheme). Each is the
/// uppercase SHA-256 of a domain-tagged canonical string, so a hash of one kind never equals
/// another kind's hash of the same input.
/// </summary>
public static class PowerSchemeSelectionEvidenceIdentity
{
    public static string Context(PowerSchemeSelectionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return BoundResourceMutationEvidence.Hash(new StringBuilder("power-scheme-selection-context-v1\n")
            .Append(Required(context.ExecutionSidSha256)).Append('\n')
            .Append(Required(context.AccountDomainSidSha256)).Append('\n')
            .Append(Required(context.ResourceIdentitySha256))
            .ToString());
    }

    public static string Resource(PowerSchemeSelectionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return BoundResourceMutationEvidence.Hash(
            "power-scheme-selection-resource-v1\n" + Required(context.ResourceIdentitySha256));
    }

    public static string State(Guid activeScheme)
    {
        if (activeScheme == Guid.Empty)
            throw new InvalidDataException("A selected power scheme is required.");
        return BoundResourceMutationEvidence.Hash("power-scheme-selection-state-v1\n" + activeScheme.ToString("D"));
    }

    private static string Required(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new InvalidDataException("The power-scheme selection context is incomplete.")
            : value;
}
