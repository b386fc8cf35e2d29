namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Cumulative application optimization levels: a target declared at one level also applies at
/// every higher level, so the numeric order is the escalation. Backups store the number, and the
/// restore summaries read 1 to 3 as Balanced, Aggressive and Maximum.
/// </summary>
public enum ApplicationOptimizationLevel
{
    Balanced = 1,
    Aggressive = 2,
    Maximum = 3,
}
