/*
 * Asks the user to choose a destination workshop for moving the named person. The caller supplies
 * the candidate workshops, and SelectedWorkshop is set only when the dialog closes with
 * DialogResult true.
 */
using ClinicManager.App.Helpers;
using ClinicManager.App.ViewModels;
using ClinicManager.Core.Models;
using System.Windows;

namespace ClinicManager.App.Views.Workshops;

/// <summary>
/// دیالوگ انتخاب کارگاه مقصد برای انتقال شخص مراجع.
/// </summary>
public partial class WorkshopPickerDialog : Window
{
    public Workshop? SelectedWorkshop { get; private set; }

    public WorkshopPickerDialog(string personName, IReadOnlyList<Workshop> destinations)
    {
        InitializeComponent();
        TxtPerson.Text = $"«{personName}» به کدام کارگاه منتقل شود؟";
        CmbWorkshops.ItemsSource = destinations;
        // The first destination is preselected. With an empty list nothing is selected, and
        // Confirm shows an error instead of closing.
        if (destinations.Count > 0) CmbWorkshops.SelectedIndex = 0;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (CmbWorkshops.SelectedItem is not Workshop target)
        {
            Shared.MessageDialog.ShowError("کارگاه مقصد را انتخاب کنید.", "خطا");
            return;
        }

        SelectedWorkshop = target;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
