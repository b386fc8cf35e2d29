/*
 * Two immutable records: the first carries raw settings values, most paired with a read status,
 * and the second describes one assessed item with its state, priority, disposition and proposed
 * recovery.
 */
namespace Molds.Core.Recovery;

public sealed record BaselineIntegrityInput
{
    /// <summary>
    /// Required members must be set in every object initializer, or the construction does not
    /// compile.
    /// </summary>
    public required bool RawAuditComplete { get; init; }
    /// <summary>
    /// The default dictionaries compare keys ignoring case, but a caller who sets its own
    /// dictionary also brings its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> BootConfiguration { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public int? LogicalProcessorCount { get; init; }
    public required string TdrPolicy { get; init; }
    public IReadOnlyDictionary<string, string> TdrValues { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public uint? SystemResponsiveness { get; init; }
    /// <summary>
    /// Only this status is nullable; every other status falls back to the enum's zero value when
    /// left unset.
    /// </summary>
    public InputQueueReadStatus? SystemResponsivenessReadStatus { get; init; }
    public uint? GlobalTimerResolutionRequests { get; init; }
    public uint? MouseDataQueueSize { get; init; }
    public InputQueueReadStatus MouseDataQueueReadStatus { get; init; }
    public uint? KeyboardDataQueueSize { get; init; }
    public InputQueueReadStatus KeyboardDataQueueReadStatus { get; init; }
    public uint? SvcHostSplitThresholdInKb { get; init; }
    public InputQueueReadStatus SvcHostSplitThresholdReadStatus { get; init; }
    public uint? FeatureSettingsOverride { get; init; }
    public InputQueueReadStatus FeatureSettingsOverrideReadStatus { get; init; }
    public uint? FeatureSettingsOverrideMask { get; init; }
    public InputQueueReadStatus FeatureSettingsOverrideMaskReadStatus { get; init; }
    public bool? DisableExceptionChainValidation { get; init; }
    public InputQueueReadStatus DisableExceptionChainValidationReadStatus { get; init; }
}

public sealed record BaselineIntegrityItem
{
    public required string Id { get; init; }
    public required string Category { get; init; }
    public required string Title { get; init; }
    public required string DetectedValue { get; init; }
    public required BaselineControlState State { get; init; }
    public required BaselineRecoveryPriority Priority { get; init; }
    public required BaselineRecoveryDisposition Disposition { get; init; }
    public required string Assessment { get; init; }
    public required string ProposedRecovery { get; init; }
    /// <summary>
    /// These flags default to false when not initialised.
    /// </summary>
    public bool RequiresRestart { get; init; }
    public bool FutureTransactionalRecoveryEligible { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers need no null check unless a caller sets null.
    /// </summary>
    public IReadOnlyList<string> Evidence { get; init; } = [];
}
