/*
 * Rebuilds both tabs of the packages page from the service. It first loads the sold packages and
 * then the plans. Both panels are cleared only after both loads succeed, so a failed load keeps
 * the previous cards and shows the error in the status line. Each card button reloads the page
 * after its action, and plan edit and delete buttons appear only for managers.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Payments;

public sealed partial class PackagesView
{
    public async Task ReloadAsync()
    {
        StatusText.Text = "در حال دریافت اطلاعات…";
        try
        {
            var sold = await service.SoldAsync();
            var plans = await service.PlansAsync(false);
            // The panels are cleared here, after both awaits, so existing content is not wiped
            // when a load throws.
            SoldPanel.Children.Clear(); PlansPanel.Children.Clear();
            if (sold.Count == 0) SoldPanel.Children.Add(PackageUi.Text("هنوز پکیجی فروخته نشده است. با «فروش پکیج» جلسه‌ها را رزرو کنید."));
            foreach (var package in sold)
            {
                var body = new StackPanel();
                body.Children.Add(PackageUi.Text(package.Name, 18, true));
                body.Children.Add(PackageUi.Text(package.ClientName + " — " + package.StatusDisplay));
                // Per-session packages show used sessions out of the total in Persian digits.
                // Other packages get a fixed label instead of counts.
                body.Children.Add(PackageUi.Text(package.IsPerSession
                    ? ClinicManager.Core.Money.TomanText.ToPersianDigits(package.UsedSessions.ToString()) + " جلسه انجام شده از " + ClinicManager.Core.Money.TomanText.ToPersianDigits(package.TotalSessions.ToString()) + " جلسه"
                    : "پکیج قدیمی"));
                // The page reloads after the details dialog closes, whatever its result. The
                // reload task is discarded, and ReloadAsync reports its own errors in the status
                // line.
                body.Children.Add(PackageUi.Button("جزئیات جلسه‌ها", (_, _) => { new PackageDetailsDialog(service, package.Id) { Owner = Window.GetWindow(this) }.ShowDialog(); _ = ReloadAsync(); }));
                SoldPanel.Children.Add(PackageUi.Card(body));
            }
            if (plans.Count == 0) PlansPanel.Children.Add(PackageUi.Text(management ? "قالبی ندارید. با «قالب تازه» اولین قالب را بسازید." : "مدیر هنوز قالبی تعریف نکرده است."));
            foreach (var plan in plans)
            {
                var body = new StackPanel();
                body.Children.Add(PackageUi.Text(plan.Name, 18, true));
                // The discount is formatted with at most two decimals, so 12.5 shows as 12.5 and
                // 10.00 shows as 10.
                body.Children.Add(PackageUi.Text(ClinicManager.Core.Money.TomanText.ToPersianDigits(plan.SessionCount.ToString()) + " جلسه، " + ClinicManager.Core.Money.TomanText.ToPersianDigits(plan.DiscountPercent.ToString("0.##")) + " درصد تخفیف هر جلسه"));
                body.Children.Add(PackageUi.Text(plan.Description ?? ""));
                if (!plan.IsActive) body.Children.Add(PackageUi.Text("برای فروش غیرفعال است"));
                if (management)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    row.Children.Add(PackageUi.Button("ویرایش", (_, _) => EditPlan(plan)));
                    row.Children.Add(PackageUi.Button("حذف قالب", async (_, _) =>
                    {
                        if (!ClinicManager.App.Views.Shared.ConfirmDialog.Show("قالب «" + plan.Name + "» حذف شود؟ پکیج‌های فروخته‌شده حفظ می‌شوند.", "حذف قالب"))
                            return;
                        // The delete sends the plan's version as loaded. On success the page
                        // reloads, and any failure is shown in the status line instead of being
                        // thrown.
                        try { await service.DeletePlanAsync(plan.Id, plan.Version); await ReloadAsync(); }
                        catch (Exception exception) { StatusText.Text = PackageUi.Error(exception); }
                    }));
                    body.Children.Add(row);
                }
                PlansPanel.Children.Add(PackageUi.Card(body));
            }
            // This guidance replaces the loading text only when the whole reload succeeded.
            StatusText.Text = "قالب را برای فروش انتخاب کنید؛ جلسه‌های فروخته‌شده جداگانه مدیریت می‌شوند.";
        }
        catch (Exception exception) { StatusText.Text = PackageUi.Error(exception); }
    }
}
