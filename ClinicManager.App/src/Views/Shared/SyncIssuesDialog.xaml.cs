/*
 * A modal window listing sync problems through a view model built on the offline-first service.
 * Its constructor is private, so it can only be opened through the static Show method. Data is
 * loaded once the window has loaded. The held-changes button closes this window and then sends the
 * main window to the held-changes page.
 */
using System.Windows;
using System.Windows.Input;
using ClinicManager.App.ViewModels;
using ClinicManager.Core.Help;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.App.Views.Shared;

public partial class SyncIssuesDialog : Window
{
    private readonly SyncIssuesViewModel _viewModel;

    private SyncIssuesDialog(SyncIssuesViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Ties the help hint for held changes to this window.
        new AssistantPageHint(HelpPageKey.HeldChanges, "عملیات همگام‌نشده و تغییرات نگه‌داشته", "sync").Track(this);

        // Loading waits for the Loaded event, so the window is shown before the async fetch fills
        // it.
        Loaded += async (_, _) => await _viewModel.LoadAsync();
    }

    /// <summary>opens the dialog, owned by the active main window.</summary>
    public static void Show(IOfflineFirstService offlineFirst, Window? owner = null)
    {
        // If no owner is passed, the application's main window is used; this can still be null.
        var dialog = new SyncIssuesDialog(new SyncIssuesViewModel(offlineFirst))
        {
            Owner = owner ?? Application.Current?.MainWindow
        };
        // Blocks until the user closes the window.
        dialog.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenHeldChanges_Click(object sender, RoutedEventArgs e)
    {
        // hand off to the dedicated held-changes view - it owns the discard
        // bookkeeping (stopping the resend retry and reconciling queue/held stores).
        var target = Owner as MainWindow ?? Application.Current?.MainWindow as MainWindow;
        // The dialog closes first; if neither the owner nor the main window is a MainWindow, no
        // navigation happens.
        Close();
        if (target == null)
            return;

        target.NavigateTo(AppPage.HeldChanges);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }
}
