/*
 * Per-tweak entry of a transaction report's Tweaks list, keeping apply, verification and rollback
 * outcomes apart; Backup is its only optional member.
 */
using System.Diagnostics.CodeAnalysis;

namespace Molds.Core.Domain;

public sealed record TweakExecutionResult
{
    public required string TweakId { get; init; }
    public required Applicability Applicability { get; init; }
    public required StepOutcome ApplyOutcome { get; init; }
    public required StepOutcome VerificationOutcome { get; init; }
    public required StepOutcome RollbackOutcome { get; init; }
    public BackupReference? Backup { get; init; }
    public required string Message { get; init; }
}
