namespace ClinicManager.Core.Models
{
    /// <summary>
    /// Members carry implicit values 0 to 3 in declaration order, and EF Core stores enums as those
    /// integers by default. Add new roles at the end so stored rows keep their meaning.
    /// </summary>
    public enum UserRole
    {
        Admin,
        Therapist,
        Secretary,
        TechnicalManager
    }

    /// <summary>
    /// نتیجه عملیات بستری/آنلاین.
    /// </summary>
    public enum IntakeOperationStatus
    {
        /// <summary>
        /// This shares its member names with PsychTestOperationStatus, but the two are separate
        /// types. A value of one cannot be assigned to the other without a cast.
        /// </summary>
        Success,
        NotPermitted,
        Offline,
        PendingSync,
        Failed
    }

    public enum PsychTestOperationStatus
    {
        Success,
        NotPermitted,
        Offline,
        PendingSync,
        Failed
    }

    public enum PsychTestFetchStatus
    {
        /// <summary>
        /// The order differs from PsychTestOperationStatus: Failed comes before PendingSync here.
        /// Casting between the two by number would therefore swap those two members.
        /// </summary>
        Ok,
        NotPermitted,
        Offline,
        Failed,
        PendingSync
    }

    public enum SalaryStatus
    {
        Calculated,
        Paid,
        Cancelled
    }

    public enum EmploymentType
    {
        FullTime,
        PartTime,
        Contract
    }

    public enum LetterType
    {
        /// <summary>
        /// Letter enums are persisted by position, so insert new kinds just before Other or at the
        /// end, never in between.
        /// </summary>
        Referral,       // ارجاع
        Certificate,    // گواهی
        Report,         // گزارش
        Legal,          // قضایی
        Insurance,      // بیمه
        Educational,    // آموزشی
        Internal,       // داخلی
        Official,       // اداری
        Introduction,   // معرفی‌نامه
        Other           // سایر
    }

    public enum LetterStatus
    {
        Draft,          // پیش‌نویس
        PendingApproval,// در انتظار تأیید
        Approved,       // تأیید شده
        Rejected,       // رد شده
        Sent,           // ارسال شده
        Delivered,      // تحویل داده شده
        Archived,       // بایگانی شده
        Cancelled       // لغو شده
    }

    public enum LetterPriority
    {
        Low,
        Normal,
        High,
        Urgent
    }

    public enum LetterDirection
    {
        Outgoing,       // ارسالی
        Incoming,       // دریافتی
        Internal        // داخلی
    }

    public enum DeliveryMethod
    {
        Print,          // چاپ
        InPerson,       // حضوری
        Post,           // پست
        Email,          // ایمیل
        Fax,            // فکس
        Courier,        // پیک
        Digital,        // دیجیتال
        Electronic,     // الکترونیکی
        RegisteredMail  // نامه سفارشی
    }

    public enum DayOfWeekPersian
    {
        /// <summary>
        /// Saturday is 0 here, while System.DayOfWeek has Sunday as 0. A direct cast between the
        /// two shifts every day by one, so map them by name.
        /// </summary>
        Saturday,   // شنبه
        Sunday,     // یکشنبه
        Monday,     // دوشنبه
        Tuesday,    // سه‌شنبه
        Wednesday,  // چهارشنبه
        Thursday,   // پنجشنبه
        Friday      // جمعه
    }

    public enum LeaveType
    {
        /// <summary>
        /// Implicit values 0 to 3. Reordering changes the meaning of stored leave rows.
        /// </summary>
        Annual,     // سالانه
        Sick,       // استعلاجی
        Emergency,  // اضطراری
        Unpaid      // بدون حقوق
    }

    public enum LeaveStatus
    {
        Pending,    // در انتظار
        Approved,   // تأیید شده
        Rejected    // رد شده
    }

    public enum AttendanceStatus
    {
        /// <summary>
        /// Holiday and Leave are distinct from Absent. Counts of absence that filter on Absent
        /// alone leave them out.
        /// </summary>
        Present,    // حاضر
        Absent,     // غایب
        Leave,      // مرخصی
        Holiday     // تعطیل
    }

    public enum FeedbackCategory
    {
        Bug,
        Suggestion,
        Complaint,
        Praise,
        Question,
        Other
    }

    /// <summary>
    /// وضعیت پرداخت.
    /// </summary>
    public static class PaymentStatuses
    {
        /// <summary>در انتظار تایید</summary>
        public const string Pending = "pending";
        
        /// <summary>تکمیل شده</summary>
        public const string Completed = "completed";
        
        /// <summary>لغو شده</summary>
        public const string Cancelled = "cancelled";
        
        /// <summary>باز پرداخت شده</summary>
        public const string Refunded = "refunded";

        /// <summary>باز پرداخت جزئی</summary>
        public const string PartiallyRefunded = "partially_refunded";

        /// <summary>پرداخت جزئی</summary>
        public const string Partial = "partial";

        /// <summary>تایید شده</summary>
        public const string Approved = "approved";
        
        /// <summary>ردشده</summary>
        public const string Rejected = "rejected";

        /// <summary>
        /// «پرداخت‌شده» قدیمی.
        /// </summary>
        public const string LegacyPaid = "paid";
    }

    /// <summary>
    /// نوع پرداخت.
    /// </summary>
    public static class PaymentTypes
    {
        /// <summary>
        /// These are stored and compared as plain strings, so they match only on the exact
        /// lowercase text. Renaming a value orphans existing rows.
        /// </summary>
        public const string PsychTest = "psych_test";
        public const string WriteOff = "write_off";
        public const string Debt = "debt";
        public const string Session = "session";
        public const string Package = "package";
        public const string PackageDeposit = "package_deposit";
        public const string PackageInstallment = "package_installment";
        public const string Deposit = "deposit";
        public const string Other = "other";
        public const string Service = "service";
        public const string Refund = "refund";
        public const string Workshop = "workshop";
    }

    /// <summary>
    /// وضعیت کارگاه.
    /// </summary>
    public enum WorkshopStatus
    {
        /// <summary>
        /// Workshop lifecycle values are stored by position, from Draft as 0 to Cancelled as 4.
        /// Append new states rather than inserting them.
        /// </summary>
        Draft,          // پیش‌نویس
        Published,      // منتشر شده
        Ongoing,        // در حال برگزاری
        Completed,      // پایان یافته
        Cancelled       // لغو شده
    }

    /// <summary>
    /// وضعیت ثبت‌نام شرکت‌کنندگان کارگاه.
    /// </summary>
    public enum ParticipantStatus
    {
        /// <summary>
        /// Waitlist sits between Confirmed and Cancelled. A range check such as "status &lt;=
        /// Confirmed" does not include it.
        /// </summary>
        Registered,     // ثبت‌نام شده
        Confirmed,      // تایید شده
        Waitlist,       // لیست انتظار
        Cancelled,      // لغو شده
        Completed       // تکمیل شده
    }

    /// <summary>
    /// وضعیت پرداخت شرکت‌کنندگان کارگاه.
    /// </summary>
    public enum ParticipantPaymentStatus
    {
        /// <summary>
        /// Exempted is separate from Paid. A check for settled participants that tests only Paid
        /// will leave exempted ones out.
        /// </summary>
        Pending,        // در انتظار پرداخت
        Partial,        // پرداخت جزئی
        Paid,           // پرداخت شده
        Refunded,       // استرداد شده
        Exempted        // معاف
    }

    /// <summary>
    /// وضعیت گواهی.
    /// </summary>
    public enum CertificateStatus
    {
        /// <summary>
        /// Revoked is the last value, so code that treats "status &gt;= Issued" as holding a
        /// certificate also counts revoked ones.
        /// </summary>
        NotIssued,      // هنوز صادر نشده
        Eligible,       // واجد شرایط دریافت
        Issued,         // صادر شده
        Revoked        // باطل شده
    }

    /// <summary>
    /// وضعیت حضور در جلسه کارگاه.
    /// </summary>
    public enum WorkshopAttendanceStatus
    {
        Present,        // حاضر
        Absent,         // غایب
        Excused,        // غیبت موجه
        Late            // تأخیر
    }

    /// <summary>
    /// وضعیت جلسات کارگاه.
    /// </summary>
    public enum WorkshopSessionStatus
    {
        Scheduled,      // برنامه‌ریزی شده
        InProgress,     // در حال برگزاری
        Completed,      // برگزار شده
        Cancelled       // لغو شده
    }

    /// <summary>
    /// نوع کارگاه.
    /// </summary>
    public enum WorkshopType
    {
        General,        // عمومی
        Specialized     // تخصصی
    }
}

namespace ClinicManager.Core.Interfaces
{
    public enum PosDiagnosis
    {
        /// <summary>
        /// Ok is 0, so a default-initialised PosDiagnosis reads as Ok.
        /// </summary>
        Ok, NotConfigured, Unreachable, Silent, ProtocolMismatch
    }

    public enum PosTransactionStatus
    {
        Pending,
        Processing,
        Approved,
        Declined,
        Error,
        Cancelled,
        Timeout,
        /// <summary>
        /// Unconfirmed is distinct from Approved, Declined and Error: the outcome of the transaction is not
        /// known from this value alone.
        /// </summary>
        Unconfirmed
    }

    /// <summary>
    /// خطا در معتبرسازی لایسنس.
    /// </summary>
    public enum LicenseValidationError
    {
        /// <summary>
        /// None is 0 and means no error, so a default value reports a valid licence state.
        /// </summary>
        None,
        NotActivated,
        Expired,
        Revoked,
        HardwareMismatch,
        Tampered,
        NetworkError
    }

    public enum LicenseType
    {
        Basic,
        Professional,
        Enterprise,
        Trial
    }

    public enum LicenseActivationError
    {
        /// <summary>
        /// None is 0, so an uninitialised activation result reads as no error.
        /// </summary>
        None,
        InvalidLicenseKey,
        LicenseExpired,
        LicenseAlreadyUsed,
        HardwareMismatch,
        NetworkError,
        ServerError,
        InvalidFile,
        FileNotFound,
        InvalidSignature
    }

    public enum ImportStatus
    {
        /// <summary>
        /// CompletedWithErrors and FailedWithErrors both carry errors. Only the first one counts as
        /// a finished import.
        /// </summary>
        Success,
        CompletedWithErrors,
        FailedWithErrors,
        Cancelled
    }

    public enum RowValidationStatus
    {
        /// <summary>
        /// Duplicate is listed apart from Error, so a filter on Error alone lets duplicate rows
        /// through.
        /// </summary>
        Valid,
        Warning,
        Error,
        Duplicate
    }

    public enum SmsStatus
    {
        Pending,
        Sent,
        Delivered,
        Failed,
        Unknown
    }

    public enum WarningLevel
    {
        Info,
        Warning,
        Critical
    }
}
