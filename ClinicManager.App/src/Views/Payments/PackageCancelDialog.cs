/*
 * Lets staff cancel the upcoming sessions of a package sale and choose a cash refund for each one.
 * The constructor builds one card per session whose date is now or later and whose status is
 * neither completed nor cancelled. Each card gets an amount box, and the box is paired with its
 * row in choices. SaveAsync reads every box, builds the cancel rows and sends them in a single
 * CancelAsync call. On success it sets DialogResult, so the opener can tell that a cancel went
 * through.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;
using ClinicManager.Services;
namespace ClinicManager.App.Views.Payments;

public sealed class PackageCancelDialog : Window {
    private readonly PackagePlanService service;
    private readonly PackageSaleDetails details;
    public Button SaveButton { get; }
    public StackPanel Body { get; } = new();
    public TextBlock ErrorText { get; } = PackageUi.Text("");
    /// <summary>
    /// Pairs each cancellable session with the box holding its refund amount. SaveAsync turns these
    /// pairs, in order, into the rows it submits.
    /// </summary>
    private readonly List<(PackageAppointmentSummary Row, TextBox Input)> choices = [];
    public PackageCancelDialog(PackagePlanService service, PackageSaleDetails details) {
        this.service = service; this.details = details;
        PackageUi.Window(this, "لغو پکیج", 720, 700);
        var grid = new Grid { Margin = new Thickness(24) };
        grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Body.Children.Add(PackageUi.Text("لغو جلسه‌های پیش‌رو", 23, true));
        Body.Children.Add(PackageUi.Text("جلسه‌های انجام‌شده حفظ می‌شوند. برای هر جلسه مبلغ عودت را انتخاب کنید؛ صفر یعنی بدون عودت.", 14));
        // Same upcoming filter as the cancel button in PackageDetailsDialog, so that button only
        // appears when at least one card will be built here.
        foreach (var row in details.Rows.Where(r => r.Appointment.DateTime >= Core.Time.ClinicClock.Now && r.Appointment.Status is not "completed" and not "cancelled")) {
            var box = new StackPanel() {Children = {
                PackageUi.Text("جلسه " + TomanText.ToPersianDigits(row.Appointment.PackageSeq.GetValueOrDefault().ToString()) + " — " + Helpers.PersianCalendarHelper.FormatShortDate(row.Appointment.AppointmentDate), 17, true),
                PackageUi.Text("قابل عودت: " + PackageUi.Money(Math.Max(0, row.Paid - row.Refunded))),
            }};
            // Starts at zero in Persian digits. SaveAsync converts the text to Latin digits before
            // parsing, so both digit forms are accepted.
            var input = new TextBox { Text = "۰", Height = 40, Width = 180, HorizontalAlignment = HorizontalAlignment.Right };
            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            bar.Children.Add(input);
            // Writes Paid minus Refunded in invariant form. For example, Paid 500000 and Refunded
            // 120000 give "400000". This value is not clamped at zero, unlike the amount shown
            // above it.
            bar.Children.Add(PackageUi.Button("عودت کامل", (_, _) => input.Text = (row.Paid - row.Refunded).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            bar.Children.Add(PackageUi.Button("بدون عودت", (_, _) => input.Text = "۰"));
            box.Children.Add(bar);
            choices.Add((row, input)); Body.Children.Add(PackageUi.Card(box));
        }
        // Row 0 takes the remaining height and scrolls the cards. Row 1 sizes to the footer, which
        // keeps the footer and its buttons always visible.
        grid.Children.Add(new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var foot = new StackPanel();
        foot.Children.Add(PackageUi.Text("با ثبت، عودت نقدی انتخاب‌شده پرداخت‌شده ثبت می‌شود.", 14));
        foot.Children.Add(ErrorText);
        var bar2 = new StackPanel { Orientation = Orientation.Horizontal };
        SaveButton = PackageUi.Button("ثبت لغو و عودت انتخاب‌شده", async (_, _) => await SaveAsync(), true);
        bar2.Children.Add(SaveButton); bar2.Children.Add(PackageUi.Button("بستن", (_, _) => Close())); foot.Children.Add(bar2);
        Grid.SetRow(foot, 1); grid.Children.Add(foot); Content = grid;
    }
    public async Task SaveAsync() {
        SaveButton.IsEnabled = false;
        try {
            // Parses with NumberStyles.Number and InvariantCulture, so "1,500" is read as 1500.
            // Any box that fails to parse throws. Because ToList runs before CancelAsync, one bad
            // entry stops the whole save before anything reaches the service.
            var rows = choices.Select(c => decimal.TryParse(Core.Helpers.InputParsing.ToLatinDigits(c.Input.Text), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount)
                    ? new PackageCancelRow(c.Row.Appointment.Id, c.Row.Appointment.Version, amount) : throw new InvalidOperationException("مبلغ عودت را درست وارد کنید")).ToList();
            // Sends the package and appointment versions as loaded when the dialog opened, with
            // "cash" as the refund method. If there are no cards, an empty row list is sent.
            await service.CancelAsync(details.Package.Id, details.Package.Version, rows, "cash", App.Current.GetService<IAppointmentService>(), App.Current.GetService<IRefundService>());
            // Setting DialogResult closes the window and makes ShowDialog return true.
            // PackageDetailsDialog reloads only on that result.
            DialogResult = true;
        } catch (Exception ex) { ErrorText.Text = PackageUi.Error(ex); }
        finally { SaveButton.IsEnabled = true; }
    }
}
