/*
 * Data shapes for splitting revenue between clinic and therapist and for settling a therapist's
 * period. EffectiveCommission carries the two resolved rates with a Source tag. CommissionRatePair
 * also carries the stored self-booked value. TherapistSettlementCalculation gathers one
 * therapist's period totals, adjustments, contract rates and per-payment PaymentDetail rows. The
 * only logic is in HasTwoRates and in RegisteredByDisplay, which gets its label from
 * CommissionRates.Label.
 */
using ClinicManager.Core.Models;
using System;
using System.Collections.Generic;

namespace ClinicManager.Core.Interfaces
{
    public sealed record EffectiveCommission(decimal ClinicBooked, decimal SelfBooked, string Source)
    {
        /// <summary>
        /// Constant values for Source; the constructor does not check Source against them.
        /// </summary>
        public const string Therapist = "therapist";
        public const string Catalog = "catalog";
        public const string ClinicDefault = "clinic_default";
    }

    public sealed record CommissionRatePair(
        decimal ClinicBooked,
        decimal SelfBooked,
        decimal? SelfBookedStored,
        bool IsTherapistSpecific)
    {
        /// <summary>
        /// True only when the rates differ: 40 and 40 gives false, while 40 and 30 gives true.
        /// </summary>
        public bool HasTwoRates => ClinicBooked != SelfBooked;
    }

    // ==================== مدل تسویه درمانگر ====================
    public class TherapistSettlementCalculation
    {
        public int TherapistId { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public int SessionCount { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal ClinicShare { get; set; }
        public decimal TherapistShare { get; set; }
        public decimal PreviousBalance { get; set; }
        public decimal AmountDue { get; set; }

        // تعدیل‌ها
        public List<TherapistShareAdjustment> Adjustments { get; set; } = new();
        public decimal AdjustmentTotal { get; set; }
        public decimal AdjustedTherapistShare { get; set; }

        public List<PeriodContractRate> ContractRates { get; set; } = new();
        public decimal PaidAmount { get; set; }
        // جلسات خودگرفته این دوره
        public decimal SelfBookedRevenue { get; set; }
        public decimal SelfBookedTherapistShare { get; set; }
        public int SelfBookedSessionCount { get; set; }

        // سطرهای پرداخت این دوره
        public List<PaymentDetail> PaymentDetails { get; set; } = new();
    }

    // سطر پرداخت در یک تسویه
    public class PaymentDetail
    {
        public int PaymentId { get; set; }
        public DateTime PaymentDate { get; set; }
        public string? ClientName { get; set; }
        public decimal Amount { get; set; }
        public decimal ClinicSharePercent { get; set; }
        public decimal ClinicAmount { get; set; }
        public decimal TherapistAmount { get; set; }
        /// <summary>
        /// Defaults to clinic, and the display text below is rebuilt from it on every read.
        /// </summary>
        public string RegisteredBy { get; set; } = "clinic";
        public string RegisteredByDisplay => CommissionRates.Label(RegisteredBy);
    }

}
