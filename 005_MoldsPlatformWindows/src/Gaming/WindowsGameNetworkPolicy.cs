/*
 * Defines three immutable, Windows-only records for a game network QoS policy. The first is a plan
 * that names a target and says whether it can be applied, with an optional reason. The second is
 * the outcome of an activation attempt with diagnostics. The third is the outcome of a restore.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

[SupportedOSPlatform("windows")]
public sealed record WindowsGameNetworkPolicyPlan
{
    public WindowsGameNetworkPolicyPlan()
    {
        // A plan counts as applicable by default. An object initializer can still set CanApply to
        // false.
        CanApply = true;
    }

    public required GameModeNetworkQosTarget Target { get; init; }
    public bool CanApply { get; init; }
    public string? UnavailableReason { get; init; }
}

[SupportedOSPlatform("windows")]
public sealed record WindowsGameNetworkPolicyActivation
{
    public required bool Activated { get; init; }
    public required bool PolicyVerifiedEffective { get; init; }
    public required bool PolicyDeletedAfterFailure { get; init; }
    public required bool PolicyCreatedDuringAttempt { get; init; }
    public required IReadOnlyList<string> Diagnostics { get; init; }
}

[SupportedOSPlatform("windows")]
public sealed record WindowsGameNetworkPolicyRestoreResult
{
    public required bool PolicyDeleted { get; init; }
    public required bool PolicyAbsentAfterRestore { get; init; }
}
