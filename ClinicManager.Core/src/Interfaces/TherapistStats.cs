/*
 * Plain result objects for therapist reporting: aggregated session, client, revenue, share and
 * working-time figures, plus a rating summary. AverageStars is nullable, so a therapist with no
 * ratings can carry no average instead of zero.
 */
using ClinicManager.Core.Models;
using System;

namespace ClinicManager.Core.Interfaces
{
    public class TherapistStats
    {
        public int TherapistId { get; set; }
        public int TotalSessions { get; set; }
        public int TotalClients { get; set; }
        public int NewClients { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal TherapistShare { get; set; }
        public decimal ClinicShare { get; set; }
        public TimeSpan TotalWorkHours { get; set; }
        public double AverageSessionDuration { get; set; }
        public double ClientRetentionRate { get; set; }
    }

    // خلاصه امتیاز درمانگر
    public class TherapistRatingSummary
    {
        public int TherapistId { get; set; }
        public double? AverageStars { get; set; }
        public int RatingCount { get; set; }
    }
}
