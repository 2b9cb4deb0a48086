namespace ClinicManager.Core.Errors;

/// <summary>
/// What the user is told for an error code: a title, the message and a suggested recovery.
/// </summary>
public sealed record ErrorInfo(string Title, string Message, string Recovery);

/// <summary>
/// The Persian texts for every code in <see cref="ErrorCode"/>. An unknown code has no entry and
/// throws, so callers pass only codes listed here.
/// </summary>
public static class ErrorMessages
{
    /// <summary>
    /// Each code family shares one title, so every code with the same prefix shows the same
    /// heading.
    /// </summary>
    private const string AuthTitle = "خطای ورود";
    private const string NetTitle = "خطای ارتباط";
    private const string SyncTitle = "خطای همگام‌سازی";
    private const string DataTitle = "داده نامعتبر";
    private const string ClientTitle = "خطای پرونده";
    private const string AptTitle = "خطای نوبت";
    private const string SesTitle = "خطای جلسه";
    private const string PayTitle = "خطای مالی";
    private const string LicTitle = "خطای اشتراک";
    private const string SysTitle = "خطای سیستم";

    /// <summary>
    /// These recovery texts are shared by many codes. Changing one changes the advice for every
    /// code that uses it.
    /// </summary>
    private const string RetryLogin = "دوباره وارد شوید یا با مدیر سیستم تماس بگیرید.";
    private const string CheckNetwork = "اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.";
    private const string RetryLater = "چند لحظه بعد دوباره تلاش کنید.";
    private const string CheckInput = "اطلاعات واردشده را بررسی و اصلاح کنید.";
    private const string Refresh = "فهرست را تازه کنید و دوباره تلاش کنید.";
    private const string CheckTime = "زمان دیگری انتخاب کنید.";
    private const string ContactSupport = "با پشتیبانی تماس بگیرید.";

    /// <summary>
    /// Entries use indexer assignment. If a key appears twice, the later entry silently replaces
    /// the earlier one instead of failing at startup. Keys are compared ordinally and
    /// case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, ErrorInfo> Messages = new()
    {
        [ErrorCode.AUTH_001] = new(AuthTitle, "نام کاربری یا رمز عبور اشتباه است", "نام کاربری و رمز عبور را دوباره وارد کنید."),
        [ErrorCode.AUTH_002] = new(AuthTitle, "حساب کاربری غیرفعال است", ContactSupport),
        [ErrorCode.AUTH_003] = new(AuthTitle, "نام کاربری تکراری است", "نام کاربری دیگری انتخاب کنید."),
        [ErrorCode.AUTH_004] = new(AuthTitle, "نشست شما منقضی شده است", RetryLogin),
        [ErrorCode.AUTH_005] = new(AuthTitle, "رمز عبور فعلی اشتباه است", "رمز عبور فعلی را دوباره وارد کنید."),
        [ErrorCode.AUTH_006] = new(AuthTitle, "خطا در احراز هویت", RetryLogin),
        [ErrorCode.AUTH_007] = new(AuthTitle, "دسترسی به این بخش مجاز نیست", "با مدیر کلینیک برای دسترسی هماهنگ کنید."),

        [ErrorCode.NET_001] = new(NetTitle, "خطا در برقراری ارتباط با سرور", CheckNetwork),
        [ErrorCode.NET_002] = new(NetTitle, "مهلت زمانی درخواست به پایان رسید", RetryLater),
        [ErrorCode.NET_003] = new(NetTitle, "سرور در دسترس نیست", RetryLater),
        [ErrorCode.NET_004] = new(NetTitle, "خطای داخلی سرور", RetryLater),
        [ErrorCode.NET_005] = new(NetTitle, "اتصال به اینترنت برقرار نیست", CheckNetwork),
        [ErrorCode.NET_006] = new(NetTitle, "خطای نامشخص در ارتباط با سرور", CheckNetwork),

        [ErrorCode.SYNC_001] = new(SyncTitle, "خطا در همگام‌سازی داده‌ها", RetryLater),
        [ErrorCode.SYNC_002] = new(SyncTitle, "پاسخ نامعتبر از سرور", RetryLater),
        [ErrorCode.SYNC_003] = new(SyncTitle, "تضاد در داده‌های سمت سرور", "تغییرات نگه‌داشته‌شده را بررسی کنید."),
        [ErrorCode.SYNC_004] = new(SyncTitle, "داده مورد نظر قبلاً به‌روزرسانی شده", Refresh),
        [ErrorCode.SYNC_005] = new(SyncTitle, "همگام‌سازی در حال حاضر فعال است", "تا پایان همگام‌سازی صبر کنید."),

        [ErrorCode.DATA_001] = new(DataTitle, "داده نامعتبر است", CheckInput),
        [ErrorCode.DATA_002] = new(DataTitle, "مجموع درصدها باید 100٪ باشد", CheckInput),
        [ErrorCode.DATA_003] = new(DataTitle, "اطلاعات مورد نظر یافت نشد", Refresh),
        [ErrorCode.DATA_004] = new(DataTitle, "رضایت مراجع الزامی است", CheckInput),
        [ErrorCode.DATA_005] = new(DataTitle, "فرمت کد ملی نادرست است", CheckInput),
        [ErrorCode.DATA_006] = new(DataTitle, "شماره موبایل نادرست است", CheckInput),

        [ErrorCode.CLT_001] = new(ClientTitle, "مراجع یافت نشد", Refresh),
        [ErrorCode.CLT_002] = new(ClientTitle, "روانشناس/مشاور یافت نشد", Refresh),
        [ErrorCode.CLT_003] = new(ClientTitle, "کد ملی تکراری است", CheckInput),
        [ErrorCode.CLT_004] = new(ClientTitle, "شماره شناسنامه تکراری است", CheckInput),

        [ErrorCode.APT_001] = new(AptTitle, "نوبت یافت نشد", Refresh),
        [ErrorCode.APT_002] = new(AptTitle, "تداخل نوبت با زمان دیگر", CheckTime),
        [ErrorCode.APT_003] = new(AptTitle, "نوبت در گذشته قابل تغییر نیست", CheckTime),
        [ErrorCode.APT_004] = new(AptTitle, "روز کلینیک تعطیل است", CheckTime),
        [ErrorCode.APT_005] = new(AptTitle, "اتاق در دسترس نیست", "اتاق یا زمان دیگری انتخاب کنید."),
        [ErrorCode.APT_006] = new(AptTitle, "خطا در ثبت نوبت", CheckTime),
        [ErrorCode.APT_007] = new(AptTitle, "نوبت این مراجع قبلاً رزرو/هماهنگ شده", Refresh),

        [ErrorCode.SES_001] = new(SesTitle, "جلسه یافت نشد", Refresh),
        [ErrorCode.SES_002] = new(SesTitle, "جلسه خط فاقد قابلیت حذف است", Refresh),
        [ErrorCode.SES_003] = new(SesTitle, "پکیج منقضی شده است", "پکیج جدیدی برای مراجع ثبت کنید."),
        [ErrorCode.SES_004] = new(SesTitle, "تعداد جلسات پکیج تمام شده است", "پکیج جدیدی برای مراجع ثبت کنید."),

        [ErrorCode.PAY_001] = new(PayTitle, "پرداخت یافت نشد", Refresh),
        [ErrorCode.PAY_002] = new(PayTitle, "سهم کلینیک و درمانگر نامعتبر است", CheckInput),
        [ErrorCode.PAY_003] = new(PayTitle, "مبلغ پرداخت بدهی نامعتبر است", CheckInput),
        [ErrorCode.PAY_004] = new(PayTitle, "پرداخت نمی‌تواند حذف شود (جلسه وابسته)", "ابتدا جلسهٔ وابسته را بررسی کنید."),
        [ErrorCode.PAY_005] = new(PayTitle, "خطا در ثبت پرداخت", RetryLater),

        [ErrorCode.LIC_001] = new(LicTitle, "پلن اشتراک نامعتبر است", ContactSupport),
        [ErrorCode.LIC_002] = new(LicTitle, "اشتراک فعال یافت نشد", ContactSupport),
        [ErrorCode.LIC_003] = new(LicTitle, "اشتراک در سرور یافت نشد", ContactSupport),
        [ErrorCode.LIC_004] = new(LicTitle, "پایگاه فعال‌سازی اشتراک یافت نشد", ContactSupport),

        [ErrorCode.SYS_001] = new(SysTitle, "خطا در ذخیره‌سازی داده‌ها", RetryLater),
        [ErrorCode.SYS_002] = new(SysTitle, "خطا در خواندن فایل‌های تنظیمات", ContactSupport),
        [ErrorCode.SYS_003] = new(SysTitle, "مجوز دسترسی به پوشه داده وجود ندارد", ContactSupport),
        [ErrorCode.SYS_004] = new(SysTitle, "پوشه داده قابل دسترسی نیست", ContactSupport),
        [ErrorCode.SYS_999] = new(SysTitle, "خطای ناشناخته رخ داد", ContactSupport),
    };

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a code that has no entry and
    /// ArgumentNullException for null. There is no fallback to SYS_999.
    /// </summary>
    public static ErrorInfo Get(string errorCode) => Messages[errorCode];

    /// <summary>
    /// This throws in the same cases as Get, because it reads through Get.
    /// </summary>
    public static string GetMessage(string errorCode) => Get(errorCode).Message;
}
