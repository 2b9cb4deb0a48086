using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PMedia = System.Windows.Media;

namespace ClinicManager.App.Helpers;

/// <summary>
/// Normalises Persian text so every place that renders it looks identical.
///
/// Source text may carry scattered Arabic diacritics instead of precomposed
/// letters, which makes identical words render differently. Stripping those
/// diacritics at render time makes the same text draw identically everywhere.
///
/// Precomposed Persian (آ ا ب پ…) is untouched, so already-correct values
/// display exactly as before.
/// </summary>
public static class PersianTypography
{
    /// <summary>
    /// Returns <paramref name="text"/> with scattered Persian diacritics removed.
    /// Null-safe for callers.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null comes back as an empty string, so callers never receive null.
            return text ?? string.Empty;
        }

        // Each diacritic is first mapped to a NUL marker and all markers are removed in one final
        // pass; any NUL already present in the text is removed along with them.
        return text
            .Replace('ٔ', '\0') // ٔ  — breaks shaping/linking between letters
            .Replace('ِ', '\0') // ِ  — detached kasra
            .Replace("\0", string.Empty);
    }

    /// <summary>
    /// Installs class-level Loaded handlers that normalise the text of text
    /// blocks, content controls, menu item headers and string tooltips.
    /// Installing more than once has no effect.
    /// </summary>
    public static void InstallGlobalNormalizer()
    {
        // Exchange returns the previous flag, so only the first caller goes on to register
        // handlers; class handlers registered twice would run twice per element.
        if (Interlocked.Exchange(ref _installed, 1) == 1)
            return;

        EventManager.RegisterClassHandler(
            typeof(TextBlock), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnTextLoaded));

        EventManager.RegisterClassHandler(
            typeof(ContentControl), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnContentControlLoaded));

        EventManager.RegisterClassHandler(
            typeof(MenuItem), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnMenuItemLoaded));

        // Registered on FrameworkElement, this runs for every loaded element, including the text
        // blocks and content controls handled above, so string tooltips are covered on every
        // element type.
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnFrameworkToolTipLoaded));

        // Once a window has loaded, sweep its whole subtree to catch any text
        // the per-element handlers did not see.
        EventManager.RegisterClassHandler(
            typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) =>
            {
                DependencyObject window = (DependencyObject)s;
                FrameworkElement element = (FrameworkElement)window;
                // Deferred at Loaded priority so the window's templates and children exist before
                // the sweep; the IsLoaded check skips windows closed in the meantime.
                element.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (!element.IsLoaded)
                        return;
                    NormalizeSubtree(window);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }));
    }

    /// <summary>
    /// One-shot deep sweep of <paramref name="root"/> over both the visual and
    /// the logical tree. A call made while a sweep is running is ignored.
    /// </summary>
    public static void NormalizeSubtree(DependencyObject? root)
    {
        if (root is null)
            return;
        // Guards against re-entry: setting a value during the sweep can raise Loaded on other
        // windows, and a nested sweep would start over from another root while this one is still
        // running.
        if (Interlocked.Exchange(ref _walking, 1) == 1)
            return;
        try
        {
            // The logical and visual trees overlap, so the same element can be
            // reached more than once; visited elements are skipped.
            HashSet<DependencyObject> seen = [];
            // An explicit stack rather than recursion, so deep trees cannot overflow the call
            // stack.
            Stack<DependencyObject> stack = [];
            stack.Push(root);
            while (stack.Count > 0)
            {
                DependencyObject current = stack.Pop();
                if (!seen.Add(current))
                    continue;
                NormalizeOne(current);
                // VisualTreeHelper accepts only Visual and Visual3D, so other dependency objects
                // are followed through the logical tree alone.
                if (current is PMedia.Visual || current is PMedia.Media3D.Visual3D)
                {
                    int count;
                    // A failing child lookup counts as no children, so one bad element does not
                    // stop the sweep.
                    try { count = PMedia.VisualTreeHelper.GetChildrenCount(current); }
                    catch { count = 0; }
                    for (int i = 0; i < count; i++)
                    {
                        try { stack.Push(PMedia.VisualTreeHelper.GetChild(current, i)); }
                        catch { }
                    }
                }
                try
                {
                    // The logical tree also reaches content that is not yet part of the visual
                    // tree; objects that are not DependencyObjects, such as plain strings, are
                    // skipped.
                    foreach (object child in LogicalTreeHelper.GetChildren(current))
                    {
                        if (child is DependencyObject dep)
                            stack.Push(dep);
                    }
                }
                catch { }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _walking, 0);
        }
    }

    /// <summary>
    /// Single-element normalization: the actual text-diacritic stripping
    /// applied to a TextBlock, ContentControl, MenuItem header, or any
    /// element carrying a ToolTip.
    /// </summary>
    private static void NormalizeOne(DependencyObject d)
    {
        // Any failure while normalising one element is swallowed, so the sweep keeps going over
        // the rest of the tree.
        try { NormalizeOneCore(d); }
        catch { }
    }

    private static void NormalizeOneCore(DependencyObject d)
    {
            switch (d)
            {
                // MenuItem comes before ContentControl because only the first matching case runs;
                // headers and tooltips are handled whatever the content.
                case MenuItem menuItem when menuItem.Header is string menuHeader && !string.IsNullOrEmpty(menuHeader):
                    ApplyNormalized(menuItem, HeaderedItemsControl.HeaderProperty, menuHeader);
                    break;
                case TextBlock tb when !string.IsNullOrEmpty(tb.Text):
                    ApplyNormalized(tb, TextBlock.TextProperty, tb.Text);
                    break;
                case ContentControl cc when cc.Content is string s && !string.IsNullOrEmpty(s):
                    ApplyNormalized(cc, ContentControl.ContentProperty, s);
                    break;
            }

            if (d is FrameworkElement fe && fe.ToolTip is string tip && !string.IsNullOrEmpty(tip))
            {
                ApplyNormalized(fe, FrameworkElement.ToolTipProperty, tip);
            }
    }

    private static void ApplyNormalized(
        DependencyObject target, DependencyProperty property, string current
    )
    {
        string normalized = Normalize(current);
        // Writing only when the text changed avoids extra property-change notifications for text
        // that is already clean.
        if (string.Equals(normalized, current, System.StringComparison.Ordinal))
        {
            return;
        }

        // SetCurrentValue keeps existing bindings and styles in place, whereas a plain SetValue
        // would replace a binding with a fixed string.
        target.SetCurrentValue(property, normalized);
    }

    private static void OnTextLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock tb && !string.IsNullOrEmpty(tb.Text))
        {
            ApplyNormalized(tb, TextBlock.TextProperty, tb.Text);
        }
    }

    private static void OnContentControlLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is ContentControl cc && cc.Content is string s && !string.IsNullOrEmpty(s))
        {
            ApplyNormalized(cc, ContentControl.ContentProperty, s);
        }
    }

    private static void OnMenuItemLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Header is string header && !string.IsNullOrEmpty(header))
        {
            ApplyNormalized(mi, HeaderedItemsControl.HeaderProperty, header);
        }
    }

    private static void OnFrameworkToolTipLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.ToolTip is string tip && !string.IsNullOrEmpty(tip))
        {
            ApplyNormalized(fe, FrameworkElement.ToolTipProperty, tip);
        }
    }

    private static int _installed = 0;
    private static int _walking = 0;
}
