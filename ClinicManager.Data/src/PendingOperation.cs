using System;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Data
{
    /// <summary>
    /// Represents a pending sync operation in the local outbox queue.
    /// Stores operations that need to be synchronized to the server.
    /// </summary>
    public class PendingOperation
    {
        /// <summary>
        /// This is the local row key only. LocalId is the value carried for idempotency.
        /// </summary>
        public int Id { get; set; }

        /// <summary>Unique local identifier for idempotency</summary>
        public Guid LocalId { get; set; }

        /// <summary>Type of operation (Create, Update, Delete, Upsert)</summary>
        public OperationType OperationType { get; set; }

        /// <summary>String representation of the operation type for database storage</summary>
        public string OperationTypeName { get; set; } = string.Empty;

        /// <summary>Type of entity being modified (Client, Appointment, etc.)</summary>
        public string EntityType { get; set; } = string.Empty;

        /// <summary>ID of the entity being modified (null for new entities)</summary>
        public int? EntityId { get; set; }

        /// <summary>Serialized payload data as JSON</summary>
        public string? DataJson { get; set; }

        /// <summary>When this operation was created locally</summary>
        public DateTime CreatedAt { get; set; } = ClinicClock.Now;

        /// <summary>When the last sync attempt was made</summary>
        public DateTime? LastAttemptAt { get; set; }

        /// <summary>Number of times this operation has been attempted</summary>
        public int RetryCount { get; set; } = 0;

        /// <summary>Maximum number of retries before giving up</summary>
        public int MaxRetries { get; set; } = 5;

        /// <summary>Current status of the operation</summary>
        public OperationStatus Status { get; set; } = OperationStatus.Pending;

        /// <summary>The status values under the names the outbox queries use.</summary>
        public static class Statuses
        {
            public const OperationStatus Pending = OperationStatus.Pending;
            public const OperationStatus InProgress = OperationStatus.Processing;
            public const OperationStatus Failed = OperationStatus.Failed;
        }

        /// <summary>Priority for sync order (lower = higher priority)</summary>
        public int Priority { get; set; } = 0;

        /// <summary>Entity version for optimistic concurrency (when server supports it)</summary>
        public int EntityVersion { get; set; } = 1;

        /// <summary>Error recorded by the last failed sync attempt.</summary>
        public string? LastError { get; set; }

        /// <summary>
        /// Serialized server-side entity payload captured at the moment of
        /// conflict. Populated only when <see cref="Status"/> is
        /// <see cref="OperationStatus.Conflict"/>; cleared once resolved.
        /// </summary>
        public string? ConflictData { get; set; }

        /// <summary>
        /// Server version that was the basis of this operation when the
        /// conflict was detected. Used by SyncService to compare against
        /// the LWW winner and by the UI conflict panel.
        /// </summary>
        public int? BaseVersion { get; set; }

        /// <summary>Deserializes the payload to the specified type.</summary>
        public T? GetData<T>() where T : class
        {
            // A null or empty payload returns null instead of throwing, since an empty string is
            // not valid JSON.
            if (string.IsNullOrEmpty(DataJson)) return null;

            // Default serializer options are used, so property names match case-sensitively. This
            // reads back what SetData wrote, but not JSON written with other naming. A stored
            // literal "null" also yields null.
            return System.Text.Json.JsonSerializer.Deserialize<T>(DataJson);
        }

        /// <summary>Serializes and stores the payload.</summary>
        public void SetData<T>(T data) where T : class
        {
            // Serializes against the static type T, so members that exist only on a derived
            // runtime type are not written.
            DataJson = System.Text.Json.JsonSerializer.Serialize(data);
        }

        /// <summary>True if this operation can be retried.</summary>
        public bool CanRetry => RetryCount < MaxRetries && Status != OperationStatus.Rejected;

        /// <summary>Exponential backoff delay for retry (in seconds).</summary>
        public TimeSpan GetNextRetryDelay()
        {
            // Exponential backoff: 2^retry seconds, max 5 minutes
            return TimeSpan.FromSeconds(Math.Min(Math.Pow(2, RetryCount), 300));
        }
    }
}
