/*
 * Shows marketing campaigns and the pre-registrations (leads) they produced, on two tabs of one
 * page, after checking the current user's role. On load it checks access, stores the operate and
 * convert permissions, then fetches every campaign and every lead from ICampaignLeadService into
 * in-memory lists. All filtering (campaign search, lead status pills, lead search, the selected
 * campaign) runs against those lists and rebinds each list's ItemsSource. Lead actions go through
 * RunLeadActionAsync, which locks the clicked button, reports problems as toasts, and reloads the
 * leads afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Workshops;

namespace ClinicManager.App.Views.Campaigns
{
    /// <summary>
    /// Read-only binding wrapper that forwards campaign values to the list template and adds
    /// display text and flow direction for the public link.
    /// </summary>
    public class CampaignDisplayItem
    {
        public ServiceLandingCampaign Campaign { get; }
        public CampaignDisplayItem(ServiceLandingCampaign campaign) => Campaign = campaign;

        public string Title => Campaign.Title;
        public string PhaseDisplay => Campaign.PhaseDisplay;
        public string PhaseBadgeBackground => Campaign.PhaseBadgeBackground;
        public string PhaseBadgeForeground => Campaign.PhaseBadgeForeground;
        public int SentCount => Campaign.SentCount;
        public int RegistrationCount => Campaign.RegistrationCount;
        public int ViewCount => Campaign.ViewCount;
        public string PublicUrl => Campaign.PublicUrl;
        public bool HasPublicLink => Campaign.HasPublicLink;
        // نمایش پیوند با جهت LTR همان کنترل، بدون جابه‌جایی مسیر در متن فارسی
        public string PublicUrlDisplay => HasPublicLink ? PublicUrl : "پیوند پس از همگام‌سازی با سرور آماده می‌شود";
        /// <summary>
        /// The placeholder shown when there is no link is Persian text, so it keeps right-to-left
        /// flow. This property and PublicUrlDisplay must switch on the same HasPublicLink
        /// condition.
        /// </summary>
        public System.Windows.FlowDirection PublicUrlFlow => HasPublicLink ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft;
    }

    public partial class CampaignsView : Page
    {
        private readonly IAuthService _authService;
        private readonly ICampaignLeadService _leads;

        /// <summary>
        /// Full lists as last fetched; the filters only read them, so clearing a filter needs no
        /// reload.
        /// </summary>
        private List<ServiceLandingCampaign> _allCampaigns = new();
        private List<LandingLead> _allLeads = new();
        /// <summary>
        /// Null means leads from all campaigns; set by BtnViewLeads_Click and cleared by
        /// ClearCampaignFilter_Click.
        /// </summary>
        private ServiceLandingCampaign? _filterCampaign;
        /// <summary>
        /// Either the "All" sentinel or a status code taken from a filter button's Tag.
        /// </summary>
        private string _currentLeadFilter = "All";
        /// <summary>
        /// Both permission flags stay false until the role check passes, and they are handed to
        /// every lead row.
        /// </summary>
        private bool _canOperate;
        private bool _canConvert;

        public CampaignsView()
        {
            InitializeComponent();
            _authService = App.Current.GetService<IAuthService>();
            _leads = App.Current.GetService<ICampaignLeadService>();

            // دسترسی به این بخش و عملیات پیش‌ثبت‌نام بر اساس نقش کاربر تعیین می‌شود.
            Loaded += async (s, e) =>
            {
                var user = _authService.GetCurrentUser();
                // On denial it returns before any load, so both lists stay empty and the page
                // shows only its empty states.
                if (user == null || !RoleAccess.CanViewCampaigns(user.Role))
                {
                    ToastService.Warning("شما به بخش کمپین‌ها دسترسی ندارید.");
                    return;
                }
                _canOperate = RoleAccess.CanManageCampaignLeads(user.Role);
                _canConvert = RoleAccess.CanConvertCampaignLeads(user.Role);
                // The loads run one after the other, and each catches its own errors, so a failed
                // campaign load still lets the leads load.
                await LoadCampaignsAsync();
                await LoadLeadsAsync();
            };
        }

        private async System.Threading.Tasks.Task LoadCampaignsAsync()
        {
            try
            {
                // On failure the assignment never happens, so the previous list and its display
                // stay as they were.
                _allCampaigns = await _leads.GetCampaignsAsync();
                ApplyCampaignFilter();
            }
            catch (Exception ex)
            {
                ToastService.Error("خطا در بارگذاری کمپین‌ها: " + ex.Message);
            }
        }

        private async System.Threading.Tasks.Task LoadLeadsAsync()
        {
            try
            {
                _allLeads = await _leads.GetLeadsAsync();
                // Stats are set before filtering so they always describe the whole list, not the
                // filtered view.
                UpdateLeadStats();
                ApplyLeadFilter();
            }
            catch (Exception ex)
            {
                ToastService.Error("خطا در بارگذاری پیش‌ثبت‌نام‌ها: " + ex.Message);
            }
        }

        private void UpdateLeadStats()
        {
            // Counts come from _allLeads, so the stat cards ignore the active status, campaign and
            // search filters.
            var c = LeadCounts.From(_allLeads);
            TxtTotalLeads.Text = c.Total.ToString();
            TxtNewLeads.Text = c.New.ToString();
            TxtInProgressLeads.Text = c.InProgress.ToString();
            TxtConvertedLeads.Text = c.Converted.ToString();
        }

        private void ApplyCampaignFilter()
        {
            var q = _allCampaigns.AsEnumerable();
            // The null-conditional access makes a missing box count as no search. A campaign with
            // a null title never matches a non-empty search.
            var search = TxtSearchCampaigns?.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(search))
                q = q.Where(c => c.Title?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);

            var display = q.Select(c => new CampaignDisplayItem(c)).ToList();
            CampaignsList.ItemsSource = display;
            EmptyStateCampaigns.Visibility = display.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplyLeadFilter()
        {
            // A null campaign id disables the campaign filter.
            var q = FilterLeads(_allLeads, _filterCampaign?.Id, _currentLeadFilter,
                InputParsing.ToLatinDigits(TxtSearchLeads?.Text).Trim());

            var display = q.Select(l => new LeadDisplayItem(l, _canOperate, _canConvert)).ToList();
            LeadsList.ItemsSource = display;

            // متن تهی حالت: «واقعاً هیچ ثبت‌نامی نیست» را از «فیلتر/جستجو چیزی را
            // پیدا نکرده» جدا نشان می‌دهیم تا کاربر فکر نکند داده‌ای پاک شده.
            bool filtered = _currentLeadFilter != "All" || _filterCampaign != null
                            || !string.IsNullOrWhiteSpace(TxtSearchLeads?.Text);
            // Example: with 10 leads in total and the "new" pill selected but none new, the "no
            // match" wording appears. With zero leads in total, the "no one registered yet"
            // wording appears even while filtered.
            TxtEmptyLeadsTitle.Text = filtered && _allLeads.Count > 0
                ? "با این فیلتر کسی پیدا نشد"
                : "هنوز کسی ثبت‌نام نکرده است";
            TxtEmptyLeadsHint.Text = filtered && _allLeads.Count > 0
                ? "فیلتر یا جستجو را تغییر دهید"
                : "با انتشار پیوند یا بارکد کمپین، پیش‌ثبت‌نام‌های تازه این‌جا نشان داده می‌شوند";

            EmptyStateLeads.Visibility = display.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The clear button exists only while a campaign filter is set, and its label repeats
            // that campaign's title.
            BtnClearCampaignFilter.Visibility = _filterCampaign != null ? Visibility.Visible : Visibility.Collapsed;
            BtnClearCampaignFilter.Content = _filterCampaign != null
                ? "فقط «" + _filterCampaign.Title + "» — نمایش همه"
                : null;
        }

        /// <summary>
        /// فیلتر پیش‌ثبت‌نام‌ها (کمپین + وضعیت + جستجو) — خالص و مستقل از UI.
        /// </summary>
        internal static IEnumerable<LandingLead> FilterLeads(
            IEnumerable<LandingLead> leads, int? campaignId, string status, string? search)
        {
            // Each filter wraps the previous query in another Where, so nothing runs until the
            // caller enumerates it (ToList in ApplyLeadFilter). Example: campaignId 3, status
            // "new" and search "ali" keep leads of campaign 3 with status exactly "new" whose name
            // or mobile contains "ali" in any letter case. The status comparison is exact and
            // case-sensitive, and null names or mobiles never match.
            var q = leads;
            if (campaignId.HasValue)
                q = q.Where(l => l.CampaignId == campaignId.Value);
            if (status != "All")
                q = q.Where(l => l.Status == status);
            if (!string.IsNullOrWhiteSpace(search))
            {
                var term = InputParsing.ToLatinDigits(search).Trim();
                q = q.Where(l => (l.FullName?.Contains(term, StringComparison.OrdinalIgnoreCase) == true)
                              || (l.Mobile?.Contains(term, StringComparison.OrdinalIgnoreCase) == true));
            }
            return q;
        }

        /// <summary>
        /// Tab switches only change visibility and pill styling. Data and filters are left
        /// untouched.
        /// </summary>
        private void TabCampaigns_Click(object sender, RoutedEventArgs e)
        {
            UpdatePill(TabBtnCampaigns, true);
            UpdatePill(TabBtnLeads, false);
            GridCampaignsTab.Visibility = Visibility.Visible;
            GridLeadsTab.Visibility = Visibility.Collapsed;
        }

        private void TabLeads_Click(object sender, RoutedEventArgs e)
        {
            UpdatePill(TabBtnCampaigns, false);
            UpdatePill(TabBtnLeads, true);
            GridCampaignsTab.Visibility = Visibility.Collapsed;
            GridLeadsTab.Visibility = Visibility.Visible;
        }

        private void TxtSearchCampaigns_TextChanged(object sender, TextChangedEventArgs e) => ApplyCampaignFilter();
        private void TxtSearchLeads_TextChanged(object sender, TextChangedEventArgs e) => ApplyLeadFilter();

        private void LeadFilter_Click(object sender, RoutedEventArgs e)
        {
            // Buttons whose Tag is not a string are ignored. A Tag matching none of the six codes
            // still filters, but leaves every pill inactive.
            if (sender is Button btn && btn.Tag is string status)
            {
                _currentLeadFilter = status;
                UpdatePill(LeadFilterAll, status == "All");
                UpdatePill(LeadFilterNew, status == "new");
                UpdatePill(LeadFilterNoAnswer, status == "no_answer");
                UpdatePill(LeadFilterInProgress, status == "in_progress");
                UpdatePill(LeadFilterConverted, status == "converted");
                UpdatePill(LeadFilterDropped, status == "dropped");
                ApplyLeadFilter();
            }
        }

        /// <summary>
        /// Only the campaign filter is cleared; the status pill and search text stay in effect.
        /// </summary>
        private void ClearCampaignFilter_Click(object sender, RoutedEventArgs e)
        {
            _filterCampaign = null;
            ApplyLeadFilter();
        }

        private void UpdatePill(Button btn, bool isActive)
        {
            // Styling reaches into the template's element named "border". If the template is not
            // applied yet or has no such element, the call does nothing. FindResource throws if a
            // brush key is missing.
            if (btn.Template?.FindName("border", btn) is Border border)
            {
                if (isActive)
                {
                    border.Background = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
                    if (border.Child is TextBlock tb)
                    {
                        tb.Foreground = (System.Windows.Media.Brush)FindResource("TextOnPrimaryBrush");
                        tb.FontWeight = FontWeights.SemiBold;
                    }
                    // The active state zeroes the thickness but leaves BorderBrush as it was, so
                    // the border is hidden rather than recoloured.
                    border.BorderThickness = new Thickness(0);
                }
                else
                {
                    border.Background = (System.Windows.Media.Brush)FindResource("CardBrush");
                    if (border.Child is TextBlock tb)
                    {
                        tb.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                        tb.FontWeight = FontWeights.Normal;
                    }
                    border.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush");
                    border.BorderThickness = new Thickness(1);
                }
            }
        }

        private void BtnShare_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal and owned by the window hosting this page. Its result is ignored
            // and nothing is reloaded.
            if (sender is Button btn && btn.Tag is ServiceLandingCampaign campaign)
            {
                var dialog = new CampaignShareDialog(campaign)
                {
                    Owner = Window.GetWindow(this)
                };
                dialog.ShowDialog();
            }
        }

        private async void BtnConvert_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is LandingLead lead)
            {
                var owner = Window.GetWindow(this);
                await RunLeadActionAsync(btn, async () =>
                {
                    // Leads whose landing has a WorkshopId are registered for the workshop; all
                    // others get an appointment booking. A success toast appears only when the
                    // helper returns true.
                    if (lead.Landing?.WorkshopId != null)
                    {
                        // شرکت در همایش: ثبت در فهرست شرکت‌کنندگان
                        if (await CampaignLeadActions.ConvertToWorkshopAsync(owner, _leads, lead))
                            ToastService.Success($"{lead.FullName} در فهرست شرکت‌کنندگان همایش ثبت شد.");
                        // This return leaves only the lambda; RunLeadActionAsync still re-enables
                        // the button and reloads.
                        return;
                    }

                    var result = await CampaignLeadActions.BookAppointmentAsync(owner, _leads, lead);
                    if (result)
                        ToastService.Success($"نوبت {lead.FullName} در سیستم رزرو شد و پورسانت برای منشی/پزشک ثبت گردید.");
                });
            }
        }

        private async void BtnFollowUp_Click(object sender, RoutedEventArgs e)
        {
            // Clicks without a LandingLead Tag do nothing.
            if (!(sender is Button btn) || !(btn.Tag is LandingLead lead))
                return;

            // همان پیگیری ثبت‌نام‌کنندگان همایش/کارگاه (تلفن کارشناس، پاسخ، کانال پیگیری،
            // کارهای پیگیری، یادآوری)
            var dialog = new LeadFollowUpDialog(lead) { Owner = Window.GetWindow(this) };
            // A cancelled or closed dialog saves nothing and skips the reload.
            if (dialog.ShowDialog() != true)
                return;

            await RunLeadActionAsync(btn, async () =>
            {
                // Values are read from the dialog after it has closed, so they are whatever the
                // user left selected.
                await _leads.SaveFollowUpAsync(lead.Id, dialog.SelectedStatus, dialog.TodoNotes, dialog.ReminderAt);
                ToastService.Success("نتیجه پیگیری ذخیره شد.");
            });
        }

        /// <summary>
        /// الگوی اکشن پیش‌ثبت‌نام: دکمه در حین اجرا قفل → لیست در هر حالت تازه می‌شود
        /// (حتی اگر سرور کار را پذیرفته ولی خواندن پاسخ قطع شده باشد) → دکمه آزاد.
        /// اعتبارسنجی‌های سرویس به‌صورت پیام راهنما؛ خطای شبکه/سرور به‌صورت تاست خطا.
        /// </summary>
        private async System.Threading.Tasks.Task RunLeadActionAsync(Button button, Func<System.Threading.Tasks.Task> action)
        {
            // Disabling first blocks a second click while the action is awaited. Because the
            // callers are async void handlers, this method is where their exceptions get caught.
            button.IsEnabled = false;
            try
            {
                await action();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                // ArgumentException and its subclasses, plus UnauthorizedAccessException, are
                // shown as warnings; anything else becomes an error toast.
                ToastService.Warning(ex.Message);
            }
            catch (Exception ex)
            {
                ToastService.Error("خطا: " + ex.Message);
            }
            finally
            {
                // The button is enabled again before the reload finishes. LoadLeadsAsync catches
                // its own errors, so the finally block does not throw.
                button.IsEnabled = true;
                await LoadLeadsAsync();
            }
        }

        private void BtnViewLeads_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ServiceLandingCampaign campaign)
            {
                // The filter is set before the tab switch. ApplyLeadFilter is then called because
                // switching tabs does not refilter. Any status pill and search text already in
                // place still apply.
                _filterCampaign = campaign;
                TabLeads_Click(this, new RoutedEventArgs());
                ApplyLeadFilter();
            }
        }
    }
}
