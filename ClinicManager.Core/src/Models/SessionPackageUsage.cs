/*
 * Links a session package to what it consumed and what paid for it. A usage row records that one
 * session drew from a package and its position there, and a package payment row credits part of a
 * payment to a package with a type. Both carry the ISyncable fields, and neither updates the
 * package's UsedSessions or PaidAmount itself.
 */
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// مصرف یک جلسه از بستهٔ جلسات، با شمارهٔ آن جلسه در بسته.
    /// </summary>
    public class SessionPackageUsage : ISyncable
    {
        public int Id { get; set; }
        /// <summary>
        /// Together with SessionId, this names the package a session was counted against.
        /// </summary>
        public int SessionPackageId { get; set; }
        public int SessionId { get; set; }
        public int SessionNumberInPackage { get; set; }
        public DateTime UsedAt { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;

        public SessionPackage SessionPackage { get; set; } = null!;
        public Session Session { get; set; } = null!;
    }

    /// <summary>
    /// پرداختی که به یک بستهٔ جلسات منسوب شده است، با نوع آن (بیعانه، قسط، تسویه نهایی، پرداخت کامل).
    /// </summary>
    public class SessionPackagePayment : ISyncable
    {
        public int Id { get; set; }
        public int SessionPackageId { get; set; }
        public int PaymentId { get; set; }
        /// <summary>
        /// The amount credited to the package by this row, held on the link and separate from the
        /// referenced Payment.
        /// </summary>
        public decimal Amount { get; set; }
        /// <summary>
        /// Defaults to installment; an unknown value is shown as raw text by PaymentTypeDisplay.
        /// </summary>
        public string PaymentType { get; set; } = "installment"; // deposit, installment, final, full
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;

        // Navigation properties
        public SessionPackage SessionPackage { get; set; } = null!;
        public Payment Payment { get; set; } = null!;

        public string PaymentTypeDisplay => PaymentType switch
        {
            "deposit" => "بیعانه",
            "installment" => "قسط",
            "final" => "تسویه نهایی",
            "full" => "پرداخت کامل",
            _ => PaymentType
        };
    }
}
