/*
 * Defines the synced User account and the synced WorkshopCategory grouping. Role is free text;
 * RoleDisplay and the Is* flags interpret it through RoleAccess. WorkspaceCopy returns a shallow
 * clone with a different role and workspace and leaves the source unchanged. The computed members
 * are read-only, derived from stored fields each time they are read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Models
{
    public class User : ISyncable
    {
        public int Id { get; set; }
        public string Username { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Email { get; set; }
        public string Mobile { get; set; } = string.Empty;
        public string Role { get; set; } = "Secretary";
        /// <summary>
        /// Workspace is neither stored nor serialised. Its private setter means only WorkspaceCopy
        /// changes it from "admin".
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [NotMapped] public string Workspace { get; private set; } = "admin";
        public bool IsLicenseOwner { get; set; }
        /// <summary>
        /// MemberwiseClone copies every field, including Id and LocalId, so the copy stands for the
        /// same account.
        /// </summary>
        public User WorkspaceCopy(string role, string workspace)
        {
            var copy = (User)MemberwiseClone();
            copy.Role=role; copy.Workspace=workspace; return copy;
        }
        public bool CanLogin { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public string? AllowedSections { get; set; }
        public DateTime CreatedAt { get; set; } = Time.ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = Time.ClinicClock.Now;
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public DateTime? LastSyncedAt { get; set; }
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; }

        // User-only safety fields
        public int? ClinicId { get; set; }
        public int? RefId { get; set; }
        public bool MustChangePassword { get; set; }
        public DateTime? LastLoginAt { get; set; }

        // Computed
        public string FullName => $"{FirstName} {LastName}".Trim();
        /// <summary>
        /// This uses the first character of FirstName, or a fixed Persian letter when the name is
        /// null or empty.
        /// </summary>
        public string Initial => FirstName?.Length > 0 ? FirstName[0].ToString() : "ک";
        /// <summary>
        /// The role is normalised before matching, so stored variants share a label. Any unmatched
        /// role is shown as stored.
        /// </summary>
        public string RoleDisplay => RoleAccess.NormalizeRole(Role) switch
        {
            "Admin" => "مدیر",
            "Therapist" => "روان\u200Cشناس و مشاور",
            "Secretary" => "مسئول پذیرش",
            "TechnicalManager" => "مسئول فنی(سوپروایزر)",
            _ => Role
        };
        /// <summary>
        /// These flags use the raw Role through RoleAccess, not RoleDisplay.
        /// </summary>
        public bool IsAdmin => RoleAccess.IsManagerRole(Role);
        public bool IsTherapist => RoleAccess.IsTherapistRole(Role);
        public bool IsSecretary => RoleAccess.IsReceptionRole(Role);
        public bool IsTechnicalManager => RoleAccess.IsTechnicalManagerRole(Role);
    }

    /// <summary>Manager-defined (or seeded) grouping for internal meetings. Part of the synced
    /// payload.</summary>
    public class WorkshopCategory : ISyncable
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;

        /// <summary>Hex color, e.g. "#3B82F6".</summary>
        public string Color { get; set; } = "#6366F1";

        /// <summary>Segoe MDL2 glyph, e.g. "&#xE943;". Empty means "no icon".</summary>
        public string Icon { get; set; } = "\uE7EE";
        public string? Description { get; set; }
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; }
        /// <summary>
        /// Both timestamps default to the clinic clock at construction.
        /// </summary>
        public DateTime CreatedAt { get; set; } = Time.ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = Time.ClinicClock.Now;
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public DateTime? LastSyncedAt { get; set; }
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; }

        /// <summary>
        /// There is no initialiser, so this is null unless loaded or assigned.
        /// </summary>
        public System.Collections.Generic.ICollection<Workshop> Workshops { get; set; }
    }
}
