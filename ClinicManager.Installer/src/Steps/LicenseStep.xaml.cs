/*
 * License page whose only logic is IsAccepted: it is true only while the acceptance check box is
 * checked, and an indeterminate state counts as not accepted.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.Installer.Steps;

public partial class LicenseStep : UserControl
{
    public bool IsAccepted => AcceptCheckBox.IsChecked == true;

    public LicenseStep()
    {
        InitializeComponent();
    }

    private void AcceptCheckBox_CheckChanged(object sender, RoutedEventArgs e)
    {
    }
}
