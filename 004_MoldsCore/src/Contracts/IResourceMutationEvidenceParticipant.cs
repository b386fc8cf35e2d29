/*
 * Lets a participant report, through one flag, whether it supports resource mutation evidence.
 */
namespace Molds.Core.Contracts;

public interface IResourceMutationEvidenceParticipant
{
    bool SupportsResourceMutationEvidence { get; }
}
