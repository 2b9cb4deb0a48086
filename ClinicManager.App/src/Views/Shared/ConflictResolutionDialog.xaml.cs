using System.Windows;
using ClinicManager.App.ViewModels;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Sync;

namespace ClinicManager.App.Views.Shared;

/// <summary>
/// Asks which version of a record edited both here and on the server stays; the view model
/// resolves the conflict and then closes the dialog.
/// </summary>
public partial class ConflictResolutionDialog : Window
{
    private ConflictResolutionDialog(ConflictResolutionViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, resolved) =>
        {
            DialogResult = resolved;
            Close();
        };
    }

    /// <summary>Opens the dialog, owned by the main window.</summary>
    public static void Show(IOfflineFirstService offlineFirst, SyncConflict conflict)
    {
        var dialog = new ConflictResolutionDialog(new ConflictResolutionViewModel(offlineFirst, conflict));
        dialog.Owner = Helpers.DialogOwner.For(dialog);
        dialog.ShowDialog();
    }
}
