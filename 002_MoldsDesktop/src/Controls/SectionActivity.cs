/*
 * Keeps section header text and expansion state in step with grouped tweak rows. Setting the Group
 * property on a TextBlock gives it a Counter, kept in a private attached property, which writes a
 * label and a bool Tag from the group's rows. The Counter then listens for membership and row
 * property changes and queues a recount on the dispatcher. Setting RemembersExpansion on a
 * ToggleButton restores its checked state on Loaded and stores it on each click. Stored states
 * live in one static dictionary, keyed by page category and group name.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Molds.Desktop.Controls;

/// <summary>
/// Attached behaviours for grouped section headers: a TextBlock bound to a group shows how
/// many of its rows count as active, and a header toggle can remember its expansion state
/// per group.
/// </summary>
public static class SectionActivity
{
    public static readonly DependencyProperty GroupProperty = DependencyProperty.RegisterAttached(
        "Group",
        typeof(CollectionViewGroup),
        typeof(SectionActivity),
        new PropertyMetadata(null, OnGroupChanged));

    private static readonly DependencyProperty CounterProperty = DependencyProperty.RegisterAttached(
        "Counter",
        typeof(Counter),
        typeof(SectionActivity),
        new PropertyMetadata(null));

    public static CollectionViewGroup? GetGroup(DependencyObject element) =>
        (CollectionViewGroup?)element.GetValue(GroupProperty);

    public static void SetGroup(DependencyObject element, CollectionViewGroup? value) =>
        element.SetValue(GroupProperty, value);

    /// <summary>
    /// With 3 active of 7 the label is "3 of 7 active"; with none active it falls back to the
    /// total, as in "1 setting", "7 settings" or "0 settings".
    /// </summary>
    public static string FormatLabel(int active, int total) =>
        active > 0 ? $"{active} of {total} active" : total == 1 ? "1 setting" : $"{total} settings";

    /// <summary>
    /// The number of tweak rows that count as active.
    /// </summary>
    public static int CountActive(IEnumerable rows) =>
        rows.OfType<ViewModels.TweakCardViewModel>().Count(row => row.CountsAsActive);

    /// <summary>
    /// Only a TextBlock gets a counter; on any other element the property is stored but does
    /// nothing.
    /// </summary>
    private static void OnGroupChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock text)
        {
            return;
        }
        (text.GetValue(CounterProperty) as Counter)?.Detach();
        // The previous counter is detached first, so a replaced group stops driving this text. A
        // new group is counted at once rather than waiting for a change.
        if (e.NewValue is CollectionViewGroup group)
        {
            var counter = new Counter(text, group);
            text.SetValue(CounterProperty, counter);
            counter.Recount();
        }
        else
        {
            // Clearing the counter leaves Text and Tag as the last count set them.
            text.ClearValue(CounterProperty);
        }
    }

    /// <summary>
    /// The remembered expansion, keyed by place rather than by group instance, so a rebuilt
    /// group comes back in the state it was left in.
    /// </summary>
    private static readonly Dictionary<string, bool> RememberedExpansion = new(StringComparer.Ordinal);

    /// <summary>
    /// The key a group's expansion is remembered under: the page category of its first tweak
    /// row and the group's name.
    /// </summary>
    public static string? ExpansionKey(object? group) =>
        group is CollectionViewGroup { Name: { } name } items
        && items.Items.OfType<ViewModels.TweakCardViewModel>().FirstOrDefault() is { } card
            ? $"{card.AdamPageCategory}/{name}"
            : null;

    /// <summary>
    /// SetCurrentValue changes IsChecked without replacing any binding or style value on it. A
    /// group with no stored entry, or no key, keeps the toggle's current state.
    /// </summary>
    public static void RestoreExpansion(ToggleButton toggle)
    {
        var key = ExpansionKey(toggle.DataContext);
        if (key is not null && RememberedExpansion.TryGetValue(key, out var expanded))
        {
            toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, expanded);
        }
    }

    public static void RememberExpansion(ToggleButton toggle)
    {
        var key = ExpansionKey(toggle.DataContext);
        if (key is not null)
        {
            // An indeterminate toggle, with IsChecked null, is stored as expanded.
            RememberedExpansion[key] = toggle.IsChecked != false;
        }
    }

    public static readonly DependencyProperty RemembersExpansionProperty = DependencyProperty.RegisterAttached(
        "RemembersExpansion",
        typeof(bool),
        typeof(SectionActivity),
        new PropertyMetadata(false, OnRemembersExpansionChanged));

    public static bool GetRemembersExpansion(DependencyObject element) =>
        (bool)element.GetValue(RemembersExpansionProperty);

    public static void SetRemembersExpansion(DependencyObject element, bool value) =>
        element.SetValue(RemembersExpansionProperty, value);

    private static void OnRemembersExpansionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ToggleButton toggle)
        {
            return;
        }
        // Handlers are always removed first, so setting true twice does not subscribe twice, and
        // false leaves neither attached.
        toggle.Loaded -= OnHeaderLoaded;
        toggle.Click -= OnHeaderClick;
        if (e.NewValue is true)
        {
            // Restored on Loaded, when the header has its DataContext.
            toggle.Loaded += OnHeaderLoaded;

            // Remembered on each click.
            toggle.Click += OnHeaderClick;
        }
    }

    private static void OnHeaderLoaded(object sender, RoutedEventArgs e) => RestoreExpansion((ToggleButton)sender);

    private static void OnHeaderClick(object sender, RoutedEventArgs e) => RememberExpansion((ToggleButton)sender);

    /// <summary>
    /// Holds one TextBlock and one group for its whole life; a different group gets a new Counter.
    /// </summary>
    private sealed class Counter(TextBlock text, CollectionViewGroup group)
    {
        private bool _queued;
        private bool _detached;
        private bool _watchingRows;
        private readonly List<INotifyPropertyChanged> _rows = [];

        public void Recount()
        {
            // The flag is cleared before counting, so a change raised during this pass can queue
            // another one.
            _queued = false;
            if (_detached)
            {
                return;
            }
            Watch();
            var total = group.ItemCount;
            var active = CountActive(group.Items);
            text.Text = FormatLabel(active, total);
            // Tag receives a bool, true when at least one row counts as active.
            text.Tag = active > 0;
        }

        public void Detach()
        {
            // A recount already queued on the dispatcher still runs, but returns here without
            // touching the text.
            _detached = true;
            CollectionChangedEventManager.RemoveHandler((INotifyCollectionChanged)group.Items, OnRowsChanged);
            foreach (var row in _rows)
            {
                PropertyChangedEventManager.RemoveHandler(row, OnRowChanged, string.Empty);
            }
            _rows.Clear();
        }

        private void Watch()
        {
            // The group's membership is watched once, through the weak event manager.
            if (!_watchingRows)
            {
                CollectionChangedEventManager.AddHandler((INotifyCollectionChanged)group.Items, OnRowsChanged);
                _watchingRows = true;
            }

            // Rows are tracked by instance: handlers leave rows that are gone and join new ones.
            var current = group.Items.OfType<INotifyPropertyChanged>().ToList();
            // Both loops iterate over copies because _rows is changed inside them.
            foreach (var gone in _rows.Except(current).ToList())
            {
                PropertyChangedEventManager.RemoveHandler(gone, OnRowChanged, string.Empty);
                _rows.Remove(gone);
            }
            foreach (var added in current.Except(_rows).ToList())
            {
                PropertyChangedEventManager.AddHandler(added, OnRowChanged, string.Empty);
                _rows.Add(added);
            }
        }

        private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Queue();

        private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property may have changed, so it triggers
            // a recount like the named properties do.
            if (e.PropertyName is null or "" or "ToggleIsOn" or "State" or "CountsAsActive")
            {
                Queue();
            }
        }

        private void Queue()
        {
            if (_queued || _detached)
            {
                return;
            }
            _queued = true;
            // The _queued flag and Background priority merge a burst of changes, such as many rows
            // updating together, into one later recount.
            text.Dispatcher.BeginInvoke(Recount, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
