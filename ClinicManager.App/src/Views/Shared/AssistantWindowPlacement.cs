using System.Windows;

namespace ClinicManager.App.Views.Shared;

/// <summary>
/// Default place of the assistant window: along the left edge of the screen's work area, full
/// height, so it stays beside the main window's content.
/// </summary>
internal static class AssistantWindowPlacement
{
    private const double Margin = 8;

    public static void Attach(Window window)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.SourceInitialized += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            window.Height = Math.Max(window.MinHeight, area.Height - 2 * Margin);
            window.Left = area.Left + Margin;
            window.Top = area.Top + Margin;
        };
    }
}
