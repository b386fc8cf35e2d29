using System.Text.Json.Serialization;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>A directory's INI file context with its file information and optional security read.</summary>
internal sealed record ApplicationDirectoryObservation(
    ApplicationIniFileContext Context,
    WindowsTrustFileInformationRead Information)
{
    /// <summary>
    /// Security is left out of the JSON when null, so observations without a security read
    /// serialize without the property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WindowsTrustFileSecurityRead? Security { get; init; }
}
