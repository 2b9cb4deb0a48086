/*
 * Final wizard page whose close button raises LaunchRequested when the launch box is ticked and
 * CloseRequested otherwise; the hosting window decides what each does.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.Installer.Steps;

public partial class FinishStep : UserControl
{
    public event Action? CloseRequested;
    public event Action? LaunchRequested;

    public FinishStep()
    {
        InitializeComponent();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so an unset box counts as unticked.
        if (ChkLaunchApp.IsChecked == true)
        {
            LaunchRequested?.Invoke();
        }
        else
        {
            CloseRequested?.Invoke();
        }
    }
}
