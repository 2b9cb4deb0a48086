/*
 * Reports the result of a sync run: the count synced, success, error text and repaired linked
 * discounts.
 */
using System;

namespace ClinicManager.Core.Interfaces
{
    public class SyncCompletedEventArgs : EventArgs
    {
        public int LinkedDiscountRepairs { get; set; }

        public int SyncedCount { get; set; }
        public bool Success { get; set; }
        public string? Error { get; set; }
    }
}
