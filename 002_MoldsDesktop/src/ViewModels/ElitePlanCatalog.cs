/*
 * Defines the fixed Elite and Premium price plans and the helpers the desktop views use to present
 * them: renewal dates, savings percentages, masked license keys and order ids, and price labels.
 * Prices are whole euro cents, and a null Months marks a one-payment lifetime plan, which the
 * helpers treat as never renewing and saving nothing. MoldsPlanCatalog picks the list for a tier
 * and finds plans by id, and the ElitePlan record derives every display string from its price and
 * month count.
 */
using Molds.Application.Licensing;
using ApplicationMoldsTier = Molds.Application.Licensing.MoldsTier;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// The Elite commercial plans.
/// </summary>
public static class ElitePlanCatalog
{
    /// <summary>
    /// Returns whatever MoldsPlanCatalog.Find gives for the Elite tier, which is null when no plan
    /// id matches case-insensitively or the tier is not licensable.
    /// </summary>
    public static ElitePlan Find(string? id) => MoldsPlanCatalog.Find(ApplicationMoldsTier.Elite, id);

    /// <summary>Renewal date for a plan with a duration, derived from the local activation date.</summary>
    public static DateOnly? NextRenewal(ElitePlan plan, DateOnly today, DateOnly? activatedOn, bool isCurrentPlan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Months is not { } months)
        {
            return null;
        }

        // Without a current plan activated on or before today, the renewal is shown as if the plan
        // started today.
        if (!isCurrentPlan || activatedOn is not { } start || start > today)
        {
            return today.AddMonths(months);
        }

        // Adds whole cycles until the date is strictly after today, so a renewal falling on today
        // moves one cycle on. Each candidate is computed from start, not from the previous one, so
        // a start on the 31st is not pulled down for good by AddMonths clamping in a short month.
        // Example: a 1-month plan activated 40 days ago gives start+1 month, already past, then
        // start+2 months, about 20 days ahead.
        var cycles = 1;
        var next = start.AddMonths(months);
        while (next <= today)
        {
            cycles++;
            next = start.AddMonths(months * cycles);
        }
        return next;
    }

    public static string RenewalLabel(ElitePlan plan, DateOnly today, DateOnly? activatedOn, bool isCurrentPlan)
        => NextRenewal(plan, today, activatedOn, isCurrentPlan) is { } date
            ? "Renews " + date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : "Lifetime license · Never expires";

    /// <summary>Percent a non-monthly plan saves versus paying monthly through its whole duration.</summary>
    public static int SavingsPercent(ElitePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Monthly and lifetime plans report 0.
        if (plan.Months is not { } months || months <= 1)
        {
            return 0;
        }

        // Compares against the first plan of the same tier's list, the monthly one in both
        // catalogs, over the plan's full term; the long product avoids int overflow. Example: for
        // Elite Annual, 1499 × 12 = 17988 cents, and (17988 − 4999) × 100 / 17988 ≈ 72.2 rounds to
        // 72.
        var monthlyFullTerm = (long)MoldsPlanCatalog.For(plan.Tier)[0].PriceEuroCents * months;
        return (int)Math.Round((decimal)(monthlyFullTerm - plan.PriceEuroCents) * 100 / monthlyFullTerm, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Full keys are not shown. A key without the Premium prefix is shown with
    /// the Elite prefix; short or already masked values are returned as they are.
    /// </summary>
    public static string MaskLicenseKey(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return "Not available";
        }

        var key = licenseKey.Trim();
        if (key.Contains('•', StringComparison.Ordinal) || key.Length <= 6)
        {
            return key;
        }

        // Hyphens are removed before the case-insensitive prefix check, so both hyphenated and
        // unhyphenated Premium keys get the Premium prefix; any other key gets the Elite one.
        var canonicalPrefix = key.Replace("-", string.Empty, StringComparison.Ordinal)
            .StartsWith("MLDPREM", StringComparison.OrdinalIgnoreCase)
            ? "MLD-PREM-"
            : "MLD-ELITE-";
        // Only the last two characters survive, so a key like mld-prem-abcd-xy9z becomes
        // MLD-PREM-••••-9Z.
        var ending = key[^2..].ToUpperInvariant();
        return canonicalPrefix + "••••-" + ending;
    }

    public static string MaskOrderId(string? orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId))
        {
            return "Not available";
        }

        var id = orderId.Trim();
        if (id.Contains('•', StringComparison.Ordinal) || id.Length <= 6)
        {
            return id;
        }

        // Keeps the first three and last two characters around a fixed five bullets, e.g.
        // ORD12345678 becomes ORD•••••78; the length check above keeps the two ends from
        // overlapping.
        return id[..3] + "•••••" + id[^2..];
    }

    /// <summary>
    /// Prices are in euro cents, so 1_499 is shown as 14.99€.
    /// </summary>
    public static readonly ElitePlan Monthly = new(
        "monthly", "Monthly", 1_499, 1, MoldsTier.Elite,
        "Full Hardware, Kernel & BIOS");

    public static readonly ElitePlan Quarterly = new(
        "quarterly", "Quarterly", 2_999, 3, MoldsTier.Elite,
        "Seasonal pass");

    public static readonly ElitePlan Annual = new(
        "annual", "Annual", 4_999, 12, MoldsTier.Elite);

    /// <summary>
    /// A null month count makes this the lifetime plan: no renewal date, a "once" price tag and
    /// zero savings.
    /// </summary>
    public static readonly ElitePlan Lifetime = new(
        "lifetime", "Lifetime", 8_999, null, MoldsTier.Elite,
        "Permanent Elite license · All updates");

    /// <summary>
    /// Declared after the plan fields because static initializers run in textual order; moving it
    /// above them would fill the list with nulls.
    /// </summary>
    public static IReadOnlyList<ElitePlan> All { get; } = [Monthly, Quarterly, Annual, Lifetime];
}

/// <summary>
/// Fixed Premium commercial options.
/// </summary>
public static class PremiumPlanCatalog
{
    public static readonly ElitePlan Monthly = new(
        "monthly", "Monthly", 999, 1, MoldsTier.Premium, "Windows, Privacy, Apps & Play");

    public static readonly ElitePlan Quarterly = new(
        "quarterly", "Quarterly", 1_999, 3, MoldsTier.Premium, "Seasonal pass");

    public static readonly ElitePlan Annual = new(
        "annual", "Annual", 3_499, 12, MoldsTier.Premium,
        "Best value for Windows");

    public static readonly ElitePlan Lifetime = new(
        "lifetime", "Lifetime", 5_999, null, MoldsTier.Premium,
        "Permanent Premium license");

    public static IReadOnlyList<ElitePlan> All { get; } = [Monthly, Quarterly, Annual, Lifetime];
}

/// <summary>Tier-aware plan catalog.</summary>
public static class MoldsPlanCatalog
{
    /// <summary>Premium yields its own catalog; every other tier yields the Elite catalog.</summary>
    public static IReadOnlyList<ElitePlan> For(ApplicationMoldsTier tier) =>
        tier == ApplicationMoldsTier.Premium ? PremiumPlanCatalog.All : ElitePlanCatalog.All;

    public static ElitePlan? Find(ApplicationMoldsTier tier, string? id)
        => MoldsTiers.IsLicensable(tier)
        && For(tier).FirstOrDefault(plan => string.Equals(plan.Id, id, StringComparison.OrdinalIgnoreCase)) is { } plan
            ? plan
            : null;
}

public sealed record ElitePlan(
    string Id,
    string Name,
    int PriceEuroCents,
    int? Months,
    MoldsTier Tier = MoldsTier.Elite,
    string? Pitch = null)
{
    /// <summary>
    /// Decimal division keeps the cents exact, and the invariant culture always prints a dot, e.g.
    /// 2999 gives 29.99€.
    /// </summary>
    public string PriceLabel => (PriceEuroCents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "€";

    /// <summary>Pill label shows the name and the price side by side.</summary>
    public string PillLabel => Name + " (" + PriceLabel + ")";

    /// <summary>
    /// Durations other than 1 and 12 months fall to the last arm, e.g. Quarterly shows 29.99€ / 3
    /// mo.
    /// </summary>
    public string PriceTag => Months switch
    {
        1 => PriceLabel + " / mo",
        12 => PriceLabel + " / yr",
        null => PriceLabel + " once",
        _ => $"{PriceLabel} / {Months} mo",
    };

    public string CompactPriceTag => Months switch
    {
        1 => PriceLabel + "/mo",
        12 => PriceLabel + "/yr",
        null => PriceLabel + " once",
        _ => $"{PriceLabel}/{Months} mo",
    };

    /// <summary>
    /// Unlike the price tags, three months gets its own wording here.
    /// </summary>
    public string PeriodLabel => Months switch
    {
        1 => "per month",
        3 => "every 3 months",
        12 => "per year",
        null => "one payment",
        _ => $"every {Months} months",
    };
}
