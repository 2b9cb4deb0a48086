using ClinicManager.Core.Enums;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Money;
using ClinicManager.Core.Sync;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace ClinicManager.Core.Models;

public class Appointment : ISyncable
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public int TherapistId { get; set; }
    public int? RoomId { get; set; }

    /// <summary>
    /// Only the date part matters; DateTime below combines it with StartTime.
    /// </summary>
    public DateTime AppointmentDate { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    /// <summary>
    /// 45 matches the regular therapy flow; service bookings carry their own duration.
    /// </summary>
    public int DurationMinutes { get; set; } = 45;

    // Optional clinical service. NULL = the regular 45-minute therapy flow;
    // set = a configurable service registered with that service's configured duration.
    public int? ServiceId { get; set; }

    /// <summary>
    /// Unknown Status values pass through unchanged in StatusDisplay and get the grey fallback in
    /// StatusColor.
    /// </summary>
    public string Status { get; set; } = "scheduled";
    public string BookingType { get; set; } = "normal";        // normal | welfare
    public string BookingSource { get; set; } = "in_person"; // in_person | phone | online
    public string? Notes { get; set; }
    public string? CancellationReason { get; set; }

    public bool SmsReminderSent { get; set; } = false;
    public string? RegisteredBy { get; set; }

    // For premium/service visits — the "قرارداد خدمت درمانی" reference printed on the invoice.
    public string? TherapyServiceContract { get; set; }

    // Per-visit session fee: overrides the therapist/clinic default when set,
    // so one therapist can have normal / premium / welfare tariffs. Null = use default.
    public decimal? CustomFee { get; set; }

    // Per-visit clinic share for the revenue split. Overrides the therapist
    // default when set, for a single contracted visit. Null = use therapist/clinic/0.
    public decimal? ClinicSharePercent { get; set; }

    // When the visit belongs to a package, the link to its single package charge
    // (the per-session fee is waived; the package total is what's billed).
    public int? SessionPackageId { get; set; }

    // Per-package sequence number 1..N: a client can still be at the same
    // number in a brand-new package (per-package, not per-client).
    public int? PackageSeq { get; set; }

    // "پکیج 12 از 12" — only when this visit belongs to a package; plain
    // sessions show no badge at all.
    public string? PackageBadge => SessionPackageId is not null
        ? PackageSeq is not null && SessionPackage != null
            ? $"پکیج {TomanText.ToPersianDigits(PackageSeq.Value.ToString())} از {TomanText.ToPersianDigits(SessionPackage.TotalSessions.ToString())}"
            : "پکیج"
        : null;

    // Discount attached to this booking; a zero amount means no discount.
    public decimal DiscountAmount { get; set; }
    /// <summary>
    /// Only DiscountAmount decides HasDiscount; a percent with a zero amount counts as no discount.
    /// </summary>
    public decimal DiscountPercent { get; set; }
    public string? DiscountReasonCode { get; set; }
    public string? DiscountReasonText { get; set; }

    // Who bears the discounted amount: 'clinic'/'therapist' as given, 'both' = shared.
    public string DiscountBearer { get; set; } = "both";
    /// <summary>
    /// Computed label kept out of the database and out of JSON sync payloads.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public string DiscountBearerDisplay => DiscountIncidence.Label(DiscountBearer);

    public bool HasDiscount => DiscountAmount > 0;

    // Display-only explanation of the discount reason.
    public string? DiscountReasonDisplay => DiscountReasons.Display(DiscountReasonCode, DiscountReasonText);

    /// <summary>
    /// Unlike other models these timestamps get no default, so the caller must set them.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public bool IsDeleted { get; set; } = false;

    public Guid LocalId { get; set; } = Guid.NewGuid();
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;

    public Client? Client { get; set; }
    public Therapist? Therapist { get; set; }
    public Room? Room { get; set; }
    public SessionPackage? SessionPackage { get; set; }
    public ClinicalService? Service { get; set; }

    public bool IsServiceAppointment => ServiceId.HasValue;

    public string? ServiceName => Service?.Name;

    public string StatusDisplay => Status switch
    {
        "scheduled" => "برنامه‌ریزی شده",
        "confirmed" => "تأیید شده",
        "completed" => "انجام شده",
        "cancelled" => "لغو شده",
        "no_show" => "عدم حضور",
        "in_progress" => "در حال انجام",
        _ => Status
    };

    public string StatusColor => Status switch
    {
        "scheduled" => "#00BCD4",
        "confirmed" => "#0091EA",
        "completed" => "#00C853",
        "cancelled" => "#9E9E9E",
        "no_show" => "#FF5252",
        "in_progress" => "#B45309",
        _ => "#757575"
    };

    public string TimeDisplay => $"{StartTime:hh\\:mm} - {EndTime:hh\\:mm}";

    public string? ClientName => Client?.FullName;

    public string? TherapistName => Therapist?.FullName;

    /// <summary>
    /// Combined start moment; the time part of AppointmentDate is discarded first.
    /// </summary>
    public DateTime DateTime => AppointmentDate.Date.Add(StartTime);

    /// <summary>
    /// Any BookingType other than "welfare" displays as normal.
    /// </summary>
    public string BookingTypeDisplay => BookingType == "welfare" ? "بهزیستی" : "عادی";

    public string BookingSourceDisplay => BookingSource switch
    {
        "in_person" => "حضوری",
        "phone" => "تلفنی",
        "online" => "آنلاین",
        _ => BookingSource
    };

    public bool IsWelfare => BookingType == "welfare";
}
