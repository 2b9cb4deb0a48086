/*
 * Edits a deep copy of a payment and saves it either as a plain update or as a move to another
 * session. The constructor fills the controls from the copy. Once the window has loaded, the list
 * of sessions to move the payment to is fetched, but only for eligible payments and users.
 * Save_Click validates the controls, writes them into the copy and sends it to the payment
 * service. CheckMirrorAsync can be called from outside while the dialog is open, and it locks
 * saving when the stored copy of the payment has changed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Money;
using ClinicManager.Core.Models;
using ClinicManager.App.Infrastructure;

namespace ClinicManager.App.Views.Payments
{
    public partial class EditPaymentDialog
    {
        /// <summary>
        /// Used both to fetch the sessions the payment can move to and to save the result.
        /// </summary>
        private readonly IPaymentService _paymentService;
        /// <summary>
        /// All edits go into this clone, so the payment object passed to the constructor is not
        /// changed by this class.
        /// </summary>
        private readonly Payment _payment;
        /// <summary>
        /// Set only by CheckMirrorAsync and never reset, so once it is true the dialog stays unable
        /// to save.
        /// </summary>
        private bool _mirrorChanged;

        /// <summary>
        /// Assigned only after a successful save, so callers should read it only when DialogResult
        /// is true.
        /// </summary>
        public Payment UpdatedPayment { get; private set; } = null!;

        public EditPaymentDialog(IPaymentService paymentService, Payment payment)
        {
            // Must run first, because PopulateFields and the handlers below touch controls created
            // by the XAML.
            InitializeComponent();
            _paymentService = paymentService;

            // Built from the caller's payment, before it is cloned.
            new Shared.AssistantPageHint(
                    ClinicManager.Core.Help.HelpPageKey.Debtors,
                    "ویرایش پرداخت", "payments",
                    Shared.AssistantPageHint.ConfirmedServerId(payment))
                .Track(this);

            // Deep clone to prevent DataGrid editing the original table binding
            _payment = System.Text.Json.JsonSerializer.Deserialize<Payment>(
                System.Text.Json.JsonSerializer.Serialize(payment,
                    new System.Text.Json.JsonSerializerOptions { ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles }))!;

            // Lets the borderless window be dragged by pressing anywhere on it.
            MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };

            PopulateFields();
            // Fetching sessions is asynchronous, so it waits until the window has loaded. Its
            // exceptions are caught inside LoadDestinationsAsync, which matters because this
            // lambda is async void.
            Loaded += async (_, _) => await LoadDestinationsAsync();
        }

        private async System.Threading.Tasks.Task LoadDestinationsAsync()
        {
            try
            {
                // The move section stays hidden if any of these hold: the user is not a manager
                // (no user counts as an empty role), the payment has a PsychTestChargeId, or its
                // type is refund, write_off, debt or workshop. With no list loaded, SelectedItem
                // is null and Save uses UpdateAsync.
                if (!Core.Models.RoleAccess.IsManagerRole(
                        ((IAuthService)App.Current.GetService<IAuthService>()).GetCurrentUser()?.Role ?? "")
                    || _payment.PsychTestChargeId.HasValue
                    || _payment.PaymentType is "refund" or "write_off" or "debt" or "workshop")
                    return;
                var sessions = await _paymentService.GetRelinkDestinationsAsync(_payment);
                // The first entry has a null Session and is selected by default, so saving without
                // a choice keeps the current link.
                var destinations = new System.Collections.Generic.List<Destination>
                {
                    new(null, "پیوند کنونی حفظ شود")
                };
                // Each label is the session's short date plus its session number written in
                // Persian digits.
                destinations.AddRange(sessions.Select(session => new Destination(session,
                    Helpers.PersianCalendarHelper.FormatShortDate(session.SessionDate)
                    + " · جلسه " + Helpers.PersianCalendarHelper.ToPersianDigits(session.SessionNumber.ToString()))));
                RelinkSession.ItemsSource = destinations;
                RelinkSession.SelectedIndex = 0;
                RelinkSection.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // A failure only shows the error banner and leaves the section hidden, so the
                // payment can still be edited and saved.
                ShowError(UserFacingError.Safe(ex, "فهرست جلسات برای انتقال دریافت در دسترس نیست."));
            }
        }

        private void PopulateFields()
        {
            // Amount and Discount
            AmountUpDown.Value = (double)_payment.Amount;
            // A null discount is shown as 0, and a save then stores it as 0.
            DiscountUpDown.Value = (double)(_payment.DiscountAmount ?? 0);
            DiscountBearerChoice.Gross = _payment.Amount;
            DiscountBearerChoice.Percent = _payment.ClinicSharePercent;
            DiscountBearerChoice.Value = _payment.DiscountBearer;
            // A payment linked to an appointment or session has its discount
            // bearer edited from the appointment details, so it is locked here.
            DiscountBearerChoice.IsEnabled = !_payment.AppointmentId.HasValue && !_payment.SessionId.HasValue;
            if (!DiscountBearerChoice.IsEnabled)
                DiscountBearerChoice.ToolTip = "محل کسر تخفیف جلسه را از جزئیات نوبت اصلاح کنید.";
            if (!_payment.TherapistId.HasValue && !_payment.AppointmentId.HasValue
                && !_payment.SessionId.HasValue)
            {
                // Payments without a therapist can only charge the discount to the clinic.
                DiscountBearerChoice.AllowTherapist = false;
                // This overrides the ClinicSharePercent set above, so it must come after that
                // assignment.
                DiscountBearerChoice.Percent = 100;
            }
            // Keeps Gross following the edited amount; it is subscribed after the starting values
            // so it only reacts to later edits.
            AmountUpDown.AmountChanged += (_, _) => DiscountBearerChoice.Gross = AmountUpDown.Amount;

            // Date
            PaymentDatePicker.SelectedDate = _payment.PaymentDate;

            // Method selection
            switch (_payment.PaymentMethod)
            {
                case "cash": MethodCash.IsChecked = true; break;
                case "card": MethodCard.IsChecked = true; break;
                case "pos": MethodPos.IsChecked = true; break;
                // Both spellings select the same radio button; GetSelectedPaymentMethod writes
                // back the original spelling.
                case "cheque":
                case "check": MethodCheque.IsChecked = true; break;
                case "mixed": MethodMixed.IsChecked = true; break;
                case "transfer": MethodTransfer.IsChecked = true; break;
                case "online": MethodOnline.IsChecked = true; break;
                case "insurance": MethodInsurance.IsChecked = true; break;
                // A null or unknown method is shown as cash, and saving will then store "cash".
                default: MethodCash.IsChecked = true; break;
            }

            ReferenceTextBox.Text = _payment.ReferenceNumber ?? string.Empty;
            NotesTextBox.Text = _payment.Notes ?? string.Empty;
        }

        /// <summary>
        /// The first checked button in this fixed order wins; if none is checked, the result is
        /// "cash".
        /// </summary>
        private string GetSelectedPaymentMethod()
        {
            if (MethodCash.IsChecked == true) return "cash";
            if (MethodCard.IsChecked == true) return "card";
            if (MethodPos.IsChecked == true) return "pos";
            // A payment stored as "check" keeps "check"; any other payment with the cheque button
            // checked becomes "cheque".
            if (MethodCheque.IsChecked == true) return _payment.PaymentMethod == "check" ? "check" : "cheque";
            if (MethodTransfer.IsChecked == true) return "transfer";
            if (MethodOnline.IsChecked == true) return "online";
            if (MethodInsurance.IsChecked == true) return "insurance";
            if (MethodMixed.IsChecked == true) return "mixed";
            return "cash";
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the disabled Save button as a guard, so a payment whose stored copy changed
            // is never saved.
            if (_mirrorChanged)
                return;
            HideError();

            decimal amount = (decimal)AmountUpDown.Value;
            decimal discount = (decimal)DiscountUpDown.Value;
            // Checked before the amount rules, so the bearer control's message takes priority.
            if (DiscountBearerChoice.Error(discount) is { } bearerError)
            {
                ShowError(bearerError);
                return;
            }

            // The amount must be positive, the discount must lie between 0 and the amount
            // inclusive, and a date is required. For example, 500000 with a discount of 500000
            // passes, giving a payable amount of 0.
            if (amount <= 0 || discount < 0 || discount > amount || !PaymentDatePicker.SelectedDate.HasValue)
            {
                ShowError("لطفاً مبلغ معتبر وارد کنید.");
                return;
            }

            // A payable amount below 1,000 toman is confirmed before saving.
            var payable = amount - discount;
            // Answering no returns before anything is written to the payment.
            if (TomanText.IsSmallPaymentAmount(payable) &&
                !Views.Shared.MessageDialog.ShowConfirm(
                    TomanText.SmallPaymentConfirmationMessage(payable),
                    "تایید مبلغ کمتر از ۱٬۰۰۰ تومان",
                    "بله", "خیر", owner: this))
                return;

            try
            {
                // The overlay also disables Save, which stops a second submission while this save
                // is in progress.
                ShowLoading(true);

                // These fields are changed before the service call, so if it fails the clone
                // already holds the new values. A retry rewrites them all from the controls
                // anyway.
                _payment.Amount = amount;
                _payment.DiscountAmount = discount;
                _payment.DiscountBearer = DiscountBearerChoice.Value;
                _payment.PaymentDate = PaymentDatePicker.SelectedDate.Value;
                _payment.PaymentMethod = GetSelectedPaymentMethod();
                // Blank or whitespace-only text is stored as null; anything else is trimmed.
                _payment.ReferenceNumber = string.IsNullOrWhiteSpace(ReferenceTextBox.Text) ? null : ReferenceTextBox.Text.Trim();
                _payment.Notes = string.IsNullOrWhiteSpace(NotesTextBox.Text) ? null : NotesTextBox.Text.Trim();
                _payment.UpdatedAt = Core.Time.ClinicClock.Now;

                // A move happens only when a destination with a non-null Session is chosen; the
                // keep entry, or no list at all, falls through to UpdateAsync.
                UpdatedPayment = RelinkSession.SelectedItem is Destination { Session: { } destination }
                    ? await _paymentService.RelinkAsync(_payment, destination)
                    : await _paymentService.UpdateAsync(_payment);
                // A returned RelinkOperationId means the move is still waiting for the server, and
                // the user is told so with an info toast.
                if (UpdatedPayment.RelinkOperationId.HasValue)
                    Services.ToastService.Info(
                        "انتقال دریافت در انتظار تأیید سرور است.", this);

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open with the exception message shown, so the user can correct
                // the input or retry.
                ShowError("خطا در ذخیره تغییرات: " + ex.Message);
            }
            finally
            {
                // Runs after both success and failure; Save comes back enabled only if the mirror
                // flag is still clear.
                ShowLoading(false);
            }
        }

        /// <summary>
        /// Cancel and the close button behave the same: DialogResult is false and UpdatedPayment
        /// stays unset.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// readLocal looks up the locally stored payment by its confirmed server id. The check is
        /// skipped if the dialog is already flagged, hidden, or the payment has no confirmed id.
        /// Visibility is checked again after the await because the dialog may have closed in the
        /// meantime. The dialog is flagged when the local copy is missing, deleted or at another
        /// Version; for example, version 3 here against 4 locally locks saving.
        /// </summary>
        internal async System.Threading.Tasks.Task CheckMirrorAsync(System.Func<int, System.Threading.Tasks.Task<Payment?>> readLocal)
        {
            if (_mirrorChanged || !IsVisible
                || Shared.AssistantPageHint.ConfirmedServerId(_payment) is not { } id)
                return;
            var local = await readLocal(id);
            if (!IsVisible || (local != null && !local.IsDeleted && local.Version == _payment.Version))
                return;
            _mirrorChanged = true;
            SaveButton.IsEnabled = false;
            MirrorWarning.Visibility = Visibility.Visible;
        }

        private void ShowLoading(bool show)
        {
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Save is enabled only when no save is running and the mirror flag is clear.
            SaveButton.IsEnabled = !show && !_mirrorChanged;
        }
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }
        private void HideError() => ErrorBorder.Visibility = Visibility.Collapsed;

        /// <summary>
        /// A null Session marks the entry that keeps the payment's current link.
        /// </summary>
        private sealed record Destination(Session? Session, string Label);
    }
}
