using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// One observation of the application INI file, its file information and its raw bytes.
/// </summary>
internal sealed record ApplicationIniFileObservation(
    ApplicationIniFileContext Context,
    WindowsTrustFileInformationRead Information,
    byte[] Bytes);
