/*
 * Carries attachment fields without a file path, with a nullable size shown as whole kilobytes.
 */
using ClinicManager.Core.Sync;
using System;
using System.Linq;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// DTO پیوست نامه برای API (بدون FilePath)
    /// </summary>
    public class LetterAttachmentDto
    {
        public int Id { get; set; }
        public int LetterId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public long? FileSize { get; set; }
        public string ContentType { get; set; }
        public string Description { get; set; }
        public DateTime CreatedAt { get; set; }
        
        /// <summary>
        /// Null or non-positive size gives an empty string; otherwise bytes/1024 is rounded (to
        /// even, so 2,560 bytes shows 2) and floored at 1, so 300 bytes shows 1.
        /// </summary>
        public string SizeDisplay => (FileSize ?? 0) > 0 ? ClinicManager.Core.Helpers.JalaliDate.ToPersianDigits($"{Math.Max(1, (long)Math.Round((FileSize ?? 0) / 1024.0))} کیلوبایت") : string.Empty;
    }
}
