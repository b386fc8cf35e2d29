/*
 * Final result of launching a useful program, with failures split by the stage that failed.
 */
namespace Molds.Core.Tools;

public enum UsefulProgramOutcome
{
    Launched,
    Cancelled,
    VerificationFailed,
    DownloadFailed,
    Failed
}
