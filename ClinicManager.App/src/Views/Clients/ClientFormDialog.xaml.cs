/*
 * Creates or edits a client record in a modal window, and manages that client's intake-form link.
 * The constructor fills the fields from an existing client, if one is passed, and fixes edit mode.
 * The Loaded event then draws the intake card from the intake service. Saving validates the phone
 * and email, warns when a new client shares a phone with existing records, copies the fields onto
 * the existing or a new Client, calls UpdateAsync or CreateAsync, and closes with DialogResult
 * true. The send, resend and revoke buttons act on the latest intake form that the last render
 * stored in _latestIntakeForm.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Clients
{
    /// <summary>
    /// Dialog for creating or editing client information
    /// </summary>
    public partial class ClientFormDialog : Window
    {
        private readonly IClientService _clientService;
        /// <summary>
        /// Null means the dialog creates a new client. When set, Save writes onto this same
        /// instance rather than onto a new object.
        /// </summary>
        private readonly Client? _existingClient;
        /// <summary>
        /// Fixed at construction. It picks update versus create in Save_Click, and when true the
        /// duplicate-phone prompts are skipped.
        /// </summary>
        private readonly bool _isEditMode;
        /// <summary>
        /// Panel state that the toggle button flips. It changes only through ToggleOptionalFields,
        /// so the flag and the visible panel stay in step.
        /// </summary>
        private bool _optionalFieldsExpanded;
        /// <summary>
        /// Newest intake form from the last successful render, or null. Resend and revoke use its
        /// Id, so they do nothing until a render has found a form.
        /// </summary>
        private IntakeFormRecord? _latestIntakeForm;

        /// <summary>
        /// Gets the saved client after successful save operation
        /// </summary>
        public Client? SavedClient { get; private set; }

        /// <summary>
        /// Creates a new client form dialog
        /// </summary>
        /// <param name="clientService">Service for client operations</param>
        /// <param name="existingClient">Existing client to edit, null for new client</param>
        public ClientFormDialog(IClientService clientService, Client? existingClient = null)
        {
            // Must run first, because LoadClientData and ValidateForm read and write the named
            // controls it creates.
            InitializeComponent();
            _clientService = clientService;
            _existingClient = existingClient;
            _isEditMode = existingClient != null;

            // Fields are filled before ValidateForm runs, so an existing client with a stored
            // phone opens with Save already enabled.
            if (_isEditMode)
            {
                HeaderTitle.Text = "ویرایش مراجع";
                HeaderIcon.Text = "✏️";
                LoadClientData();
            }

            // Render intake-form status once the window is loaded.
            Loaded += async (_, _) => await RenderIntakeFormAsync();

            // Sets Save's starting enabled state from the phone box. With an empty phone box, Save
            // begins disabled.
            ValidateForm();
        }

        private void LoadClientData()
        {
            // Guard only; the constructor calls this just when a client was passed.
            if (_existingClient == null) return;

            FirstNameTextBox.Text = _existingClient.FirstName;
            LastNameTextBox.Text = _existingClient.LastName;
            PhoneTextBox.Text = _existingClient.Phone;
            NationalIdTextBox.Text = _existingClient.NationalId;
            FileNumberTextBox.Text = _existingClient.FileNumber;
            EmailTextBox.Text = _existingClient.Email;
            AddressTextBox.Text = _existingClient.Address;
            EmergencyContactTextBox.Text = _existingClient.EmergencyContact;
            EmergencyPhoneTextBox.Text = _existingClient.EmergencyPhone;
            NotesTextBox.Text = _existingClient.Notes;

            // Set gender combo
            if (!string.IsNullOrEmpty(_existingClient.Gender))
            {
                // Selects the item whose Tag string equals the stored gender. With no match, the
                // combo keeps its default selection.
                foreach (ComboBoxItem item in GenderComboBox.Items)
                {
                    if (item.Tag?.ToString() == _existingClient.Gender)
                    {
                        GenderComboBox.SelectedItem = item;
                        break;
                    }
                }
            }

            // Set birth date
            if (_existingClient.BirthDate.HasValue)
            {
                BirthDatePicker.SelectedDate = _existingClient.BirthDate.Value;
            }

            // Set referral source
            if (!string.IsNullOrEmpty(_existingClient.ReferralSource))
            {
                // Same Tag match as gender, applied to the stored referral source.
                foreach (ComboBoxItem item in ReferralSourceComboBox.Items)
                {
                    if (item.Tag?.ToString() == _existingClient.ReferralSource)
                    {
                        ReferralSourceComboBox.SelectedItem = item;
                        break;
                    }
                }
            }

            // Expand optional fields if any have data
            if (!string.IsNullOrWhiteSpace(_existingClient.Email) ||
                !string.IsNullOrWhiteSpace(_existingClient.Address) ||
                !string.IsNullOrWhiteSpace(_existingClient.EmergencyContact) ||
                !string.IsNullOrWhiteSpace(_existingClient.Notes) ||
                !string.IsNullOrWhiteSpace(_existingClient.ReferralSource))
            {
                // Only these five fields count, so a client whose only optional value is
                // EmergencyPhone opens with the panel collapsed.
                ToggleOptionalFields(true);
            }
        }

        private void ToggleOptionalFields_Click(object sender, RoutedEventArgs e)
        {
            ToggleOptionalFields(!_optionalFieldsExpanded);
        }

        /// <summary>
        /// Keeps the flag, panel visibility, arrow glyph and label text consistent. Use this rather
        /// than setting the panel's visibility directly.
        /// </summary>
        private void ToggleOptionalFields(bool expanded)
        {
            _optionalFieldsExpanded = expanded;
            OptionalFieldsPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            ExpanderIcon.Text = expanded ? "▲" : "▼";
            ExpanderText.Text = expanded ? "بستن گزینه‌های بیشتر" : "گزینه‌های بیشتر";
        }

        /// <summary>
        /// Any text edit clears a stale error banner and recomputes whether Save may be pressed.
        /// </summary>
        private void OnFieldChanged(object sender, TextChangedEventArgs e)
        {
            HideError();
            ValidateForm();
        }

        private void ValidateForm()
        {
            // Only a non-blank phone gates the button. Format rules are checked later in
            // Save_Click, so Save can be enabled for a malformed number.
            bool isValid = !string.IsNullOrWhiteSpace(PhoneTextBox.Text);
            SaveButton.IsEnabled = isValid;
        }

        private bool IsValidEmail(string email)
        {
            // Blank is accepted because email is optional.
            if (string.IsNullOrWhiteSpace(email))
                return true;

            // Basic email validation
            return System.Text.RegularExpressions.Regex.IsMatch(
                email.Trim(),
                @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// Checks run in order, and the first failure shows its message and returns before anything
        /// is written. As an async void handler, it cannot pass exceptions to a caller, so the save
        /// step catches them below.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();

            // Validate phone (required) — structural rules, message in Persian
            if (string.IsNullOrWhiteSpace(PhoneTextBox.Text))
            {
                ShowError("شماره موبایل را وارد کنید");
                return;
            }
            // Its own error text is not shown. Any failure result is replaced by the fixed message
            // below.
            var phoneCheck = ClinicManager.Core.Validation.CommonValidators.ValidateIranPhone(PhoneTextBox.Text, "Phone");
            if (!phoneCheck.IsSuccess)
            {
                ShowError("شماره موبایل نامعتبر است. مثال: ۰۹۱۲۳۴۵۶۷۸۹");
                return;
            }

            // Validate email (optional but must be valid if provided)
            if (!IsValidEmail(EmailTextBox.Text))
            {
                ShowError("ایمیل نامعتبر است");
                return;
            }

            // Duplicate prevention: new clients only.
            if (!_isEditMode)
            {
                // Looks up every client with the trimmed phone. A name-key match is treated as
                // probably the same person; otherwise all sharers are listed. Cancelling either
                // prompt returns before any save.
                try
                {
                    string phone = PhoneTextBox.Text.Trim();
                    var sharingPhone = await _clientService.GetAllByPhoneAsync(phone);
                    if (sharingPhone.Count > 0)
                    {
                        // Same full name + same phone = almost certainly the same
                        // person: warn and point to the existing record.
                        string newKey = ClinicManager.Core.Helpers.PersonIdentity.NameKey(FirstNameTextBox.Text, LastNameTextBox.Text);
                        // Equality of NameKey values decides what counts as the same name. Only
                        // the first matching client is named in the prompt.
                        var likelySame = sharingPhone.FirstOrDefault(c =>
                            ClinicManager.Core.Helpers.PersonIdentity.NameKey(c.FirstName, c.LastName) == newKey);
                        if (likelySame != null)
                        {
                            string samePrompt = $"پرونده {KeyName(likelySame)} با همین نام و همین شماره از قبل وجود دارد و احتمالاً همان شخص است.\n\n" +
                                                "بهتر است همان پرونده را باز کنید. اگر مطمئنید شخص دیگری است، پرونده جدا ساخته می‌شود.";
                            // Show returns true only for the confirm button. False aborts the save
                            // and leaves the dialog open for edits.
                            if (!ClinicManager.App.Views.Shared.ConfirmDialog.Show(samePrompt, "احتمالاً پرونده تکراری", "باز هم پرونده جدا بساز", "انصراف", ClinicManager.App.Views.Shared.ConfirmType.Warning, this))
                                return;
                        }
                        else
                        {
                            // Different name + shared phone = the family-phone
                            // pattern: allow, but make it explicit.
                            string sharedPrompt = "روی این شماره این پرونده‌ها ثبت شده است:\n" +
                                string.Join("\n", sharingPhone.Select(c => "• " + KeyName(c))) +
                                "\n\nاگر این شخص عضو دیگری از همان خانواده است، پرونده جدا ساخته می‌شود و جلسه، آزمون و پرداخت هر نفر در پرونده خودش می‌ماند.";
                            if (!ClinicManager.App.Views.Shared.ConfirmDialog.Show(sharedPrompt, "شماره مشترک خانواده", "ساخت پرونده جدا", "انصراف", ClinicManager.App.Views.Shared.ConfirmType.Warning, this))
                                return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Duplicate check is best-effort — never block saving on a failure here.
                }
            }

            // The overlay appears only after the prompts are done. The finally block hides it on
            // every exit from the try, including after a failed save.
            SetLoading(true);

            try
            {
                // In edit mode the caller's own object is changed in place, so it holds the new
                // values even if UpdateAsync then throws.
                var client = _existingClient ?? new Client();

                client.FirstName = FirstNameTextBox.Text.Trim();
                client.LastName = LastNameTextBox.Text.Trim();
                client.Phone = PhoneTextBox.Text.Trim();
                // Blank optional text is stored as null, not as an empty string. The same rule
                // applies to the text fields below.
                client.NationalId = string.IsNullOrWhiteSpace(NationalIdTextBox.Text) ? null : NationalIdTextBox.Text.Trim();

                // File number: a typed number is assigned; clearing the box never
                // clears an already-assigned number.
                string? typedFileNumber = FileNumberTextBox.Text?.Trim();
                // An existing file number is overwritten only by non-blank text. For a new client
                // with an empty box, FileNumber stays at whatever Client's constructor gives it.
                if (!string.IsNullOrEmpty(typedFileNumber))
                {
                    client.FileNumber = typedFileNumber;
                }

                client.Email = string.IsNullOrWhiteSpace(EmailTextBox.Text) ? null : EmailTextBox.Text.Trim();
                client.Address = string.IsNullOrWhiteSpace(AddressTextBox.Text) ? null : AddressTextBox.Text.Trim();
                client.EmergencyContact = string.IsNullOrWhiteSpace(EmergencyContactTextBox.Text) ? null : EmergencyContactTextBox.Text.Trim();
                client.EmergencyPhone = string.IsNullOrWhiteSpace(EmergencyPhoneTextBox.Text) ? null : EmergencyPhoneTextBox.Text.Trim();
                client.Notes = string.IsNullOrWhiteSpace(NotesTextBox.Text) ? null : NotesTextBox.Text.Trim();

                // Map gender from combo box
                if (GenderComboBox.SelectedItem is ComboBoxItem genderItem && genderItem.Tag != null)
                {
                    client.Gender = genderItem.Tag.ToString();
                }

                // Map referral source from combo box
                if (ReferralSourceComboBox.SelectedItem is ComboBoxItem referralItem && referralItem.Tag != null)
                {
                    // Same keep-if-unselected rule as gender.
                    client.ReferralSource = referralItem.Tag.ToString();
                }

                // Birth date — the date picker already returns a Gregorian date.
                client.BirthDate = BirthDatePicker.SelectedDate;

                // Edit mode refreshes only UpdatedAt. CreatedAt and IsActive of the existing
                // record are left as loaded.
                if (_isEditMode)
                {
                    client.UpdatedAt = ClinicClock.Now;
                    SavedClient = await _clientService.UpdateAsync(client);
                }
                else
                {
                    // New records start active with equal created and updated times. SavedClient
                    // takes the object CreateAsync returns, and the follow-up intake send uses it.
                    client.IsActive = true;
                    client.CreatedAt = ClinicClock.Now;
                    client.UpdatedAt = ClinicClock.Now;
                    SavedClient = await _clientService.CreateAsync(client);

                    // Send-link flow: if the «ارسال لینک پس از ثبت» checkbox is on,
                    // issue the link now. Best-effort — the client is already saved.
                    await SendIntakeAfterSaveIfRequestedAsync();
                }

                // The caller should read SavedClient only after a true result; this line is
                // reached only when the service call did not throw.
                DialogResult = true;
                Close();
            }
            catch (ArgumentException ex)
            {
                // ArgumentException messages are shown to the user verbatim. Any other exception
                // gets the generic retry message.
                ShowError(ex.Message);
            }
            catch (Exception)
            {
                ShowError("ذخیره انجام نشد. لطفاً دوباره تلاش کنید.");
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Converts digits to ASCII, splits on slashes and maps year, month and day through the
        /// Persian calendar helper. For example, "1402/05/10" gives year 1402, month 5 and day 10.
        /// A wrong part count, unparsable numbers or any helper exception all give null.
        /// </summary>
        private DateTime? ParsePersianDate(string dateStr)
        {
            try
            {
                dateStr = PersianCalendarHelper.ToEnglishDigits(dateStr);
                var parts = dateStr.Split('/');
                if (parts.Length != 3) return null;

                int year = int.Parse(parts[0]);
                int month = int.Parse(parts[1]);
                int day = int.Parse(parts[2]);

                return PersianCalendarHelper.ToGregorianDate(year, month, day);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the text first, then shows the banner, so the new message appears together with it.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            // Only hides the banner. The old text stays until the next ShowError overwrites it.
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        private void SetLoading(bool isLoading)
        {
            LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Label used in the duplicate prompts: the client's list label in guillemets plus the file
        /// number in Persian digits, or a dash when FileNumber is null. Being static, it needs no
        /// dialog instance.
        /// </summary>
        internal static string KeyName(Client c)
            => $"«{c.ListLabel}» (پرونده {PersianCalendarHelper.ToPersianDigits(c.FileNumber ?? "-")})";

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel and the close button behave alike: a false result with no save.
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ─────────────────────────────────────────────────────────────
        // Intake form (public check-in link)
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Loads the latest intake-form status for this client and fills the card.
        /// </summary>
        private async System.Threading.Tasks.Task RenderIntakeFormAsync()
        {
            // Resolved from the app on each render. Without the service, the card is hidden and
            // none of its parts are touched.
            var service = (App.Current as App)?.GetService<IIntakeFormService>();
            if (service == null)
            {
                IntakeFormCard.Visibility = Visibility.Collapsed;
                return;
            }

            // Any missing link in the chain gives an empty role. mayManage is whatever
            // CanEditClient returns for it.
            string role = (App.Current as App)?.GetService<IAuthService>()?.GetCurrentUser()?.Role ?? string.Empty;
            bool mayManage = RoleAccess.CanEditClient(role);

            // New client: the link needs the client id, so this only explains
            // what will happen after save.
            if (_existingClient == null)
            {
                // The card is shown only to users who may edit clients. The checkbox shown here is
                // the one SendIntakeAfterSaveIfRequestedAsync reads after CreateAsync.
                IntakeFormCard.Visibility = mayManage ? Visibility.Visible : Visibility.Collapsed;
                SendIntakeAfterSaveCheckBox.Visibility = Visibility.Visible;
                SendIntakeButton.Visibility = Visibility.Collapsed;
                IntakeActionsPanel.Visibility = Visibility.Collapsed;
                IntakeLinkText.Visibility = Visibility.Collapsed;
                IntakeStatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                IntakeStatusText.Text = "لینک پس از ذخیره ساخته و پیامک می شود (مراجع تازه هنوز شناسه ندارد).";
                return;
            }

            // Resets the checkbox, link, actions and send button to a neutral loading state, so a
            // re-render after an action starts from a known layout.
            SendIntakeAfterSaveCheckBox.Visibility = Visibility.Collapsed;
            IntakeFormCard.Visibility = Visibility.Visible;
            IntakeLinkText.Visibility = Visibility.Collapsed;
            IntakeActionsPanel.Visibility = Visibility.Collapsed;
            SendIntakeButton.Visibility = Visibility.Collapsed;
            IntakeStatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
            IntakeStatusText.Text = "در حال خواندن…";

            // Checked fetch: connection/SQL errors are NOT "never sent" —
            // showing the send button on a read failure would let the employee
            // issue a duplicate token.
            IntakeFetchResult fetched = await service.GetForClientAsync(_existingClient);
            if (!fetched.IsOk)
            {
                // A permission refusal hides the card entirely, rather than showing an error.
                if (fetched.Status == IntakeOperationStatus.NotPermitted)
                {
                    IntakeFormCard.Visibility = Visibility.Collapsed;
                    return;
                }
                // Other read failures show the error and leave every action hidden, so nothing can
                // be sent from an unknown state.
                IntakeStatusText.Text = fetched.ErrorMessage ?? "خواندن وضعیت فرم پذیرش ممکن نشد.";
                IntakeStatusText.Foreground = Helpers.ThemeBrush.Get("ErrorTextBrush", 0xE7000Bu);
                return;
            }

            // The first element is taken as the latest, so this depends on the order
            // GetForClientAsync returns.
            _latestIntakeForm = fetched.Forms.Count > 0 ? fetched.Forms[0] : null;

            if (_latestIntakeForm == null)
            {
                IntakeStatusText.Text = "هنوز لینکی برای این مراجع فرستاده نشده.";
                // The only path that offers a first send: the read succeeded and returned no
                // forms.
                SendIntakeButton.Visibility = mayManage ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            // For example, an open form with both dates gives three parts, status, link-creation
            // date and deadline, joined with spaced bullets. A completed form drops the deadline.
            var summaryParts = new System.Collections.Generic.List<string> { _latestIntakeForm.StatusDisplay };
            if (_latestIntakeForm.SentAt.HasValue)
                summaryParts.Add($"ساخت لینک: {PersianCalendarHelper.FormatShortDate(_latestIntakeForm.SentAt.Value)}");
            if (_latestIntakeForm.ExpiresAt.HasValue && !_latestIntakeForm.IsCompleted)
                summaryParts.Add($"مهلت: {PersianCalendarHelper.FormatShortDate(_latestIntakeForm.ExpiresAt.Value)}");
            IntakeStatusText.Text = string.Join("  •  ", summaryParts);

            // Only offer resend / revoke while the form is still open.
            IntakeActionsPanel.Visibility = mayManage && !_latestIntakeForm.IsCompleted
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The normal brush is used only when the call succeeded and an SMS went out; every other
        /// case uses the error brush. The raw URL is shown only when one was returned and no SMS
        /// was sent.
        /// </summary>
        private void ShowIntakeOutcome(IntakeOperationResult result)
        {
            IntakeStatusText.Text = result.Message;
            IntakeStatusText.Foreground = result.IsSuccess && result.SmsSent
                ? (System.Windows.Media.Brush)FindResource("TextSecondaryBrush")
                : Helpers.ThemeBrush.Get("ErrorTextBrush", 0xE7000Bu);

            if (!string.IsNullOrWhiteSpace(result.PublicUrl) && !result.SmsSent)
            {
                IntakeLinkText.Text = result.PublicUrl;
                IntakeLinkText.Visibility = Visibility.Visible;
            }
            else
            {
                IntakeLinkText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>Reloads the intake-form card, then re-applies the action message
        /// the caller just produced so the reload does not overwrite it.</summary>
        private async System.Threading.Tasks.Task RefreshIntakeAfterActionAsync()
        {
            // Captures what ShowIntakeOutcome just set, because the render below resets the status
            // text, brush and link visibility.
            string message = IntakeStatusText.Text;
            System.Windows.Media.Brush? brush = IntakeStatusText.Foreground;
            Visibility linkVisible = IntakeLinkText.Visibility;

            // Rebuilds the buttons and _latestIntakeForm for the new server state. If it hides the
            // whole card, restoring the text below does not show it again.
            await RenderIntakeFormAsync();

            IntakeStatusText.Text = message;
            IntakeStatusText.Foreground = brush;
            IntakeLinkText.Visibility = linkVisible;
        }

        /// <summary>Send-link flow: after a successful insert with the checkbox on,
        /// issue the link against the just-saved client. Best-effort; the outcome
        /// is reported via toast so the dialog can close.</summary>
        private async System.Threading.Tasks.Task SendIntakeAfterSaveIfRequestedAsync()
        {
            // IsChecked is a nullable bool, so != true treats null and false alike. It also skips
            // when CreateAsync produced no client.
            if (SendIntakeAfterSaveCheckBox?.IsChecked != true || SavedClient == null)
                return;

            // Outcomes go to toasts rather than the card, because Save_Click closes the dialog
            // right after this returns.
            var service = (App.Current as App)?.GetService<IIntakeFormService>();
            if (service == null)
            {
                ClinicManager.App.Services.ToastService.Warning("مراجع ذخیره شد، ولی سرویس فرم پذیرش در دسترس نبود و لینکی فرستاده نشد.");
                return;
            }

            try
            {
                // Three outcomes: SMS sent; not sent but a URL exists, which the toast shows; or
                // neither, where the service message is shown.
                var result = await service.SendAsync(SavedClient);
                if (result.IsSuccess && result.SmsSent)
                    ClinicManager.App.Services.ToastService.Success("لینک فرم پذیرش پیامک شد.");
                else if (!string.IsNullOrWhiteSpace(result.PublicUrl))
                    ClinicManager.App.Services.ToastService.Warning($"مراجع ذخیره شد. پیامک نرفت؛ لینک: {result.PublicUrl}");
                else
                    ClinicManager.App.Services.ToastService.Warning($"مراجع ذخیره شد، ولی لینک فرم پذیرش فرستاده نشد: {result.Message}");
            }
            catch (Exception)
            {
                // A thrown error is reported only as a warning. The client is already saved and
                // the dialog still closes.
                ClinicManager.App.Services.ToastService.Warning("مراجع ذخیره شد، ولی ارسال لینک فرم پذیرش ممکن نشد.");
            }
        }

        private async void SendIntakeButton_Click(object sender, RoutedEventArgs e)
        {
            var service = (App.Current as App)?.GetService<IIntakeFormService>();
            // Needs an existing client. For new clients the send button is hidden and the
            // post-save checkbox is used instead.
            if (service == null || _existingClient == null) return;

            // Disabled for the duration to stop double sends. The finally block re-enables it even
            // if the call or the refresh throws.
            SendIntakeButton.IsEnabled = false;
            try
            {
                var result = await service.SendAsync(_existingClient);
                ShowIntakeOutcome(result);
                await RefreshIntakeAfterActionAsync();
            }
            finally
            {
                SendIntakeButton.IsEnabled = true;
            }
        }

        private async void ResendIntakeButton_Click(object sender, RoutedEventArgs e)
        {
            var service = (App.Current as App)?.GetService<IIntakeFormService>();
            // Resend and revoke target the Id of the latest form found by the last render.
            if (service == null || _latestIntakeForm == null) return;

            ResendIntakeButton.IsEnabled = false;
            try
            {
                var result = await service.ResendAsync(_latestIntakeForm.Id);
                ShowIntakeOutcome(result);
                await RefreshIntakeAfterActionAsync();
            }
            finally
            {
                ResendIntakeButton.IsEnabled = true;
            }
        }

        private async void RevokeIntakeButton_Click(object sender, RoutedEventArgs e)
        {
            var service = (App.Current as App)?.GetService<IIntakeFormService>();
            if (service == null || _latestIntakeForm == null) return;

            // Only an explicit Yes continues. Any other result leaves the link untouched.
            var confirm = ClinicManager.App.Views.Shared.MessageDialog.ShowConfirmResult(
                "لینک فعلی بلافاصله از کار می‌افتد. اگر لازم شد می‌توانید دوباره لینک تازه بفرستید.\n\nادامه می‌دهید؟",
                "باطل‌کردن لینک فرم پذیرش");
            if (confirm != MessageBoxResult.Yes) return;

            RevokeIntakeButton.IsEnabled = false;
            try
            {
                // The same disable, call, report and refresh pattern as send, applied to revoking
                // the stored form.
                var result = await service.RevokeAsync(_latestIntakeForm.Id);
                ShowIntakeOutcome(result);
                await RefreshIntakeAfterActionAsync();
            }
            finally
            {
                RevokeIntakeButton.IsEnabled = true;
            }
        }
    }
}
