/*
 * Carries one session's overtime result: scheduled and actual minutes, overtime minutes, fee,
 * charge, total and a text breakdown. It only holds values and computes nothing itself.
 */
namespace ClinicManager.Core.Interfaces
{
    /// <summary>
    /// نتیجه ماشین‌حساب اضافه‌کاری.
    /// </summary>
    public class OvertimeCalculation
    {
        /// <summary>شناسه‌ی جلسه.</summary>
        public int SessionId { get; set; }
        public int ScheduledDurationMinutes { get; set; }
        public int ActualDurationMinutes { get; set; }
        public int OvertimeMinutes { get; set; }
        public decimal SessionFee { get; set; }
        public decimal OvertimeCharge { get; set; }
        public decimal TotalAmount { get; set; }
        public string Breakdown { get; set; } = string.Empty;
    }
}
