/*
 * A dialog that creates or edits a sellable package template: its name, session count, per-session
 * discount, description and whether it is offered for sale. The constructor copies any existing
 * template into a private plan object and fills the inputs from it. SaveAsync validates the count
 * and discount, writes the inputs back into that copy and hands it to SavePlanAsync. On success,
 * DialogResult tells the opener that a template was saved.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Services;
namespace ClinicManager.App.Views.Payments;

public sealed class PackagePlanDialog : Window {
    private readonly PackagePlanService service;
    /// <summary>
    /// A separate copy, so the caller's template object is never changed by editing here, even when
    /// a save fails or the dialog is closed.
    /// </summary>
    private readonly SessionPackagePlan plan;
    public TextBox PlanNameInput { get; } = new() { Height = 42, MaxLength = 100 };
    public TextBox CountInput { get; } = new() { Height = 42 };
    public TextBox DiscountInput { get; } = new() { Height = 42 };
    public TextBox DescriptionInput { get; } = new() { MinHeight = 84, MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    public CheckBox ActiveInput { get; } = new() { Content = "برای فروش نمایش داده شود", Margin = new Thickness(0, 16, 0, 12) };
    public TextBlock ErrorText { get; } = PackageUi.Text("");
    public Button SaveButton { get; }
    public PackagePlanDialog(PackagePlanService service, SessionPackagePlan? existing = null) {
        this.service = service;
        // Id, Version, LocalId and SortOrder have no inputs. They are carried over unchanged so
        // the save targets the same stored template.
        plan = existing is null ? new() : new() {
            Id = existing.Id, Version = existing.Version, LocalId = existing.LocalId, Name = existing.Name,
            SessionCount = existing.SessionCount, DiscountPercent = existing.DiscountPercent,
            Description = existing.Description, IsActive = existing.IsActive, SortOrder = existing.SortOrder,
        };
        PackageUi.Window(this, existing is null ? "قالب پکیج تازه" : "ویرایش قالب پکیج", 540, 660);
        var panel = new StackPanel { Margin = new Thickness(24) };
        // Reuses the window Title as the heading, so it has to be read after PackageUi.Window has
        // run.
        panel.Children.Add(PackageUi.Text(Title, 22, true));
        panel.Children.Add(PackageUi.Text("تغییر قالب فقط روی فروش‌های بعدی اثر دارد."));
        panel.Children.Add(PackageUi.Text("نام قالب")); panel.Children.Add(PlanNameInput);
        panel.Children.Add(PackageUi.Text("تعداد جلسه (۱ تا ۵۰)")); panel.Children.Add(CountInput);
        panel.Children.Add(PackageUi.Text("درصد تخفیف هر جلسه")); panel.Children.Add(DiscountInput);
        panel.Children.Add(PackageUi.Text("توضیحات (اختیاری)")); panel.Children.Add(DescriptionInput);
        panel.Children.Add(ActiveInput);
        panel.Children.Add(ErrorText);
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        SaveButton = PackageUi.Button("ذخیره قالب", async (_, _) => await SaveAsync(), true);
        bar.Children.Add(SaveButton);
        bar.Children.Add(PackageUi.Button("بستن", (_, _) => Close()));
        panel.Children.Add(bar);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        PlanNameInput.Text = plan.Name;
        // The count is written with Latin digits, matching the parsing done in SaveAsync.
        CountInput.Text = InputParsing.ToLatinDigits(plan.SessionCount.ToString());
        // Uses invariant culture so a fractional percent such as 12.5 is written with a dot, not
        // the separator of the current culture.
        DiscountInput.Text = plan.DiscountPercent.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DescriptionInput.Text = plan.Description ?? "";
        ActiveInput.IsChecked = plan.IsActive;
    }
    public async Task SaveAsync() {
        SaveButton.IsEnabled = false;
        try {
            // The count must be a whole number from 1 to 50 inclusive, and the discount must pass
            // PackagePercent.TryParse. Both are checked before any field of plan is written, so a
            // rejected input leaves the copy unchanged.
            if (!InputParsing.TryParseIntInRange(CountInput.Text, 1, 50, out var count)
                || !PackagePercent.TryParse(DiscountInput.Text, out var discount)) throw new InvalidOperationException("تعداد جلسه و درصد تخفیف را درست وارد کنید");
            // The name is stored exactly as typed, without trimming, unlike the description.
            plan.Name = PlanNameInput.Text; plan.SessionCount = count; plan.DiscountPercent = discount;
            // A blank or whitespace-only description is stored as null. Any other text is trimmed
            // first.
            plan.Description = string.IsNullOrWhiteSpace(DescriptionInput.Text) ? null : DescriptionInput.Text.Trim();
            // IsChecked is nullable, and comparing it with true turns an unset state into
            // inactive.
            plan.IsActive = ActiveInput.IsChecked == true;
            // Plan fields are assigned before this call. If it throws, the copy keeps the new
            // values and the next click sends them again.
            await service.SavePlanAsync(plan);
            DialogResult = true;
        } catch (Exception ex) { ErrorText.Text = PackageUi.Error(ex); }
        finally { SaveButton.IsEnabled = true; }
    }
}
