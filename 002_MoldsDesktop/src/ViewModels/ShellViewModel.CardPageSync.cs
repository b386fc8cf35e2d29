/*
 * Keeps the card pages in step with three filtered card views. When a view's collection changes,
 * the page for the current navigation selection becomes the only selected page among its peers and
 * takes that view's cards as its target. Pages can also be filled ahead of time from the full card
 * list, sorted by the current sort setting. A refresh after an entrance delay runs only for the
 * latest request.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Molds.Contracts.Presentation;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// These handlers run on every collection change, so each view must already exist when this is
    /// called.
    /// </summary>
    private void AttachCardPageSync()
    {
        ((INotifyCollectionChanged)CardsView).CollectionChanged += (_, _) => SyncCategoryCardPage();
        ((INotifyCollectionChanged)GeneralCardsView).CollectionChanged += (_, _) => SyncGeneralCardPage();
        ((INotifyCollectionChanged)ProductAreaCardsView).CollectionChanged += (_, _) => SyncProductAreaCardPage();
    }

    private void SyncCategoryCardPage()
    {
        if (SelectedNavigation?.Category is not { } category)
        {
            return;
        }

        // The Nvidia page is marked selected directly, without clearing the tune pages. Any other
        // category goes through SelectOnly, so only that page stays selected.
        var page = category == UiCategory.Nvidia ? NvidiaCardPage : TuneCardPageFor(category);
        if (page is null)
        {
            return;
        }

        if (!ReferenceEquals(page, NvidiaCardPage))
        {
            SelectOnly(TuneCardPages, page);
        }

        page.IsSelected = true;
        page.SetTarget(CardsView.Cast<TweakCardViewModel>());
    }

    private void SyncGeneralCardPage()
    {
        if (SelectedGeneralSection?.Section is not { } section)
        {
            return;
        }

        // First throws InvalidOperationException if no page's Key equals the selected section.
        var page = GeneralCardPages.First(candidate => candidate.Key is GeneralSection value && value == section);
        SelectOnly(GeneralCardPages, page);
        page.SetTarget(GeneralCardsView.Cast<TweakCardViewModel>());
    }

    private void SyncProductAreaCardPage()
    {
        if (SelectedProductAreaSection?.Section is not { } section)
        {
            return;
        }

        // HardwareGpu uses its dedicated page in the same way Nvidia does above.
        var page = section == ProductAreaSection.HardwareGpu
            ? HardwareGpuCardPage
            : ProductAreaCardPages.First(candidate => candidate.Key is ProductAreaSection value && value == section);
        if (!ReferenceEquals(page, HardwareGpuCardPage))
        {
            SelectOnly(ProductAreaCardPages, page);
        }

        page.IsSelected = true;
        page.SetTarget(ProductAreaCardsView.Cast<TweakCardViewModel>());
    }

    private static void SelectOnly(IEnumerable<CardPageViewModel> pages, CardPageViewModel selected)
    {
        foreach (var page in pages)
        {
            if (!ReferenceEquals(page, selected))
            {
                page.IsSelected = false;
            }
        }

        selected.IsSelected = true;
    }

    public bool PrepareCardPageWarmup(CardPageViewModel page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // A page that already has rows or pending rows is not rebuilt. It reports only whether
        // rows are still pending.
        if (page.HasPendingRows || page.Rows.Count > 0)
        {
            return page.HasPendingRows;
        }

        TweakCardViewModel[] sorted;
        switch (page.Key)
        {
            case UiCategory category:
            {
                var comparer = new UnifiedCardComparer(SelectedCardSort.Value);
                sorted = Cards
                    .Where(card => card.Category == category)
                    .OrderBy(card => card, Comparer<TweakCardViewModel>.Create(comparer.Compare))
                    .ToArray();
                break;
            }
            case ProductAreaSection section:
            {
                var comparer = new UnifiedCardComparer(SelectedProductAreaSort.Value, byHardwareGroup: true);
                sorted = Cards
                    .Where(card => card.ProductAreaSection == section)
                    .OrderBy(card => card, Comparer<TweakCardViewModel>.Create(comparer.Compare))
                    .ToArray();
                break;
            }
            default:
                // Any other key, such as a GeneralSection, gets no warmup and reports nothing
                // pending.
                return false;
        }

        page.IsRealized = true;
        page.SetTarget(sorted);
        return page.HasPendingRows;
    }

    private async void QueueOnDemandRefreshAfterEntrance()
    {
        // Exceptions other than OutOfMemoryException are swallowed, so none escape this async void
        // method onto the synchronization context.
        try
        {
            // Each call bumps the generation. Three calls inside one delay therefore yield a
            // single refresh, from the last call.
            var generation = ++_onDemandAfterEntranceGeneration;
            // With no synchronization context, the refresh runs at once, skipping both the delay
            // and the generation check.
            if (SynchronizationContext.Current is null)
            {
                QueueOnDemandRefreshForCurrentPage();
                return;
            }

            await Task.Delay(OnDemandRefreshAfterEntranceDelay);
            if (generation == _onDemandAfterEntranceGeneration)
            {
                QueueOnDemandRefreshForCurrentPage();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }
}
