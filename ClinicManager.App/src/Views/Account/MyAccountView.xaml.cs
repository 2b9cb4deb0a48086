/*
 * Builds the signed-in user's account page: identity details, therapist profile and work summary,
 * password change, peer and own evaluations, and a stored PNG signature. OnLoaded drives the whole
 * page. It loads the evaluation cards and signature first, then fills the identity fields, shows
 * or hides the therapist-only sections by role, and for therapists resolves a therapist id before
 * loading the profile and financial figures. The fields _therapist and _therapistId carry that
 * result to the profile and schedule buttons. Most server calls go through an IApiClient taken
 * from the app's service locator, and most failures are caught so that the page still renders.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Api;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Letters;
using ClinicManager.Core.Configuration;
using ClinicManager.Core.Enums;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Scheduling;
using ClinicManager.Core.Security;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Account
{
    public partial class MyAccountView : Page
    {
        /// <summary>
        /// All services are resolved once in the constructor; _offlineFirst is the only one
        /// declared nullable, and every use of it checks for null first.
        /// </summary>
        private readonly IAuthService _authService;
        private readonly ITherapistService _therapistService;
        private readonly ISessionService _sessionService;
        private readonly IUserService _userService;
        private readonly ITherapistEvaluationService _evaluationService;
        private readonly IPaymentService _paymentService;
        private readonly IOfflineFirstService? _offlineFirst;
        /// <summary>
        /// Set only by LoadProfileAsync; while null, the professional-profile and schedule buttons
        /// do nothing.
        /// </summary>
        private Therapist? _therapist;
        /// <summary>
        /// Filled in OnLoaded for therapist roles; null means the user could not be matched to a
        /// therapist, so the profile and financial loaders return at once.
        /// </summary>
        private int? _therapistId;

        /// <summary>
        /// سقف حجم فایل PNG امضا (۳۰۰ کیلوبایت).
        /// </summary>
        private const long MaxSignatureFileBytes = 300 * 1024;

        public MyAccountView()
        {
            // Data loading is deferred to the Loaded event so that the named controls exist before
            // they are filled.
            InitializeComponent();
            _authService = App.Current.GetService<IAuthService>();
            _therapistService = App.Current.GetService<ITherapistService>();
            _sessionService = App.Current.GetService<ISessionService>();
            _userService = App.Current.GetService<IUserService>();
            _evaluationService = App.Current.GetService<ITherapistEvaluationService>();
            _paymentService = App.Current.GetService<IPaymentService>();
            _offlineFirst = App.Current.GetService<IOfflineFirstService>();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// async void because it is an event handler, so an exception escaping here is not observed
        /// by any caller. The evaluation and signature loaders run before the null-user check, so
        /// they are attempted even with no current user; the peer card returns by itself on null.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var user = _authService.GetCurrentUser();
            EncouragementText.Text = MyAccountEncouragements.Pick();
            await LoadPeerEvaluationCardAsync(user);
            await LoadMyEvaluationDetailAsync();
            await LoadMySignatureAsync();
            // Must follow LoadMyEvaluationDetailAsync, because the layout reads MyEvaluationCard's
            // visibility, which that method sets.
            ApplyBottomGridLayout();
            if (user == null)
                return;

            ShowAccountIdentity(user);

            // A single role test drives the visibility of all four therapist-only controls, so a
            // non-therapist never sees the profile button, details, finances or schedule.
            var isTherapist = RoleAccess.IsTherapistRole(user.Role);
            ProfessionalProfileButton.Visibility = isTherapist ? Visibility.Visible : Visibility.Collapsed;
            TherapistDetailsGrid.Visibility = isTherapist ? Visibility.Visible : Visibility.Collapsed;
            FinancialCard.Visibility = isTherapist ? Visibility.Visible : Visibility.Collapsed;
            ViewScheduleButton.Visibility = isTherapist ? Visibility.Visible : Visibility.Collapsed;
            // The notice appears only when the offline service exists and reports offline; a null
            // service leaves the notice in its default state.
            if (_offlineFirst is { IsOnline: false })
                OfflineNoticeBorder.Visibility = Visibility.Visible;

            if (!isTherapist)
                return;

            ViewScheduleButton.IsEnabled = false;
            _therapistId = await _therapistService.ResolveTherapistIdForUserAsync(user);
            // No linked therapist: show the empty-sessions text and skip both loaders.
            if (_therapistId == null)
            {
                NoSessionsText.Visibility = Visibility.Visible;
                return;
            }

            // If LoadProfileAsync throws, the financial load is skipped and the schedule button
            // stays disabled, while the identity values from ShowAccountIdentity remain on screen.
            try
            {
                await LoadProfileAsync();
                await LoadFinancialSummaryAsync();
                ViewScheduleButton.IsEnabled = _therapist != null;
            }
            catch
            {
                // بارگذاری پروفایل یا مالی درمانگر؛ نمایش پیش فرض حفظ می شود
            }
        }

        private async void ProfessionalProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_therapist == null) return;

            var dialog = new ProfessionalProfileDialog(_therapistService, App.Current.GetService<IApiClient>(), _therapist)
            {
                Owner = Window.GetWindow(this)
            };
            // The profile is re-read only when the dialog returns true, so cancelling leaves the
            // shown values untouched.
            if (dialog.ShowDialog() == true)
                await LoadProfileAsync();
        }

        /// <summary>نام و یوزرنیم درمانگر از ورود سرایت می یابد و صفحه خالی نمی ماند</summary>
        private void ShowAccountIdentity(User user)
        {
            // Trim turns a user with both names blank into an empty string, which triggers the
            // staff/therapist lookup below.
            var fullName = (user.FirstName + " " + user.LastName).Trim();
            if (string.IsNullOrWhiteSpace(fullName))
                fullName = ResolveNameFromStaffOrTherapist(user);

            var hasName = !string.IsNullOrWhiteSpace(fullName);
            ProfileFullName.Text = hasName ? fullName : (user.Username ?? "-");
            // The initial is the first character of the resolved name; with no name, the username
            // (or "-") is shown instead and a fixed letter stands in as the initial.
            ProfileInitial.Text = hasName ? fullName.TrimStart()[0].ToString() : "ک";
            ProfileSpecialty.Text = RoleDisplayName(user.Role);
            AccountUsername.Text = string.IsNullOrWhiteSpace(user.Username) ? "-" : user.Username;
            AccountRole.Text = RoleDisplayName(user.Role);

            var mobile = user.Mobile;
            // The username is shown as the mobile only when no mobile is stored and the username
            // passes LooksLikeMobile.
            if (string.IsNullOrWhiteSpace(mobile) && LooksLikeMobile(user.Username))
                mobile = user.Username;
            AccountMobile.Text = string.IsNullOrWhiteSpace(mobile) ? "-" : mobile;
        }

        /// <summary>
        /// True for ten or more characters that are all digits: "09123456789" passes,
        /// "0912-3456789" fails because of the dash, and "912345678" fails with nine. char.IsDigit
        /// also accepts other Unicode decimal digits.
        /// </summary>
        private static bool LooksLikeMobile(string? value) =>
            !string.IsNullOrWhiteSpace(value) && value.Length >= 10 && value.All(char.IsDigit);

        /// <summary>
        /// Blocks on GetAllAsync through GetAwaiter().GetResult(). It is called from OnLoaded, so
        /// the UI thread waits for the full staff list and, if needed, the full therapist list.
        /// Staff are matched on mobile only, therapists on mobile or username. Each failure is
        /// swallowed, and the method falls through to the next source, ending with an empty string.
        /// </summary>
        private string ResolveNameFromStaffOrTherapist(User user)
        {
            var keys = new[] { user.Mobile, user.Username }.Where(k => !string.IsNullOrWhiteSpace(k)).ToArray();
            if (keys.Length == 0)
                return string.Empty;

            try
            {
                var staffService = App.Current.GetService<IStaffService>();
                var staff = staffService.GetAllAsync().GetAwaiter().GetResult()
                    .FirstOrDefault(s => keys.Contains(s.Mobile));
                if (staff != null && !string.IsNullOrWhiteSpace(staff.FullName))
                    return staff.FullName;
            }
            catch
            {
                // یافتن نام کاربر از روی کارکنان ناموفق بود
            }

            try
            {
                var therapist = _therapistService.GetAllAsync().GetAwaiter().GetResult()
                    .FirstOrDefault(t => keys.Contains(t.Mobile) || keys.Contains(t.Username));
                if (therapist != null && !string.IsNullOrWhiteSpace(therapist.FullName))
                    return therapist.FullName;
            }
            catch
            {
                // یافتن نام کاربر از روی درمانگران ناموفق بود
            }

            return string.Empty;
        }

        private static string RoleDisplayName(string? role) => UserRoleLabels.Display(role);

        private async Task LoadProfileAsync()
        {
            // With no id this leaves _therapist as it was; after a successful fetch, a null result
            // keeps the identity values that ShowAccountIdentity wrote.
            if (_therapistId == null) return;

            _therapist = await _therapistService.GetByIdAsync(_therapistId.Value);
            if (_therapist == null) return;

            // These assignments overwrite the initial, name and specialty lines set from the login
            // user, so the therapist record wins when one is found.
            ProfileInitial.Text = _therapist.Initial;
            ProfileFullName.Text = _therapist.FullName;
            ProfileSpecialty.Text = _therapist.Specialty ?? "بدون تخصص";
            ProfileLicense.Text = _therapist.LicenseNumber ?? "-";
            ProfileMobile.Text = _therapist.Mobile ?? "-";
            ProfileEmail.Text = _therapist.Email ?? "-";
            ProfileNationalId.Text = _therapist.NationalId ?? "-";
            ProfileEducation.Text = _therapist.Education ?? "-";
            // The therapist's own duration is combined with the application default by
            // SessionDurations.Resolve; the result and the fee (grouped with N0) are converted to
            // Persian digits and joined into one line.
            var durationMinutes = SessionDurations.Resolve(
                _therapist.DefaultSessionDurationMinutes,
                ClinicManager.Core.Configuration.AppSettings.DefaultSessionDurationMinutes);
            ProfileSessionTerms.Text = PersianCalendarHelper.ToPersianDigits(durationMinutes) + " دقیقه · " +
                                       PersianCalendarHelper.ToPersianDigits(_therapist.DefaultSessionFee.ToString("N0")) + " تومان";
        }

        private async Task LoadFinancialSummaryAsync()
        {
            if (_therapistId == null) return;

            SessionsLoading.Visibility = Visibility.Visible;
            try
            {
                // Fetches every session from ten years back to tomorrow and filters by therapist
                // in memory, so the list size grows with the clinic's total sessions, not just
                // this therapist's.
                var sessions = (await _sessionService.GetByDateRangeAsync(
                        ClinicClock.Now.AddYears(-10), ClinicClock.Now.AddDays(1)))
                    .Where(s => s.TherapistId == _therapistId.Value)
                    .ToList();

                // Exact, case-sensitive comparison: only a status equal to "completed" counts
                // toward the totals and the recent list.
                var completedSessions = sessions.Where(s => s.Status == "completed").ToList();
                var startOfMonth = ClinicPeriod.MonthStart(ClinicClock.Today);
                // Counts completed sessions dated on or after the start of the clinic's current
                // month, as given by ClinicPeriod.MonthStart.
                var thisMonthCount = completedSessions.Count(s => s.SessionDate >= startOfMonth);

                decimal totalEarnings = 0m;
                var financialSummaryUnavailable = false;
                try
                {
                    // Earnings come from the payment service's therapist share over the same
                    // ten-year window, not from summing session fees.
                    var summary = await _paymentService.GetTherapistFinancialSummaryAsync(_therapistId.Value,
                        ClinicClock.Now.AddYears(-10), ClinicClock.Now.AddDays(1));
                    totalEarnings = summary.TherapistShare;
                }
                catch
                {
                    // سند مالی با سرور در دسترس نیست؛ ممانعت از نمایش صفر گمراه کننده
                    financialSummaryUnavailable = true;
                }

                ThisMonthSessions.Text = PersianCalendarHelper.ToPersianDigits(thisMonthCount);
                AllTimeSessions.Text = PersianCalendarHelper.ToPersianDigits(completedSessions.Count);
                // A failed summary shows the "unknown" label instead of 0, while the session
                // counts above are still shown.
                TotalEarnings.Text = financialSummaryUnavailable
                    ? "نامشخص"
                    : PersianCalendarHelper.ToPersianDigits(totalEarnings.ToString("N0"));

                // The 20 most recent completed sessions, newest first; a session with no client
                // shows the "unknown" label as its name.
                var recentSessions = completedSessions
                    .OrderByDescending(s => s.SessionDate)
                    .Take(20)
                    .Select(s => new SessionDisplayItem
                    {
                        ClientName = s.Client?.FullName ?? "نامشخص",
                        DateDisplay = PersianCalendarHelper.FormatShortDate(s.SessionDate),
                        StatusDisplay = s.StatusDisplay,
                        FeeDisplay = PersianCalendarHelper.ToPersianDigits(s.FinalCost.ToString("N0")) + " تومان"
                    })
                    .ToList();

                // When the list is empty, ItemsSource is not reset, so rows from an earlier load
                // would stay visible alongside the empty text.
                if (recentSessions.Count > 0)
                {
                    RecentSessionsList.ItemsSource = recentSessions;
                    NoSessionsText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    NoSessionsText.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // Any failure before this point (for example the session fetch) leaves the
                // counters at their previous text and only shows the empty-sessions message.
                NoSessionsText.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs on every path, so the loading indicator never stays visible.
                SessionsLoading.Visibility = Visibility.Collapsed;
            }
        }

        private async void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var currentPass = CurrentPasswordBox.Password;
            var newPass = NewPasswordBox.Password;
            var confirmPass = ConfirmPasswordBox.Password;

            // قواعد حداقل طول به PasswordChangePolicy سپرده شده است
            var validationMessage = PasswordChangePolicy.ValidateSelfService(currentPass, newPass, confirmPass);
            // Local policy checks run first; a non-null message means the input failed them, and
            // no server call is made.
            if (validationMessage != null)
            {
                ShowPasswordMessage(validationMessage, false);
                return;
            }

            try
            {
                var user = _authService.GetCurrentUser();
                // With no signed-in user the handler returns without any message.
                if (user == null) return;

                // The current password is verified in a separate call before the change; a wrong
                // password gets its own message, distinct from a failed save.
                if (!await _userService.VerifyCurrentPasswordAsync(user.Id, currentPass))
                {
                    ShowPasswordMessage("رمز عبور فعلی اشتباه است", false);
                    return;
                }

                var success = await _userService.ChangePasswordAsync(user.Id, currentPass, newPass);
                if (success)
                {
                    // The boxes are cleared only on success, so after an error the user can retry
                    // without retyping.
                    CurrentPasswordBox.Clear();
                    NewPasswordBox.Clear();
                    ConfirmPasswordBox.Clear();
                    ShowPasswordMessage("رمز عبور با موفقیت تغییر کرد", true);
                }
                else
                {
                    ShowPasswordMessage("خطا در ذخیره رمز عبور", false);
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown to the user with the "error" prefix, followed by the
                // exception's own message.
                ShowPasswordMessage("خطا: " + ex.Message, false);
            }
        }

        /// <summary>
        /// باز کردن برنامه زمانبندی در پنجره مستقل — رفتار مشابه مدیریت درمانگران.
        /// </summary>
        private void ViewSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (_therapist == null) return;

            // The dialog gets services freshly resolved from the locator, not the instances held
            // in the fields.
            var therapistService = App.Current.GetService<ITherapistService>();
            var appointmentService = App.Current.GetService<IAppointmentService>();
            var dialog = new Views.Therapists.TherapistScheduleDialog(therapistService, _therapist, appointmentService)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Chooses success or error colours for both text and background; the panel stays visible
        /// until the next call replaces its text.
        /// </summary>
        private void ShowPasswordMessage(string message, bool isSuccess)
        {
            PasswordMessageText.Text = message;
            PasswordMessageText.Foreground = isSuccess
                ? ThemeBrush.Get("SuccessTextBrush", 0x008746u)
                : ThemeBrush.Get("ErrorTextBrush", 0xE7000Bu);
            PasswordMessageBorder.Background = isSuccess
                ? ThemeBrush.Get("SuccessLightBrush", 0xE7F8EFu)
                : ThemeBrush.Get("ErrorLightBrush", 0xFEE9EAu);
            PasswordMessageBorder.Visibility = Visibility.Visible;
        }

        private async Task LoadPeerEvaluationCardAsync(User? user)
        {
            if (user == null) return;

            // Only roles allowed to evaluate get the peer card; otherwise it keeps its default
            // visibility.
            if (!RoleAccess.CanEvaluateTherapists(user.Role)) return;

            try
            {
                var api = App.Current.GetService<IApiClient>();
                if (api == null) return;

                // Removes the current user by UserId, keeps only roles that can be evaluated,
                // wraps each colleague for binding and sorts by name.
                var colleagues = (await api.GetEvaluationColleaguesAsync())
                    .Where(c => c.UserId != user.Id)
                    .Where(c => RoleAccess.CanBeEvaluated(c.Role))
                    .Select(c => new PeerEvaluationItem(c))
                    .OrderBy(c => c.FullName)
                    .ToList();

                // The card is made visible only after the fetch succeeds, so a failure leaves it
                // hidden and the empty catch shows nothing.
                PeerEvaluationCard.Visibility = Visibility.Visible;
                PeerEvaluationList.ItemsSource = colleagues;
                PeerEvaluationEmpty.Visibility = colleagues.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
        }

        /// <summary>
        /// With the evaluation card visible, it takes a star-sized column, a 20-pixel gap follows,
        /// and the password card sits in column 2. Otherwise both columns collapse to zero and the
        /// password card spans all three from column 0.
        /// </summary>
        private void ApplyBottomGridLayout()
        {
            var showEvaluation = MyEvaluationCard.Visibility == Visibility.Visible;
            EvaluationColumn.Width = showEvaluation ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            BottomGapColumn.Width = showEvaluation ? new GridLength(20) : new GridLength(0);
            Grid.SetColumn(ChangePasswordCard, showEvaluation ? 2 : 0);
            Grid.SetColumnSpan(ChangePasswordCard, showEvaluation ? 1 : 3);
        }

        private async Task LoadMyEvaluationDetailAsync()
        {
            try
            {
                var api = App.Current.GetService<IApiClient>();
                if (api == null)
                    return;

                // Clears any earlier error before retrying; a null api or a null detail leaves the
                // card's visibility unchanged.
                MyEvaluationError.Visibility = Visibility.Collapsed;
                var detail = await api.GetMyEvaluationDetailAsync();
                if (detail == null)
                    return;

                MyEvaluationCard.Visibility = Visibility.Visible;

                // Either a zero count or an empty list is treated as "not yet evaluated", and the
                // average box is hidden.
                if (detail.EvaluationCount == 0 || detail.Evaluations.Count == 0)
                {
                    MyEvaluationRecords.ItemsSource = null;
                    MyEvaluationEmpty.Visibility = Visibility.Visible;
                    MyEvaluationAverageBox.Visibility = Visibility.Collapsed;
                    return;
                }

                MyEvaluationEmpty.Visibility = Visibility.Collapsed;

                if (detail.AverageScore is double average)
                {
                    // Prefers the detail's MaxScore and falls back to the first record's. Example:
                    // average 4.25 with MaxScore 5 shows the formatted score, then the word for
                    // "out of" and 5, both in Persian digits. With no positive maximum, only the
                    // score is shown.
                    var maxScore = detail.MaxScore > 0
                        ? detail.MaxScore
                        : (detail.Evaluations.FirstOrDefault()?.MaxScore ?? 0);
                    var score = PersianNumber.Decimal((decimal)average, 1);
                    MyEvaluationAverageText.Text = maxScore > 0
                        ? $"{score} از {PersianCalendarHelper.ToPersianDigits(maxScore.ToString(CultureInfo.InvariantCulture))}"
                        : score;
                    MyEvaluationAverageBox.Visibility = Visibility.Visible;
                }
                else
                {
                    MyEvaluationAverageBox.Visibility = Visibility.Collapsed;
                }

                MyEvaluationRecords.ItemsSource = detail.Evaluations
                    .Select(r => new MyEvaluationRecordItem(r))
                    .ToList();
            }
            catch (Exception ex)
            {
                // خطای واقعی واخوانی (سرور در دسترس نیست، مسیر متفاوت)
                // نباید به صورت اشتباهی نشان داده شود که درمانگر هنوز ارزیابی نشده است.
                MyEvaluationCard.Visibility = Visibility.Visible;
                MyEvaluationEmpty.Visibility = Visibility.Collapsed;
                MyEvaluationRecords.ItemsSource = null;
                MyEvaluationError.Text = EvaluationFailureMessage.Describe(ex,
                    EvaluationFailureMessage.Surface.OwnEvaluations);
                MyEvaluationError.Visibility = Visibility.Visible;
            }
        }

        private void OpenEvaluationReport_Click(object sender, RoutedEventArgs e)
        {
            // The role is read from ICurrentUserContext, not from the auth service used elsewhere
            // on this page; a missing role or one without manage permission makes the click do
            // nothing.
            var role = App.Current.GetService<ICurrentUserContext>().Current?.Role;
            if (role == null || !RoleAccess.CanManageTherapistEvaluations(role))
                return;

            var api = App.Current.GetService<IApiClient>();
            if (api == null)
            {
                ToastService.Warning("اتصال به سرور در دسترس نیست.");
                return;
            }

            new Views.Therapists.TherapistEvaluationReportDialog(api)
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
        }

        private void EvaluatePeer_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the PeerEvaluationItem bound from the peer list; any
            // other sender or tag is ignored.
            if (sender is not Button button || button.Tag is not PeerEvaluationItem peer)
                return;

            var api = App.Current.GetService<IApiClient>();
            if (api == null)
            {
                ToastService.Warning("اتصال به سرور در دسترس نیست.");
                return;
            }

            // The colleague's user id, therapist id and name are passed straight into the
            // evaluation dialog.
            new Views.Therapists.TherapistEvaluationDialog(api, peer.UserId, peer.TherapistId, peer.FullName)
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
        }

        private async Task LoadMySignatureAsync()
        {
            try
            {
                var api = App.Current.GetService<IApiClient>();
                if (api == null)
                    return;

                var state = await api.GetMySignatureAsync();
                // The server decides whether this user may sign; when not, the card is hidden and
                // no preview is attempted.
                if (!state.MaySign)
                {
                    SignatureCard.Visibility = Visibility.Collapsed;
                    return;
                }

                SignatureCard.Visibility = Visibility.Visible;
                ApplySignatureState(state);
            }
            catch
            {
            }
        }

        private void ApplySignatureState(UserSignatureState state)
        {
            SignatureErrorText.Visibility = Visibility.Collapsed;
            // Decoding is skipped for blank data. The preview, the remove button and the empty
            // text switch together: the preview is shown only when the server reports a signature
            // and decoding yields an image, otherwise the empty state is shown.
            var preview = string.IsNullOrWhiteSpace(state.SignatureData)
                ? null
                : LetterDetailDialog.TryDecodeSignature(state.SignatureData);
            if (state.HasSignature && preview != null)
            {
                SignaturePreview.Source = preview;
                SignaturePreviewBox.Visibility = Visibility.Visible;
                SignatureEmptyText.Visibility = Visibility.Collapsed;
                BtnRemoveSignature.Visibility = Visibility.Visible;
            }
            else
            {
                SignaturePreview.Source = null;
                SignaturePreviewBox.Visibility = Visibility.Collapsed;
                SignatureEmptyText.Visibility = Visibility.Visible;
                BtnRemoveSignature.Visibility = Visibility.Collapsed;
            }
        }

        private async void UploadSignature_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "انتخاب تصویر امضا",
                Filter = "تصویر PNG (*.png)|*.png",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != true)
                return;

            SignatureErrorText.Visibility = Visibility.Collapsed;
            try
            {
                var info = new FileInfo(dialog.FileName);
                // The size is checked from file metadata before reading. The limit is 300 × 1024 =
                // 307,200 bytes, so a 310,000-byte file is rejected without being read.
                if (info.Length > MaxSignatureFileBytes)
                {
                    ShowSignatureError("حجم تصویر زیاد است. یک تصویر کوچک تر (زیر ۳۰۰ کیلوبایت) انتخاب کنید.");
                    return;
                }

                var bytes = await File.ReadAllBytesAsync(dialog.FileName);
                // Requires at least 8 bytes and checks the first four against the start of the PNG
                // file signature (0x89 followed by "PNG"); the remaining bytes are not inspected.
                if (bytes.Length < 8 || bytes[0] != 0x89 || bytes[1] != (byte)'P' || bytes[2] != (byte)'N' || bytes[3] != (byte)'G')
                {
                    ShowSignatureError("فایل انتخاب شده PNG معتبر نیست.");
                    return;
                }

                // The image is sent as a base64 PNG data URL; the state the server returns is
                // applied straight away, so the preview shows what the server stored.
                var dataUrl = "data:image/png;base64," + Convert.ToBase64String(bytes);
                var api = App.Current.GetService<IApiClient>();
                // A null api returns with no message; the finally block still re-enables the
                // upload button.
                if (api == null)
                    return;

                // Disabled only for the server call; the finally block re-enables it on every
                // path, including the early returns above.
                BtnUploadSignature.IsEnabled = false;
                var state = await api.SetMySignatureAsync(dataUrl);
                ApplySignatureState(state);
                ToastService.Success("امضای شما ثبت شد.");
            }
            catch (Exception ex)
            {
                ShowSignatureError(ex.Message);
            }
            finally
            {
                BtnUploadSignature.IsEnabled = true;
            }
        }

        private async void RemoveSignature_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent unless the user confirms the dialog.
            if (!Shared.MessageDialog.ShowConfirm(
                    "امضای شما از حساب حذف می شود. نامه هایی که قبلاً امضا کرده اید تغییری نمی کنند.",
                    "حذف امضا"))
                return;

            try
            {
                var api = App.Current.GetService<IApiClient>();
                if (api == null)
                    return;

                // Re-enabled in the finally block, although ApplySignatureState may already have
                // collapsed the button if no signature remains.
                BtnRemoveSignature.IsEnabled = false;
                var state = await api.DeleteMySignatureAsync();
                ApplySignatureState(state);
                ToastService.Success("امضا حذف شد.");
            }
            catch (Exception ex)
            {
                ShowSignatureError(ex.Message);
            }
            finally
            {
                BtnRemoveSignature.IsEnabled = true;
            }
        }

        /// <summary>
        /// The error stays visible until ApplySignatureState or a new upload attempt collapses it
        /// again.
        /// </summary>
        private void ShowSignatureError(string message)
        {
            SignatureErrorText.Text = message;
            SignatureErrorText.Visibility = Visibility.Visible;
        }
    }
}
