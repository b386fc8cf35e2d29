using System.Text.Json.Serialization;
using Molds.Platform.Windows.Power;

namespace Molds.Platform.Windows.Recipes;

/// <summary>Acquired pre-change power material without weak placement or account capabilities.</summary>
internal sealed record MoldsPowerPlanPublicBackup(
    Guid TransactionId,
    Guid PreviousActiveGuid,
    Guid CreatedGuid,
    string RequestedDefinitionSha256,
    PowerSchemeContentObservation SourcePublicContent,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? RecipeTargets = null);
