/*
 * Runs a WPF dialog that records one session payment for a client. On load it fetches every client
 * and the recent payment history. Choosing a client, either from search or through the constructor
 * argument, loads that client's debt and the appointments or completed sessions that still have
 * money owed. Picking a debt row fills in the amount and shows the payment section. Confirming
 * validates the form, builds a Payment, may charge it through the card reader first, then saves it
 * and closes with DialogResult true. The _posManualOnly flag persists across confirm attempts for
 * the life of this window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.App.Helpers;

namespace ClinicManager.App.Views.Payments
{
    /// <summary>
    /// دیالوگ پیشرفته ثبت پرداخت
    /// </summary>
    public partial class AdvancedPaymentDialog : Window
    {
        /// <summary>
        /// Resolved from the app's service container in the constructor. Any of these can stay null
        /// if the container or a registration is missing, so most uses check for null first.
        /// </summary>
        private readonly IPaymentService? _paymentService;
        private readonly IClientService? _clientService;
        private readonly IAppointmentService? _appointmentService;
        private readonly ISessionService? _sessionService;
        private readonly IPosService? _posService;

        // پس از یک تراکنش ابهام‌دار (تاییدنشده) با کارتخوان، پرداخت‌های بعدی دستی
        // می‌شوند تا کارت دوباره به‌وسیلهٔ کارتخوان کشیده نشود و مبلغ دوبل تهاتر نگردد
        private bool _posManualOnly;

        /// <summary>
        /// Unfiltered sources held in memory. ClientSearch_TextChanged filters _allClients and
        /// ApplyHistoryFilter filters _allHistory, so typing never triggers a new service call.
        /// </summary>
        private List<Client> _allClients = [];
        private List<PaymentHistoryItem> _allHistory = [];

        /// <summary>
        /// Current selection. UpdateSaveButton enables Confirm only while both fields are set, and
        /// SelectClientAsync clears _selectedAppointment so a row from the previous client cannot
        /// be paid.
        /// </summary>
        private Client? _selectedClient;
        private AppointmentDebtItem? _selectedAppointment;

        /// <summary>پرداختی که با موفقیت ساخته شده است</summary>
        public Payment? CreatedPayment { get; private set; }

        public AdvancedPaymentDialog()
        {
            InitializeComponent();

            // GetService returns null for an unregistered type rather than throwing. If
            // App.Current is not an App, all services stay null and the dialog shows empty lists.
            var services = (App.Current as App)?.Services;
            if (services != null)
            {
                _paymentService = services.GetService<IPaymentService>();
                _clientService = services.GetService<IClientService>();
                _appointmentService = services.GetService<IAppointmentService>();
                _sessionService = services.GetService<ISessionService>();
                _posService = services.GetService<IPosService>();
            }

            // Data loading waits for Loaded so the async calls run after the window and its named
            // controls exist.
            Loaded += Dialog_Loaded;
        }

        /// <summary>سازنده با انتخاب پیش‌فرض مراجع</summary>
        public AdvancedPaymentDialog(Client client) : this()
        {
            // Only stores the client. The real selection, with debt and sessions, happens in
            // Dialog_Loaded after the client list has loaded.
            _selectedClient = client;
        }

        #region Data Loading

        /// <summary>
        /// Steps run in order: clients, then history, then the preselected client. An exception at
        /// any step is swallowed, and the steps after it are skipped.
        /// </summary>
        private async void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_clientService != null)
                {
                    // Every client is loaded, and the search box filters that list.
                    _allClients = await _clientService.GetAllAsync(limit: int.MaxValue);
                }

                await LoadHistoryAsync();

                if (_selectedClient != null)
                {
                    await SelectClientAsync(_selectedClient);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes up to 100 payments from the service, drops soft-deleted ones and sorts newest
        /// first. The empty filter at the end shows the whole list even if the history search box
        /// still holds text.
        /// </summary>
        private async Task LoadHistoryAsync()
        {
            if (_paymentService == null) return;
            try
            {
                var payments = await _paymentService.GetAllAsync(take: 100);
                _allHistory = payments.Where(p => !p.IsDeleted)
                    .OrderByDescending(p => p.PaymentDate)
                    .Select(p => new PaymentHistoryItem(p))
                    .ToList();
                ApplyHistoryFilter("");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A blank query shows everything. Otherwise client names match case-insensitively, while
        /// the amount and date displays use plain Contains. The list and its empty-state panel are
        /// toggled so exactly one is visible.
        /// </summary>
        private void ApplyHistoryFilter(string query)
        {
            var collection = string.IsNullOrWhiteSpace(query)
                ? _allHistory
                : _allHistory.Where(h =>
                    h.ClientName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    h.AmountDisplay.Contains(query) ||
                    h.DateDisplay.Contains(query)).ToList();

            HistoryList.ItemsSource = collection;
            HistoryList.Visibility = collection.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            HistoryEmptyState.Visibility = collection.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The placeholder checks the untrimmed text, so spaces hide it, while ApplyHistoryFilter
        /// treats whitespace as no query.
        /// </summary>
        private void HistorySearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var query = HistorySearchBox.Text;
            HistorySearchPlaceholder.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
            ApplyHistoryFilter(query);
        }

        private void ClientSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trimmed before matching, so leading or trailing spaces do not block a match. Clients
            // with a null phone match by name only.
            var text = ClientSearchBox.Text.Trim();
            ClientSearchPlaceholder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;

            if (string.IsNullOrEmpty(text))
            {
                ClientSearchResults.Visibility = Visibility.Collapsed;
                return;
            }

            // Results are capped at the first 6 matches, in list order.
            var filtered = _allClients.Where(c =>
                c.FullName.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                (c.Phone?.Contains(text) ?? false)).Take(6).ToList();

            if (filtered.Count > 0)
            {
                ClientSearchList.ItemsSource = filtered;
                ClientSearchResults.Visibility = Visibility.Visible;
            }
            else
            {
                ClientSearchResults.Visibility = Visibility.Collapsed;
            }
        }

        private async void ClientSearchList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ClientSearchList.SelectedItem is Client client)
            {
                ClientSearchResults.Visibility = Visibility.Collapsed;
                // Clearing the box re-enters ClientSearch_TextChanged, which collapses the results
                // panel again.
                ClientSearchBox.Text = "";
                ClientSearchPlaceholder.Visibility = Visibility.Visible;
                await SelectClientAsync(client);
            }
        }

        /// <summary>
        /// The order matters: the client card is shown and the sessions and payment sections are
        /// hidden before the unpaid list reloads, so a debt row from the earlier client is never
        /// left selectable.
        /// </summary>
        private async Task SelectClientAsync(Client client)
        {
            _selectedClient = client;
            SelectedClientName.Text = client.FullName;

            var debt = 0m;
            if (_paymentService != null)
            {
                // A failed debt lookup leaves debt at 0, which displays as the no-debt text.
                try { debt = await _paymentService.GetClientDebtAsync(client.Id); } catch { }
            }
            SelectedClientDebt.Text = debt > 0 ? $"{debt:N0} تومان" : "بدهی ندارد";
            SelectedClientCard.Visibility = Visibility.Visible;
            SessionsSection.Visibility = Visibility.Collapsed;
            PaymentSection.Visibility = Visibility.Collapsed;
            _selectedAppointment = null;
            UpdateSaveButton();
            await LoadUnpaidAppointmentsAsync(client.Id);
        }

        private void ClearClient_Click(object sender, RoutedEventArgs e)
        {
            _selectedClient = null;
            _selectedAppointment = null;
            SelectedClientCard.Visibility = Visibility.Collapsed;
            SessionsSection.Visibility = Visibility.Collapsed;
            PaymentSection.Visibility = Visibility.Collapsed;
            ClientSearchBox.Text = "";
            ClientSearchPlaceholder.Visibility = Visibility.Visible;
            HideError();
            UpdateSaveButton();
        }

        /// <summary>
        /// Builds the list of payable rows. An appointment's remainder comes from the server when
        /// its completed session has one, and otherwise from cost minus the settled payments linked
        /// to it.
        /// </summary>
        private async Task LoadUnpaidAppointmentsAsync(int clientId)
        {
            SessionsList.ItemsSource = null;
            SessionsSection.Visibility = Visibility.Collapsed;
            if (_appointmentService == null || _paymentService == null) return;

            try
            {
                var appointments = await _appointmentService.GetByClientAsync(clientId);
                var payments = await _paymentService.GetByClientAsync(clientId);

                // Only received (settled), non-deleted payments count toward what has been paid.
                var completedPayments = payments.Where(p => !p.IsDeleted && PaymentSettlement.IsSettled(p.Status)).ToList();
                // Without a session service, the session list is empty and every appointment uses
                // the cost-minus-paid path.
                var sessions = _sessionService != null ? await _sessionService.GetByClientAsync(clientId) : new List<Session>();

                // Only non-deleted sessions with status "completed" get a server-computed
                // remainder, fetched one call per session.
                var remainingBySession = new Dictionary<int, decimal>();
                foreach (var session in sessions.Where(s => !s.IsDeleted && s.Status == "completed"))
                {
                    remainingBySession[session.Id] = await _paymentService.GetSessionRemainingAsync(session.Id);
                }

                // Appointments without a completed session fall back to cost minus the received
                // payments linked by appointment id or session id. For example, a cost of 800,000
                // with 300,000 paid leaves 500,000.
                decimal RemainingFor(Appointment a)
                {
                    // Takes the first session tied to this appointment. If that session is deleted
                    // or not completed, it has no dictionary entry and the fallback formula is
                    // used.
                    var session = sessions.FirstOrDefault(s => s.AppointmentId == a.Id);
                    if (session != null && remainingBySession.TryGetValue(session.Id, out var rem))
                    {
                        return rem;
                    }
                    var effectiveCost = session.EffectiveCost(a, null);
                    var paid = completedPayments.Where(p => (p.AppointmentId == a.Id) || (session != null && p.SessionId == session.Id)).Sum(PaymentSettlement.SettledAmount);
                    return effectiveCost - paid;
                }

                // Rows combine non-deleted appointments with completed sessions that have no
                // appointment. Only positive remainders are kept, they are sorted by date, and
                // then numbered from 1. For example, remainders of 500,000, 0 and 200,000 produce
                // two rows numbered 1 and 2 in date order.
                var unpaidSessions = appointments
                    .Where(a => !a.IsDeleted)
                    .Select(a =>
                    {
                        var session = sessions.FirstOrDefault(s => s.AppointmentId == a.Id);
                        var remaining = RemainingFor(a);
                        return new { Appointment = a, Session = session, Remaining = remaining };
                    })
                    // A session completed without an appointment is listed too, with its own
                    // remainder as the debtor card has it, under a stand-in appointment with no id.
                    .Concat(sessions.Where(s => s.AppointmentId == null && remainingBySession.ContainsKey(s.Id)).Select(s => new
                    {
                        Appointment = new Appointment { AppointmentDate = s.SessionDate, StartTime = s.StartTime.GetValueOrDefault(), TherapistId = s.TherapistId, Therapist = s.Therapist, CustomFee = s.Fee },
                        Session = s, Remaining = remainingBySession[s.Id]
                    }))
                    .Where(x => x.Remaining > 0)
                    .OrderBy(x => x.Appointment.AppointmentDate)
                    .Select((x, i) => new AppointmentDebtItem(x.Appointment, i + 1, x.Remaining, x.Session))
                    .ToList();

                // The section is shown even when the list is empty, so the no-sessions message is
                // visible to the user.
                SessionsList.ItemsSource = unpaidSessions;
                NoSessionsMessage.Visibility = unpaidSessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                SessionsList.Visibility = unpaidSessions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                SessionsSection.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ShowError("خطا در بارگذاری جلسات: " + ex.Message);
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Selecting a row prefills the amount and shows the payment section. Clearing the
        /// selection hides only the overtime note, and the payment section stays visible.
        /// </summary>
        private void SessionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedAppointment = SessionsList.SelectedItem as AppointmentDebtItem;

            if (_selectedAppointment != null)
            {
                // N0 inserts thousands separators. ValidateInput and BuildPayment strip the commas
                // before parsing, so "800,000" reads as 800000.
                AmountTextBox.Text = _selectedAppointment.FeeAmount > 0 ? _selectedAppointment.FeeAmount.ToString("N0") : "";
                if (_selectedAppointment.OvertimeCharge > 0)
                {
                    var charge = PersianCalendarHelper.ToPersianDigits(_selectedAppointment.OvertimeCharge.ToString("N0"));
                    var minutes = PersianCalendarHelper.ToPersianDigits(_selectedAppointment.OvertimeMinutes);
                    OvertimeNoteText.Text = $"شامل {charge} تومان اضافه‌وقت ({minutes} دقیقه)";
                    OvertimeNoteText.Visibility = Visibility.Visible;
                }
                else
                {
                    OvertimeNoteText.Visibility = Visibility.Collapsed;
                }
                PaymentSection.Visibility = Visibility.Visible;
                HideError();
            }
            else
            {
                OvertimeNoteText.Visibility = Visibility.Collapsed;
            }
            UpdateSaveButton();
        }

        private void PaymentMethod_Changed(object sender, RoutedEventArgs e)
        {
            // Checked events can fire during InitializeComponent before ReferencePanel exists, so
            // the handler exits until the panel is created.
            if (ReferencePanel == null) return;
            // The reference panel is hidden only for cash and shown for both card-reader and
            // transfer payments.
            ReferencePanel.Visibility = MethodCash?.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateSaveButton()
        {
            ConfirmButton.IsEnabled = _selectedClient != null && _selectedAppointment != null;
        }

        /// <summary>
        /// Validates, builds the payment, asks for confirmation on small amounts, may run the card
        /// reader, then saves. Every early return leaves the dialog open.
        /// </summary>
        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput()) return;
            var payment = BuildPayment();

            // Declining returns before the loading overlay appears, so no cleanup is needed.
            if (TomanText.IsSmallPaymentAmount(payment.Amount)
                && !ClinicManager.App.Views.Shared.MessageDialog.ShowConfirm(
                    TomanText.SmallPaymentConfirmationMessage(payment.Amount),
                    "تایید مبلغ کمتر از ۱٬۰۰۰ تومان", "بله", "خیر", this))
            {
                return;
            }

            try
            {
                ShowLoading(true);

                // The device is used only for "pos" payments, while no unconfirmed transaction has
                // occurred, and when PosPaymentRouting allows it. Otherwise a pos payment is saved
                // directly, and ValidateInput does not require a reference for it.
                if (payment.PaymentMethod == "pos" && !_posManualOnly && PosPaymentRouting.UseDevice(_posService))
                {
                    ShowError("لطفاً کارت را روی کارتخوان بکشید و رمز را وارد کنید...");
                    // The description uses the appointment id, or the session id when the
                    // appointment id is null.
                    var posResult = await _posService!.RequestPaymentAsync(payment.Amount, $"پرداخت جلسه #{payment.AppointmentId ?? payment.SessionId}");

                    if (!posResult.Success)
                    {
                        if (posResult.Status == PosTransactionStatus.Unconfirmed)
                        {
                            // Setting this flag makes the next Confirm skip the reader and record
                            // the payment without charging the card again. The finally block still
                            // hides the overlay.
                            _posManualOnly = true;
                            ShowError(PosPaymentRouting.UnconfirmedText(posResult));
                            return;
                        }
                        ShowError("تراکنش کارتخوان ناموفق: " + (posResult.Error ?? "نامشخص"));
                        return;
                    }
                    HideError();
                    // The trace number is preferred over the reference number, and either one
                    // replaces any reference the user typed.
                    payment.ReferenceNumber = posResult.TraceNumber ?? posResult.ReferenceNumber ?? string.Empty;
                    payment.Notes = string.IsNullOrWhiteSpace(payment.Notes)
                        ? "کارت: " + posResult.CardNumber
                        : payment.Notes + " | کارت: " + posResult.CardNumber;
                }

                // With no payment service, nothing is saved and the dialog stays open without a
                // message.
                if (_paymentService != null)
                {
                    CreatedPayment = await _paymentService.CreateAsync(payment);
                    // The history reloads before the window closes with a true result.
                    await LoadHistoryAsync();
                    this.DialogResult = true;
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                ShowError("خطا در ثبت پرداخت: " + ex.Message);
            }
            finally
            {
                // Runs after success, failure and early returns alike. ShowLoading(false)
                // re-enables Confirm without rechecking the selection.
                ShowLoading(false);
            }
        }

        /// <summary>
        /// Checks in order: a client is selected, a debt row is selected, the amount is positive,
        /// and a reference exists for transfer. The first failure shows its message and stops.
        /// </summary>
        private bool ValidateInput()
        {
            if (_selectedClient == null)
            {
                ShowError("لطفاً ابتدا یک مراجع انتخاب کنید.");
                return false;
            }

            if (_selectedAppointment == null)
            {
                ShowError("لطفاً یک جلسه را از لیست انتخاب کنید.");
                return false;
            }

            // Only commas are removed before parsing. For example, "1,500,000" becomes 1500000,
            // while "0", "-5" or "abc" are rejected.
            if (!decimal.TryParse((AmountTextBox.Text ?? "").Replace(",", ""), out var amount) || amount <= 0)
            {
                ShowError("لطفاً مبلغ معتبر وارد کنید.");
                return false;
            }

            // When neither pos nor cash is checked, the method is transfer, and only transfer
            // requires a reference.
            var isPos = MethodPos?.IsChecked == true;
            var isCash = MethodCash?.IsChecked == true; // فقط کارت/شماره واریز نیاز به پیگیری دارند
            if (!isCash && !isPos)
            {
                if (string.IsNullOrWhiteSpace(ReferenceTextBox?.Text))
                {
                    ShowError("برای روش پرداخت غیر نقدی، شماره پیگیری الزامی است.");
                    return false;
                }
            }

            HideError();
            return true;
        }

        /// <summary>
        /// Re-parses the amount that ValidateInput already accepted, so this parse is expected to
        /// succeed. MethodPos maps to "pos", MethodCard to "transfer", and anything else to "cash".
        /// </summary>
        private Payment BuildPayment()
        {
            decimal.TryParse((AmountTextBox.Text ?? "").Replace(",", ""), out var amount);
            var method = "cash";
            if (MethodPos?.IsChecked == true) method = "pos";
            else if (MethodCard?.IsChecked == true) method = "transfer";

            // Each call creates a new LocalId and marks the payment Pending for sync with status
            // "completed". A debt row with a non-positive Id gets no appointment link and relies
            // on SessionId alone.
            var payment = new Payment
            {
                ClientId = _selectedClient!.Id,
                AppointmentId = _selectedAppointment!.Id > 0 ? _selectedAppointment.Id : null,
                SessionId = _selectedAppointment.SessionId,
                TherapistId = _selectedAppointment.TherapistId,
                Amount = amount,
                FinalAmount = amount,
                PaymentType = "session",
                PaymentMethod = method,
                PaymentDate = ClinicClock.Now,
                Status = "completed",
                ReferenceNumber = ReferenceTextBox?.Text.Trim() ?? "",
                Notes = NotesTextBox?.Text.Trim() ?? "",
                LocalId = Guid.NewGuid(),
                SyncStatus = SyncStatus.Pending,
                CreatedAt = ClinicClock.Now,
                UpdatedAt = ClinicClock.Now
            };

            return payment;
        }

        /// <summary>
        /// Cancel and the header close button behave the same way: each closes with a false result
        /// and CreatedPayment left unset.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the drag starts only while it is
            // pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Confirm is disabled while the overlay shows, so a second click cannot start a duplicate
        /// save during the await.
        /// </summary>
        private void ShowLoading(bool show)
        {
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            ConfirmButton.IsEnabled = !show;
        }

        /// <summary>
        /// The same error area also carries status text, such as the card-reader prompt, which
        /// HideError clears once the transaction succeeds.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
