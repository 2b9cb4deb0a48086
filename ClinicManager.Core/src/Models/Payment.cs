using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

/// <summary>
/// Model of financial payment
/// </summary>
public class Payment : ISyncable
{
    /// <summary>
    /// Any combination of the link ids below may be null; CalculateShares reads TherapistId,
    /// SessionId, AppointmentId and ServiceId to pick the clinic percent.
    /// </summary>
    public int Id { get; set; }
    public int ClientId { get; set; }
    public int? SessionId { get; set; }
    public int? AppointmentId { get; set; }
    public int? SessionPackageId { get; set; }
    public int? PsychTestChargeId { get; set; }
    public int? TherapistId { get; set; }
    public int? ServiceId { get; set; }

    // ==================== workshop relink (in-memory only) ====================
    //
    // A workshop payment whose internal registration was deleted has no
    // Appointment/Service to re-link to. These two properties carry the
    // caller's one-time decision ("my link is the new destination, here is
    // the operation id") into SetAppointmentIdAsync without a schema
    // change. Null for every other caller — an ordinary payment update
    // never relinks anything.

    /// <summary>
    /// When the link above points at a deleted workshop registration: the
    /// local id of whichever registration is live now (the replacement or
    /// the legacy one). The scope owner's choice — never derived. Null for
    /// an ordinary orphaned-link repair that keeps its existing service.
    /// </summary>
    [NotMapped]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? RelinkDestinationLocalId { get; set; }

    /// <summary>
    /// The operation id the destination payment carries, if any (registration
    /// through the canonical boundary does); null for a legacy destination
    /// with no operation id of its own. Never derived — a destination whose
    /// operation id disagrees with this is left untouched.
    /// </summary>
    [NotMapped]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? RelinkOperationId { get; set; }

    /// <summary>
    /// Amount is the discount base for CalculateShares unless DiscountBasisGross overrides it.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Serialized as "discount", not by property name; keep this name stable for sync payloads.
    /// </summary>
    [JsonPropertyName("discount")]
    public decimal? DiscountAmount { get; set; }
    public decimal? DiscountPercent { get; set; }

    /// <summary>
    /// Stable machine-readable reason category for a discount (e.g.
    /// initial_evaluation, sports, found_us_social_media) — see
    /// DiscountReasonCatalog. Null when the discount carries no reason
    /// (e.g. imported/legacy data).
    /// </summary>
    public string? DiscountReasonCode { get; set; }

    /// <summary>
    /// Free-text detail for a DiscountReasonCode of "other"; may also add
    /// context to a catalog code. Null when none was entered.
    /// </summary>
    public string? DiscountReasonText { get; set; }

    /// <summary>
    /// The gross amount the discount was taken from, when it differs from
    /// Amount. Null when Amount itself is the base (the common case) — set
    /// only transiently on a prepared payment, for income incidence
    /// (CalculateShares).
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public decimal? DiscountBasisGross { get; set; }

    /// <summary>
    /// The discount's own value when it differs from DiscountAmount.
    /// Null when DiscountAmount itself is the discount's value (the common
    /// case) — set only transiently on a prepared payment, for income
    /// incidence (CalculateShares).
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public decimal? DiscountBasisValue { get; set; }

    /// <summary>
    /// Display label for DiscountBearer; never persisted or synced.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public string DiscountBearerDisplay => DiscountIncidence.Label(DiscountBearer);

    /// <summary>
    /// FinalAmount is what shares are split from, and refunds are measured against it.
    /// </summary>
    public decimal FinalAmount { get; set; }

    /// <summary>
    /// Serialized as "refunded_amount". EffectiveAmount floors at zero: FinalAmount 1000 with
    /// RefundedAmount 1200 gives 0, not -200.
    /// </summary>
    [JsonPropertyName("refunded_amount")]
    public decimal RefundedAmount { get; set; }

    /// <summary>
    /// Residual discharging power of the patient's outstanding balance in respect of this settlement
    /// (FinalAmount minus whatever refunds have since discharged it). Total and settlement remain
    /// immutable; only this projection tracks refunds.
    /// </summary>
    public decimal EffectiveAmount => Math.Max(0m, FinalAmount - RefundedAmount);

    /// <summary>
    /// These are outputs of CalculateShares / CalculateSplitShares; set them through those methods
    /// to keep them consistent.
    /// </summary>
    public decimal? ClinicSharePercent { get; set; }
    public decimal? ClinicAmount { get; set; }
    public decimal? TherapistAmount { get; set; }
    public int? SecondTherapistId { get; set; }
    public decimal? TherapistSharePercent { get; set; }
    public decimal? SecondTherapistAmount { get; set; }
    public string PaymentType { get; set; } = "session";
    /// <summary>
    /// Who bears the discount reflected in this payment's stored amounts.
    /// Defaults to "both" (a shared discount — the historically universal case,
    /// and the only answer for any payment written before this axis existed).
    /// Structural only, like PaymentType: never user-adjustable, set from what
    /// the caller actually discounted (see WorkshopPaymentIncidence). Separate
    /// from any revenue-sharing percentage (ClinicSharePercent).
    /// </summary>
    public string DiscountBearer { get; set; } = "both";
    public string PaymentMethod { get; set; } = "cash";
    public string Status { get; set; } = "pending";
    public DateTime PaymentDate { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? ReceiptNumber { get; set; }
    public string? Notes { get; set; }
    public int? RefundId { get; set; }
    public bool IsVerified { get; set; }
    public int? VerifiedByUserId { get; set; }
    public DateTime? VerifiedAt { get; set; }
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public int CreatedById { get; set; }
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
    public int? ModifiedByUserId { get; set; }

    // Sync Fields

    /// <summary>
    /// Globally unique identity for sync.
    /// </summary>
    public Guid LocalId { get; set; } = Guid.NewGuid();

    public DateTime? LastSyncedAt { get; set; }

    /// <summary>
    /// New rows start Pending so sync picks them up.
    /// </summary>
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;

    /// <summary>
    /// Version starts at 1 and is also carried on PackageCancelRow.
    /// </summary>
    public int Version { get; set; } = 1;

    public bool IsDeleted { get; set; }

    // Navigation Properties
    public Client? Client { get; set; }
    public Session? Session { get; set; }
    public Appointment? Appointment { get; set; }
    public SessionPackage? SessionPackage { get; set; }
    public Therapist? Therapist { get; set; }
    public Therapist? SecondTherapist { get; set; }
    public ClinicalService? Service { get; set; }
    public Refund? Refund { get; set; }

    #region Helper Properties

    /// <summary>
    /// Farsi display name of payment type
    /// </summary>
    public string PaymentTypeDisplay => PaymentType switch
    {
        "session" => "جلسه",
        "package" => "پکیج",
        "package_deposit" => "بیعانه پکیج",
        "package_installment" => "قسط پکیج",
        "deposit" => "بیعانه",
        "service" => "خدمت",
        "psych_test" => "آزمون روان‌سنجی",
        "other" => "سایر",
        "write_off" => "بخشودگی بدهی",
        _ => PaymentType
    };

    /// <summary>
    /// Farsi display name of payment method
    /// </summary>
    public string PaymentMethodDisplay => PaymentMethod switch
    {
        "cash" => "نقدی",
        "card" => "کارت بانکی",
        "transfer" => "کارت به کارت",
        "pos" => "کارتخوان",
        "cheque" => "چک",
        "online" => "پرداخت آنلاین",
        _ => PaymentMethod
    };

    /// <summary>
    /// Farsi display name of payment status
    /// </summary>
    public string StatusDisplay => Status switch
    {
        "pending" => "در انتظار تأیید",
        "completed" => "پرداخت شده",
        "cancelled" => "لغو شده",
        "refunded" => "بازگشت داده شده",
        "partially_refunded" => "بازگشت جزئی",
        "partial" => "پرداخت جزئی",
        _ => Status
    };

    /// <summary>
    /// Call after FinalAmount, Amount, discount fields and DiscountBearer are set, because the
    /// split reads them all.
    /// </summary>
    public void CalculateShares(decimal clinicSharePercent)
    {
        // Service payments, and unlinked payments whose discount the clinic bears, go 100% to the
        // clinic whatever percent is passed.
        if (ServiceId != null || (TherapistId == null && SessionId == null && AppointmentId == null
            && DiscountBearer == "clinic"))
            clinicSharePercent = 100;

        // The stored percent is the effective one, so it reads 100 when the override above
        // applied.
        ClinicSharePercent = clinicSharePercent;
        // The transient basis values win over Amount/DiscountAmount when present; otherwise a
        // missing discount counts as 0.
        var (clinic, therapist) = DiscountIncidence.Receipt(
            FinalAmount, clinicSharePercent, DiscountBearer, DiscountBasisGross ?? Amount,
            DiscountBasisValue ?? DiscountAmount ?? 0m,
            clinicService: ServiceId != null);
        ClinicAmount = clinic;
        TherapistAmount = therapist;
    }

    /// <summary>
    /// حساب سهم‌ها وقتی درمانگر دوم شریک پرداخت است. برای دو نفر درصد «دستی» لازم است
    /// (بدون تطبیق خودکار)؛ اگر گفته نشد ۵۰/۵۰ فرض می‌شود. مالِ باقیماندهٔ سمت کلینیک
    /// تغییر نمی‌کند.
    /// </summary>
    /// <param name="secondTherapistId">شاناسهٔ درمانگر دوم یا null برای یک درمانگر.</param>
    /// <param name="primaryPercent">درصدی که درمانگر اصلی می‌گیرد (مانده به درمانگر دوم).</param>
    /// <param name="secondPercent">درصدی که درمانگر دوم می‌گیرد (مانده به درمانگر اصلی).</param>
    public void CalculateSplitShares(decimal clinicSharePercent, int? secondTherapistId = null,
        decimal? primaryPercent = null, decimal? secondPercent = null)
    {
        // Base shares are always recomputed first, so the two-therapist split divides a fresh
        // TherapistAmount.
        CalculateShares(clinicSharePercent);

        // Without a second therapist, any earlier split is cleared and the second amount is 0, not
        // null.
        if (secondTherapistId == null)
        {
            SecondTherapistId = null;
            TherapistSharePercent = null;
            SecondTherapistAmount = 0;
            return;
        }

        // Validation runs after CalculateShares, so a throw here leaves
        // ClinicAmount/TherapistAmount already updated.
        if (TherapistId == null)
            throw new ArgumentException("برای تقسیم سهم بین دو درمانگر، درمانگر اصلی پرداخت باید مشخص باشد");
        if (secondTherapistId == TherapistId)
            throw new ArgumentException("درمانگر دوم نمی‌تواند همان درمانگر اصلی باشد");

        decimal firstPercent;
        // Supplying only one percent is an error; supplying neither means 50/50.
        if (primaryPercent != null || secondPercent != null)
        {
            if (primaryPercent == null || secondPercent == null)
                throw new ArgumentException("برای تقسیم سهم دو درمانگر، درصد هر دو نفر باید مشخص شود");
            // Each percent must be strictly between 0 and 100; a 100/0 split is rejected, so each
            // therapist always gets a share.
            if (primaryPercent <= 0 || primaryPercent >= 100 || secondPercent <= 0 || secondPercent >= 100)
                throw new ArgumentException("درصد سهم هر درمانگر باید بین ۰ تا ۱۰۰ باشد");
            // Exact decimal comparison: 60.5 + 39.5 passes, 33.33 + 66.66 fails.
            if (primaryPercent + secondPercent != 100)
                throw new ArgumentException($"مجموع درصدهای دو درمانگر باید دقیقاً ۱۰۰ باشد (الان {primaryPercent + secondPercent})");
            firstPercent = primaryPercent.Value;
        }
        else
        {
            firstPercent = 50;
        }

        // The second share is rounded to whole units and the primary keeps the remainder
        // implicitly, so the parts always sum to TherapistAmount. Example: 1001 at 60% primary
        // gives 400.4, rounded to 400 for the second therapist.
        var therapistTotal = TherapistAmount ?? 0;
        // AwayFromZero makes x.5 round up: 1001 at 50% gives 500.5, rounded to 501.
        var secondShare = Math.Round(therapistTotal * (100 - firstPercent) / 100, 0, MidpointRounding.AwayFromZero);
        // Clamp keeps the second share within 0..therapistTotal, even for a negative or odd total.
        if (secondShare > therapistTotal) secondShare = therapistTotal;
        else if (secondShare < 0) secondShare = 0;

        // Fields are written only after all validation passes.
        SecondTherapistId = secondTherapistId;
        TherapistSharePercent = firstPercent;
        SecondTherapistAmount = secondShare;
    }

    /// <summary>
    /// نام بیمار برای نمایش
    /// </summary>
    public string? ClientName => Client?.FullName;

    /// <summary>
    /// نام درمانگر برای نمایش
    /// </summary>
    public string? TherapistName => Therapist?.FullName;

    /// <summary>
    /// مبلغ فرمت شده
    /// </summary>
    public string AmountFormatted => $"{FinalAmount:N0} تومان";

    /// <summary>
    /// رنگ badge وضعیت
    /// </summary>
    public string StatusBadge => Status switch
    {
        "completed" => "Success",
        "pending" => "Warning",
        "cancelled" => "Danger",
        "refunded" => "Info",
        "partially_refunded" => "Info",
        _ => "Default"
    };

    /// <summary>
    /// آیا در انتظار تایید است؟
    /// </summary>
    public bool IsPending => Status == "pending";

    /// <summary>
    /// نمایش وضعیت تایید
    /// </summary>
    public string VerificationStatusDisplay => IsVerified
        ? $"تایید شده در {(VerifiedAt.HasValue ? FormatPersianDateTime(VerifiedAt.Value) : "")}"
        : "در انتظار تایید";

    /// <summary>
    /// آیا این پرداخت بازپرداخت شده؟
    /// </summary>
    public bool IsRefunded => Status == "refunded" || Status == "partially_refunded" || RefundedAmount > 0;

    /// <summary>
    /// Shows Persian calendar date but Gregorian clock time from dt, which is not converted to any
    /// other zone.
    /// </summary>
    private static string FormatPersianDateTime(DateTime dt)
    {
        var pc = new System.Globalization.PersianCalendar();
        int year = pc.GetYear(dt);
        int month = pc.GetMonth(dt);
        int day = pc.GetDayOfMonth(dt);
        return $"{year:D4}/{month:D2}/{day:D2} {dt:HH:mm}";
    }

    #endregion
}

/// <summary>
/// Model for tracking change history of a payment
/// </summary>
public class PaymentAuditLog
{
    /// <summary>
    /// Action values are lower-case strings matched exactly by ActionDisplay and ActionBadge;
    /// unknown values show as raw text with a Default badge.
    /// </summary>
    public int Id { get; set; }
    public int PaymentId { get; set; }
    public string Action { get; set; } = "created"; // created, modified, verified, cancelled, refunded, deleted
    public string? OldValues { get; set; } // JSON
    public string? NewValues { get; set; } // JSON
    public string? ChangedFields { get; set; } // JSON
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public DateTime ActionAt { get; set; } = ClinicClock.Now;
    public string? IpAddress { get; set; }
    public string? Description { get; set; }

    // Navigation property
    public Payment? Payment { get; set; }

    #region Helper Properties

    /// <summary>
    /// Farsi display name of action
    /// </summary>
    public string ActionDisplay => Action switch
    {
        "created" => "ایجاد",
        "modified" => "ویرایش",
        "verified" => "تایید",
        "cancelled" => "لغو",
        "refunded" => "استرداد",
        "deleted" => "حذف",
        _ => Action
    };

    /// <summary>
    /// Badge color of action
    /// </summary>
    public string ActionBadge => Action switch
    {
        "created" => "Success",
        "modified" => "Info",
        "verified" => "Primary",
        "cancelled" => "Danger",
        "refunded" => "Warning",
        "deleted" => "Danger",
        _ => "Default"
    };

    #endregion
}

/// <summary>
/// Shared accounting filter for forgiveness settlements.
/// "Issued" must be determined by an exact type comparison:
/// partial payment, deposit and refund remain issued normally.
/// </summary>
public static class PaymentRevenueFilter
{
    /// <summary>
    /// Excludes debt-forgiveness settlements from every issued-revenue total or list.
    /// Once excluded, they never affect income, verified income, refunds or package/client relation totals.
    /// </summary>
    public static IQueryable<Payment> ExcludingForgiveness(this IQueryable<Payment> source)
        => source.Where(p => p.PaymentType != "write_off" && p.PaymentType != "debt");

    /// <summary>
    /// Excludes forgiveness when the set has already been materialized in memory.
    /// </summary>
    public static IEnumerable<Payment> ExcludingForgiveness(this IEnumerable<Payment> source)
        => source.Where(p => p.PaymentType != "write_off" && p.PaymentType != "debt");

    /// <summary>
    /// Excludes a workshop's own money from every "how much has this clinic issued" total/list
    /// by type alone — never by joining to the client: a stale/forged client_id on a workshop
    /// payment can point at a completely unrelated person, and this extension must not be able
    /// to silently drop their unrelated revenue just because the number happened to collide.
    /// Never call this on a forensic/destructive path (delete/recount/hard-delete-other) —
    /// those deliberately never go through a type filter at all; see
    /// PaymentService.GetWorkshopPaymentIdsAsync's header.
    /// </summary>
    public static IQueryable<Payment> ExcludingWorkshopType(this IQueryable<Payment> source)
        => source.Where(p => p.PaymentType != "workshop");

    /// <inheritdoc cref="ExcludingWorkshopType(IQueryable{Payment})"/>
    public static IEnumerable<Payment> ExcludingWorkshopType(this IEnumerable<Payment> source)
        => source.Where(p => p.PaymentType != "workshop");

    /// <summary>
    /// Like <see cref="ExcludingWorkshopType"/>, but also excludes any payment id present in
    /// <paramref name="workshopPaymentIds"/> — the linkage-derived ground truth
    /// (PaymentService.GetWorkshopPaymentIdsAsync). Use this, not the type-only overload, on a
    /// path that must also see a payment whose type has drifted away from 'workshop' entirely
    /// (an orphan, or a reassigned/converted row keeping its old workshop-side link): type alone
    /// would silently start counting that payment as a normal clinic receipt again, and
    /// double-count it alongside whatever the workshop/cost-pool side already reports.
    /// </summary>
    public static IQueryable<Payment> ExcludingWorkshopMoney(this IQueryable<Payment> source, IQueryable<int> workshopPaymentIds)
        => source.Where(p => p.PaymentType != "workshop" && !workshopPaymentIds.Contains(p.Id));
}

/// <summary>
/// Delivery settlement criterion from the client/income perspective.
/// A refund remains income but pending/cancelled/deleted never become money already owed.
/// </summary>
public static class PaymentSettlement
{
    /// <summary>
    /// Statuses that actually discharge what the patient owes.
    /// Pending (correction), cancelled and deleted remain outstanding values.
    /// </summary>
    public static readonly IReadOnlyList<string> SettledStatuses =
        new[] { "completed", "partial", "partially_refunded" };

    /// <summary>
    /// Gross income statuses = delivered money regardless of later refunds.
    /// Excludes pending/cancelled/deleted without relying on fragile nonequality predicates.
    /// </summary>
    public static readonly IReadOnlyList<string> GrossIncomeStatuses =
        new[] { "completed", "partial", "partially_refunded", "refunded" };

    /// <summary>
    /// Must match SettledStatuses and the OnlySettled query; "refunded" is excluded because nothing
    /// is left to discharge.
    /// </summary>
    public static bool IsSettled(string? status)
        => status == "completed" || status == "partial" || status == "partially_refunded";

    /// <summary>
    /// A partially_refunded payment of 1000 with 300 refunded settles 700; pending counts 0.
    /// </summary>
    public static decimal SettledAmount(Payment p)
        => IsSettled(p.Status) ? Math.Max(0m, p.FinalAmount - p.RefundedAmount) : 0m;

    /// <summary>
    /// Written as explicit equality rather than list Contains, which keeps the predicate
    /// translatable by EF; keep it in step with IsSettled.
    /// </summary>
    public static IQueryable<Payment> OnlySettled(this IQueryable<Payment> source)
        => source.Where(p => p.Status == "completed" || p.Status == "partial" || p.Status == "partially_refunded");

    /// <summary>
    /// Gross delivered/issued amount independent of residual discharging state.
    /// </summary>
    public static IQueryable<Payment> OnlyGrossIncome(this IQueryable<Payment> source)
        => source.Where(p => p.Status == "completed" || p.Status == "partial"
            || p.Status == "partially_refunded" || p.Status == "refunded");

    /// <summary>
    /// The in-memory path reuses IsSettled, so both overloads agree.
    /// </summary>
    public static IEnumerable<Payment> OnlySettled(this IEnumerable<Payment> source)
        => source.Where(p => IsSettled(p.Status));

    /// <summary>
    /// Unlike IsSettled, includes "refunded": refunded money still counts as issued gross income.
    /// </summary>
    public static bool IsGrossIncome(string? status)
        => status == "completed" || status == "partial"
           || status == "partially_refunded" || status == "refunded";

    /// <summary>
    /// In-memory counterpart of the query OnlyGrossIncome; both lists of statuses must stay
    /// identical.
    /// </summary>
    public static IEnumerable<Payment> OnlyGrossIncome(this IEnumerable<Payment> source)
        => source.Where(p => IsGrossIncome(p.Status));

    /// <summary>
    /// Gross ignores RefundedAmount; a fully refunded 1000 still contributes 1000.
    /// </summary>
    public static decimal GrossIncomeAmount(Payment p)
        => IsGrossIncome(p.Status) ? p.FinalAmount : 0m;
}
