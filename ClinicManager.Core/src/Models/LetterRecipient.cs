/*
 * Keeps a reusable address-book entry for letter recipients: name, organization, department,
 * title, contact fields and a free-text category, with an active flag, usage tracking and the
 * shared sync fields. DisplayName is Name alone when Organization is null or empty, otherwise
 * "Name - Organization".
 */
using ClinicManager.Core.Sync;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// گیرندگان رایج نامه
    /// </summary>
    public class LetterRecipient : ISyncable
    {
        public int Id { get; set; }
        
        // === اطلاعات گیرنده ===
        /// <summary>نام گیرنده</summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>سازمان/موسسه</summary>
        public string Organization { get; set; }
        /// <summary>بخش/دپارتمان</summary>
        public string Department { get; set; }
        /// <summary>عنوان شغلی</summary>
        public string Title { get; set; }
        
        // === اطلاعات تماس ===
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        
        // === دسته‌بندی ===
        /// <summary>دسته: آموزش و پرورش/بیمارستان/دادگستری/شرکت/سازمان دولتی/سایر</summary>
        public string Category { get; set; }
        
        // === وضعیت ===
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// UsageCount and LastUsedAt start at 0 and null, and nothing in this class changes them.
        /// </summary>
        public int UsageCount { get; set; } // تعداد دفعات استفاده
        public DateTime? LastUsedAt { get; set; }
        
        // === تاریخ ===
        public DateTime CreatedAt { get; set; } = ClinicManager.Core.Time.ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicManager.Core.Time.ClinicClock.Now;

        // === سینک ===
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }
        
        // === Helper Properties ===
        
        /// <summary>نمایش کامل گیرنده</summary>
        public string DisplayName => string.IsNullOrEmpty(Organization) 
            ? Name 
            : $"{Name} - {Organization}";
        
        /// <summary>عنوان کامل با سازمان</summary>
        public string TitleAndOrganization
        {
            get
            {
                // Keeps only non-empty parts, in the order Title, Organization, Department, joined
                // with " - "; for example Title null, Organization "A", Department "B" gives "A -
                // B", and all empty gives an empty string.
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(Title)) parts.Add(Title);
                if (!string.IsNullOrEmpty(Organization)) parts.Add(Organization);
                if (!string.IsNullOrEmpty(Department)) parts.Add(Department);
                return string.Join(" - ", parts);
            }
        }
    }
}
