/*
 * Holds the display models for the payments view's debtor list and write-off actions. It also has
 * static helpers that decide whether a card payment goes to the POS device or is entered by hand,
 * and that build the message shown for an unconfirmed device result.
 */
using ClinicManager.Core.Interfaces;
using HandyControl.Controls;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ClinicManager.App.Views.Payments
{
    public class DebtorViewModel
    {
        public int ClientId { get; set; }
        public string ClientName { get; set; } = "";
        public string Mobile { get; set; } = "";
        public decimal TotalDebt { get; set; }
        /// <summary>
        /// Formats the debt with group separators and no decimals, followed by a currency word.
        /// </summary>
        public string TotalDebtDisplay => $"{TotalDebt:N0} تومان";
        public List<ClinicManager.Core.Models.DebtTestSummary> UnpaidTests { get; set; } = new();

        // برای نمایش کامل در تب بدهکاران
        public List<DebtSessionDetail> UnpaidSessions { get; set; } = new();
    }

    public class DebtSessionDetail
    {
        public int SessionId { get; set; }
        public DateTime SessionDate { get; set; }
        public string SessionDateDisplay { get; set; } = "";
        public string TherapistName { get; set; } = "";
        public int SessionNumber { get; set; }
        public decimal Fee { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal Remaining { get; set; }
    }

    /// <summary>
    /// Bundles a client, a session and an amount into one object.
    /// </summary>
    public class WriteOffTag
    {
        public int ClientId { get; set; }
        public int SessionId { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// منطق مشترک روش پرداخت در دستگاه پوز.
    /// فقط اگر دستگاه وصل و تأیید هویت شده باشد مبلغ برای دستگاه فرستاده می‌شود
    /// – وگرنه همان مسیر قبلی (ثبت پس از چاپ رسید دستگاه).
    /// </summary>
    public static class PosPaymentRouting
    {
        public const string ManualHint =
    "کارتخوان به رایانه وصل نیست؛ «ثبت دستی»: مبلغ را روی خود کارتخوان بزنید و پس از چاپ رسید موفق، این پرداخت را ثبت کنید. شماره‌ی پیگیری رسید اختیاری است ولی پیشنهاد می‌شود.";
        public const string DeviceHint =
            "مبلغ برای کارتخوان فرستاده می‌شود؛ مشتری کارت می‌کشد و رمز می‌زند.";

        /// <summary>
        /// A null service, or any one of the three flags being false, gives false and so selects
        /// the manual path.
        /// </summary>
        public static bool UseDevice(IPosService? pos)
            => pos != null && pos.IsEnabled && pos.IsConnected && pos.IsDeviceVerified;

        /// <summary>
        /// Uses the result's Error when it is non-null, otherwise a fallback warning. The sent
        /// invoice number is appended in parentheses only when it is not blank.
        /// </summary>
        public static string UnconfirmedText(PosResult r)
            => (r.Error ?? "نتیجه‌ی تراکنش معلوم نیست. رسید کارتخوان را ببینید و دوباره کارت نکشید.")
               + (string.IsNullOrWhiteSpace(r.InvoiceNumber)
                  ? "" : $" (شماره‌ی فاکتور ارسالی: {r.InvoiceNumber})");
    }
}
