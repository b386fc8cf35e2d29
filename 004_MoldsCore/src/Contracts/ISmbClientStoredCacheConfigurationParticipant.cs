/*
 * The same participant shape as the QoS contract, for the SMB stored-cache tweak, with its own
 * request and declared view.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface ISmbClientStoredCacheConfigurationParticipant :
    ITweak,
    IMutationTargetSource,
    IResourceMutationEvidenceParticipant
{
    SmbClientStoredCacheRequest Request { get; }

    LocalMachineRegistryView DeclaredView { get; }
}
