namespace Molds.Core.Power;

/// <summary>
/// The reviewed typed boot elements of the running Windows Boot Loader entry.
/// </summary>
public static class BcdBootElementDefinitions
{
    private const string BcdEditEvidence =
        "https://learn.microsoft.com/en-us/windows-hardware/drivers/devtest/bcdedit--set";
    private const string BcdElementTypesEvidence =
        "https://learn.microsoft.com/en-us/previous-versions/windows/desktop/bcd/bcdosloaderelementtypes";

    public static readonly BcdBootElementDefinition DataExecutionPrevention = new(
        Id: "molds.mitigations.dep-nx",
        Name: "Turn off Data Execution Prevention (nx AlwaysOff)",
        Description: "Sets the nx policy of the running boot entry to AlwaysOff, so no program runs with Data Execution Prevention. Takes effect after restart.",
        ElementName: "nx",
        ElementType: 0x25000020,
        Kind: BcdElementKind.Integer,
        Desired: BcdElementValue.FromInteger(2),
        DesiredLabel: "AlwaysOff",
        WindowsDefault: BcdElementValue.FromInteger(0),
        DefaultLabel: "OptIn",
        Evidence:
        [
            BcdEditEvidence,
            BcdElementTypesEvidence,
            "Microsoft bcdedit /set nx: OptIn (0) is the Windows client default; AlwaysOff (2) disables DEP for the whole system."
        ])
    {
        SecureBootLocked = true
    };

    public static readonly BcdBootElementDefinition IsolatedContext = new(
        Id: "molds.mitigations.isolated-context",
        Name: "Turn off the isolated boot execution context",
        Description: "Sets isolatedcontext No on the running boot entry, so the boot applications no longer run in their isolated execution context. Takes effect after restart.",
        ElementName: "isolatedcontext",
        ElementType: 0x16000060,
        Kind: BcdElementKind.Boolean,
        Desired: BcdElementValue.FromBoolean(false),
        DesiredLabel: "No",
        WindowsDefault: BcdElementValue.FromBoolean(true),
        DefaultLabel: "Yes",
        Evidence:
        [
            BcdEditEvidence,
            "Windows installs the Windows Boot Loader entry with isolatedcontext Yes."
        ]);

    public static readonly BcdBootElementDefinition AllowedInMemorySettings = new(
        Id: "molds.mitigations.in-memory",
        Name: "Clear the allowed in-memory boot settings",
        Description: "Sets allowedinmemorysettings 0x0 on the running boot entry, so no boot setting may be changed in memory during boot. Takes effect after restart.",
        ElementName: "allowedinmemorysettings",
        ElementType: 0x17000077,
        Kind: BcdElementKind.IntegerList,
        Desired: BcdElementValue.FromIntegers(0x0),
        DesiredLabel: "0x0",
        WindowsDefault: BcdElementValue.FromIntegers(0x15000075),
        DefaultLabel: "0x15000075",
        Evidence:
        [
            BcdEditEvidence,
            "Windows installs the Windows Boot Loader entry with allowedinmemorysettings 0x15000075."
        ]);

    /// <summary>
    /// Static initializers run in textual order, so All stays below the entries it lists.
    /// </summary>
    public static IReadOnlyList<BcdBootElementDefinition> All { get; } =
    [
        DataExecutionPrevention,
        IsolatedContext,
        AllowedInMemorySettings
    ];

    /// <summary>
    /// Ordinal, case-sensitive match; the registered instance is returned, so callers can compare
    /// references.
    /// </summary>
    public static BcdBootElementDefinition? Find(string? id) =>
        All.SingleOrDefault(definition => string.Equals(definition.Id, id, StringComparison.Ordinal));
}
