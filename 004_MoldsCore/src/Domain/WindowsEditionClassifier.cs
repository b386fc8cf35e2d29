/*
 * Maps an edition id to a coarse class through case-insensitive prefix tests and turns a class
 * into a display label; blank or unmatched ids become Unknown.
 */
namespace Molds.Core.Domain;

/// <summary>Classifies Windows edition IDs as Home, Pro or Enterprise/Education.</summary>
public static class WindowsEditionClassifier
{
    public static WindowsEditionClass Classify(string? editionId)
    {
        if (string.IsNullOrWhiteSpace(editionId))
            return WindowsEditionClass.Unknown;
        // The Core prefix is tested first, so ids such as CoreSingleLanguage map to Home.
        if (editionId.StartsWith("Core", StringComparison.OrdinalIgnoreCase))
            return WindowsEditionClass.Home;
        // Any id beginning with these prefixes, such as EnterpriseS, lands here, and ServerRdsh is
        // grouped with Enterprise/Education.
        if (editionId.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)
            || editionId.StartsWith("Education", StringComparison.OrdinalIgnoreCase)
            || editionId.StartsWith("IoTEnterprise", StringComparison.OrdinalIgnoreCase)
            || editionId.StartsWith("ServerRdsh", StringComparison.OrdinalIgnoreCase))
            return WindowsEditionClass.EnterpriseOrEducation;
        if (editionId.StartsWith("Professional", StringComparison.OrdinalIgnoreCase)
            || editionId.StartsWith("ProfessionalWorkstation", StringComparison.OrdinalIgnoreCase)
            || editionId.StartsWith("ProfessionalEducation", StringComparison.OrdinalIgnoreCase))
            return WindowsEditionClass.Pro;
        return WindowsEditionClass.Unknown;
    }

    /// <summary>
    /// Unknown and any other value fall back to a generic phrase that still reads well inside a
    /// sentence.
    /// </summary>
    public static string Label(WindowsEditionClass edition) => edition switch
    {
        WindowsEditionClass.Home => "Windows Home",
        WindowsEditionClass.Pro => "Windows Pro",
        WindowsEditionClass.EnterpriseOrEducation => "Windows Enterprise/Education",
        _ => "this Windows edition"
    };
}
