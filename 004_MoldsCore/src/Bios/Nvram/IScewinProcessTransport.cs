/*
 * Transport contract that exports a setup script and applies a question document; IsQuiescent is
 * true unless an implementer overrides it.
 */
namespace Molds.Core.Bios.Nvram;

public interface IScewinProcessTransport
{
    bool IsQuiescent => true;

    Task<ScewinExport> ExportScriptAsync(CancellationToken cancellationToken);
    Task<ScewinProcessResult> ApplyQuestionScriptAsync(
        byte[] document,
        string contextIdentity,
        string toolSha256,
        CancellationToken cancellationToken);
}
