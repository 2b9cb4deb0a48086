/*
 * Stores a reusable letter template with subject, body, header and footer text, its type, and a
 * JSON list of allowed variables. LetterTypeDisplay gives Persian type labels. VariablesList
 * parses the JSON on each read and never throws.
 */
using System.Text.Json;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

public class LetterTemplate : ISyncable
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public LetterType LetterType { get; set; }
    public string? SubType { get; set; } // مثلاً "ارجاع به روانپزشک", "گواهی حضور", "تایید تشخیص"
    public string? Subject { get; set; } // موضوع نامه
    public string BodyTemplate { get; set; } = string.Empty; // متن نامه با متغیرها
    public string? HeaderTemplate { get; set; } // سربرگ
    public string? FooterTemplate { get; set; } // امضا
    public string? Variables { get; set; } // JSON: متغیرهای مجاز
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; } // آیا قالب پیش‌فرض این نوع است
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

    // شناسه محلی و وضعیت همگام‌سازی
    public Guid LocalId { get; set; } = Guid.NewGuid();
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;
    public DateTime? LastSyncedAt { get; set; }
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Enum values outside the seven mapped ones fall back to the enum member's name, or to the
    /// number if it has no name.
    /// </summary>
    public string LetterTypeDisplay => LetterType switch
    {
        LetterType.Referral => "ارجاع",
        LetterType.Certificate => "گواهی",
        LetterType.Report => "گزارش",
        LetterType.Legal => "حقوقی",
        LetterType.Insurance => "بیمه",
        LetterType.Educational => "آموزشی",
        LetterType.Internal => "داخلی",
        _ => LetterType.ToString()
    };

    /// <summary>
    /// Each read parses the JSON again and returns a new list, so adding to or removing from the
    /// result never changes Variables; assign Variables to persist changes.
    /// </summary>
    public List<string> VariablesList
    {
        get
        {
            // A null or empty Variables returns an empty list without parsing.
            if (string.IsNullOrEmpty(Variables))
                return new List<string>();
            try
            {
                // The JSON literal null deserializes to null, which also becomes an empty list.
                return JsonSerializer.Deserialize<List<string>>(Variables) ?? new List<string>();
            }
            catch
            {
                // Malformed JSON or non-string elements, such as [1,2], give an empty list instead
                // of an exception.
                return new List<string>();
            }
        }
    }
}
