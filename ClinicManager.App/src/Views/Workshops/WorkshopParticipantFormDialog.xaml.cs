/*
 * Collects one participant's details for a workshop and registers them through the workshop
 * service. The person comes from one of three sources: an existing client, someone from earlier
 * workshops' participants, or a person typed in by hand. Changing the source runs Source_Changed,
 * which clears the earlier pick and search state. Typing runs SearchAsync, and picking a result
 * copies that row into the name, phone, national ID and email boxes. The amount paid and the
 * no-debt checkbox drive a live debt preview against the workshop fee. Saving may first resolve
 * the workshop id from its local Guid, then sets the payment status, stores the result in
 * SavedParticipant and closes with DialogResult true.
 */
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClinicManager.App.Views.Workshops;

public partial class WorkshopParticipantFormDialog : Window
{
    private readonly IWorkshopService _workshopService;
    private readonly IClientService _clientService;
    /// <summary>
    /// Not readonly because Save_Click may replace it with the id resolved from _workshopLocalId
    /// before building the participant.
    /// </summary>
    private int _workshopId;
    private readonly Guid _workshopLocalId;
    private readonly decimal _workshopFee;
    /// <summary>
    /// Set only by SearchResults_SelectionChanged and cleared whenever the source changes, so a
    /// typed-in person is saved with a null ClientId.
    /// </summary>
    private int? _selectedClientId;
    /// <summary>
    /// Set at the end of the constructor so that Source_Changed ignores radio button events raised
    /// earlier, such as those fired while InitializeComponent builds the controls.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Blocks a second Save_Click while the awaited registration is still running. It is reset in
    /// the finally block.
    /// </summary>
    private bool _saving;

    public WorkshopParticipantFormDialog(IWorkshopService workshopService, int workshopId, decimal workshopFee, Guid workshopLocalId = default)
    {
        InitializeComponent();
        _workshopService = workshopService;
        // The client service comes from the application's service container, while the workshop
        // service is passed in by the caller.
        _clientService = App.Current.GetService<IClientService>();
        _workshopId = workshopId;
        _workshopLocalId = workshopLocalId;
        _workshopFee = workshopFee;
        TxtWorkshopFee.Text = Helpers.PersianCalendarHelper.ToPersianDigits(workshopFee.ToString("N0")) + " تومان";
        // Recomputes the preview on every amount change. The call just after shows the starting
        // preview, where paid is zero and the debt is the full fee.
        TxtAmountPaid.AmountChanged += (_, _) => UpdateDebtPreview();
        UpdateDebtPreview();
        _loaded = true;
        ValidateForm();
    }

    public WorkshopParticipant? SavedParticipant { get; private set; }

    /// <summary>
    /// The null-conditional test with == true counts a not-yet-created radio button as unchecked,
    /// because these can be read during initialisation.
    /// </summary>
    private bool IsClientSource => RbSourceClient?.IsChecked == true;
    private bool IsPastSource => RbSourcePast?.IsChecked == true;

    private void Source_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loaded) return;

        // Dropping the previous pick here keeps an earlier client's id from being attached to a
        // different person.
        _selectedClientId = null;
        SearchResults.ItemsSource = null;
        SearchResults.Visibility = Visibility.Collapsed;
        SearchEmptyBox.Visibility = Visibility.Collapsed;

        if (IsClientSource || IsPastSource)
        {
            SearchBoxHost.Visibility = Visibility.Visible;
            NewPersonHint.Visibility = Visibility.Collapsed;
            TxtSearch.Text = string.Empty;
            SearchPlaceholder.Text = IsClientSource
                ? "جستجو در مراجعین — نام، شماره یا کد ملی…"
                : "جستجو در شرکت‌کنندگان کارگاه‌های قبلی…";
            SearchPlaceholder.Visibility = Visibility.Visible;
            // دیتابیس شرکت‌کنندگان سابق: همان ابتدا فهرست پرتکرار نمایش داده می‌شود.
            if (IsPastSource) _ = SearchAsync(string.Empty);
        }
        else
        {
            SearchBoxHost.Visibility = Visibility.Collapsed;
            NewPersonHint.Visibility = Visibility.Visible;
            // For a new person, clear any details copied in from a pick made under another source.
            TxtFullName.Text = string.Empty;
            TxtPhone.Text = string.Empty;
            TxtNationalId.Text = string.Empty;
            TxtEmail.Text = string.Empty;
        }
        HideError();
        ValidateForm();
    }

    private async void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The query is trimmed, but the placeholder check below uses the raw text, so whitespace
        // alone still hides the placeholder.
        var q = TxtSearch.Text?.Trim() ?? string.Empty;
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(TxtSearch.Text)
            ? Visibility.Visible : Visibility.Collapsed;

        // جستجوی مراجع به حداقل ۲ حرف نیاز دارد؛ برای دیتابیس شرکت‌کنندگان سابق
        // همان فهرست پرتکرار از کارگاه‌های قبلی همیشه نمایش داده می‌شود.
        if (IsClientSource && q.Length < 2)
        {
            SearchResults.Visibility = Visibility.Collapsed;
            SearchEmptyBox.Visibility = Visibility.Collapsed;
            return;
        }

        // For the past-participant source, this searches even with an empty or one-letter query.
        await SearchAsync(q);
    }

    /// <summary>
    /// جستجو در بین مراجعین / شرکت‌کنندگان قبلی. رشتهٔ خالی = فهرست پرتکرار.
    /// </summary>
    private async Task SearchAsync(string query)
    {
        // Failures from either service are shown in the empty-results box rather than thrown,
        // since every caller is async void or fire-and-forget.
        try
        {
            List<PickRow> rows;
            if (IsClientSource)
            {
                // Client search returns at most 50 matches.
                var clients = await _clientService.SearchAsync(query, 50);
                rows = clients
                    .Select(c => new PickRow
                    {
                        DisplayName = c.FullName,
                        SubText = string.Join(" · ", new[] { c.Phone, c.NationalId }
                            .Where(x => !string.IsNullOrWhiteSpace(x))),
                        ClientId = c.Id,
                        FullName = c.FullName,
                        Phone = c.Phone ?? string.Empty,
                        NationalId = c.NationalId,
                        Email = c.Email,
                    })
                    .ToList();
            }
            else
            {
                // The current workshop id is passed along with the query to the participant
                // directory search.
                var found = await _workshopService.SearchParticipantDirectoryAsync(query, _workshopId);
                rows = found
                    .Select(p => new PickRow
                    {
                        DisplayName = p.FullName,
                        SubText = string.Join(" · ", new[] { p.Phone, p.NationalId }
                            .Where(x => !string.IsNullOrWhiteSpace(x))),
                        ClientId = p.ClientId,
                        FullName = p.FullName,
                        Phone = p.Phone,
                        NationalId = p.NationalId,
                        Email = p.Email,
                    })
                    .ToList();
            }

            SearchResults.ItemsSource = rows;
            SearchResults.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (rows.Count == 0)
            {
                // The empty message depends on the source and, for past participants, on whether
                // the query was blank, so an empty directory reads differently from a failed
                // match.
                SearchEmpty.Text = IsClientSource
                    ? "مراجعی با این مشخصات پیدا نشد."
                    : string.IsNullOrWhiteSpace(query)
                        ? "هنوز هیچ شرکت‌کننده‌ای در کارگاه‌های قبلی ثبت نشده است."
                        : "شرکت‌کننده‌ای با این مشخصات پیدا نشد.";
                SearchEmptyBox.Visibility = Visibility.Visible;
            }
            else
            {
                SearchEmptyBox.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            SearchResults.Visibility = Visibility.Collapsed;
            SearchEmpty.Text = "جستجو ناموفق بود: " + ex.Message;
            SearchEmptyBox.Visibility = Visibility.Visible;
        }
    }

    private void SearchResults_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Returns on deselection, for example when ItemsSource is reset to null.
        if (SearchResults.SelectedItem is not PickRow row) return;

        _selectedClientId = row.ClientId;
        TxtFullName.Text = row.FullName;
        TxtPhone.Text = row.Phone;
        TxtNationalId.Text = row.NationalId ?? string.Empty;
        TxtEmail.Text = row.Email ?? string.Empty;
        SearchResults.Visibility = Visibility.Collapsed;
        SearchEmptyBox.Visibility = Visibility.Collapsed;
        // Switches to the first tab, where the copied fields and the required name and phone are
        // shown.
        DetailTabs.SelectedIndex = 0;
        ValidateForm();
    }

    /// <summary>
    /// Reads zero while the amount control is missing or empty.
    /// </summary>
    private decimal ParseAmountPaid()
        => TxtAmountPaid?.Amount ?? 0;

    // ── هزینهٔ توافقی ──
    private void ChkNoDebt_Changed(object sender, System.Windows.RoutedEventArgs e)
        => UpdateDebtPreview();

    private void UpdateDebtPreview()
    {
        // The no-debt checkbox can fire this during InitializeComponent, before the preview text
        // block exists.
        if (TxtDebtPreview == null) return;
        var paid = ParseAmountPaid();

        // When no-debt is checked, the amount paid becomes the participant's agreed fee, as it
        // does in Save_Click, so no debt is shown.
        if (ChkNoDebt?.IsChecked == true)
        {
            TxtDebtPreview.Text = $"هزینه توافقی این شرکت کننده: {Helpers.PersianCalendarHelper.ToPersianDigits(paid.ToString("N0"))} تومان — بدهی ندارد.";
            return;
        }

        // Clamped at zero: with a fee of 500,000, paying 200,000 shows 300,000, and paying 700,000
        // shows no debt.
        var debt = Math.Max(0, _workshopFee - paid);
        TxtDebtPreview.Text = debt > 0
            ? $"بدهی باقی مانده: {Helpers.PersianCalendarHelper.ToPersianDigits(debt.ToString("N0"))} تومان"
            : "بدهی ندارد.";
    }

    private void OnFieldChanged(object sender, TextChangedEventArgs e)
    {
        HideError();
        ValidateForm();
    }

    private void ValidateForm()
    {
        // Field change events can arrive during InitializeComponent, before all three controls
        // exist.
        if (TxtFullName == null || TxtPhone == null || BtnSave == null) return;
        var hasName = !string.IsNullOrWhiteSpace(TxtFullName.Text);
        var hasPhone = !string.IsNullOrWhiteSpace(TxtPhone.Text);
        // Only name and phone are required. Save_Click checks them again and shows which one is
        // missing.
        BtnSave.IsEnabled = hasName && hasPhone;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_saving) return;
        HideError();

        if (string.IsNullOrWhiteSpace(TxtFullName.Text))
        {
            DetailTabs.SelectedIndex = 0;
            ShowError("نام و نام خانوادگی را وارد کنید");
            return;
        }

        if (string.IsNullOrWhiteSpace(TxtPhone.Text))
        {
            DetailTabs.SelectedIndex = 0;
            ShowError("شماره تماس را وارد کنید");
            return;
        }

        _saving = true;
        SetLoading(true);
        try
        {
            // Resolution runs only when a local Guid was given. A null or equal result leaves
            // _workshopId as it was.
            if (_workshopLocalId != Guid.Empty)
            {
                var resolved = await _workshopService.ResolveWorkshopIdAsync(_workshopId, _workshopLocalId);
                if (resolved.HasValue && resolved.Value != _workshopId) _workshopId = resolved.Value;
            }

            var participant = new WorkshopParticipant
            {
                WorkshopId = _workshopId,
                ClientId = _selectedClientId,
                FullName = TxtFullName.Text.Trim(),
                Phone = TxtPhone.Text.Trim(),
                Email = string.IsNullOrWhiteSpace(TxtEmail.Text) ? null : TxtEmail.Text.Trim(),
                NationalId = string.IsNullOrWhiteSpace(TxtNationalId.Text) ? null : TxtNationalId.Text.Trim(),
                RegistrationDate = Core.Time.ClinicClock.Now,
            };

            // The amount is read once and reused for AgreedFee and for the payment status.
            var amountPaid = ParseAmountPaid();
            participant.AmountPaid = amountPaid;

            // هزینهٔ توافقی شرکت‌کننده (null = هزینهٔ سخت کارگاه)
            participant.AgreedFee = ChkNoDebt.IsChecked == true ? amountPaid : null;
            // تسویه وضعیت پرداخت بر پایهٔ هزینهٔ مؤثر شرکت‌کننده
            var effFee = participant.EffectiveFee(_workshopFee);
            // A zero effective fee always counts as paid. Example: fee 500,000, paid 200,000 gives
            // Partial; paid 0 gives Pending.
            participant.PaymentStatus = effFee == 0 || amountPaid >= effFee ? ParticipantPaymentStatus.Paid
                : amountPaid > 0 ? ParticipantPaymentStatus.Partial : ParticipantPaymentStatus.Pending;

            // DialogResult and Close are reached only after registration succeeds. On failure the
            // dialog stays open and shows the error.
            SavedParticipant = await _workshopService.RegisterParticipantAsync(participant);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ShowError("خطا در ثبت‌نام: " + ex.Message);
        }
        finally
        {
            // Runs on both success and failure, hiding the overlay and allowing another save.
            SetLoading(false);
            _saving = false;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorBorder.Visibility = Visibility.Collapsed;

    private void SetLoading(bool isLoading)
        => LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Drags only while the left button is down, because WPF's DragMove throws otherwise.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Both buttons close with DialogResult false, so SavedParticipant stays null for the caller.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    /// <summary>ردیف فهرست جستجوی مراجع/شرکت‌کنندگان قبلی.</summary>
    private sealed class PickRow
    {
        /// <summary>
        /// One search result row. DisplayName and SubText are shown in the list, and the other
        /// values are copied into the form when the row is picked.
        /// </summary>
        public int? ClientId { get; init; }
        public string DisplayName { get; init; } = string.Empty;
        public string SubText { get; init; } = string.Empty;
        public string FullName { get; init; } = string.Empty;
        public string Phone { get; init; } = string.Empty;
        public string? NationalId { get; init; }
        public string? Email { get; init; }
    }
}
