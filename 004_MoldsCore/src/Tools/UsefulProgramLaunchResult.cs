namespace Molds.Core.Tools;

/// <summary>
/// The durable outcome of one managed launch.
/// </summary>
public sealed record UsefulProgramLaunchResult(
    string Id,
    UsefulProgramOutcome Outcome,
    bool Downloaded,
    string Version,
    string ExecutablePath,
    string Message)
{
    /// <summary>
    /// True whenever the tool started, whether or not it was downloaded this time.
    /// </summary>
    public bool Launched => Outcome == UsefulProgramOutcome.Launched;
}
