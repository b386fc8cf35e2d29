/*
 * Asks for a read-only schema export for a firmware identity; the result may be null.
 */
using Molds.Core.Bios.Nvram;

namespace Molds.Application.Bios;

public interface IBiosQualifiedSchemaExportSource
{
    Task<byte[]?> ExportReadOnlyAsync(BiosFirmwareIdentity identity, CancellationToken cancellationToken);
}
