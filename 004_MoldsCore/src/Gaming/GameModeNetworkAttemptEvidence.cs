/*
 * Records one QoS policy attempt for a game session as an immutable snapshot. It starts at
 * DispatchArmed with no outcome, then becomes either ResponseObserved with a complete, consistent
 * result or another stage that keeps policy state unknown and names a failure. Validate enforces
 * these stage-dependent shapes, runs the target's own checks and pins the target to a
 * session-derived name. SameIntent compares only the identity fields after validating both
 * snapshots. The three authority properties are fixed at false, so no snapshot grants deletion or
 * proves native state.
 */
namespace Molds.Core.Gaming;

/// <summary>
/// Durable described request for the session-owned QoS policy operation.
/// Native transport completion and authority for deleting mutable policy
/// content are deliberately outside this schema.
/// </summary>
public sealed record GameModeNetworkAttemptEvidence
{
    /// <summary>
    /// Validate rejects any version other than 1.
    /// </summary>
    public int Version { get; init; } = 1;

    public required Guid AttemptId { get; init; }

    public required Guid SessionId { get; init; }

    public required GameModeNetworkQosTarget Target { get; init; }

    public required DateTimeOffset PreparedUtc { get; init; }

    /// <summary>
    /// Must be null while DispatchArmed; for every other stage it is required and may not precede
    /// PreparedUtc.
    /// </summary>
    public DateTimeOffset? CompletedUtc { get; init; }

    public required GameModeNetworkAttemptStage Stage { get; init; }

    /// <summary>
    /// The five policy flags are all null before dispatch and outside ResponseObserved, and all set
    /// inside ResponseObserved.
    /// </summary>
    public bool? CommandSucceeded { get; init; }

    public bool? PolicyExists { get; init; }

    public bool? PolicyMatches { get; init; }

    public bool? PolicyCreated { get; init; }

    public bool? PolicyDeleted { get; init; }

    public GameModeNetworkAttemptFailure OutcomeFailure { get; init; } =
        GameModeNetworkAttemptFailure.None;

    /// <summary>
    /// Must be exactly 0 in ResponseObserved and null while armed; other stages leave it
    /// unconstrained.
    /// </summary>
    public int? CommandExitCode { get; init; }

    /// <summary>
    /// Outside the armed and observed stages this is allowed only with the TransportRejected
    /// failure.
    /// </summary>
    public int? NativeErrorCode { get; init; }

    /// <summary>
    /// Constant for every instance whatever the outcome fields hold; SameIntent ignores these
    /// flags.
    /// </summary>
    public bool AuthorizesDeletion => false;

    public bool ProvesCurrentIncarnation => false;

    public bool FullPolicyContentAcquired => false;

    public override string ToString() =>
        "Game QoS protocol attempt evidence (no native ownership authority)";

    public void Validate()
    {
        // Comparing PreparedUtc with default catches a timestamp that was assigned but left unset
        // in value.
        if (Version != 1 ||
            AttemptId == Guid.Empty ||
            SessionId == Guid.Empty ||
            PreparedUtc == default ||
            Target is null ||
            !Enum.IsDefined(Stage) ||
            !Enum.IsDefined(OutcomeFailure))
        {
            throw new InvalidDataException("The QoS attempt identity or stage is incomplete.");
        }

        Target.Validate();
        // The "N" format writes the Guid as 32 hex digits without hyphens, so the name is the
        // prefix plus those digits; the ordinal comparison means case must match exactly.
        var expectedPolicyName = $"MOLDS-Game-{SessionId:N}";
        if (!string.Equals(
                Target.PolicyName,
                expectedPolicyName,
                StringComparison.Ordinal) ||
            Target.DscpValue != 46)
        {
            throw new InvalidDataException(
                "The QoS attempt differs from its exact session selection.");
        }

        var hasOutcomeValue = CommandSucceeded.HasValue ||
                              PolicyExists.HasValue ||
                              PolicyMatches.HasValue ||
                              PolicyCreated.HasValue ||
                              PolicyDeleted.HasValue;
        if (Stage == GameModeNetworkAttemptStage.DispatchArmed &&
            (hasOutcomeValue ||
             CompletedUtc is not null ||
             OutcomeFailure != GameModeNetworkAttemptFailure.None ||
             CommandExitCode is not null ||
             NativeErrorCode is not null))
        {
            throw new InvalidDataException(
                "An armed QoS request has no command or policy outcome.");
        }

        // For example, prepared at 10:00 and completed at 09:59 is rejected, while equal
        // timestamps pass.
        if (Stage != GameModeNetworkAttemptStage.DispatchArmed &&
            (CompletedUtc is null || CompletedUtc < PreparedUtc))
        {
            throw new InvalidDataException(
                "The QoS result acquisition interval is incomplete.");
        }

        if (Stage == GameModeNetworkAttemptStage.ResponseObserved)
        {
            // Beyond completeness, a match requires the policy to exist, and a deletion requires
            // it to be reported absent afterwards.
            if (CommandSucceeded is null ||
                PolicyExists is null ||
                PolicyMatches is null ||
                PolicyCreated is null ||
                PolicyDeleted is null ||
                OutcomeFailure != GameModeNetworkAttemptFailure.None ||
                CommandExitCode != 0 ||
                NativeErrorCode is not null ||
                (PolicyMatches == true && PolicyExists != true) ||
                (PolicyDeleted == true && PolicyExists != false))
            {
                throw new InvalidDataException(
                    "The accepted QoS protocol result is incomplete or contradictory.");
            }
        }
        else if (Stage != GameModeNetworkAttemptStage.DispatchArmed &&
                 (hasOutcomeValue ||
                  OutcomeFailure == GameModeNetworkAttemptFailure.None ||
                  (NativeErrorCode is not null &&
                   OutcomeFailure != GameModeNetworkAttemptFailure.TransportRejected)))
        {
            throw new InvalidDataException(
                "An unconfirmed QoS request must preserve unknown policy state and its failure category.");
        }
    }

    /// <summary>
    /// Whether two snapshots refer to the same described intent.
    /// This never implies the committed native policy tuple.
    /// </summary>
    public bool SameIntent(GameModeNetworkAttemptEvidence other)
    {
        // Validating both sides makes a malformed snapshot throw instead of quietly comparing
        // unequal.
        ArgumentNullException.ThrowIfNull(other);
        Validate();
        other.Validate();

        // Target uses record value equality over its six properties; Stage, CompletedUtc and
        // outcome fields are ignored, so armed and observed snapshots of one attempt match.
        return Version == other.Version &&
               AttemptId == other.AttemptId &&
               SessionId == other.SessionId &&
               Target == other.Target &&
               PreparedUtc == other.PreparedUtc;
    }
}
