/*
 * Plain data shapes for SMS: a sent message's history row with a localized status label, the
 * clinic's credit, the outcome of a reminder batch, and overall send statistics. Only
 * StatusDisplay, IsEmpty, BalanceDisplay and IsSuccess are computed. Every other value is set by
 * whoever fills the object.
 */
using ClinicManager.Core.Models;
using System;

namespace ClinicManager.Core.Interfaces
{
    public class SmsHistory
    {
        public SmsStatus Status { get; set; }
        public DateTime SentAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public string MessageId { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Any status other than the four listed falls through to the unknown label instead of
        /// throwing.
        /// </summary>
        public string StatusDisplay => Status switch
        {
            SmsStatus.Sent => "ارسال شد",
            SmsStatus.Delivered => "تحویل داده شد",
            SmsStatus.Failed => "ناموفق",
            SmsStatus.Pending => "در انتظار",
            _ => "نامشخص"
        };
    }

    // وضعیت اعتبار حساب کلینیک
    public class SmsClinicCredit
    {
        public int Balance { get; set; }
        public int AvailableBalance { get; set; }
        public int Reserved { get; set; }
        public int LowBalanceThreshold { get; set; } = 50;
        public DateTime? LastChargeAt { get; set; }
        public int? LastChargeAmount { get; set; }
        /// <summary>
        /// IsEmpty is derived from AvailableBalance, but IsLow is a stored flag that is not
        /// computed from LowBalanceThreshold here.
        /// </summary>
        public bool IsEmpty => AvailableBalance <= 0;
        public bool IsLow { get; set; }
        /// <summary>
        /// Only exactly zero shows the zero-balance text, so a negative balance such as -10 is
        /// still formatted as an amount.
        /// </summary>
        public string BalanceDisplay => AvailableBalance != 0
            ? $"{AvailableBalance:N0} تومان"
            : "موجودی صفر";
    }

    // خلاصه نتیجه ارسال یاداوری
    public class SmsSendSummary
    {
        public int SentCount { get; set; }
        public int FailedCount { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// A batch with no failures counts as a success even when nothing was sent.
        /// </summary>
        public bool IsSuccess => FailedCount == 0;
    }

    // آمار ارسال پیامک
    public class SmsStatsSummary
    {
        public int TotalSent { get; set; }
        public int TotalFailed { get; set; }
        public decimal? TotalCost { get; set; }
        public double? SuccessRate { get; set; }
    }
}
