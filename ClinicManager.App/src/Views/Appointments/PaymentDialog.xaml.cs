/*
 * Takes a payment for one appointment in a WPF dialog. The receptionist picks a mode (full,
 * deposit or none), a method (cash, card reader or transfer), an optional discount and, for
 * managers only, a second therapist with a percent split. On confirm the checks run in a fixed
 * order. Then either the card reader is driven by ProcessPosPaymentAsync, or BuildPayment makes a
 * Payment that is saved through IPaymentService.CreateAsync or, when DeferPersistence is set, left
 * in PendingPayment for the caller. The discount amount and percent boxes feed each other behind a
 * guard flag, and RefreshDiscountUi then updates the net summary, the suggested full amount and
 * the remaining balance. The reader's completion event is subscribed in the constructor and
 * removed in OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Enums;
using ClinicManager.App.Helpers;
using ClinicManager.App.Infrastructure;
using ClinicManager.Core.Money;
using ClinicManager.App.Views.Payments;
using FlowDirection = System.Windows.FlowDirection;

namespace ClinicManager.App.Views.Appointments;

public partial class PaymentDialog : Window
{
    /// <summary>
    /// Used for three things: the co-therapy commission preview, the clinic-share probe behind the
    /// discount bearer picker, and the final save when persistence is not deferred.
    /// </summary>
    private readonly IPaymentService _paymentService;
    /// <summary>
    /// May be null. Whether the physical device is driven is decided by PosPaymentRouting.UseDevice
    /// together with _posManualOnly, through PosUsesDevice.
    /// </summary>
    private readonly IPosService? _posService;
    private readonly Core.Interfaces.ITherapistService? _therapistService;
    private readonly Core.Interfaces.IAuthService? _authService;
    private readonly Appointment _appointment;
    /// <summary>
    /// Zero or less means the fee is unknown. EffectiveFee then falls back to the typed amount, and
    /// the 30% deposit prefill and the remaining-balance display are skipped.
    /// </summary>
    private readonly decimal _sessionFee;
    /// <summary>
    /// Set for the whole of a reader transaction. It blocks a second Confirm_Click, makes OnClosing
    /// cancel any close, and is the only state in which CancelPos_Click asks the reader to cancel.
    /// </summary>
    private bool _isPosProcessing;
    /// <summary>
    /// Each percent box writes the complement into the other. Without this flag, that write would
    /// raise the other box's handler, which would write back in an endless loop.
    /// </summary>
    private bool _isUpdatingCoTherapyPercent;
    /// <summary>
    /// The full amount the form last suggested for the session fee minus the
    /// discount, or null when none was suggested. The amount follows the
    /// discount only while it still shows this figure.
    /// </summary>
    private decimal? _suggestedFullAmount;
    /// <summary>
    /// Same re-entrancy guard as the co-therapy one, for the discount amount and percent boxes that
    /// derive each other.
    /// </summary>
    private bool _isUpdatingDiscount;
    // True once the device has failed in a way that CAN have taken money. From then
    // on this payment is recorded manually instead of asking the device a second
    // time -- which, after an ambiguous attempt, could charge the client twice.
    private bool _posManualOnly;

    /// <summary>
    /// Filled only when the payment is saved here through CreateAsync. It stays null when
    /// persistence is deferred, when the reader path is deferred, and when "none" mode closes
    /// without a payment.
    /// </summary>
    public Payment? CreatedPayment { get; private set; }
    /// <summary>
    /// When true, nothing is saved here. A manual payment is left in PendingPayment, and a reader
    /// payment goes through BookingPosCollections.
    /// </summary>
    public bool DeferPersistence { get; init; }
    /// <summary>
    /// With DeferPersistence, a reader payment needs both this and CheckBookingBeforePos. If either
    /// is missing, ProcessPosPaymentAsync throws InvalidOperationException, which ends up as an
    /// on-screen error.
    /// </summary>
    internal ClinicManager.Services.AppointmentPosCollectionService? BookingPosCollections { get; init; }
    internal Func<Task<string?>>? CheckBookingBeforePos { get; init; }
    /// <summary>
    /// Set only after a deferred reader collection succeeds. It is the receipt id returned by
    /// CollectAsync.
    /// </summary>
    internal Guid? CapturedPosReceiptId { get; private set; }
    /// <summary>
    /// The built but unsaved payment, set only on the deferred non-reader path.
    /// </summary>
    public Payment? PendingPayment { get; private set; }

    #region Co-Therapy

    /// <summary>
    /// Therapists other than the appointment's own, ordered by DisplayOrder. It stays empty until
    /// LoadSecondTherapistOptionsAsync finishes.
    /// </summary>
    private List<Therapist> _availableSecondTherapists = new();

    #endregion

    public PaymentDialog(IPaymentService paymentService, IPosService? posService, Appointment appointment, decimal sessionFee, Core.Interfaces.ITherapistService? therapistService = null, Core.Interfaces.IAuthService? authService = null)
    {
        InitializeComponent();

        _paymentService = paymentService;
        _posService = posService;
        _appointment = appointment;
        new ClinicManager.App.Views.Shared.AssistantPageHint(ClinicManager.Core.Help.HelpPageKey.Debtors, "ثبت پرداخت", "payments", null).Track(this);
        _sessionFee = sessionFee;
        _therapistService = therapistService;
        _authService = authService;

        // Lets the window be dragged by pressing anywhere on it that does not handle the mouse
        // itself.
        MouseLeftButtonDown += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };

        // Subscribed only when a reader service exists. OnClosed removes the handler so the
        // service does not keep calling into a closed window.
        if (_posService != null)
            _posService.OnTransactionCompleted += PosService_OnTransactionCompleted;

        // Must run before the discount bearer setup, because with an unknown fee EffectiveFee
        // reads the amount box that LoadAppointmentInfo has just cleared. The picker's Gross is
        // then 0.
        LoadAppointmentInfo();
        UpdatePosAvailability();
        DiscountReasonCombo.ItemsSource = DiscountReasons.All;
        // The share follows the fee as the receptionist types it, so the picker has to see the change.
        DiscountBearerChoice.Gross = EffectiveFee();
        DiscountBearerChoice.Value = appointment.DiscountBearer;
        ConfigureCoTherapyForRole();
        // Fire-and-forget. It has to come after ConfigureCoTherapyForRole, because it returns at
        // once when that method has hidden the co-therapy panel.
        _ = LoadSecondTherapistOptionsAsync();
    }

    private void LoadAppointmentInfo()
    {
        ClientNameText.Text = _appointment.Client?.FullName ?? "مراجع";

        var dateDisplay = PersianCalendarHelper.FormatFullDate(_appointment.AppointmentDate);
        var timeDisplay = $"{_appointment.StartTime:hh\\:mm} - {_appointment.EndTime:hh\\:mm}";
        SessionInfoText.Text = $"{dateDisplay} | {timeDisplay} | {_appointment.DurationMinutes} دقیقه";

        // With a known fee the amount starts at a 30% deposit. A fee of 500,000 gives 150,000,
        // written with thousands separators.
        if (_sessionFee > 0)
        {
            SessionFeeText.Text = $"{_sessionFee:N0} تومان";
            // Pre-fill with 30% deposit
            var suggestedDeposit = _sessionFee * 0.3m;
            AmountTextBox.Text = suggestedDeposit.ToString("N0");
        }
        else
        {
            // With no fee, the amount box is left empty and focused so the receptionist types the
            // figure.
            SessionFeeText.Text = "تعیین نشده";
            AmountTextBox.Text = "";
            AmountTextBox.Focus();
        }
    }

    /// <summary>
    /// Becomes false for the rest of the dialog once a reader attempt came back unconfirmed. After
    /// that, choosing the reader records a manual entry instead of sending the amount again.
    /// </summary>
    private bool PosUsesDevice => !_posManualOnly && PosPaymentRouting.UseDevice(_posService);

    /// <summary>
    /// Called again after a reader attempt is unconfirmed, so the tooltip and hint switch to the
    /// manual-entry wording.
    /// </summary>
    private void UpdatePosAvailability()
    {
        // Always selectable: the device, when one is attached; otherwise a manual
        // entry recorded once the reader has printed its receipt.
        MethodPos.IsEnabled = true;
        MethodPos.ToolTip = PosUsesDevice
            ? "مبلغ برای کارتخوان فرستاده می‌شود؛ مشتری کارت می‌کشد و رمز می‌زند."
            : "کارتخوان به رایانه وصل نیست؛ «ثبت دستی»: مبلغ را روی خود کارتخوان بزنید و پس از چاپ رسید موفق، این پرداخت را ثبت کنید. شماره\u200Cی پیگیری رسید اختیاری است ولی پیشنهاد می\u200Cشود.";

        // The hint repeats the tooltip text and shows only while the reader method is checked.
        if (PosModeHint != null)
        {
            PosModeHint.Text = (string)MethodPos.ToolTip;
            PosModeHint.Visibility = MethodPos.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    #region Co-Therapy

    /// <summary>
    /// With no auth service or no current user, the user is treated as a non-manager and the
    /// co-therapy row is hidden.
    /// </summary>
    private void ConfigureCoTherapyForRole()
    {
        var user = _authService?.GetCurrentUser();
        var isManager = user != null &&
            ClinicManager.Core.Models.RoleAccess.IsManagerRole(user.Role);

        // Secondary therapist setup is manager-only. A receptionist logging a
        // payment cannot reassign who is paid -- hides the whole row.
        CoTherapyPanel.Visibility = isManager ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the box means BuildPayment can never attach a second therapist from a row the
        // user cannot see.
        if (!isManager)
            AddSecondTherapistCheckBox.IsChecked = false;
    }

    /// <summary>
    /// An exception or a null list is treated as "no therapists", which disables the co-therapy
    /// checkbox further down.
    /// </summary>
    private async Task LoadSecondTherapistOptionsAsync()
    {
        if (CoTherapyPanel.Visibility != Visibility.Visible || _therapistService == null)
            return;

        List<Therapist> therapists;
        try
        {
            therapists = await _therapistService.GetActiveAsync() ?? new List<Therapist>();
        }
        catch
        {
            therapists = new List<Therapist>();
        }

        // Label "Primary Therapist" with its real name once known (defaults to
        // the session's own therapist), and only offer the OTHER therapists in
        // the second therapist list -- the primary is fixed by the session
        // itself, not a free choice here.
        var primary = therapists.FirstOrDefault(t => t.Id == _appointment.TherapistId);
        // If the session's therapist is not among the active ones, the label keeps its XAML text.
        if (primary != null)
            PrimaryPercentLabel.Text = $"سهم {primary.FullName}";

        _availableSecondTherapists = therapists
            .Where(t => t.Id != _appointment.TherapistId)
            .OrderBy(t => t.DisplayOrder)
            .ToList();
        SecondTherapistCombo.ItemsSource = _availableSecondTherapists;
        // With nobody else to choose, the combo is hidden and the checkbox disabled, so the
        // co-therapy confirm checks can no longer be reached.
        if (_availableSecondTherapists.Count == 0)
        {
            NoSecondTherapistText.Visibility = Visibility.Visible;
            SecondTherapistCombo.Visibility = Visibility.Collapsed;
            AddSecondTherapistCheckBox.IsEnabled = false;
        }
    }

    /// <summary>
    /// The tab dot is refreshed first because it does not depend on the details panel. That panel
    /// can still be null while the window is being built.
    /// </summary>
    private void AddSecondTherapistCheckBox_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateMoreTabIndicator();
        if (CoTherapyDetailsPanel == null) return;
        var enabled = AddSecondTherapistCheckBox.IsChecked == true;
        CoTherapyDetailsPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        if (!enabled)
        {
            SecondTherapistCombo.SelectedItem = null;
            SecondPercentLabel.Text = "سهم درمانگر دوم";
            // Setting these texts raises the percent handlers. Each writes the other's complement
            // (100 − 50 = 50), so the pair stays consistent.
            PrimaryPercentTextBox.Text = "50";
            SecondPercentTextBox.Text = "50";
            PrimaryShareAmountText.Text = "";
            SecondShareAmountText.Text = "";
            return;
        }
        _ = UpdateCoTherapyPreviewAsync();
    }

    private void SecondTherapistCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (SecondTherapistCombo.SelectedItem is Therapist t)
            SecondPercentLabel.Text = $"سهم {t.FullName}";
        _ = UpdateCoTherapyPreviewAsync();
    }

    /// <summary>
    /// Typing 70 here writes 30 into the second box. Text that does not parse, or lies outside
    /// 0–100, leaves the other box as it is. Persian digits are converted first.
    /// </summary>
    private void PrimaryPercentTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The other box can still be null if this fires while the XAML is being loaded.
        if (_isUpdatingCoTherapyPercent || SecondPercentTextBox == null) return;
        _isUpdatingCoTherapyPercent = true;
        try
        {
            if (decimal.TryParse(PersianCalendarHelper.ToEnglishDigits(PrimaryPercentTextBox.Text ?? ""), out var primary) && primary >= 0 && primary <= 100)
                SecondPercentTextBox.Text = (100 - primary).ToString();
        }
        finally { _isUpdatingCoTherapyPercent = false; }
        _ = UpdateCoTherapyPreviewAsync();
    }

    private void SecondPercentTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isUpdatingCoTherapyPercent || PrimaryPercentTextBox == null) return;
        _isUpdatingCoTherapyPercent = true;
        try
        {
            if (decimal.TryParse(PersianCalendarHelper.ToEnglishDigits(SecondPercentTextBox.Text ?? ""), out var second) && second >= 0 && second <= 100)
                PrimaryPercentTextBox.Text = (100 - second).ToString();
        }
        finally { _isUpdatingCoTherapyPercent = false; }
        _ = UpdateCoTherapyPreviewAsync();
    }

    /// <summary>
    /// Shows each therapist's amount only when co-therapy is ticked, a therapist is chosen, the
    /// amount is above zero and both percents are strictly between 0 and 100. In every other case
    /// both labels are cleared.
    /// </summary>
    private async Task UpdateCoTherapyPreviewAsync()
    {
        if (PrimaryShareAmountText == null || SecondShareAmountText == null)
            return;
        if (AddSecondTherapistCheckBox?.IsChecked != true || SecondTherapistCombo?.SelectedItem is not Therapist second)
        {
            PrimaryShareAmountText.Text = "";
            SecondShareAmountText.Text = "";
            return;
        }

        // The same parse rules the confirm check applies, so this preview
        // shows what will be submitted.
        var amountText = PersianCalendarHelper.ToEnglishDigits(AmountTextBox?.Text?.Replace(",", "") ?? "");
        var primaryText = PersianCalendarHelper.ToEnglishDigits(PrimaryPercentTextBox?.Text ?? "");
        var secondText = PersianCalendarHelper.ToEnglishDigits(SecondPercentTextBox?.Text ?? "");
        if (!decimal.TryParse(amountText, out var amount) || amount <= 0 ||
            !decimal.TryParse(primaryText, out var primary) || !decimal.TryParse(secondText, out var secondPercent) ||
            primary <= 0 || primary >= 100 || secondPercent <= 0 || secondPercent >= 100)
        {
            PrimaryShareAmountText.Text = "";
            SecondShareAmountText.Text = "";
            return;
        }

        try
        {
            // Only TherapistAmount/SecondTherapistAmount matter here -- the
            // calculation fills them in on this payment.
            var preview = new Payment { FinalAmount = amount, TherapistId = _appointment.TherapistId, AppointmentId = _appointment.Id };
            await _paymentService.CalculateCommissionAsync(
                preview, _appointment.TherapistId, second.Id, primary, secondPercent);
            var secondAmount = preview.SecondTherapistAmount ?? 0m;
            // TherapistAmount is taken as both therapists' share together. For example, 600,000
            // with a second-therapist amount of 240,000 shows 360,000 for the primary.
            var primaryAmount = (preview.TherapistAmount ?? 0m) - secondAmount;
            PrimaryShareAmountText.Text = $"{PersianCalendarHelper.ToPersianDigits(primaryAmount.ToString("N0"))} تومان";
            SecondShareAmountText.Text = $"{PersianCalendarHelper.ToPersianDigits(secondAmount.ToString("N0"))} تومان";
        }
        catch
        {
            // A rejected override leaves nothing to preview.
            PrimaryShareAmountText.Text = "";
            SecondShareAmountText.Text = "";
        }
    }

    #endregion

    #region Discount fields

    /// <summary>Who bears the discount.</summary>
    public string DiscountBearer => DiscountBearerChoice.Value;

    /// <summary>
    /// Reads the clinic's share for this session so the bearer picker can show
    /// each side's part. A failure leaves the picker as it was.
    /// </summary>
    private async Task LoadDiscountRateAsync()
    {
        // Any exception is swallowed, so the picker keeps its previous percent.
        try
        {
            // A probe that is never saved, built from EffectiveFee so the commission calculation
            // sees the same fee the picker splits.
            var probe = new Payment { Amount = EffectiveFee(), FinalAmount = EffectiveFee(), ClientId = _appointment.ClientId, PaymentDate = _appointment.AppointmentDate };
            await _paymentService.CalculateCommissionForOriginAsync(
                probe, _appointment.TherapistId,
                _appointment.RegisteredBy ?? "clinic",
                null, null, null);
            // A service booking is wholly the clinic's; otherwise the rate recorded
            // in the booking's contract wins over the current profile.
            DiscountBearerChoice.Percent = _appointment.ServiceId.HasValue
                ? 100m
                : TherapyServiceDefinition.ReadContract(_appointment.TherapyServiceContract)
                    ?.RateFor(_appointment.RegisteredBy ?? "clinic")
                  ?? probe.ClinicSharePercent;
        }
        catch { }
    }

    /// <summary>
    /// Zero unless the discount box is ticked and a positive amount is typed. When the fee is known
    /// the discount is capped at it: fee 400,000 with 500,000 typed gives 400,000. When the fee is
    /// unknown, the typed figure is returned uncapped.
    /// </summary>
    public decimal DiscountAmount
    {
        get
        {
            if (HasDiscountCheckBox?.IsChecked != true)
                return 0m;

            var typed = DiscountAmountTextBox?.Amount ?? 0m;
            if (typed <= 0) return 0m;

            // Never let the discount exceed what the client would pay.
            var fee = EffectiveFee();
            return fee > 0 ? Math.Min(typed, fee) : typed;
        }
    }

    /// <summary>Stored percent, recomputed from the amount the same way the dialog shows it.</summary>
    public decimal DiscountPercent
    {
        get
        {
            var amount = DiscountAmount;
            if (amount <= 0) return 0m;

            var fee = EffectiveFee();
            // Percent of the effective fee, rounded to two decimals. For example, 50,000 of
            // 300,000 gives 16.67.
            return fee > 0 ? Math.Round(amount * 100m / fee, 2, MidpointRounding.AwayFromZero) : 0m;
        }
    }

    /// <summary>Combo value, or null when there is no discount. Never trust SelectedIndex.</summary>
    public string? DiscountReasonCode =>
        DiscountAmount > 0 ? DiscountReasonCombo?.SelectedValue as string : null;

    /// <summary>
    /// Free text is kept only for the "other" reason, and only when it is not blank after trimming.
    /// Every other case yields null.
    /// </summary>
    public string? DiscountReasonText
    {
        get
        {
            if (DiscountAmount <= 0) return null;
            if (DiscountReasonCode != "other") return null;

            var text = DiscountReasonTextBox?.Text?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }
    }

    /// <summary>The client's fee, from whichever source is in effect for this dialog.</summary>
    private decimal EffectiveFee()
    {
        // With no fee from the caller, the typed payment amount, commas stripped, acts as the fee.
        // Discounts are then measured against what is being paid.
        if (_sessionFee > 0)
            return _sessionFee;

        return decimal.TryParse(
                   PersianCalendarHelper.ToEnglishDigits(AmountTextBox?.Text?.Replace(",", "") ?? ""),
                   out var amount) && amount > 0
            ? amount
            : 0m;
    }

    /// <summary>
    /// Reading the clinic's share starts only when the discount is turned on. Turning it off clears
    /// every discount field.
    /// </summary>
    private void HasDiscountCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (DiscountDetailsPanel == null) return;

        var enabled = HasDiscountCheckBox.IsChecked == true;
        // The share is read when the row is offered, which is when the bearer picker shows.
        if (enabled) _ = LoadDiscountRateAsync();
        DiscountDetailsPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        UpdateMoreTabIndicator();
        if (!enabled)
        {
            // Both boxes are cleared under the guard so neither one re-derives the other from a
            // half-cleared state.
            _isUpdatingDiscount = true;
            try { DiscountAmountTextBox.Text = ""; DiscountPercentTextBox.Text = ""; }
            finally { _isUpdatingDiscount = false; }
            DiscountReasonCombo.SelectedItem = null;
            DiscountReasonTextBox.Text = "";
        }
        // Runs after the clearing so the summary, the suggested full amount and the balance all
        // see a zero discount.
        RefreshDiscountUi();
    }

    /// <summary>
    /// Amount to percent. With a fee of 300,000, an amount of 60,000 gives 20. An amount above the
    /// fee is clamped only for the percent; the amount box keeps what was typed. With no fee, the
    /// percent box is left alone.
    /// </summary>
    private void DiscountAmountTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isUpdatingDiscount || DiscountPercentTextBox == null) return;

        _isUpdatingDiscount = true;
        try
        {
            var fee = EffectiveFee();
            var amount = DiscountAmountTextBox.Amount;

            if (fee > 0 && amount > 0)
            {
                var clamped = Math.Min(amount, fee);
                var percent = Math.Round(clamped * 100m / fee, 2, MidpointRounding.AwayFromZero);
                DiscountPercentTextBox.Text = percent.ToString();
            }
            else if (amount <= 0)
            {
                DiscountPercentTextBox.Text = "";
            }
        }
        finally
        {
            _isUpdatingDiscount = false;
        }

        RefreshDiscountUi();
    }

    /// <summary>
    /// Percent to amount, rounded to whole toman. For example, 15% of 350,000 gives 52,500.
    /// Percents outside (0, 100] or unparseable text leave the amount box alone, and only an empty
    /// percent box clears it.
    /// </summary>
    private void DiscountPercentTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isUpdatingDiscount || DiscountAmountTextBox == null) return;

        _isUpdatingDiscount = true;
        try
        {
            var fee = EffectiveFee();
            var text = PersianCalendarHelper.ToEnglishDigits(DiscountPercentTextBox.Text ?? "");

            if (fee > 0 && decimal.TryParse(text, out var percent) && percent > 0 && percent <= 100)
            {
                var amount = Math.Round(fee * percent / 100m, 0, MidpointRounding.AwayFromZero);
                DiscountAmountTextBox.Text = amount.ToString("N0");
            }
            else if (string.IsNullOrWhiteSpace(text))
            {
                DiscountAmountTextBox.Text = "";
            }
        }
        finally
        {
            _isUpdatingDiscount = false;
        }

        RefreshDiscountUi();
    }

    /// <summary>
    /// Any reason other than "other" hides and empties the free-text box, so a stale explanation is
    /// not submitted.
    /// </summary>
    private void DiscountReasonCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DiscountReasonTextPanel == null) return;

        var isOther = DiscountReasonCombo.SelectedValue as string == "other";
        DiscountReasonTextPanel.Visibility = isOther ? Visibility.Visible : Visibility.Collapsed;
        if (!isOther)
            DiscountReasonTextBox.Text = "";
    }

    /// <summary>
    /// Shows the reason row only when a positive discount exists, and keeps the
    /// net amount in sync with it. Safe to call with the controls not wired yet.
    /// </summary>
    private void RefreshDiscountUi()
    {
        // Both discount handlers call this after releasing their guard, so the derived box already
        // holds its new value.
        if (DiscountReasonPanel == null || DiscountSummaryText == null) return;

        var discount = DiscountAmount;

        DiscountReasonPanel.Visibility = discount > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (discount <= 0)
        {
            DiscountSummaryText.Text = "";
            DiscountReasonTextPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            // For example, a fee of 300,000 with a 60,000 discount shows 240,000 payable.
            var net = Math.Max(0m, EffectiveFee() - discount);
            DiscountSummaryText.Text = $"قابل پرداخت پس از تخفیف: {PersianCalendarHelper.ToPersianDigits(net.ToString("N0"))} تومان";
        }

        // Order matters. The suggested full amount moves first, so the remaining balance is
        // computed from the amount the box will actually hold.
        FollowDiscountInSuggestedAmount();
        UpdateRemainingAmount();
    }

    /// <summary>
    /// Moves the amount the form is showing along with a discount typed or
    /// removed above it, so the total still reads as the whole fee paid in
    /// full. Moves nothing once the receptionist has changed the amount by
    /// hand -- that figure is the client's own arithmetic and not ours to
    /// overwrite.
    /// </summary>
    private void FollowDiscountInSuggestedAmount()
    {
        // Acts only in full-payment mode with a known fee. A deposit or a typed fee is never
        // adjusted.
        if (ModeFull?.IsChecked != true || AmountTextBox is null || _sessionFee <= 0) return;

        var next = NextSuggestedFullAmount(
            _suggestedFullAmount, AmountTextBox.Amount, _sessionFee, DiscountAmount);
        // Nothing is written when the figure is unchanged, which avoids a pointless TextChanged
        // round.
        if (next is decimal followed && followed != AmountTextBox.Amount)
        {
            _suggestedFullAmount = followed;
            AmountTextBox.Text = followed.ToString("N0");
        }
    }

    /// <summary>
    /// The amount the dialog should show once the fee is taken at a discount and
    /// paid in full, given the figure it is showing and the figure it last
    /// suggested -- or null when the shown figure is no longer the suggestion
    /// and should not be moved.
    /// </summary>
    internal static decimal? NextSuggestedFullAmount(
        decimal? lastSuggested, decimal current, decimal fee, decimal discount)
    {
        // For example, last suggestion 300,000, box showing 300,000, fee 300,000 and discount
        // 50,000 gives 250,000. If the box showed 280,000 instead, the result is null and the
        // figure stays. Null is also returned before any suggestion has been made.
        if (lastSuggested is not decimal last || current != last) return null;
        return Math.Max(0m, fee - discount);
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// The null checks matter because radio buttons can raise Checked while the XAML is loading,
    /// before every named control is assigned.
    /// </summary>
    private void PaymentMode_Changed(object sender, RoutedEventArgs e)
    {
        if (ModeFull == null || ModeDeposit == null || ModeNone == null || AmountTextBox == null || PaymentMethodPanel == null || PaymentMethodLabel == null) return;

        if (ModeNone.IsChecked == true)
        {
            // "None" mode forces the amount to zero and disables the box. Confirm_Click then
            // closes without creating a payment.
            AmountTextBox.SetAmountSilently(0m);
            AmountTextBox.ShowZero = true;
            AmountTextBox.IsEnabled = false;
            PaymentMethodPanel.Visibility = Visibility.Collapsed;
            PaymentMethodLabel.Visibility = Visibility.Collapsed;
            AmountSectionLabel.Text = "مبلغ";
            ConfirmButton.Content = "ثبت بدون پرداخت";
        }
        else if (ModeDeposit.IsChecked == true)
        {
            AmountTextBox.ShowZero = false;
            AmountTextBox.IsEnabled = true;
            PaymentMethodPanel.Visibility = Visibility.Visible;
            PaymentMethodLabel.Visibility = Visibility.Visible;
            AmountSectionLabel.Text = "مبلغ بیعانه";
            // Re-entering deposit mode always replaces the amount with 30% of a known fee,
            // discarding any typed figure.
            if (_sessionFee > 0)
            {
                var suggestedDeposit = _sessionFee * 0.3m;
                AmountTextBox.Text = suggestedDeposit.ToString("N0");
            }
            ConfirmButton.Content = "ثبت بیعانه";
        }
        else
        {
            // Full Payment
            AmountTextBox.ShowZero = false;
            AmountTextBox.IsEnabled = true;
            PaymentMethodPanel.Visibility = Visibility.Visible;
            PaymentMethodLabel.Visibility = Visibility.Visible;
            AmountSectionLabel.Text = "مبلغ پرداخت";
            // Recorded so FollowDiscountInSuggestedAmount can tell this suggestion from a figure
            // typed by hand. With an unknown fee it is null, and the box is emptied.
            _suggestedFullAmount =
                _sessionFee > 0 ? Math.Max(0m, _sessionFee - DiscountAmount) : null;
            AmountTextBox.Text = _suggestedFullAmount?.ToString("N0") ?? "";
            ConfirmButton.Content = "ثبت پرداخت";
        }
        UpdateRemainingAmount();
    }

    private void PaymentMethod_Changed(object sender, RoutedEventArgs e)
    {
        if (MethodTransfer == null || MethodPos == null || AmountTextBox == null || ReferencePanel == null) return;

        // Transfers and reader payments take a reference number; cash does not.
        var needsReference = MethodTransfer.IsChecked == true || MethodPos.IsChecked == true;
        ReferencePanel.Visibility = needsReference ? Visibility.Visible : Visibility.Collapsed;
        if (ReferenceHint != null)
            ReferenceHint.Visibility = needsReference ? Visibility.Visible : Visibility.Collapsed;
        // The reference field lives on the More tab, so its dot follows the field.
        UpdateMoreTabIndicator();

        UpdatePosAvailability();
        // The button text shows whether confirming sends the amount to the device or only records
        // a manual reader entry.
        if (MethodPos.IsChecked == true && ModeNone.IsChecked != true)
            ConfirmButton.Content = PosUsesDevice ? "پرداخت با کارتخوان" : "ثبت پرداخت کارتخوان";
    }

    private void AmountTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateRemainingAmount();
        _ = UpdateCoTherapyPreviewAsync();
    }

    /// <summary>
    /// The balance is fee minus discount minus amount. For example, 500,000 − 50,000 − 150,000
    /// shows 300,000. At zero or below, or with an unknown fee, the row is hidden.
    /// </summary>
    private void UpdateRemainingAmount()
    {
        if (AmountTextBox == null || RemainingPanel == null) return;

        var amountText = AmountTextBox.Amount;

        if (_sessionFee > 0)
        {
            // A discount leaves the client short of the fee, so the balance is the
            // amount they will pay rather than the fee they will not.
            var remaining = _sessionFee - DiscountAmount - amountText;
            if (remaining > 0)
            {
                RemainingAmountText.Text = $"{remaining:N0} تومان";
                RemainingPanel.Visibility = Visibility.Visible;
            }
            else
            {
                RemainingPanel.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            RemainingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a reader transaction is still running.
        if (_isPosProcessing) return;

        HideError();

        var amountText = AmountTextBox.Amount;

        // "ثبت بدون پرداخت" is valid with no amount at all -- only require a
        // positive amount when some money is actually being recorded.
        var isNonePayment = ModeNone.IsChecked == true;
        // In "none" mode with nothing entered, the dialog closes with a true result and builds no
        // payment at all.
        if (isNonePayment && amountText == 0)
        {
            SetDialogResultAndClose(true);
            return;
        }

        if (amountText <= 0)
        {
            ShowError("مبلغ باید بزرگ‌تر از صفر باشد");
            return;
        }

        // Only the primary percent is checked here. The percent handlers keep the second box at
        // its complement.
        if (AddSecondTherapistCheckBox?.IsChecked == true)
        {
            if (SecondTherapistCombo?.SelectedItem is not Therapist)
            {
                ShowMoreTab();
                ShowError("لطفاً درمانگر دوم را انتخاب کنید (یا تیک «این جلسه دو درمانگر دارد» را بردارید)");
                return;
            }

            if (!decimal.TryParse(PersianCalendarHelper.ToEnglishDigits(PrimaryPercentTextBox?.Text ?? ""), out var primaryPercent) ||
                primaryPercent <= 0m || primaryPercent >= 100m)
            {
                ShowMoreTab();
                ShowError("درصد سهم هر درمانگر باید بین ۰ تا ۱۰۰ باشد");
                return;
            }
        }

        // A non-null message from the bearer picker blocks the payment, and that message is shown
        // as is.
        var bearerError = DiscountBearerChoice.Error(DiscountAmount);
        if (bearerError != null)
        {
            ShowError(bearerError);
            return;
        }

        if (DiscountAmount > 0)
        {
            if (string.IsNullOrWhiteSpace(DiscountReasonCombo?.SelectedValue as string))
            {
                ShowError("برای ثبت تخفیف، انتخاب دلیل الزامی است");
                return;
            }

            if (DiscountReasonCombo.SelectedValue as string == "other"
                && string.IsNullOrWhiteSpace(DiscountReasonTextBox?.Text))
            {
                ShowError("برای دلیل «سایر»، نوشتن توضیح الزامی است");
                return;
            }
        }

        // Amounts that TomanText counts as small need an explicit yes. Saying no leaves the dialog
        // open with nothing recorded.
        if (TomanText.IsSmallPaymentAmount(amountText))
        {
            if (!ClinicManager.App.Views.Shared.MessageDialog.ShowConfirm(
                    TomanText.SmallPaymentConfirmationMessage(amountText),
                    "تایید مبلغ کمتر از ۱٬۰۰۰ تومان", "بله", "خیر", this))
                return;
        }

        var method = GetSelectedPaymentMethod();

        // The reader goes through the device only when PosUsesDevice holds. Otherwise the reader
        // choice is saved directly as a "pos" payment, as a manual entry.
        if (method == "pos" && PosUsesDevice)
        {
            await ProcessPosPaymentAsync(amountText);
        }
        else
        {
            await CreatePaymentAsync(amountText, method);
        }
    }

    /// <summary>
    /// Falls back to cash when no method is checked.
    /// </summary>
    private string GetSelectedPaymentMethod()
    {
        if (MethodCash.IsChecked == true) return "cash";
        if (MethodPos.IsChecked == true) return "pos";
        if (MethodTransfer.IsChecked == true) return "transfer";
        return "cash";
    }

    /// <summary>
    /// Falls back to deposit when no mode is checked.
    /// </summary>
    private string GetSelectedPaymentMode()
    {
        if (ModeFull.IsChecked == true) return "full";
        if (ModeDeposit.IsChecked == true) return "deposit";
        if (ModeNone.IsChecked == true) return "none";
        return "deposit";
    }

    /// <summary>
    /// Maps the booking-source radio buttons to their codes, falling back to in-person.
    /// </summary>
    private string GetSelectedBookingSource()
    {
        if (SourceInPerson.IsChecked == true) return "in_person";
        if (SourcePhone.IsChecked == true) return "phone";
        if (SourceOnline.IsChecked == true) return "online";
        return "in_person";
    }

    /// <summary>
    /// Deferred path: the collection service takes the built payment together with the booking
    /// check. Success closes the dialog with the receipt id. A failure that is neither declined nor
    /// cancelled shows a warning and closes with false. Declined and cancelled results fall through
    /// to the shared error handling below. Direct path: a success is then recorded through
    /// CreatePaymentAsync, carrying the reader's reference number or, failing that, its trace
    /// number.
    /// </summary>
    private async Task ProcessPosPaymentAsync(decimal amount)
    {
        _isPosProcessing = true;
        PosProcessingPanel.Visibility = Visibility.Visible;
        PosStatusText.Text = "در حال ارسال به کارتخوان...";
        ConfirmButton.IsEnabled = false;

        try
        {
            var description = $"پرداخت جلسه - {_appointment.Client?.FullName}";

            PosResult result;
            if (DeferPersistence)
            {
                if (BookingPosCollections is null || CheckBookingBeforePos is null)
                    throw new InvalidOperationException("ثبت امن دریافت کارتخوان برای این نوبت در دسترس نیست.");
                (result, var receiptId) = await BookingPosCollections.CollectAsync(
                    _appointment, BuildPayment(amount, "pos", null), CheckBookingBeforePos);
                if (result.Success)
                {
                    CapturedPosReceiptId = receiptId;
                    // Cleared before closing, because OnClosing cancels the close while the flag
                    // is set.
                    _isPosProcessing = false;
                    SetDialogResultAndClose(true);
                    return;
                }

                if (result.Status is not (PosTransactionStatus.Declined or PosTransactionStatus.Cancelled))
                {
                    ClinicManager.App.Views.Shared.MessageDialog.ShowWarning(
                        TomanText.ToPersianDigits(PosPaymentRouting.UnconfirmedText(result)),
                        "بررسی رسید کارتخوان", this);
                    _isPosProcessing = false;
                    SetDialogResultAndClose(false);
                    return;
                }
            }
            else
            {
                result = await _posService!.RequestPaymentAsync(amount, description);
            }

            if (result.Success)
            {
                // Cleared before saving, because CreatePaymentAsync closes the window when it
                // succeeds.
                _isPosProcessing = false;
                await CreatePaymentAsync(amount, "pos", result.ReferenceNumber ?? result.TraceNumber);
            }
            else if (result.Status == PosTransactionStatus.Unconfirmed)
            {
                // The device may already have the money; offering it again is what
                // records one payment twice. Record it by hand instead.
                _posManualOnly = true;
                UpdatePosAvailability();
                ConfirmButton.Content = "ثبت پرداخت کارتخوان";
                ShowError(PosPaymentRouting.UnconfirmedText(result));
            }
            else
            {
                ShowError(result.Error ?? "خطا در تراکنش کارتخوان");
            }
        }
        catch (Exception ex)
        {
            ShowError("خطا در ارتباط با کارتخوان: " + UserFacingError.Safe(ex, "لطفا دوباره تلاش کنید؛ اگر تکرار شد با پشتیبانی تماس بگیرید."));
        }
        finally
        {
            // Whatever the outcome, the panel is hidden and the confirm button is enabled again so
            // the receptionist can retry or switch method.
            _isPosProcessing = false;
            PosProcessingPanel.Visibility = Visibility.Collapsed;
            ConfirmButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Refuses every close, including SetDialogResultAndClose, while a reader transaction is
    /// running.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_isPosProcessing)
            e.Cancel = true;
    }

    /// <summary>
    /// The service can raise this off the UI thread. Dispatcher.Invoke runs the label update on the
    /// window's thread.
    /// </summary>
    private void PosService_OnTransactionCompleted(object? sender, PosResult result)
    {
        Dispatcher.Invoke(() =>
        {
            if (result.Success)
            {
                PosStatusText.Text = "تراکنش موفق!";
            }
            else
            {
                PosStatusText.Text = "خطا: " + result.Error;
            }
        });
    }

    /// <summary>
    /// Cancel failures are swallowed. What the dialog does next still follows from the result of
    /// the pending reader request.
    /// </summary>
    private async void CancelPos_Click(object sender, RoutedEventArgs e)
    {
        if (_posService != null && _isPosProcessing)
        {
            try
            {
                await _posService.CancelCurrentTransactionAsync();
            }
            catch { }
        }
    }

    /// <summary>
    /// With an unknown fee, the paid amount stands in as the fee. A full payment is "completed"
    /// when the amount reaches fee minus discount, and "partial" otherwise: fee 400,000 with a
    /// 40,000 discount is completed at 360,000 and partial at 300,000. A deposit is marked
    /// completed.
    /// </summary>
    private Payment BuildPayment(decimal amount, string paymentMethod, string? referenceNumber)
    {
        var fee = _sessionFee > 0 ? _sessionFee : amount;
        var mode = GetSelectedPaymentMode();
        var isDeposit = mode == "deposit";
        var discount = DiscountAmount;
        // A deposit always counts as complete; only a full payment is measured
        // against the fee taken at a discount.
        var expected = Math.Max(0m, fee - discount);
        // The receipt holds what was received plus its discount, as the other receipt paths do.
        var (receiptAmount, receiptFinal) = AppointmentDetailDialog.CompletionReceiptAmounts(amount, discount > 0 ? discount : null);

        var payment = new Payment
        {
            ClientId = _appointment.ClientId,
            TherapistId = _appointment.TherapistId,
            AppointmentId = _appointment.Id,
            ServiceId = _appointment.ServiceId,
            Amount = receiptAmount,
            FinalAmount = receiptFinal,
            DiscountAmount = discount > 0 ? discount : null,
            DiscountPercent = discount > 0 ? DiscountPercent : null,
            DiscountBearer = DiscountBearer,
            DiscountReasonCode = DiscountReasonCode,
            DiscountReasonText = DiscountReasonText,
            PaymentMethod = paymentMethod,
            PaymentType = isDeposit ? "deposit" : (_appointment.ServiceId != null ? "service" : "session"),
            Status = isDeposit ? "completed" : (amount >= expected ? "completed" : "partial"),
            PaymentDate = ClinicManager.Core.Time.ClinicClock.Now,
            ReferenceNumber = referenceNumber ?? ReferenceTextBox.Text.Trim(),
            Notes = isDeposit ? $"بیعانه | {NotesTextBox.Text.Trim()}".Trim(' ', '|') : NotesTextBox.Text.Trim(),
            CreatedAt = ClinicManager.Core.Time.ClinicClock.Now,
            UpdatedAt = ClinicManager.Core.Time.ClinicClock.Now
        };

        // The second therapist and the primary's share go on the payment only
        // when both are given.
        if (AddSecondTherapistCheckBox?.IsChecked == true &&
            SecondTherapistCombo?.SelectedItem is Therapist second &&
            decimal.TryParse(PersianCalendarHelper.ToEnglishDigits(PrimaryPercentTextBox?.Text ?? ""), out var primaryPercent))
        {
            payment.SecondTherapistId = second.Id;
            payment.TherapistSharePercent = primaryPercent;
        }

        return payment;
    }

    /// <summary>
    /// A failure to save leaves the dialog open with the error shown, so the receptionist can
    /// confirm again.
    /// </summary>
    private async Task CreatePaymentAsync(decimal amount, string paymentMethod, string? referenceNumber = null)
    {
        SetLoading(true);

        try
        {
            var payment = BuildPayment(amount, paymentMethod, referenceNumber);
            if (DeferPersistence)
            {
                PendingPayment = payment;
                SetDialogResultAndClose(true);
                return;
            }

            CreatedPayment = await _paymentService.CreateAsync(payment);
            SetDialogResultAndClose(true);
        }
        catch (Exception ex)
        {
            ShowError("خطا در ثبت پرداخت: " + UserFacingError.Safe(ex, "لطفا دوباره تلاش کنید؛ اگر تکرار شد با پشتیبانی تماس بگیرید."));
        }
        finally
        {
            SetLoading(false);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorBorder.Visibility = Visibility.Collapsed;
    }

    private void SetLoading(bool isLoading)
    {
        LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// WPF throws InvalidOperationException when DialogResult is set on a window not opened with
    /// ShowDialog. The catch lets Close still run in that case.
    /// </summary>
    private void SetDialogResultAndClose(bool result)
    {
        try
        {
            DialogResult = result;
        }
        catch (InvalidOperationException)
        {
            // Dialog might already be closed
        }
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        SetDialogResultAndClose(false);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        SetDialogResultAndClose(false);
    }

    /// <summary>
    /// Removes the handler added in the constructor, so the reader service holds no reference to
    /// this window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (_posService != null)
            _posService.OnTransactionCompleted -= PosService_OnTransactionCompleted;

        base.OnClosed(e);
    }

    /// <summary>
    /// Two-tab switch. Pure UI: only one panel is visible at a time.
    /// </summary>
    private void PaymentTab_Checked(object sender, RoutedEventArgs e)
    {
        // Unchecking one tab also raises this. Only the tab that sent the event decides which
        // panel is shown.
        if (PayTabPanel == null || MoreTabPanel == null) return;

        var showingMore = sender == TabMore;
        PayTabPanel.Visibility = showingMore ? Visibility.Collapsed : Visibility.Visible;
        MoreTabPanel.Visibility = showingMore ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowMoreTab()
    {
        if (TabMore != null) TabMore.IsChecked = true;
    }

    /// <summary>
    /// Tapping the "show reference number" hint shows the More tab and focuses the field.
    /// </summary>
    private void ReferenceHint_Click(object sender, RoutedEventArgs e)
    {
        ShowMoreTab();
        ReferenceTextBox?.Focus();
    }

    /// <summary>
    /// Shows the red needs-attention dot on the "more" tab while something on
    /// it is actually filled in, so the receptionist still notices discount /
    /// extra therapist / notes info while that tab is not showing.
    /// </summary>
    private void MoreTabField_Changed(object? sender, System.Windows.Controls.TextChangedEventArgs? e)
    {
        UpdateMoreTabIndicator();
    }

    /// <summary>
    /// The reference row counts as filled whenever it is visible, which is whenever transfer or
    /// reader is chosen, even while the field is empty.
    /// </summary>
    private void UpdateMoreTabIndicator()
    {
        if (MoreTabDot == null) return;
        var anyFilled = HasDiscountCheckBox?.IsChecked == true
                        || AddSecondTherapistCheckBox?.IsChecked == true
                        || string.IsNullOrWhiteSpace(NotesTextBox?.Text) == false
                        || ReferencePanel?.Visibility == Visibility.Visible;
        MoreTabDot.Visibility = anyFilled ? Visibility.Visible : Visibility.Collapsed;
    }

    #endregion
}
