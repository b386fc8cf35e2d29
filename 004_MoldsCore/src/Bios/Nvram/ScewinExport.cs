/*
 * Export record carrying a Base64 script and firmware context; Parse decodes it, bounds its size
 * and passes the bytes to the parser.
 */
namespace Molds.Core.Bios.Nvram;

public sealed record ScewinExport(
    string ContextIdentity,
    BiosFirmwareIdentity Firmware,
    string ToolSha256,
    NvramProcessorVendor ProcessorVendor,
    string DocumentBase64,
    NvramVariableSnapshot[] NativeVariables,
    bool ImportAvailable = false)
{
    public AmiHiiScript Parse()
    {
        byte[] bytes = Convert.FromBase64String(DocumentBase64);
        // Empty or oversized payloads throw before any parsing happens.
        if (bytes.Length is < 1 or > BiosSchemaReferences.MaximumScriptBytes)
            throw new InvalidDataException("Export exceeds its bound.");
        return AmiHiiScriptParser.Parse(bytes);
    }
}
