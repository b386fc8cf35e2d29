using System.Collections.ObjectModel;
using System.Collections;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;
using Molds.Application.Licensing;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;

namespace Molds.Desktop.ViewModels;

#region ElitePlanOptionViewModel (from ElitePlanOptionViewModel.cs)
/// <summary>
/// One plan of the picker, carrying everything the dialog renders on its own — label, price,
/// comparative, tagline — so the card cannot forget a saving ratio nor hardcode a tier.
/// </summary>
public sealed class ElitePlanOptionViewModel : ObservableObject
{
    private readonly AccountViewModel _owner;

    public ElitePlanOptionViewModel(ElitePlan plan, AccountViewModel owner)
    {
        Plan = plan;
        _owner = owner;
    }

    public ElitePlan Plan { get; }

    public string Label => Plan.PillLabel;
    public string Name => Plan.Name;
    public string PriceLabel => Plan.PriceLabel;
    public string PriceTag => Plan.PriceTag;

    /// <summary>The saving ratio of this period against twelve monthly payments.</summary>
    public int SavingsPercent => ElitePlanCatalog.SavingsPercent(Plan);

    public bool HasSavings => SavingsPercent > 0;

    /// <summary>"Save NN%" — empty when the period earns no discount.</summary>
    public string SavingsLabel => HasSavings ? $"Save {SavingsPercent}%" : string.Empty;

    /// <summary>The ribbon shown above the annual and lifetime plans; empty for the others.</summary>
    public string HighlightLabel => Plan.Id switch
    {
        "annual" => "MOST POPULAR",
        "lifetime" => "BEST VALUE",
        _ => string.Empty,
    };

    public bool HasHighlight => HighlightLabel.Length > 0;

    /// <summary>The single line each plan shows: its pitch, or its renewal label; the current
    /// periodic plan always shows its renewal label.</summary>
    public string Tagline
    {
        get
        {
            // The current periodic plan shows its renewal label even if it has a pitch; otherwise
            // a pitch wins, and without one a lifetime plan says "Permanent license".
            var action = Plan.Months.HasValue && IsCurrent
                ? _owner.RenewalLabelFor(Plan)
                : Plan.Pitch ?? (Plan.Months is null
                    ? "Permanent license"
                    : _owner.RenewalLabelFor(Plan));

            if (!HasSavings)
            {
                return action;
            }

            // For example, a plan saving 20% with the pitch "Two months free" reads "Save 20% ·
            // Two months free".
            return SavingsLabel + " · " + action;
        }
    }

    public MoldsTier Tier => Plan.Tier;

    /// <summary>Compact line-break form of <see cref="PriceTag"/> for the narrow pill.</summary>
    public string CompactPriceTag => Plan.CompactPriceTag;

    public bool IsSelected => _owner.SelectedPlan == Plan;
    public bool IsCurrent => _owner.CurrentPlan == Plan;

    /// <summary>
    /// IsSelected, IsCurrent and Tagline read from the owner's selection, so the owner must call
    /// this whenever its selected or current plan changes.
    /// </summary>
    internal void RaiseSelection()
    {
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(IsCurrent));
        OnPropertyChanged(nameof(Tagline));
    }
}
#endregion ElitePlanOptionViewModel (from ElitePlanOptionViewModel.cs)

#region AppSuiteMembers (from AppSuiteViewModel.cs)
/// <summary>
/// How one member of a suite is seen by the suite itself. Derived from the card's live display
/// state so a suite is never a second copy of a tweak's status to keep in sync.
/// </summary>
public static class AppSuiteMembers
{
    public static AppSuiteMemberState StateOf(TweakCardViewModel? card)
    {
        if (card is null)
        {
            return AppSuiteMemberState.Missing;
        }

        // The checks run in this order, so a card whose detection is stale reads as Checking even
        // if it is also unavailable or active.
        if (!card.IsDetectionFresh || card.State == TweakCardState.Scanning)
        {
            return AppSuiteMemberState.Checking;
        }

        if (card.IsUnavailable || card.State is TweakCardState.NotSupported or TweakCardState.PolicyUnavailable)
        {
            return AppSuiteMemberState.Unavailable;
        }

        if (card.CountsAsActive)
        {
            return AppSuiteMemberState.Active;
        }

        // The pattern binds before &&, so this reads as (Recommended or Optional) and
        // toggleable; anything else left over is Blocked.
        if (card.State is TweakCardState.Recommended or TweakCardState.Optional && card.CanToggleInteract)
        {
            return AppSuiteMemberState.Pending;
        }

        return AppSuiteMemberState.Blocked;
    }

    /// <summary>
    /// What undoing the suite can do for this member: put back its saved original when the tweak
    /// is reversible and owns a restore point, otherwise reset it to the Windows default when the
    /// tweak supports that, otherwise nothing.
    /// </summary>
    public static AppSuiteRestoreKind RestoreOf(TweakCardViewModel? card)
    {
        // Only an active member that can still be toggled, and is not already at the Windows
        // default, has anything to undo.
        if (card is null
            || StateOf(card) != AppSuiteMemberState.Active
            || !card.CanToggleInteract
            || card.IsWindowsDefaultState)
        {
            return AppSuiteRestoreKind.None;
        }

        // A saved original wins over a Windows default reset whenever both would apply.
        if (card.HasOwnedRestorePoint && card.IsReversible)
        {
            return AppSuiteRestoreKind.Original;
        }

        return card.SupportsMoldsExternalReset ? AppSuiteRestoreKind.WindowsDefault : AppSuiteRestoreKind.None;
    }
}
#endregion AppSuiteMembers (from AppSuiteViewModel.cs)

#region AppSuiteViewModel (from AppSuiteViewModel.cs)
/// <summary>
/// One known application as MOLDS sees it in All settings → Apps. Notifies through one owner-wide
/// changed event because every member's own display state belongs to another view model with its
/// own lifecycle, and per-member aggregation here would only be a second copy of that state.
/// </summary>
public sealed class AppSuiteViewModel : ObservableObject
{
    private bool? _installed;
    private string? _runningLabel;
    private bool _isPreviewOpen;
    private bool _refreshQueued;
    private readonly List<TweakCardViewModel> _members = new();

    public AppSuiteViewModel(AppSuiteDefinition definition)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        Icon = Controls.AppSuiteIcons.Create(definition.Key);
    }

    public AppSuiteDefinition Definition { get; }

    public string Key => Definition.Key;
    public string Title => Definition.Title;
    public string Description => Definition.Description;

    /// <summary>The icon of this application, created from the suite's key.</summary>
    public ImageSource Icon { get; }

    /// <summary>How a screen reader introduces this card: its suite, by name.</summary>
    public string AutomationName => Title + " suite";

    /// <summary>The application's name without the "Optimize " prefix every suite title carries.</summary>
    public string AppName => Title.StartsWith("Optimize ", StringComparison.Ordinal)
        ? Title["Optimize ".Length..]
        : Title;

    /// <inheritdoc/>
    public override string ToString() => AutomationName;
    public IReadOnlyList<TweakCardViewModel> Members => _members;

    /// <summary>
    /// Resolves the member ids once the catalog's card models exist and subscribes to each of
    /// them, so the suite never queries a catalog at a time some other code imagined.
    /// </summary>
    public void Attach(Func<string, TweakCardViewModel?> lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);

        // Handlers are taken off the old members first, so calling Attach again never leaves one
        // card subscribed twice.
        foreach (var member in _members)
        {
            member.PropertyChanged -= OnMemberChanged;
        }

        _members.Clear();
        foreach (var memberId in Definition.MemberIds)
        {
            var card = lookup(memberId);
            // An id the lookup cannot resolve is skipped, so Members may hold fewer cards than the
            // definition lists.
            if (card is not null)
            {
                _members.Add(card);
                card.PropertyChanged += OnMemberChanged;
            }
        }

        Refresh();
    }

    /// <summary>
    /// Whether the application is installed on this PC, as the owning page detected it; when
    /// <see langword="false"/> the suite applies nothing.
    /// </summary>
    public bool? Installed
    {
        get => _installed;
        set
        {
            // A refresh runs only when the value actually changes.
            if (SetProperty(ref _installed, value))
            {
                Refresh();
            }
        }
    }

    public bool IsRunning => _runningLabel is not null;

    /// <summary>
    /// A null label means nothing is running; any other label becomes the action text while the run
    /// lasts.
    /// </summary>
    public void SetRunning(string? label)
    {
        // Setting the same label again raises nothing.
        if (_runningLabel == label)
        {
            return;
        }

        _runningLabel = label;
        Refresh();
    }

    public IEnumerable<TweakCardViewModel> PendingMembers =>
        _members.Where(card => AppSuiteMembers.StateOf(card) == AppSuiteMemberState.Pending);

    public IEnumerable<TweakCardViewModel> RestorableMembers =>
        _members.Where(card => AppSuiteMembers.RestoreOf(card) != AppSuiteRestoreKind.None);

    public int ActiveCount => Count(AppSuiteMemberState.Active);
    public int PendingCount => Count(AppSuiteMemberState.Pending);
    public int CheckingCount => Count(AppSuiteMemberState.Checking);
    /// <summary>
    /// Unavailable members are left out of the total, so a suite of 5 with 1 unavailable and 2
    /// active shows "2/4 active".
    /// </summary>
    public int TotalCount => _members.Count(card => AppSuiteMembers.StateOf(card) is AppSuiteMemberState.Checking or AppSuiteMemberState.Active or AppSuiteMemberState.Pending or AppSuiteMemberState.Blocked);
    public int RestorableCount => RestorableMembers.Count();

    /// <summary>
    /// MOLDS found no installation of this application on this PC. Driven only by
    /// <see cref="Installed"/>; never guessed from a suite member's own state.
    /// </summary>
    public bool IsNotInstalled => _installed == false;

    /// <summary>
    /// At least one member must be active, so a suite whose members are all blocked or unavailable
    /// is never shown as optimized.
    /// </summary>
    public bool IsOptimized => !IsNotInstalled && PendingCount == 0 && CheckingCount == 0 && ActiveCount > 0;

    public bool HasRestorableChanges => RestorableCount > 0;

    /// <summary>The main action restores when there is something to restore and the application
    /// is gone or nothing is left to apply or check.</summary>
    public bool ActionRestores => HasRestorableChanges && (IsNotInstalled || (PendingCount == 0 && CheckingCount == 0));

    /// <summary>
    /// Nothing runs while any member is still being checked, even when there is something to
    /// restore.
    /// </summary>
    public bool CanRun => !IsRunning && CheckingCount == 0 && (ActionRestores || (!IsNotInstalled && PendingCount > 0));

    public bool ShowsSecondaryRestore => !IsRunning && !IsNotInstalled && PendingCount > 0 && HasRestorableChanges;

    public string StatusBadgeText
    {
        get
        {
            if (IsNotInstalled)
            {
                return "Not installed";
            }

            if (CheckingCount > 0 && ActiveCount == 0)
            {
                return "Checking…";
            }

            if (ActiveCount > 0)
            {
                return $"{ActiveCount}/{TotalCount} active";
            }

            var installed = _installed == true;
            // This is reached only with no active members; an installed app reads "Installed",
            // otherwise it reads "Not available" when no member counts toward the total.
            return installed ? "Installed" : TotalCount == 0 ? "Not available" : "Ready";
        }
    }

    public string StatusTone
    {
        get
        {
            if (IsNotInstalled)
            {
                return "Missing";
            }

            if (IsOptimized)
            {
                return "Optimized";
            }

            return ActiveCount > 0 ? "Partial" : "Neutral";
        }
    }

    public string ActionLabel
    {
        get
        {
            if (_runningLabel is { } runningLabel)
            {
                return runningLabel;
            }

            if (IsNotInstalled)
            {
                return ActionRestores ? RestoreLabel : "Not installed";
            }

            if (CheckingCount > 0)
            {
                return "Checking this PC…";
            }

            if (PendingCount > 0)
            {
                // When every counted member is pending the label drops the count; for example, 2
                // of 5 pending reads "Optimize (2 changes)".
                return PendingCount == TotalCount ? "Optimize" : $"Optimize ({PendingCount} {(PendingCount == 1 ? "change" : "changes")})";
            }

            return IsOptimized ? "✓ Optimized" : TotalCount == 0 ? "Nothing to change here" : "Needs review · see All settings > Apps";
        }
    }

    /// <summary>
    /// On hover the action shows the restore it offers when the main action restores, so it is
    /// read as the undo it is before anything runs.
    /// </summary>
    public string ActionHoverLabel => ActionRestores && !IsRunning ? RestoreLabel : ActionLabel;

    /// <summary>
    /// Says "original" only when every restorable member has a saved original to put back.
    /// </summary>
    public string RestoreLabel => RestorableMembers.All(card => AppSuiteMembers.RestoreOf(card) == AppSuiteRestoreKind.Original)
        ? "Restore original"
        : "Restore defaults";

    public string ActionHelpText
    {
        get
        {
            if (IsNotInstalled && !ActionRestores)
            {
                return "MOLDS found no installation of this app on this PC.";
            }

            if (ActionRestores)
            {
                return $"Puts back {RestorableCount} {(RestorableCount == 1 ? "setting" : "settings")} of this suite.";
            }

            if (IsOptimized)
            {
                return "Every setting of this suite is on; the ones already at the Windows default have nothing to restore.";
            }

            return PendingCount == 0
                ? "All settings > Apps shows which setting needs review."
                : $"Applies {PendingCount} {(PendingCount == 1 ? "setting" : "settings")}, each with its own saved original and History entry.";
        }
    }

    /// <summary>
    /// Whether this card's settings preview is expanded, showing each member as an
    /// <see cref="AppSuitePreviewItem"/>. Collapsed by default.
    /// </summary>
    public bool IsPreviewOpen
    {
        get => _isPreviewOpen;
        set => SetProperty(ref _isPreviewOpen, value);
    }

    public int PreviewCount => _members.Count;

    public string PreviewLabel =>
        $"▸ Preview the {PreviewCount} {(PreviewCount == 1 ? "setting" : "settings")} this applies";

    public string PreviewHideLabel =>
        $"▾ Hide the {PreviewCount} {(PreviewCount == 1 ? "setting" : "settings")}";

    /// <summary>
    /// A new list is built on each read from the members' current state, so raising PreviewItems in
    /// Refresh hands the view a fresh snapshot.
    /// </summary>
    public IReadOnlyList<AppSuitePreviewItem> PreviewItems => new ReadOnlyCollection<AppSuitePreviewItem>(
        _members.Select(AppSuitePreviewItem.For).ToList());

    public bool MatchesSearch(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        // A query of only whitespace matches everything; any other query is trimmed before
        // comparison.
        var text = query.Trim();
        return Title.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || Description.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || _members.Any(card => card.DisplayTitle.Contains(text, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// An unknown or null filter matches every suite.
    /// </summary>
    public bool MatchesFilter(string? filter) => filter switch
    {
        "installed" => _installed == true,
        "optimized" => IsOptimized,
        "optimizable" => !IsNotInstalled && PendingCount > 0,
        _ => true,
    };

    private int Count(AppSuiteMemberState state) => _members.Count(card => AppSuiteMembers.StateOf(card) == state);

    /// <summary>
    /// Off the UI thread, or without an application dispatcher, a member change refreshes at
    /// once. On the UI thread a burst of member notifications collapses into one refresh queued
    /// at background priority, which reads the most recent state by the time it runs.
    /// </summary>
    private void OnMemberChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // With no running application, for example in tests, there is no dispatcher, so the
        // refresh runs at once.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || !dispatcher.CheckAccess())
        {
            Refresh();
            return;
        }

        // The flag holds a single refresh in the queue however many member properties change
        // before it runs.
        if (_refreshQueued)
        {
            return;
        }

        _refreshQueued = true;
        dispatcher.BeginInvoke((Action)(() =>
        {
            // The flag is cleared before Refresh, so a member change raised during the refresh
            // queues one more pass and is not lost.
            _refreshQueued = false;
            Refresh();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Re-raises every derived property of this suite and then <see cref="Changed"/>.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(PendingCount));
        OnPropertyChanged(nameof(CheckingCount));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(RestorableCount));
        OnPropertyChanged(nameof(IsNotInstalled));
        OnPropertyChanged(nameof(IsOptimized));
        OnPropertyChanged(nameof(HasRestorableChanges));
        OnPropertyChanged(nameof(ActionRestores));
        OnPropertyChanged(nameof(CanRun));
        OnPropertyChanged(nameof(ShowsSecondaryRestore));
        OnPropertyChanged(nameof(StatusBadgeText));
        OnPropertyChanged(nameof(StatusTone));
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(ActionHoverLabel));
        OnPropertyChanged(nameof(RestoreLabel));
        OnPropertyChanged(nameof(ActionHelpText));
        OnPropertyChanged(nameof(PreviewCount));
        OnPropertyChanged(nameof(PreviewLabel));
        OnPropertyChanged(nameof(PreviewHideLabel));
        OnPropertyChanged(nameof(PreviewItems));
        // Changed fires only after every property notification, so a handler reading the suite
        // sees values that agree with the bindings.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;
}
#endregion AppSuiteViewModel (from AppSuiteViewModel.cs)

#region AppSuitePreviewItem (from AppSuiteViewModel.cs)
/// <summary>
/// One member of an application card's settings preview: the setting's title, its current state
/// in words, a tone for styling, and a description, all read from the member's own live
/// display state.
/// </summary>
public sealed record AppSuitePreviewItem(string Title, string State, string Tone, string Description)
{
    public static AppSuitePreviewItem For(TweakCardViewModel card) => AppSuiteMembers.StateOf(card) switch
    {
        AppSuiteMemberState.Active when card.HasOwnedRestorePoint => new AppSuitePreviewItem(card.DisplayTitle, "On · changed by MOLDS", "Owned", card.DisplayDescription),
        AppSuiteMemberState.Active => new AppSuitePreviewItem(card.DisplayTitle, "On · already set", "Outside", card.DisplayDescription),
        AppSuiteMemberState.Pending => new AppSuitePreviewItem(card.DisplayTitle, "Applies with Optimize", "Pending", card.DisplayDescription),
        AppSuiteMemberState.Blocked => new AppSuitePreviewItem(card.DisplayTitle, "Needs review in All settings › Apps", "Neutral", card.RowStateText),
        AppSuiteMemberState.Checking => new AppSuitePreviewItem(card.DisplayTitle, "Checking this PC…", "Neutral", card.DisplayDescription),
        _ => new AppSuitePreviewItem(card.DisplayTitle, "Not available on this PC", "Neutral", card.RowStateText),
    };
}
#endregion AppSuitePreviewItem (from AppSuiteViewModel.cs)

#region CardPageViewModel (from CardPageViewModel.cs)
/// <summary>
/// One page's batch of card rows, materialised without recreating kept rows: a page adopts its
/// target in place — removing the rows dropped by the target, moving kept rows into order,
/// then inserting rows up to the insert limit and deferring the tail.
/// </summary>
/// <remarks>
/// <see cref="SetTarget"/> and <see cref="MaterializeStep"/> run only on the UI dispatcher.
/// </remarks>
public sealed class CardPageViewModel : ObservableObject
{
    /// <summary>
    /// The largest number of missing rows a completed page inserts at once.
    /// </summary>
    public const int ImmediateInsertLimit = 6;

    private bool _isSelected;
    private bool _isRealized;
    private bool _hasPendingRows;
    private bool _wasComplete;
    private readonly ObservableCollection<TweakCardViewModel> _items = new();
    private IReadOnlyList<TweakCardViewModel> _target = [];

    /// <summary>When false, every row materialises at once: a detached row has no visual
    /// tree, so a step that returns 0 while <see cref="HasPendingRows"/> is still true would
    /// stall — only the selected, attached page defers its tail.</summary>
    public bool BuildsProgressively { get; set; } = true;

    public CardPageViewModel(object key, bool grouped, string? groupProperty = null)
    {
        Key = key;
        var view = new ListCollectionView(_items);
        if (grouped)
        {
            // Without a group property the rows group by AdamSectionLabel.
            view.GroupDescriptions.Add(new PropertyGroupDescription(
                groupProperty ?? nameof(TweakCardViewModel.AdamSectionLabel)));
        }
        CardsView = view;
        IsGrouped = grouped;
    }

    public bool IsGrouped { get; }

    public object Key { get; }

    /// <summary>The view over this page's rows, grouped when the page is grouped.</summary>
    public ICollectionView CardsView { get; }

    /// <summary>The currently materialised rows, in presentation order.</summary>
    public IReadOnlyList<TweakCardViewModel> Rows => _items;

    public int TargetCount => _target.Count;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only a change to selected realises the page; deselecting leaves it realised.
            if (!SetProperty(ref _isSelected, value) || !value)
            {
                return;
            }
            IsRealized = true;
        }
    }

    public bool IsRealized
    {
        get => _isRealized;
        set
        {
            // Realisation only latches on; setting false, or setting true again, changes nothing
            // and raises no notification.
            if (_isRealized || !value)
            {
                return;
            }
            SetProperty(ref _isRealized, true);
        }
    }

    public bool HasPendingRows
    {
        get => _hasPendingRows;
        private set => SetProperty(ref _hasPendingRows, value);
    }

    /// <summary>
    /// This is never negative after RemoveLeftRows, because every remaining row is then also in the
    /// target.
    /// </summary>
    public int PendingRowCount => _target.Count - _items.Count;

    /// <summary>
    /// Accumulated row inserts, removals and moves since construction — a count that also
    /// shows a remove-and-refill pass, which puts the same number of rows back.
    /// </summary>
    public int RowChanges { get; private set; }

    /// <summary>
    /// Adopts a new target in place. Returns whether the visible rows changed.
    /// </summary>
    public bool SetTarget(IEnumerable<TweakCardViewModel> target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A list or array passed in is used as it is, without a copy; any other sequence is
        // enumerated once into an array here.
        var next = target as IReadOnlyList<TweakCardViewModel>
                   ?? target.ToArray();
        // The comparison is against the rows on screen, not the previous target, so it only
        // matches a page whose rows are already fully in target order; such a page counts as
        // complete.
        if (IsSame(next))
        {
            _wasComplete = true;
            HasPendingRows = false;
            return false;
        }

        _target = next;
        // Rows gone from the new target leave first, so that every row still present afterwards is
        // in the target and the count of missing rows becomes a plain difference.
        RemoveLeftRows();
        // A page that was already complete and has at most ImmediateInsertLimit rows left to add
        // takes them at once; otherwise a progressive page inserts nothing here and leaves every
        // new row to the idle-turn steps.
        var insertLimit = BuildsProgressively && (!_wasComplete || PendingRowCount > ImmediateInsertLimit)
            ? 0
            : int.MaxValue;
        Align(insertLimit);
        // Settle runs after every change, so HasPendingRows and the completion flag always
        // describe the rows as they were just left.
        Settle();
        return true;
    }

    /// <summary>
    /// One idle turn of the selected page: move at most <paramref name="maxRows"/> of
    /// remaining target rows into place and return how many were inserted — the owning
    /// page yields only after a positive count, like every other materialisation step.
    /// </summary>
    public int MaterializeStep(int maxRows)
    {
        if (maxRows <= 0 || !HasPendingRows)
        {
            return 0;
        }

        // The target may have changed since the last step, so rows it dropped are removed before
        // anything is aligned.
        RemoveLeftRows();
        var inserted = Align(maxRows);
        Settle();
        return inserted;
    }

    private bool IsSame(IReadOnlyList<TweakCardViewModel> next)
    {
        if (next.Count != _items.Count)
        {
            return false;
        }

        for (var i = 0; i < next.Count; i++)
        {
            if (!ReferenceEquals(next[i], _items[i]))
            {
                return false;
            }
        }

        return true;
    }

    private int RemoveLeftRows()
    {
        // Rows are compared by reference, so two card models that are equal by value still count
        // as different rows.
        var keep = new HashSet<TweakCardViewModel>(_target, ReferenceEqualityComparer.Instance);
        var removed = 0;
        // Walking from the end keeps RemoveAt from shifting the rows not yet visited.
        for (var i = _items.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(_items[i]))
            {
                _items.RemoveAt(i);
                RowChanges++;
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Inserts missing target rows and moves kept rows into target order until the batch
    /// limit is reached; returns how many target rows were inserted.
    /// </summary>
    private int Align(int maxInserts)
    {
        // The rows start as the kept set, and each inserted row joins it so that a later duplicate
        // in the target is treated as kept.
        var kept = new HashSet<TweakCardViewModel>(_items, ReferenceEqualityComparer.Instance);
        var placed = 0;
        var inserted = 0;
        // Every row before the index in placed already matches the target order. A target row past
        // the insert limit is skipped without taking a slot, so the kept rows after it still close
        // up behind the ones placed so far.
        foreach (var card in _target)
        {
            if (kept.Contains(card))
            {
                if (!ReferenceEquals(_items[placed], card))
                {
                    // The search starts one past placed because that slot holds a different card
                    // and every earlier slot is already aligned.
                    _items.Move(IndexOf(card, placed + 1), placed);
                    RowChanges++;
                }

                placed++;
            }
            else if (inserted < maxInserts)
            {
                // The row goes in at placed, which shifts the rest down one and keeps the earlier
                // rows aligned.
                _items.Insert(placed, card);
                RowChanges++;
                kept.Add(card);
                placed++;
                inserted++;
            }
        }

        return inserted;
    }

    private int IndexOf(TweakCardViewModel card, int start)
    {
        for (var i = start; i < _items.Count; i++)
        {
            if (ReferenceEquals(_items[i], card))
            {
                return i;
            }
        }

        // A kept row is always at or after its slot once the earlier rows are aligned, so this is
        // reached only if the row list was changed outside these methods.
        throw new InvalidOperationException("A kept row is missing from its page.");
    }

    private void Settle()
    {
        var pending = PendingRowCount > 0;
        if (!pending)
        {
            // Once a page has been complete it stays marked as complete, and later small gains of
            // rows then go in at once in SetTarget.
            _wasComplete = true;
        }

        HasPendingRows = pending;
    }
}
#endregion CardPageViewModel (from CardPageViewModel.cs)
