namespace Molds.Core.Tools;

public enum UsefulProgramStage
{
    /// <summary>
    /// Stages run in order; Extracting is skipped when the bytes are a plain executable.
    /// </summary>
    Resolving,
    Downloading,
    Verifying,
    Extracting,
    Launching,

    /// <summary>
    /// A progress report inside Downloading that carries the bytes received so far and, when
    /// known, the total.
    /// </summary>
    DownloadProgress
}
