/*
 * Maps key gestures to named actions across the app. A single lazily created instance registers
 * default gestures whose actions raise request events. Windows attached with AttachToWindow send
 * every PreviewKeyDown through ProcessKey, which runs the first matching action and marks the key
 * handled. GetAllShortcuts and FormatGesture turn the registry into readable entries for help
 * display. Event subscribers decide what each request does on the current screen.
 */
using System.Windows;
using System.Windows.Input;

namespace ClinicManager.App.Services;

/// <summary>
/// Centralized service for managing keyboard shortcuts application-wide
/// </summary>
public class KeyboardShortcutService
{
    /// <summary>
    /// Created on the first read of Instance through ??=, with no locking.
    /// </summary>
    private static KeyboardShortcutService? _instance;
    /// <summary>
    /// Registry from gesture to action, read by ProcessKey and GetAllShortcuts.
    /// </summary>
    private readonly Dictionary<KeyGesture, ShortcutAction> _shortcuts = new();

    public static KeyboardShortcutService Instance => _instance ??= new KeyboardShortcutService();

    // Global shortcut events
    public event EventHandler? GlobalSearchRequested;
    public event EventHandler? NewItemRequested;
    public event EventHandler? SaveRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? HelpRequested;
    public event EventHandler? RefreshRequested;
    public event EventHandler? PrintRequested;
    public event EventHandler? UndoRequested;
    public event EventHandler? RedoRequested;
    public event EventHandler? CloseRequested;

    private KeyboardShortcutService()
    {
        RegisterDefaultShortcuts();
    }

    /// <summary>
    /// Each default action raises a null-checked event, so a shortcut with no subscriber does
    /// nothing, yet ProcessKey still marks the key handled. F5 and Ctrl+R both raise
    /// RefreshRequested; Ctrl+Y and Ctrl+Shift+Z both raise RedoRequested.
    /// </summary>
    private void RegisterDefaultShortcuts()
    {
        // Global search: Ctrl+K
        Register(new KeyGesture(Key.K, ModifierKeys.Control), new ShortcutAction("جستجوی سراسری", "باز کردن پنجره جستجو",
            () => GlobalSearchRequested?.Invoke(this, EventArgs.Empty)));

        // Ctrl+N = جدید، Ctrl+S = ذخیره
        Register(new KeyGesture(Key.N, ModifierKeys.Control), new ShortcutAction("جدید", "ایجاد آیتم جدید (بسته به صفحه فعلی)",
            () => NewItemRequested?.Invoke(this, EventArgs.Empty)));

        Register(new KeyGesture(Key.S, ModifierKeys.Control), new ShortcutAction("ذخیره", "ذخیره تغییرات",
            () => SaveRequested?.Invoke(this, EventArgs.Empty)));

        // تنظیمات: Ctrl+,
        Register(new KeyGesture(Key.OemComma, ModifierKeys.Control), new ShortcutAction("تنظیمات", "باز کردن تنظیمات",
            () => SettingsRequested?.Invoke(this, EventArgs.Empty)));

        // راهنما: F1
        Register(new KeyGesture(Key.F1), new ShortcutAction("راهنما", "باز کردن راهنما",
            () => HelpRequested?.Invoke(this, EventArgs.Empty)));

        // به‌روزرسانی: F5 و Ctrl+R
        Register(new KeyGesture(Key.F5), new ShortcutAction("به‌روزرسانی", "به‌روزرسانی صفحه",
            () => RefreshRequested?.Invoke(this, EventArgs.Empty)));

        Register(new KeyGesture(Key.R, ModifierKeys.Control), new ShortcutAction("به‌روزرسانی", "به‌روزرسانی صفحه",
            () => RefreshRequested?.Invoke(this, EventArgs.Empty)));

        // چاپ: Ctrl+P
        Register(new KeyGesture(Key.P, ModifierKeys.Control), new ShortcutAction("چاپ", "چاپ صفحه فعلی",
            () => PrintRequested?.Invoke(this, EventArgs.Empty)));

        // برگرداندن: Ctrl+Z و از نو: Ctrl+Y و Ctrl+Shift+Z
        Register(new KeyGesture(Key.Z, ModifierKeys.Control), new ShortcutAction("برگرداندن", "برگرداندن آخرین تغییر",
            () => UndoRequested?.Invoke(this, EventArgs.Empty)));

        Register(new KeyGesture(Key.Y, ModifierKeys.Control), new ShortcutAction("از نو", "انجام مجدد تغییر",
            () => RedoRequested?.Invoke(this, EventArgs.Empty)));

        Register(new KeyGesture(Key.Z, ModifierKeys.Control | ModifierKeys.Shift), new ShortcutAction("از نو", "انجام مجدد تغییر",
            () => RedoRequested?.Invoke(this, EventArgs.Empty)));

        // بستن: Escape
        Register(new KeyGesture(Key.Escape), new ShortcutAction("بستن", "بستن پنجره/لغو عملیات",
            () => CloseRequested?.Invoke(this, EventArgs.Empty)));
    }

    /// <summary>
    /// Register a keyboard shortcut
    /// </summary>
    public void Register(KeyGesture gesture, ShortcutAction action)
    {
        // Removing by Key and Modifiers first keeps one entry per combination. A later Register
        // for the same keys, such as a screen rebinding Ctrl+S, replaces the default.
        Unregister(gesture);
        _shortcuts[gesture] = action;
    }

    /// <summary>
    /// Unregister a keyboard shortcut
    /// </summary>
    public void Unregister(KeyGesture gesture)
    {
        // The matches are copied to a list before removal, because the dictionary can't change
        // while its keys are being enumerated.
        var matches = _shortcuts.Keys
            .Where(g => g.Key == gesture.Key && g.Modifiers == gesture.Modifiers)
            .ToList();
        foreach (var existing in matches)
            _shortcuts.Remove(existing);
    }

    /// <summary>
    /// Process a key event and invoke the matching shortcut action
    /// </summary>
    public bool ProcessKey(KeyEventArgs e)
    {
        // Ignore screenshot keys (Print Screen, Win+Shift+S)
        if (e.Key == Key.Snapshot || e.Key == Key.PrintScreen ||
            e.Key == Key.S && e.KeyboardDevice.Modifiers == (ModifierKeys.Windows | ModifierKeys.Shift))
            return false;

        // Check for matching gesture
        foreach (var (gesture, action) in _shortcuts)
        {
            // KeyGesture.Matches decides with a null target, after the screenshot keys are
            // filtered out. The action runs before Handled is set, so an exception from it leaves
            // the event unhandled. Registered keys such as Escape are consumed in every attached
            // window.
            if (gesture.Matches(null, e))
            {
                action.Execute();
                e.Handled = true;
                return true;
            }
        }

        // False leaves e.Handled untouched, so the key continues to the focused control.
        return false;
    }

    /// <summary>
    /// Get all registered shortcuts for help display
    /// </summary>
    public IEnumerable<ShortcutInfo> GetAllShortcuts()
    {
        // Lazily evaluated, so each enumeration reads the current registry. The two Refresh and
        // the two Redo combinations appear as separate entries with the same name.
        return _shortcuts.Select(kvp => new ShortcutInfo(
            kvp.Value.Name,
            kvp.Value.Description,
            FormatGesture(kvp.Key)
        ));
    }

    /// <summary>
    /// Format a key gesture for display
    /// </summary>
    public static string FormatGesture(KeyGesture gesture)
    {
        // Builds strings such as Ctrl+Shift+Z: modifiers in the fixed order Ctrl, Alt, Shift, then
        // the key. A Windows modifier is not shown.
        var parts = new List<string>();

        if (gesture.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (gesture.Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (gesture.Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");

        parts.Add(FormatKey(gesture.Key));

        return string.Join("+", parts);
    }

    /// <summary>
    /// OEM keys become characters, so Ctrl+OemComma shows as Ctrl+,. Other keys use the enum name,
    /// such as F1 or Escape.
    /// </summary>
    private static string FormatKey(Key key)
    {
        // Convert special keys to readable symbols
        return key switch
        {
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            Key.OemPlus => "+",
            Key.OemMinus => "-",
            Key.OemQuestion => "/",
            Key.OemSemicolon => ";",
            Key.OemTilde => "`",
            Key.OemOpenBrackets => "[",
            Key.OemPipe => "\\",
            Key.OemCloseBrackets => "]",
            Key.OemQuotes => "'",
            _ => key.ToString()
        };
    }

    /// <summary>
    /// Attach the service to a window
    /// </summary>
    public void AttachToWindow(Window window)
    {
        // PreviewKeyDown tunnels, so shortcuts run before the focused control sees the key.
        // ProcessKey's return value is discarded, and e.Handled carries the result.
        window.PreviewKeyDown += (s, e) => ProcessKey(e);
    }
}

/// <summary>
/// Represents a shortcut action
/// </summary>
public class ShortcutAction
{
    /// <summary>
    /// Execute only calls this delegate, so any exception from it propagates to ProcessKey.
    /// </summary>
    private readonly Action _action;

    public string Name { get; }
    public string Description { get; }

    public ShortcutAction(string name, string description, Action action)
    {
        Name = name;
        Description = description;
        _action = action;
    }

    public void Execute()
    {
        _action();
    }
}

/// <summary>
/// Information about a shortcut for display purposes
/// </summary>
public record ShortcutInfo(string Name, string Description, string KeyGesture);
