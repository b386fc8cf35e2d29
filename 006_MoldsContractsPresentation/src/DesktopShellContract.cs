/*
 * Holds the desktop shell's presentation data as an init-only record whose rules are checked only
 * when Validate is called, since construction alone only forces the required properties to be
 * assigned. Validate first rejects null or blank values, then enforces count and uniqueness rules
 * across the collections, and only after those pass delegates to each child contract's own
 * Validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Contracts.Presentation;

public sealed record DesktopShellContract
{
    public required string ProductName { get; init; }
    public required string VersionLabel { get; init; }
    public required DesktopBrandingContract Branding { get; init; }
    public required IReadOnlyList<NavigationItemContract> Navigation { get; init; }
    public required IReadOnlyList<TweakCardContract> TweakCards { get; init; }
    public required SystemOverviewContract SystemOverview { get; init; }
    /// <summary>
    /// These two lists default to empty, so leaving them unset passes validation, but assigning
    /// null explicitly still throws below.
    /// </summary>
    public IReadOnlyList<GeneralSectionContract> GeneralSections { get; init; } = Array.Empty<GeneralSectionContract>();
    public IReadOnlyList<ProductAreaSectionContract> ProductAreaSections { get; init; } = Array.Empty<ProductAreaSectionContract>();
    public required GpuLabContract GpuLab { get; init; }
    public required GameModeFoundationContract GameModeFoundation { get; init; }

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ProductName);
        ArgumentException.ThrowIfNullOrWhiteSpace(VersionLabel);
        ArgumentNullException.ThrowIfNull(Branding);
        ArgumentNullException.ThrowIfNull(Navigation);
        ArgumentNullException.ThrowIfNull(TweakCards);
        ArgumentNullException.ThrowIfNull(SystemOverview);
        ArgumentNullException.ThrowIfNull(GeneralSections);
        ArgumentNullException.ThrowIfNull(ProductAreaSections);
        ArgumentNullException.ThrowIfNull(GpuLab);
        ArgumentNullException.ThrowIfNull(GameModeFoundation);

        // Unlike TweakCards, which may be empty, the navigation list must hold at least one item.
        if (Navigation.Count == 0)
        {
            throw new ArgumentException("At least one navigation item is required.", nameof(Navigation));
        }

        // Ids are compared ignoring case, so ["Home", "home", "Settings"] gives 2 distinct ids
        // against a count of 3 and throws.
        if (Navigation.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Navigation.Count)
        {
            throw new ArgumentException("Navigation item IDs must be unique.", nameof(Navigation));
        }

        if (GeneralSections.Select(item => item.Section).Distinct().Count() != GeneralSections.Count) {
            throw new ArgumentException(
                "General section identities must be unique.",
                nameof(GeneralSections));
        }

        // Sort orders must be unique across all general sections, not just within a group.
        if (GeneralSections.Select(item => item.SortOrder).Distinct().Count() != GeneralSections.Count) {
            throw new ArgumentException(
                "General section sort orders must be unique.",
                nameof(GeneralSections));
        }

        foreach (var generalSection in GeneralSections) {
            generalSection.Validate();
        }

        if (ProductAreaSections.Select(item => item.Section).Distinct().Count() !=
            ProductAreaSections.Count) {
            throw new ArgumentException(
                "Product-area section identities must be unique.",
                nameof(ProductAreaSections));
        }

        // Product-area sort orders only need to be unique within one PageCategory: sort order 1 in
        // two different categories passes, but two sections sharing order 1 in the same category
        // throw.
        foreach (var categoryGroup in ProductAreaSections
                     .GroupBy(item => item.PageCategory)) {
            if (categoryGroup.Select(item => item.SortOrder).Distinct().Count() !=
                categoryGroup.Count()) {
                throw new ArgumentException(
                    $"Product-area sort orders must be unique inside {categoryGroup.Key}.",
                    nameof(ProductAreaSections));
            }
        }

        foreach (var productSection in ProductAreaSections) {
            productSection.Validate();
        }

        // Child validation runs after the shell-level checks, so a duplicate or count error is
        // reported before any error from a child.
        GpuLab.Validate();
        GameModeFoundation.Validate();

        Branding.Validate();

        foreach (var navigationItem in Navigation)
        {
            navigationItem.Validate();
        }

        foreach (var card in TweakCards)
        {
            card.Validate();
        }

        SystemOverview.Validate();
    }
}
