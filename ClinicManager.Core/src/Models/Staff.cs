/*
 * Holds a staff member's personal, employment, login and pay data, with display and check
 * properties computed from those fields. Fixed pay is the sum of five stored amounts. Login access
 * needs the CanLogin flag plus a username and a password hash. Tenure is counted in calendar
 * months up to the termination date, or up to today by ClinicClock.
 */
using ClinicManager.Core.Enums;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// اطلاعات پرسنل: نقش، وضعیت و نوع استخدام، اطلاعات ورود و حقوق و مزایا.
    /// </summary>
    public class Staff : ISyncable
    {
        public int Id { get; set; }
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string NationalId { get; set; } = string.Empty;
        public string Mobile { get; set; } = string.Empty;
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string Role { get; set; } = "Secretary";
        /// <summary>
        /// Defaults to the clinic clock's date when the object is created, so a hire date that is
        /// never set becomes the creation day.
        /// </summary>
        public DateTime HireDate { get; set; } = ClinicClock.Today;
        public string EmploymentType { get; set; } = "FullTime";

        /// <summary>آیا این کارمند اجازهٔ ورود به نرم‌افزار را دارد؟</summary>
        public bool CanLogin { get; set; } = true;

        /// <summary>بخش‌های مجاز برای کارمند.</summary>
        public string? AllowedSections { get; set; }

        public decimal BaseSalary { get; set; } = 0m;
        public decimal HousingAllowance { get; set; } = 0m;
        public decimal TransportAllowance { get; set; } = 0m;
        public decimal FamilyAllowance { get; set; } = 0m;
        public decimal FoodAllowance { get; set; } = 0m;
        public DateTime? TerminationDate { get; set; }
        public string? Username { get; set; }
        public string? PasswordHash { get; set; }
        /// <summary>
        /// زمان آخرین ورود.
        /// </summary>
        public DateTime? LastLoginAt { get; set; }

        /// <summary>مسیر فایل تصویر پروفایل کارمند.
        /// </summary>
        public string? ProfileImagePath { get; set; }

        /// <summary>زمان آخرین همگام‌سازی.</summary>
        public DateTime? LastSyncedAt { get; set; }

        /// <summary>حذف نرم.</summary>
        public bool IsDeleted { get; set; }

        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
        public bool IsActive { get; set; } = true;

        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;

        // Navigation properties
        public ICollection<StaffAttendance> Attendances { get; set; } = null!;
        public ICollection<StaffLeave> Leaves { get; set; } = null!;
        public ICollection<StaffSalary> Salaries { get; set; } = null!;
        public ICollection<StaffDocument> Documents { get; set; } = null!;

        public string FullName => $"{FirstName} {LastName}".Trim();
        /// <summary>
        /// Uses a fixed letter when the first name is empty, and the null-conditional also covers a
        /// null name.
        /// </summary>
        public string Initial => FirstName?.Length > 0 ? FirstName[0].ToString() : "پ";

        /// <summary>
        /// Only the five fixed amounts; nothing from Salaries or Attendances is added.
        /// </summary>
        public decimal TotalFixedSalary => BaseSalary + HousingAllowance + TransportAllowance + FamilyAllowance + FoodAllowance;

        public string RoleDisplay => ClinicOptions.StaffRoleDisplay(Role);

        public string EmploymentTypeDisplay => EmploymentType switch
        {
            "FullTime" => "تمام وقت",
            "PartTime" => "پاره وقت",
            "Contract" => "قراردادی",
            _ => EmploymentType
        };

        public string StatusDisplay => IsActive ? "فعال" : "غیرفعال";
        public bool IsSecretary => Role == "Secretary";
        public bool IsTechnicalManager => Role == "TechnicalManager";
        /// <summary>
        /// Clearing CanLogin blocks access while the credentials stay stored; an empty username or
        /// hash also blocks it.
        /// </summary>
        public bool HasLoginAccess => CanLogin && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(PasswordHash);
        /// <summary>
        /// Counts month boundaries and ignores days: hired on the last day of one month and leaving
        /// on the first of the next gives 1, and the same day-of-month a year later gives 12. A
        /// termination date before the hire date gives a negative value.
        /// </summary>
        public int TenureMonths => (((TerminationDate ?? ClinicClock.Today).Year - HireDate.Year) * 12) + ((TerminationDate ?? ClinicClock.Today).Month - HireDate.Month);
    }
}
