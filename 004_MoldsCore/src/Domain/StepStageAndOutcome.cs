/*
 * Stage and outcome enums for execution steps; Policy is the first stage, and Pending is the zero,
 * default outcome.
 */
using System.Security.Cryptography;

namespace Molds.Core.Domain;

public enum StepStage
{
    Policy = 0,
    Detection = 1,
    Backup = 2,
    Apply = 3,
    Verification = 4,
    Rollback = 5,
    Commit = 6,
}

public enum StepOutcome
{
    Pending = 0,
    Succeeded = 1,
    Skipped = 2,
    Failed = 3,
    Blocked = 4,
}
