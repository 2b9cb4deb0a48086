using System.Windows;
using System.Windows.Controls;
using ClinicManager.Api;
using ClinicManager.App.ViewModels;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Therapists;

/// <summary>
/// The therapists page MainWindow opens: the list, search and filter, and the selected
/// therapist's stats, commission history, settlements and documents, all from
/// <see cref="TherapistsViewModel"/>.
/// </summary>
public partial class TherapistsView : Page
{
    private readonly TherapistsViewModel _viewModel;

    public TherapistsView()
    {
        InitializeComponent();
        // The view model gets its four services from the application's container. The page binds
        // to it as its DataContext, so the markup reads everything from the view model.
        _viewModel = new TherapistsViewModel(
            App.Current.GetService<ITherapistService>(),
            App.Current.GetService<IFileService>(),
            App.Current.GetService<IOfflineFirstService>(),
            App.Current.GetService<ISyncService>());
        DataContext = _viewModel;
    }

    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.LoadTherapistsCommand.ExecuteAsync(null);
    }

    private void TherapistList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern match skips a cleared selection, where SelectedItem is null, so the select
        // command never receives null.
        if (TherapistList.SelectedItem is Therapist therapist)
        {
            _viewModel.SelectTherapistCommand.Execute(therapist);
        }
    }

    private void SurveyResponses_Click(object sender, RoutedEventArgs e)
    {
        // The row button's Tag carries its Therapist. A button without one does nothing.
        if (sender is not Button { Tag: Therapist therapist }) return;

        // The dialog's owner is the window hosting this page, because a Page is not a window
        // itself.
        var dialog = new TherapistSurveyResponsesDialog(App.Current.GetService<IApiClient>(), therapist.Id, therapist.FullName)
        {
            Owner = Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }
}
