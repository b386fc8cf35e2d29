/*
 * Converts MoldsTier to and from its lowercase wire string and builds display, product and badge
 * text from it. For the three listed tiers, Parse(WireName(t)) returns t.
 */
namespace Molds.Application.Licensing;

public static class MoldsTiers
{
    /// <summary>
    /// Null input stays null through the ?. chain and falls to the discard arm. " Premium " becomes
    /// "premium" and then Premium, while "gold" gives null.
    /// </summary>
    public static MoldsTier? Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "free" => MoldsTier.Free,
        "premium" => MoldsTier.Premium,
        "elite" => MoldsTier.Elite,
        _ => null
    };

    /// <summary>
    /// Any value other than Premium or Elite, including an undefined cast, is written as "free".
    /// </summary>
    public static string WireName(MoldsTier tier) => tier switch
    {
        MoldsTier.Premium => "premium",
        MoldsTier.Elite => "elite",
        _ => "free"
    };

    public static string DisplayName(MoldsTier tier) => tier switch
    {
        MoldsTier.Premium => "Premium",
        MoldsTier.Elite => "Elite",
        _ => "Free"
    };

    /// <summary>
    /// Elite gives "MOLDS Elite"; BadgeLabel gives "ELITE".
    /// </summary>
    public static string ProductName(MoldsTier tier) => $"MOLDS {DisplayName(tier)}";

    public static string BadgeLabel(MoldsTier tier) => DisplayName(tier).ToUpperInvariant();

    /// <summary>
    /// Tiers that may hold a signed license slot. Free has no license row.
    /// </summary>
    public static bool IsLicensable(MoldsTier tier) => tier is MoldsTier.Premium or MoldsTier.Elite;

    /// <summary>
    /// The list is built once, in the order Free, Premium, Elite.
    /// </summary>
    public static IReadOnlyList<MoldsTier> All { get; } =
    [
        MoldsTier.Free,
        MoldsTier.Premium,
        MoldsTier.Elite
    ];
}
