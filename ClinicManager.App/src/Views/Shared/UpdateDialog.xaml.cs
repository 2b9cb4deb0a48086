/*
 * Shows an update view model in a HandyControl window and closes with whatever result the view
 * model reports through CloseRequested. Links in its content open through the system shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using ClinicManager.App.ViewModels;

namespace ClinicManager.App.Views.Shared;

public partial class UpdateDialog : HandyControl.Controls.Window
{
    public UpdateDialog()
    {
        InitializeComponent();
    }

    public UpdateDialog(UpdateDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;

        // The result from the view model is passed straight to DialogResult before the window
        // closes.
        viewModel.CloseRequested += (_, result) =>
        {
            DialogResult = result;
            Close();
        };
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute makes the system open the URL with its default handler instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // ignore navigation failures
        }
        // The event is marked handled even when opening fails, so the hyperlink does not try to
        // navigate itself.
        e.Handled = true;
    }
}
