using System;
using System.Collections.Generic;

namespace ClinicManager.Core.Models
{
    // === گردش کار نامه (امضا و جایگشت) ===

    /// <summary>یک امضا/جایگشت روی نامه (به‌ترتیب OrderIndex)</summary>
    public class LetterEndorsement
    {
        /// <summary>
        /// Endorsements are ordered by OrderIndex; SignedAt records when each was made.
        /// </summary>
        public int Id { get; set; }
        public int? UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        /// <summary>عنوان شغلی کاربر در زمان امضا</summary>
        public string? UserTitle { get; set; }
        public string? SignatureData { get; set; }
        /// <summary>یادداشت چاپ‌شده</summary>
        public string? PrintedNote { get; set; }
        public int OrderIndex { get; set; }
        public DateTime SignedAt { get; set; }
    }

    /// <summary>یادداشت خصوصی</summary>
    public class LetterPrivateNote
    {
        public int Id { get; set; }
        public int? UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>وضعیت گردش کار یک نامه</summary>
    public class LetterWorkflow
    {
        public int LetterId { get; set; }
        /// <summary>idle | with_manager | with_reviewer | completed</summary>
        public string? WorkflowState { get; set; }
        public int? AssignedToUserId { get; set; }
        public string? AssignedToName { get; set; }
        public DateTime? PrintedAt { get; set; }
        public string? PrintedByName { get; set; }
        /// <summary>
        /// At most four endorsement blocks by default; PrintedBlocksFull is true once Count reaches
        /// this limit.
        /// </summary>
        public int MaxEndorsements { get; set; } = 4;
        public bool CanAct { get; set; }
        public bool HasSignature { get; set; }
        public List<LetterEndorsement> Endorsements { get; set; } = new();
        public List<LetterPrivateNote> PrivateNotes { get; set; } = new();

        public bool PrintedBlocksFull => Endorsements.Count >= MaxEndorsements;
        /// <summary>
        /// The state comparison ignores case, so "Completed" also counts as completed; a null state
        /// is not completed.
        /// </summary>
        public bool IsCompleted => string.Equals(WorkflowState, "completed",
            System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>درخواست جایگشت / پاس‌کاری</summary>
    public class LetterForwardRequest
    {
        public int ToUserId { get; set; }
        /// <summary>
        /// Sign tells whether the sender signs before forwarding to ToUserId; both notes are
        /// optional and may be null.
        /// </summary>
        public bool Sign { get; set; }
        /// <summary>یادداشت چاپ‌شده (اختیاری)</summary>
        public string? PrintedNote { get; set; }
        /// <summary>یادداشت خصوصی (اختیاری)</summary>
        public string? PrivateNote { get; set; }
    }

    /// <summary>وضعیت امضای کاربر جاری (برای پنجره امضا)</summary>
    public class UserSignatureState
    {
        public bool HasSignature { get; set; }
        public string? SignatureData { get; set; }
        /// <summary>
        /// آیا این کاربر مجاز به امضا در مرحله گردش فعلی است؟
        /// </summary>
        public bool MaySign { get; set; }
    }
}
