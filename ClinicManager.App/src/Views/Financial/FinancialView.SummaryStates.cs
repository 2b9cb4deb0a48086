/*
 * Switches the financial page's figures, notes and lists into one of three display states: the
 * date range is invalid, the summary could not be produced, or a summary arrived that may be
 * partial. LoadAsync calls ShowRangeInvalid or ShowSummaryUnavailable in place of real figures. It
 * runs ApplyPartialDataBanner before filling the numbers of each summary it receives.
 * Section_Changed shows the panel of whichever section tab is checked, and the constructor also
 * calls it once.
 */
using System.Windows;
using System.Windows.Media;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Financial;

public partial class FinancialView
{
    private void ShowRangeInvalid()
    {
        // Figures show the NotAvailable dash rather than zero, so an invalid range is not read as
        // a period with no money movement.
        IncomeText.Text = NotAvailable;
        ExpenseText.Text = NotAvailable;
        NetText.Text = NotAvailable;
        // The neutral brush replaces the green or red brush that LoadAsync may have set, because
        // there is no net value to colour.
        NetText.Foreground = (Brush)FindResource("TextSecondaryBrush");
        NetHint.Text = "";
        PartialDataBanner.Visibility = Visibility.Collapsed;
        ExpensesScopeNote.Visibility = Visibility.Collapsed;

        OvIncomeText.Text = NotAvailable;
        OvDiscountText.Text = NotAvailable;
        OvExpenseText.Text = NotAvailable;
        OvSettlementsText.Text = NotAvailable;
        OvSalariesText.Text = NotAvailable;
        OvRefundsText.Text = NotAvailable;
        OvNetText.Text = NotAvailable;
        OvNetText.Foreground = (Brush)FindResource("TextSecondaryBrush");
        // Clearing a list and collapsing its empty-state text together leaves neither stale rows
        // nor a "nothing recorded" message that would be false here.
        CategoryList.ItemsSource = null;
        OverviewEmpty.Visibility = System.Windows.Visibility.Collapsed;

        // Unlike ShowSummaryUnavailable, this state also empties the expense and income lists,
        // since no range exists to list them for.
        ExpensesList.ItemsSource = null;
        ExpensesEmpty.Visibility = System.Windows.Visibility.Collapsed;
        IncomeList.ItemsSource = null;
        IncomeTotalText.Text = "";
        IncomeEmpty.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// The same reason text appears both under the net figure and in the banner, so it is visible
    /// in either section.
    /// </summary>
    private void ShowSummaryUnavailable(string reason)
    {
        IncomeText.Text = NotAvailable;
        ExpenseText.Text = NotAvailable;
        NetText.Text = NotAvailable;
        NetText.Foreground = (Brush)FindResource("TextSecondaryBrush");
        NetHint.Text = reason;
        // The partial-data banner is reused here to carry the error reason instead of the list of
        // unavailable components.
        PartialDataBanner.Visibility = System.Windows.Visibility.Visible;
        PartialDataText.Text = reason;
        ExpensesScopeNote.Visibility = System.Windows.Visibility.Collapsed;
        /// پنل و درآمد نامعتبرند؛ فهرست هزینه عمداً بازسازی نمی‌شود تا امکان ثبت
        /// هزینه جدید بسته نشود.
    }

    /// نوار هشدار وقتی بخشی از داده‌های مالی با سطح دسترسی فعلی روی این دستگاه
    /// نیست؛ در این حالت «پول بیرون» و «خالص» نمایش داده نمی‌شوند.
    private void ApplyPartialDataBanner(FinancialSummary summary)
    {
        // A complete summary hides both notes, which clears any banner left over from an earlier
        // partial load.
        if (!summary.IsPartial)
        {
            PartialDataBanner.Visibility = Visibility.Collapsed;
            ExpensesScopeNote.Visibility = Visibility.Collapsed;
            return;
        }

        PartialDataBanner.Visibility = Visibility.Visible;
        // The unavailable component names are joined with the Persian comma, so two components
        // appear as "A، B" inside the sentence.
        PartialDataText.Text =
            "با سطح دسترسی شما این بخش‌ها روی این دستگاه نگهداری نمی‌شوند: " +
            string.Join("، ", summary.UnavailableComponents) +
            ". به همین دلیل «هزینه (پول بیرون)» و «خالص» نمایش داده نمی‌شوند — نمایش آن‌ها با داده ناقص یک عدد غلط می‌ساخت. «درآمد» و «دریافت‌ها» کامل‌اند.";

        /// فقط وقتی هزینه‌ها کاملاً ناپیدا هستند، یادداشت دامنه فهرست هزینه نشان
        /// داده می‌شود.
        bool invisible = summary.Expenses is null;
        ExpensesScopeNote.Visibility = invisible ? Visibility.Visible : Visibility.Collapsed;
        if (invisible)
        {
            ExpensesScopeNote.Text =
                "این فهرست فقط هزینه‌هایی است که روی همین دستگاه ثبت شده‌اند. هزینه‌های ثبت‌شده توسط مدیر با سطح دسترسی شما همگام نمی‌شوند، پس این فهرست را «هزینه‌های کلینیک» فرض نکنید.";
        }
    }

    private void Section_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can run before the named panels are assigned, so it does nothing until
        // OverviewPanel exists.
        if (OverviewPanel == null) return;
        OverviewPanel.Visibility = TabOverview.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        IncomePanel.Visibility = TabIncome.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ExpensesPanel.Visibility = TabExpenses.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The monthly and share-report hosts are checked separately because they may still be
        // unassigned when the other panels already exist.
        if (MonthlyHost != null)
            MonthlyHost.Visibility = TabMonthly.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (ShareReportHost != null)
        {
            ShareReportHost.Visibility = TabShareReport.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            /// هر بار ورود به تب تازه می‌شود تا گزارش با تسویه‌های همین لحظه
            /// هماهنگ باشد.
            if (TabShareReport.IsChecked == true && _shareReport != null) _shareReport.RefreshAsync();
        }
        // Either settlement tab sets the hint screen to "monthly"; every other section uses
        // "financial".
        if (FinanceHint != null) FinanceHint.Screen = TabMonthly.IsChecked == true || TabShareReport.IsChecked == true ? "monthly" : "financial";
    }
}
