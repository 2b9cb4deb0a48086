/*
 * Declares application-wide routed commands, each with a Persian display text, a command name and
 * default key gestures. The gestures live on the command itself, so a shortcut is honoured
 * wherever focus sits inside an element that has a CommandBinding for that command; without such a
 * binding the shortcut does nothing. Buttons and menu items bound to the same field reach the same
 * handler. The Ctrl+1 to Ctrl+5 gestures sit on Clients, Appointments, Sessions, Payments and
 * Reports, in that order.
 */
using System.Windows.Input;

namespace ClinicManager.App.Commands;

/// <summary>
/// Defines global commands used throughout the application.
/// </summary>
public static class GlobalCommands
{
    /// <summary>
    /// Each constructor takes, in order, the display text, the command's Name, the owner type and
    /// the gestures that invoke it.
    /// </summary>
    public static readonly RoutedUICommand GlobalSearch = new RoutedUICommand(
        "جستجوی سراسری",
        nameof(GlobalSearch),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.K, ModifierKeys.Control)
        });

    public static readonly RoutedUICommand New = new RoutedUICommand(
        "جدید",
        nameof(New),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.N, ModifierKeys.Control)
        });

    public static readonly RoutedUICommand Save = new RoutedUICommand(
        "ذخیره",
        nameof(Save),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.S, ModifierKeys.Control)
        });

    /// <summary>
    /// OemComma is the main-keyboard comma key, giving Ctrl+, as the shortcut.
    /// </summary>
    public static readonly RoutedUICommand Settings = new RoutedUICommand(
        "تنظیمات",
        nameof(Settings),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.OemComma, ModifierKeys.Control)
        });

    public static readonly RoutedUICommand Help = new RoutedUICommand(
        "راهنما",
        nameof(Help),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.F1)
        });

    /// <summary>
    /// Two gestures map to the same command: F5 and Ctrl+R. The text contains U+200C, a zero-width
    /// non-joiner, as Persian spelling needs.
    /// </summary>
    public static readonly RoutedUICommand Refresh = new RoutedUICommand(
        "به\u200Cروزرسانی",
        nameof(Refresh),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.F5),
            new KeyGesture(Key.R, ModifierKeys.Control)
        });

    public static readonly RoutedUICommand Print = new RoutedUICommand(
        "چاپ",
        nameof(Print),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.P, ModifierKeys.Control)
        });

    /// <summary>
    /// This is a separate command from the built-in ApplicationCommands.Undo, so a binding for one
    /// does not handle the other.
    /// </summary>
    public static readonly RoutedUICommand Undo = new RoutedUICommand(
        "برگرداندن",
        nameof(Undo),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.Z, ModifierKeys.Control)
        });

    /// <summary>
    /// Both Ctrl+Y and Ctrl+Shift+Z trigger Redo.
    /// </summary>
    public static readonly RoutedUICommand Redo = new RoutedUICommand(
        "از نو",
        nameof(Redo),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.Y, ModifierKeys.Control),
            new KeyGesture(Key.Z, ModifierKeys.Control | ModifierKeys.Shift)
        });

    /// <summary>
    /// Unlike most commands here, Close, Delete and Edit use bare keys with no modifier.
    /// </summary>
    public static readonly RoutedUICommand Close = new RoutedUICommand(
        "بستن",
        nameof(Close),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.Escape)
        });

    public static readonly RoutedUICommand Delete = new RoutedUICommand(
        "حذف",
        nameof(Delete),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.Delete)
        });

    public static readonly RoutedUICommand Edit = new RoutedUICommand(
        "ویرایش",
        nameof(Edit),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.Enter)
        });

    public static readonly RoutedUICommand Home = new RoutedUICommand(
        "صفحه اصلی",
        nameof(Home),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.H, ModifierKeys.Control)
        });

    /// <summary>
    /// D1 is the top-row digit key, not NumPad1, so Ctrl with the keypad 1 does not trigger this.
    /// </summary>
    public static readonly RoutedUICommand Clients = new RoutedUICommand(
        "مراجعین",
        nameof(Clients),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.D1, ModifierKeys.Control)
        });

    public static readonly RoutedUICommand Appointments = new RoutedUICommand(
        "نوبت\u200Cها",
        nameof(Appointments),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.D2, ModifierKeys.Control)
        });

    public static readonly RoutedUICommand Sessions = new RoutedUICommand(
        "جلسات",
        nameof(Sessions),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.D3, ModifierKeys.Control)
        });

    /// <summary>
    /// Name is "Debtors", not the field name Payments; the other commands pass nameof of their
    /// field.
    /// </summary>
    public static readonly RoutedUICommand Payments = new RoutedUICommand(
        "بدهکاران",
        "Debtors",
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.D4, ModifierKeys.Control)
        });

    public static readonly RoutedUICommand Reports = new RoutedUICommand(
        "گزارش\u200Cها",
        nameof(Reports),
        typeof(GlobalCommands),
        new InputGestureCollection
        {
            new KeyGesture(Key.D5, ModifierKeys.Control)
        });
}
