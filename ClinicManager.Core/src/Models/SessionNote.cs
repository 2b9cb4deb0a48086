using System;
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// یادداشت جلسه بالینی درمانگر - مستندسازی SOAP استاندارد
    /// S = Subjective (گزارش ذهنی مراجع), O = Objective (مشاهدات عینی),
    /// A = Assessment (ارزیابی), P = Plan (برنامه درمان)
    /// فرمت‌های پشتیبانی‌شده: SOAP, DAP, BIRP, FREE
    /// </summary>
    public class SessionNote : ISyncable
    {
        /// <summary>
        /// Keys to the session and therapist this note belongs to; the Session and Therapist
        /// navigations below load these rows.
        /// </summary>
        public int Id { get; set; }
        public int SessionId { get; set; }
        public int TherapistId { get; set; }

        // فرمت یادداشت
        // SOAP: S=Subjective, O=Objective, A=Assessment, P=Plan
        // DAP: D=Description, A=Assessment, P=Plan
        // BIRP: B=Behavior, I=Intervention, R=Response, P=Plan
        // FREE: آزاد
        public string NoteFormat { get; set; } = "SOAP";

        // === SOAP Fields ===
        /// <summary>S: گزارش درمانگر از وضعیت مراجع (چه گفته، احساسات، افکار)</summary>
        public string? Subjective { get; set; }

        /// <summary>O: مشاهدات عینی درمانگر (وضعیت ظاهری، رفتار، تن صدا)</summary>
        public string? Objective { get; set; }

        /// <summary>A: ارزیابی و تحلیل جلسه، تشخیص‌های محتمل</summary>
        public string? Assessment { get; set; }

        /// <summary>P: برنامه درمان آتی - مداخلات، تکالیف، تاریخ بعدی</summary>
        public string? Plan { get; set; }

        // === Clinical Observations ===

        /// <summary>هیجانات گزارش‌شده توسط مراجع</summary>
        public string? ReportedEmotions { get; set; }

        /// <summary>وضعیت خلقی مراجع (normal/depressed/anxious/irritable/euphoric)</summary>
        public string? MoodState { get; set; }

        /// <summary>سطح همکاری مراجع (excellent/good/moderate/poor)</summary>
        public string? CooperationLevel { get; set; }

        /// <summary>وضعیت شناختی (توهم، هذیان، تمرکز و ...)</summary>
        public string? CognitiveState { get; set; }

        /// <summary>نشانه‌های هشدار گزارش شده</summary>
        public string? AlertSymptoms { get; set; }

        /// <summary>امتیاز پیشرفت مراجع در این جلسه (۰-۱۰)</summary>
        public int? ProgressRating { get; set; }

        // === Diagnosis & Treatment ===

        /// <summary>کدهای تشخیصی مرتبط (ICD-10/DSM-5)</summary>
        public string? DiagnosisCodes { get; set; }

        /// <summary>مداخلات درمانی استفاده‌شده در جلسه</summary>
        public string? InterventionsUsed { get; set; }

        /// <summary>تکالیف داده شده به مراجع</summary>
        public string? Homework { get; set; }

        /// <summary>تاریخ جلسه آتی</summary>
        public DateTime? NextSessionDate { get; set; }

        /// <summary>یادداشت‌های تکمیلی</summary>
        public string? AdditionalNotes { get; set; }

        // === Lifecycle ===

        /// <summary>آیا پیش‌نویس است؟</summary>
        public bool IsDraft { get; set; } = true;

        /// <summary>زمان نهایی‌سازی</summary>
        public DateTime? FinalizedAt { get; set; }

        // === Timestamps ===
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// UpdatedAt is set by whoever saves the note. Nothing in this class changes it.
        /// </summary>
        public DateTime UpdatedAt { get; set; }
        public DateTime? LastSyncedAt { get; set; }
        /// <summary>
        /// Soft delete: the row stays in place with this flag set, so sync can still send the
        /// deletion.
        /// </summary>
        public bool IsDeleted { get; set; }

        // === Sync ===
        public Guid LocalId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Every new note starts as Pending at Version 1, which marks it for upload by the sync
        /// layer through ISyncable.
        /// </summary>
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        /// <summary>
        /// Version is the row's sync revision. It starts at 1 for a locally created note.
        /// </summary>
        public int Version { get; set; } = 1;

        // === Navigation ===
        public Session Session { get; set; } = null!;
        /// <summary>
        /// These are initialised with null! only to satisfy nullable checks. They stay null until
        /// EF Core loads them, so unloaded access is not guarded.
        /// </summary>
        public Therapist Therapist { get; set; } = null!;

        // === Computed ===

        /// <summary>نمایش فرمت یادداشت با برچسب فارسی</summary>
        public string NoteFormatDisplay => NoteFormat switch
        {
            "SOAP" => "فرمت SOAP",
            "DAP" => "فرمت DAP",
            "BIRP" => "فرمت BIRP",
            "FREE" => "فرمت آزاد",
            _ => NoteFormat
        };

        /// <summary>وضعیت نمایشی یادداشت</summary>
        public string StatusDisplay => IsDraft ? "پیش‌نویس" : "نهایی";

        /// <summary>وضعیت خلقی با برچسب فارسی</summary>
        public string MoodStateDisplay => MoodState switch
        {
            "normal" => "طبیعی",
            "depressed" => "افسرده",
            "anxious" => "مضطرب",
            "irritable" => "تحریک‌پذیر",
            "euphoric" => "شادمان",
            _ => MoodState ?? "نامشخص"
        };

        /// <summary>سطح همکاری با برچسب فارسی</summary>
        public string CooperationLevelDisplay => CooperationLevel switch
        {
            "excellent" => "عالی",
            "good" => "خوب",
            "moderate" => "متوسط",
            "poor" => "ضعیف",
            _ => CooperationLevel ?? "نامشخص"
        };
    }
}
