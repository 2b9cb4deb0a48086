/*
 * Holds one adoption workup for a client at a clinic. It carries a case number and status, the
 * child and applicant details, free-text family, psychological and social assessments, the actions
 * taken and a recommendation, plus ISyncable fields and an optional Client reference.
 */
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using System;

namespace ClinicManager.Core.Models;

// A welfare-commission (or court/other) adoption workup. It supports
// adoption planning; it never produces a legal determination of adoptability.
public class AdoptionCase : ISyncable
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public int ClinicId { get; set; }
    public int? TherapistId { get; set; }

    public string CaseNumber { get; set; } = string.Empty;
    /// <summary>
    /// Status is a plain string with no check in this class, so any value can be stored.
    /// </summary>
    public string Status { get; set; } = "open";   // open | in_assessment | recommended | closed
    /// <summary>
    /// OpenedAt is set from ClinicClock at construction, separately from CreatedAt, so it can be
    /// assigned independently.
    /// </summary>
    public DateTime OpenedAt { get; set; } = ClinicClock.Now;

    public string? ChildName { get; set; }
    public DateTime? ChildBirthDate { get; set; }

    public string? ApplicantNames { get; set; }                     // the adopting couple/parent(s)
    public string? ReferringOrganization { get; set; }              // e.g. کمیسیون پرورشی بهزیستی / court
    public DateTime? ClosedAt { get; set; }

    public string? FamilyBackground { get; set; }
    public string? PsychologicalAssessment { get; set; }
    public string? SocialAssessment { get; set; }
    public string? ActionsTaken { get; set; }
    public string? Recommendation { get; set; }

    public string? Notes { get; set; }

    public DateTime CreatedAt { get; set; } = ClinicClock.Now;
    public DateTime UpdatedAt { get; set; } = ClinicClock.Now;
    public DateTime? LastSyncedAt { get; set; }
    public bool IsDeleted { get; set; } = false;

    /// <summary>
    /// A new Guid is drawn for every constructed instance unless one is assigned.
    /// </summary>
    public Guid LocalId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Each new case starts as Pending with Version 1.
    /// </summary>
    public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
    public int Version { get; set; } = 1;

    /// <summary>
    /// Optional navigation to the client whose key is held in ClientId. It is null until set.
    /// </summary>
    public Client? Client { get; set; }
}
