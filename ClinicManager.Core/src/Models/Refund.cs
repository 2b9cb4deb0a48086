using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// درخواست بازپرداخت (استرداد) که برای جلسه، پرداخت یا پکیج ثبت می‌شود. وضعیت آن در انتظار تأیید می‌ماند تا تأیید، رد یا پرداخت شود. مبلغ اصلی، جریمه و مبلغ بازپرداخت نهایی در آن نگه‌داری می‌شوند.
    /// </summary>
    public class Refund : ISyncable
    {
        public int Id { get; set; }
        public int ClientId { get; set; }
        public int? PaymentId { get; set; }
        public int? SessionId { get; set; }
        public int? SessionPackageId { get; set; }
        /// <summary>
        /// Any other value appears raw in RefundTypeDisplay.
        /// </summary>
        public string RefundType { get; set; } = "session_cancellation"; // session_cancellation, package_cancellation, overpayment, service_issue, other
        public decimal OriginalAmount { get; set; }
        public decimal PenaltyAmount { get; set; }
        public decimal PenaltyPercent { get; set; }
        public decimal RefundAmount { get; set; }
        public string? Reason { get; set; }
        /// <summary>
        /// StatusDisplay also accepts "completed" and shows it with the same label as "paid".
        /// </summary>
        public string Status { get; set; } = "pending"; // pending, approved, rejected, paid, cancelled
        public string? RefundMethod { get; set; } // cash, card_to_card, bank_transfer, credit
        public string? ReferenceNumber { get; set; }
        public DateTime RequestedAt { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public int? ApprovedById { get; set; }
        public DateTime? PaidAt { get; set; }
        public string? AdminNotes { get; set; }
        public int CreatedById { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;

        // Navigation properties
        public Client Client { get; set; } = null!;
        public Payment? Payment { get; set; }
        public Session? Session { get; set; }
        public SessionPackage? SessionPackage { get; set; }

        public string RefundTypeDisplay => RefundType switch
        {
            "session_cancellation" => "لغو جلسه",
            "package_cancellation" => "لغو پکیج",
            "overpayment" => "اضافه پرداختی",
            "service_issue" => "مشکل خدمات",
            "other" => "سایر",
            _ => RefundType
        };

        public string StatusDisplay => Status switch
        {
            "pending" => "در انتظار تأیید",
            "approved" => "تأیید شده",
            "rejected" => "رد شده",
            "completed" => "پرداخت شده",
            "paid" => "پرداخت شده",
            "cancelled" => "لغو شده",
            _ => Status
        };

        public bool IsPending => Status == "pending";
        /// <summary>
        /// Only an approved refund with no PaidAt recorded can be paid, so paying twice is blocked
        /// here.
        /// </summary>
        public bool CanBePaid => Status == "approved" && PaidAt == null;
        public string? ClientName => Client?.FullName;
    }

    /// <summary>
    /// سیاست لغو و بازپرداخت، که مبلغ استرداد و جریمهٔ لغو جلسه را بر اساس فاصلهٔ زمانی تا جلسه محاسبه می‌کند.
    /// </summary>
    public class CancellationPolicy : ISyncable
    {
        public int Id { get; set; }
        public string Name { get; set; } = "پیش‌فرض";
        public string? Description { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; } = true;

        // لغو رایگان (ساعت پیش از جلسه)
        public int FreeHoursBeforeSession { get; set; } = 24;
        public decimal FreeRefundPercent { get; set; } = 100;

        // لغو در کمتر از نصاب زمانی پیش از جلسه
        public decimal SameDayPenaltyPercent { get; set; } = 100;
        public bool KeepDepositOnSameDay { get; set; } = true;

        // لغو بسته
        public decimal PackageUnusedRefundPercent { get; set; } = 100;
        public int MaxUsedSessionsForFullPackageRefund { get; set; } = 2;

        // عدم حضور
        public decimal NoShowPenaltyPercent { get; set; } = 100;
        public bool DeductNoShowFromPackage { get; set; } = true;

        // Other
        public decimal MinimumPenaltyAmount { get; set; } = 0;
        public decimal? MaximumPenaltyAmount { get; set; }
        public bool IncludePackageDiscountInRefund { get; set; } = false;
        public int CreatedById { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;

        /// <summary>
        /// محاسبه مبلغ استرداد و جریمه برای جلسه‌ای که قرار است لغو شود
        /// </summary>
        /// <param name="sessionDateTime">تاریخ و زمان جلسه</param>
        /// <param name="cancellationTime">زمان لغو</param>
        /// <param name="sessionFee">هزینه جلسه</param>
        /// <param name="depositAmount">مبلغ بیعانه</param>
        public RefundCalculation CalculateRefund(
            DateTime sessionDateTime,
            DateTime cancellationTime,
            decimal sessionFee,
            decimal? depositAmount = null)
        {
            // Negative when cancellation comes after the session start. That case falls into the
            // no-show branch.
            var hoursBeforeSession = (sessionDateTime - cancellationTime).TotalHours;

            var result = new RefundCalculation
            {
                OriginalAmount = sessionFee,
                SessionDateTime = sessionDateTime,
                CancellationTime = cancellationTime,
                HoursBeforeSession = hoursBeforeSession
            };

            // تعیین درصد استرداد و جریمه
            if (hoursBeforeSession >= FreeHoursBeforeSession)
            {
                // The free window is inclusive. With the default 24, cancelling exactly 24.0 hours
                // ahead is free.
                result.RefundPercent = FreeRefundPercent;
                result.PenaltyPercent = 100 - FreeRefundPercent;
                result.PolicyApplied = "free_cancellation";
            }
            else if (hoursBeforeSession >= 0)
            {
                // Covers cancellations from 0 hours up to just under FreeHoursBeforeSession.
                result.PenaltyPercent = SameDayPenaltyPercent;
                result.RefundPercent = 100 - SameDayPenaltyPercent;
                result.PolicyApplied = "same_day_cancellation";

                // A deposit is kept only in this band, and only when the caller supplies one.
                if (KeepDepositOnSameDay && depositAmount.HasValue)
                {
                    result.DepositKept = depositAmount.Value;
                }
            }
            else
            {
                result.PenaltyPercent = NoShowPenaltyPercent;
                result.RefundPercent = 100 - NoShowPenaltyPercent;
                result.PolicyApplied = "no_show";
            }

            // For example, fee 800,000 with a 50% penalty gives 400,000 as penalty and 400,000 as
            // refund.
            result.PenaltyAmount = sessionFee * result.PenaltyPercent / 100;
            result.RefundAmount = sessionFee * result.RefundPercent / 100;

            // بررسی سقف حداقل و حداکثر جریمه
            if (result.PenaltyAmount < MinimumPenaltyAmount)
            {
                // The refund is recomputed from the fee, so RefundPercent no longer matches the
                // amounts. A minimum above the fee is held to the fee, so the refund stays at zero.
                result.PenaltyAmount = Math.Min(MinimumPenaltyAmount, sessionFee);
                result.RefundAmount = sessionFee - result.PenaltyAmount;
            }

            // The maximum is applied after the minimum, so it wins if the minimum is larger.
            if (MaximumPenaltyAmount.HasValue && result.PenaltyAmount > MaximumPenaltyAmount.Value)
            {
                result.PenaltyAmount = MaximumPenaltyAmount.Value;
                result.RefundAmount = sessionFee - result.PenaltyAmount;
            }

            if (result.DepositKept > 0)
            {
                // The deposit is taken from the refund with a floor at zero. For example, a
                // 400,000 refund minus a 500,000 deposit gives 0.
                result.RefundAmount = Math.Max(0, result.RefundAmount - result.DepositKept);
            }

            return result;
        }
    }

    /// <summary>
    /// خروجی محاسبه بازپرداخت و جریمه لغو که مبالغ اصلی، مبلغ استرداد، جریمه، درصدها و زمان مقایسه جلسه را در برداشته است.
    /// </summary>
    public class RefundCalculation
    {
        public decimal OriginalAmount { get; set; }
        public decimal RefundAmount { get; set; }
        public decimal RefundPercent { get; set; }
        public decimal PenaltyAmount { get; set; }
        public decimal PenaltyPercent { get; set; }
        public decimal DepositKept { get; set; }
        public DateTime SessionDateTime { get; set; }
        public DateTime CancellationTime { get; set; }
        public double HoursBeforeSession { get; set; }
        public string PolicyApplied { get; set; } = string.Empty;

        public string PolicyAppliedDisplay => PolicyApplied switch
        {
            "free_cancellation" => "لغو رایگان (بیش از ۲۴ ساعت قبل)",
            "same_day_cancellation" => "لغو در روز جلسه",
            "no_show" => "عدم حضور",
            _ => PolicyApplied
        };

        /// <summary>
        /// A kept deposit rules out a full refund even at 100 percent.
        /// </summary>
        public bool IsFullRefund => RefundPercent >= 100 && DepositKept == 0;
    }
}
