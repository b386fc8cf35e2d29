/*
 * Defines a persisted game-mode session request and the checks it must pass before use. Validate
 * holds no state and throws on the first broken rule. It checks the schema version, both IDs, an
 * absolute executable path and a 64-character hex hash, and that restoration is required. It then
 * keeps any bundle intent, the preset ID and the three requested policy modes consistent with each
 * other and with the preset catalog. Finally it rejects any flag showing a policy enabled or
 * configuration changed.
 */
namespace Molds.Core.Gaming;

/// <summary>
/// Mutation-free session intent. Persisting this snapshot deliberately cannot
/// be mistaken for an applied timer, CPU Set, network, power, or foreground
/// activation state.
/// </summary>
public sealed record GameModeSessionDraft
{
    /// <summary>
    /// Defaults to 1, and Validate accepts no other value.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required Guid SessionId { get; init; }
    public required Guid ProfileId { get; init; }
    public required string ExecutablePath { get; init; }
    public required string ExecutableSha256 { get; init; }
    public required DateTimeOffset PreparedAtUtc { get; init; }
    /// <summary>
    /// The default "custom" skips the catalog match in Validate, so a draft left at this value
    /// passes whatever its three modes are.
    /// </summary>
    public string PresetId { get; init; } = "custom";
    public GameModeBundleIntent? RequestedBundleIntent { get; init; }
    /// <summary>
    /// These three modes default to each enum's zero value, and Validate requires every one to be a
    /// defined member.
    /// </summary>
    public GameModeCpuSetPolicyMode RequestedCpuSetPolicyMode { get; init; }
    public GameModePowerPolicyMode RequestedPowerPolicyMode { get; init; }
    public GameModeNetworkPolicyMode RequestedNetworkPolicyMode { get; init; }
    public required GameModeSessionDraftState State { get; init; }
    /// <summary>
    /// Defaults to true; Validate throws if it is false.
    /// </summary>
    public bool RestoreRequired { get; init; } = true;
    /// <summary>
    /// These five flags default to false and must all remain false for Validate to pass.
    /// </summary>
    public bool CpuPolicyEnabled { get; init; }
    public bool TimerPolicyEnabled { get; init; }
    public bool NetworkPolicyEnabled { get; init; }
    public bool PowerPolicyEnabled { get; init; }
    public bool WindowsConfigurationChangesMade { get; init; }

    public void Validate()
    {
        if (SchemaVersion != 1)
            throw new InvalidDataException("Unsupported Game Mode session-draft schema version.");
        if (SessionId == Guid.Empty || ProfileId == Guid.Empty)
            throw new ArgumentException("The Game Mode session and profile IDs are required.");

        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutableSha256);
        if (!Path.IsPathFullyQualified(ExecutablePath))
            throw new ArgumentException("The Game Mode draft executable path must be absolute.");
        // Uri.IsHexDigit accepts upper and lower case, so the hash's case is not normalized. A
        // 63-character or non-hex value fails here.
        if (ExecutableSha256.Length != 64 ||
            ExecutableSha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException("The Game Mode draft executable identity is invalid.");
        }
        if (!RestoreRequired)
            throw new InvalidDataException("Every Game Mode session must require explicit restoration.");

        ArgumentException.ThrowIfNullOrWhiteSpace(PresetId);
        // The bundle intent is optional. When present, it must pass its own Validate and then
        // match the draft's preset ID, compared ordinally, and all three modes.
        if (RequestedBundleIntent is not null)
        {
            RequestedBundleIntent.Validate();
            if (!string.Equals(RequestedBundleIntent.PresetId, PresetId, StringComparison.Ordinal) ||
                RequestedBundleIntent.CpuSetPolicyMode != RequestedCpuSetPolicyMode ||
                RequestedBundleIntent.PowerPolicyMode != RequestedPowerPolicyMode ||
                RequestedBundleIntent.NetworkPolicyMode != RequestedNetworkPolicyMode)
            {
                throw new InvalidDataException(
                    "The draft bundle intent differs from its requested policy snapshot.");
            }
        }
        // A cast value outside an enum's members, such as (GameModePowerPolicyMode)99, fails here.
        if (!Enum.IsDefined(RequestedCpuSetPolicyMode) ||
            !Enum.IsDefined(RequestedPowerPolicyMode) ||
            !Enum.IsDefined(RequestedNetworkPolicyMode))
        {
            throw new InvalidDataException(
                "The Game Mode session draft contains an unsupported preset policy mode.");
        }
        // This runs only after all three modes are known to be defined members.
        var expectedPresetId = GameModePresetCatalog.DetectPresetId(
            RequestedCpuSetPolicyMode,
            RequestedPowerPolicyMode,
            RequestedNetworkPolicyMode);
        // The comparison is ordinal, so "Custom" does not get the exemption and must equal the
        // detected ID.
        if (!string.Equals(PresetId, "custom", StringComparison.Ordinal) &&
            !string.Equals(PresetId, expectedPresetId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Game Mode session draft preset does not match its immutable policy snapshot.");
        }
        if (CpuPolicyEnabled || TimerPolicyEnabled || NetworkPolicyEnabled ||
            PowerPolicyEnabled || WindowsConfigurationChangesMade)
        {
            throw new InvalidDataException(
                "The v0.61 session draft must remain mutation-free; timer, process-priority, optional CPU Set, temporary QoS, and optional power policies activate only after exact process attachment and durable baseline capture.");
        }
    }
}
