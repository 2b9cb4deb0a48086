/*
 * Provides shared helpers for the payments views. They map exceptions to user-facing messages,
 * format amounts with a currency suffix, and build styled text blocks, buttons and cards. They
 * also configure dialog windows. Colors and styles are bound by resource key instead of fixed
 * values, so the controls follow whatever brushes and styles the application resources define.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Infrastructure;

namespace ClinicManager.App.Views.Payments;

internal static class PackageUi
{
    public static string Error(Exception exception)
        => UserFacingError.Safe(exception, "عملیات انجام نشد؛ دوباره تلاش کنید.");

    public static string Money(decimal amount)
        => ClinicManager.Core.Money.TomanText.Grouped(amount) + " تومان";

    public static TextBlock Text(string value, double size = 14, bool heading = false)
    {
        var text = new TextBlock
        {
            Text = value,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 5, 0, 5),
            FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal
        };
        // A resource reference is used instead of a brush value, so the text color updates if the
        // resource is replaced later.
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        return text;
    }

    public static Button Button(string label, RoutedEventHandler click, bool primary = false)
    {
        var button = new Button
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 100,
            Height = 40,
            Padding = new(14, 6, 14, 6),
            Margin = new(4),
        };
        // The style is chosen by key, and the primary flag selects the emphasized button style.
        button.SetResourceReference(FrameworkElement.StyleProperty,
            primary ? "ButtonPrimary" : "ButtonSecondary");
        button.Click += click;
        return button;
    }

    public static Border Card(UIElement content)
    {
        var card = new Border
        {
            Child = content,
            Padding = new(16),
            Margin = new(0, 5, 0, 5),
            CornerRadius = new(12)
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        return card;
    }

    public static void Window(Window window, string title, double width, double height)
    {
        window.Title = title; window.Width = width; window.Height = height;
        // The window is capped at the screen work area minus 24 pixels on each axis, so a large
        // requested width or height still fits on screen.
        window.MaxHeight = SystemParameters.WorkArea.Height - 24;
        window.MaxWidth = SystemParameters.WorkArea.Width - 24;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Right-to-left flow matches the Persian text used throughout these views.
        window.FlowDirection = FlowDirection.RightToLeft;
        window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
        window.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
        window.FontSize = 14;
    }
}
