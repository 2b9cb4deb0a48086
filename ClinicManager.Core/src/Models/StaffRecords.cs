/*
 * Defines the staff records kept for each employee: daily attendance, leave requests, monthly pay
 * slips, uploaded documents and work schedules. Every class carries the same ISyncable fields.
 * Each new object starts with a fresh local Guid, Pending status and version 1, and its creation
 * and update stamps come from ClinicClock.Now when it is constructed. Where a class stores a
 * status or type, it stores an English code string, and a read-only property turns it into a
 * Persian label, falling back to the raw code for unknown values. Totals such as worked hours,
 * gross pay and net pay are stored as the caller sets them, not derived here.
 */
using ClinicManager.Core.Time;
using ClinicManager.Core.Sync;

using System;
using System.ComponentModel.DataAnnotations;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// حضور و غیاب کارمند
    /// </summary>
    public class StaffAttendance : ISyncable
    {
        public int Id { get; set; }
        
        public int StaffId { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Times of day are held as TimeSpan, and null means not recorded. The display properties
        /// below show a null time as "---".
        /// </summary>
        public TimeSpan? ClockIn { get; set; }
        public TimeSpan? ClockOut { get; set; }
        
        /// <summary>
        /// BreakDuration counts this break window only when both ends are set.
        /// </summary>
        public TimeSpan? BreakStart { get; set; }
        public TimeSpan? BreakEnd { get; set; }
        
        // حساب ساعات کاری
        public decimal WorkedHours { get; set; }
        /// <summary>
        /// These hours are stored as the caller sets them; nothing in this class derives them from
        /// ClockIn, ClockOut or the break window.
        /// </summary>
        public decimal OvertimeHours { get; set; }
        
        public string Notes { get; set; }
        /// <summary>
        /// Both stamps are taken from ClinicClock.Now at construction; nothing in this class
        /// refreshes UpdatedAt when other properties change.
        /// </summary>
        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

        /// <summary>
        /// Each new instance gets a fresh Guid, independent of the integer Id.
        /// </summary>
        public Guid LocalId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// New records start as Pending at version 1, and LastSyncedAt stays null until something
        /// sets it.
        /// </summary>
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;

        public int Version { get; set; } = 1;

        public DateTime? LastSyncedAt { get; set; }
        /// <summary>
        /// This deletion flag sits beside the sync fields; none of the attendance properties here
        /// check it.
        /// </summary>
        public bool IsDeleted { get; set; }

        // وضعیت
        public string Status { get; set; } = "Present"; // Present, Absent, Leave, Holiday
        
        // Navigation Properties
        public Staff Staff { get; set; }
        
        // محاسبات
        public string StatusDisplay => Status switch
        {
            "Present" => "حاضر",
            "Absent" => "غایب",
            "Leave" => "مرخصی",
            "Holiday" => "تعطیل",
            _ => Status
        };
        
        /// <summary>
        /// The colon is escaped because a custom TimeSpan format only accepts it as an escaped
        /// literal. hh is the hours component, so 8 hours 5 minutes shows as "08:05" and any whole
        /// days are dropped.
        /// </summary>
        public string ClockInDisplay => ClockIn?.ToString(@"hh\:mm") ?? "---";
        public string ClockOutDisplay => ClockOut?.ToString(@"hh\:mm") ?? "---";
        
        public TimeSpan BreakDuration
        {
            get
            {
                // Example: BreakStart 12:30 and BreakEnd 13:15 give 45 minutes. If either end is
                // missing the result is zero, and an end earlier than the start gives a negative
                // span.
                if (BreakStart.HasValue && BreakEnd.HasValue)
                    return BreakEnd.Value - BreakStart.Value;
                return TimeSpan.Zero;
            }
        }
        
        /// <summary>
        /// The comparisons are case-sensitive, so a Status of "present" counts as neither present
        /// nor absent.
        /// </summary>
        public bool IsPresent => Status == "Present";
        public bool IsAbsent => Status == "Absent";
    }
    
    /// <summary>
    /// مرخصی کارمند
    /// </summary>
    public class StaffLeave : ISyncable
    {
        public int Id { get; set; }
        
        public int StaffId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// LeaveTypeDisplay matches these codes exactly; any other value is shown as stored.
        /// </summary>
        public string LeaveType { get; set; } = "Annual"; // Annual, Sick, Emergency, Unpaid
        public string Reason { get; set; }
        public string Status { get; set; } = "Pending"; // Pending, Approved, Rejected

        /// <summary>
        /// RejectionNote, ApprovedById and ApprovedAt are nullable, and no check in this class ties
        /// them to Status.
        /// </summary>
        public string? RejectionNote { get; set; }
        
        // تاییدکننده
        public int? ApprovedById { get; set; }
        public DateTime? ApprovedAt { get; set; }
        
        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

        public Guid LocalId { get; set; } = Guid.NewGuid();

        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;

        public int Version { get; set; } = 1;

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        // محاسبات
        public int DaysCount => (EndDate - StartDate).Days + 1;
        
        public string LeaveTypeDisplay => LeaveType switch
        {
            "Annual" => "استحقاقی",
            "Sick" => "استعلاجی",
            "Emergency" => "اضطراری",
            "Unpaid" => "بدون حقوق",
            _ => LeaveType
        };
        
        public string StatusDisplay => Status switch
        {
            "Pending" => "در انتظار تایید",
            "Approved" => "تایید شده",
            "Rejected" => "رد شده",
            _ => Status
        };
        
        /// <summary>
        /// These are exact, case-sensitive comparisons, so "pending" in lowercase makes all three
        /// false.
        /// </summary>
        public bool IsPending => Status == "Pending";
        public bool IsApproved => Status == "Approved";
        public bool IsRejected => Status == "Rejected";
        
        // Navigation Properties
        public Staff Staff { get; set; }
    }
    
    /// <summary>
    /// فیش حقوقی کارمند
    /// </summary>
    public class StaffSalary : ISyncable
    {
        public int Id { get; set; }

        public int StaffId { get; set; }
        
        /// <summary>
        /// MonthName reads Month as a Solar Hijri month, and PeriodDisplay shows Year next to it
        /// unchanged.
        /// </summary>
        public int Year { get; set; }
        public int Month { get; set; } // 1-12
        
        // حقوق ثابت
        public decimal BaseSalary { get; set; }
        
        // مزایا (Allowances)
        public decimal HousingAllowance { get; set; } = 0; // حق مسکن
        public decimal TransportAllowance { get; set; } = 0; // حق ایاب و ذهاب
        public decimal FoodAllowance { get; set; } = 0; // بن خواربار
        public decimal FamilyAllowance { get; set; } = 0; // حق اولاد/سرپرستی
        
        // اضافه کار
        public decimal OvertimePay { get; set; } = 0;
        
        public decimal Bonus { get; set; } = 0; // پاداش
        public decimal OtherEarnings { get; set; } = 0; // درآمد متفرقه
        
        // جمع دریافتی
        public decimal GrossTotal { get; set; }
        
        // کسورات
        public decimal TaxDeduction { get; set; } = 0; // مالیات
        public decimal InsuranceDeduction { get; set; } = 0; // بیمه
        public decimal LoanDeduction { get; set; } = 0; // وام
        public decimal AbsenceDeduction { get; set; } = 0; // کسر کار
        public decimal OtherDeductions { get; set; } = 0; // سایر کسورات
        
        /// <summary>
        /// TotalDeductions, like GrossTotal and NetSalary, is stored as set. Only TotalEarnings
        /// below is computed here, and this class does not recompute the stored totals when a
        /// component changes.
        /// </summary>
        public decimal TotalDeductions { get; set; }
        
        // خالص پرداختی
        public decimal NetSalary { get; set; }
        
        // وضعیت
        public string Status { get; set; } = "Calculated"; // Calculated, Paid, Cancelled
        /// <summary>
        /// PaidAt stays null until set, and no check here ties it to Status.
        /// </summary>
        public DateTime? PaidAt { get; set; }
        public string PaymentMethod { get; set; } // Cash, BankTransfer
        public string ReferenceNumber { get; set; }
        
        public string Notes { get; set; }
        
        // آمار حاضری (در زمان محاسبه ذخیره می‌شود)
        public int WorkingDays { get; set; }
        /// <summary>
        /// These are plain values; this class does not count them from StaffAttendance rows.
        /// </summary>
        public int PresentDays { get; set; }
        public int AbsentDays { get; set; }
        public int LeaveDays { get; set; }
        public decimal OvertimeHours { get; set; }
        
        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

        public Guid LocalId { get; set; } = Guid.NewGuid();

        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;

        public int Version { get; set; } = 1;

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        // Navigation Properties
        public Staff Staff { get; set; }
        
        // محاسبات
        public string StatusDisplay => Status switch
        {
            "Calculated" or "calculated" => "محاسبه شده",
            "Paid" or "paid" => "پرداخت شده",
            "Cancelled" or "cancelled" => "لغو شده",
            _ => Status
        };
        
        /// <summary>
        /// Maps 1 to 12 onto the Solar Hijri month names, starting at Farvardin. Any other Month
        /// gives an empty string, so PeriodDisplay becomes a space followed by the year.
        /// </summary>
        public string MonthName => Month switch
        {
            1 => "فروردین", 2 => "اردیبهشت", 3 => "خرداد",
            4 => "تیر", 5 => "مرداد", 6 => "شهریور",
            7 => "مهر", 8 => "آبان", 9 => "آذر",
            10 => "دی", 11 => "بهمن", 12 => "اسفند",
            _ => ""
        };

        public string PeriodDisplay => $"{MonthName} {Year}";

        /// <summary>
        /// Ignores case entirely, unlike StatusDisplay, which matches only the capitalized and
        /// all-lowercase spellings.
        /// </summary>
        public bool IsPaid => string.Equals(Status, "paid", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Treats both "calculated" and "pending" in any casing as not yet paid. "Cancelled" is
        /// neither paid nor pending.
        /// </summary>
        public bool IsPending => string.Equals(Status, "calculated", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(Status, "pending",   StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Sums the base salary and the seven earning components; deductions play no part. Example:
        /// base 10,000,000 with housing 2,000,000 and overtime 500,000 gives 12,500,000.
        /// </summary>
        public decimal TotalEarnings => BaseSalary + HousingAllowance + TransportAllowance + FoodAllowance + FamilyAllowance + OvertimePay + Bonus + OtherEarnings;
    }
    
    /// <summary>
    /// مدارک و پرونده کارمند
    /// </summary>
    public class StaffDocument : ISyncable
    {
        public int Id { get; set; }
        
        public int StaffId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string FileType { get; set; } = "Other"; // Contract, NationalId, Insurance, Certificate, Other
        public string Description { get; set; }
        /// <summary>
        /// FileSizeDisplay is driven only by FileSizeBytes. FileName, FilePath and FileExtension
        /// are stored independently and never checked against each other.
        /// </summary>
        public long FileSizeBytes { get; set; }
        public string FileExtension { get; set; }
        /// <summary>
        /// UploadedAt, CreatedAt and UpdatedAt are each stamped from ClinicClock.Now at
        /// construction.
        /// </summary>
        public DateTime UploadedAt { get; set; } = ClinicClock.Now;
        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

        public Guid LocalId { get; set; } = Guid.NewGuid();

        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;

        public int Version { get; set; } = 1;

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        // Navigation Properties
        public Staff Staff { get; set; }
        
        // Calculated
        public string FileTypeDisplay => FileType switch
        {
            "Contract" => "قرارداد",
            "NationalId" => "کارت ملی",
            "Insurance" => "بیمه",
            "Certificate" => "گواهی‌نامه",
            "Other" => "سایر",
            _ => FileType
        };
        
        /// <summary>
        /// Uses 1024-based units: 1023 gives "1023 B", 1536 gives "1.5 KB" and 1048576 gives "1.0
        /// MB". Every size from one mebibyte up is shown in MB, negative sizes fall into the bytes
        /// case, and F1 uses the current culture's decimal separator.
        /// </summary>
        public string FileSizeDisplay => FileSizeBytes switch
        {
            < 1024 => $"{FileSizeBytes} B",
            < 1024 * 1024 => $"{FileSizeBytes / 1024.0:F1} KB",
            _ => $"{FileSizeBytes / (1024.0 * 1024.0):F1} MB"
        };
    }
    
    /// <summary>
    /// برنامه زمانی کارمند
    /// </summary>
    public class StaffSchedule : ISyncable
    {
        public int Id { get; set; }
        
        // کلینیک
        public int ClinicId { get; set; }

        /// <summary>
        /// The schedule belongs to a User, per the User navigation below, rather than to a Staff
        /// record, and RoomId is optional.
        /// </summary>
        public int UserId { get; set; }
        public int? RoomId { get; set; }

        // نوع برنامه (پیش‌فرض: regular)
        public string ScheduleType { get; set; } = "regular";

        // روز هفته برای نوع regular: Monday, Tuesday, ...
        public string DayOfWeek { get; set; }
        
        // ساعت
        public TimeSpan StartTime { get; set; }
        /// <summary>
        /// StartTime and EndTime are not validated against each other in this class.
        /// </summary>
        public TimeSpan EndTime { get; set; }

        /// <summary>تاریخ مشخص برنامه</summary>
        public DateTime? SpecificDate { get; set; }

        /// <summary>تاریخ پایان</summary>
        public DateTime? EndDate { get; set; }

        /// <summary>حداکثر تعداد نوبت در این بازه</summary>
        public int? MaxAppointments { get; set; }
        public bool IsAvailable { get; set; } = true;

        /// <summary>
        /// مدت هر اسلات به دقیقه
        /// </summary>
        public int SlotDurationMinutes { get; set; } = 60;
        
        /// <summary>
        /// Both bounds are optional, and no property in this class reads them.
        /// </summary>
        public DateTime? ValidFrom { get; set; }

        public DateTime? ValidUntil { get; set; }

        public string Notes { get; set; }
        public int? CreatedById { get; set; }
        
        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

        public Guid LocalId { get; set; } = Guid.NewGuid();

        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;

        public int Version { get; set; } = 1;

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }
        
        // Navigation Properties
        public virtual Clinic? Clinic { get; set; }

        public virtual User User { get; set; }
        public virtual Room Room { get; set; }
    }
}
