/*
 * Models a package of sessions sold to a client, along with the rules for its prices and discount
 * percents. SessionPackage stores counts and money, and remaining sessions, remaining amount,
 * activity and percentages are derived from them on each read. FinalPrice is stored rather than
 * derived, so CalculatePrices has to run after the per-session price, the count or the percent
 * changes. SessionPackagePlan is a template checked by Validate. PackagePercent turns wire values
 * or typed text into a two-decimal percent, and PackageSessionMoney turns a whole gross amount and
 * such a percent into a whole discount.
 */
using System.Text.Json.Serialization;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// بستهٔ جلسات فروخته‌شده به مراجع: تعداد جلسات و مصرف آن‌ها، بها، تخفیف، پرداخت و بیعانه.
    /// </summary>
    public class SessionPackage : ISyncable
    {
        public int Id { get; set; }
        public int ClientId { get; set; }
        public int TherapistId { get; set; }

        /// <summary>قالب بسته‌ای که این فروش از روی آن ساخته شده است.</summary>
        public int? PlanId { get; set; }

        /// <summary>نوع فروش؛ per_session یعنی فروش جلسه‌ای.</summary>
        public string? SaleKind { get; set; }

        /// <summary>اثر انگشت فروش.</summary>
        public string? SaleFingerprint { get; set; }

        /// <summary>اثر انگشت محلی فروش؛ در JSON نوشته نمی‌شود.</summary>
        [JsonIgnore]
        public string? LocalSaleFingerprint { get; set; }

        public SessionPackagePlan? Plan { get; set; }

        /// <summary>
        /// Only the exact lowercase per_session counts; null or any other text makes this false,
        /// which is the case where EffectiveCost caps the session cost at FinalPrice divided by
        /// TotalSessions.
        /// </summary>
        public bool IsPerSession => SaleKind == "per_session";

        public int TotalSessions { get; set; }
        public int UsedSessions { get; set; }
        /// <summary>
        /// Derived on each read: 10 total with 3 used gives 7, and at zero or below IsActive is
        /// false.
        /// </summary>
        public int RemainingSessions => TotalSessions - UsedSessions;

        /// <summary>بهای هر جلسه.</summary>
        public decimal PricePerSession { get; set; }

        public decimal TotalPrice { get; set; }

        public decimal DiscountPercent { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal FinalPrice { get; set; }
        public decimal PaidAmount { get; set; }

        public decimal RemainingAmount => FinalPrice - PaidAmount;

        /// <summary>بیعانه / پیش‌پرداخت بسته.</summary>
        public decimal DepositAmount { get; set; }

        public bool IsDepositPaid { get; set; }

        public DateTime StartDate { get; set; }
        public DateTime? ExpiryDate { get; set; }

        public string? Notes { get; set; }

        public int CreatedById { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public string Name { get; set; } = string.Empty;
        public string Status { get; set; } = "active";

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;

        // Navigation properties
        public Client Client { get; set; } = null!;
        public Therapist Therapist { get; set; } = null!;

        public ICollection<SessionPackageUsage> Usages { get; set; } = null!;
        public ICollection<SessionPackagePayment> Payments { get; set; } = null!;

        // Computed properties
        public string StatusDisplay => Status switch
        {
            "active" => "فعال",
            "completed" => "تکمیل شده",
            "expired" => "منقضی شده",
            "cancelled" => "لغو شده",
            "suspended" => "معلق",
            _ => Status
        };

        /// <summary>
        /// All three conditions must hold; an expiry equal to ClinicClock.Now already counts as
        /// inactive, while a null expiry never does.
        /// </summary>
        public bool IsActive => Status == "active" && RemainingSessions > 0 && (ExpiryDate == null || ExpiryDate > ClinicClock.Now);
        public bool IsFullyPaid => RemainingAmount <= 0;

        /// <summary>
        /// The cast to decimal comes before the division so it is not integer division: 3 of 10
        /// gives 30 rather than 0. Zero sessions gives 0 instead of dividing by zero.
        /// </summary>
        public decimal UsagePercent => TotalSessions > 0
            ? (decimal)UsedSessions / TotalSessions * 100
            : 0;

        public decimal PaymentPercent => FinalPrice > 0
            ? PaidAmount / FinalPrice * 100
            : 0;

        public string? ClientName => Client?.FullName;
        public string? TherapistName => Therapist?.FullName;

        /// <summary>
        /// Overwrites all three amounts from the per-session price, count and percent, with no
        /// rounding: 500000 per session, 10 sessions and 10 percent give 5000000, 500000 and
        /// 4500000.
        /// </summary>
        public void CalculatePrices()
        {
            TotalPrice = PricePerSession * TotalSessions;
            DiscountAmount = TotalPrice * DiscountPercent / 100;
            FinalPrice = TotalPrice - DiscountAmount;
        }
    }

    /// <summary>
    /// قالب بستهٔ جلسات: نام، تعداد جلسه و درصد تخفیف پیش‌فرض.
    /// </summary>
    public sealed class SessionPackagePlan : ISyncable
    {
        public int Id { get; set; }
        public int ClinicId { get; set; }
        public string Name { get; set; } = "";
        public int SessionCount { get; set; } = 3;
        public decimal DiscountPercent { get; set; }
        public string? Description { get; set; }
        public string? SeedKey { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;

        public DateTime CreatedAt { get; set; } = ClinicClock.Now;
        public DateTime UpdatedAt { get; set; } = ClinicClock.Now;

        public DateTime? LastSyncedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid LocalId { get; set; } = Guid.NewGuid();
        public SyncStatus SyncStatus { get; set; } = SyncStatus.Pending;
        public int Version { get; set; } = 1;

        /// <summary>نام را پیراسته و قیود نام، تعداد جلسه، تخفیف و توضیحات را بررسی می‌کند.</summary>
        public void Validate()
        {
            // Trimming comes before the length check, so a name of spaces becomes empty and fails;
            // the trimmed name stays on the object even when a later check throws.
            Name = (Name ?? "").Trim();
            if (Name.Length is < 1 or > 100)
                throw new InvalidOperationException("نام قالب باید بین ۱ تا ۱۰۰ نویسه باشد");
            if (SessionCount is < 1 or > 50)
                throw new InvalidOperationException("تعداد جلسه باید بین ۱ تا ۵۰ باشد");
            // Extra decimals are caught by comparing the value with its own rounding: 12.5 passes,
            // while 12.345 rounds to 12.34, differs, and throws.
            if (DiscountPercent is < 0m or > 99.99m || decimal.Round(DiscountPercent, 2) != DiscountPercent)
                throw new InvalidOperationException("تخفیف باید از صفر تا ۹۹٫۹۹ درصد و با حداکثر دو رقم اعشار باشد");
            if (Description?.Length > 500)
                throw new InvalidOperationException("توضیحات باید حداکثر ۵۰۰ نویسه باشد");
        }
    }

    /// <summary>
    /// خواندن و گردکردن درصد تخفیف بسته به دو رقم اعشار.
    /// </summary>
    public static class PackagePercent
    {
        private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Rounds halves away from zero to two places, so 12.345 becomes 12.35.
        /// </summary>
        public static decimal Quantize(decimal value) =>
            decimal.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>مقدار خام (عدد یا متن) را به درصد گردشده تبدیل می‌کند؛ مقدار نامعتبر خطا می‌دهد.</summary>
        public static decimal FromWire(object? raw) => raw switch
        {
            null => 0m,
            decimal d => Quantize(d),
            long i => Quantize(Convert.ToDecimal(i, Invariant)),
            int i => Quantize(Convert.ToDecimal(i, Invariant)),
            short i => Quantize(Convert.ToDecimal(i, Invariant)),
            byte i => Quantize(Convert.ToDecimal(i, Invariant)),
            double d => Quantize(decimal.Parse(d.ToString("R", Invariant), System.Globalization.NumberStyles.Float, Invariant)),
            float f => Quantize(decimal.Parse(f.ToString("R", Invariant), System.Globalization.NumberStyles.Float, Invariant)),
            string s when TryParse(s, out var parsed) => parsed,
            _ => throw new FormatException("درصد تخفیف نامعتبر است"),
        };

        /// <summary>درصد را از متن (با ارقام فارسی و نشانهٔ ٪) می‌خواند و به دو رقم اعشار گرد می‌کند.</summary>
        public static bool TryParse(string? text, out decimal percent)
        {
            percent = 0m;
            // After ToLatinDigits, strips any trailing percent signs, Latin or Arabic, repeated or
            // mixed, and the spaces around them.
            var normalized = Core.Helpers.InputParsing.ToLatinDigits(text).Trim()
                .TrimEnd('%', '٪').Trim();
            if (normalized.Length == 0) return false;
            // Each of these four characters is read as the decimal point, so 12,5 and 12/5 both
            // mean 12.5.
            var ascii = normalized.Replace('٫', '.').Replace('/', '.')
                .Replace('،', '.').Replace(',', '.');
            // With separators unified, 1,250.5 becomes 1.250.5 and is rejected here.
            if (ascii.Count(ch => ch == '.') > 1) return false;
            // Only a decimal point is allowed, so a leading sign fails and negative percents
            // cannot be parsed.
            if (!decimal.TryParse(ascii, System.Globalization.NumberStyles.AllowDecimalPoint,
                    Invariant, out var value)) return false;
            // Rounded but not range-checked; 150 is returned as 150.
            percent = Quantize(value);
            return true;
        }
    }

    /// <summary>
    /// محاسبهٔ مبلغ تخفیف جلسهٔ بسته، گردشده به عدد صحیح.
    /// </summary>
    public static class PackageSessionMoney
    {
        public static decimal Discount(decimal gross, decimal percent)
        {
            // Gross must be a non-negative whole number, and percent must lie between 0 and 99.99
            // with at most two decimals, the same range that plan Validate accepts; anything else
            // throws.
            if (gross < 0m || gross != decimal.Truncate(gross)
                || percent is < 0m or > 99.99m || decimal.Round(percent, 2) != percent)
                throw new InvalidOperationException("مبلغ یا درصد تخفیف نامعتبر است");
            // Multiplies before dividing, then rounds halves away from zero: 125000 at 12.5
            // percent gives 15625, and 3 at 50 percent gives 1.5, which becomes 2.
            return decimal.Round(gross * percent / 100, 0, MidpointRounding.AwayFromZero);
        }
    }
}
