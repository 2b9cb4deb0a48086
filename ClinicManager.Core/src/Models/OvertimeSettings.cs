using System;
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// Site-wide overtime-fee calculation.
    ///
    /// Overtime happens when a client stays longer than the scheduled duration
    /// and extra minutes are charged.
    /// </summary>
    public class OvertimeSettings : ISyncable
    {
        public int Id { get; set; }
        public bool IsEnabled { get; set; } = true;
        public int MinimumMinutes { get; set; } = 5;
        public decimal Multiplier { get; set; } = 1.5m;
        public string CalculationMethod { get; set; } = "multiplier"; // "multiplier" or "per_minute"
        public decimal RatePerMinute { get; set; }              // Used in per_minute method
        public decimal? MaxCharge { get; set; }                 // Cap on overtime charge (nullable)
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>Calculates overtime charge.</summary>
        public decimal CalculateOvertimeCharge(int overtimeMinutes, decimal sessionFee, int scheduledDuration)
        {
            // Below MinimumMinutes nothing is charged; at or above it every overtime minute is
            // billed, not just the excess. With the default 5, 4 minutes cost 0 and 5 minutes bill
            // all 5.
            if (!IsEnabled || overtimeMinutes < MinimumMinutes)
                return 0;
        
            decimal charge;
        
            // Case-sensitive match; any other value takes the multiplier path.
            if (CalculationMethod == "per_minute")
            {
                charge = overtimeMinutes * RatePerMinute;
            }
            else // multiplier
            {
                // Rate per scheduled minute, multiplied by overtime minutes
                var hourlyRate = sessionFee / scheduledDuration;
                // scheduledDuration must be positive, because dividing by zero throws. Example:
                // fee 600000 over 60 minutes is 10000 per minute, and 10 overtime minutes at 1.5
                // give 150000.
                charge = overtimeMinutes * hourlyRate * Multiplier;
            }
        
            // Apply maximum cap if set
            if (MaxCharge.HasValue && charge > MaxCharge.Value)
                charge = MaxCharge.Value;
        
            // Round to whole units
            return Math.Round(charge, 0, MidpointRounding.AwayFromZero);
        }

        // ISyncable implementation
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;
    }
}
