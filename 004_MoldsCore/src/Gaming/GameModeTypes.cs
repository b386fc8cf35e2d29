/*
 * Three records describe a Game Mode bundle: evidence for making one duplicate of a power scheme,
 * single power-setting targets, and the user's durable bundle intent. Each has a Validate method
 * that throws on incomplete or inconsistent data. The intent's Validate hands token, target and
 * fingerprint checks to GameModeBundleIdentity, then compares its stored SemanticSha256 with a
 * freshly computed hash. The comparison helpers validate both records first, so an invalid record
 * throws instead of comparing unequal.
 */
namespace Molds.Core.Gaming;

/// <summary>
/// Evidence for making exactly one duplicate of a power scheme.
/// The record proves intent but never authorizes deletion or proves that a returned
/// scheme is the current duplicate incarnation.
/// </summary>
public sealed record GameModePowerCreationEvidence
{
    public int Version { get; init; } = 1;
    public required Guid AttemptId { get; init; }
    public required Guid OriginalSchemeGuid { get; init; }
    public required Guid TemporarySchemeGuid { get; init; }
    public required string SourceContentSha256 { get; init; }
    public required string ExpectedCloneContentSha256 { get; init; }
    public required DateTimeOffset SourceStartedUtc { get; init; }
    public required DateTimeOffset SourceEndedUtc { get; init; }
    public required DateTimeOffset PreparedUtc { get; init; }
    public required GameModePowerCreationStage Stage { get; init; }
    public DateTimeOffset? CloneStartedUtc { get; init; }
    public DateTimeOffset? CloneEndedUtc { get; init; }

    public void Validate()
    {
        // The temporary GUID must differ from the original, and times must run in order: source
        // start, then source end, then prepared. A source start of default(DateTimeOffset) is
        // rejected.
        if (Version != 1 ||
            AttemptId == Guid.Empty ||
            OriginalSchemeGuid == Guid.Empty ||
            TemporarySchemeGuid == Guid.Empty ||
            OriginalSchemeGuid == TemporarySchemeGuid ||
            !Hash(SourceContentSha256) ||
            !Hash(ExpectedCloneContentSha256) ||
            SourceStartedUtc == default ||
            SourceEndedUtc < SourceStartedUtc ||
            PreparedUtc < SourceEndedUtc ||
            !Enum.IsDefined(Stage))
        {
            throw new InvalidDataException("The temporary power creation observation is incomplete.");
        }

        // DispatchArmed means no duplicate has been observed yet, so neither clone timestamp may
        // be set. Every other defined stage needs both timestamps, ordered prepared, then clone
        // start, then clone end.
        if (Stage == GameModePowerCreationStage.DispatchArmed)
        {
            if (CloneStartedUtc is not null || CloneEndedUtc is not null)
            {
                throw new InvalidDataException("An armed dispatch is not an observed duplicate.");
            }

            return;
        }

        if (CloneStartedUtc is not { } startedValue ||
            CloneEndedUtc is not { } endedValue ||
            startedValue < PreparedUtc ||
            endedValue < startedValue)
        {
            throw new InvalidDataException("The returned duplicate has no complete current public readback interval.");
        }
    }

    /// <summary>
    /// Compares only immutable facts that identify the prepared attempt, ignoring the
    /// durable dispatch state and readback timestamps.
    /// </summary>
    public bool SamePreparedAttempt(GameModePowerCreationEvidence other)
    {
        ArgumentNullException.ThrowIfNull(other);
        Validate();
        other.Validate();
        // Both sides get the same stage and null clone times, so record value equality then
        // compares only the prepared facts. A DispatchArmed record and a later-stage record with
        // the same attempt, GUIDs, hashes and source and prepared times compare equal.
        return this with
        {
            Stage = GameModePowerCreationStage.DispatchArmed,
            CloneStartedUtc = null,
            CloneEndedUtc = null
        } == other with
        {
            Stage = GameModePowerCreationStage.DispatchArmed,
            CloneStartedUtc = null,
            CloneEndedUtc = null
        };
    }

    /// <summary>
    /// Only 64 uppercase hex characters pass. A lowercase digest such as one containing 'a' fails,
    /// which makes Validate throw.
    /// </summary>
    private static bool Hash(string? value) =>
        value is { Length: 64 } &&
        value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// Fixed at false whatever the stage or timestamps hold, and likewise for AuthorizesDeletion.
    /// </summary>
    public bool ProvesCurrentIncarnation => false;

    public bool AuthorizesDeletion => false;
}

/// <summary>One subgroup, alias, and AC value in an authorized Game Mode preset.</summary>
public sealed record GameModePowerSettingTarget
{
    public required string Alias { get; init; }
    public required Guid SubgroupGuid { get; init; }
    public required Guid SettingGuid { get; init; }
    public required uint AcValue { get; init; }

    /// <summary>
    /// Only the alias and the two identifiers are checked. AcValue accepts any uint.
    /// </summary>
    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Alias);
        if (SubgroupGuid == Guid.Empty || SettingGuid == Guid.Empty)
        {
            throw new ArgumentException("A Game Mode power-setting target requires subgroup and setting identifiers.");
        }
    }
}

/// <summary>
/// Durable machine-independent choices made by the user.
/// </summary>
public sealed record GameModeBundleIntent
{
    public int Version { get; init; } = 1;
    public required string PresetId { get; init; }
    public required string Revision { get; init; }
    public required string FoundationRevision { get; init; }
    public required GameModeCpuSetPolicyMode CpuSetPolicyMode { get; init; }
    public required GameModePowerPolicyMode PowerPolicyMode { get; init; }
    public required GameModeNetworkPolicyMode NetworkPolicyMode { get; init; }
    public required IReadOnlyList<GameModePowerSettingTarget> RequestedPowerTargets { get; init; }

    /// <summary>
    /// A version-1 semantic fingerprint. New fields require a new schema version rather than
    /// changing how an old fixed-property record is hashed.
    /// </summary>
    public required string SemanticSha256 { get; init; }

    public void Validate()
    {
        if (Version != 1 ||
            !Enum.IsDefined(CpuSetPolicyMode) ||
            !Enum.IsDefined(PowerPolicyMode) ||
            !Enum.IsDefined(NetworkPolicyMode))
        {
            throw new InvalidDataException("Unsupported Game Mode bundle intent.");
        }

        GameModeBundleIdentity.ValidateToken(PresetId);
        GameModeBundleIdentity.ValidateToken(Revision);
        GameModeBundleIdentity.ValidateToken(FoundationRevision);
        ArgumentException.ThrowIfNullOrWhiteSpace(SemanticSha256);
        GameModeBundleIdentity.ValidateTargets(RequestedPowerTargets);

        // A WindowsManaged power mode must carry at least one target, and any other mode must
        // carry none. WindowsManaged with an empty list throws, and so does another mode with one
        // target.
        var ownsRequestedPower = PowerPolicyMode == GameModePowerPolicyMode.WindowsManaged;
        if (ownsRequestedPower == (RequestedPowerTargets.Count > 0))
        {
            throw new InvalidDataException("The requested Power scope does not match its policy mode.");
        }

        // The comparison is ordinal, so a stored fingerprint that differs only in letter case
        // counts as a mismatch. It runs after the targets pass validation, so HashIntent hashes a
        // checked list.
        if (!SemanticSha256.Equals(GameModeBundleIdentity.HashIntent(this), StringComparison.Ordinal))
        {
            throw new InvalidDataException("The bundle intent fingerprint does not match its semantic fields.");
        }
    }

    /// <summary>Validates this public snapshot and returns an immutable target copy.</summary>
    public GameModeBundleIntent Snapshot()
    {
        Validate();
        // ToArray copies the caller's list into a new read-only wrapper, so later changes to the
        // original list do not reach the snapshot. The target records themselves are shared, and
        // their properties are init-only.
        return this with
        {
            RequestedPowerTargets = Array.AsReadOnly(
                RequestedPowerTargets.ToArray())
        };
    }

    /// <summary>
    /// Compares the two durable decisions by their semantic fingerprints.
    /// </summary>
    public bool SemanticallyEquals(GameModeBundleIntent other)
    {
        ArgumentNullException.ThrowIfNull(other);
        Validate();
        other.Validate();
        // Only the fingerprints are compared. Two intents are equal whenever their validated
        // hashes match, even if their target lists are different instances.
        return SemanticSha256.Equals(other.SemanticSha256, StringComparison.Ordinal);
    }
}
