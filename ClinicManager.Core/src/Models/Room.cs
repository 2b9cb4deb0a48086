/*
 * Holds a bookable room's settings (name, capacity, color, display order, active flag) together
 * with the ISyncable bookkeeping fields, and has no behavior of its own.
 */
using System;
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models
{
    public class Room : ISyncable
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// New rooms start with a capacity of two unless the caller sets another value.
        /// </summary>
        public int Capacity { get; set; } = 2;
        public bool IsActive { get; set; } = true;
        public string? Color { get; set; }
        public int DisplayOrder { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        // Sync fields
        public Guid LocalId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Each new instance starts as Pending at version 1 with its own fresh LocalId.
        /// </summary>
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }
    }
}
