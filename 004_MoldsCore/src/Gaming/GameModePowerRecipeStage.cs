namespace Molds.Core.Gaming;

/// <summary>
/// Recipe-level progress proving whether the write window was entered.
/// </summary>
public enum GameModePowerRecipeStage
{
    /// <summary>
    /// Declared in execution order: creation, then edits, then selection of the plan.
    /// </summary>
    Creation,
    Edits,
    Selection
}
