/*
 * Declares an asynchronous export of a support receipt to a destination path.
 */
using Molds.Contracts.Presentation;

namespace Molds.Application.Presentation;

public interface ISupportReceiptExporter
{
    ValueTask SaveAsync(string destinationPath, SupportReceiptContract receipt, CancellationToken cancellationToken);
}
