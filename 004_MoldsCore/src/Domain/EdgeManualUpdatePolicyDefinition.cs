/*
 * Holds the fixed rule data for the Edge UpdateDefault registry preference and turns each
 * supported channel update mode into one selection record. ManualOnly carries Id, DesiredDword,
 * Name, Warning and MinimumUpdaterVersion. Disabled carries DisabledId, the value 0, inline texts
 * and DisabledMinimumUpdaterVersion. Any other mode throws ArgumentOutOfRangeException.
 */
using System.Text.Json;

namespace Molds.Core.Domain;

/// <summary>Narrow rule data for the single selected Edge UpdateDefault change.</summary>
public static class EdgeManualUpdatePolicyDefinition
{
    /// <summary>
    /// Rule id for the ManualOnly selection only; the Disabled selection uses DisabledId.
    /// </summary>
    public const string Id = "apps.edge.manual-channel-updates-policy";
    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\EdgeUpdate";
    public const string ValueName = "UpdateDefault";
    /// <summary>
    /// Only the ManualOnly selection carries this value; the Disabled branch passes 0 directly
    /// instead.
    /// </summary>
    public const int DesiredDword = 2;
    public const string Name = "Use manual Edge channel-default updates (policy only)";
    public const string Warning =
        "Automatic channel-default updates can be delayed, including security fixes. Per-channel overrides and other update routes remain separate; manual update availability and effective policy consumption are not verified.";
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-update-policies#updatedefault";

    /// <summary>Map the selected mode to its single preference. Any other mode is rejected.</summary>
    public static EdgeChannelUpdatePolicySelection For(EdgeChannelUpdateMode mode) =>
        mode switch
        {
            EdgeChannelUpdateMode.ManualOnly => new(mode, Id, DesiredDword, Name, Warning, MinimumUpdaterVersion),
            EdgeChannelUpdateMode.Disabled => new(mode, DisabledId, 0,
                "Disable Edge channel-default updates (policy only)",
                "Channel-default automatic and manual updates are blocked, including security fixes. Restore the preference or use a separate update distribution route. Per-channel overrides and other routes remain separate. The selected updater version subset does not certify WebView2 isolation or effective update behavior.",
                DisabledMinimumUpdaterVersion),
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };

    /// <summary>The minor-version-only UpdateDefault subset: 1.2.* is included and 1.3.* is excluded.</summary>
    public static Version MinimumUpdaterVersion { get; } = new(1, 2, 145, 5);
    public static Version DisabledMinimumUpdaterVersion { get; } = new(1, 3, 171, 39);
    /// <summary>
    /// A separate id keeps the Disabled selection distinct from the ManualOnly rule.
    /// </summary>
    public const string DisabledId = "apps.edge.disable-channel-updates-policy";
}
