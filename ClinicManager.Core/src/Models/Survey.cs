/*
 * Plain data shapes for client satisfaction surveys. They cover comparison reports of therapists
 * by question and over time, the responses one therapist received, and the admin models for
 * editing surveys, adding questions and sending surveys in batches. A comparison report nests
 * question axes and one series per therapist, and each series holds monthly and trend points. The
 * classes hold no logic; their only behavior is default values such as empty strings, empty lists,
 * a 1 to 5 rating scale and a 24-hour duplicate window. Only System is imported, so generic
 * collections are written with their full System.Collections.Generic names.
 */
using System;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// One rated question in the comparison report, with the bounds of its scale.
    /// </summary>
    public class SurveyQuestionAxis
    {
        public int QuestionId { get; set; }
        public string QuestionTextFa { get; set; } = string.Empty;
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
    }

    /// <summary>
    /// Average and response count for one month, with Label holding the display text separately
    /// from Year and Month.
    /// </summary>
    public class SurveyMonthlyPoint
    {
        public int Year { get; set; }
        public int Month { get; set; }          // 1-12
        public string Label { get; set; } = string.Empty;
        public decimal Average { get; set; }
        public int ResponseCount { get; set; }
    }

    /// <summary>
    /// Like SurveyMonthlyPoint but keyed by the start of its period. Interval names the period
    /// length and defaults to "monthly".
    /// </summary>
    public class SurveyTrendPoint
    {
        public DateTime PeriodStart { get; set; }
        public string Interval { get; set; } = "monthly";
        public string Label { get; set; } = string.Empty;
        public decimal Average { get; set; }
        public int ResponseCount { get; set; }
    }

    /// <summary>
    /// One therapist's results: averages per question keyed by string, an overall Average, time
    /// series, and send and completion counts. Average is nullable so it can be absent rather than
    /// zero.
    /// </summary>
    public class SurveyTherapistSeries
    {
        public int TherapistId { get; set; }
        public string TherapistName { get; set; } = string.Empty;
        public System.Collections.Generic.Dictionary<string, decimal> PerQuestion { get; set; }
            = new System.Collections.Generic.Dictionary<string, decimal>();
        public System.Nullable<decimal> Average { get; set; }
        public System.Collections.Generic.List<SurveyMonthlyPoint> Monthly { get; set; } = new System.Collections.Generic.List<SurveyMonthlyPoint>();
        public System.Collections.Generic.List<SurveyTrendPoint> Trend { get; set; } = new System.Collections.Generic.List<SurveyTrendPoint>();
        public int TotalSent { get; set; }
        public int TotalCompleted { get; set; }
        /// <summary>
        /// CompletionRate and BelowAverage are supplied by whoever fills the object; nothing here
        /// derives them from TotalSent and TotalCompleted.
        /// </summary>
        public decimal CompletionRate { get; set; }
        public bool BelowAverage { get; set; }
    }

    /// <summary>
    /// Top-level comparison: the question list, one series per therapist, and clinic-wide figures
    /// that mirror the per-therapist fields.
    /// </summary>
    public class SurveyComparisonReport
    {
        public System.Collections.Generic.List<SurveyQuestionAxis> Questions { get; set; } = new System.Collections.Generic.List<SurveyQuestionAxis>();
        public System.Collections.Generic.List<SurveyTherapistSeries> Therapists { get; set; } = new System.Collections.Generic.List<SurveyTherapistSeries>();
        public System.Nullable<decimal> ClinicAverage { get; set; }
        public decimal ClinicCompletionRate { get; set; }
        public int TotalSent { get; set; }
        public int TotalCompleted { get; set; }
    }

    /// <summary>
    /// One answer as shown to a therapist, with a separate nullable slot for rating, text, choice
    /// and boolean values; the scale bounds are nullable as well.
    /// </summary>
    public class TherapistSurveyAnswer
    {
        public int QuestionId { get; set; }
        public string QuestionTextFa { get; set; } = string.Empty;
        public string QuestionType { get; set; } = string.Empty;
        public System.Nullable<int> MinValue { get; set; }
        public System.Nullable<int> MaxValue { get; set; }
        public System.Nullable<int> RatingValue { get; set; }
        public string TextValue { get; set; }
        /// <summary>
        /// ChoiceValue has no initializer, so it is null unless set, unlike the other list
        /// properties in this file.
        /// </summary>
        public System.Collections.Generic.List<string> ChoiceValue { get; set; }
        public System.Nullable<bool> BooleanValue { get; set; }
    }

    /// <summary>
    /// One completed survey seen from the therapist side. CompletedAt, SessionId and SessionDate
    /// are nullable, and Answers starts empty.
    /// </summary>
    public class TherapistSurveyResponse
    {
        public int Id { get; set; }
        public int SurveyId { get; set; }
        public string SurveyTitleFa { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public System.Nullable<int> OverallRating { get; set; }
        public System.Nullable<System.DateTime> CompletedAt { get; set; }
        public System.Nullable<int> SessionId { get; set; }
        public System.Nullable<System.DateTime> SessionDate { get; set; }
        public System.Collections.Generic.List<TherapistSurveyAnswer> Answers { get; set; } = new System.Collections.Generic.List<TherapistSurveyAnswer>();
    }

    /// <summary>
    /// A question as edited in the admin view; it defaults to a 1 to 5 scale, and Options starts as
    /// an empty list.
    /// </summary>
    public class SurveyAdminQuestion
    {
        public int Id { get; set; }
        public string QuestionTextFa { get; set; } = string.Empty;
        public string QuestionType   { get; set; } = string.Empty; // rating|text|single_choice|multi_choice|boolean
        public bool   IsRequired     { get; set; }
        public int    Order          { get; set; }
        public int    MinValue       { get; set; } = 1;
        public int    MaxValue       { get; set; } = 5;
        public System.Collections.Generic.List<string> Options { get; set; }
            = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// Summary row for one survey in the admin list. Status and TriggerType hold the lowercase
    /// codes listed beside them.
    /// </summary>
    public class SurveyAdminItem
    {
        public int    Id                { get; set; }
        public string TitleFa           { get; set; } = string.Empty;
        public string DescriptionFa     { get; set; }
        public string Status            { get; set; } = string.Empty; // draft|active|inactive
        public bool   IsDefault         { get; set; }
        public string TriggerType       { get; set; } = string.Empty; // manual|after_session|scheduled
        public int    DelayHours        { get; set; }
        public int    ExpiryDays        { get; set; }
        public bool   SendSms           { get; set; }
        public bool   ReminderEnabled   { get; set; }
        public int    ReminderAfterHours { get; set; }
        public int    TotalResponses    { get; set; }
        public int    QuestionCount     { get; set; }
        public DateTime CreatedAt       { get; set; }
    }

    /// <summary>
    /// Adds the full question list to the summary fields it inherits.
    /// </summary>
    public class SurveyAdminDetail : SurveyAdminItem
    {
        public System.Collections.Generic.List<SurveyAdminQuestion> Questions { get; set; }
            = new System.Collections.Generic.List<SurveyAdminQuestion>();
    }

    /// <summary>
    /// One survey sent to a client. TherapistId and SmsSent are nullable, so an unset value stays
    /// distinguishable from 0 or false.
    /// </summary>
    public class SurveyAdminResponse
    {
        public int    Id            { get; set; }
        public int    ClientId      { get; set; }
        public string ClientName    { get; set; } = string.Empty;
        public int?   TherapistId   { get; set; }
        public string TherapistName { get; set; }
        public string Status        { get; set; } = string.Empty; // pending|completed|expired|skipped
        public int?   OverallRating { get; set; }
        public DateTime? SentAt      { get; set; }
        public DateTime? CompletedAt { get; set; }
        public DateTime? ExpiresAt   { get; set; }
        public bool?   SmsSent      { get; set; }
        public string SmsError      { get; set; }
    }

    /// <summary>
    /// Every member is nullable with no default, so each field starts unset and can be told apart
    /// from an empty, false or zero value.
    /// </summary>
    public class SurveyAdminUpdate
    {
        public string TitleFa           { get; set; }
        public string DescriptionFa     { get; set; }
        public string Status            { get; set; }
        public bool?  IsDefault         { get; set; }
        public string TriggerType       { get; set; }
        public int?   DelayHours        { get; set; }
        public int?   ExpiryDays        { get; set; }
        public bool?  SendSms           { get; set; }
        public bool?  ReminderEnabled   { get; set; }
        public int?   ReminderAfterHours { get; set; }
    }

    /// <summary>
    /// Unlike SurveyAdminQuestion, this has QuestionText beside QuestionTextFa and no Id. It
    /// defaults to a required rating question on a 1 to 5 scale.
    /// </summary>
    public class SurveyAdminQuestionCreate
    {
        public string QuestionText  { get; set; } = string.Empty;
        public string QuestionTextFa { get; set; } = string.Empty;
        public string QuestionType  { get; set; } = "rating";
        public bool   IsRequired    { get; set; } = true;
        public int    Order         { get; set; }
        public int    MinValue      { get; set; } = 1;
        public int    MaxValue      { get; set; } = 5;
        public System.Collections.Generic.List<string> Options { get; set; }
            = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// Request to send a survey to many recipients. Mode defaults to "clients", both id lists start
    /// empty, SubjectTherapistId is optional and DuplicateWindowHours defaults to 24.
    /// </summary>
    public class SurveyAdminBatchRequest
    {
        public int? SubjectTherapistId { get; set; }

        public string Mode { get; set; } = "clients";

        public System.Collections.Generic.List<int> ClientIds { get; set; }
            = new System.Collections.Generic.List<int>();

        public System.Collections.Generic.List<int> TherapistIds { get; set; }
            = new System.Collections.Generic.List<int>();

        public int DuplicateWindowHours { get; set; } = 24;
    }

    /// <summary>
    /// A recipient left out of a batch, with a readable Reason and a separate ReasonCode.
    /// </summary>
    public class SurveyAdminBatchSkipped
    {
        public int    ClientId   { get; set; }
        public string ClientName { get; set; } = string.Empty;
        public string Reason     { get; set; } = string.Empty;
        public string ReasonCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Batch outcome. Requested, Created and SmsAccepted are separate counts, and Skipped and Items
    /// start empty. StoppedEarly with StoppedReason marks a batch that stopped before finishing.
    /// </summary>
    public class SurveyAdminBatchResult
    {
        public int Requested { get; set; }
        public int Created   { get; set; }
        public int SmsAccepted { get; set; }
        public System.Collections.Generic.List<SurveyAdminBatchSkipped> Skipped { get; set; }
            = new System.Collections.Generic.List<SurveyAdminBatchSkipped>();
        public System.Collections.Generic.List<SurveyAdminResponse> Items { get; set; }
            = new System.Collections.Generic.List<SurveyAdminResponse>();
        public bool StoppedEarly { get; set; }
        public string StoppedReason { get; set; }
    }
}
