using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// A checkpoint publication failed after a planned power setter had started.
/// Operation and evidence-readback failures stay separate from the publication
/// failure instead of being rewritten as proof that no journal commit occurred.
/// </summary>
internal sealed class PowerTransitionCheckpointException : IOException
{
    internal GameModePowerTransitionEvidence Evidence { get; }
    internal bool SetterInvoked { get; }
    internal Exception PublicationFailure { get; }
    internal Exception? OperationFailure { get; }
    internal Exception? ObservationFailure { get; }
    internal bool RecoveryVerified { get; private set; }
    internal Exception? RecoveryPublicationFailure { get; private set; }

    /// <summary>
    /// Publication failure is required; operation and readback failures are optional and kept as
    /// separate properties.
    /// </summary>
    internal PowerTransitionCheckpointException(
        GameModePowerTransitionEvidence evidence, bool setterInvoked,
        Exception publication, Exception? operation = null,
        Exception? observation = null)
        : base("Power transition checkpoint was not acknowledged;operation and readback facts remain separate.", new AggregateException(new Exception?[] { publication, operation, observation }
                .OfType<Exception>()))
    {
        Evidence = evidence;
        SetterInvoked = setterInvoked;
        PublicationFailure = publication;
        OperationFailure = operation;
        ObservationFailure = observation;
    }

    /// <summary>
    /// Recovery can be verified even when republishing fails; that second failure is recorded
    /// beside the flag rather than replacing the original failures.
    /// </summary>
    internal void MarkRecoveryVerified(Exception? recoveryPublicationFailure = null)
    {
        RecoveryVerified = true;
        RecoveryPublicationFailure = recoveryPublicationFailure;
    }
}
