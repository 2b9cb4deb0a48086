using System.Text.Json.Serialization;
using ClinicManager.Core.Helpers;

namespace ClinicManager.Core.Models;

/// <summary>فلگ ریسک‌بحرانی یک سؤال خاص
/// (مثلاً PHQ-9 سؤال ۹).</summary>
public class PsychTestRiskFlag
{
    /// <summary>شناسهٔ سؤال حامل ریسک، مثلاً "PHQ9_Q9".</summary>
    public string ItemCode { get; set; } = string.Empty;

    /// <summary>حداقل امتیازی که فلگ را فعال می‌کند.</summary>
    public int Value { get; set; }

    /// <summary>پیام کوتاه فارسی فلگ.</summary>
    public string? MessageFa { get; set; }
}

/// <summary>یک ردیف از کاتالوگ آزمون‌های روان‌سنجی — «مراجعه به سایت
/// ارزیابی»، بدون پاسخ مراجع.</summary>
public class PsychTestCatalogItem
{
    /// <summary>شناسۀ ردیف تعریف آزمون (<c>psych_test_definitions</c>).</summary>
    public int DefinitionId { get; set; }

    /// <summary>نسخۀ منتشرشده روی سرور.</summary>
    public int Version { get; set; }

    /// <summary>کلید فنی یکتا، مثلاً "phq9".</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>عنوان کوتاه قابل نمایش در فهرست‌ها.</summary>
    public string TitleFa { get; set; } = string.Empty;

    /// <summary>عنوان کوتاه دلخواه کلینیک برای فهرست و ارسال به مراجع.</summary>
    public string? ShortTitleFa { get; set; }

    /// <summary>گروه اصلی اول، مثلاً "افسردگی". برای دسترسی سازگار قدیمی حفظ می‌شود.</summary>
    public string? Category { get; set; }

    /// <summary>چند گروه/برچسب مستقل برای یک آزمون (مثلاً NEO-FFI: شخصیت و پنج بعد بزرگ).</summary>
    public List<string> Categories { get; set; } = new();

    /// <summary>شرح مختصر اجرا در کاتالوگ.</summary>
    public string? DescriptionFa { get; set; }

    /// <summary>شرح کامل‌تر (سازه، پایایی، نکات اجرا) برای فرم برگزاری.</summary>
    public string? DetailsFa { get; set; }

    /// <summary>زمینهٔ علمی/تاریخچه؛ صرفاً برای بازخوانی درمانگر.</summary>
    public string? AboutFa { get; set; }

    /// <summary>دستورالعمل پرکردن متناسب با طول و نوع آزمون.</summary>
    public string? InstructionsFa { get; set; }

    /// <summary>راهنمای تفسیر امتیازها برای درمانگر؛ هرگز به مراجع داده نمی‌شود.</summary>
    public string? ReportGuideFa { get; set; }

    /// <summary>محدودیت‌های تفسیری فعلی هر آزمون.</summary>
    public string? LimitsFa { get; set; }

    /// <summary>راهنمای بیشتر برای مقیاس‌های پاسخ.</summary>
    public List<string>? AnswerTips { get; set; }

    /// <summary>ملاحظات بالینی داخلی؛ قابل ارسال به مراجع نیست.</summary>
    public List<string>? ClinicalNotes { get; set; }

    /// <summary>
    /// Number of questions in the published version; it feeds both DisplayTitle and
    /// QuestionCountDisplay, so it is shown with Western digits in one and Persian digits in the
    /// other.
    /// </summary>
    public int QuestionCount { get; set; }

    /// <summary>نمایش آماده در فهرست: عنوان + تعداد سؤال.</summary>
    public string DisplayTitle => $"{TitleFa} — {QuestionCount} سؤال";

    /// <summary>
    /// Categories takes precedence over Category: any non-empty list wins outright, and the single
    /// Category is used only when the list is empty, giving one element, or none if it is blank.
    /// </summary>
    public IReadOnlyList<string> DisplayCategories =>
        Categories.Count > 0
            ? Categories
            : string.IsNullOrWhiteSpace(Category)
                ? Array.Empty<string>()
                : new[] { Category! };

    /// <summary>
    /// Formats with the current culture, then converts to Persian digits; for example 21 becomes
    /// "۲۱ سؤال".
    /// </summary>
    public string QuestionCountDisplay => $"{QuestionCount.ToString().ToPersianDigits()} سؤال";

    /// <summary>
    /// Joins with a middle dot, so an empty category list yields an empty string rather than a
    /// placeholder.
    /// </summary>
    public string CategoriesDisplay => string.Join(" · ", DisplayCategories);

    /// <summary>
    /// Catalogue search filter: a null, empty or whitespace term matches every item, so an empty
    /// search box lists the whole catalogue.
    /// </summary>
    public bool Matches(string? term)
    {
        if (string.IsNullOrWhiteSpace(term)) return true;
        // The term is trimmed, so surrounding spaces typed by the user do not prevent a match.
        var needle = term.Trim();
        // Null or empty fields never match; comparison is ordinal and ignores case, which matters
        // for Latin keys such as "phq9" but leaves Persian text compared exactly.
        bool contains(string? haystack) =>
            !string.IsNullOrEmpty(haystack)
            && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

        // Searches titles, description, key and categories only; DetailsFa, AboutFa and the other
        // long texts are not searched.
        return contains(TitleFa) || contains(ShortTitleFa) || contains(DescriptionFa)
            || contains(Key) || DisplayCategories.Any(contains);
    }
}

/// <summary>نتیجهٔ ارسال آزمون تعریف‌شده به کلاینت.</summary>
public class PsychTestSendResult
{
    public int InstanceId { get; set; }
    public string DefinitionKey { get; set; } = string.Empty;

    /// <summary>نسخهٔ تعریف آزمونی که به مراجع فرستاده شده.</summary>
    public int DefinitionVersion { get; set; }
    public string Status { get; set; } = string.Empty;

    /// <summary>واقعاً ارسال شد یا نه — چون خود فرایند اصلی موفق است ولی
    /// ارسال پیامک ممکن است با خطا برگردد (شماره اشتباه یا خطای پنل).</summary>
    public bool SmsSent { get; set; }

    /// <summary>
    /// Set alongside a false SmsSent; the instance itself was still created, so callers should not
    /// treat this as a failed send of the test.
    /// </summary>
    public string? SmsError { get; set; }

    /// <summary>کد خطای داخلی ارسال پیامک.</summary>
    public string? SmsErrorCode { get; set; }

    /// <summary>
    /// Null means no expiry was returned for this instance.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>لینک عمومی پاسخ‌دادن آزمون.</summary>
    public string? PublicUrl { get; set; }
}

/// <summary>نتیجه/خطای عملیات آزمون به تفکیک دلیل قابل نمایش.</summary>
public class PsychTestOperationResult
{
    /// <summary>
    /// Success is the only value that makes IsSuccess true; every other status is treated as a
    /// failure reason.
    /// </summary>
    public PsychTestOperationStatus Status { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>لینک عمومی پاسخ‌دادن آزمون — فقط در پیام موفقیت پس از ارسال.</summary>
    public string? PublicUrl { get; init; }

    public bool SmsSent { get; init; }

    public bool IsSuccess => Status == PsychTestOperationStatus.Success;

    /// <summary>
    /// Copies only the public link and the SMS outcome from the send result; the instance id and
    /// expiry are not carried into the operation result.
    /// </summary>
    public static PsychTestOperationResult Success(PsychTestSendResult result, string message)
        => new() { Status = PsychTestOperationStatus.Success, Message = message, PublicUrl = result.PublicUrl, SmsSent = result.SmsSent };

    public static PsychTestOperationResult Failure(PsychTestOperationStatus status, string message)
        => new() { Status = status, Message = message };
}

/// <summary>نتیجه/خطای واکشیِ کاتالوگ «مراجعه به سایت ارزیابی».</summary>
public class PsychTestCatalogFetchResult
{
    public PsychTestOperationStatus Status { get; init; }

    /// <summary>
    /// Never null: it defaults to an empty array, so a failed fetch can be enumerated without a
    /// null check.
    /// </summary>
    public IReadOnlyList<PsychTestCatalogItem> Items { get; init; } = Array.Empty<PsychTestCatalogItem>();

    public string? ErrorMessage { get; init; }

    public bool IsOk => Status == PsychTestOperationStatus.Success;

    public static PsychTestCatalogFetchResult Ok(IReadOnlyList<PsychTestCatalogItem> items)
        => new() { Status = PsychTestOperationStatus.Success, Items = items };

    /// <summary>
    /// Leaves Items as the empty default, so callers must check IsOk rather than an empty list to
    /// tell failure apart from an empty catalogue.
    /// </summary>
    public static PsychTestCatalogFetchResult Failed(PsychTestOperationStatus status, string message)
        => new() { Status = status, ErrorMessage = message };
}

/// <summary>یک ثبت آزمون (آزمونی که برای مراجع ارسال شده/تکمیل شده).</summary>
public class PsychTestRecord
{
    public int Id { get; set; }

    public int DefinitionVersion { get; set; }

    public string DefinitionKey { get; set; } = string.Empty;
    public string DefinitionTitleFa { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
    public string? FilledBy { get; set; }

    /// <summary>
    /// Null until the test is completed, or for tests that produce no single raw total.
    /// </summary>
    public int? RawScore { get; set; }
    public Dictionary<string, double>? SubscaleScores { get; set; }
    public string? InterpretationFa { get; set; }

    public string? SummaryFa { get; set; }

    public string? DescriptionFa { get; set; }

    public string? AboutFa { get; set; }

    public string? InstructionsFa { get; set; }

    public string? ReportGuideFa { get; set; }

    public string? LimitsFa { get; set; }

    public List<string>? AnswerTips { get; set; }

    public List<string>? ClinicalNotes { get; set; }

    /// <summary>فلگ‌های ریسک فعال برای این ثبت.</summary>
    public List<PsychTestRiskFlag> RiskFlags { get; set; } = new();

    /// <summary>خلاصهٔ پاسخ‌های این فرم از نظر درمانگر.</summary>
    public List<PsychTestAnsweredItem> AnsweredItems { get; set; } = new();

    /// <summary>
    /// Scores are the source of truth for results; GuidanceFa is presentation only.
    /// </summary>
    public List<PsychTestExplainedScore> Scores { get; set; } = new();

    /// <summary>راهنمایی گام‌به‌گام — فقط محتوای نمایش است؛ امتیاز همچنان به
    /// <see cref="Scores"/> تکیه دارد.</summary>
    public List<string> GuidanceFa { get; set; } = new();

    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>وقتی نتیجه واقعاً با مراجع به‌اشتراک گذاشته شده.</summary>
    public DateTime? SharedWithClientAt { get; set; }

    /// <summary>آیا این ثبت تکمیل شده (امتیاز/پاسخ ذخیره شده)؟</summary>
    public bool IsCompleted => Status == "completed";

    /// <summary>وضعیت فارسی برای نمایش.</summary>
    public string StatusDisplay => Status switch
    {
        "assigned"    => "تعریف‌شده",
        "sent"        => "ارسال‌شده",
        "in_progress" => "در حال تکمیل",
        "completed"   => "تکمیل‌شده",
        "expired"     => "منقضی‌شده",
        _             => Status,
    };

    /// <summary>
    /// Any unknown value, including null, shows a dash rather than the raw code, unlike
    /// StatusDisplay, which falls back to the raw status.
    /// </summary>
    public string FilledByDisplay => FilledBy switch
    {
        "client" => "خود مراجع",
        "staff"  => "کارکنان کلینیک",
        "in_clinic" => "ثبت حضوری در کلینیک",
        _ => "—",
    };

    /// <summary>عنوان آزمون به‌همراه شمارۀ نسخۀ مورد استفاده در هر ثبت.</summary>
    public string TitleWithVersion => DefinitionVersion <= 1
        ? DefinitionTitleFa
        : $"{DefinitionTitleFa} (نسخه {DefinitionVersion})";
}

/// <summary>نتیجهٔ واکشیِ نتایج آزمون‌های یک مراجع از سرور.</summary>
public class PsychTestFetchResult
{
    public PsychTestFetchStatus Status { get; init; }

    /// <summary>
    /// Defaults to empty, so the non-Ok factories need not set it.
    /// </summary>
    public IReadOnlyList<PsychTestRecord> Tests { get; init; } = Array.Empty<PsychTestRecord>();

    public string? ErrorMessage { get; init; }

    public bool IsOk => Status == PsychTestFetchStatus.Ok;

    public static PsychTestFetchResult Ok(IReadOnlyList<PsychTestRecord> tests)
        => new() { Status = PsychTestFetchStatus.Ok, Tests = tests };

    public static PsychTestFetchResult NotPermitted()
        => new()
        {
            Status = PsychTestFetchStatus.NotPermitted,
            ErrorMessage = "شما دسترسی مشاهده نتیجه آزمون‌های این مراجع را ندارید.",
        };

    /// <summary>
    /// Distinct from Failed so the UI can explain that these results are online-only rather than
    /// report an error.
    /// </summary>
    public static PsychTestFetchResult Offline()
        => new()
        {
            Status = PsychTestFetchStatus.Offline,
            ErrorMessage = "آزمون‌های روان‌سنجی نسخه آفلاین ندارند و فقط در حالت آنلاین خوانده می‌شوند.",
        };

    public static PsychTestFetchResult Failed(string message)
        => new() { Status = PsychTestFetchStatus.Failed, ErrorMessage = message };

    /// <summary>
    /// Used when the client record exists only locally and has no server id yet to query with.
    /// </summary>
    public static PsychTestFetchResult PendingSync()
        => new()
        {
            Status = PsychTestFetchStatus.PendingSync,
            ErrorMessage = "ثبت این مراجع هنوز با سرور همگام نشده است؛ پس از رفع خطای همگام‌سازی دوباره تلاش کنید.",
        };
}

/// <summary>پاسخ یک سؤال در خلاصهٔ پاسخ‌های فرم پر شده.</summary>
public class PsychTestAnsweredItem
{
    /// <summary>کد سؤال.</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>خودِ متن سؤال، همان زمان پاسخ.</summary>
    public string TextFa { get; set; } = string.Empty;

    public int? Value { get; set; }

    /// <summary>برچسب پاسخ، مثلاً «اصلاً».</summary>
    public string? LabelFa { get; set; }

    /// <summary>
    /// The label takes priority over the numeric value; the number appears only when there is no
    /// label, and a null value is shown as unanswered.
    /// </summary>
    public string AnswerDisplay
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(LabelFa))
                return LabelFa;
            return Value.HasValue ? Value.Value.ToString().ToPersianDigits() : "پاسخ داده نشده";
        }
    }
}

/// <summary>بازهٔ امتیاز یک مقیاس با شرح بالینی.</summary>
public class PsychTestScoreBand
{
    /// <summary>برچسب بازه، مثلاً «کمترین پریشانی».</summary>
    public string LabelFa { get; set; } = string.Empty;

    /// <summary>
    /// Min and Max bound the band; the current band is indicated by IsCurrent, not computed here
    /// from Score.
    /// </summary>
    public double Min { get; set; }

    public double Max { get; set; }

    /// <summary>آیا این بازه برای امتیاز کنونی فعال است.</summary>
    public bool IsCurrent { get; set; }

    public string? HeadlineFa { get; set; }

    public string? ClientTextFa { get; set; }

    public List<string>? StepsFa { get; set; }

    public List<string>? StrengthsFa { get; set; }

    public List<string>? WatchFa { get; set; }

    public List<string>? FocusFa { get; set; }
}

/// <summary>یک امتیاز با بازه‌های تفسیری‌اش.</summary>
public class PsychTestExplainedScore
{
    public string? Key { get; set; }

    public string LabelFa { get; set; } = string.Empty;

    public double Score { get; set; }

    /// <summary>کمینهٔ دامنۀ این مقیاس/زیرمقیاس.</summary>
    public double MinScore { get; set; }

    /// <summary>بیشینهٔ دامنۀ این مقیاس/زیرمقیاس.</summary>
    public double MaxScore { get; set; }

    /// <summary>Scale یا Type.</summary>
    public string? Kind { get; set; }

    /// <summary>
    /// Derived properties are excluded from JSON so they are not serialized back or expected from
    /// the server.
    /// </summary>
    [JsonIgnore]
    public bool IsType => Kind == "type";

    /// <summary>آیا مقیاس دامنه و بازهٔ قابل نمایش دارد.</summary>
    public bool HasScale => !IsType && Bands.Count > 0 && MaxScore > MinScore;

    /// <summary>نمایش درست مقیاس و تیپ.</summary>
    [JsonIgnore]
    public string ScoreDisplay => IsType
        ? BandLabelFa ?? string.Empty
        : Score.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).ToPersianDigits();

    /// <summary>برچسب نمایشی بازه برای مقیاس واقعی؛ برای تیپ تهی است.</summary>
    [JsonIgnore]
    public string? BandChipFa => IsType ? null : BandLabelFa;

    public List<PsychTestScoreBand> Bands { get; set; } = new();

    /// <summary>بازهٔ فعال — خلاصه برای نمایش در فهرست.</summary>
    public string? BandLabelFa { get; set; }

    public string? BandTextFa { get; set; }

    public string? HeadlineFa { get; set; }

    /// <summary>جملۀ مستقیم و حرفه‌ای برای درمانگر.</summary>
    public string? TherapistTextFa { get; set; }

    public List<string>? StepsFa { get; set; }

    public List<string>? StrengthsFa { get; set; }

    public List<string>? WatchFa { get; set; }

    public List<string>? FocusFa { get; set; }

    public string? NoteFa { get; set; }

    /// <summary>برای کپی کردن در پرونده.</summary>
    public string? RichClinicalTextFa
    {
        get
        {
            // Order is headline, therapist text, strengths, steps, watch points, then focus; null
            // lists count as empty, and blank lines are dropped so no empty lines appear.
            IEnumerable<string> lines = new[] { HeadlineFa, TherapistTextFa }
                .Concat(StrengthsFa ?? new())
                .Concat(StepsFa ?? new())
                .Concat(WatchFa ?? new())
                .Concat(FocusFa ?? new())
                .Where(text => !string.IsNullOrWhiteSpace(text))!;
            // Uses the platform newline so that pasted text keeps its line breaks in the clinical
            // file.
            return string.Join(Environment.NewLine, lines);
        }
    }
}

/// <summary>یک ردیف از تاریخچهٔ آزمون‌های ارزیابی.</summary>
public class PsychTestHistoryRow
{
    public int Id { get; set; }
    public int ClientId { get; set; }
    public string DefinitionKey { get; set; } = string.Empty;
    public string DefinitionTitleFa { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string? AssignedByName { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime? SentAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? CreatedAt { get; set; }
    public bool CanViewFull { get; set; }

    /// <summary>
    /// The dash placeholder matches FormatDate's output for a missing value.
    /// </summary>
    public string TherapistDisplay => !string.IsNullOrWhiteSpace(AssignedByName) ? AssignedByName! : "—";
    public string SentDisplay => FormatDate(SentAt);
    public string CompletedDisplay => FormatDate(CompletedAt);

    public string StatusDisplay => Status switch
    {
        "assigned"    => "تعریف‌شده",
        "sent"        => "ارسال‌شده",
        "in_progress" => "در حال تکمیل",
        "completed"   => "تکمیل‌شده",
        "expired"     => "منقضی‌شده",
        _             => Status,
    };

    /// <summary>
    /// Dates are shown in the Jalali calendar; null gives a dash.
    /// </summary>
    static string FormatDate(DateTime? value)
        => value.HasValue ? JalaliDate.Short(value.Value) : "—";
}

/// <summary>یک سطل زمانی در نمودار آماری (روز/هفته/ماه).</summary>
public class PsychTestStatBucket
{
    /// <summary>کلید سطل زمانی.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>برچسب کوتاه محور.</summary>
    public string LabelFa { get; set; } = string.Empty;
    public int Assigned { get; set; }
    public int Completed { get; set; }
}

/// <summary>آمار هر نوع آزمون موجود در دامنه.</summary>
public class PsychTestStatByTest
{
    public string DefinitionKey { get; set; } = string.Empty;

    public string TitleFa { get; set; } = string.Empty;

    public int Assigned { get; set; }

    public int Completed { get; set; }

    /// <summary>میانگین امتیاز خام.</summary>
    public double? AverageScore { get; set; }

    public string AssignedDisplay => "ارسال: " + Assigned.ToString().ToPersianDigits();
    public string CompletedDisplay => "تکمیل: " + Completed.ToString().ToPersianDigits();

    public string AverageDisplay => AverageScore.HasValue
        ? AverageScore.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).ToPersianDigits()
        : "—";

    public string AverageLabel => "میانگین: " + AverageDisplay;
}

/// <summary>خلاصهٔ آماری آزمون‌های ارزیابی.</summary>
public class PsychTestStatistics
{
    public string Period { get; set; } = "month";
    public List<PsychTestStatBucket> Buckets { get; set; } = new();
    public List<PsychTestStatByTest> ByTest { get; set; } = new();
    public int TotalAssigned { get; set; }
    public int TotalCompleted { get; set; }
    public double CompletionRate { get; set; }

    /// <summary>
    /// Largest per-bucket Assigned count, used to scale the chart; it is 0 when there are no
    /// buckets, so callers must guard against dividing by it.
    /// </summary>
    public int PeakAssigned
    {
        get
        {
            int max = 0;
            foreach (var bucket in Buckets)
                if (bucket.Assigned > max) max = bucket.Assigned;
            return max;
        }
    }

    /// <summary>
    /// CompletionRate is a fraction from 0 to 1; for example 0.456 gives 46, shown as "۴۶٪".
    /// Math.Round uses banker's rounding, so 0.125 gives 12.
    /// </summary>
    public string CompletionRateDisplay => ((int)Math.Round(CompletionRate * 100)).ToString().ToPersianDigits() + "٪";
}

/// <summary>نتیجهٔ واکشی تاریخچهٔ آزمون‌های ارزیابی.</summary>
public class PsychTestHistoryFetchResult
{
    public PsychTestFetchStatus Status { get; init; }
    public IReadOnlyList<PsychTestHistoryRow> Items { get; init; } = Array.Empty<PsychTestHistoryRow>();
    /// <summary>
    /// Total count on the server across all pages, not Items.Count.
    /// </summary>
    public int Total { get; init; }
    public string? ErrorMessage { get; init; }

    public bool IsOk => Status == PsychTestFetchStatus.Ok;

    public static PsychTestHistoryFetchResult Ok(IReadOnlyList<PsychTestHistoryRow> items, int total)
        => new() { Status = PsychTestFetchStatus.Ok, Items = items, Total = total };

    public static PsychTestHistoryFetchResult Failed(PsychTestFetchStatus status, string message)
        => new() { Status = status, ErrorMessage = message };
}

/// <summary>نتیجهٔ واکشی آمار.</summary>
public class PsychTestStatisticsFetchResult
{
    public PsychTestFetchStatus Status { get; init; }
    public PsychTestStatistics? Data { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Requires Data as well as an Ok status, so a successful response with no payload is still not
    /// OK.
    /// </summary>
    public bool IsOk => Status == PsychTestFetchStatus.Ok && Data != null;

    public static PsychTestStatisticsFetchResult Ok(PsychTestStatistics data)
        => new() { Status = PsychTestFetchStatus.Ok, Data = data };

    public static PsychTestStatisticsFetchResult Failed(PsychTestFetchStatus status, string message)
        => new() { Status = status, ErrorMessage = message };
}

/// <summary>صفحهٔ تاریخچه برای رابط.</summary>
public class PsychTestHistoryPage
{
    public int Total { get; set; }
    public List<PsychTestHistoryRow> Items { get; set; } = new();
}
