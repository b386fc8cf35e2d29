/*
 * A resource mutation journal in which both appending and reading take the head reference the
 * caller expects, tying each call to the journal state the caller last saw. Appending returns a
 * receipt, and reading returns a history snapshot.
 */
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface IResourceMutationJournal
{
    ValueTask<ResourceMutationReceipt> AppendResourceAsync(
        ResourceMutationRequest request,
        ResourceMutationReference expectedHead,
        CancellationToken cancellationToken);

    ValueTask<ResourceMutationJournalSnapshot> ReadResourceHistoryAsync(
        ResourceMutationReference expectedHead,
        CancellationToken cancellationToken);
}
