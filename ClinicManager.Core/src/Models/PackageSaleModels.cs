namespace ClinicManager.Core.Models;

/// <summary>درخواست فروش یک پکیج با ردیف‌های جلسه، مبلغ پرداختی و روش پرداخت</summary>
public sealed record PackageSaleRequest(
    Guid OperationId,
    int PlanId,
    int PlanVersion,
    int ClientId,
    IReadOnlyList<PackageSaleRow> Rows,
    decimal PaidTotal,
    string PaymentMethod,
    string? Reference = null,
    string? Notes = null);

/// <summary>یک ردیف پیش‌فاکتور:
/// <paramref name="Gross"/> مبلغ ناخالص، <paramref name="Discount"/> تخفیف، و <paramref name="Final"/> خالص پای همان ردیف.</summary>
public sealed record PackageQuoteRow(
    int Index,
    Appointment Appointment,
    decimal Gross,
    decimal Discount,
    decimal Final,
    IReadOnlyList<string> Conflicts);

/// <summary>پیش‌فاکتور قبل از فروش: تفکیک ناخالص/تخفیف/خالص/تداخل هر ردیف و جمع</summary>
public sealed record PackageSaleQuote(SessionPackagePlan Plan, IReadOnlyList<PackageQuoteRow> Rows)
{
    /// <summary>
    /// Totals are recomputed from Rows on every read, e.g. gross 500 and 300 with discount 50 on
    /// the first give TotalGross 800.
    /// </summary>
    public decimal TotalGross => Rows.Sum(r => r.Gross);
    public decimal TotalDiscount => Rows.Sum(r => r.Discount);
    public decimal TotalFinal => Rows.Sum(r => r.Final);
    /// <summary>
    /// One conflicting row makes the whole quote conflicted; an empty quote has none and totals
    /// zero.
    /// </summary>
    public bool HasConflicts => Rows.Any(r => r.Conflicts.Count > 0);
}

/// <summary>تداخل جلسات هنگام فروش؛ ردیف‌ها در اختیار UI قرار می‌گیرد</summary>
public sealed class PackageRowConflictException : InvalidOperationException
{
    public PackageRowConflictException(IReadOnlyList<PackageQuoteRow> rows)
        : base("بعضی جلسه‌ها تداخل دارند؛ ساعت ردیف مشخص‌شده را تغییر دهید")
    {
        // Rows are kept so the UI can point at the clashing row.
        Rows = rows;
    }
    public IReadOnlyList<PackageQuoteRow> Rows { get; }
}

/// <summary>مبلغ پرداخت‌شده و مستردشدهٔ هر نوبت پکیج</summary>
public sealed record PackageAppointmentSummary(Appointment Appointment, decimal Paid, decimal Refunded);

/// <summary>جزئیات یک فروش پکیج: نوبت‌ها، مبلغ پرداخت‌شده و مستردشده</summary>
public sealed record PackageSaleDetails(
    SessionPackage Package,
    IReadOnlyList<PackageAppointmentSummary> Rows,
    decimal MoneyPaid,
    decimal MoneyRefunded)
{
    public int Done => Rows.Count(r => r.Appointment.Status is "completed");
    public int Cancelled => Rows.Count(r => r.Appointment.Status is "cancelled");
    /// <summary>
    /// Upcoming groups three statuses: "scheduled", "confirmed" and an in-progress session all
    /// count as not yet used.
    /// </summary>
    public int Upcoming => Rows.Count(r => r.Appointment.Status is "scheduled" or "confirmed" or "in_progress");
    /// <summary>
    /// Only "no_show" counts here, so a status outside the four counted groups adds to none of
    /// Done, Cancelled, Upcoming or NoShow.
    /// </summary>
    public int NoShow => Rows.Count(r => r.Appointment.Status is "no_show");
}
