/*
 * Joins the tweak, mutation-target and mutation-evidence contracts for the QoS stored-mappings
 * tweak, and adds its request and its declared registry view.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface IQosNetworkControlStoredMappingsParticipant :
    ITweak,
    IMutationTargetSource,
    IResourceMutationEvidenceParticipant
{
    QosNetworkControlStoredMappingsRequest Request { get; }

    LocalMachineRegistryView DeclaredView { get; }
}
