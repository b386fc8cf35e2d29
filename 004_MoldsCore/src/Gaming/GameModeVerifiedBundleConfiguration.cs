/*
 * Two records describe a verified Game Mode bundle: the settings that were confirmed, and a
 * binding that ties them to one captured process session. Each Validate checks the version, the
 * enum values and the rules between fields, and throws InvalidDataException or an
 * ArgumentException on failure. The binding's Validate runs the intent's and the configuration's
 * own checks before it tests that the verified settings stay within the requested intent.
 * CoversRequestedIntent and MatchesMonitoringSession both validate first and then compare, and
 * MatchesMonitoringSession rebuilds the binding from the session through
 * GameModeBundleIdentity.Capture.
 */
using System.Runtime.CompilerServices;

namespace Molds.Core.Gaming;

public sealed record GameModeVerifiedBundleConfiguration
{
    public int Version { get; init; } = 1;

    public required GameModeCpuSetPolicyMode CpuSetPolicyMode { get; init; }

    public required GameModePowerPolicyMode PowerPolicyMode { get; init; }

    public required GameModeNetworkPolicyMode NetworkPolicyMode { get; init; }

    public required IReadOnlyList<GameModePowerSettingTarget> VerifiedPowerTargets { get; init; }

    public required IReadOnlyList<uint> ProcessDefaultCpuSetIds { get; init; }

    public GameModeProcessPriorityClass? ProcessPriority { get; init; }

    public bool TimerLeaseActive { get; init; }

    // This value cannot be overwritten during construction.
    public bool ExternalGameTimerEffectVerified => false;

    public string TimerScope => "CallingProcess";

    public int? DscpValue { get; init; }

    /// <summary>
    /// Must equal GameModeBundleIdentity.HashConfiguration(this) under an ordinal comparison, so a
    /// copy made with a `with` expression that changes a semantic field must also carry a
    /// recomputed hash, or Validate throws.
    /// </summary>
    public required string SemanticSha256 { get; init; }

    public void Validate()
    {
        // Enum.IsDefined rejects integers cast to an enum outside its declared members; a null
        // ProcessPriority passes, and only a non-null undefined value fails.
        if (Version != 1 ||
            !Enum.IsDefined(CpuSetPolicyMode) ||
            !Enum.IsDefined(PowerPolicyMode) ||
            !Enum.IsDefined(NetworkPolicyMode) ||
            ProcessPriority is { } verifiedPriority && !Enum.IsDefined(verifiedPriority))
        {
            throw new InvalidDataException(
                "Unsupported verified Game Mode configuration.");
        }

        GameModeBundleIdentity.ValidateTargets(VerifiedPowerTargets);
        ArgumentException.ThrowIfNullOrWhiteSpace(SemanticSha256);
        ArgumentNullException.ThrowIfNull(ProcessDefaultCpuSetIds);
        // Comparing the ids to Distinct().Order() requires strictly ascending ids with no repeats:
        // [2,5,7] passes, while [5,2] and [2,2] fail. For each family, WindowsManaged must
        // coincide exactly with empty data: no CPU set ids, no power targets, or a null DscpValue.
        // When DscpValue is present, it may only be 46.
        bool validCollections =
            ProcessDefaultCpuSetIds.SequenceEqual(
                ProcessDefaultCpuSetIds.Distinct().Order()) &&
            (CpuSetPolicyMode == GameModeCpuSetPolicyMode.WindowsManaged) ==
                (ProcessDefaultCpuSetIds.Count == 0) &&
            (PowerPolicyMode == GameModePowerPolicyMode.WindowsManaged) ==
                (VerifiedPowerTargets.Count == 0) &&
            (NetworkPolicyMode == GameModeNetworkPolicyMode.WindowsManaged) ==
                !DscpValue.HasValue &&
            DscpValue is null or 46;
        if (!validCollections)
        {
            throw new InvalidDataException(
                "Verified configuration fields do not match the active family modes.");
        }

        // The fingerprint check runs after the structural checks, so HashConfiguration is only
        // reached with fields that passed them.
        if (!SemanticSha256.Equals(
                GameModeBundleIdentity.HashConfiguration(this),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The verified configuration fingerprint does not match its semantic fields.");
        }
    }

    /// <summary>
    /// This is stricter than the binding's containment check: all three modes must equal the
    /// intent's, the timer lease must be active, the priority must be exactly AboveNormal, and
    /// SameTargets must hold. Invalid input throws instead of returning false.
    /// </summary>
    public bool CoversRequestedIntent(
        GameModeBundleIntent intent)
    {
        Validate();
        intent.Validate();

        return CpuSetPolicyMode == intent.CpuSetPolicyMode &&
            PowerPolicyMode == intent.PowerPolicyMode &&
            NetworkPolicyMode == intent.NetworkPolicyMode &&
            TimerLeaseActive &&
            ProcessPriority == GameModeProcessPriorityClass.AboveNormal &&
            GameModeBundleIdentity.SameTargets(
                VerifiedPowerTargets,
                intent.RequestedPowerTargets);
    }
}

public sealed record GameModeBundleCaptureBinding
{
    public int Version { get; init; } = 1;

    public required Guid SessionId { get; init; }

    public required Guid ProfileId { get; init; }

    public required int ProcessId { get; init; }

    public required DateTimeOffset ProcessStartTimeUtc { get; init; }

    public required DateTimeOffset SessionObservedAtUtc { get; init; }

    public required GameModeBundleIntent RequestedIntent { get; init; }

    public required GameModeVerifiedBundleConfiguration VerifiedConfiguration { get; init; }

    public bool MatchingMonitoringSessionObservedAfterCapture { get; init; }

    public void Validate()
    {
        // SessionObservedAtUtc may equal the process start time but not precede it, and a default
        // start time is rejected.
        if (Version != 1 ||
            SessionId == Guid.Empty ||
            ProfileId == Guid.Empty ||
            ProcessId <= 0 ||
            ProcessStartTimeUtc == default ||
            SessionObservedAtUtc < ProcessStartTimeUtc)
        {
            throw new InvalidDataException("Invalid Game Mode capture configuration identity.");
        }

        ArgumentNullException.ThrowIfNull(RequestedIntent);
        ArgumentNullException.ThrowIfNull(VerifiedConfiguration);
        RequestedIntent.Validate();
        VerifiedConfiguration.Validate();

        // A verified target with no SameTarget match among the requested targets fails the
        // binding, while a subset, including an empty one, is accepted.
        bool weakensRequestedPower = VerifiedConfiguration.VerifiedPowerTargets.Any(
            target => !RequestedIntent.RequestedPowerTargets.Any(
                requested => GameModeBundleIdentity.SameTarget(target, requested)));
        // Because && binds tighter than ||, a verified mode of WindowsManaged is accepted against
        // any requested mode, and any other verified mode must equal the requested one.
        bool changesRequestedModes =
            VerifiedConfiguration.CpuSetPolicyMode is not GameModeCpuSetPolicyMode.WindowsManaged &&
                VerifiedConfiguration.CpuSetPolicyMode != RequestedIntent.CpuSetPolicyMode ||
            VerifiedConfiguration.PowerPolicyMode is not GameModePowerPolicyMode.WindowsManaged &&
                VerifiedConfiguration.PowerPolicyMode != RequestedIntent.PowerPolicyMode ||
            VerifiedConfiguration.NetworkPolicyMode is not GameModeNetworkPolicyMode.WindowsManaged &&
                VerifiedConfiguration.NetworkPolicyMode != RequestedIntent.NetworkPolicyMode;
        if (weakensRequestedPower || changesRequestedModes)
        {
            throw new InvalidDataException(
                "Verified capture configuration is outside its requested intent.");
        }
    }

    /// <summary>
    /// A session that does not match returns false, but an invalid binding still throws from
    /// Validate.
    /// </summary>
    public bool MatchesMonitoringSession(GameModeProcessSession? session)
    {
        Validate();
        if (session is null ||
            session.State != GameModeProcessSessionState.Monitoring ||
            session.SessionId != SessionId ||
            session.ProfileId != ProfileId ||
            session.ProcessId != ProcessId ||
            session.ProcessStartTimeUtc != ProcessStartTimeUtc ||
            session.RequestedBundleIntent is null)
        {
            return false;
        }

        // Capture rebuilds the expected binding using this binding's observation time, and only
        // the intent's semantics and the configuration fingerprint are compared.
        // MatchingMonitoringSessionObservedAfterCapture does not affect the result.
        try
        {
            GameModeBundleCaptureBinding expected = GameModeBundleIdentity.Capture(
                session,
                SessionObservedAtUtc);
            return RequestedIntent.SemanticallyEquals(expected.RequestedIntent) &&
                VerifiedConfiguration.SemanticSha256.Equals(
                    expected.VerifiedConfiguration.SemanticSha256,
                    StringComparison.Ordinal);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or InvalidOperationException or ArgumentException)
        {
            // Only these three exception types turn into false; any other exception propagates to
            // the caller.
            return false;
        }
    }
}
