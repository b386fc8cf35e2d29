namespace Molds.Desktop.ViewModels;

/// <summary>
/// CompletionUnknown differs from NotEntered: the operation may have had an effect that was never
/// observed.
/// </summary>
internal enum StoredRegistryWorkflowEntryState
{
    /// <summary>The operation was not entered; no outcome observed.</summary>
    NotEntered,
    
    /// <summary>Definitive outcome: operation ran and produced an outcome.</summary>
    OutcomeAcquired,
    
    /// <summary>Unknown: entered but the outcome could not be acquired.</summary>
    CompletionUnknown
}
