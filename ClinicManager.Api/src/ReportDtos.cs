/*
 * Data-transfer shapes for two therapist earnings reports and their monthly payouts, plus one rule
 * that decides when a monthly payout may be cancelled. A share report nests a totals block, one
 * row per therapist, per-item detail whose receipts carry their own splits, adjustments,
 * reconciliation entries and therapist options. The monthly report pairs per-therapist rows, with
 * their payout and adjustment lists, with a keyed totals map. Collections start as empty lists, so
 * readers need no null checks unless something assigns null. The only logic is
 * CanCancelRegistration and its helper, which check a payout's status, version, cash amount and
 * month allocations together.
 */
using ClinicManager.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClinicManager.Api
{
    /// <summary>
    /// Root of the share report. Month has no initializer and starts null, unlike
    /// TherapistMonthlyReportDto.Month. SettlementAvailable starts true, DataSource starts as
    /// "server" and Confirmation as "confirmed", so a new instance reports those values until they
    /// are overwritten.
    /// </summary>
    public sealed class ShareReportDto
    {
        public string Month { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public int? TherapistId { get; set; }
        public ShareReportTotalsDto Totals { get; set; } = new();
        public List<ShareReportRowDto> Rows { get; set; } = new();
        public List<ShareReportTherapistOptionDto> Therapists { get; set; } = new();
        public int? ItemCount { get; set; }
        public List<ShareReportItemDto> Items { get; set; } = new();
        public List<ShareReportAdjustmentDto> Adjustments { get; set; } = new();
        public decimal UnassignedIncome { get; set; }
        public bool SettlementAvailable { get; set; } = true;
        public List<ShareReportReconciliationItemDto> ReconciliationItems { get; set; } = new();
        public string DataSource { get; set; } = "server";
        public string Confirmation { get; set; } = "confirmed";
    }

    /// <summary>
    /// Report-wide sums matching the money fields of ShareReportRowDto; nothing in this type
    /// derives them from the rows.
    /// </summary>
    public sealed class ShareReportTotalsDto
    {
        public int SessionCount { get; set; }
        public decimal Gross { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal DiscountBoth { get; set; }
        public decimal DiscountClinic { get; set; }
        public decimal DiscountTherapist { get; set; }
        public decimal ExtrasTotal { get; set; }
        public decimal OvertimeTotal { get; set; }
        public decimal Net { get; set; }
        public decimal Received { get; set; }
        /// <summary>
        /// PaidAmount and Balance are nullable yet start at 0m, so null appears only when
        /// explicitly assigned, for example by a deserializer reading a JSON null.
        /// ShareReportRowDto behaves the same way.
        /// </summary>
        public decimal? PaidAmount { get; set; } = 0m;
        public decimal RefundedAmount { get; set; }
        public decimal? Balance { get; set; } = 0m;
        public decimal Outstanding { get; set; }
        public decimal ClinicShare { get; set; }
        public decimal TherapistShare { get; set; }
        public decimal AdjustmentsTotal { get; set; }
        public decimal JournalAdjustmentTotal { get; set; }
        public decimal AdjustedTherapistShare { get; set; }
        public decimal ServiceIncome { get; set; }
    }

    /// <summary>
    /// One therapist's line in the share report: the same money breakdown as the totals, plus
    /// per-therapist OverallBalance, CanPay and Explanation, a list of PeriodContractRate values
    /// and a separate self-booked tally.
    /// </summary>
    public sealed class ShareReportRowDto
    {
        public int TherapistId { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; }
        public int SessionCount { get; set; }
        public decimal Gross { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal DiscountBoth { get; set; }
        public decimal DiscountClinic { get; set; }
        public decimal DiscountTherapist { get; set; }
        public decimal ExtrasTotal { get; set; }
        public decimal OvertimeTotal { get; set; }
        public decimal Net { get; set; }
        public decimal Received { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal? PaidAmount { get; set; } = 0m;
        public decimal RefundedAmount { get; set; }
        public decimal? Balance { get; set; } = 0m;
        public decimal Outstanding { get; set; }
        public decimal ClinicShare { get; set; }
        public decimal TherapistShare { get; set; }
        public decimal OverallBalance { get; set; }
        public bool CanPay { get; set; }
        public string Explanation { get; set; } = "";
        public decimal AdjustmentsTotal { get; set; }
        public decimal JournalAdjustmentTotal { get; set; }
        public decimal AdjustedTherapistShare { get; set; }
        public List<PeriodContractRate> ContractRates { get; set; } = new();
        public int SelfBookedSessionCount { get; set; }
        public decimal SelfBookedRevenue { get; set; }
        public decimal SelfBookedTherapistShare { get; set; }
    }

    /// <summary>
    /// One line behind a row. SessionId, AppointmentId and PaymentId are each nullable, so an item
    /// can carry any subset of them. ItemKey and ItemType, which defaults to "session", are never
    /// null on a new instance.
    /// </summary>
    public sealed class ShareReportItemDto
    {
        public string ItemKey { get; set; } = "";
        public string ItemType { get; set; } = "session";
        public int? SessionId { get; set; }
        public int? AppointmentId { get; set; }
        public int? PaymentId { get; set; }
        public DateTime Date { get; set; }
        public int ClientId { get; set; }
        public string ClientName { get; set; } = "";
        public int TherapistId { get; set; }
        public string TherapistName { get; set; } = "";
        /// <summary>
        /// On a new instance the second-therapist id and name are null, SecondTherapistShare is 0
        /// and RoleInSession keeps its "primary" default.
        /// </summary>
        public int? SecondTherapistId { get; set; }
        public string? SecondTherapistName { get; set; }
        public string RoleInSession { get; set; } = "primary";
        public decimal? ClinicPercent { get; set; }
        public decimal? TherapistPercent { get; set; }
        public decimal? PrimarySplitPercent { get; set; }
        public decimal Gross { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal DiscountBoth { get; set; }
        public decimal DiscountClinic { get; set; }
        public decimal DiscountTherapist { get; set; }
        public decimal ExtrasTotal { get; set; }
        public decimal OvertimeCharge { get; set; }
        public decimal Net { get; set; }
        public decimal Received { get; set; }
        public decimal RefundedAmount { get; set; }
        public decimal Outstanding { get; set; }
        public decimal PackageCovered { get; set; }
        public decimal TherapistShare { get; set; }
        public decimal SecondTherapistShare { get; set; }
        public decimal TotalTherapistShare { get; set; }
        public decimal ClinicShare { get; set; }
        public string Status { get; set; } = "";
        public string StatusLabel { get; set; } = "";
        /// <summary>
        /// ContractType, DiscountBearer and Status each pair with a *Label string that starts
        /// empty, while RegisteredBy has no label. The defaults are "percent", "both", "" and
        /// "clinic".
        /// </summary>
        public string ContractType { get; set; } = "percent";
        public string ContractTypeLabel { get; set; } = "";
        public string DiscountBearer { get; set; } = "both";
        public string DiscountBearerLabel { get; set; } = "";
        public string RegisteredBy { get; set; } = "clinic";
        public bool IsManualOverride { get; set; }
        public List<ShareReportReceiptDto> Receipts { get; set; } = new();
        public string Explanation { get; set; } = "";
    }

    /// <summary>
    /// A payment applied to an item, carrying its own clinic and therapist split. OriginalReceived,
    /// RefundedAmount and Received are stored separately; nothing here derives one from another.
    /// </summary>
    public sealed class ShareReportReceiptDto
    {
        public int PaymentId { get; set; }
        public DateTime PaymentDate { get; set; }
        public string PaymentType { get; set; } = "";
        public decimal OriginalReceived { get; set; }
        public decimal RefundedAmount { get; set; }
        public decimal Received { get; set; }
        public string Source { get; set; } = "";
        public string SourceLabel { get; set; } = "";
        public int TherapistId { get; set; }
        public string TherapistName { get; set; } = "";
        public int? SecondTherapistId { get; set; }
        public string? SecondTherapistName { get; set; }
        public decimal ClinicShare { get; set; }
        public decimal TherapistShare { get; set; }
        public decimal SecondTherapistShare { get; set; }
        public string DiscountBearer { get; set; } = "both";
        public decimal DiscountAmount { get; set; }
        public decimal DiscountBasisGross { get; set; }
        public string RegisteredBy { get; set; } = "clinic";
        public string PaymentMethod { get; set; } = "";
        public string PaymentMethodDisplay { get; set; } = "";
        /// <summary>
        /// These nullable percents and Original*Share values start null, whereas the non-nullable
        /// shares above start at 0, so an unset value cannot be mistaken for a zero share.
        /// </summary>
        public decimal? ClinicPercent { get; set; }
        public decimal? PrimarySplitPercent { get; set; }
        public decimal? OriginalClinicShare { get; set; }
        public decimal? OriginalTherapistShare { get; set; }
        public decimal? OriginalSecondShare { get; set; }
    }

    /// <summary>
    /// Id is a string and JournalEntryId a separate nullable int, so an adjustment need not
    /// reference a journal entry. Amount, TherapistId and both month fields are nullable here;
    /// MonthlyShareAdjustmentDto instead uses an int Id, a non-nullable Amount and empty-string
    /// month defaults.
    /// </summary>
    public sealed class ShareReportAdjustmentDto
    {
        public string Id { get; set; } = "";
        public int? JournalEntryId { get; set; }
        public DateTime Date { get; set; }
        public string Kind { get; set; } = "";
        public string KindLabel { get; set; } = "";
        public int? TherapistId { get; set; }
        public string TherapistName { get; set; } = "";
        public string Notes { get; set; } = "";
        public decimal? Amount { get; set; }
        public string? EarningMonth { get; set; }
        public string? SettlementMonth { get; set; }
    }

    /// <summary>
    /// Keyed by a Guid, unlike the int TherapistId in rows and items, so options cannot be matched
    /// to rows by id using these types alone.
    /// </summary>
    public sealed class ShareReportTherapistOptionDto
    {
        public Guid TherapistLocalId { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class ShareReportReconciliationItemDto
    {
        public int PaymentId { get; set; }
        public DateTime Date { get; set; }
        public decimal Received { get; set; }
        public string Reason { get; set; } = "";
        public int TherapistId { get; set; }
        public int? SecondTherapistId { get; set; }
    }

    // ───────────────────────── DTOs: التقرير الشهري للمعالجات ─────────────────────────

    public sealed class TherapistMonthlyReportDto
    {
        public string Month { get; set; } = "";          // YYYY-MM — العرض
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public List<TherapistMonthlyRowDto> Rows { get; set; } = new();
        /// <summary>
        /// A string-keyed map instead of fixed properties, so whoever fills it decides which totals
        /// exist. Reading an absent key through the indexer throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, decimal> Totals { get; set; } = new();
    }

    public sealed class TherapistMonthlyRowDto
    {
        public int TherapistId { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; }
        public int SessionCount { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal ClinicShare { get; set; }
        public decimal TherapistShare { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal Balance { get; set; }
        public decimal OverallBalance { get; set; }
        public bool CanPay { get; set; }
        public decimal AdjustmentTotal { get; set; }
        public decimal AdjustedTherapistShare { get; set; }
        public List<TherapistMonthlyPayoutDto> Payouts { get; set; } = new();
        public List<TherapistMonthlyPayoutDto> UnallocatedPayouts { get; set; } = new();
        public List<TherapistMonthlyPayoutDto> CancelledPayouts { get; set; } = new();
        public List<MonthlyShareAdjustmentDto> Adjustments { get; set; } = new();
        public List<PeriodContractRate> ContractRates { get; set; } = new();
    }

    public sealed class MonthlyShareAdjustmentDto
    {
        public int Id { get; set; }
        public decimal Amount { get; set; }
        public string Month { get; set; } = "";
        public string EarningMonth { get; set; } = "";
        public string SettlementMonth { get; set; } = "";
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// One monthly payout. CanCancelRegistration carries JsonIgnore, so it is evaluated in code and
    /// never written to or read from JSON.
    /// </summary>
    public sealed class TherapistMonthlyPayoutDto
    {
        public int Id { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Nullable. A null CashAmount fails both the "is &gt; 0" test and the sum comparison,
        /// which blocks cancellation.
        /// </summary>
        public decimal? CashAmount { get; set; }
        public string Status { get; set; } = "";
        public bool IsDeleted { get; set; }
        public bool CanCancel { get; set; }
        public DateTime PaidAt { get; set; }
        public string? PaymentMethod { get; set; }
        public string? ReferenceNumber { get; set; }
        /// <summary>
        /// Cancellation also requires Version of at least 1, a non-default PaidAt, and a Status
        /// that is non-blank and not "cancelled" in any letter case.
        /// </summary>
        public int Version { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        /// <summary>
        /// Nullable map of keys to whole-number amounts. For cancellation it must hold 1 to 120
        /// entries, each non-zero with a magnitude of at most one trillion, and their decimal sum
        /// must equal CashAmount exactly. Entries of 300 and 200 with CashAmount 500 pass;
        /// CashAmount 500.50, or an added entry of 0, fails.
        /// </summary>
        public Dictionary<string, long>? MonthlyAllocations { get; set; }

        /// <summary>
        /// إلغاء الدفعة الشهرية لا يعيد الأقساط إلى «مستحقة» وحدها؛ بل يحذف عملية
        /// التسوية المستقلة، فيعود رصيد المعالج الشهري كما كان قبل الدفع.
        /// لا نسمح بالإلغاء إلا لدفعة مكتملة بتسوية صالحة تطابق محصلتها السجلية.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool CanCancelRegistration => CanCancel && !IsDeleted && Version >= 1 &&
            CashAmount is > 0 && PaidAt != default &&
            !string.IsNullOrWhiteSpace(Status) &&
            !String.Equals(Status, "cancelled", StringComparison.OrdinalIgnoreCase) &&
            MonthlyAllocations is { Count: > 0 and <= 120 } && AllocationsAreBounded() &&
            MonthlyAllocations.Values.Sum(v => (decimal)v) == CashAmount;

        /// <summary>
        /// Checks allocations one by one and stops at the first bad one. Each key goes to
        /// MonthlySettlementAllocation.Bounds; an ArgumentException, FormatException or
        /// InvalidOperationException from it becomes false, and any other exception propagates.
        /// Precondition: MonthlyAllocations must be non-null, which CanCancelRegistration
        /// guarantees by running its pattern check before this call under &amp;&amp;.
        /// </summary>
        private bool AllocationsAreBounded()
        {
            try
            {
                foreach (var allocation in MonthlyAllocations!)
                {
                    ClinicManager.Core.Helpers.MonthlySettlementAllocation.Bounds(allocation.Key);
                    // Casting to decimal before Math.Abs avoids the OverflowException that
                    // Math.Abs throws for long.MinValue.
                    if (allocation.Value == 0 || Math.Abs((decimal)allocation.Value) > 1_000_000_000_000)
                        return false;
                }
                // This comparison with CashAmount makes the helper's result independent of the
                // caller's own later check.
                return MonthlyAllocations.Values.Sum(v => (decimal)v) == CashAmount;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>إلغاء الدفعة الشهرية اصطدم بتغيير السجلات البشرية أو المالية؛ التزامن ليس خطأ داخلياً.</summary>
    public sealed class TherapistMonthlyCancellationConflictException : InvalidOperationException
    {
        /// <summary>
        /// Because it derives from InvalidOperationException, handlers for that base type also
        /// catch this conflict. The inner exception is optional and is forwarded to the base
        /// constructor.
        /// </summary>
        public TherapistMonthlyCancellationConflictException(string message, Exception? inner = null)
            : base(message, inner) { }
    }

    /// <summary>
    /// MonthlyAllocations is non-nullable here and starts as an empty map, unlike
    /// TherapistMonthlyPayoutDto, where it may be null. LocalId is an optional Guid alongside the
    /// int Id.
    /// </summary>
    public sealed class TherapistMonthlyPayoutResultDto
    {
        public int Id { get; set; }
        public Guid? LocalId { get; set; }
        public decimal AmountPaid { get; set; }
        public DateTime PaidAt { get; set; }
        public string Status { get; set; } = "";
        public int Version { get; set; }
        public bool IsDeleted { get; set; }
        public Dictionary<string, long> MonthlyAllocations { get; set; } = new();
    }
}
