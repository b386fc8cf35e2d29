/*
 * Immutable records describe a power plan: each setting with its AC and DC values, a plan document
 * holding those settings with counts, the previously active and newly created plan GUIDs, and the
 * source and destination GUIDs used when creating a plan.
 */
using System.Text.Json;
using Molds.Core.Power;

namespace Molds.Platform.Windows.Recipes;

internal sealed record MoldsPowerPlanSetting(
    string subgroup_guid,
    string subgroup_name,
    string setting_guid,
    string setting_name,
    string alias,
    uint ac,
    uint dc);

/// <summary>
/// The two counts are stored beside the settings list, and nothing in this record checks that they
/// agree with it.
/// </summary>
internal sealed record MoldsPowerPlanDocument(
    string molds_version,
    string plan_guid,
    string friendly_name,
    string description,
    int settings_count,
    int subgroup_count,
    IReadOnlyList<MoldsPowerPlanSetting> settings);

/// <summary>
/// Both GUIDs are kept as strings, unlike the Guid values in the creation context.
/// </summary>
internal sealed record MoldsPowerPlanBackup(
    string PreviousActiveGuid,
    string CreatedGuid);

internal sealed record MoldsPowerPlanCreationContext(
    Guid SourceGuid,
    Guid DestinationGuid,
    PowerSchemeSelectionContext Selection,
    string SchemeNamespaceIdentitySha256,
    string SourceIdentitySha256);
