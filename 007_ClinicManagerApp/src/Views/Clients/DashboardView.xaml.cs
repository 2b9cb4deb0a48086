using System;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.ViewModels;

namespace ClinicManager.App.Views.Clients
{
    /// <summary>
    /// The first page MainWindow opens: today's figures, admin tasks and recent activity from
    /// <see cref="DashboardViewModel"/>.
    /// </summary>
    public partial class DashboardView : Page
    {
        private readonly DashboardViewModel _viewModel;

        public DashboardView()
        {
            InitializeComponent();
            _viewModel = App.Current.GetService<DashboardViewModel>();
            DataContext = _viewModel;
            Loaded += async (_, _) => await _viewModel.LoadDataCommand.ExecuteAsync(null);
        }

        /// <summary>
        /// An admin task names the page that resolves it ("Settings", "Debtors"); MainWindow opens it.
        /// </summary>
        private void AdminTask_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is string target
                && Enum.TryParse<AppPage>(target, out var page)
                && Window.GetWindow(this) is MainWindow mainWindow)
            {
                mainWindow.NavigateTo(page);
            }
        }
    }
}
