namespace Molds.Core.Tools;

/// <summary>
/// One unit of progress while a Useful Program moves through its stages.
/// </summary>
public readonly record struct UsefulProgramProgress(
    UsefulProgramStage Stage,
    long Received = 0,
    long? Total = null)
{

    /// <summary>
    /// A percentage when one is meaningful, and null otherwise. A total of zero or a missing
    /// total means the size is unknown, so the caller must show indeterminate motion rather
    /// than a bar that sits at zero.
    /// </summary>
    public int? Percent => UsefulProgramRules.Percent(Received, Total);
}
