/*
 * ConfirmDialog wraps MessageDialog.CreateConfirm. It builds the dialog and restyles its glyph,
 * icon colours and confirm button from resource keys picked by ConfirmType. It then sets the owner
 * through DialogOwner.For and shows the dialog modally. When MessageDialog.TestInterceptor is set,
 * its answer is returned without creating a window. The three helpers fix the texts and the type
 * for common prompts.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.App.Views.Shared;

public enum ConfirmType
{
    Question,
    Warning,
    Danger,
    Info
}

/// <summary>
/// Yes/no question in the confirm form of MessageDialog; the type sets the icon and the colour of
/// the confirm button. Returns true only when the confirm button was pressed.
/// </summary>
public static class ConfirmDialog
{
    public static bool Show(
        string message,
        string title = "تأیید",
        string confirmText = "تأیید",
        string cancelText = "انصراف",
        ConfirmType type = ConfirmType.Question,
        Window? owner = null)
    {
        if (MessageDialog.TestInterceptor != null)
        {
            // Only the message reaches the interceptor; title, button texts, type and owner are
            // ignored.
            return MessageDialog.TestInterceptor(message);
        }
        var dialog = MessageDialog.CreateConfirm(message, title, confirmText, cancelText);
        // Question keeps the neutral "?" that CreateConfirm sets.
        var (glyph, iconBackKey, buttonStyleKey) = type switch
        {
            ConfirmType.Danger => ("!", "ErrorBrush", "ButtonDanger"),
            ConfirmType.Warning => ("!", "WarningBrush", "ButtonWarning"),
            ConfirmType.Info => ("i", "PrimaryBrush", "ButtonPrimary"),
            _ => ("?", "WarningBrush", "ButtonPrimary"),
        };
        dialog.IconGlyph = glyph;
        // FindResource throws if a key cannot be found, so every key in the switch must be
        // resolvable from the dialog.
        dialog.IconBorder.Background = (System.Windows.Media.Brush)dialog.FindResource(iconBackKey);
        // Danger and Info icons get the on-primary text brush; Question and Warning use the
        // primary text brush.
        dialog.IconText.Foreground = (System.Windows.Media.Brush)dialog.FindResource(
            type is ConfirmType.Danger or ConfirmType.Info ? "TextOnPrimaryBrush" : "TextPrimaryBrush");
        dialog.OkButton.Style = (Style)dialog.FindResource(buttonStyleKey);
        dialog.Owner = Helpers.DialogOwner.For(dialog, owner);
        // ShowDialog yields null or false for any close other than confirm, and both become false.
        return dialog.ShowDialog() == true;
    }

    public static bool ShowDelete(string itemName, Window? owner = null)
        => Show($"«{itemName}» حذف شود؟ این کار برگشت‌پذیر نیست.", "حذف", "حذف", "انصراف", ConfirmType.Danger, owner);

    public static bool ShowExit(Window? owner = null)
        => Show("آیا می‌خواهید از برنامه خارج شوید؟", "خروج", "خروج", "انصراف", ConfirmType.Question, owner);

    public static bool ShowUnsavedChanges(Window? owner = null)
        => Show("تغییرات ذخیره نشده‌اند و از بین می‌روند. ادامه می‌دهید؟", "تغییرات ذخیره نشده", "ادامه بدون ذخیره", "انصراف", ConfirmType.Warning, owner);
}
