/*
 * A page that lists the clinic's services with summary counts, status filter pills and a text
 * search. The current user's role decides whether manager buttons are shown and whether the list
 * is loaded at all. LoadServicesAsync fetches every service into _allServices, then recomputes the
 * stats and reapplies the filter. Filtering and searching only rework that in-memory list. Adding
 * or editing opens ServiceFormDialog and reloads when it returns true, and toggling status calls
 * SetActiveAsync before reloading. ServiceDisplayItem wraps each service with the formatted
 * strings and visibilities the list binds to.
 */
using ClinicManager.App.Services;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ClinicManager.App.Views.ClinicServices;

public partial class ServicesView : Page
{
    private readonly IAuthService _authService;
    private readonly IClinicalServiceService _services;

    /// <summary>
    /// The unfiltered result of the last successful load. The stats are computed from it, and every
    /// filter pass starts from it.
    /// </summary>
    private List<ClinicalService> _allServices = new();
    /// <summary>
    /// Holds the Tag of the last clicked filter button. Any value other than "Active" or "Inactive"
    /// shows every service.
    /// </summary>
    private string _currentFilter = "All";

    // سطح دسترسی برای مدیریت خدمت (تعریف/ویرایش/فعال\u200Cسازی): فقط نقش‌های مجاز
    public Visibility ManagerActionsVisibility { get; private set; } = Visibility.Collapsed;

    public ServicesView()
    {
        InitializeComponent();
        // The page is its own binding source, so the XAML can read ManagerActionsVisibility.
        DataContext = this;
        _authService = App.Current.GetService<IAuthService>();
        _services = App.Current.GetService<IClinicalServiceService>();

        // With no current user, the check is made for the "Secretary" role.
        bool canManage = RoleAccess.CanManageServices(_authService.GetCurrentUser()?.Role ?? "Secretary");
        ManagerActionsVisibility = canManage ? Visibility.Visible : Visibility.Collapsed;
        BtnAdd.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;

        // View permission is checked when the page loads. Without it a warning is shown and
        // nothing is fetched.
        Loaded += async (s, e) =>
        {
            var user = _authService.GetCurrentUser();
            if (user == null || !RoleAccess.CanViewServices(user.Role))
            {
                ToastService.Warning("شما به بخش خدمات دسترسی ندارید.");
                return;
            }
            await LoadServicesAsync();
        };
    }

    private async Task LoadServicesAsync()
    {
        // If GetAllAsync throws, _allServices keeps its previous contents and the list is not
        // redrawn.
        LoadingPanel.Visibility = Visibility.Visible;
        try
        {
            _allServices = await _services.GetAllAsync();
            UpdateStats();
            ApplyFilter();
        }
        catch (System.Exception ex)
        {
            ToastService.Error("خطا در بارگذاری خدمات: " + ex.Message);
        }
        finally
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateStats()
    {
        int total = _allServices.Count;
        int active = _allServices.Count(s => s.IsActive);
        // The average covers active services only. Both the total check and DefaultIfEmpty(0) give
        // 0 when there is nothing to average. For example, active fees of 100000 and 200000 with
        // an inactive 50000 average to 150000.
        decimal avgPrice = total > 0 ? _allServices.Where(s => s.IsActive).Select(s => s.BaseFee).DefaultIfEmpty(0).Average() : 0;

        TxtTotalServices.Text = total.ToString();
        TxtActiveServices.Text = active.ToString();
        TxtAvgPrice.Text = $"{avgPrice:N0} تومان";
    }

    private void ApplyFilter()
    {
        var query = _allServices.AsEnumerable();

        if (_currentFilter == "Active") query = query.Where(s => s.IsActive);
        else if (_currentFilter == "Inactive") query = query.Where(s => !s.IsActive);

        // The null-conditionals treat a missing box or text as no search.
        string search = TxtSearch?.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // A case-insensitive substring match on either the name or the code, so "ab" matches
            // "Abc".
            query = query.Where(s =>
                (s.Name != null && s.Name.Contains(search, System.StringComparison.OrdinalIgnoreCase)) ||
                (s.ServiceCode != null && s.ServiceCode.Contains(search, System.StringComparison.OrdinalIgnoreCase))
            );
        }

        var filtered = query.Select(s => new ServiceDisplayItem(s)).ToList();
        ServicesList.ItemsSource = filtered;
        EmptyState.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // متن خالی بر اساس نوع حالت‌های خالی
        if (filtered.Count == 0)
        {
            // The empty text tells "nothing registered" apart from "filter excludes everything".
            // The hint also depends on whether the add button is visible to this user.
            bool hasAny = _allServices.Count > 0;
            TxtEmptyTitle.Text = hasAny ? "با این فیلتر خدمتی پیدا نشد" : "هیچ خدمتی ثبت نشده است";
            TxtEmptyHint.Text = hasAny ? "فیلتر یا جستجو را تغییر دهید" : (BtnAdd.Visibility == Visibility.Visible ? "برای تعریف خدمت جدید، روی دکمه «خدمت جدید» کلیک کنید" : "خدمات کلینیک را مدیر کلینیک تعریف می‌کند");
        }
    }

    /// <summary>
    /// Each keystroke refilters the cached list without calling the service.
    /// </summary>
    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void FilterButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tag)
        {
            _currentFilter = tag;

            // All three pills are restyled so that only the selected one looks active.
            UpdatePill(FilterAll, _currentFilter == "All");
            UpdatePill(FilterActive, _currentFilter == "Active");
            UpdatePill(FilterInactive, _currentFilter == "Inactive");

            ApplyFilter();
        }
    }

    private void UpdatePill(Button btn, bool isActive)
    {
        // Looks up the element named "border" in the button's template. If the template has none
        // or is not yet applied, nothing changes. FindResource throws if a brush key is missing.
        if (btn?.Template?.FindName("border", btn) is Border border)
        {
            if (isActive)
            {
                border.Background = (SolidColorBrush)FindResource("PrimaryBrush");
                if (border.Child is TextBlock tb)
                {
                    tb.Foreground = (SolidColorBrush)FindResource("TextOnPrimaryBrush");
                    tb.FontWeight = FontWeights.SemiBold;
                }
                border.BorderThickness = new Thickness(0);
            }
            else
            {
                border.Background = (SolidColorBrush)FindResource("CardBrush");
                if (border.Child is TextBlock tb)
                {
                    tb.Foreground = (SolidColorBrush)FindResource("TextSecondaryBrush");
                    tb.FontWeight = FontWeights.Normal;
                }
                border.BorderBrush = (SolidColorBrush)FindResource("BorderBrush");
                border.BorderThickness = new Thickness(1);
            }
        }
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        // The list is reloaded only when the dialog reports a successful save.
        var dialog = new ServiceFormDialog(null) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            // The task is discarded; LoadServicesAsync reports its own errors by toast.
            _ = LoadServicesAsync();
        }
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is ServiceDisplayItem item)
        {
            var dialog = new ServiceFormDialog(item.Service) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                _ = LoadServicesAsync();
            }
        }
    }

    private async void BtnToggleStatus_Click(object sender, RoutedEventArgs e)
    {
        // Each row's buttons carry their ServiceDisplayItem in Tag.
        if (sender is not Button btn || btn.Tag is not ServiceDisplayItem item) return;

        btn.IsEnabled = false;
        try
        {
            // Requests the opposite of the current state. The toast wording follows the state
            // returned by the service.
            var updated = await _services.SetActiveAsync(item.Service.Id, !item.Service.IsActive);
            ToastService.Success(updated.IsActive ? "خدمت فعال شد." : "خدمت غیرفعال شد.");
            // A reload refreshes both the rows and the counts with the new status.
            await LoadServicesAsync();
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.UnauthorizedAccessException)
        {
            // خطای اعتبارسنجی یا عدم دسترسی مدیر: نمایش پیام از سرویس
            ToastService.Warning(ex.Message);
        }
        catch (System.Exception ex)
        {
            ToastService.Error("خطا در تغییر وضعیت: " + ex.Message);
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }
}

/// <summary>
/// A read-only wrapper whose properties are recomputed from Service on every read. It raises no
/// change notifications, so updates appear through a reload.
/// </summary>
public class ServiceDisplayItem
{
    public ClinicalService Service { get; }

    public ServiceDisplayItem(ClinicalService service)
    {
        Service = service;
    }

    public string Name => Service.Name;
    public string ServiceCode => Service.ServiceCode;
    public Visibility ServiceCodeVisibility => !string.IsNullOrWhiteSpace(Service.ServiceCode) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Fee and duration are formatted with the current culture. The N0 format rounds the fee to a
    /// whole number.
    /// </summary>
    public string BaseFeeDisplay => $"{Service.BaseFee:N0} تومان";
    public string DurationDisplay => $"{Service.DefaultDurationMinutes} دقیقه";
    /// <summary>
    /// The "0.#" format shows one decimal here, so 12.34 appears as "12.3%" and 30 as "30%".
    /// </summary>
    public string OperatorShareDisplay => $"{Service.OperatorSharePercent:0.#}%";
    public string Description => Service.Description;
    public Visibility DescriptionVisibility => !string.IsNullOrWhiteSpace(Service.Description) ? Visibility.Visible : Visibility.Collapsed;

    public bool IsActive => Service.IsActive;
    public string StatusDisplay => Service.IsActive ? "فعال" : "غیرفعال";
    /// <summary>
    /// Colour strings that WPF converts to brushes when bound.
    /// </summary>
    public string StatusBadgeBackground => Service.IsActive ? "#DCFCE7" : "#F1F5F9";
    public string StatusBadgeForeground => Service.IsActive ? "#15803D" : "#64748B";
    /// <summary>
    /// The label names the action the toggle will perform, which is the opposite of the current
    /// state.
    /// </summary>
    public string ToggleStatusText => Service.IsActive ? "غیرفعال‌سازی" : "فعال‌سازی";
}
