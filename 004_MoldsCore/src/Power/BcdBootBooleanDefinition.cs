/*
 * Holds a fixed catalog of boot-configuration boolean elements, each pairing a stable Id with an
 * element name, a numeric element type and the intended change. All lists the selectable entries
 * and Ids mirrors their order. Find looks an entry up by Id, and WindowsDefaultReset maps two Ids
 * to copies that remove a forced true value instead.
 */
namespace Molds.Core.Power;

public sealed record BcdBootBooleanDefinition(
    string Id,
    string ElementName,
    uint ElementType,
    BcdBootBooleanIntent Intent);

public static class BcdBootBooleanDefinitions
{
    public const uint WindowsBootLoaderObjectType = 0x10200003;
    public const uint InheritedObjectsElementType = 0x14000006;
    public const string CurrentEntryAlias = "{fa926493-6f1c-4193-a414-58f0b2456d1e}";
    public const string Scope = "bcd-boot-boolean-v2";

    public static readonly BcdBootBooleanDefinition DisableDynamicTick = new(
        Id: "molds.power.disable-dynamic-tick",
        ElementName: "disabledynamictick",
        ElementType: 0x260000A5,
        Intent: BcdBootBooleanIntent.SetTrue);

    public static readonly BcdBootBooleanDefinition RemoveForcedPlatformClock = new(
        Id: "molds.power.remove-forced-platform-clock",
        ElementName: "useplatformclock",
        ElementType: 0x260000A2,
        Intent: BcdBootBooleanIntent.RemoveForcedTrue);

    public static readonly BcdBootBooleanDefinition RemoveForcedPlatformTick = new(
        Id: "molds.power.remove-forced-platform-tick",
        ElementName: "useplatformtick",
        ElementType: 0x260000A4,
        Intent: BcdBootBooleanIntent.RemoveForcedTrue);

    /// <summary>
    /// Shares element name and type with RemoveForcedPlatformTick, so only Id and Intent tell the
    /// two apart.
    /// </summary>
    public static readonly BcdBootBooleanDefinition ForcePlatformTick = new(
        Id: "molds.power.force-platform-tick",
        ElementName: "useplatformtick",
        ElementType: 0x260000A4,
        Intent: BcdBootBooleanIntent.SetTrue);

    /// <summary>
    /// Static initializers run in declaration order, so this list and the with-copies below must
    /// stay after the fields they read, or they would capture null.
    /// </summary>
    public static IReadOnlyList<BcdBootBooleanDefinition> All { get; } =
    [
        DisableDynamicTick,
        RemoveForcedPlatformClock,
        RemoveForcedPlatformTick,
        ForcePlatformTick
    ];

    public static IReadOnlyList<string> Ids { get; } = [.. All.Select(d => d.Id)];

    /// <summary>
    /// Keeps DisableDynamicTick's Id but is not in All, so Find never returns it.
    /// </summary>
    public static readonly BcdBootBooleanDefinition DynamicTickWindowsDefault =
        DisableDynamicTick with
        {
            Intent = BcdBootBooleanIntent.RemoveForcedTrue
        };

    public static readonly BcdBootBooleanDefinition PlatformTickWindowsDefault =
        ForcePlatformTick with
        {
            Intent = BcdBootBooleanIntent.RemoveForcedTrue
        };

    /// <summary>
    /// The comparison is case-sensitive and unknown Ids yield null, but SingleOrDefault throws if
    /// two entries share an Id, so Ids must stay unique.
    /// </summary>
    public static BcdBootBooleanDefinition? Find(string id) =>
        All.SingleOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Every other Id, including the RemoveForced entries, yields null.
    /// </summary>
    public static BcdBootBooleanDefinition? WindowsDefaultReset(string id) =>
        string.Equals(id, DisableDynamicTick.Id, StringComparison.Ordinal)
            ? DynamicTickWindowsDefault
            : string.Equals(id, ForcePlatformTick.Id, StringComparison.Ordinal)
                ? PlatformTickWindowsDefault
                : null;
}
