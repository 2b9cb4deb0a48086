/*
 * Models the psychological report brief that arrives as JSON, and decides through IsDisplayable
 * whether a deserialized brief is complete enough to render. PsychReportBrief composes the nested
 * classes. Their reference members start as empty objects or lists, so an absent field yields
 * defaults, but an explicit JSON null still leaves null, and the check guards against that.
 * Numeric fields marked JsonRequired make System.Text.Json throw when the property is missing.
 * IsDisplayable only reads the brief: it requires the core sections, then applies one rule set
 * when Chart is present and a shorter one when Chart is null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClinicManager.Api;

/// <summary>The V128/V154 ClinicManager.PsychReport.v1 contract is the only reading format.</summary>
public static class PsychReportContract
{
    /// <summary>Checks exactly the public API renderer invariant without client-side reinterpretation.</summary>
    public static bool IsDisplayable(PsychReportBrief? brief) =>
        brief is not null
        && !string.IsNullOrWhiteSpace(brief.Id)
        && brief.Instrument is not null
        && !string.IsNullOrWhiteSpace(brief.Instrument.Code)
        && !string.IsNullOrWhiteSpace(brief.Instrument.Name)
        && brief.Result is not null
        && brief.Questions?.Items is not null
        && brief.Answers is not null
        && brief.Safety is not null
        && brief.Offer is not null
        && brief.Clinic is not null
        && (brief.Chart is not null
            ? brief.Chart is { Kind: "ladder" or "bars" or "tscore" or "pairs" or "clusters", Bars: not null, Ladder: not null, Pairs: not null, Validity: not null, Cutlines: not null }
              && !string.IsNullOrWhiteSpace(brief.Result.Label)
              && !string.IsNullOrWhiteSpace(brief.Result.Text)
              && !string.IsNullOrWhiteSpace(brief.Result.Disclaimer)
              && !(brief.Chart.Kind == "ladder" && brief.Chart.Ladder.Count == 0)
              && !(brief.Chart.Kind == "pairs" && brief.Chart.Pairs.Count == 0)
              && !((brief.Chart.Kind is "bars" or "tscore" or "clusters") && brief.Chart.Bars.Count == 0)
              && !((brief.Chart.Kind is "ladder" or "clusters") && (brief.Overall?.Value is null))
              && !(brief.Overall is not null && brief.Overall.Value is null && string.IsNullOrWhiteSpace(brief.Overall.Label))
              && !(brief.Chart.Kind == "tscore" && brief.Chart.Cutline is null)
              && !brief.Chart.Bars.Concat(brief.Chart.Validity).Any(b => b is null || !double.IsFinite(b.Value) || !double.IsFinite(b.Min) || !double.IsFinite(b.Max) || b.Max <= b.Min)
              && !brief.Chart.Pairs.Any(p => p?.A is null || p.B is null || !double.IsFinite(p.A.Count) || !double.IsFinite(p.B.Count) || p.A.Count < 0 || p.B.Count < 0)
              && !brief.Chart.Pairs.Any(p => !double.IsFinite(p.A.Count + p.B.Count) || p.A.Count + p.B.Count <= 0 || string.IsNullOrWhiteSpace(p.A.Letter) || string.IsNullOrWhiteSpace(p.B.Letter) || p.A.Letter == p.B.Letter
                  || (p.Winner != p.A.Letter && p.Winner != p.B.Letter && (p.A.Count != p.B.Count || !string.IsNullOrEmpty(p.Winner))))
              && !brief.Chart.Ladder.Any(b => b is null || !double.IsFinite(b.Min) || !double.IsFinite(b.Max) || b.Max < b.Min)
              && (brief.Chart.Cutline is null || double.IsFinite(brief.Chart.Cutline.Value))
              && !brief.Chart.Cutlines.Any(c => c is null || !double.IsFinite(c.Value))
              && (brief.Overall is null || brief.Overall.Value is null || (double.IsFinite(brief.Overall.Value.Value) && brief.Overall.Min is not null && brief.Overall.Max is not null && double.IsFinite(brief.Overall.Min.Value) && double.IsFinite(brief.Overall.Max.Value) && brief.Overall.Max > brief.Overall.Min))
              && (brief.Full is null || (brief.Full.Attachments != null && brief.Full.Notes != null && brief.Full.Recommendations != null))
              && !brief.Answers.Any(a => a is null)
              && !brief.Questions.Items.Any(q => q is null)
              && brief.Full?.Attachments.Any(a => a is null) != true
         : (brief.Result.Label == "پاسخ ها ثبت شد" && brief.Answers.Count > 0 || brief.Status is "manual_review_required" or "awaiting_professional_review" or "pending_assessor")
              && !string.IsNullOrWhiteSpace(brief.Result.Text)
              && !string.IsNullOrWhiteSpace(brief.Result.Disclaimer));
}

/// <summary>Client-safe brief. Private scoring diagnostics are server-only.</summary>
public sealed class PsychReportBrief
{
    /// <summary>
    /// IsDisplayable rejects an empty or whitespace Id, so the default value alone never passes.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>draft/memo_composing/pending_assessor/in_review/manual_review_required/awaiting_professional_review/reviewed/cancelled/revoked.</summary>
    public string Status { get; set; } = "";


    [JsonPropertyName("clinical_review")]
    public PsychClinicalReview? ClinicalReview { get; set; }

    /// <summary>Persisted client-visible memo, protected by the same approval digest as the summary.</summary>
    [JsonPropertyName("clinical_note")]
    public PsychReportClinicalNote? ClinicalNote { get; set; }

    /// <summary>
    /// IsDisplayable requires a non-blank Code and Name; ShortName, Purpose and Minutes are not
    /// checked.
    /// </summary>
    public PsychReportInstrument Instrument { get; set; } = new();

    [JsonPropertyName("kind_label")]
    public string KindLabel { get; set; } = "";
    public string Subject { get; set; } = "";

    [JsonPropertyName("taken_at")]
    public DateTimeOffset? TakenAt { get; set; }

    /// <summary>
    /// The default is a new chart whose Kind is "", so a brief whose JSON omits chart fails the
    /// Kind check. Only an explicit null chart selects the chart-less branch of IsDisplayable,
    /// which skips every chart, Overall and Full check.
    /// </summary>
    public PsychReportChart Chart { get; set; } = new();
    /// <summary>
    /// Optional in both branches, but ladder and clusters charts need a non-null Overall.Value.
    /// With a chart, a present Overall must either have a Value with finite Min and Max and Max
    /// greater than Min, or have a null Value and a non-blank Label.
    /// </summary>
    public PsychReportOverall? Overall { get; set; }
    /// <summary>
    /// Text and Disclaimer must be non-blank in both branches. Label must be non-blank only when a
    /// chart is present; without a chart, it matters only through the fixed literal compared in
    /// IsDisplayable.
    /// </summary>
    public PsychReportResult Result { get; set; } = new();

    [JsonPropertyName("type_code")]
    public string TypeCode { get; set; } = "";
    /// <summary>
    /// Safety, Offer and Clinic must be non-null for display, but none of their fields are
    /// validated.
    /// </summary>
    public PsychReportSafety Safety { get; set; } = new();
    public PsychReportOffer Offer { get; set; } = new();
    /// <summary>
    /// With a chart, no entry may be null. Without a chart, the brief is displayable only if
    /// Result.Label equals the fixed literal and there is at least one answer, or if Status is
    /// manual_review_required, awaiting_professional_review or pending_assessor. For example,
    /// status pending_assessor with zero answers passes.
    /// </summary>
    public List<PsychReportAnswer> Answers { get; set; } = [];
    /// <summary>
    /// Questions and its Items must both be non-null in either branch; null items are rejected only
    /// when a chart is present.
    /// </summary>
    public PsychReportQuestions Questions { get; set; } = new();
    /// <summary>
    /// May be null. When it is present with a chart, Attachments, Notes and Recommendations must be
    /// non-null, and no attachment may be null.
    /// </summary>
    public PsychReportFull? Full { get; set; }
    public PsychReportClinic Clinic { get; set; } = new();
    public string Norm { get; set; } = "";

    /// <summary>Present only in the authorized professional/assessor queue.</summary>
    [JsonPropertyName("scoring_issue")]
    public JsonElement? ScoringIssue { get; set; }
}

public sealed class PsychReportClinicalNote
{
    public string Text { get; set; } = "";
    public bool Historical { get; set; }

    [JsonPropertyName("approved_by")]
    public string ApprovedBy { get; set; } = "";

    [JsonPropertyName("approved_at")]
    public DateTimeOffset? ApprovedAt { get; set; }
}

public sealed class PsychReportInstrument
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";

    [JsonPropertyName("short_name")]
    public string ShortName { get; set; } = "";
    public string Purpose { get; set; } = "";
    public int Minutes { get; set; }
}

public sealed class PsychReportOverall
{
    /// <summary>
    /// JsonRequired on a nullable value means the property must appear in the JSON, but an explicit
    /// null is accepted; with a chart, IsDisplayable then demands a non-blank Label.
    /// </summary>
    [JsonRequired]
    public double? Value { get; set; }
    /// <summary>
    /// Checked only when Value is set: both bounds must be finite with Max above Min. So Min 0 with
    /// Max 27 passes, and Min 10 with Max 10 fails. Value itself need not lie between them.
    /// </summary>
    public double? Min { get; set; }
    public double? Max { get; set; }
    public string Label { get; set; } = "";
    public PsychReportBand? Band { get; set; }
}

public sealed class PsychReportBand
{
    public int Index { get; set; }
    public string Label { get; set; } = "";
    public string Tone { get; set; } = "calm";
    public int Count { get; set; }
}

public sealed class PsychReportChart
{
    /// <summary>
    /// Must be exactly ladder, bars, tscore, pairs or clusters, compared case-sensitively. Ladder
    /// needs Ladder entries and Overall.Value, pairs needs Pairs, bars and tscore need Bars,
    /// clusters needs Bars and Overall.Value, and tscore also needs Cutline.
    /// </summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// Required for tscore charts; for any kind, a present cutline must have a finite Value.
    /// </summary>
    public PsychReportCutline? Cutline { get; set; }
    /// <summary>
    /// All five lists must be non-null even when the kind does not use them; the empty defaults
    /// satisfy this unless the JSON sends null.
    /// </summary>
    public List<PsychReportBar> Bars { get; set; } = [];
    public List<PsychReportBandRange> Ladder { get; set; } = [];
    public List<PsychReportPair> Pairs { get; set; } = [];
    /// <summary>
    /// Validity bars get the same per-bar checks as Bars but may be empty for every kind.
    /// </summary>
    public List<PsychReportBar> Validity { get; set; } = [];
    /// <summary>
    /// Every entry must be non-null with a finite Value; an empty list passes.
    /// </summary>
    public List<PsychReportCutline> Cutlines { get; set; } = [];
}

public sealed class PsychReportBar
{
    public string Key { get; set; } = "";
    public string Short { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Value must be finite but is not compared with Min or Max, so a value outside the range still
    /// passes.
    /// </summary>
    [JsonRequired]
    public double Value { get; set; }
    [JsonRequired]
    public double Min { get; set; }
    /// <summary>
    /// Max must be strictly greater than Min; a bar with Min 0 and Max 0 makes the whole brief
    /// undisplayable.
    /// </summary>
    [JsonRequired]
    public double Max { get; set; }
    public double Percent { get; set; }

    [JsonPropertyName("band_label")]
    public string BandLabel { get; set; } = "";
    public string Tone { get; set; } = "calm";
    public bool Highlight { get; set; }
    public int? Required { get; set; }
    public bool? Met { get; set; }
}

public sealed class PsychReportBandRange
{
    public string Label { get; set; } = "";
    [JsonRequired]
    public double Min { get; set; }
    /// <summary>
    /// Unlike bars, a ladder band only needs Max to be at least Min, so a single-point band such as
    /// 5 to 5 passes; both bounds must be finite.
    /// </summary>
    [JsonRequired]
    public double Max { get; set; }
    public string Tone { get; set; } = "calm";
}

public sealed class PsychReportPair
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Short { get; set; } = "";
    public PsychReportPole A { get; set; } = new();
    public PsychReportPole B { get; set; } = new();
    /// <summary>
    /// Must equal A.Letter or B.Letter, and an empty Winner is allowed only for a tie. For example,
    /// A 3 and B 3 with Winner "" passes, A 3 and B 2 with Winner "" fails, and a Winner naming
    /// neither letter always fails.
    /// </summary>
    public string Winner { get; set; } = "";
}

public sealed class PsychReportPole
{
    /// <summary>
    /// Both letters must be non-blank and must differ from each other under exact comparison.
    /// </summary>
    public string Letter { get; set; } = "";
    /// <summary>
    /// Each count must be finite and non-negative, and A plus B must be finite and above zero, so a
    /// pair with both counts at 0 fails.
    /// </summary>
    [JsonRequired]
    public double Count { get; set; }
}

public sealed class PsychReportCutline
{
    [JsonRequired]
    public double Value { get; set; }
    public string Label { get; set; } = "";
}

public sealed class PsychReportResult
{
    public string Label { get; set; } = "";
    public string Tone { get; set; } = "calm";
    public string Text { get; set; } = "";
    public string Disclaimer { get; set; } = "";
}

public sealed class PsychReportSafety
{
    public bool Show { get; set; }
    public string Message { get; set; } = "";
}

public sealed class PsychReportOffer
{
    /// <summary>
    /// Defaults to "none" when the JSON omits state; no Offer field is checked for display.
    /// </summary>
    public string State { get; set; } = "none";

    [JsonPropertyName("price_text")]
    public string PriceText { get; set; } = "";
    public decimal Price { get; set; }

    [JsonPropertyName("pay_amount")]
    public decimal PayAmount { get; set; }

    [JsonPropertyName("clinical_review_required")]
    public bool ClinicalReviewRequired { get; set; }

    [JsonPropertyName("clinical_review_disclosure")]
    public string ClinicalReviewDisclosure { get; set; } = "";
    public string Collection { get; set; } = "";
}

public sealed class PsychReportFull
{
    public string Summary { get; set; } = "";
    public string Interpretation { get; set; } = "";
    public List<PsychReportSection> Sections { get; set; } = [];
    public List<PsychReportDomain> Domains { get; set; } = [];
    public List<PsychReportSource> Sources { get; set; } = [];

    [JsonPropertyName("consultation_questions")]
    public List<string> ConsultationQuestions { get; set; } = [];

    [JsonPropertyName("evidence_version")]
    public string EvidenceVersion { get; set; } = "";

    [JsonPropertyName("evidence_scope")]
    public string EvidenceScope { get; set; } = "";
    /// <summary>
    /// When Full is present with a chart, Notes and Recommendations must be non-null, though they
    /// may be empty.
    /// </summary>
    public List<string> Notes { get; set; } = [];
    public List<string> Recommendations { get; set; } = [];
    public string Opinion { get; set; } = "";

    [JsonPropertyName("clinical_review")]
    public PsychClinicalReview? ClinicalReview { get; set; }

    [JsonPropertyName("approved_by")]
    public string ApprovedBy { get; set; } = "";

    [JsonPropertyName("approved_at")]
    public DateTimeOffset? ApprovedAt { get; set; }

    [JsonPropertyName("system_readonly")]
    public bool SystemReadonly { get; set; }

    [JsonPropertyName("opinion_historical")]
    public bool OpinionHistorical { get; set; }
    /// <summary>
    /// Must be non-null with no null entries for a chart brief to be displayable.
    /// </summary>
    public List<PsychReportAttachment> Attachments { get; set; } = [];

    [JsonPropertyName("definition_version")]
    public int DefinitionVersion { get; set; }

    /// <summary>Versioned caveat for historical V179 generated test 5.</summary>
    [JsonPropertyName("domain_notice")]
    public string DomainNotice { get; set; } = "";

    /// <summary>Historical V186 legacy interpretation aliases, shown read-only and labeled.</summary>
    [JsonPropertyName("legacy_addenda")]
    public List<PsychReportLegacyAddendum> LegacyAddenda { get; set; } = [];
}

public sealed class PsychClinicalReview
{
    public bool Attested { get; set; }

    [JsonPropertyName("signed_by")]
    public string SignedBy { get; set; } = "";

    [JsonPropertyName("signed_at")]
    public DateTimeOffset? SignedAt { get; set; }

    [JsonPropertyName("instrument_version")]
    public int InstrumentVersion { get; set; }

    [JsonPropertyName("reviewed_material")]
    public string ReviewedMaterial { get; set; } = "";

    [JsonPropertyName("form_limitations")]
    public string FormLimitations { get; set; } = "";

    [JsonPropertyName("individual_observations")]
    public string IndividualObservations { get; set; } = "";

    [JsonPropertyName("next_steps")]
    public string NextSteps { get; set; } = "";

    [JsonPropertyName("form_revision")]
    public string FormRevision { get; set; } = "";

    [JsonPropertyName("form_binding")]
    public string FormBinding { get; set; } = "";

    [JsonPropertyName("response_digest")]
    public string ResponseDigest { get; set; } = "";
}

public sealed class PsychReportAttachment
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Url { get; set; } = "";
}

public sealed class PsychReportAnswer
{
    public int N { get; set; }
    public string Code { get; set; } = "";
    public string Text { get; set; } = "";
    public string Answer { get; set; } = "";
    public bool Risk { get; set; }
}

public sealed class PsychReportQuestions
{
    [JsonPropertyName("can_ask")]
    public bool CanAsk { get; set; }
    public List<PsychReportQuestion> Items { get; set; } = [];
}

public sealed class PsychReportQuestion
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    [JsonPropertyName("asked_at")]
    public DateTimeOffset? AskedAt { get; set; }
    public string? Answer { get; set; }
    [JsonPropertyName("answered_at")]
    public DateTimeOffset? AnsweredAt { get; set; }
}

public sealed class PsychReportClinic
{
    public string Name { get; set; } = "";
    public string Licence { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Site { get; set; } = "";
}

/// <summary>Minimal queue item for /professional/reports/retryable, fetched only for status_key=failed_permanent.</summary>
public sealed class PsychReportQueueItem
{
    public int Id { get; set; }
    [JsonPropertyName("state_label")]
    public string StateLabel { get; set; } = "";
}

public sealed class PsychReportSection
{
    public string Title { get; set; } = "";
    public List<string> Paragraphs { get; set; } = [];
}

public sealed class PsychReportDomain
{
    public string Presentation { get; set; } = "";
    public double? Value { get; set; }

    [JsonPropertyName("value_text")]
    public string ValueText { get; set; } = "";

    [JsonPropertyName("show_range")]
    public bool ShowRange { get; set; } = true;
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Meaning { get; set; } = "";
    public double? Min { get; set; }
    public double? Max { get; set; }

    [JsonPropertyName("range_note")]
    public string RangeNote { get; set; } = "";
}

public sealed class PsychReportSource
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";

    [JsonPropertyName("claim_fa")]
    public string Claim { get; set; } = "";
}

public sealed class PsychReportLegacyAddendum
{
    public string Label { get; set; } = "";

    [JsonPropertyName("approved_by")]
    public string ApprovedBy { get; set; } = "";

    [JsonPropertyName("approved_at")]
    public DateTimeOffset? ApprovedAt { get; set; }

    /// <summary>
    /// Keeps each content value as a raw JsonElement, so this type does not fix its shape; starts
    /// as an empty dictionary.
    /// </summary>
    public Dictionary<string, JsonElement> Content { get; set; } = [];
}
