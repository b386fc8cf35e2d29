/*
 * Category of an issue found during a Game Mode compatibility check.
 */
namespace Molds.Core.Gaming;

public enum GameModeCompatibilityIssueKind
{
    Information,
    Retryable,
    TelemetryUnavailable,
    TelemetryIntegrity,
    ProcessTopology,
    Identity,
    Platform
}
