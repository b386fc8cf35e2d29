/*
 * Holds the result of one capture reading the preferred-power setting for selected games, with its
 * timing, status and any failure code.
 */
using Molds.Core.Gpu;

namespace Molds.Application.Gpu;

public sealed record NvidiaSelectedGamePowerObservation(
    Guid CaptureId,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    NvidiaSelectedGamePowerReadStatus Status,
    NvidiaDwordSettingProvenance PreferredPower,
    int? ApplicationCount,
    string FailureCode)
{
    public const uint PreferredPowerSettingId = 0x1057eb71u;
    public const int MaximumProfileApplications = 256;
}
