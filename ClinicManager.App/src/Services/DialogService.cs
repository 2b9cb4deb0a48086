/*
 * Implements IDialogService with the shared message and confirm dialogs. Each method marshals onto
 * the application dispatcher with Invoke, so it can be called from any thread and returns only
 * after the dialog call finishes. Each dialog is owned by the window that GetOwnerWindow picks.
 */
using System.Windows;
using System.Windows.Threading;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.App.Services;

public class DialogService : IDialogService
{
    public void ShowSuccess(string message, string title = "موفقیت")
    {
        // Invoke runs synchronously on the UI thread; when called from that thread, the delegate
        // runs directly.
        Application.Current.Dispatcher.Invoke(() =>
        {
            MessageDialog.ShowSuccess(message, title, GetOwnerWindow());
        });
    }

    public void ShowError(string message, string title = "خطا")
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            MessageDialog.ShowError(message, title, GetOwnerWindow());
        });
    }

    public void ShowWarning(string message, string title = "هشدار")
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            MessageDialog.ShowWarning(message, title, GetOwnerWindow());
        });
    }

    public void ShowInfo(string message, string title = "اطلاعات")
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            MessageDialog.ShowInfo(message, title, GetOwnerWindow());
        });
    }

    public bool ShowConfirm(string message, string title = "تأیید")
    {
        // Confirm methods return the dialog's bool through Invoke. ShowConfirm uses the Question
        // style and ShowWarningConfirm the Warning style, with the same button labels.
        return Application.Current.Dispatcher.Invoke(() =>
            ConfirmDialog.Show(message, title, "تأیید", "انصراف", ConfirmType.Question, GetOwnerWindow()));
    }

    public bool ShowDeleteConfirm(string itemName)
    {
        return Application.Current.Dispatcher.Invoke(() =>
            ConfirmDialog.ShowDelete(itemName, GetOwnerWindow()));
    }

    public bool ShowExitConfirm()
    {
        return Application.Current.Dispatcher.Invoke(() =>
            ConfirmDialog.ShowExit(GetOwnerWindow()));
    }

    public bool ShowUnsavedChangesConfirm()
    {
        return Application.Current.Dispatcher.Invoke(() =>
            ConfirmDialog.ShowUnsavedChanges(GetOwnerWindow()));
    }

    public bool ShowWarningConfirm(string message, string title = "هشدار")
    {
        return Application.Current.Dispatcher.Invoke(() =>
            ConfirmDialog.Show(message, title, "تأیید", "انصراف", ConfirmType.Warning, GetOwnerWindow()));
    }

    /// <summary>
    /// Returns the first active window, or else MainWindow, which can be null. Any exception while
    /// reading the window list also gives null, leaving the dialog without an owner.
    /// </summary>
    private static Window? GetOwnerWindow()
    {
        try
        {
            // Find the currently active window
            foreach (Window window in Application.Current.Windows)
            {
                if (window.IsActive)
                    return window;
            }

            // Fallback to main window
            return Application.Current.MainWindow;
        }
        catch
        {
            return null;
        }
    }
}
