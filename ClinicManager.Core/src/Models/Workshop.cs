/*
 * Defines the workshop records: a Workshop owns its sessions and participant registrations, and
 * each record carries the same sync bookkeeping fields (timestamps, LocalId, SyncStatus, Version,
 * IsDeleted) for ISyncable. Most computed members turn enums and optional fields into Persian
 * display text or colours, and fall back to the enum name or a placeholder when nothing matches.
 * Participant money is derived, not stored: the effective fee is the agreed fee or else the
 * workshop fee, and the remaining amount is that fee minus AmountPaid, floored at zero. Two static
 * catalogues list the allowed certificate style and language ids and map any other id to the
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClinicManager.Core.Time;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Enums;

namespace ClinicManager.Core.Models
{
    public class Workshop : ISyncable
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public string? Description { get; set; }
        public WorkshopType WorkshopType { get; set; } = WorkshopType.General;
        public string? TargetAudience { get; set; }
        public int? MinAge { get; set; }
        public int? MaxAge { get; set; }

        public int? CategoryId { get; set; }
        /// <summary>
        /// FacilitatorName is the free-text fallback that FacilitatorDisplayName uses when the
        /// Facilitator navigation is not loaded.
        /// </summary>
        public int? FacilitatorId { get; set; }
        public int? SecondFacilitatorId { get; set; }
        public string? FacilitatorName { get; set; }
        public string? FacilitatorPhone { get; set; }

        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public decimal? TotalHours { get; set; }
        /// <summary>
        /// TotalSessions defaults to 1 and SessionDurationMinutes to 90; both are stored values,
        /// and neither is counted or computed from the Sessions collection.
        /// </summary>
        public int TotalSessions { get; set; } = 1;
        public int SessionDurationMinutes { get; set; } = 90;
        public string? ScheduleDescription { get; set; }

        public string? Location { get; set; }
        public int? RoomId { get; set; }
        /// <summary>
        /// MaxParticipants is the capacity IsFull compares against; with the default 20, the
        /// twentieth non-deleted participant makes the workshop full.
        /// </summary>
        public int MaxParticipants { get; set; } = 20;
        public int MinParticipants { get; set; } = 5;

        /// <summary>
        /// Fee is the general price; a participant's AgreedFee overrides it, and RemainingAmount
        /// passes this value to Outstanding.
        /// </summary>
        public decimal Fee { get; set; } = 0m;
        public decimal? EarlyBirdFee { get; set; }
        public DateTime? EarlyBirdDeadline { get; set; }

        /// <summary>
        /// New workshops start as Draft, and only Published lets IsRegistrationOpen report true.
        /// </summary>
        public WorkshopStatus Status { get; set; } = WorkshopStatus.Draft;
        public string? Tags { get; set; }
        public bool IsOnline { get; set; }
        public string? OnlineLink { get; set; }
        public string? Mode { get; set; }
        public string? Classification { get; set; }

        public string? CertificateTemplate { get; set; }

        /// <summary>کادر امضای گواهی‌ها به تفکیک کارگاه:
        /// JSON آرایه‌ای از {Caption, Name, SignatureImage, StampImage}
        /// که تصاویر مسیر فایل مطلق دارند. خالی یعنی یک امضای پیش‌فرض.</summary>
        public string? CertificateSignatoriesJson { get; set; }
        /// <summary>شماره مجوز آموزش مداوم کارگاه.</summary>
        public string? CertificateLicenseNumber { get; set; }

        /// <summary>ظاهر گواهی: فقط شناسه‌های CertificateVisualStyles (پیش‌فرض classic).</summary>
        public string CertificateVisualStyle { get; set; } = CertificateVisualStyles.Classic;
        /// <summary>زبان گواهی: fa | fa_en | en (پیش‌فرض فارسی).</summary>
        public string CertificateLanguage { get; set; } = CertificateLanguages.Persian;
        public string? TitleEn { get; set; }
        public string? Prerequisites { get; set; }
        public string? Materials { get; set; }
        public string? ImageUrl { get; set; }

        /// <summary>
        /// These defaults are taken when the object is constructed: both timestamps from
        /// ClinicClock.Now, a fresh LocalId, Pending sync status and Version 1. IsDeleted keeps a
        /// row while marking it removed, and the participant counts below skip such rows.
        /// </summary>
        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
        public DateTime? LastSyncedAt { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; } = false;

        /// <summary>
        /// Navigations are null until loaded, and the collections start as empty lists, so the
        /// display members fall back to free-text fields or placeholders.
        /// </summary>
        public WorkshopCategory? Category { get; set; }
        public Therapist? Facilitator { get; set; }
        public Therapist? SecondFacilitator { get; set; }
        public ICollection<WorkshopSession> Sessions { get; set; } = new List<WorkshopSession>();
        public ICollection<WorkshopParticipant> Participants { get; set; } = new List<WorkshopParticipant>();

        /// <summary>
        /// Any type other than General, including values added later, displays as the specialised
        /// label.
        /// </summary>
        public string TypeDisplay => WorkshopType == WorkshopType.General ? "عمومی" : "تخصصی";

        /// <summary>حالت برگزاری برای نمایش در جدول/چاپ.</summary>
        public string ModeDisplay => ClinicOptions.WorkshopModeDisplay(Mode);

        /// <summary>
        /// Uses the loaded facilitator's FullName first, then the free-text FacilitatorName, then
        /// the unknown placeholder.
        /// </summary>
        public string FacilitatorDisplayName => Facilitator?.FullName ?? FacilitatorName ?? "نامشخص";

        /// <summary>طبقه مخاطب کارگاه برای نمایش.</summary>
        public string ClassificationDisplay => ClinicOptions.WorkshopAudienceDisplay(Classification);
        /// <summary>
        /// Shows a dash whenever the Category navigation is not loaded, even if CategoryId is set.
        /// </summary>
        public string CategoryDisplay => Category?.Name ?? "—";

        /// <summary>
        /// Statuses not listed fall back to the enum member name instead of throwing.
        /// </summary>
        public string StatusDisplay => Status switch
        {
            WorkshopStatus.Draft => "پیش‌نویس",
            WorkshopStatus.Published => "منتشر شده",
            WorkshopStatus.Ongoing => "در حال برگزاری",
            WorkshopStatus.Completed => "تکمیل شده",
            WorkshopStatus.Cancelled => "لغو شده",
            _ => Status.ToString()
        };

        /// <summary>
        /// Hex colour strings per status; any unlisted status gets the same colour as Draft.
        /// </summary>
        public string StatusColor => Status switch
        {
            WorkshopStatus.Draft => "#94A3B8",
            WorkshopStatus.Published => "#3B82F6",
            WorkshopStatus.Ongoing => "#B45309",
            WorkshopStatus.Completed => "#10B981",
            WorkshopStatus.Cancelled => "#EF4444",
            _ => "#94A3B8"
        };

        /// <summary>
        /// Registration is open only for a Published workshop below capacity, so Draft, Ongoing,
        /// Completed and Cancelled workshops are closed whatever the seat count.
        /// </summary>
        public bool IsRegistrationOpen => Status == WorkshopStatus.Published && !IsFull;
        /// <summary>
        /// Counts every participant not marked IsDeleted, whatever its Status. For example, with
        /// MaxParticipants 20, 19 live rows plus 3 deleted rows count as 19, which is not full. A
        /// null collection counts as zero, and MaxParticipants 0 makes the workshop full at once.
        /// </summary>
        public bool IsFull => (Participants?.Count(p => !p.IsDeleted) ?? 0) >= MaxParticipants;
        /// <summary>
        /// Uses the same filter as IsFull, so this count reaches MaxParticipants exactly when
        /// IsFull is true.
        /// </summary>
        public int CurrentParticipantCount => Participants?.Count(p => !p.IsDeleted) ?? 0;
    }

    /// <summary>
    /// WorkshopId ties a session to its Workshop, and Attendances holds the per-participant
    /// attendance rows for this session.
    /// </summary>
    public class WorkshopSession : ISyncable
    {
        public int Id { get; set; }
        public int WorkshopId { get; set; }
        public int SessionNumber { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public DateTime SessionDate { get; set; }
        /// <summary>
        /// Start and end are kept as TimeSpan values alongside SessionDate rather than as full
        /// timestamps.
        /// </summary>
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public string? Location { get; set; }
        public WorkshopSessionStatus Status { get; set; } = WorkshopSessionStatus.Scheduled;
        public string? Notes { get; set; }

        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
        public DateTime? LastSyncedAt { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; } = false;

        public Workshop? Workshop { get; set; }
        public ICollection<WorkshopAttendance> Attendances { get; set; } = new List<WorkshopAttendance>();

        public string StatusDisplay => Status switch
        {
            WorkshopSessionStatus.Scheduled => "برنامه‌ریزی شده",
            WorkshopSessionStatus.InProgress => "در حال برگزاری",
            WorkshopSessionStatus.Completed => "تکمیل شده",
            WorkshopSessionStatus.Cancelled => "لغو شده",
            _ => Status.ToString()
        };
    }

    /// <summary>
    /// One person's registration in one workshop; the person may be a linked Client or may be
    /// entered only by name and phone.
    /// </summary>
    public class WorkshopParticipant : ISyncable
    {
        public int Id { get; set; }
        public int WorkshopId { get; set; }
        /// <summary>
        /// ClientId is optional, so FullName and Phone carry the identity when no client is linked.
        /// </summary>
        public int? ClientId { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string? Email { get; set; }
        public string? NationalId { get; set; }
        public int? Age { get; set; }
        public string? Gender { get; set; }

        public ParticipantStatus Status { get; set; } = ParticipantStatus.Registered;
        public ParticipantPaymentStatus PaymentStatus { get; set; } = ParticipantPaymentStatus.Pending;
        /// <summary>
        /// AmountPaid drives both RemovalActionLabel and Outstanding. With no installment plan and
        /// nothing paid, the label offers plain removal, while any positive payment or an active
        /// plan switches it to cancelling the registration. RemovalActionLabel is NotMapped and
        /// JsonIgnore, so it is neither a database column nor serialised.
        /// </summary>
        public decimal AmountPaid { get; set; } = 0m;

        /// <summary>عضو پلن قسطی فعال دارد.</summary>
        public bool HasInstallmentPlan { get; set; }

        /// <summary>پیام/عنوان UI حذف یا لغوِ عضو کارگاه.
        /// اگر پلن قسطی داشته باشد یا مبلغی پرداخت کرده باشد «حذف» معنا ندارد،
        /// باید «لغو ثبت‌نام» نمایش داده شود.</summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        [System.Text.Json.Serialization.JsonIgnore]
        public string RemovalActionLabel =>
            !HasInstallmentPlan && AmountPaid <= 0m ? "حذف" : "لغو ثبت‌نام";

        /// <summary>شهریهٔ توافق‌شدهٔ این عضو.
        /// خالی = شهریهٔ عمومی کارگاه.</summary>
        public decimal? AgreedFee { get; set; }

        /// <summary>شهریهٔ مؤثر این عضو (توافق‌شده یا، در غیاب آن، عمومی کارگاه).</summary>
        public decimal EffectiveFee(decimal workshopFee)
            => AgreedFee ?? workshopFee;

        /// <summary>مانده قابل مطالبه: شهریهٔ مؤثر منهای آنچه واقعاً پرداخت شده.</summary>
        public decimal Outstanding(decimal workshopFee)
            => Math.Max(0m, EffectiveFee(workshopFee) - AmountPaid);

        public int? PaymentId { get; set; }

        /// <summary>
        /// Certificates start NotIssued, and CertificateIssued is true only for Issued, so Eligible
        /// and Revoked both read false.
        /// </summary>
        public CertificateStatus CertificateStatus { get; set; } = CertificateStatus.NotIssued;
        public string? CertificateNumber { get; set; }
        public DateTime? CertificateDate { get; set; }

        public string? Notes { get; set; }

        /// <summary>
        /// RegistrationDate gets the same construction-time default as CreatedAt, but it is a
        /// separate field and can be set to another date.
        /// </summary>
        public DateTime RegistrationDate { get; set; } = ClinicClock.Now;
        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
        public DateTime? LastSyncedAt { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; } = false;

        public Workshop? Workshop { get; set; }
        public Client? Client { get; set; }
        public ICollection<WorkshopAttendance> Attendances { get; set; } = new List<WorkshopAttendance>();

        /// <summary>
        /// Uses the Client's name whenever the Client navigation is loaded, and ignores the locally
        /// stored FullName in that case.
        /// </summary>
        public string DisplayName => Client != null ? Client.FullName : FullName;
        public bool CertificateIssued => CertificateStatus == CertificateStatus.Issued;

        public string StatusDisplay => Status switch
        {
            ParticipantStatus.Registered => "ثبت‌نام شده",
            ParticipantStatus.Confirmed => "تایید شده",
            ParticipantStatus.Waitlist => "لیست انتظار",
            ParticipantStatus.Cancelled => "لغو شده",
            ParticipantStatus.Completed => "تکمیل شده",
            _ => Status.ToString()
        };

        public string PaymentStatusDisplay => PaymentStatus switch
        {
            ParticipantPaymentStatus.Pending => "در انتظار",
            ParticipantPaymentStatus.Partial => "ناقص",
            ParticipantPaymentStatus.Paid => "پرداخت شده",
            ParticipantPaymentStatus.Refunded => "بازپرداخت شده",
            ParticipantPaymentStatus.Exempted => "معاف",
            _ => PaymentStatus.ToString()
        };

        /// <summary>مانده قابل مطالبه از عضو بر پایه شهریهٔ مؤثر؛ بدون کارگاه بارگذاری‌شده خالی است.</summary>
        public decimal? RemainingAmount => Workshop is null ? null
            : PaymentStatus == ParticipantPaymentStatus.Exempted ? 0m : Outstanding(Workshop.Fee);

        /// <summary>متن مانده پرداخت برای نمایش در گرید اعضا.</summary>
        public string RemainingDisplay
        {
            get
            {
                // RemainingAmount is null when Workshop is not loaded and 0 for Exempted.
                // Otherwise it is Outstanding(Workshop.Fee), which prefers AgreedFee. For example,
                // Fee 2,000,000, AgreedFee 1,500,000 and AmountPaid 500,000 give 1,000,000;
                // AmountPaid 1,800,000 gives 0, not -300,000.
                var remaining = RemainingAmount;
                if (remaining == null)
                    return string.Empty;
                // N0 formats the amount with the current culture's group separators and no decimal
                // places.
                if (remaining.GetValueOrDefault() != 0m)
                    return $"مانده {remaining:N0} تومان";
                // A zero remainder reads as exempt only for Exempted status; every other status
                // with nothing left reads as settled, including Pending on a zero fee.
                return PaymentStatus == ParticipantPaymentStatus.Exempted
                    ? "معاف از پرداخت"
                    : "تسویه شده";
            }
        }

        /// <summary>عضو تسویه شده (پرداخت‌شده یا معاف).</summary>
        public bool PaymentSettled =>
            PaymentStatus == ParticipantPaymentStatus.Paid
            || PaymentStatus == ParticipantPaymentStatus.Exempted;

        public string CertificateStatusDisplay => CertificateStatus switch
        {
            CertificateStatus.NotIssued => "صادر نشده",
            CertificateStatus.Eligible => "واجد شرایط",
            CertificateStatus.Issued => "صادر شده",
            CertificateStatus.Revoked => "ابطال شده",
            _ => CertificateStatus.ToString()
        };
    }

    /// <summary>ظاهر گواهی — فقط این شناسه‌ها مجازند (امن در برابر تزریق فایل).</summary>
    public static class CertificateVisualStyles
    {
        /// <summary>
        /// Ids are lowercase and Normalize matches them exactly, so stored values must use these
        /// spellings.
        /// </summary>
        public const string Classic = "classic"; // رسمی طلایی
        public const string Emerald = "emerald"; // سبز دانش
        public const string Modern = "modern"; // مدرن فیروزه‌ای
        public const string Minimal = "minimal"; // مینیمال سفید/سیاه
        public const string Royal = "royal"; // سلطنتی زرشکی/طلایی
        public const string Aurora = "aurora"; // شفق — بی‌قاب، محوشدگی بنفش
        public const string Terracotta = "terracotta"; // خاک رس — بلوک‌های آجری و ماسه‌ای
        public const string Marine = "marine"; // آبی ژرف — سربرگ و موج
        public const string Botanic = "botanic"; // طبیعت — حلقه گیاهی و برگ

        /// <summary>
        /// Returns the id unchanged when it exactly equals an Id in All, and otherwise returns
        /// Classic; null becomes classic, and so does "Emerald" because of its capital letter.
        /// </summary>
        public static string Normalize(string? id)
            => All.Any(s => s.Id == id) ? id! : Classic;

        /// <summary>
        /// Normalize treats membership in this list as the allow-list, so a new style constant is
        /// accepted only once it is also added here.
        /// </summary>
        public static IReadOnlyList<CertificateStyleInfo> All { get; } =
            [
                new CertificateStyleInfo(Classic, "رسمی طلایی", "سرمه‌ای و طلا — قاب لوکس، مهر کنگره‌دار"),
                new CertificateStyleInfo(Emerald, "سبز دانش", "سبز تیره و برنز — حس آموزشی و طبیعی"),
                new CertificateStyleInfo(Modern, "مدرن فیروزه‌ای", "اسلیت و فیروزه — خطوط هندسی مینیمال"),
                new CertificateStyleInfo(Minimal, "مینیمال", "سیاه‌وسفید — حاشیه نازک، بدون شلوغی"),
                new CertificateStyleInfo(Royal, "سلطنتی", "زرشکی و طلا — جلوه تشریفاتی"),
                new CertificateStyleInfo(Aurora, "شفق", "بنفش و فیروزه‌ای — بدون قاب، محوشدگی نرم"),
                new CertificateStyleInfo(Terracotta, "خاک رس", "آجری و ماسه‌ای — بلوک رنگی نامتقارن، شکل‌های ساده"),
                new CertificateStyleInfo(Marine, "آبی ژرف", "نوار سربرگ سرمه‌ای — موج ملایم در پایین"),
                new CertificateStyleInfo(Botanic, "برگ‌بند", "زیتونی و طلایی کم‌رنگ — حلقه گیاهی دور نام")
            ];
    }

    public sealed record CertificateStyleInfo(string Id, string DisplayName, string Description);

    /// <summary>زبان گواهی.</summary>
    public static class CertificateLanguages
    {
        public const string Persian = "fa";
        public const string Bilingual = "fa_en";
        public const string English = "en";

        /// <summary>
        /// Uses the same exact-match rule as the styles; null or unknown ids fall back to Persian.
        /// </summary>
        public static string Normalize(string? id)
            => All.Any(l => l.Id == id) ? id! : Persian;

        /// <summary>
        /// NeedsEnglish is true for fa_en and en, and HasPersian is true for fa and fa_en. An
        /// unknown id normalises to fa, so it needs no English and has Persian.
        /// </summary>
        public static bool NeedsEnglish(string? id) => Normalize(id) != Persian;
        public static bool HasPersian(string? id) => Normalize(id) != English;

        public static IReadOnlyList<CertificateLanguageInfo> All { get; } =
            [
                new CertificateLanguageInfo(Persian, "فارسی", "همه نوشته‌ها فارسی"),
                new CertificateLanguageInfo(Bilingual, "فارسی و انگلیسی", "عنوان گواهی و عنوان کارگاه به هر دو زبان"),
                new CertificateLanguageInfo(English, "انگلیسی", "همه نوشته‌ها انگلیسی")
            ];
    }

    public sealed record CertificateLanguageInfo(string Id, string DisplayName, string Description);
}
