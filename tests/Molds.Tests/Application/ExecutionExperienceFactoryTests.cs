using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using Molds.Core.Domain;

namespace Molds.Tests.Application;

public sealed class ExecutionExperienceFactoryTests
{
    /// <summary>
    /// Only RollbackIncomplete leaves Windows changes in place. FailedAndRolledBack was restored,
    /// and FailedBeforeMutation changed nothing and is shown as Blocked.
    /// </summary>
    [Theory]
    [InlineData(TransactionStatus.Succeeded, ExecutionExperienceState.Succeeded, false)]
    [InlineData(TransactionStatus.FailedAndRolledBack, ExecutionExperienceState.FailedAndRestored, false)]
    [InlineData(TransactionStatus.RollbackIncomplete, ExecutionExperienceState.RecoveryRequired, true)]
    [InlineData(TransactionStatus.FailedBeforeMutation, ExecutionExperienceState.Blocked, false)]
    public void Transaction_outcome_becomes_a_valid_experience(
        TransactionStatus status, ExecutionExperienceState expected, bool changesMade)
    {
        var report = new TransactionReport
        {
            TransactionId = Guid.NewGuid(),
            Status = status,
            StartedAtUtc = DateTimeOffset.UtcNow,
            FinishedAtUtc = DateTimeOffset.UtcNow,
            RestartRequired = false,
            Summary = "Outcome.",
        };

        var contract = new ExecutionExperienceFactory().CreateGeneralSafeActionOutcome(Guid.NewGuid(), "Action", report);

        Assert.Equal(expected, contract.State);
        Assert.Equal(changesMade, contract.WindowsConfigurationChangesMade);
    }
}
