/*
 * Exposes a page's help key, title, page name and optional record id to the assistant. Track
 * registers this hint with the visible main window while a window is loaded, and releases it when
 * that window closes. ConfirmedServerId gives a record's id only when it is known to be synced
 * with the server.
 */
using System.Runtime.InteropServices;
using System.Windows;
using ClinicManager.Core.Help;
using ClinicManager.Core.Sync;

namespace ClinicManager.App.Views.Shared;

internal sealed record AssistantPageHint(HelpPageKey Key, string Title, string Page, int? EntityId = null)
{
    /// <summary>
    /// Returns the id only if it is positive, the status is Synced and LastSyncedAt is set. For
    /// example, a record with id 5 whose status is not Synced yields null.
    /// </summary>
    internal static int? ConfirmedServerId(ISyncable record) =>
        record.Id > 0 && record.SyncStatus == SyncStatus.Synced && record.LastSyncedAt != null
            ? record.Id
            : null;

    internal void Track(Window view)
    {
        IDisposable? registration = null;
        view.Loaded += (_, _) =>
        {
            // Loaded can fire more than once, so the hint is pushed at most once per window. If no
            // main window was visible, registration stays null and the next Loaded tries again.
            if (registration is not null)
            {
                return;
            }
            var owner = System.Windows.Application.Current?.Windows
                .OfType<MainWindow>().FirstOrDefault(window => window.IsVisible);
            registration = owner?.PushAssistantPage(this);
        };
        view.Closed += (_, _) => registration?.Dispose();
    }

    internal static void KeepAssistantAvailable(AssistantWindow window)
    {
        // The handle is zero until the native window exists, and then nothing is done.
        var parent = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (parent != IntPtr.Zero)
        {
            EnableWindow(parent, true);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool EnableWindow(IntPtr hwnd, bool enabled);
}
