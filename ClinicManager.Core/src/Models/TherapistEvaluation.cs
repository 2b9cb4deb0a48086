using System;
using System.Collections.Generic;
using ClinicManager.Core.Sync;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// A criterion is matched by Key when Key is non-empty, otherwise by Title. Renaming a Title
    /// can therefore detach manager-defined criteria from earlier scores.
    /// </summary>
    public class EvaluationCriterion
    {
        public int Id { get; set; }

        /// <summary>Normalised English key of a seeded/system criterion; empty for
        /// manager-defined Persian criteria (matched by their Persian Title instead).</summary>
        public string Key { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; }
        /// <summary>Display only; score values travel with each item.</summary>
        public int MaxScore { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>A plain score between 0 and the criterion's max.</summary>
    public class TherapistEvaluationItem
    {
        public int Id { get; set; }
        public int CriterionId { get; set; }
        /// <summary>
        /// Nothing in this type bounds the score; the 0-to-max rule has to be enforced wherever
        /// items are created.
        /// </summary>
        public decimal Score { get; set; }
        public string Comment { get; set; }

        public EvaluationCriterion Criterion { get; set; }
    }

    /// <summary>
    /// A row targets either a staff user (TargetUserId) or, in legacy rows, a therapist alone.
    /// Readers must handle both shapes and ClinicId 0.
    /// </summary>
    public class TherapistEvaluation
    {
        public int Id { get; set; }

        /// <summary>Owning clinic; 0 for rows created before this field existed.</summary>
        public int ClinicId { get; set; }

        /// <summary>Therapist context when the target is a therapist; null otherwise.</summary>
        public int? TherapistId { get; set; }

        /// <summary>The staff user being evaluated; null for legacy therapist-manager rows.</summary>
        public int? TargetUserId { get; set; }

        /// <summary>Calendar month this evaluation belongs to, yyyy-MM.</summary>
        public string PeriodKey { get; set; }

        /// <summary>Who performed the evaluation; null when the creator was deleted.</summary>
        public int? EvaluatedById { get; set; }

        public DateTime EvaluatedAt { get; set; }

        /// <summary>Optional overall result; null when no numeric score exists.</summary>
        public decimal? OverallScore { get; set; }

        public string Notes { get; set; }

        // Navigation properties
        public List<TherapistEvaluationItem> Items { get; set; } = new List<TherapistEvaluationItem>();
    }

    /// <summary>Monthly evaluation lock state for the scoring screen.</summary>
    public class EvaluationLockStatus
    {
        /// <summary>True when the manager may not currently start a new evaluation.</summary>
        public bool Locked { get; set; }

        /// <summary>When the lock expires (start of the next month); null when <see cref="Locked"/> is false.</summary>
        public DateTime? UnlockAt { get; set; }

        /// <summary>The id of the evaluation that locks the current period, when <see cref="Locked"/> is true.</summary>
        public int? LastEvaluationId { get; set; }

        /// <summary>The current evaluation period key, yyyy-MM.</summary>
        public string PeriodKey { get; set; }

        /// <summary>Human-readable Persian label for the current period (e.g. "اردیبهشت ۱۴۰۵"),
        /// rendered through the clinic's own calendar rather than Gregorian formatting.</summary>
        public string PeriodLabel { get; set; }
    }

    /// <summary>Minimal colleague/target bundle for the self-evaluation screen. Deliberately
    /// excludes confidential user fields such as username, mobile, email or permissions.</summary>
    public class EvaluationColleague
    {
        public int UserId { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;

        /// <summary>Non-null for therapist-role targets; always null for non-therapist targets.
        /// Reused as the existing therapist-evaluation target key.</summary>
        public int? TherapistId { get; set; }

        /// <summary>True when <see cref="TherapistId"/> is set.</summary>
        public bool IsTherapist { get; set; }
    }

    public class SelfEvaluationCriterion
    {
        public int CriterionId { get; set; }
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Mean score for one criterion across all of the caller's evaluations, on that criterion's
        /// own 0..MaxScore scale.
        /// </summary>
        public double Average { get; set; }
        public int MaxScore { get; set; }
    }

    public class SelfEvaluationPeriod
    {
        public string PeriodKey { get; set; } = string.Empty;
        public string PeriodLabel { get; set; } = string.Empty;
        public double Average { get; set; }
        public int EvaluationCount { get; set; }
    }

    /// <summary>Anonymity-safe aggregate of the caller's own evaluation results, across all of
    /// their evaluators. Never carries a manager or reviewer identity.</summary>
    public class SelfEvaluationSummary
    {
        /// <summary>
        /// EvaluationCount is what gets compared with AnonymityThreshold. When it falls short,
        /// Criteria and Periods should stay empty so that no single evaluator's scores can be
        /// inferred.
        /// </summary>
        public int EvaluationCount { get; set; }
        public double? AverageScore { get; set; }
        public double? AverageTotal { get; set; }
        public int MaxTotal { get; set; }
        public int AnonymityThreshold { get; set; }

        /// <summary>True when <see cref="EvaluationCount"/> is below
        /// <see cref="AnonymityThreshold"/>; per-item detail must not be disclosed.</summary>
        public bool DetailHidden { get; set; }
        public List<SelfEvaluationCriterion> Criteria { get; set; } = new List<SelfEvaluationCriterion>();
        public List<SelfEvaluationPeriod> Periods { get; set; } = new List<SelfEvaluationPeriod>();
    }

    public class SelfEvaluationDetailItem
    {
        public int CriterionId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; }
        public double Score { get; set; }
        public int MaxScore { get; set; }

        /// <summary>The score label for this item.</summary>
        public string ScoreLabel { get; set; }
    }

    /// <summary>
    /// Per-evaluation record shown to the evaluated person. It has no evaluator field, which keeps
    /// the anonymity rule of the summary types.
    /// </summary>
    public class SelfEvaluationRecord
    {
        public int EvaluationId { get; set; }
        public string PeriodKey { get; set; }
        public string PeriodLabel { get; set; }
        public DateTime? EvaluatedAt { get; set; }
        /// <summary>
        /// Null when the evaluation stored no OverallScore; a null here should not be treated as
        /// zero when averaging.
        /// </summary>
        public double? OverallScore { get; set; }
        public int MaxScore { get; set; }
        public List<SelfEvaluationDetailItem> Items { get; set; } = new List<SelfEvaluationDetailItem>();
    }

    public class SelfEvaluationDetail
    {
        public int EvaluationCount { get; set; }
        public double? AverageScore { get; set; }
        public int MaxScore { get; set; }
        public List<SelfEvaluationRecord> Evaluations { get; set; } = new List<SelfEvaluationRecord>();
    }

    /// <summary>A single criterion's plain score with optional comment.</summary>
    public class TherapistEvaluationItemInput
    {
        public int CriterionId { get; set; }
        public decimal Score { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>
    /// TargetUserId is the current way to address a target. TherapistId is still accepted, so a
    /// request may carry either one, or both.
    /// </summary>
    public class TherapistEvaluationCreateRequest
    {
        /// <summary>The staff user being evaluated.</summary>
        public int? TargetUserId { get; set; }

        /// <summary>Accepted for backward compatibility (older therapist-typed clients).</summary>
        public int? TherapistId { get; set; }

        public string Notes { get; set; }
        public List<TherapistEvaluationItemInput> Items { get; set; } = new List<TherapistEvaluationItemInput>();
    }

    public class EvaluationScaleEntry
    {
        public int Value { get; set; }
        public string Label { get; set; } = string.Empty;
    }

    /// <summary>
    /// One calendar month of scores for a therapist. AverageScore is the per-evaluation mean, and
    /// TotalScore is the sum for the month.
    /// </summary>
    public class TherapistMonthlyScore
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public string Label { get; set; } = string.Empty;
        public decimal AverageScore { get; set; }
        public decimal TotalScore { get; set; }
        public int EvaluationCount { get; set; }
    }

    public class TherapistEvaluationSummary
    {
        public int TherapistId { get; set; }
        public int EvaluationCount { get; set; }
        public decimal? AverageScore { get; set; }
        public decimal? AverageTotal { get; set; }
        public DateTime? LastEvaluatedAt { get; set; }
        public string TherapistName { get; set; } = string.Empty;
        /// <summary>
        /// Keyed by criterion text rather than id, so two criteria with the same key or title would
        /// merge into one entry.
        /// </summary>
        public Dictionary<string, decimal> PerCriterion { get; set; } = new Dictionary<string, decimal>();
        public List<TherapistMonthlyScore> Monthly { get; set; } = new List<TherapistMonthlyScore>();
    }

    public class EvaluationReport
    {
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int MaxTotalScore { get; set; }
        public decimal? ClinicAverage { get; set; }
        public List<EvaluationCriterion> Criteria { get; set; } = new List<EvaluationCriterion>();
        public List<EvaluationScaleEntry> Scale { get; set; } = new List<EvaluationScaleEntry>();
        public List<TherapistEvaluationSummary> Therapists { get; set; } = new List<TherapistEvaluationSummary>();
    }

    /// <summary>
    /// A money reversal/re-application of a therapist's share after a source edit.
    /// </summary>
    public sealed class TherapistShareAdjustment : ISyncable
    {
        public int Id { get; set; }
        public int TherapistId { get; set; }
        public string SourceType { get; set; } = "";
        public int SourceId { get; set; }
        /// <summary>
        /// Records which edit of the source produced this delta, so that re-applying the same edit
        /// can be recognised.
        /// </summary>
        public int SourceVersion { get; set; }

        /// <summary>Negative for a reversal/decrease, positive for a re-application/increase.</summary>
        public long Delta { get; set; }

        /// <summary>Compact local Gregorian YYYY-MM of the original therapist share.</summary>
        public string EarningMonth { get; set; } = "";
        /// <summary>Settlement month the adjustment is credited to, YYYY-MM.</summary>
        public string SettlementMonth { get; set; } = "";
        public string Reason { get; set; } = "";
        public int? ActorId { get; set; }
        public int? ActorCustomerId { get; set; }
        /// <summary>
        /// Identifies the command that produced this adjustment, so that a replayed command can be
        /// matched against adjustments already recorded.
        /// </summary>
        public string CommandKey { get; set; } = "";
        /// <summary>
        /// Unlike the other syncable models, LocalId has no default here. The creator must assign
        /// it, or every row shares Guid.Empty.
        /// </summary>
        public Guid LocalId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? LastSyncedAt { get; set; }
        /// <summary>
        /// No explicit default, so a new adjustment starts at the enum's zero value rather than
        /// being set to Pending explicitly.
        /// </summary>
        public SyncStatus SyncStatus { get; set; }
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; }
    }
}
