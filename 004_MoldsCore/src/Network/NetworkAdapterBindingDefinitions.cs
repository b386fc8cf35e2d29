namespace Molds.Core.Network;

/// <summary>
/// Facts a network adapter binding definition establishes. They describe the component on Windows in general,
/// not its state on any one adapter of this PC.
/// </summary>
public sealed record NetworkAdapterBindingDefinition(
    string Id,
    string ComponentId,
    string DisplayName,
    IReadOnlyList<string> Evidence);

/// <summary>
/// The shared contract of the per device network adapter bindings: one Microsoft NetAdapter Disable or Enable
/// per definition. Each definition owns only its component identity and its safety facts.
/// </summary>
public static class NetworkAdapterBindingDefinitions
{
    /// <summary>
    /// Revision tag of the binding contract; changing the text marks earlier records as a different
    /// scope.
    /// </summary>
    public const string Scope = "network-adapter-binding-v1";
    public const string ResetScope = "network-adapter-binding-reset-v1";

    /// <summary>
    /// Shown when no adapter binds the component, so the definition has nothing to switch.
    /// </summary>
    public const string NotPresentReason = "No network adapter on this PC has this component.";

    // Every component ships with Windows, so every definition carries the identical API and default facts:
    // one constant per fact keeps every definition citing the same text.
    private const string Api = "Microsoft NetAdapter binding API: " +
        "MSFT_NetAdapterBindingSettingData (root/StandardCimv2) Disable and Enable per adapter binding, the same " +
        "switch as the adapter Properties check box; it takes effect at once without a restart.";
    /// <summary>
    /// The reset restores only this default: physical Ethernet and Wi-Fi get the binding back,
    /// virtual adapters are left as they are.
    /// </summary>
    private const string Default = "Windows default: Windows binds this component to every physical Ethernet and " +
        "Wi-Fi adapter, so the reset turns it back on for those adapters only; virtual adapters keep their own setting.";

    /// <summary>
    /// Each Id is unique within All, ignoring case, because Find uses SingleOrDefault and would
    /// throw on a duplicate.
    /// </summary>
    public static readonly NetworkAdapterBindingDefinition Lldp = new(
        Id: "molds.network.disable-lldp",
        ComponentId: "ms_lldp",
        DisplayName: "Microsoft LLDP Protocol Driver",
        Evidence: new[]
        {
            Api,
            "LLDP lets switches and management tools discover this PC; home and gaming networks do not use it.",
            Default
        });

    /// <summary>
    /// ComponentId must pass IsComponentId; every one shown starts with 'ms_' and uses only lower
    /// case letters and digits.
    /// </summary>
    public static readonly NetworkAdapterBindingDefinition Responder = new(
        Id: "molds.network.disable-responder",
        ComponentId: "ms_rspndr",
        DisplayName: "Link-Layer Topology Discovery Responder",
        Evidence: new[]
        {
            Api,
            "The LLTD Responder lets other PCs draw this PC on a network map; it does not carry traffic.",
            Default
        });

    /// <summary>
    /// The Evidence order is the same in every definition: API, then the component's own reason,
    /// then the Windows default.
    /// </summary>
    public static readonly NetworkAdapterBindingDefinition Mapper = new(
        Id: "molds.network.disable-mapper",
        ComponentId: "ms_lltdio",
        DisplayName: "Link-Layer Topology Discovery Mapper I/O Driver",
        Evidence: new[]
        {
            Api,
            "The LLTD Mapper I/O driver builds the network map of this PC; it does not carry traffic.",
            Default
        });

    /// <summary>
    /// Only incoming sharing through the unbound adapters stops; the Server service itself is not
    /// stopped.
    /// </summary>
    public static readonly NetworkAdapterBindingDefinition FileSharing = new(
        Id: "molds.network.disable-file-sharing",
        ComponentId: "ms_server",
        DisplayName: "File and Printer Sharing for Microsoft Networks",
        Evidence: new[]
        {
            Api,
            "Other PCs can no longer open this PC's shared folders or printers through these adapters; the Server " +
            "service keeps running.",
            Default
        });

    /// <summary>
    /// Only outgoing sharing through the unbound adapters stops; the Workstation service itself is
    /// not stopped.
    /// </summary>
    public static readonly NetworkAdapterBindingDefinition MicrosoftClient = new(
        Id: "molds.network.disable-ms-client",
        ComponentId: "ms_msclient",
        DisplayName: "Client for Microsoft Networks",
        Evidence: new[]
        {
            Api,
            "This PC can no longer open shared folders, mapped drives or NAS shares through these adapters; the " +
            "Workstation service keeps running.",
            Default
        });

    /// <summary>Definitions in menu order.</summary>
    public static IReadOnlyList<NetworkAdapterBindingDefinition> All { get; } = new[]
    {
        Lldp, // molds.network.disable-lldp
        Responder, // molds.network.disable-responder
        Mapper, // molds.network.disable-mapper
        FileSharing, // molds.network.disable-file-sharing
        MicrosoftClient // molds.network.disable-ms-client
    };

    /// <summary>
    /// Returns null for an unknown id; a null id matches nothing, because string.Equals with a null
    /// side is false.
    /// </summary>
    public static NetworkAdapterBindingDefinition? Find(string id) =>
        All.SingleOrDefault(definition => string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A component identity is the Windows networking bind id 'ms_' followed by one to twenty nine lower
    /// case letters and digits.
    /// </summary>
    public static bool IsComponentId(string? componentId) =>
        componentId is { Length: > 3 and <= 32 } &&
        componentId.StartsWith("ms_", StringComparison.Ordinal) &&
        componentId[3..].All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9');

    /// <summary>
    /// An instance id is '{' + adapter guid + '}::' + component, exactly the shape the given component
    /// produces; the guid segment must parse as a real guid.
    /// </summary>
    public static bool IsInstanceId(string? instanceId, string componentId) =>
        instanceId is not null &&
        instanceId.Length == 40 + componentId.Length &&
        instanceId[0] == '{' &&
        instanceId[37] == '}' &&
        Guid.TryParse(instanceId.Substring(1, 36), out _) &&
        string.Equals(instanceId.Substring(38), "::" + componentId, StringComparison.Ordinal);

    /// <summary>
    /// The braced adapter guid of an instance id, including both braces.
    /// </summary>
    public static string AdapterGuid(string instanceId) => instanceId[..38];
}
