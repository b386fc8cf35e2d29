/*
 * Carries the outcome of an EEE comparison run, checks that its status agrees with the reported
 * adapter change, restoration and recommended variant, and turns that outcome into an updated EEE
 * benchmark card. A runner that implements the interface produces a result. The presentation
 * policy then uses CanRun to gate a new run, and uses ApplyResult or ApplyPendingRecovery to build
 * a new card copy through record with-expressions. Validate holds the whole rule set, and both
 * IsSuccessful and ApplyResult go through TryValidate. A result that breaks any rule therefore
 * never reaches a measured card state.
 */
using Molds.Contracts.Presentation;

namespace Molds.Application.Experiments.Network;

/// <summary>
/// Immutable outcome published by the native EEE comparison.
/// </summary>
public sealed record NetworkEeeBenchmarkResult
{
    /// <summary>
    /// Session ID.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// Status.
    /// </summary>
    public required NetworkEeeBenchmarkRunStatus Status { get; init; }

    /// <summary>
    /// Stage label.
    /// </summary>
    public required string StageLabel { get; init; }

    /// <summary>
    /// Plain-language result.
    /// </summary>
    public required string Summary { get; init; }

    /// <summary>
    /// Recommendation.
    /// </summary>
    public required string RecommendationLabel { get; init; }

    /// <summary>
    /// Recommended variant ID.
    /// </summary>
    public required string RecommendedVariantId { get; init; }

    /// <summary>
    /// Original state.
    /// </summary>
    public required bool OriginalStateRestored { get; init; }

    /// <summary>
    /// Temporary Windows change.
    /// </summary>
    public required bool TemporaryWindowsChangeMade { get; init; }

    /// <summary>
    /// Recovery metadata pending.
    /// </summary>
    public bool RecoveryMetadataPending { get; init; }

    /// <summary>
    /// Restart required.
    /// </summary>
    public required bool RestartRequired { get; init; }

    /// <summary>
    /// Session path.
    /// </summary>
    public string? SessionPath { get; init; }

    /// <summary>
    /// Report path.
    /// </summary>
    public string? ReportPath { get; init; }

    /// <summary>
    /// Candidate transaction ID.
    /// </summary>
    public Guid? CandidateTransactionId { get; init; }

    /// <summary>
    /// Metrics.
    /// </summary>
    public IReadOnlyList<NetworkEeeMetricResult> Metrics { get; init; } = [];

    /// <summary>
    /// Indicates whether the comparison and verified restoration both succeeded.
    /// </summary>
    public bool IsSuccessful => Status == NetworkEeeBenchmarkRunStatus.Succeeded
                                && !RequiresRecovery
                                && TryValidate();

    /// <summary>
    /// Restoration evidence or publication is incomplete enough that repair must be
    /// offered. A published recommendation can still exist on such a result.
    /// </summary>
    public bool RequiresRecovery => Status is NetworkEeeBenchmarkRunStatus.RecoveryRequired
                                    || !OriginalStateRestored
                                    || RecoveryMetadataPending;

    /// <summary>
    /// Turns Validate's exception into a boolean, so IsSuccessful and ApplyResult can branch on an
    /// inconsistent result without throwing. The null-or-whitespace checks can raise
    /// ArgumentNullException, which derives from ArgumentException and is also caught here.
    /// </summary>
    internal bool TryValidate()
    {
        try
        {
            Validate();
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Validate.
    /// </summary>
    public void Validate()
    {
        // An empty GUID counts as missing, so a default session ID fails validation.
        if (SessionId == Guid.Empty)
        {
            throw new ArgumentException("A benchmark session ID is required.", nameof(SessionId));
        }

        // Each of the four text fields must hold non-whitespace text. A null value raises
        // ArgumentNullException, and an empty or blank one raises ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(StageLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(Summary);
        ArgumentException.ThrowIfNullOrWhiteSpace(RecommendationLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(RecommendedVariantId);

        // Rejects values cast from integers outside the enum's declared members, so the checks
        // below only ever see named statuses.
        if (!Enum.IsDefined(Status))
        {
            throw new ArgumentException("The EEE benchmark result status is unknown.");
        }

        // Succeeded is the strictest status. The temporary change must have been made, restoration
        // verified and no metadata left pending. The variant must also be exactly eee-enabled or
        // eee-disabled, matched case-sensitively. For example, Succeeded with variant
        // "EEE-disabled" fails here.
        if (Status == NetworkEeeBenchmarkRunStatus.Succeeded
            && (RecoveryMetadataPending
                || !OriginalStateRestored
                || !TemporaryWindowsChangeMade
                || RecommendedVariantId is not ("eee-enabled" or "eee-disabled")))
        {
            throw new ArgumentException("A successful EEE comparison requires the reported candidate change, verified restoration and a known compared variant.");
        }

        // The is-pattern binds tighter than &&, so this reads as: a failed-and-restored or
        // cancelled-and-restored status, combined with a missing change or a missing restoration.
        // Both restored statuses must report that a change happened and was undone.
        if (Status is NetworkEeeBenchmarkRunStatus.FailedAndRestored
            or NetworkEeeBenchmarkRunStatus.CancelledAndRestored
            && (!OriginalStateRestored || !TemporaryWindowsChangeMade))
        {
            throw new ArgumentException("A restored EEE failure or cancellation requires the reported change and confirmed restoration.");
        }

        // Blocked means nothing was touched, so it may not claim a change and must still report
        // the original state as restored.
        if (Status == NetworkEeeBenchmarkRunStatus.Blocked
            && (TemporaryWindowsChangeMade || !OriginalStateRestored))
        {
            throw new ArgumentException("A blocked EEE operation cannot conceal a reported change or unconfirmed restoration.");
        }

        // RecoveryRequired may report a restored original state only while recovery metadata is
        // still pending. Restored with nothing pending would contradict the status, while an
        // unrestored RecoveryRequired result always passes this check.
        if (Status == NetworkEeeBenchmarkRunStatus.RecoveryRequired
            && OriginalStateRestored
            && !RecoveryMetadataPending)
        {
            throw new ArgumentException("A recovery-required result cannot report a verified original state.");
        }
    }
}

/// <summary>
/// Platform executor for the public EEE comparison.
/// </summary>
public interface INetworkEeeBenchmarkRunner
{
    /// <summary>
    /// Non-null when device execution must remain unavailable.
    /// </summary>
    string? UnavailableReason => "Network power-saving tests are not yet qualified on this system.";

    /// <summary>
    /// A restore confirmation could not be persisted. Recovery must be resolved before another run.
    /// </summary>
    bool HasPendingRecovery { get; }

    /// <summary>
    /// Runs the comparison.
    /// </summary>
    ValueTask<NetworkEeeBenchmarkResult> RunAsync(
        IProgress<NetworkEeeBenchmarkProgress> progress,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Maps EEE benchmark outcomes onto the EEE benchmark card.
/// </summary>
public static class NetworkEeeBenchmarkPresentationPolicy
{
    /// <summary>
    /// Public card ID.
    /// </summary>
    public const string PublicCardId = "experiment.network-eee.eee-disabled";

    /// <summary>
    /// Indicates whether can run.
    /// </summary>
    public static bool CanRun(
        string cardId,
        bool isBusy,
        bool hasRecoveryBlocker,
        string? unavailableReason)
    {
        // All four gates must pass: not busy, no recovery blocker, no unavailable reason, and the
        // card ID matching PublicCardId ignoring case. The interface's default UnavailableReason
        // is non-null, so a runner that does not override it keeps this false.
        return !isBusy
               && !hasRecoveryBlocker
               && unavailableReason is null
               && string.Equals(cardId, PublicCardId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Apply pending recovery.
    /// </summary>
    public static TweakCardContract ApplyPendingRecovery(TweakCardContract source)
    {
        // The incoming card is validated before projection, so a malformed card fails here instead
        // of being reshaped.
        ArgumentNullException.ThrowIfNull(source);
        source.Validate();

        // Only the EEE card may be switched into the recovery state; any other card ID throws and
        // the card is left as it is.
        if (!string.Equals(source.Id, PublicCardId, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The recovery state belongs to the EEE benchmark card.", nameof(source));
        }

        // The with-expression copies the card and overrides only the state, labels, descriptions
        // and benchmark flag, so the card's other values carry over.
        var projected = source with
        {
            State = TweakCardState.RecoveryRequired,
            StateLabel = "Recovery required",
            ActionLabel = "Open Recovery Center",
            CurrentState = "EEE recovery-record completion is unresolved",
            RecommendedState = "Review the recovery record and adapter evidence before any further execution",
            RequiresBenchmark = false,
            ShortDescription = "The recovery record is present or could not be read. This alone does not prove an adapter change or a failed physical restoration."
        };

        // The projected copy is validated again because the overridden values must also satisfy
        // the card contract.
        projected.Validate();
        return projected;
    }

    /// <summary>
    /// Apply result.
    /// </summary>
    public static TweakCardContract ApplyResult(TweakCardContract source, NetworkEeeBenchmarkResult result)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(result);
        // Same guards as ApplyPendingRecovery: both arguments must be non-null, and the source
        // card must be valid and carry the EEE card ID.
        source.Validate();

        if (!string.Equals(source.Id, PublicCardId, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The result belongs to the EEE benchmark card.", nameof(source));
        }

        // Branch order matters here. An inconsistent result is handled before pending metadata or
        // status, so its status never selects a measured state. Example: Status Succeeded, variant
        // "eee-auto", restored and nothing pending fails validation while RequiresRecovery stays
        // false. That gives a Blocked card labelled "Result unavailable".
        if (!result.TryValidate())
        {
            // When the invalid result also requires recovery, the text separates two cases:
            // restoration verified with metadata still pending, and restoration itself
            // unconfirmed.
            return source with
            {
                State = result.RequiresRecovery
                    ? TweakCardState.RecoveryRequired
                    : TweakCardState.Blocked,
                StateLabel = result.RequiresRecovery
                    ? "Recovery review required"
                    : "Result unavailable",
                ActionLabel = result.RequiresRecovery
                    ? "Open Recovery Center"
                    : "Review result",
                CurrentState = result.RequiresRecovery
                    ? result.RecoveryMetadataPending
                        && result.OriginalStateRestored
                        ? "The result is invalid and recovery metadata completion remains unconfirmed"
                        : "The result is invalid and restoration remains unconfirmed"
                    : "The benchmark result could not be validated",
                RecommendedState = "Review the recorded outcome before any further execution; no recommendation was accepted",
                RequiresBenchmark = false,
                ShortDescription = "The reported status and outcome facts are inconsistent or incomplete. The original response is retained for review."
            };
        }

        // A valid result can still carry pending metadata, for example RecoveryRequired with
        // OriginalStateRestored true. Validation rules out Succeeded here. Such results are
        // handled before the status switch, so no recommended variant is projected for them.
        if (result.RecoveryMetadataPending)
        {
            // Adapter restoration is called verified only when both the change and its restoration
            // were reported. Otherwise the card points to the separately reported adapter state.
            return source with
            {
                State = TweakCardState.RecoveryRequired,
                StateLabel = "Recovery record pending",
                ActionLabel = "Open Recovery Center",
                CurrentState = result.OriginalStateRestored && result.TemporaryWindowsChangeMade
                    ? "Adapter restoration was verified; recovery metadata remains unresolved"
                    : "Recovery metadata remains unresolved; review the separately reported adapter state",
                RecommendedState = "Resolve the recovery metadata before any further execution",
                RequiresBenchmark = false,
                ShortDescription = result.Summary
            };
        }

        // Reaching the switch means the result is valid and nothing is pending. So Succeeded
        // always names eee-enabled or eee-disabled, and RecoveryRequired always has an unrestored
        // original state. A measured preference for keeping EEE enabled maps to AlreadyOptimized.
        // A preference for disabling it maps to Recommended, which still leaves applying the
        // change as a separate step.
        var projectedResult = result.Status switch
        {
            NetworkEeeBenchmarkRunStatus.Succeeded
                when result.RecommendedVariantId.Equals("eee-enabled", StringComparison.Ordinal)
                => source with
                {
                    State = TweakCardState.AlreadyOptimized,
                    StateLabel = "Measured baseline retained",
                    ActionLabel = "View measured result",
                    CurrentState = "EEE enabled and exact original state restored",
                    RecommendedState = "Keep EEE enabled",
                    RequiresBenchmark = false,
                    ShortDescription = result.Summary
                },

            NetworkEeeBenchmarkRunStatus.Succeeded
                when result.RecommendedVariantId.Equals("eee-disabled", StringComparison.Ordinal)
                => source with
                {
                    State = TweakCardState.Recommended,
                    StateLabel = "Measured recommendation",
                    ActionLabel = "Review measured result",
                    CurrentState = "Original EEE state restored after measurement",
                    RecommendedState = "EEE disabled measured better; application remains a separate confirmed transaction",
                    RequiresBenchmark = false,
                    ShortDescription = result.Summary
                },

            NetworkEeeBenchmarkRunStatus.RecoveryRequired => source with
            {
                State = TweakCardState.RecoveryRequired,
                StateLabel = "Recovery required",
                ActionLabel = "Open Recovery Center",
                CurrentState = "Exact restoration could not be verified",
                RecommendedState = "Resolve recovery before any further execution",
                RequiresBenchmark = false,
                ShortDescription = result.Summary
            },

            _ => source with
            {
                State = TweakCardState.BenchmarkRequired,
                StateLabel = result.Status == NetworkEeeBenchmarkRunStatus.Blocked
                    ? "Benchmark blocked"
                    : "Benchmark not completed",
                ActionLabel = "Run automatic test",
                CurrentState = !result.TemporaryWindowsChangeMade
                    ? "No temporary adapter change was reported"
                    : result.OriginalStateRestored
                        ? "Original EEE state verified"
                        : "Review recovery state",
                RecommendedState = "No recommendation was accepted",
                RequiresBenchmark = true,
                ShortDescription = result.Summary
            }
        };

        // Blocked, FailedAndRestored and CancelledAndRestored take the default arm, which asks for
        // a new run. A valid Blocked result shows "No temporary adapter change was reported". A
        // valid restored failure or cancellation shows "Original EEE state verified".
        return projectedResult;
    }
}
