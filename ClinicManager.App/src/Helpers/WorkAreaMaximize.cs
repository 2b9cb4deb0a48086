using System.Windows;

namespace ClinicManager.App.Helpers;

/// <summary>
/// A window without system chrome (WindowStyle None) covers the taskbar when maximized; this
/// keeps it within the screen's work area.
/// </summary>
public static class WorkAreaMaximize
{
    public static void Attach(Window window)
    {
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState != WindowState.Maximized) return;
            var area = SystemParameters.WorkArea;
            window.MaxWidth = area.Width;
            window.MaxHeight = area.Height;
        };
    }
}
