/*
 * Turns stored sync conflicts into rows for the review list. `From` derives the button flags from
 * the error code and server version, picks a reason text, and chooses one kind of detail text: a
 * field-by-field diff, a summary of the local copy, or the list of conflicting field names. Both
 * detail helpers follow the same path. `ParseCanon` flattens the JSON keys, `TryGetFieldValue`
 * looks up each `Fields` entry by its aliases, and `FormatField` renders the value as Persian text
 * according to the field's kind. The order of the `Fields` table decides which values a summary
 * shows and the order of the diff lines.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Sync;

namespace ClinicManager.App.ViewModels;

/// <summary>
/// One unsynced change for the readable review list — <see cref="SyncConflict.LocalDataJson"/>
/// turned into Persian label/value pairs so the user can tell the row without reading JSON.
/// </summary>
public class SyncIssueRow
{
    public int    Id             { get; init; }
    public string EntityDisplay  { get; init; } = string.Empty;
    public string Reason         { get; init; } = string.Empty;
    public string Detail         { get; init; } = string.Empty;
    public string DetectedAtDisplay { get; init; } = string.Empty;
    /// <summary>
    /// Drives both the `Reason` text and the `Detail` choice in `From`, as well as withholding
    /// Merge.
    /// </summary>
    public bool IsServerRejection { get; init; }
    /// <summary>False for a server rejection: re-sending the same change cannot succeed, so Merge
    /// is withheld.</summary>
    public bool CanMerge => !IsServerRejection;

    /// <summary>A pulled record that could not be applied locally; it cannot be discarded.</summary>
    public bool IsPullFailure { get; init; }
    /// <summary>
    /// Discard is offered for every row except a pull failure.
    /// </summary>
    public bool CanDiscard => !IsPullFailure;

    /// <summary>A change parked as a local draft for review.</summary>
    public bool IsRecoveryReview { get; init; }

    /// <summary>A change that would revive a record that was deleted; Retry is withheld.</summary>
    public bool IsReviveReview { get; init; }
    /// <summary>
    /// Retry is offered for every row except a revive review.
    /// </summary>
    public bool CanRetry => !IsReviveReview;
    /// <summary>True when a server copy was recorded (ServerVersion is not zero).</summary>
    public bool HasReviewedServer { get; init; }

    /// <summary>The retry button's label: re-pull for a pull failure, a review-specific label for a
    /// parked local draft, and the plain "resend" label otherwise.</summary>
    public string RetryLabel => IsPullFailure    ? "دوباره دریافت کن"
                              : IsRecoveryReview ? (HasReviewedServer ? "ارسال تغییر محلی" : "بررسی نسخه سرور")
                              :                    "دوباره بفرست";

    /// <summary>
    /// The `Detail` branches are tested in order. A `LOCAL_DRAFT_REVIEW` row with `ServerVersion` 3
    /// gets a diff. Any other server rejection gets the local summary. Other rows show the
    /// conflicting fields when any are recorded, so "Fee,Status" becomes "Fee، Status" with the
    /// Persian comma. `HasReviewedServer` tests != 0 while the diff test uses &gt; 0, so a negative
    /// version sets the flag but yields no diff.
    /// </summary>
    public static SyncIssueRow From(SyncConflict c) => new()
    {
        Id             = c.Id,
        EntityDisplay  = SyncEntityLabels.For(c.EntityType),
        IsServerRejection = c.IsServerRejection,
        IsPullFailure  = c.ErrorCode == "PULL_APPLY_FAILED",
        IsRecoveryReview = c.ErrorCode == "LOCAL_DRAFT_REVIEW",
        IsReviveReview   = c.ErrorCode == "REVIVE_OF_DELETED_RECORD",
        HasReviewedServer = c.ServerVersion != 0,
        Reason         = c.IsServerRejection
                         ? (string.IsNullOrWhiteSpace(c.ErrorMessage)
                            ? "سرور این تغییر را نپذیرفت."
                            : JalaliDate.ToPersianDigits(c.ErrorMessage))
                         : "این رکورد روی دستگاه دیگری هم تغییر کرده است.",
        // A parked local draft with a recorded server copy is shown as a field-by-field comparison.
        Detail         = c.ErrorCode == "LOCAL_DRAFT_REVIEW" && c.ServerVersion > 0
                         ? DescribeDiff(c.LocalDataJson, c.ServerDataJson)
                         : c.IsServerRejection ? DescribeLocal(c.LocalDataJson)
                         : string.IsNullOrWhiteSpace(c.ConflictingFields)
                         ? DescribeLocal(c.LocalDataJson)
                         : "فیلدهای متفاوت: " + c.ConflictingFields.Replace(",", "، "),
        DetectedAtDisplay = JalaliDate.ShortWithTime(c.DetectedAt)
    };

    // LocalDataJson is camelCase JSON of the local entity. Turn the entity's own
    // interesting fields into labelled, formatted values.
    private static string Canon(string key) => key.Replace("_", string.Empty).ToLowerInvariant();

    /// <summary>
    /// Returns null for blank text, text that does not parse as a JSON object, or the literal JSON
    /// null. Callers treat null as "nothing to show".
    /// </summary>
    private static Dictionary<string, System.Text.Json.JsonElement>? ParseCanon(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var raw = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(json);
            // Keys are collapsed through `Canon`, so "file_number", "FileNumber" and "fileNumber"
            // all become "filenumber". When several keys collapse together, the first one in
            // document order keeps its value.
            var dict = raw?.GroupBy(p => Canon(p.Key))
                          .ToDictionary(g => g.Key, g => g.First().Value);
            return dict;
        }
        catch { return null; }
    }

    /// <summary>
    /// Aliases are tried in the order given, so `DiscountAmount` wins over `Discount` when both
    /// exist.
    /// </summary>
    private static bool TryGetFieldValue(Dictionary<string, System.Text.Json.JsonElement> dict, Field field, out System.Text.Json.JsonElement val)
    {
        foreach (var key in field.Keys)
        {
            if (dict.TryGetValue(Canon(key), out val)) return true;
        }
        // On a miss, `val` is the default element, whose `ValueKind` is `Undefined`;
        // `DescribeDiff` relies on that to print a dash.
        val = default;
        return false;
    }

    // Formats a JSON value based on the field kind
    private static string FormatField(Field field, System.Text.Json.JsonElement val)
    {
        // The dash is the shared "no value" marker. `DescribeLocal` drops it and `DescribeDiff`
        // compares it like any other text.
        if (val.ValueKind == System.Text.Json.JsonValueKind.Undefined || val.ValueKind == System.Text.Json.JsonValueKind.Null) return "—";
        // JSON strings use their unquoted content; numbers and booleans use their JSON text, for
        // example 150000 becomes "150000".
        string raw = val.ValueKind == System.Text.Json.JsonValueKind.String ? (val.GetString() ?? "") : val.ToString();
        if (string.IsNullOrWhiteSpace(raw)) return "—";

        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // This form is used only for the label lookups, so "No_Show", "no-show" and "NoShow" all
        // match "noshow". Parsing and the fallback path still use `raw`.
        string normalized = raw.Trim().Replace("_", "").Replace("-", "").ToLowerInvariant();

        switch (field.Kind)
        {
            case FieldKind.Date:
                // A date that `WireDate` cannot parse is shown as-is, with only its digits
                // converted.
                if (WireDate.TryParse(raw, out var dt)) return JalaliDate.Short(dt);
                return JalaliDate.ToPersianDigits(raw);
            case FieldKind.Time:
                // Seconds are dropped and both parts are zero-padded, so 9:05:30 shows as 09:05 in
                // Persian digits.
                if (WireDate.TryParseTime(raw, out var t)) return JalaliDate.ToPersianDigits($"{t.Hours:00}:{t.Minutes:00}");
                return JalaliDate.ToPersianDigits(raw);
            case FieldKind.Money:
                // The invariant culture with `NumberStyles.Any` accepts "1500000.4". The "#,0"
                // format rounds to whole units with group separators, giving 1,500,000 followed by
                // the toman unit.
                if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any, ci, out var m)) return JalaliDate.ToPersianDigits(m.ToString("#,0", ci)) + " تومان";
                return JalaliDate.ToPersianDigits(raw);
            case FieldKind.Percent:
                // "0.##" keeps at most two decimals, so 12.5 stays 12.5 and 10.00 becomes 10.
                if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any, ci, out var pc)) return JalaliDate.ToPersianDigits(pc.ToString("0.##", ci)) + "٪";
                return JalaliDate.ToPersianDigits(raw);
            case FieldKind.Minutes:
                // A value that does not parse as an integer falls back to the raw text.
                if (int.TryParse(raw, System.Globalization.NumberStyles.Any, ci, out var mins)) return JalaliDate.ToPersianDigits(mins.ToString(ci)) + " دقیقه";
                return JalaliDate.ToPersianDigits(raw);
            case FieldKind.Bool:
                // Both JSON booleans and 1/0 flags map to yes/no; anything else is shown raw.
                return normalized switch { "true" or "1" => "بله", "false" or "0" => "خیر", _ => JalaliDate.ToPersianDigits(raw) };
            case FieldKind.Status:
                // Unknown statuses fall through to the raw text. Both spellings of "cancelled"
                // share one label.
                return normalized switch {
                    "scheduled" => "زمان‌بندی شده",
                    "confirmed" => "تایید شده",
                    "completed" => "انجام شده",
                    "cancelled" or "canceled" => "لغو شده",
                    "noshow" => "عدم حضور",
                    "inprogress" => "در حال انجام",
                    "pending" => "در انتظار",
                    "paid" => "پرداخت شده",
                    "partial" => "پرداخت جزئی",
                    "refunded" => "بازگشت داده شده",
                    "partiallyrefunded" => "بازگشت جزئی",
                    "unpaid" => "پرداخت‌نشده",
                    "active" => "فعال",
                    "inactive" => "غیرفعال",
                    "new" => "جدید",
                    "contacted" => "تماس گرفته شده",
                    "converted" => "تبدیل شده",
                    "closed" => "بسته شده",
                    _ => JalaliDate.ToPersianDigits(raw)
                };
            case FieldKind.PaymentMethod:
                // Several spellings collapse to one label, for example transfer, banktransfer and
                // cardtocard all map to card-to-card.
                return normalized switch {
                    "cash" => "نقدی",
                    "card" => "کارت بانکی",
                    "transfer" or "banktransfer" or "cardtocard" => "کارت به کارت",
                    "pos" => "کارتخوان",
                    "cheque" or "check" => "چک",
                    "online" => "پرداخت آنلاین",
                    "wallet" or "credit" => "اعتبار",
                    "package" => "پکیج",
                    _ => JalaliDate.ToPersianDigits(raw)
                };
            case FieldKind.DiscountBearer:
                return normalized switch {
                    "both" => "مشترک (کلینیک و درمانگر)",
                    "clinic" => "سهم کلینیک",
                    "therapist" => "سهم درمانگر",
                    _ => JalaliDate.ToPersianDigits(raw)
                };
            // Numeric values count from Saturday as 0, so "1" shows Sunday. Names map by their
            // meaning.
            case FieldKind.DayOfWeek:
                return normalized switch {
                    "saturday" or "0" => "شنبه",
                    "sunday" or "1" => "یکشنبه",
                    "monday" or "2" => "دوشنبه",
                    "tuesday" or "3" => "سه‌شنبه",
                    "wednesday" or "4" => "چهارشنبه",
                    "thursday" or "5" => "پنجشنبه",
                    "friday" or "6" => "جمعه",
                    _ => JalaliDate.ToPersianDigits(raw)
                };
            // Unknown role names, including any not listed here, are shown raw.
            case FieldKind.Role:
                return normalized switch {
                    "admin" => "مدیر کلینیک",
                    "manager" => "مدیر داخلی",
                    "secretary" => "مسئول پذیرش",
                    "therapist" => "درمانگر",
                    "technicalmanager" => "مسئول فنی",
                    "custom" => "سمت سازمانی",
                    _ => JalaliDate.ToPersianDigits(raw)
                };
            // Reached by `Text` fields, which only get their digits converted.
            default:
                return JalaliDate.ToPersianDigits(raw);
        }
    }

    /// <summary>Renders one cached copy (camelCase entity JSON) as up to four labelled Farsi pairs,
    /// e.g. "نام: … · شماره پرونده: …".</summary>
    internal static string DescribeLocal(string? localJson)
    {
        // Unreadable or blank JSON gives an empty string rather than a placeholder.
        var dict = ParseCanon(localJson);
        if (dict == null) return string.Empty;
        var parts = new List<string>();
        foreach (var f in Fields) {
            // Only four pairs are kept, so earlier `Fields` entries win. A patient with a first
            // name, last name, phone, file number and notes shows the first four of those.
            if (parts.Count >= 4) break;
            if (TryGetFieldValue(dict, f, out var val)) {
                var str = FormatField(f, val);
                // Empty or null values are skipped and do not count toward the four.
                if (str != "—") parts.Add(f.Label + ": " + str);
            }
        }
        return string.Join(" · ", parts);
    }

    // Describes the disagreement — the two copies side by side, per field. Falls back to the
    // local summary when either copy cannot be read.
    internal static string DescribeDiff(string localJson, string serverJson)
    {
        var local  = ParseCanon(localJson);
        var server = ParseCanon(serverJson);
        // Only the local copy is re-read here, so a broken server copy still shows the local
        // summary.
        if (local == null || server == null) return DescribeLocal(localJson);

        var rows = new List<string>();
        foreach (var f in Fields)
        {
            // The boolean result is ignored; on a miss, `a` stays `Undefined` and the next line
            // turns it into a dash.
            TryGetFieldValue(local, f, out var a);
            TryGetFieldValue(server, f, out var b);
            var ls = a.ValueKind == System.Text.Json.JsonValueKind.Undefined ? "—" : FormatField(f, a);
            var rs = b.ValueKind == System.Text.Json.JsonValueKind.Undefined ? "—" : FormatField(f, b);
            // The comparison uses formatted text, not raw JSON. So "1" against true for a `Bool`
            // field, or 100 against 100.0 for money, is not listed as a difference. A key missing
            // on one side and null on the other also matches, since both show a dash.
            if (ls != rs) rows.Add($"{f.Label}: این رایانه «{ls}» · سرور «{rs}»");
        }
        // Each differing field gets its own line.
        if (rows.Count > 0) return string.Join("\n", rows);
        // No displayed field differs: only internal columns do.
        return "در فیلدهای قابل‌نمایش تفاوتی دیده نمی‌شود؛ فقط داده‌های داخلی متفاوت‌اند.";
    }

    /// <summary>
    /// Order matters: it sets which values fill the four-pair summary and the order of the diff
    /// lines. `FirstName` and `Name` share one label, so an entity holding both shows it twice.
    /// </summary>
    private static readonly Field[] Fields = new[]
    {
        new Field("FirstName", "نام", FieldKind.Text),
        new Field("LastName", "نام خانوادگی", FieldKind.Text),
        new Field("FullName", "نام کامل", FieldKind.Text),
        new Field("Username", "نام کاربری", FieldKind.Text),
        new Field("Role", "نقش", FieldKind.Role),
        new Field("Title", "عنوان", FieldKind.Text),
        new Field("Name", "نام", FieldKind.Text),
        new Field("Phone", "تلفن", FieldKind.Text),
        new Field("Mobile", "موبایل", FieldKind.Text),
        new Field("Email", "ایمیل", FieldKind.Text),
        new Field("FileNumber", "شماره پرونده", FieldKind.Text),
        new Field("DayOfWeek", "روز هفته", FieldKind.DayOfWeek),
        new Field("IsWorkingDay", "روز کاری", FieldKind.Bool),
        new Field("AppointmentDate", "تاریخ نوبت", FieldKind.Date),
        new Field("SessionDate", "تاریخ جلسه", FieldKind.Date),
        new Field("PaymentDate", "تاریخ پرداخت", FieldKind.Date),
        new Field("ExpenseDate", "تاریخ هزینه", FieldKind.Date),
        new Field("HolidayDate", "تاریخ تعطیلی", FieldKind.Date),
        new Field("StartTime", "ساعت شروع", FieldKind.Time),
        new Field("EndTime", "ساعت پایان", FieldKind.Time),
        new Field("BreakStartTime", "شروع استراحت", FieldKind.Time),
        new Field("BreakEndTime", "پایان استراحت", FieldKind.Time),
        new Field("DurationMinutes", "مدت", FieldKind.Minutes),
        new Field("ExtraMinutes", "زمان اضافه", FieldKind.Minutes),
        new Field("Status", "وضعیت", FieldKind.Status),
        new Field("PaymentMethod", "روش پرداخت", FieldKind.PaymentMethod),
        new Field("Fee", "هزینه", FieldKind.Money),
        new Field("CustomFee", "هزینه سفارشی", FieldKind.Money),
        new Field("BaseFee", "تعرفه پایه", FieldKind.Money),
        new Field("Price", "قیمت", FieldKind.Money),
        new Field("Amount", "مبلغ", FieldKind.Money),
        new Field("FinalAmount", "مبلغ نهایی", FieldKind.Money),
        new Field(new[] { "DiscountAmount", "Discount" }, "تخفیف", FieldKind.Money),
        new Field("DiscountPercent", "درصد تخفیف", FieldKind.Percent),
        new Field("DiscountBearer", "محل کسر تخفیف", FieldKind.DiscountBearer),
        new Field("RefundedAmount", "مبلغ عودت", FieldKind.Money),
        new Field("IsActive", "فعال", FieldKind.Bool),
        new Field("CanLogin", "اجازه ورود", FieldKind.Bool),
        new Field("Address", "نشانی", FieldKind.Text),
        new Field("Category", "دسته‌بندی", FieldKind.Text),
        new Field("Description", "توضیحات", FieldKind.Text),
        new Field("CancellationReason", "دلیل لغو", FieldKind.Text),
        new Field("Notes", "یادداشت", FieldKind.Text),
    };

    /// <summary>
    /// `Keys` are alternative JSON names for one displayed value, tried in order. `Kind` selects
    /// the `FormatField` branch.
    /// </summary>
    private sealed record Field(string[] Keys, string Label, FieldKind Kind = FieldKind.Text)
    {
        /// <summary>
        /// Single-name form used by most `Fields` entries.
        /// </summary>
        public Field(string key, string label, FieldKind kind = FieldKind.Text) : this(new[] { key }, label, kind) { }
    }

    /// <summary>
    /// Each kind selects one `FormatField` branch; `Text` has no case of its own and takes the
    /// default.
    /// </summary>
    private enum FieldKind
    {
        Text,
        Date,
        Time,
        Money,
        Percent,
        Minutes,
        Bool,
        Status,
        PaymentMethod,
        DiscountBearer,
        DayOfWeek,
        Role
    }
}
