/*
 * Compares a power-plan file against the installed Windows power schemes and builds an audit
 * report. Audit first requires the file audit to succeed with exactly one scheme that has at least
 * one setting. It then lists the installed schemes and compares every source setting against the
 * active scheme and against any scheme whose friendly name matches the source name. Each
 * per-scheme result is passed to the deployment planner. Compare rolls the per-setting results
 * into a scheme status, CompareSetting reads one installed value and resolves its metadata, and
 * CompareValue decides the AC or DC outcome for a single index.
 */
using System;
using System.Linq;
using Molds.Core.Power;

namespace Molds.Platform.Windows.Power;

/// <summary>
/// One row per source setting per compared installed scheme; SourceSubgroupGuid keeps the file's
/// possibly null subgroup, while EffectiveSubgroupGuid holds the subgroup actually read.
/// </summary>
public sealed record PowerPlanSettingComparison(
    Guid? SourceSubgroupGuid,
    Guid EffectiveSubgroupGuid,
    Guid SettingGuid,
    string Name,
    string Alias,
    string Unit,
    uint? SourceAcSettingIndex,
    string SourceAcValueMeaning,
    uint? InstalledAcSettingIndex,
    string InstalledAcValueMeaning,
    string AcComparison,
    uint? SourceDcSettingIndex,
    string SourceDcValueMeaning,
    uint? InstalledDcSettingIndex,
    string InstalledDcValueMeaning,
    string DcComparison);

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class PowerPlanSystemAuditor
{
    public PowerPlanSystemAuditReport Audit(string path)
    {
        var fileAudit = new PowerPlanFileAuditor().Audit(path);
        // Both conditions are needed because the rest of the method treats Schemes[0] as the only
        // source; a failed audit, or a file with zero or several schemes, stops here.
        if (fileAudit.Status != "Succeeded" || fileAudit.Schemes.Count != 1)
        {
            throw new System.IO.InvalidDataException("The power-plan file must pass the immutable file audit with exactly one scheme.");
        }

        var sourceScheme = fileAudit.Schemes[0];
        if (sourceScheme.Settings.Count == 0)
        {
            throw new System.IO.InvalidDataException("The power-plan file does not expose any settings.");
        }

        var reader = new WindowsPowerPlanReader();
        var capabilities = reader.ReadSystemCapabilities();
        var installedSchemes = reader.EnumerateSchemes();
        // Single throws InvalidOperationException unless exactly one installed scheme reports
        // IsActive, so the audit cannot go on without a single active scheme.
        var active = installedSchemes.Single(static scheme => scheme.IsActive);
        var sourceName = sourceScheme.FriendlyName;

        var installedProfiles = installedSchemes.Select(scheme => new InstalledPowerSchemeProfile(
            scheme.SchemeGuid,
            scheme.FriendlyName,
            scheme.IsActive,
            NamesEqual(scheme.FriendlyName, sourceName))).ToArray();

        // The active scheme is kept even when its name differs, and a scheme that is both active
        // and name-matched appears only once; ordering puts the active scheme first and the rest
        // by GUID, so the output order is stable.
        var schemesToCompare = installedSchemes
            .Where(scheme => scheme.IsActive || NamesEqual(scheme.FriendlyName, sourceName))
            .OrderByDescending(static scheme => scheme.IsActive)
            .ThenBy(static scheme => scheme.SchemeGuid)
            .ToArray();

        var comparisons = schemesToCompare
            .Select(scheme => Compare(reader, sourceScheme, scheme, sourceName))
            .ToArray();
        // This Single always finds exactly one match, because the filter above keeps the active
        // scheme and the earlier Single proved there is only one.
        var activeComparison = comparisons.Single(static comparison => comparison.IsActive);
        var deploymentPlan = new PowerPlanDeploymentPlanner().Plan(comparisons.Select(comparison =>
            new PowerPlanDeploymentCandidate(
                comparison.SchemeGuid,
                comparison.IsActive,
                comparison.HasSourceName,
                MapComparison(comparison.Status))).ToArray());
        // Unlike the per-scheme status, this checks every compared scheme, so an unreadable value
        // in an inactive, name-matched scheme also marks the whole report ReviewRequired.
        var hasPartialComparison = comparisons
            .SelectMany(static comparison => comparison.Settings)
            .Any(static setting => setting.AcComparison == "Unavailable" || setting.DcComparison == "Unavailable");

        return new PowerPlanSystemAuditReport
        {
            Status = hasPartialComparison ? "ReviewRequired" : "Succeeded",
            FileName = fileAudit.FileName,
            Sha256 = fileAudit.Sha256,
            SourceSchemeGuid = sourceScheme.SchemeGuid,
            SourceFriendlyName = sourceName,
            InstalledSchemeCount = installedProfiles.Length,
            ActiveSchemeGuid = active.SchemeGuid,
            InstalledSchemes = installedProfiles,
            Comparisons = comparisons,
            DeploymentPlan = deploymentPlan,
            ActiveSchemeHasSourceName = NamesEqual(active.FriendlyName, sourceName),
            ActiveSchemeMatchesAllExplicitSourceValues = activeComparison.Status == "MatchesAllExplicitSourceValues",
            WindowsConfigurationChangesMade = false,
            SystemCapabilities = capabilities
        };
    }

    private static PowerPlanInstalledComparison Compare(
        WindowsPowerPlanReader reader,
        PowerPlanFileSchemeProfile sourceScheme,
        WindowsPowerScheme installedScheme,
        string sourceName)
    {
        var comparisons = sourceScheme.Settings
            .Select(sourceSetting => CompareSetting(reader, installedScheme, sourceSetting))
            .ToArray();

        var hasPartial = comparisons.Any(static setting =>
            setting.AcComparison == "Unavailable" || setting.DcComparison == "Unavailable");
        var hasMismatch = comparisons.Any(static setting =>
            setting.AcComparison == "Mismatch" || setting.DcComparison == "Mismatch");
        // ReviewRequired takes precedence, so a scheme with one Unavailable setting and one
        // Mismatch is ReviewRequired. NotSpecifiedBySource counts as neither, so a scheme whose
        // settings all lack source values reports MatchesAllExplicitSourceValues.
        var status = hasPartial ? "ReviewRequired" : hasMismatch ? "DiffersFromExplicitSourceValues" : "MatchesAllExplicitSourceValues";

        return new PowerPlanInstalledComparison(
            installedScheme.SchemeGuid,
            installedScheme.FriendlyName,
            installedScheme.IsActive,
            NamesEqual(installedScheme.FriendlyName, sourceName),
            status,
            comparisons);
    }

    private static PowerPlanSettingComparison CompareSetting(
        WindowsPowerPlanReader reader,
        WindowsPowerScheme installedScheme,
        PowerPlanFileSettingProfile sourceSetting)
    {
        // A source setting with no subgroup is both read and looked up in the metadata catalog
        // under the reader's NoSubgroupGuid.
        var effectiveSubgroup = sourceSetting.SubgroupGuid ?? WindowsPowerPlanReader.NoSubgroupGuid;
        var value = reader.ReadSetting(installedScheme.SchemeGuid, effectiveSubgroup, sourceSetting.SettingGuid);
        var metadata = PowerPlanSettingMetadataCatalog.Resolve(effectiveSubgroup, sourceSetting.SettingGuid);

        return new PowerPlanSettingComparison(
            sourceSetting.SubgroupGuid,
            effectiveSubgroup,
            sourceSetting.SettingGuid,
            sourceSetting.Name,
            sourceSetting.Alias,
            sourceSetting.Unit,
            sourceSetting.AcSettingIndex,
            sourceSetting.AcValueMeaning,
            value.AcValue,
            metadata.Describe(value.AcValue),
            CompareValue(sourceSetting.AcSettingIndex, value.AcValue, value.AcStatus),
            sourceSetting.DcSettingIndex,
            sourceSetting.DcValueMeaning,
            value.DcValue,
            metadata.Describe(value.DcValue),
            CompareValue(sourceSetting.DcSettingIndex, value.DcValue, value.DcStatus));
    }

    /// <summary>
    /// A missing source index is checked first, so it yields NotSpecifiedBySource even when the
    /// installed read failed. For example, source 5 with installed 5 and status 0 gives Match,
    /// while source 5 with a nonzero status or a null installed value gives Unavailable.
    /// </summary>
    private static string CompareValue(uint? source, uint? installed, uint readStatus)
    {
        if (source is null)
        {
            return "NotSpecifiedBySource";
        }

        if (readStatus != 0 || installed is null)
        {
            return "Unavailable";
        }

        return source == installed ? "Match" : "Mismatch";
    }

    private static bool NamesEqual(string left, string right)
    {
        // Blank or whitespace-only names never match, not even each other; otherwise the
        // comparison ignores surrounding whitespace and case, so " Plan A " equals "plan a".
        return !string.IsNullOrWhiteSpace(left)
            && !string.IsNullOrWhiteSpace(right)
            && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any status other than the two explicit ones, including ReviewRequired, maps to
    /// Unavailable.
    /// </summary>
    private static PowerPlanExplicitComparison MapComparison(string status)
    {
        return status switch
        {
            "MatchesAllExplicitSourceValues" => PowerPlanExplicitComparison.Equivalent,
            "DiffersFromExplicitSourceValues" => PowerPlanExplicitComparison.Different,
            _ => PowerPlanExplicitComparison.Unavailable
        };
    }
}
