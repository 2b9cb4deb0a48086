using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models;

/// <summary>
/// A client's clinical assessment: at most one per client. Every section is free text and may be
/// null until it is written. TherapistId is the author, when a therapist wrote it.
/// </summary>
public class ClientAssessment : ISyncable
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public int ClinicId { get; set; }
    public int? TherapistId { get; set; }

    public string? ChiefComplaint { get; set; }
    public string? PresentIllness { get; set; }
    public string? PsychiatricHistory { get; set; }
    public string? MedicalStatus { get; set; }
    public string? FamilyHistory { get; set; }
    public string? DevelopmentalHistory { get; set; }
    public string? TestsResults { get; set; }
    public string? MentalStatusExam { get; set; }
    public string? DifferentialDiagnosis { get; set; }
    public string? FinalDiagnosis { get; set; }
    public string? Formulation { get; set; }
    public string? TreatmentPlan { get; set; }

    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
    public DateTime? LastSyncedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid LocalId { get; set; } = Guid.NewGuid();
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;

}
