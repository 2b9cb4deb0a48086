/*
 * Shows one package sale: its counts, money received and refunded, notes, and a card for each
 * session, with actions that depend on the package and the user. The constructor builds only an
 * empty shell and a close button. The real content comes from ReloadAsync, which runs when the
 * window loads and again after each action. Each reload fetches fresh details and rebuilds the
 * body and footer from scratch, so buttons always hold the latest Version. Packages that are not
 * per-session are shown read-only, with no save, delete or cancel actions.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;
using ClinicManager.Services;
namespace ClinicManager.App.Views.Payments;

public sealed class PackageDetailsDialog : Window {
    private readonly PackagePlanService service;
    private readonly int id;
    public StackPanel Body { get; } = new();
    public StackPanel FooterActions { get; } = new() { Orientation = Orientation.Horizontal };
    public TextBlock ErrorText { get; } = PackageUi.Text("");
    /// <summary>
    /// Keeps only the package id and fetches the details on load, so a reopened dialog always shows
    /// current data rather than a copy from its caller.
    /// </summary>
    public PackageDetailsDialog(PackagePlanService service, int id) {
        this.service = service; this.id = id;
        PackageUi.Window(this, "جزئیات پکیج", 740, 750);
        var grid = new Grid { Margin = new Thickness(24) };
        grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var foot = new StackPanel(); foot.Children.Add(ErrorText); foot.Children.Add(FooterActions);
        FooterActions.Children.Add(PackageUi.Button("بستن", (_, _) => Close()));
        Grid.SetRow(foot, 1); grid.Children.Add(foot); Content = grid;
        Loaded += async (_, _) => await ReloadAsync();
    }
    public async Task ReloadAsync() {
        try {
            // Details are fetched before anything is cleared. If the fetch throws, the old content
            // stays on screen and the catch shows the error.
            var details = await service.DetailsAsync(id);
            Body.Children.Clear(); FooterActions.Children.Clear();
            // Clearing the footer also removes the close button added in the constructor, so it is
            // added again here.
            FooterActions.Children.Add(PackageUi.Button("بستن", (_, _) => Close()));
            Body.Children.Add(PackageUi.Text(details.Package.Name, 24, true));
            Body.Children.Add(PackageUi.Text(details.Package.ClientName ?? "", 14));
            if (!details.Package.IsPerSession) Body.Children.Add(PackageUi.Text("پکیج قدیمی — جلسه‌ها را از تقویم مدیریت کنید.", 14));
            Body.Children.Add(PackageUi.Text($"{Digits(details.Done)} انجام شده، {Digits(details.Upcoming)} پیش‌رو، {Digits(details.Cancelled)} لغو شده، {Digits(details.NoShow)} عدم حضور", 14));
            Body.Children.Add(PackageUi.Text("دریافت " + PackageUi.Money(details.MoneyPaid) + "؛ عودت " + PackageUi.Money(details.MoneyRefunded), 17, true));
            var notes = new TextBox { Text = details.Package.Notes ?? "", IsReadOnly = !details.Package.IsPerSession, MaxLength = 2000, Height = 58, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            Body.Children.Add(PackageUi.Text("یادداشت (اختیاری)", 14)); Body.Children.Add(notes);
            // Saves with the Version from this load, then reloads so the next save uses the
            // updated details.
            if (details.Package.IsPerSession) Body.Children.Add(PackageUi.Button("ذخیره یادداشت", async (_, _) => { try { await service.SaveNotesAsync(id, details.Package.Version, notes.Text); await ReloadAsync(); } catch (Exception ex) { ErrorText.Text = PackageUi.Error(ex); } }));
            // Offers delete only when the package is per-session, nothing has been paid, and every
            // session is cancelled. All is also true when there are no rows. The current user must
            // also pass the manager role check; with no user, an empty role is checked.
            if (details.Package.IsPerSession && details.MoneyPaid == 0 && details.Rows.All(r => r.Appointment.Status == "cancelled") && RoleAccess.IsManagerRole(App.Current.GetService<IAuthService>().GetCurrentUser()?.Role ?? ""))
                Body.Children.Add(PackageUi.Button("حذف پکیج", async (_, _) => {
                    // Asks for confirmation first and returns without doing anything if the user
                    // declines. On a successful delete the window closes. On failure it stays open
                    // and shows the error.
                    if (!ConfirmDialog.Show("پکیج فقط وقتی بدون پرداخت و بدون جلسه فعال باشد حذف می‌شود. ادامه می‌دهید؟", "حذف پکیج", "تأیید", "انصراف", ConfirmType.Question, this)) return;
                    try { await service.DeleteSaleAsync(id, details.Package.Version); Close(); } catch (Exception ex) { ErrorText.Text = PackageUi.Error(ex); }
                }));
            foreach (var row in details.Rows) {
                var a = row.Appointment; var box = new StackPanel();
                // A session with no PackageSeq is shown as number 0.
                box.Children.Add(PackageUi.Text($"جلسه {Digits(a.PackageSeq ?? 0)} از {Digits(details.Package.TotalSessions)} — {a.StatusDisplay}", 16, true));
                box.Children.Add(PackageUi.Text($"{Helpers.PersianCalendarHelper.FormatShortDate(a.AppointmentDate)}، {Digits(a.StartTime.ToString(@"hh\:mm"))} — {a.TherapistName}", 14));
                box.Children.Add(PackageUi.Text("دریافت " + PackageUi.Money(row.Paid) + "؛ عودت " + PackageUi.Money(row.Refunded), 14));
                // Opens the appointment dialog modally, then reloads whatever the result was,
                // because that dialog may have changed the session's status or money. The reload
                // task is not awaited.
                box.Children.Add(PackageUi.Button("مدیریت این جلسه", (_, _) => {
                    new Appointments.AppointmentDetailDialog(a) { Owner = this }.ShowDialog();
                    _ = ReloadAsync();
                }));
                Body.Children.Add(PackageUi.Card(box));
            }
            // Uses the same upcoming-session filter as PackageCancelDialog. The button appears
            // only for per-session packages with at least one session dated now or later that is
            // neither completed nor cancelled.
            if (details.Package.IsPerSession && details.Rows.Any(r => r.Appointment.DateTime >= Core.Time.ClinicClock.Now && r.Appointment.Status is not "completed" and not "cancelled"))
                FooterActions.Children.Add(PackageUi.Button("لغو پکیج", (_, _) => { if (new PackageCancelDialog(service, details) { Owner = this }.ShowDialog() == true) _ = ReloadAsync(); }));
        } catch (Exception ex) { ErrorText.Text = PackageUi.Error(ex); }
    }
    /// <summary>
    /// Calls ToString on any value and swaps its digits for Persian ones. The null fallback turns a
    /// null result into an empty string instead of failing.
    /// </summary>
    private static string Digits(object number) => TomanText.ToPersianDigits(number.ToString() ?? "");
}
