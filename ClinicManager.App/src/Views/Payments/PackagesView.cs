/*
 * Builds the packages page in code. It has a header with action buttons and a status line, and
 * below it two tabs for sold packages and plans, whose panels ReloadAsync fills. Manager rights
 * are worked out once from the current user's role and gate the create, edit and delete controls.
 * The page reloads when it loads, after a confirmed sale, and after a plan is saved.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Models;
using ClinicManager.Services;

namespace ClinicManager.App.Views.Payments;

public sealed partial class PackagesView : Page
{
    private readonly PackagePlanService service;
    private readonly bool management;
    public TabControl Tabs { get; } = new();
    public StackPanel SoldPanel { get; } = new();
    public StackPanel PlansPanel { get; } = new();
    public TextBlock StatusText { get; } = PackageUi.Text("");
    /// <summary>
    /// The parameterless constructor gets the package service and auth service from the
    /// application's service provider.
    /// </summary>
    public PackagesView() : this(App.Current.GetService<PackagePlanService>(), App.Current.GetService<ClinicManager.Core.Interfaces.IAuthService>()) { }
    public PackagesView(PackagePlanService service, ClinicManager.Core.Interfaces.IAuthService auth)
    {
        this.service = service;
        // A missing current user is checked as an empty role.
        management = ClinicManager.Core.Models.RoleAccess.IsManagerRole(auth.GetCurrentUser()?.Role ?? "");
        FlowDirection = FlowDirection.RightToLeft;
        var root = new Grid { Margin = new(28) };
        // The first row sizes to the header, and the second row takes the remaining height for the
        // tabs.
        root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new());
        var head = new StackPanel();
        head.Children.Add(PackageUi.Text("پکیج جلسات", 26, true));
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Only a confirmed sale switches to the sold tab and reloads. Cancelling the dialog leaves
        // the page unchanged.
        actions.Children.Add(PackageUi.Button("فروش پکیج", (_, _) => { if (new PackageSaleDialog(service) { Owner = Window.GetWindow(this) }.ShowDialog() == true) { Tabs.SelectedIndex = 0; _ = ReloadAsync(); } }, true));
        if (management) actions.Children.Add(PackageUi.Button("قالب تازه", (_, _) => EditPlan(null)));
        actions.Children.Add(PackageUi.Button("تازه‌کردن", async (_, _) => await ReloadAsync()));
        head.Children.Add(actions); head.Children.Add(StatusText); root.Children.Add(head);
        Tabs.Items.Add(new TabItem { Header = "پکیج‌های فروخته‌شده", Content = new ScrollViewer { Content = SoldPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        Tabs.Items.Add(new TabItem { Header = "قالب‌ها", Content = new ScrollViewer { Content = PlansPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        Grid.SetRow(Tabs, 1); root.Children.Add(Tabs); Content = root;
        // WPF can raise Loaded again when the page is re-added to the visual tree, so each
        // navigation back triggers a fresh reload.
        Loaded += async (_, _) => await ReloadAsync();
    }
    /// <summary>
    /// A null plan opens the dialog for a new plan. The list reloads only when the dialog returns
    /// true.
    /// </summary>
    private void EditPlan(SessionPackagePlan? plan) { var dialog = new PackagePlanDialog(service, plan) { Owner = Window.GetWindow(this) }; if (dialog.ShowDialog() == true) _ = ReloadAsync(); }
}
