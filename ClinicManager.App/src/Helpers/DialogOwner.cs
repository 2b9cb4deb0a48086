using System.Linq;
using System.Windows;
using System.Windows.Interop;
using ClinicManager.App.Views;

namespace ClinicManager.App.Helpers;

/// <summary>
/// Chooses a live owner for child dialogs: the preferred window when it can
/// own the dialog, otherwise the main window, the application's MainWindow,
/// or the last window that has a handle.
/// </summary>
public static class DialogOwner
{
    public static Window For(Window dialog, Window? preferred = null)
    {
        if (CanOwn(dialog, preferred))
        {
            return preferred!;
        }

        var app = Application.Current;
        if (app == null)
        {
            // Without an Application the caller gets null despite the non-nullable return type.
            return null!;
        }

        var mainWindow = app.Windows.OfType<MainWindow>().FirstOrDefault(w => CanOwn(dialog, w));
        if (mainWindow != null)
        {
            // Points Application.MainWindow back at the real main window so later lookups through
            // app.MainWindow find a live window.
            RepairApplicationMainWindow(mainWindow);
            return mainWindow;
        }

        if (CanOwn(dialog, app.MainWindow))
        {
            return app.MainWindow!;
        }

        // Can still be null when no window has a handle yet.
        return app.Windows.OfType<Window>().LastOrDefault(w => CanOwn(dialog, w))!;
    }

    public static bool CanOwn(Window dialog, Window? candidate)
    {
        if (candidate == null || ReferenceEquals(candidate, dialog))
        {
            return false;
        }

        try
        {
            // A zero handle means the window was never shown or was already closed, so it cannot
            // serve as an owner.
            return new WindowInteropHelper(candidate).Handle != System.IntPtr.Zero;
        }
        catch
        {
            return false;
        }
    }

    private static void RepairApplicationMainWindow(Window main)
    {
        var app = Application.Current;
        if (app == null || ReferenceEquals(app.MainWindow, main))
        {
            return;
        }

        try
        {
            app.MainWindow = main;
        }
        catch
        {
            // Some hosts keep Application.Current without an owner we can
            // repair; direct window-to-window ownership still applies.
        }
    }
}
