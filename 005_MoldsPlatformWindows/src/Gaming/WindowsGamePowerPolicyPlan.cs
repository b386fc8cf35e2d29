/*
 * Immutable records that carry a power-scheme plan, the outcome of activating it, and the outcome
 * of restoring afterwards. The plan holds the original and temporary scheme GUIDs plus the
 * supported setting targets, and its CanApply property gates use. The two result records only
 * report flags, applied targets, diagnostics and the scheme active after restore.
 */
using System;
using System.Collections.Generic;
using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

public sealed record WindowsGamePowerPolicyPlan
{
    public required Guid OriginalSchemeGuid { get; init; }

    public required Guid TemporarySchemeGuid { get; init; }

    public required bool BatteryPresent { get; init; }

    public required bool ExternalPowerConnected { get; init; }

    /// <summary>
    /// Defaults to empty, which keeps CanApply false until at least one target is supplied.
    /// </summary>
    public IReadOnlyList<GameModePowerSettingTarget> SupportedTargets { get; init; } =
        Array.Empty<GameModePowerSettingTarget>();

    public string UnavailableReason { get; init; }

    /// <summary>
    /// Requires a blank reason, two non-empty GUIDs that differ, and at least one target; equal
    /// GUIDs give false.
    /// </summary>
    public bool CanApply =>
        string.IsNullOrWhiteSpace(UnavailableReason) &&
        OriginalSchemeGuid != Guid.Empty &&
        TemporarySchemeGuid != Guid.Empty &&
        OriginalSchemeGuid != TemporarySchemeGuid &&
        SupportedTargets.Count > 0;
}

public sealed record WindowsGamePowerRestoreResult
{
    public required bool OriginalSchemeReactivated { get; init; }

    public required bool ExternalSchemePreserved { get; init; }

    public required bool TemporarySchemeDeleted { get; init; }

    public required Guid ActiveSchemeAfterRestore { get; init; }
}

public sealed record WindowsGamePowerPolicyActivationResult
{
    public required bool Activated { get; init; }

    public required bool FriendlyNameApplied { get; init; }

    public IReadOnlyList<GameModePowerSettingTarget> AppliedTargets { get; init; } =
        Array.Empty<GameModePowerSettingTarget>();

    public bool BatteryDcPreservationVerified { get; init; }

    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();
}
