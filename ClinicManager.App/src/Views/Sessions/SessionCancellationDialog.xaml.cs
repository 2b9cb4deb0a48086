/*
 * Shows a window that cancels one session and records what the client gets back. When the window
 * loads, it fetches the default cancellation policy, fills in the session details and time
 * remaining, and computes a refund split. If no policy exists, that split is a full refund. The
 * load step stores `_policy` and `_refundCalculation`, and both the display code and
 * `Confirm_Click` read them later. Confirming saves the session as cancelled, creates a refund
 * record and reverses any package usage, in that order. Callers read `WasCancelled` and
 * `CreatedRefund` after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using ClinicManager.App.Helpers;
using ClinicManager.App.Infrastructure;
using ClinicManager.App.Views.Shared;

namespace ClinicManager.App.Views.Sessions
{
    /// <summary>
    /// محاوره لغو جلسه - نمایش مبلغ قابل بازگشت و ثبت درخواست
    /// </summary>
    public partial class SessionCancellationDialog : Window
    {
        private readonly ISessionService _sessionService;
        private readonly ICancellationPolicyService _policyService;
        private readonly IRefundService _refundService;
        private readonly ISessionPackageService _packageService;
        
        /// <summary>
        /// `Confirm_Click` writes the status, reason and timestamp onto this same instance before
        /// saving it, so the caller's object carries those values afterwards.
        /// </summary>
        private readonly Session _session;
        /// <summary>
        /// Null when `GetDefaultAsync` returns no policy. That case switches both the refund
        /// calculation and the refund creation to their no-policy paths.
        /// </summary>
        private CancellationPolicy? _policy;
        /// <summary>
        /// Stays null until the load finishes. While it is null, `Confirm_Click` creates no refund.
        /// </summary>
        private RefundCalculation? _refundCalculation;
        
        /// <summary>
        /// آیا لغو موفق بوده
        /// </summary>
        public bool WasCancelled { get; private set; }

        /// <summary>
        /// درخواست بازگشت وجه ایجاد شده
        /// </summary>
        public Refund? CreatedRefund { get; private set; }

        // SessionDate holds the date only; the hour is in StartTime.
        private DateTime SessionStart => _session.SessionDate.Date + _session.StartTime.GetValueOrDefault();

        public SessionCancellationDialog(
            ISessionService sessionService,
            ICancellationPolicyService policyService,
            IRefundService refundService,
            ISessionPackageService packageService,
            Session session)
        {
            InitializeComponent();
            
            _sessionService = sessionService;
            _policyService = policyService;
            _refundService = refundService;
            _packageService = packageService;
            _session = session;

            // Clicking anywhere on the window drags it. The pressed check matters because
            // `DragMove` throws when the left button is not down.
            MouseLeftButtonDown += (s, e) =>
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                    DragMove();
            };

            // Loading runs after the window is shown, so the overlay is visible while the policy
            // is fetched.
            Loaded += async (s, e) => await LoadDataAsync();
        }

        private async System.Threading.Tasks.Task LoadDataAsync()
        {
            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;

                // دریافت سیاست لغو
                _policy = await _policyService.GetDefaultAsync();
                
                // نمایش اطلاعات جلسه
                LoadSessionInfo();
                
                // محاسبه مبلغ قابل بازگشت
                CalculateRefund();
            }
            catch (Exception ex)
            {
                // A load failure closes the dialog without setting `WasCancelled` or
                // `DialogResult` to true, so the caller sees no cancellation.
                MessageDialog.ShowError($"خطا در بارگذاری اطلاعات: {UserFacingError.Safe(ex, "لطفا دوباره تلاش کنید؛ اگر تکرار شد با پشتیبانی تماس بگیرید.")}", "خطا");
                Close();
            }
            finally
            {
                // Runs on both success and failure, so the overlay never stays over the form.
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void LoadSessionInfo()
        {
            HeaderSubtitle.Text = $"جلسه شماره {PersianCalendarHelper.ToPersianDigits(_session.SessionNumber)}";
            ClientNameText.Text = _session.Client?.FullName ?? "نامشخص";
            SessionDateText.Text = $"{PersianCalendarHelper.FormatShortDate(_session.SessionDate)} - ساعت {PersianCalendarHelper.ToPersianDigits(SessionStart.ToString("HH:mm"))}";
            SessionFeeText.Text = $"{PersianCalendarHelper.ToPersianDigits(_session.FinalCost.ToString("N0"))} تومان";

            // محاسبه زمان باقی‌مانده
            var hoursBefore = (SessionStart - ClinicClock.Now).TotalHours;
            // Worked examples: 50 hours left gives days = 2, shown as 2 days. Exactly 24 hours
            // fails this test and is shown as 24 hours. 5.9 hours is truncated to 5. Zero or a
            // negative value means the start time has passed.
            if (hoursBefore > 24)
            {
                var days = (int)(hoursBefore / 24);
                TimeBeforeText.Text = $"{PersianCalendarHelper.ToPersianDigits(days)} روز تا جلسه";
            }
            else if (hoursBefore > 0)
            {
                TimeBeforeText.Text = $"{PersianCalendarHelper.ToPersianDigits((int)hoursBefore)} ساعت تا جلسه";
            }
            else
            {
                TimeBeforeText.Text = "زمان جلسه گذشته";
            }

            // نمایش اطلاعات پکیج در صورت وجود
            if (_session.SessionPackageId.HasValue)
            {
                PackageInfoCard.Visibility = Visibility.Visible;
                // A `false` `IsPerSession`, or a package navigation that is null, both fall to the
                // old-package message.
                PackageInfoText.Text = _session.SessionPackage?.IsPerSession == true
                    ? $"{_session.PackageBadge}؛ لغو و عودت فقط برای همین جلسه ثبت می‌شود."
                    : "این جلسه از پکیج قدیمی است. در صورت لغو، جلسه به پکیج بازگردانده می‌شود.";
            }
        }

        private void CalculateRefund()
        {
            // Without a policy, the whole `FinalCost` is refunded and nothing is penalised. It is
            // tagged `no_policy` so that `GetPolicyDescription` can explain it.
            if (_policy == null)
            {
                // بدون سیاست خاص - بازگشت کامل
                _refundCalculation = new RefundCalculation
                {
                    OriginalAmount = _session.FinalCost,
                    RefundAmount = _session.FinalCost,
                    RefundPercent = 100,
                    PenaltyAmount = 0,
                    PenaltyPercent = 0,
                    SessionDateTime = SessionStart,
                    CancellationTime = ClinicClock.Now,
                    HoursBeforeSession = (SessionStart - ClinicClock.Now).TotalHours,
                    PolicyApplied = "no_policy"
                };
            }
            else
            {
                // The policy decides the refund and penalty split from the session start, the
                // current time and the fee.
                _refundCalculation = _policy.CalculateRefund(
                    SessionStart,
                    ClinicClock.Now,
                    _session.FinalCost,
                    (decimal?)null);
            }

            // Called only after `_refundCalculation` is assigned in either branch, so the display
            // reflects the latest calculation.
            UpdateRefundDisplay();
        }

        private void UpdateRefundDisplay()
        {
            if (_refundCalculation == null) return;

            // نمایش توضیح سیاست اعمال شده
            PolicyAppliedText.Text = GetPolicyDescription(_refundCalculation.PolicyApplied, _refundCalculation.HoursBeforeSession);

            // جزئیات محاسبه
            OriginalAmountText.Text = $"{_refundCalculation.OriginalAmount:N0} تومان";
            PenaltyAmountText.Text = $"- {_refundCalculation.PenaltyAmount:N0} تومان ({PersianCalendarHelper.ToPersianDigits(_refundCalculation.PenaltyPercent.ToString("0"))}%)";
            RefundAmountText.Text = $"{_refundCalculation.RefundAmount:N0} تومان";

            // نمایش بیعانه حفظ شده (در صورت وجود)
            if (_refundCalculation.DepositKept > 0)
            {
                DepositKeptLabel.Visibility = Visibility.Visible;
                DepositKeptText.Visibility = Visibility.Visible;
                DepositKeptText.Text = $"- {_refundCalculation.DepositKept:N0} تومان";
            }

            // تغییر رنگ کارت اطلاعات بر اساس مبلغ
            if (_refundCalculation.IsFullRefund)
            {
                PolicyInfoCard.Background = new System.Windows.Media.SolidColorBrush(
                    ThemeBrush.GetColor("SuccessLightColor", 0xE7F8EFu));
                PolicyInfoCard.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    ThemeBrush.GetColor("SuccessColor", 0x24A965u));
            }
            else if (_refundCalculation.RefundAmount == 0)
            {
                PolicyInfoCard.Background = new System.Windows.Media.SolidColorBrush(
                    ThemeBrush.GetColor("ErrorLightColor", 0xFEE9EAu));
                PolicyInfoCard.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    ThemeBrush.GetColor("ErrorColor", 0xE7000Bu));
            }
        }

        /// <summary>
        /// دریافت توضیح سیاست اعمال شده
        /// </summary>
        private string GetPolicyDescription(string policyApplied, double hoursBeforeSession)
        {
            // Maps the policy's result code to an explanation. An unknown code is shown as it is.
            // When there is no policy, the hour threshold falls back to 24 and the penalty to 100.
            return policyApplied switch
            {
                "free_cancellation" => $"لغو رایگان: بیش از {PersianCalendarHelper.ToPersianDigits(_policy?.FreeHoursBeforeSession ?? 24)} ساعت قبل از جلسه.\nبازگشت کامل مبلغ.",
                "same_day_cancellation" => $"لغو در روز جلسه: کمتر از {PersianCalendarHelper.ToPersianDigits(_policy?.FreeHoursBeforeSession ?? 24)} ساعت قبل از جلسه.\nجریمه {PersianCalendarHelper.ToPersianDigits(_policy?.SameDayPenaltyPercent.ToString("0") ?? "100")}% اعمال می‌شود.",
                "no_show" => "عدم حضور: زمان جلسه گذشته است.\nکل مبلغ به عنوان جریمه کسر می‌شود.",
                "no_policy" => "سیاست لغو تنظیم نشده.\nبازگشت کامل مبلغ.",
                _ => policyApplied
            };
        }

        /// <summary>
        /// دریافت دلیل لغو از کامبوباکس
        /// </summary>
        private string GetCancellationReason()
        {
            // If nothing is selected, or the item is not a `ComboBoxItem`, the reason is "نامشخص".
            // Example: the selected reason plus details "x" gives "reason - x".
            var selectedItem = ReasonComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var reason = selectedItem?.Content?.ToString() ?? "نامشخص";
            
            // افزودن جزئیات در صورت وجود
            if (!string.IsNullOrWhiteSpace(DetailsTextBox.Text))
            {
                reason += $" - {DetailsTextBox.Text.Trim()}";
            }
            
            return reason;
        }

        /// <summary>
        /// Each step is saved as soon as it runs. If a later step throws, earlier changes stay
        /// saved and the dialog stays open, so the user can try again.
        /// </summary>
        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                
                var reason = GetCancellationReason();

                // تغییر وضعیت جلسه به لغو شده
                _session.Status = "cancelled";
                _session.CancellationReason = reason;
                _session.UpdatedAt = ClinicClock.Now;
                // The session is saved before any refund is created, so a failed save leaves no
                // refund behind.
                await _sessionService.UpdateAsync(_session);

                // ایجاد درخواست بازگشت وجه فقط هنگام جاری شدن لغو.
                if (CreatedRefund == null && _refundCalculation != null && _refundCalculation.OriginalAmount > 0)
                {
                    // This branch is reached only when no refund exists from an earlier attempt
                    // and the fee is positive. The `CreatedRefund` check stops a retry after a
                    // package-reversal failure from creating a second refund.
                    if (_policy != null)
                    {
                        // Passes the session and policy to the refund service rather than the
                        // figures shown in the dialog.
                        CreatedRefund = await _refundService.CreateForSessionCancellationAsync(_session, _policy, reason);
                    }
                    else
                    {
                        // Without a policy, the refund copies the local full-refund calculation.
                        // It is marked completed with its paid time set immediately.
                        var refund = new Refund
                        {
                            ClientId = _session.ClientId,
                            SessionId = _session.Id,
                            SessionPackageId = _session.SessionPackageId,
                            RefundType = "session_cancellation",
                            OriginalAmount = _refundCalculation.OriginalAmount,
                            PenaltyAmount = _refundCalculation.PenaltyAmount,
                            PenaltyPercent = _refundCalculation.PenaltyPercent,
                            RefundAmount = _refundCalculation.RefundAmount,
                            Reason = reason,
                            Status = "completed", // پرداخت فوری
                            RequestedAt = ClinicClock.Now,
                            PaidAt = ClinicClock.Now,
                            CreatedAt = ClinicClock.Now,
                            UpdatedAt = ClinicClock.Now
                        };
                        CreatedRefund = await _refundService.CreateManualAsync(refund);
                    }
                }

                // بازگردانی جلسه پکیج در صورت نیاز
                if (_session.SessionPackageId.HasValue)
                {
                    // Runs for every package-linked session, whether the package is per-session or
                    // old.
                    await _packageService.ReverseSessionUsageAsync(_session.SessionPackageId.Value, _session.Id);
                }

                // Both flags are set only after every step succeeds, so the caller reports a
                // cancellation only when all of it was saved.
                WasCancelled = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"خطا در لغو جلسه: {UserFacingError.Safe(ex, "لطفا دوباره تلاش کنید؛ اگر تکرار شد با پشتیبانی تماس بگیرید.")}", "خطا");
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is saved on this path. The caller sees `DialogResult` false and
            // `WasCancelled` false.
            DialogResult = false;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Behaves the same as the cancel button.
            DialogResult = false;
            Close();
        }
    }
}
