using System.Text.Json.Serialization;
using ClinicManager.Core.Models;

namespace ClinicManager.Api
{
    /// <summary>Held state of one local record, as the server's held-status endpoint reports it.</summary>
    public class HeldStatusItem
    {
        [JsonPropertyName("entity_type")]
        public string EntityType { get; set; } = string.Empty;

        [JsonPropertyName("entity_id")]
        public Guid EntityId { get; set; }

        [JsonPropertyName("state")]
        public string? State { get; set; }
    }

    /// <summary>The side a sync conflict is settled for.</summary>
    public class ConflictResolutionRequest
    {
        public string Resolution { get; set; } = string.Empty;
    }

    public class ConflictResolutionResponse
    {
        public bool Success { get; set; }
    }

    public class BackupListResponse
    {
        public int Total { get; set; }
        public List<BackupRecord> Items { get; set; } = new();
    }

    /// <summary>A notification for the signed-in user (bell panel of the main window).</summary>
    public class ClinicNotification
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string NotificationType { get; set; } = string.Empty;
        public bool IsRead { get; set; }
        /// <summary>1 is the most urgent; 1 and 2 count as important.</summary>
        public int Priority { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string? ActionLabel { get; set; }
        public string? RelatedEntityType { get; set; }
        public int? RelatedEntityId { get; set; }
    }
}

// The app reads the internal-letter types from Core.Models (InternalLetterDetailDialog names
// Core.Models.InternalLetter; InternalLetterStaffLocalLoader imports only Core.Models).
namespace ClinicManager.Core.Models
{
    /// <summary>An in-app letter between two staff members.</summary>
    public class InternalLetter
    {
        public int Id { get; set; }
        public int SenderUserId { get; set; }
        public string SenderName { get; set; } = string.Empty;
        public int RecipientUserId { get; set; }
        public string RecipientName { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public bool IsConfidential { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>Null while the recipient has not opened it.</summary>
        public DateTime? ReadAt { get; set; }
        /// <summary>Send time in the Persian calendar, as the server formats it.</summary>
        public string PersianSentAt { get; set; } = string.Empty;
    }

    public class InternalLetterCreateRequest
    {
        public int RecipientUserId { get; set; }
        public string Subject { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public bool IsConfidential { get; set; }
    }

    /// <summary>A staff member who can receive internal letters.</summary>
    public class InternalLetterStaffItem
    {
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string RoleLabel { get; set; } = string.Empty;
        public bool CanReceiveConfidential { get; set; }
    }
}
