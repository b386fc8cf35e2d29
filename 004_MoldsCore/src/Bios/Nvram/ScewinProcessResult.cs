/*
 * Outcome of a transport call; ExitCode may be null and ProcessExited defaults to true.
 */
namespace Molds.Core.Bios.Nvram;

public sealed record ScewinProcessResult(
    bool Success,
    int? ExitCode,
    bool OutcomeUncertain,
    string Message,
    bool ProcessExited = true);
