using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Molds.Desktop.Services;

/// <summary>
/// The language toggle. Rather than re-bind each user-visible text, this translates the live
/// visual tree as it changes: each TextBlock and AccessText flows through
/// <see cref="MoldsLocalization.Translate"/> at load, on layout, and on every text change, and
/// each Run inside a mixed-content block does the same. The component that owns the string
/// never learns it went through a table.
///
/// Reversibility is kept rather than guessed: the original string is recorded beside the
/// translated one, so flipping back to English restores exactly what the element had before
/// it was touched. A text with no translation is never recorded, so it is not marked or
/// re-shown by this pass.
/// </summary>
public static class MoldsTextTranslator
{
    /// <summary>
    /// Source text for one element. Kept attached because the element no longer holds it once
    /// it shows the translation, and turning back to English needs the original.
    /// </summary>
    public static readonly DependencyProperty SourceTextProperty =
        DependencyProperty.RegisterAttached(
            "SourceText",
            typeof(string),
            typeof(MoldsTextTranslator),
            new PropertyMetadata(null));

    /// <summary>
    /// The exact text last written by the translator. This is the ownership marker: any text
    /// the element reports that differs from it was authored by its owner since. Without it,
    /// tracking the result of one pass is what would let the next pass translate again and
    /// stack "支持支持".
    /// </summary>
    public static readonly DependencyProperty ShownTextProperty =
        DependencyProperty.RegisterAttached(
            "ShownText",
            typeof(string),
            typeof(MoldsTextTranslator),
            new PropertyMetadata(null));

    /// <summary>
    /// Opt-out. The pass translates everything; a proper noun, a user-supplied value, or
    /// a panel in a language of its own must be able to refuse rather than be forced.
    /// </summary>
    public static readonly DependencyProperty IsExcludedProperty =
        DependencyProperty.RegisterAttached(
            "IsExcluded",
            typeof(bool),
            typeof(MoldsTextTranslator),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Every element this pass is watching, held so the toggle back to English can find the
    /// original without walking the tree again.
    /// </summary>
    private static readonly HashSet<DependencyObject> Tracked =
        new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Change notifications, one descriptor per text property, shared by every element that
    /// is watched through it.
    /// </summary>
    private static readonly DependencyPropertyDescriptor TextBlockText =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

    private static readonly DependencyPropertyDescriptor RunText =
        DependencyPropertyDescriptor.FromProperty(Run.TextProperty, typeof(Run));

    private static readonly DependencyPropertyDescriptor AccessTextText =
        DependencyPropertyDescriptor.FromProperty(AccessText.TextProperty, typeof(AccessText));

    /// <summary>
    /// The translator's own write raises the same change notification the owner's does.
    /// Without this guard the two recurse, and every write would chase itself. One flag over
    /// it is the whole fix.
    /// </summary>
    private static bool _updating;

    private static bool _installed;

    public static bool GetIsExcluded(DependencyObject element) => (bool)element.GetValue(IsExcludedProperty);
    public static void SetIsExcluded(DependencyObject element, bool value) => element.SetValue(IsExcludedProperty, value);

    /// <summary>True once <see cref="Install"/> has registered the hooks.</summary>
    public static bool IsInstalled => _installed;

    /// <summary>
    /// Installs the interception. Idempotent. The class handlers cover every TextBlock and
    /// AccessText that ever loads, in any window, without each one opting in; the language
    /// change translates everything already on screen and puts English back exactly.
    /// </summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;

        // SIZE FIRST. Translating at LOAD only covers the first paint and loses every
        // dynamic label (status lines, progress, counters) that is built and replaced after
        // the initial load. SizeChanged fires when the block re-measures, including when its
        // text is replaced, so registering here recovers translation for all of those
        // without naming them. In English the size handler restores any leftover markers
        // instead of translating.
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(OnSizeChanged), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(AccessText), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(OnSizeChanged), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnLoaded), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.UnloadedEvent,
            new RoutedEventHandler(OnUnloaded), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(AccessText), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnLoaded), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(AccessText), FrameworkElement.UnloadedEvent,
            new RoutedEventHandler(OnUnloaded), handledEventsToo: true);

        MoldsLocalization.Instance.LanguageChanged += (_, _) => OnLanguageChanged();
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // An element already tracked is skipped, because its own text-change hook keeps it
        // current; re-attaching on every layout pass would only repeat lookups that already
        // happened.
        if (sender is not FrameworkElement element || Tracked.Contains(element) || !OnUiThread(element))
            return;

        // In English the pass is over by definition: no Attach, nothing translated on
        // measure. An element carrying a ShownText leftover is cleaned here instead -
        // that's the first layout in English, far cheaper than walking.
        if (MoldsLocalization.Instance.IsEnglish)
        {
            // Restore is only worth calling when a ShownText marker survives; with none, there is
            // nothing of ours on the element to undo.
            if (element.GetValue(ShownTextProperty) != null) Restore(element);
            return;
        }

        Attach(element);
        // Pruning runs only from here, where growth happens, so a large count does not trigger a
        // walk on every layout pass.
        if (Tracked.Count > _pruneAt) Prune();
    }

    // Runs once the set crosses a threshold that doubles each time, so the walk is amortized.
    // Elements no longer on screen are restored and dropped as they go.
    private static int _pruneAt = 4000;
    private static void Prune()
    {
        // A snapshot is walked because Detach removes entries from Tracked during the loop.
        foreach (var element in Tracked.ToArray())
        {
            // A Run is not a Visual, so its host is found through the owning TextBlock; an element
            // that is neither resolves to null and is treated as gone.
            var host = element switch
            {
                Run run => run.Parent as Visual ?? FindTextBlock(run),
                Visual visual => visual,
                _ => null,
            };
            // No PresentationSource means the host is no longer connected to any window, so its
            // original text is put back before the element is forgotten.
            if (host == null || PresentationSource.FromVisual(host) == null)
            {
                Restore(element);
                Detach(element);
            }
        }
        // With 3000 live entries left the next prune waits for 6000; with only 100 left the floor
        // keeps it at 4000.
        _pruneAt = Math.Max(4000, Tracked.Count * 2);
    }

    private static Visual? FindTextBlock(Run run)
    {
        DependencyObject? current = run;
        // Parent is followed through nested Spans and Runs until the first element that is not a
        // content element, normally the TextBlock itself.
        while (current is FrameworkContentElement content)
            current = content.Parent;
        return current as Visual;
    }

    /// <summary>
    /// Layout can run on a dispatcher other than the application's. Reading and writing
    /// values of an element owned by another thread throws, so such elements are skipped.
    /// </summary>
    private static bool OnUiThread(DependencyObject element)
    {
        var application = System.Windows.Application.Current;
        // With no Application there is no UI dispatcher to compare against, so every element is
        // skipped.
        return application != null && element.Dispatcher == application.Dispatcher;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || !OnUiThread(element)) return;

        // In English a loaded element is already English: drop any ShownText left over from
        // an earlier session rather than walking the whole tree to find it. Restore instead
        // of Attach, which would translate the element right back.
        if (MoldsLocalization.Instance.IsEnglish) { Restore(element); return; }

        Attach(element);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || !OnUiThread(element)) return;

        Detach(element);
    }

    /// <summary>
    /// One switch covers both directions. Into another language, everything already on
    /// screen is translated; back to English, everything recorded is restored, so there is
    /// no window in which the UI is half one language and half the other and nothing left
    /// marked as translated afterwards.
    /// </summary>
    private static void OnLanguageChanged()
    {
        var application = System.Windows.Application.Current;
        if (application == null) return;

        if (MoldsLocalization.Instance.IsEnglish)
        {
            // Restore and Detach both touch Tracked, so the loop runs over a copy; Clear
            // afterwards drops any entry that Detach did not remove.
            foreach (var element in Tracked.ToArray())
            {
                Restore(element);
                Detach(element);
            }
            Tracked.Clear();
            return;
        }

        // Everything already tracked is looked up again in the new language, then each window
        // is walked once so text not yet seen is translated too.
        foreach (var element in Tracked.ToArray())
            Translate(element);

        foreach (Window window in application.Windows)
            Walk(window);
    }

    private static void Walk(DependencyObject root)
    {
        // Only loaded blocks are attached; an unloaded one would be attached by OnLoaded later,
        // and Unloaded would never detach it now.
        if (root is TextBlock || root is AccessText) { if (root is FrameworkElement f && f.IsLoaded) Attach(f); }
        int count = root is Visual || root is Visual3D
            ? VisualTreeHelper.GetChildrenCount(root) : 0;
        // Visual3D is included so that text hosted inside a 3D viewport is still reached.
        for (int i = 0; i < count; i++) Walk(VisualTreeHelper.GetChild(root, i));
    }

    private static void Attach(FrameworkElement element)
    {
        // IsExcluded is inherited, so marking a panel excludes every block inside it.
        if (GetIsExcluded(element)) return;

        switch (element)
        {
            case AccessText block:
                // AccessText has no Inlines to walk into, so it takes the single-string path.
                if (Tracked.Add(block)) AccessTextText.AddValueChanged(block, OnTextChanged);
                Translate(block);
                return;

            case TextBlock block:
                // A TextBlock inside an AccessText is handled through the AccessText.
                if (VisualTreeHelper.GetParent(block) is AccessText) return;

                if (IsComplex(block))
                {
                    // A mixed-content block is translated run by run, so its formatting is kept
                    // and only the words change.
                    foreach (var run in Runs(block.Inlines))
                    {
                        if (Tracked.Add(run)) RunText.AddValueChanged(run, OnTextChanged);
                        Translate(run);
                    }
                }
                else
                {
                    if (Tracked.Add(block)) TextBlockText.AddValueChanged(block, OnTextChanged);
                    Translate(block);
                }
                return;
        }
    }

    private static void Detach(DependencyObject element)
    {
        switch (element)
        {
            case Run run:
                if (Tracked.Remove(run)) RunText.RemoveValueChanged(run, OnTextChanged);
                break;
            case AccessText block:
                if (Tracked.Remove(block)) AccessTextText.RemoveValueChanged(block, OnTextChanged);
                break;
            case TextBlock block:
                if (Tracked.Remove(block)) TextBlockText.RemoveValueChanged(block, OnTextChanged);
                // A TextBlock's runs are detached with it, since they were tracked separately when
                // the block was complex.
                foreach (var run in Runs(block.Inlines))
                    if (Tracked.Remove(run)) RunText.RemoveValueChanged(run, OnTextChanged);
                break;
        }
    }

    private static bool IsComplex(TextBlock block)
    {
        var inlines = block.Inlines;
        // Two or more inlines, or a single inline that is not a plain Run, count as complex; an
        // empty block or a single Run takes the single-string path.
        if (inlines.Count > 1) return true;

        var only = inlines.FirstInline;
        return only != null && only is not Run;
    }

    private static IEnumerable<Run> Runs(InlineCollection inlines)
    {
        // ToArray: the collection may change while the caller works through the runs, and
        // walking a snapshot is what makes it safe.
        foreach (var inline in inlines.ToArray())
        {
            switch (inline)
            {
                case Run run:
                    yield return run;
                    break;
                case Span span:
                    // Spans are entered recursively so that runs in bold or hyperlink spans are
                    // translated as well; any other inline, such as a LineBreak, yields nothing.
                    foreach (var nested in Runs(span.Inlines)) yield return nested;
                    break;
            }
        }
    }

    /// <summary>
    /// The owner changed the text: look it up again, unless the change was our own write or
    /// the language is English.
    /// </summary>
    private static void OnTextChanged(object? sender, EventArgs e)
    {
        if (_updating || sender is not DependencyObject element) return;
        // In English, owner writes are left as they are, so text set after the switch back is
        // never translated.
        if (MoldsLocalization.Instance.IsEnglish) return;
        Translate(element);
    }

    private static DependencyProperty? TextProperty(DependencyObject element) => element switch
    {
        TextBlock _ => TextBlock.TextProperty,
        Run _ => Run.TextProperty,
        AccessText _ => AccessText.TextProperty,
        _ => null,
    };

    private static void Translate(DependencyObject element)
    {
        var property = TextProperty(element);
        if (property == null) return;

        var text = element.GetValue(property) as string ?? string.Empty;

        // text == ShownText: OUR output still on display, and what we backed up is the source.
        //   Look the source up again, never the shown translation - a translation looked up
        //   in a language it was not written in is never re-found, never restorable.
        // text != ShownText: the owner wrote something, and whatever backup is here is from
        //   an earlier text, so the new text is the source.
        var source = element.GetValue(ShownTextProperty) is string shown && text == shown
            && element.GetValue(SourceTextProperty) is string original
                ? original
                : text;

        if (source.Length == 0)
        {
            // An empty text clears BOTH overlay properties: the two must be set together or
            // cleared together.
            element.ClearValue(ShownTextProperty);
            element.ClearValue(SourceTextProperty);
            return;
        }

        var translated = MoldsLocalization.Instance.Translate(source);

        // No translation found: if the element is still showing our old translation (or a
        // stale source pair), put the ORIGINAL back rather than leaving it pinned to the old
        // backup.
        if (string.Equals(translated, source, StringComparison.Ordinal))
        {
            element.ClearValue(ShownTextProperty);
            element.ClearValue(SourceTextProperty);
            // Only an element still showing a different string is rewritten; writing the same text
            // again would raise a needless change.
            if (!string.Equals(text, source, StringComparison.Ordinal))
                Show(element, property, source);
            return;
        }

        // Both markers are written before Show, so the change notification from our own write
        // already finds the pair in place.
        element.SetValue(SourceTextProperty, source);
        element.SetValue(ShownTextProperty, translated);

        // Skipping an identical write avoids an extra layout and change notification.
        if (!string.Equals(text, translated, StringComparison.Ordinal))
            Show(element, property, translated);
    }

    private static void Restore(DependencyObject element)
    {
        // Markers live on the runs of a complex block, not on the block, so restore goes down to
        // each run.
        if (element is TextBlock { } block && IsComplex(block))
        {
            foreach (var run in Runs(block.Inlines)) Restore(run);
            return;
        }

        var property = TextProperty(element);
        if (property == null || element.GetValue(ShownTextProperty) is not string translated) return;

        var original = element.GetValue(SourceTextProperty) as string;

        // Both markers clear FIRST: the restore calls out into UpdateTarget, whose handlers
        // may change the text inline, and a re-show through our own hook must not find the
        // element still marked as translated. The original is written back only while the
        // element still shows our translation, and a binding on the property then gets to
        // refresh the value itself.
        element.ClearValue(ShownTextProperty);
        element.ClearValue(SourceTextProperty);

        // If the owner replaced the text since our write, the current value is theirs and is kept
        // rather than overwritten with an older original.
        if (original != null && string.Equals(element.GetValue(property) as string, translated, StringComparison.Ordinal))
            Show(element, property, original);

        BindingOperations.GetBindingExpressionBase(element, property)?.UpdateTarget();
    }

    private static void Show(DependencyObject element, DependencyProperty property, string text)
    {
        _updating = true;
        // SetCurrentValue changes the displayed value without replacing a binding or style on the
        // property, so the owner's binding keeps working.
        try { element.SetCurrentValue(property, text); }
        finally { _updating = false; }
    }
}
