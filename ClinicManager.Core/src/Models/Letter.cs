/*
 * Holds one piece of clinic correspondence, kept in step through the ISyncable fields. It holds
 * the letter's text, sender and recipient details, and optional links to a client, therapist,
 * author, template, approver and the letter it answers. It also holds a status with separate
 * approval, sending and delivery timestamps. The read-only helpers at the end turn LetterType,
 * Status, Direction, Priority and DeliveryMethod into Persian labels and hex color strings,
 * falling back to the enum's ToString(). DeliveryMethodDisplay shows "-" when no method is set and
 * names the enum as Models.DeliveryMethod because the property of the same name hides the type.
 * StatusDisplay gives PendingApproval and Approved one label, and gives Rejected the same label as
 * Draft, so logic must test Status itself.
 */
using ClinicManager.Core.Sync;
using System;
using System.Collections.Generic;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// مدل نامه اداری
    /// </summary>
    public class Letter : ISyncable
    {
        /// <summary>
        /// Integer identifier, separate from LocalId: LocalId gets a fresh Guid.NewGuid() when the
        /// object is constructed, while Id stays 0 until something assigns it.
        /// </summary>
        public int Id { get; set; }

        // === اطلاعات پایه ===
        /// <summary>شماره نامه</summary>
        public string LetterNumber { get; set; }
        /// <summary>زیرنوع نامه: referral/certificate/report/letter/other</summary>
        public string SubType { get; set; }
        /// <summary>
        /// With these defaults, plus Status = Draft below, a newly constructed letter is an
        /// internal, outgoing, normal-priority draft whose Title and Body are empty strings rather
        /// than null; the other text fields have no initializer and start null.
        /// </summary>
        public LetterType LetterType { get; set; } = LetterType.Internal;
        public LetterDirection Direction { get; set; } = LetterDirection.Outgoing;
        public string Title { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public LetterPriority Priority { get; set; } = LetterPriority.Normal;

        // === فرستنده و گیرنده ===
        /// <summary>نام فرستنده</summary>
        public string SenderName { get; set; }
        /// <summary>عنوان فرستنده (محل امضا)</summary>
        public string SenderTitle { get; set; }
        /// <summary>نام گیرنده/مقام</summary>
        public string RecipientName { get; set; }
        /// <summary>عنوان گیرنده</summary>
        public string RecipientTitle { get; set; }
        /// <summary>سازمان/موسسه گیرنده</summary>
        public string RecipientOrganization { get; set; }
        /// <summary>آدرس گیرنده</summary>
        public string RecipientAddress { get; set; }
        /// <summary>تلفن گیرنده</summary>
        public string RecipientPhone { get; set; }

        // === ارتباطات ===
        /// <summary>بیمار مربوطه (اختیاری)</summary>
        public int? ClientId { get; set; }
        /// <summary>درمانگر مربوطه (اختیاری)</summary>
        public int? TherapistId { get; set; }
        /// <summary>نویسنده نامه</summary>
        public int? AuthorUserId { get; set; }
        /// <summary>قالب استفاده شده</summary>
        public int? TemplateId { get; set; }

        // === وضعیت و تاریخ‌ها ===
        public LetterStatus Status { get; set; } = LetterStatus.Draft;
        /// <summary>تاریخ نامه</summary>
        public DateTime? Date { get; set; }
        /// <summary>
        /// Both come from ClinicClock.Now at construction; every setter here is plain, so nothing
        /// refreshes UpdatedAt when a letter is edited and code that changes a letter has to set
        /// it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = ClinicManager.Core.Time.ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicManager.Core.Time.ClinicClock.Now;
        /// <summary>تاریخ و زمان انقضا</summary>
        public DateTime? ExpiresAt { get; set; }

        // === تأیید و ارسال ===
        /// <summary>تأییدکننده نامه</summary>
        public int? ApprovedById { get; set; }
        /// <summary>
        /// These stay null until something records the matching step; Status is not derived from
        /// them, so the two are consistent only when callers update them together.
        /// </summary>
        public DateTime? ApprovedAt { get; set; }
        public DateTime? SentAt { get; set; }
        public DateTime? DeliveredAt { get; set; }

        // === روش تحویل و پیگیری ===
        public DeliveryMethod? DeliveryMethod { get; set; }
        /// <summary>شماره پیگیری</summary>
        public string TrackingNumber { get; set; }

        // === پاسخ و زنجیره مکاتبات ===
        /// <summary>در پاسخ به کدام نامه</summary>
        public int? ParentLetterId { get; set; }
        /// <summary>شماره نامه پاسخ</summary>
        public string ResponseLetterNumber { get; set; }

        // === متفرقه ===
        /// <summary>برچسب‌ها (جدا شده با کاما)</summary>
        public string Tags { get; set; }
        /// <summary>یادداشت‌های داخلی</summary>
        public string Notes { get; set; }
        /// <summary>تعداد پیوست‌ها</summary>
        public int AttachmentCount { get; set; }
        /// <summary>محرمانه</summary>
        public bool IsConfidential { get; set; }

        // === سینک ===
        public Guid LocalId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// A new object starts as SyncStatus.Pending at Version 1 with LastSyncedAt null; IsDeleted
        /// is only a flag, and setting it removes neither the object nor its attachments or
        /// history.
        /// </summary>
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        // === Navigation Properties ===
        public Client Client { get; set; }
        /// <summary>
        /// Each navigation object pairs with a nullable key above (TherapistId, AuthorUserId,
        /// TemplateId, ApprovedById, ParentLetterId); the class does not keep object and id in
        /// step, and AuthorUser and ApprovedBy are both User, told apart only by their keys.
        /// </summary>
        public Therapist Therapist { get; set; }
        public User AuthorUser { get; set; }
        public LetterTemplate Template { get; set; }
        public User ApprovedBy { get; set; }
        public Letter ParentLetter { get; set; }  // نامه اصلی (برای پاسخ‌ها)
        /// <summary>
        /// Neither collection has an initializer, so both are null on a new Letter until assigned;
        /// AttachmentCount is a separate stored number and is not computed from Attachments.
        /// </summary>
        public ICollection<LetterAttachment> Attachments { get; set; }
        public ICollection<LetterHistory> History { get; set; }

        // === Helper Properties ===

        /// <summary>نام فارسی نوع نامه</summary>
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

        /// <summary>نام فارسی وضعیت</summary>
        public string StatusDisplay => Status switch
        {
            LetterStatus.Draft => "پیش‌نویس",
            LetterStatus.PendingApproval => "آماده ارسال",
            LetterStatus.Approved => "آماده ارسال",
            LetterStatus.Rejected => "پیش‌نویس",
            LetterStatus.Sent => "ارسال شده",
            LetterStatus.Delivered => "تحویل شده",
            LetterStatus.Archived => "آرشیو شده",
            _ => Status.ToString()
        };

        /// <summary>رنگ وضعیت</summary>
        public string StatusColor => Status switch
        {
            LetterStatus.Draft => "#94A3B8",
            LetterStatus.PendingApproval => "#3B82F6",
            LetterStatus.Approved => "#3B82F6",
            LetterStatus.Rejected => "#94A3B8",
            LetterStatus.Sent => "#3B82F6",
            LetterStatus.Delivered => "#8B5CF6",
            LetterStatus.Archived => "#6B7280",
            _ => "#94A3B8"
        };

        /// <summary>نام فارسی جهت نامه</summary>
        public string DirectionDisplay => Direction switch
        {
            LetterDirection.Outgoing => "صادره",
            LetterDirection.Incoming => "وارده",
            LetterDirection.Internal => "داخلی",
            _ => Direction.ToString()
        };

        /// <summary>نام فارسی اولویت</summary>
        public string PriorityDisplay => Priority switch
        {
            LetterPriority.Low => "کم",
            LetterPriority.Normal => "عادی",
            LetterPriority.High => "زیاد",
            LetterPriority.Urgent => "فوری",
            _ => Priority.ToString()
        };

        /// <summary>رنگ اولویت</summary>
        public string PriorityColor => Priority switch
        {
            LetterPriority.Low => "#94A3B8",
            LetterPriority.Normal => "#3B82F6",
            LetterPriority.High => "#B45309",
            LetterPriority.Urgent => "#EF4444",
            _ => "#94A3B8"
        };

        /// <summary>نام فارسی روش تحویل</summary>
        public string DeliveryMethodDisplay => DeliveryMethod switch
        {
            Models.DeliveryMethod.Print => "چاپ",
            Models.DeliveryMethod.InPerson => "حضوری",
            Models.DeliveryMethod.Post => "پست",
            Models.DeliveryMethod.Email => "ایمیل",
            Models.DeliveryMethod.Fax => "فکس",
            Models.DeliveryMethod.Courier => "پیک",
            Models.DeliveryMethod.Digital => "الکترونیکی",
            null => "-",
            _ => DeliveryMethod.ToString()
        };
    }
}
