using ClinicManager.Core.Enums;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

/// <summary>
/// A client (مراجع) of the clinic, with the clinical file number and contact details.
/// </summary>
public class Client : ISyncable
{
    public int Id { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? FileNumber { get; set; }
    public string? NationalId { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? Gender { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string? PhoneSecondary { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? EmergencyContact { get; set; }
    public string? EmergencyPhone { get; set; }
    public string? ReferralSource { get; set; }
    public string? Notes { get; set; }

    // Intake (section 1 of the clinical file)
    /// <summary>single | married | divorced | widowed</summary>
    public string? MaritalStatus { get; set; }
    /// <summary>A value of ClinicOptions.EducationLevels.</summary>
    public string? EducationLevel { get; set; }
    public string? Occupation { get; set; }
    public int? ChildrenCount { get; set; }
    public string? ChiefComplaint { get; set; }
    public string? MedicalHistory { get; set; }
    public string? MedicationHistory { get; set; }
    /// <summary>Family members as JSON, read by the clinical-file report.</summary>
    public string? FamilyMembers { get; set; }
    /// <summary>Past illnesses as JSON, read by the clinical-file report.</summary>
    public string? IllnessRecords { get; set; }
    public int? TherapistId { get; set; }
    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
    public Guid LocalId { get; set; } = Guid.NewGuid();
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public DateTime? LastSyncedAt { get; set; }
    public int Version { get; set; } = 1;
    public bool IsDeleted { get; set; }

    public Therapist? Therapist { get; set; }

    public string FullName => $"{FirstName} {LastName}".Trim();

    /// <summary>
    /// Falls back to a fixed letter when FirstName is empty. Substring takes one UTF-16 unit.
    /// </summary>
    public string Initial => !string.IsNullOrEmpty(FirstName)
        ? FirstName.Substring(0, 1)
        : "م";

    /// <summary>The name as lists and confirmations show it; a client with no name still gets a label.</summary>
    public string ListLabel => string.IsNullOrWhiteSpace(FullName) ? "مراجع بدون نام" : FullName;

    /// <summary>The name with آقای/خانم by gender, for addressing the client.</summary>
    public string SalutationName => Gender switch
    {
        "male" => $"آقای {ListLabel}",
        "female" => $"خانم {ListLabel}",
        _ => ListLabel
    };

    public string DisplayFileNumber => string.IsNullOrWhiteSpace(FileNumber)
        ? "—"
        : JalaliDate.ToPersianDigits(FileNumber);

    public string GenderDisplay => ClinicOptions.DisplayOf(ClinicOptions.Genders, Gender, "—");
}
