/*
 * Takes a schema export from a SCEWIN transport and returns it as bytes, but only when the
 * export's firmware matches the identity asked for.
 */
using Molds.Core.Bios.Nvram;

namespace Molds.Application.Bios;

/// <summary>Adapter from a SCEWIN script export into the qualified schema export source.</summary>
public sealed class BiosScewinSchemaExportSource : IBiosQualifiedSchemaExportSource
{
    private readonly IScewinProcessTransport _transport;
    public BiosScewinSchemaExportSource(IScewinProcessTransport transport) => _transport = transport;

    public async Task<byte[]?> ExportReadOnlyAsync(BiosFirmwareIdentity identity, CancellationToken token)
    {
        var export = await _transport.ExportScriptAsync(token).ConfigureAwait(false);
        // A missing export gives null rather than an exception.
        if (export == null)
            return null;
        // Both identities are normalized before comparing, so only a real mismatch throws.
        // Malformed Base64 in the document makes the decode throw.
        if (BiosFirmwareFingerprint.Normalize(export.Firmware) != BiosFirmwareFingerprint.Normalize(identity))
            throw new InvalidDataException("OEM export firmware identity changed.");
        return Convert.FromBase64String(export.DocumentBase64);
    }
}
