/*
 * Declares user dialogs: four message kinds with fixed default titles, and confirmation prompts
 * that return a bool.
 */
namespace ClinicManager.Core.Interfaces;

public interface IDialogService
{
    void ShowSuccess(string message, string title = "موفقیت");

    void ShowError(string message, string title = "خطا");

    void ShowWarning(string message, string title = "هشدار");

    void ShowInfo(string message, string title = "اطلاعات");

    bool ShowConfirm(string message, string title = "تأیید");

    /// <summary>
    /// The delete, exit and unsaved-changes confirms take at most an item name, leaving the wording
    /// to the implementation.
    /// </summary>
    bool ShowDeleteConfirm(string itemName);

    bool ShowExitConfirm();

    bool ShowUnsavedChangesConfirm();

    bool ShowWarningConfirm(string message, string title = "هشدار");
}
