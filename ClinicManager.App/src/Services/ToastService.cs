using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ClinicManager.App.Helpers;

namespace ClinicManager.App.Services;

/// <summary>
/// Floating toast notifications: a small, non-intrusive pill that appears at
/// the bottom-center of the calling (or main) window, fades in, and slides
/// away after a few seconds.
///
/// Design notes (this service must never throw):
///   - Exception-guarded: every public method swallows UI failures (no
///     Application.Current, dead windows, closed windows) silently.
///   - Marshals to the UI thread via Dispatcher.BeginInvoke.
///   - Stacks up to 3 toasts; a hosting Popup is lazily created per window and
///     removed when the window closes.
///   - Styled through the app's existing resources (Toast* / TextOnPrimaryBrush)
///     — no hard-coded colors.
/// </summary>
public static class ToastService
{
    /// <summary>How long a toast stays on-screen after it finishes its entrance animation.</summary>
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);

    /// <summary>Maximum number of toasts stacked at once; an enqueue past this evicts the oldest.</summary>
    private const int MaxVisible = 3;

    /// <summary>Per-window hosting popups, keyed by the window they are anchored to.</summary>
    private static readonly Dictionary<Window, Host> Hosts = [];

    /// <summary>
    /// A bottom-center success confirmation (e.g. “تنظیمات با موفقیت ذخیره شد”).
    /// </summary>
    /// <param name="message">User-facing feedback text (Persian).</param>
    /// <param name="owner">Window to anchor the toast to; falls back to the active/main window.</param>
    public static void Success(string message, Window? owner = null)
        => Show(message, ToastKind.Success, owner);

    /// <summary>
    /// A bottom-center error notification (e.g. “خطا در ذخیره تنظیمات”).
    /// </summary>
    /// <param name="message">User-facing error text (Persian).</param>
    /// <param name="owner">Window to anchor the toast to; falls back to the active/main window.</param>
    public static void Error(string message, Window? owner = null)
        => Show(message, ToastKind.Error, owner);

    /// <summary>
    /// A bottom-center warning notification.
    /// </summary>
    /// <param name="message">User-facing warning text (Persian).</param>
    /// <param name="owner">Window to anchor the toast to; falls back to the active/main window.</param>
    public static void Warning(string message, Window? owner = null)
        => Show(message, ToastKind.Warning, owner);

    /// <summary>
    /// A bottom-center informational notification.
    /// </summary>
    /// <param name="message">User-facing informational text (Persian).</param>
    /// <param name="owner">Window to anchor the toast to; falls back to the active/main window.</param>
    public static void Info(string message, Window? owner = null)
        => Show(message, ToastKind.Info, owner);

    /// <summary>
    /// The single entry point. Safe to call from any thread (marshals to the
    /// UI thread) and from any context — including error paths.
    /// </summary>
    /// <param name="message">User-facing text shown in the toast.</param>
    /// <param name="kind">Which style/icon to render (drives colors through app resources).</param>
    /// <param name="owner">
    /// Window to anchor the toast to. Passing the calling view's window keeps the
    /// toast visible even when a modal is open (the modal is the active window);
    /// when null, the active window is used, falling back to main.
    /// </param>
    /// <param name="duration">How long the toast stays after its entrance animation; defaults to ~4s.</param>
    public static void Show(
        string message,
        ToastKind kind = ToastKind.Info,
        Window? owner = null,
        TimeSpan? duration = null)
    {
        // Null, empty and whitespace-only messages are dropped before any UI work.
        if (string.IsNullOrWhiteSpace(message)) return;

        try
        {
            var app = Application.Current;
            if (app?.Dispatcher is null) return;

            // Calls from a background thread re-enter Show on the UI thread; the Hosts dictionary
            // and all popup state are touched only there, which is why the dictionary has no lock.
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(() => Show(message, kind, owner, duration)));
                return;
            }

            // Returns null when no loaded window exists, such as during startup or shutdown, in
            // which case nothing is shown.
            var window = ResolveWindow(app, owner);
            if (window is null) return;

            var host = EnsureHost(window);
            if (host is null) return;

            // Keep the stack short: drop the oldest toast once we hit the cap.
            while (host.Stack.Children.Count >= MaxVisible)
                host.Stack.Children.RemoveAt(0);

            var toast = BuildToast(message, kind);
            host.Stack.Children.Add(toast);

            // The popup must be open before repositioning because Reposition measures the stack,
            // which now includes the new toast, and closes the popup for a minimized window.
            host.Popup.IsOpen = true;
            Reposition(window, host);

            Animate(host, toast, duration ?? DefaultDuration);
        }
        catch (Exception)
        {
            // Toasts must never crash the caller — notifications are best-effort.
        }
    }

    // ------------------------------------------------------------------
    // Window / host resolution
    // ------------------------------------------------------------------

    private static Window? ResolveWindow(Application app, Window? preferred)
    {
        // A preferred owner that is not yet loaded or already closed is ignored rather than used.
        if (preferred?.IsLoaded == true)
            return preferred;

        // Active window first (covers modals stacked on top of the main window).
        foreach (Window w in app.Windows)
        {
            if (w.IsActive && w.IsLoaded)
                return w;
        }

        var main = app.MainWindow;
        return main?.IsLoaded == true ? main : null;
    }

    private sealed class Host
    {
        public required Popup Popup { get; init; }
        public required StackPanel Stack { get; init; }
    }

    private static Host? EnsureHost(Window window)
    {
        // Each window gets exactly one host, so the event handlers below are attached once per
        // window.
        if (Hosts.TryGetValue(window, out var existing))
            return existing;

        // Right-to-left so Persian text and the icon order read correctly.
        var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };

        // Hit testing and focus are disabled so toasts never steal clicks or keyboard focus from
        // the window underneath.
        var popup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Placement = PlacementMode.Absolute,
            PopupAnimation = PopupAnimation.None,
            Focusable = false,
            IsHitTestVisible = false,
            Child = stack
        };

        var host = new Host { Popup = popup, Stack = stack };
        Hosts[window] = host;

        // Keep the toast anchored bottom-center as the window moves / resizes,
        // and tear the popup down when the window closes (no leaks).
        window.LocationChanged += (_, _) => Reposition(window, host);
        window.SizeChanged += (_, _) => Reposition(window, host);
        window.StateChanged += (_, _) => Reposition(window, host);
        // Removing the entry drops the dictionary's strong reference to the closed window; a later
        // toast for that window will not be anchored to it because ResolveWindow skips unloaded
        // windows.
        window.Closed += (_, _) =>
        {
            try { popup.IsOpen = false; } catch { /* already gone */ }
            Hosts.Remove(window);
        };

        return host;
    }

    /// <summary>Anchors the popup so its bottom-center sits ~40px above the window's bottom edge.</summary>
    private static void Reposition(Window window, Host host)
    {
        try
        {
            // The popup is absolutely placed in screen space, so a minimized window would
            // otherwise leave toasts floating on the desktop.
            if (!window.IsLoaded || window.WindowState == WindowState.Minimized)
            {
                host.Popup.IsOpen = false;
                return;
            }

            // Popup coordinates are device-independent; scale by DPI so the
            // toast lands on the physical bottom-center regardless of monitor.
            host.Stack.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // DesiredSize is only valid after Measure; unbounded size lets each toast take its
            // natural width, capped by MaxWidth 520.
            var size = host.Stack.DesiredSize;

            var origin = window.PointToScreen(new Point(0, 0));
            var dpi = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice
                      ?? Matrix.Identity;
            // PointToScreen returns device pixels. At 150% DPI a window origin of (300, 150)
            // pixels becomes (200, 100) in the units the popup offsets use.
            var scaled = dpi.Transform(origin);

            // Centers horizontally. A window 1000 wide with a 400-wide stack gives an offset of
            // origin + 300.
            host.Popup.HorizontalOffset = scaled.X + (window.ActualWidth - size.Width) / 2d;
            // The stack's bottom sits 40 units above the window's bottom edge, growing upward as
            // toasts stack.
            host.Popup.VerticalOffset = scaled.Y + window.ActualHeight - size.Height - 40;
        }
        catch
        {
            // Window may be mid-teardown; the toast is non-critical.
        }
    }

    // ------------------------------------------------------------------
    // Toast construction
    // ------------------------------------------------------------------

    private static Border BuildToast(string message, ToastKind kind)
    {
        // Warning uses the ordinary text brush instead of the on-primary brush, presumably against
        // a lighter background; any unknown kind renders as Info.
        var (borderKey, iconKey, textKey) = kind switch
        {
            ToastKind.Success => ("ToastSuccess", "IconSuccess", "TextOnPrimaryBrush"),
            ToastKind.Error => ("ToastError", "IconError", "TextOnPrimaryBrush"),
            ToastKind.Warning => ("ToastWarning", "IconWarning", "TextPrimaryBrush"),
            _ => ("ToastInfo", "IconInfo", "TextOnPrimaryBrush")
        };

        var border = new Border
        {
            Margin = new Thickness(0, 6, 0, 0),
            MaxWidth = 520,
            Opacity = 0,
            FlowDirection = FlowDirection.RightToLeft
        };

        if (TryFindResource(borderKey) is Style pillStyle)
            border.Style = pillStyle;

        // Starts 16 units low to match slideIn's start value; Animate casts RenderTransform to
        // TranslateTransform, so this type must stay.
        border.RenderTransform = new TranslateTransform(0, 16);
        border.RenderTransformOrigin = new Point(0.5, 0.5);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        // Status glyph (Segoe MDL2 Assets), colored by kind.
        if (TryFindResource(iconKey) is string glyph && glyph.Length > 0)
        {
            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = AppIcons.Font,
                FontSize = 16,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            if (TryFindResource(textKey) is Brush iconBrush)
                icon.Foreground = iconBrush;
            row.Children.Add(icon);
        }

        var text = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (TryFindResource("ToastText") is Style textStyle)
            text.Style = textStyle;
        if (TryFindResource(textKey) is Brush textBrush)
            text.Foreground = textBrush;
        row.Children.Add(text);

        border.Child = row;
        return border;
    }

    /// <summary>Reads a color/brush resource, returning null when the app is not ready.</summary>
    private static object? TryFindResource(string key)
    {
        try
        {
            return Application.Current?.TryFindResource(key);
        }
        catch
        {
            // Theme resources are not available yet — defaults still render.
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Animation
    // ------------------------------------------------------------------

    private static void Animate(Host host, Border toast, TimeSpan visibleFor)
    {
        var ease = new System.Windows.Media.Animation.CubicEase
        {
            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
        };

        // Fade + slide up on entrance (fade ~200ms).
        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = ease
        };
        var slideIn = new System.Windows.Media.Animation.DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = ease
        };

        toast.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        ((TranslateTransform)toast.RenderTransform).BeginAnimation(TranslateTransform.YProperty, slideIn);

        // One timer per toast; the countdown starts now, so the 200ms entrance overlaps the
        // visible duration rather than adding to it.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = visibleFor };
        timer.Tick += (_, _) =>
        {
            timer.Stop();

            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
                }
            };

            // A toast already evicted by the MaxVisible cap is not in Children, so Remove is a
            // no-op for it; the popup closes only when the last toast leaves.
            fadeOut.Completed += (_, _) =>
            {
                host.Stack.Children.Remove(toast);
                if (host.Stack.Children.Count == 0)
                    host.Popup.IsOpen = false;
            };

            toast.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        };
        timer.Start();
    }
}
