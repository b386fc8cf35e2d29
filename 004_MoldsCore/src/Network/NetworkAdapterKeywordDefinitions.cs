/*
 * Holds a fixed catalog of six single-keyword adapter tweaks, each a record that names one driver
 * keyword and the string value it should take, plus user-facing text, a warning, a level letter
 * and evidence notes. The six static fields are built first and then gathered into All in
 * declaration order. Ids and Find both read only All, so a new definition needs its own field and
 * a place in All. The class also exposes shared registry path and message constants.
 */
namespace Molds.Core.Network;

/// <summary>
/// Positional record, so two definitions with equal fields compare equal, except Evidence, which
/// record equality compares by list reference rather than by contents.
/// </summary>
public sealed record NetworkAdapterKeywordDefinition(
    string Id,
    string Name,
    string Description,
    string Keyword,
    string DesiredValue,
    string Warning,
    char Level,
    IReadOnlyList<string> Evidence);

public static class NetworkAdapterKeywordDefinitions
{
    public const string Scope = "network-adapter-keyword-v1";
    public const string ClassGuid = "{4d36e972-e325-11ce-bfc1-08002be10318}";
    /// <summary>
    /// Both parts are constants, so this interpolation is resolved at compile time. The inner
    /// braces belong to ClassGuid, giving SYSTEM\CurrentControlSet\Control\Class\{4d36e972-...},
    /// and editing ClassGuid changes this path as well.
    /// </summary>
    public const string ClassRoot = @$"SYSTEM\CurrentControlSet\Control\Class\{ClassGuid}";
    public const string NotSupportedReason = "Not supported by current network adapter.";
    public const string RestartWarning =
        "The network adapter restarts briefly (a few seconds) to apply this change; downloads, calls and online games disconnect during the restart.";

    /// <summary>
    /// Shared references, each reused as the first Evidence item of several definitions below.
    /// </summary>
    private const string Keywords = "https://learn.microsoft.com/windows-hardware/drivers/network/standardized-inf-keywords-for-power-management";
    private const string Enumeration = "https://learn.microsoft.com/windows-hardware/drivers/network/enumeration-keywords";

    /// <summary>
    /// The only definition whose DesiredValue is "1"; the other five all store "0".
    /// </summary>
    public static readonly NetworkAdapterKeywordDefinition ReceiveSideScaling = new(
        "network.enable-rss",
        "Enable Receive Side Scaling (RSS)",
        "Turns on Receive Side Scaling on each adapter whose driver supports it, so received network traffic is spread across several CPU cores instead of one.",
        "*RSS",
        "1",
        "Only RSS enablement is changed; queue counts and processor profiles keep their driver values.",
        'S',
        new[] { Enumeration, "Standardized keyword *RSS: 0 Disabled, 1 Enabled." });

    public static readonly NetworkAdapterKeywordDefinition InterruptModeration = new(
        "network.disable-interrupt-moderation",
        "Disable interrupt moderation",
        "Turns off interrupt moderation on each adapter whose driver supports it, so every packet raises an interrupt instead of being batched. This can lower network latency at the cost of more CPU work.",
        "*InterruptModeration",
        "0",
        "Higher CPU use under heavy traffic; vendor interrupt-rate controls are separate. Compare in your games before keeping it.",
        'A',
        new[] { Enumeration, "Standardized keyword *InterruptModeration: 0 Disabled, 1 Enabled." });

    public static readonly NetworkAdapterKeywordDefinition EnergyEfficientEthernet = new(
        "network.adapter.disable-eee",
        "Disable Energy Efficient Ethernet",
        "Turns off Energy Efficient Ethernet (802.3az) on each adapter whose driver supports it, so the link does not drop into low-power idle between packets.",
        "*EEE",
        "0",
        "Slightly higher idle power use on wired links. Some switches renegotiate the link after the change.",
        'S',
        new[] { Keywords, "Standardized keyword *EEE: 0 Disabled, 1 Enabled.", "Reference NIC power-saving presets disable EEE." });

    /// <summary>
    /// The evidence note lists four states, 0 to 3, but this definition keeps only the disabled
    /// state, "0".
    /// </summary>
    public static readonly NetworkAdapterKeywordDefinition FlowControl = new(
        "network.adapter.disable-flow-control",
        "Disable Ethernet flow control",
        "Turns off 802.3x flow control (pause frames) on each adapter whose driver supports it, so the adapter does not pause transmission when the link partner asks.",
        "*FlowControl",
        "0",
        "On congested links the switch can drop packets instead of pausing; leave it on for large file transfers on busy networks.",
        'A',
        new[] { Enumeration, "Standardized keyword *FlowControl: 0 Disabled, 1 Tx enabled, 2 Rx enabled, 3 Rx and Tx enabled.", "Reference NIC presets disable flow control." });

    public static readonly NetworkAdapterKeywordDefinition WakeOnMagicPacket = new(
        "network.adapter.disable-wake-on-magic-packet",
        "Disable Wake on Magic Packet",
        "Stops each supporting adapter from waking the PC when it receives a Wake-on-LAN magic packet.",
        "*WakeOnMagicPacket",
        "0",
        "Wake-on-LAN and remote wake tools stop working for this PC.",
        'S',
        new[] { Keywords, "Standardized keyword *WakeOnMagicPacket: 0 Disabled, 1 Enabled.", "Reference NIC preset disables wake on magic packet." });

    public static readonly NetworkAdapterKeywordDefinition WakeOnPattern = new(
        "network.adapter.disable-wake-on-pattern",
        "Disable Wake on Pattern Match",
        "Stops each supporting adapter from waking the PC when network traffic matches a wake pattern, which avoids unexpected wake-ups from sleep.",
        "*WakeOnPattern",
        "0",
        "Network-triggered wake from sleep (for example remote desktop wake) stops working.",
        'S',
        new[] { Keywords, "Standardized keyword *WakeOnPattern: 0 Disabled, 1 Enabled.", "Reference NIC preset disables wake on pattern match." });

    /// <summary>
    /// Static initializers run in textual order, so All must stay below the six fields; placed
    /// above them it would capture null entries.
    /// </summary>
    public static IReadOnlyList<NetworkAdapterKeywordDefinition> All { get; } = new[]
    {
        ReceiveSideScaling,
        InterruptModeration,
        EnergyEfficientEthernet,
        FlowControl,
        WakeOnMagicPacket,
        WakeOnPattern
    };

    /// <summary>
    /// Computed once from All when the class initializes, so it keeps All's order. It must stay
    /// after All for the same reason.
    /// </summary>
    public static IReadOnlyList<string> Ids { get; } = All.Select(definition => definition.Id).ToList();

    /// <summary>
    /// Matching ignores case, so "NETWORK.ENABLE-RSS" finds ReceiveSideScaling. An unknown or null
    /// id gives null, and SingleOrDefault would throw if two Ids ever differed only by case.
    /// </summary>
    public static NetworkAdapterKeywordDefinition? Find(string id) => All.SingleOrDefault(definition =>
        string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase));
}
