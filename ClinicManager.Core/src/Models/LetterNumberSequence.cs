/*
 * Keeps one letter-numbering counter per letter type, holding its prefix, solar year, last number
 * issued and output format, plus fields for sync.
 */
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

public class LetterNumberSequence : ISyncable
{
    public int Id { get; set; }
    public LetterType LetterType { get; set; }
    public string Prefix { get; set; } = string.Empty;
    public int Year { get; set; } // شمسی
    /// <summary>
    /// Starts at 0, so the first issued number would be 1.
    /// </summary>
    public int LastNumber { get; set; }
    /// <summary>
    /// D4 pads to at least four digits: prefix LT, year 1404 and number 1 give LT/1404/0001, and
    /// 12345 gives LT/1404/12345.
    /// </summary>
    public string Format { get; set; } = "{Prefix}/{Year}/{Number:D4}"; // e.g., LT/1404/0001
    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

    // شناسه محلی و وضعیت همگام‌سازی
    public Guid LocalId { get; set; } = Guid.NewGuid();
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;
    public DateTime? LastSyncedAt { get; set; }
    public bool IsDeleted { get; set; }
}
