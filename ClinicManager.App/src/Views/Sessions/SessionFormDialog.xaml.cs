/*
 * Edits an existing session in a modal window. The constructor fills the header, and on load the
 * dialog applies role rules, copies the session's fields into the controls and, in correction mode
 * only, fills the therapist, room and service lists. Correction mode is on when the current user
 * has a manager role and the session has no appointment id; it shows date, start, duration,
 * discount and two extra statuses. Saving writes the controls back into the same Session object,
 * recomputing fee and discount in correction mode, then passes it to UpdateAsync and closes with
 * DialogResult true. Validation problems are thrown as InvalidOperationException and shown in the
 * error panel.
 */
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClinicManager.App.Views.Sessions
{
    public partial class SessionFormDialog : Window
    {
        private readonly ISessionService _sessionService;
        private readonly IClientService _clientService;
        private readonly IAuthService _authService;
        /// <summary>
        /// Changed in place by Save_Click and then handed to UpdateAsync; the field itself is never
        /// replaced.
        /// </summary>
        private readonly Session _existingSession;
        private bool _isUpdatingFee;
        private bool _isTherapistRole;
        /// <summary>
        /// Set by ConfigureForRole, which must run first, because LoadSessionData and Save_Click
        /// branch on it.
        /// </summary>
        private bool _standaloneCorrection;

        /// <summary>
        /// The object returned by UpdateAsync; stays null unless a save succeeds.
        /// </summary>
        public Session? SavedSession { get; private set; }

        public SessionFormDialog(
            ISessionService sessionService,
            IClientService clientService,
            Session existingSession)
        {
            InitializeComponent();

            _sessionService = sessionService;
            _clientService = clientService;
            _authService = App.Current.GetService<IAuthService>();
            _existingSession = existingSession ?? throw new ArgumentNullException(nameof(existingSession));

            // The Pressed check matters because DragMove throws if the left button is not down.
            MouseLeftButtonDown += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                    DragMove();
            };

            HeaderTitle.Text = "ویرایش جلسه";
            HeaderIcon.Text = "✏️";
            HeaderSubtitle.Text = $"ثبت گزارش جلسه شماره {PersianCalendarHelper.ToPersianDigits(_existingSession.SessionNumber)}";
            // Role setup and data loading wait for Loaded rather than running in the constructor.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Order matters: the status switch and the gross fee in LoadSessionData read
            // _standaloneCorrection, which ConfigureForRole sets.
            ConfigureForRole();
            LoadSessionData();
            if (!_standaloneCorrection) return;
            try
            {
                EditTherapist.ItemsSource = await App.Current.GetService<ITherapistService>().GetAllAsync();
                EditTherapist.SelectedValue = _existingSession.TherapistId;
                var rooms = await App.Current.GetService<IRoomService>().GetAllAsync();
                rooms.Insert(0, new Room { Name = "بدون اتاق" });
                EditRoom.ItemsSource = rooms;
                // A null RoomId is matched against value 0, the entry inserted at the top, and
                // ApplyStandaloneCorrection turns 0 back into null; the service list below works
                // the same way.
                EditRoom.SelectedValue = _existingSession.RoomId ?? 0;
                var services = await App.Current.GetService<IClinicalServiceService>().GetAllAsync();
                services.Insert(0, new ClinicalService { Name = "ویزیت درمانگر" });
                EditService.ItemsSource = services;
                EditService.SelectedValue = _existingSession.ServiceId ?? 0;
            }
            catch (Exception ex) { ShowError(ClinicManager.App.Infrastructure.UserFacingError.Safe(ex, "فهرست درمانگر، اتاق یا خدمت در دسترس نیست.")); }
        }

        private void ConfigureForRole()
        {
            var currentUser = _authService.GetCurrentUser();
            // With no current user, no role limits apply and correction mode stays off.
            if (currentUser == null) return;
            _isTherapistRole = RoleAccess.IsTherapistRole(currentUser.Role);
            _standaloneCorrection = RoleAccess.IsManagerRole(currentUser.Role) && !_existingSession.AppointmentId.HasValue;
            if (_standaloneCorrection)
            {
                StandaloneEditSection.Visibility = StandaloneDiscount.Visibility = Visibility.Visible;
                StatusCancelled.Visibility = StatusInProgress.Visibility = Visibility.Visible;
                FeeLabel.Text = "تعرفه پیش از تخفیف (تومان)";
            }
            if (_isTherapistRole)
            {
                // Therapists may edit only within two months of the session date: a session on 10
                // January can be edited until 10 March, after that the dialog closes at once.
                if (_existingSession.SessionDate.AddMonths(2) < Core.Time.ClinicClock.Now)
                {
                    ToastService.Warning("مهلت ویرایش این جلسه به پایان رسیده است");
                    DialogResult = false;
                    Close();
                    return;
                }
                // Therapists never see the fee; if no element is named FeeSection, the code climbs
                // FeeTextBox's parents to hide the surrounding Border.
                if (FindName("FeeSection") is Border feeSection)
                    feeSection.Visibility = Visibility.Collapsed;
                else
                {
                    FeeTextBox.Visibility = Visibility.Collapsed;
                    if (FeeTextBox.Parent is StackPanel panel && panel.Parent is Grid grid && grid.Parent is StackPanel stack &&
                        stack.Parent is Border container)
                        container.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void LoadSessionData()
        {
            ClientInfoText.Text = _existingSession.Client?.FullName ?? "نامشخص";
            DateInfoText.Text = PersianCalendarHelper.FormatShortDate(_existingSession.SessionDate);
            DurationInfoText.Text = PersianCalendarHelper.ToPersianDigits(_existingSession.DurationMinutes) + " دقیقه";

            // Cancelled and in-progress only get their own radio button in correction mode;
            // otherwise no button is checked, so saving keeps their status. Any unknown status
            // shows as completed.
            switch (_existingSession.Status)
            {
                case "completed": StatusCompleted.IsChecked = true; break;
                case "scheduled": StatusScheduled.IsChecked = true; break;
                case "no_show": StatusNoShow.IsChecked = true; break;
                case "cancelled" when _standaloneCorrection: StatusCancelled.IsChecked = true; break;
                case "in_progress" when _standaloneCorrection: StatusInProgress.IsChecked = true; break;
                case "cancelled":
                case "in_progress": StatusCompleted.IsChecked = false; break;
                default: StatusCompleted.IsChecked = true; break;
            }

            MainTopicsTextBox.Text = _existingSession.MainTopics ?? "";
            NotesTextBox.Text = _existingSession.Notes ?? "";
            PrivateNotesTextBox.Text = _existingSession.PrivateNotes ?? "";
            HomeworkTextBox.Text = _existingSession.Homework ?? "";
            NextGoalsTextBox.Text = _existingSession.NextSessionGoals ?? "";

            if (!string.IsNullOrEmpty(_existingSession.MoodRating))
            {
                foreach (ComboBoxItem item in MoodComboBox.Items)
                {
                    if (item.Tag?.ToString() == _existingSession.MoodRating)
                    {
                        MoodComboBox.SelectedItem = item;
                        break;
                    }
                }
            }

            // Sessions from a per-session package keep their fee locked.
            if (_existingSession.SessionPackage?.IsPerSession == true)
            {
                FeeTextBox.IsEnabled = false;
            }

            // In correction mode the box shows the amount before discount: Fee 800000 with
            // DiscountAmount 200000 shows 1,000,000 in Persian digits; a gross of zero or less
            // leaves the box empty.
            var gross = _existingSession.Fee + (_standaloneCorrection ? _existingSession.DiscountAmount : 0m);
            if (gross > 0)
            {
                // Formatting with "0" first drops any fraction before the thousands separators are
                // added.
                FeeTextBox.Text = FormatNumber(gross.ToString("0"));
            }
            if (!_standaloneCorrection) return;
            EditDate.SelectedDate = _existingSession.SessionDate;
            EditDuration.Text = PersianCalendarHelper.ToPersianDigits(_existingSession.DurationMinutes.ToString());
            EditStart.Text = _existingSession.StartTime.HasValue ? PersianCalendarHelper.ToPersianDigits(_existingSession.StartTime.Value.ToString("hh\\:mm")) : "";
            EditDiscount.Text = ClinicManager.App.Converters.PersianNumberFormatConverter.Format(_existingSession.DiscountAmount);
            EditDiscountBearer.SelectedValue = _existingSession.DiscountBearer;
        }

        /// <summary>
        /// Parses with the current culture, formats with thousands separators and converts the
        /// digits to Persian; empty input gives an empty string and unparseable input is returned
        /// unchanged.
        /// </summary>
        private static string FormatNumber(string number)
        {
            if (string.IsNullOrEmpty(number)) return "";
            
            if (decimal.TryParse(number, out decimal num))
            {
                return PersianCalendarHelper.ToPersianDigits(num.ToString("N0"));
            }
            return number;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            SetLoading(true);

            try
            {
                // If no status button is checked, as for cancelled or in-progress sessions outside
                // correction mode, the status is left as it was.
                if (StatusCompleted.IsChecked == true) _existingSession.Status = "completed";
                else if (StatusScheduled.IsChecked == true) _existingSession.Status = "scheduled";
                else if (StatusNoShow.IsChecked == true) _existingSession.Status = "no_show";
                else if (StatusCancelled.IsChecked == true) _existingSession.Status = "cancelled";
                else if (StatusInProgress.IsChecked == true) _existingSession.Status = "in_progress";

                // Blank text is stored as null, other text trimmed.
                _existingSession.MainTopics = string.IsNullOrWhiteSpace(MainTopicsTextBox.Text) ? null : MainTopicsTextBox.Text.Trim();
                _existingSession.Notes = string.IsNullOrWhiteSpace(NotesTextBox.Text) ? null : NotesTextBox.Text.Trim();
                _existingSession.PrivateNotes = string.IsNullOrWhiteSpace(PrivateNotesTextBox.Text) ? null : PrivateNotesTextBox.Text.Trim();
                _existingSession.Homework = string.IsNullOrWhiteSpace(HomeworkTextBox.Text) ? null : HomeworkTextBox.Text.Trim();
                _existingSession.NextSessionGoals = string.IsNullOrWhiteSpace(NextGoalsTextBox.Text) ? null : NextGoalsTextBox.Text.Trim();

                var moodItem = MoodComboBox.SelectedItem as ComboBoxItem;
                // Without a selected mood the old rating is kept, so the dialog cannot clear a
                // rating.
                if (moodItem?.Tag != null)
                {
                    _existingSession.MoodRating = moodItem.Tag.ToString();
                }

                // Correction mode replaces the plain fee path; therapists never change the fee,
                // and a fee that does not parse is silently ignored.
                if (_standaloneCorrection) ApplyStandaloneCorrection();
                else if (!_isTherapistRole && !string.IsNullOrWhiteSpace(FeeTextBox.Text))
                {
                    var feeStr = PersianCalendarHelper.ToEnglishDigits(FeeTextBox.Text)
                        .Replace(",", "").Replace("٬", ""); // English + Persian thousands
                    if (decimal.TryParse(feeStr, out decimal fee))
                    {
                        _existingSession.Fee = fee;
                    }
                }

                _existingSession.UpdatedAt = Core.Time.ClinicClock.Now;
                SavedSession = await _sessionService.UpdateAsync(_existingSession);
                // Reached only when UpdateAsync succeeds; any exception keeps the dialog open with
                // the message shown.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowError($"خطا در ذخیره: {ClinicManager.App.Infrastructure.UserFacingError.Safe(ex, "لطفا دوباره تلاش کنید؛ اگر تکرار شد با پشتیبانی تماس بگیرید.")}");
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Every check runs before the first assignment, so a rejected input leaves the session's
        /// scheduling and fee fields as they were. Example: gross 1000000 in percent mode with 15
        /// gives discount 150000, DiscountPercent 15 and Fee 850000.
        /// </summary>
        private void ApplyStandaloneCorrection()
        {
            var date = EditDate.SelectedDate ?? throw new InvalidOperationException("تاریخ جلسه را انتخاب کنید.");
            // Duration must be a whole number of minutes from 15 to 240.
            if (!int.TryParse(PersianCalendarHelper.ToEnglishDigits(EditDuration.Text), out var duration) || duration < 15 || duration > 240) throw new InvalidOperationException("مدت جلسه باید بین ۱۵ تا ۲۴۰ دقیقه باشد.");
            var startText = PersianCalendarHelper.ToEnglishDigits(EditStart.Text).Trim(); TimeSpan? start = null;
            if (startText.Length > 0) {
                // Start time is optional but must be hh:mm and the session must end before
                // midnight: 22:30 plus 90 minutes reaches 24:00 and is rejected.
                if (!TimeSpan.TryParseExact(startText, "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture, out var value) || value + TimeSpan.FromMinutes(duration) >= TimeSpan.FromDays(1)) throw new InvalidOperationException("ساعت پایان جلسه باید در همان روز باشد.");
                start = value;
            }
            var gross = Number(FeeTextBox.Text); var entered = Number(EditDiscount.Text);
            // DiscountMode index 1 means percent, capped at 100; any other index means an amount,
            // capped at the gross fee.
            if (entered < 0 || entered > (DiscountMode.SelectedIndex == 1 ? 100 : gross)) throw new InvalidOperationException($"حداکثر تخفیف {PersianCalendarHelper.ToPersianDigits((DiscountMode.SelectedIndex == 1 ? 100 : gross).ToString("N0"))} است.");
            var discount = DiscountMode.SelectedIndex == 1 ? Math.Round(gross * entered / 100m, 0, MidpointRounding.AwayFromZero) : entered;
            // Percent mode always rounds to whole toman, so this only rejects an amount such as
            // 12.5 typed in amount mode.
            if (discount != Math.Truncate(discount)) throw new InvalidOperationException("مبلغ تخفیف باید تومان صحیح باشد.");
            _existingSession.SessionDate = date; _existingSession.StartTime = start; _existingSession.EndTime = start?.Add(TimeSpan.FromMinutes(duration)); _existingSession.DurationMinutes = duration;
            // A selection that is not an int leaves the therapist, room or service unchanged.
            if (EditTherapist.SelectedValue is int therapist) _existingSession.TherapistId = therapist;
            if (EditRoom.SelectedValue is int room) _existingSession.RoomId = room == 0 ? null : room;
            if (EditService.SelectedValue is int service) _existingSession.ServiceId = service == 0 ? null : service;
            // The percent is derived back from the amount to two places, and a zero gross gives 0
            // instead of dividing by zero; the bearer falls back to "both".
            _existingSession.BaseFee = gross; _existingSession.DiscountAmount = discount; _existingSession.DiscountPercent = gross == 0 ? 0 : Math.Round(discount * 100 / gross, 2, MidpointRounding.AwayFromZero); _existingSession.DiscountBearer = EditDiscountBearer.SelectedValue as string ?? "both"; _existingSession.Fee = gross - discount;
        }

        /// <summary>
        /// Empty text counts as 0; because only a decimal point is allowed, a sign such as "-5"
        /// fails to parse and throws.
        /// </summary>
        private static decimal Number(string? text)
        {
            var value = NormalizedNumber(text);
            if (value.Length == 0) return 0;
            if (!decimal.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var number) || number < 0) throw new InvalidOperationException("مبلغ یا درصد معتبر نیست.");
            return number;
        }
        /// <summary>
        /// Converts Persian digits, removes both kinds of thousands separator and turns the Persian
        /// decimal mark into '.'.
        /// </summary>
        private static string NormalizedNumber(string? text) => ClinicManager.App.Helpers.PersianCalendarHelper.ToEnglishDigits(text).Replace(",", "").Replace("٬", "").Replace('٫', '.').Trim();

        /// <summary>
        /// Rewrites typed digits as Persian digits and restores the caret, which setting Text
        /// moves; the equality check stops the change raised by that rewrite from looping.
        /// </summary>
        private void EditDiscount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox box) return;
            var persian = ClinicManager.App.Helpers.PersianCalendarHelper.ToPersianDigits(box.Text);
            if (box.Text == persian) return;
            var caret = box.CaretIndex;
            box.Text = persian;
            box.CaretIndex = caret;
        }
        private void EditDiscount_LostFocus(object sender, RoutedEventArgs e)
        {
            // Amount mode only; NumberStyles.None accepts plain digits, so an entry with a decimal
            // point is left as typed.
            if (DiscountMode.SelectedIndex == 0 && decimal.TryParse(NormalizedNumber(EditDiscount.Text), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value)) EditDiscount.Text = ClinicManager.App.Converters.PersianNumberFormatConverter.Format(value);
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
    }
}
