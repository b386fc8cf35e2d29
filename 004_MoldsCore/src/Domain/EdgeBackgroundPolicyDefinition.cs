/*
 * Holds two records. One maps each value of the EdgeBackgroundPolicy enum to a browser policy
 * definition. The other carries an update policy selection. The background definitions share
 * KeyPath, and both write DWORD 0 to switch their feature off. The update selection fixes its key,
 * value name and link as computed properties, so only the mode, Id, DWORD, texts and minimum
 * updater version vary between instances.
 */
namespace Molds.Core.Domain;

public sealed record EdgeBackgroundPolicyDefinition(
    string Id,
    string ValueName,
    int DesiredDword,
    string Name,
    string Warning,
    string EvidenceUrl
)
{
    public const string DisableBackgroundModeId = "apps.edge.disable-background-mode-policy";
    public const string DisableStartupBoostId = "apps.edge.disable-startup-boost-policy";
    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\Edge";

    /// <summary>
    /// Returns a new record on each call. Values outside the two defined arms throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static EdgeBackgroundPolicyDefinition For(EdgeBackgroundPolicy policy) =>
        policy switch
        {
            EdgeBackgroundPolicy.BackgroundMode => new EdgeBackgroundPolicyDefinition(
                DisableBackgroundModeId,
                "BackgroundModeEnabled",
                0,
                "Disable Edge background mode (policy only)",
                "Browser background work after Edge closes may become unavailable. Background CPU activity can change, but MOLDS does not measure or verify that effect.",
                "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/backgroundmodeenabled"
            ),
            EdgeBackgroundPolicy.StartupBoost => new EdgeBackgroundPolicyDefinition(
                DisableStartupBoostId,
                "StartupBoostEnabled",
                0,
                "Disable Edge Startup Boost (policy only)",
                "Disabling browser preloading can slow Edge startup. Background CPU activity can change, but MOLDS does not measure or verify that effect.",
                "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/startupboostenabled"
            ),
            _ => throw new ArgumentOutOfRangeException(nameof(policy)),
        };
}

public sealed record EdgeChannelUpdatePolicySelection(
    EdgeChannelUpdateMode Mode,
    string Id,
    int DesiredDword,
    string Name,
    string Warning,
    Version MinimumUpdaterVersion
)
{
    /// <summary>
    /// As get-only expression bodies, these return the same constants for every instance. They are
    /// not positional members, so they are absent from Deconstruct and cannot be set in a
    /// with-expression.
    /// </summary>
    public string KeyPath => @"SOFTWARE\Policies\Microsoft\EdgeUpdate";
    public string ValueName => "UpdateDefault";
    public string EvidenceUrl => "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-update-policies#updatedefault";
}
