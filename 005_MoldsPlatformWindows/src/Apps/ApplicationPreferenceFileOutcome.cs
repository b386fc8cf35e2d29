namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Outcome of one preference-file update. NotEntered (0) is the default, so a result that stopped
/// before any comparison reports that no write was entered.
/// </summary>
internal enum ApplicationPreferenceFileOutcome
{
    NotEntered = 0,
    OriginalMismatch = 1,
    AlreadyOriginal = 2,
    IncompleteAfterEntry = 3,
    WrittenAndObserved = 4,
}
