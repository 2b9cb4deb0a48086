namespace ClinicManager.Core.Interfaces
{
    /// <summary>
    /// پول وابسته به یک جلسه: پرداخت‌ها و استردادها.
    /// </summary>
    public sealed record SessionLinkedMoney(
        int PaymentCount,
        decimal PaymentTotal,
        int RefundCount,
        decimal RefundTotal)
    {
        /// <summary>پولی در کار هست؟</summary>
        public bool Any => PaymentCount > 0 || RefundCount > 0;
    }
}
