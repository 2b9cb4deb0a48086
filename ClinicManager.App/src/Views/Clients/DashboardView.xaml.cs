using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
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
            Loaded += async (_, _) =>
            {
                await _viewModel.LoadDataCommand.ExecuteAsync(null);
                // The revenue texts are computed from the revenue figures and raise no change of
                // their own, so they are read again once the figures are loaded.
                foreach (var text in new[] { TodayRevenueText, WeekRevenueText, MonthRevenueText })
                    BindingOperations.GetBindingExpression(text, TextBlock.TextProperty)?.UpdateTarget();
            };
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
