namespace ClinicManager.Core.Errors;

/// <summary>
/// Each constant equals its own name, so the string can be compared or logged and matches the
/// identifier.
/// </summary>
public static class ErrorCode
{
    // Authentication & Accounts
    public const string AUTH_001 = "AUTH_001";  // نام کاربری یا رمز عبور اشتباه است
    public const string AUTH_002 = "AUTH_002";  // حساب کاربری غیرفعال است
    public const string AUTH_003 = "AUTH_003";  // نام کاربری تکراری است
    public const string AUTH_004 = "AUTH_004";  // نشست شما منقضی شده است
    public const string AUTH_005 = "AUTH_005";  // رمز عبور فعلی اشتباه است
    /// <summary>
    /// No message noted here; its meaning is set where it is raised.
    /// </summary>
    public const string AUTH_006 = "AUTH_006";
    public const string AUTH_007 = "AUTH_007";  // دسترسی به این بخش مجاز نیست

    // Network & Connectivity
    public const string NET_001 = "NET_001";  // خطا در برقراری ارتباط با سرور
    public const string NET_002 = "NET_002";  // مهلت زمانی درخواست به پایان رسید
    public const string NET_003 = "NET_003";  // سرور در دسترس نیست
    public const string NET_004 = "NET_004";  // خطای داخلی سرور
    public const string NET_005 = "NET_005";  // اتصال به اینترنت برقرار نیست
    public const string NET_006 = "NET_006";  // خطای نامشخص در ارتباط با سرور

    // Data Sync
    public const string SYNC_001 = "SYNC_001"; // خطا در همگام‌سازی داده‌ها
    public const string SYNC_002 = "SYNC_002"; // پاسخ نامعتبر از سرور
    public const string SYNC_003 = "SYNC_003"; // تضاد در داده‌های سمت سرور
    public const string SYNC_004 = "SYNC_004"; // داده مورد نظر قبلاً به‌روزرسانی شده
    public const string SYNC_005 = "SYNC_005"; // همگام‌سازی در حال حاضر فعال است

    // Data Validation & Business Rules
    public const string DATA_001 = "DATA_001"; // داده نامعتبر است
    /// <summary>
    /// Percentage splits are expected to add up to exactly 100.
    /// </summary>
    public const string DATA_002 = "DATA_002"; // مجموع درصدها باید 100٪ باشد
    /// <summary>
    /// No message noted here; its meaning is set where it is raised.
    /// </summary>
    public const string DATA_003 = "DATA_003";
    public const string DATA_004 = "DATA_004"; // رضایت مراجع الزامی است
    public const string DATA_005 = "DATA_005"; // فرمت کد ملی نادرست است
    public const string DATA_006 = "DATA_006"; // شماره موبایل نادرست است

    // Client / Therapist specific
    public const string CLT_001 = "CLT_001";   // مراجع یافت نشد
    public const string CLT_002 = "CLT_002";   // روانشناس/مشاور یافت نشد
    public const string CLT_003 = "CLT_003";   // کد ملی تکراری است
    public const string CLT_004 = "CLT_004";   // شماره شناسنامه تکراری است

    // Appointment
    public const string APT_001 = "APT_001";   // نوبت یافت نشد
    public const string APT_002 = "APT_002";   // تداخل نوبت با زمان دیگر
    public const string APT_003 = "APT_003";   // نوبت در گذشته قابل تغییر نیست
    public const string APT_004 = "APT_004";   // روز کلینیک تعطیل است
    public const string APT_005 = "APT_005";   // اتاق در دسترس نیست
    /// <summary>
    /// No message noted here; its meaning is set where it is raised.
    /// </summary>
    public const string APT_006 = "APT_006";
    public const string APT_007 = "APT_007";  // نوبت این مراجع قبلاً رزرو/هماهنگ شده

    // Session
    public const string SES_001 = "SES_001";   // جلسه یافت نشد
    public const string SES_002 = "SES_002";   // جلسه خط فاقد قابلیت حذف است
    public const string SES_003 = "SES_003";   // پکیج منقضی شده است
    public const string SES_004 = "SES_004";   // تعداد جلسات پکیج تمام شده است

    // Finance
    public const string PAY_001 = "PAY_001";   // پرداخت یافت نشد
    public const string PAY_002 = "PAY_002";   // سهم کلینیک و درمانگر نامعتبر است
    public const string PAY_003 = "PAY_003";   // مبلغ پرداخت بدهی نامعتبر است
    public const string PAY_004 = "PAY_004";   // پرداخت نمی‌تواند حذف شود (جلسه وابسته)
    /// <summary>
    /// No message noted here; its meaning is set where it is raised.
    /// </summary>
    public const string PAY_005 = "PAY_005";

    // License
    public const string LIC_001 = "LIC_001";   // پلن اشتراک نامعتبر است
    public const string LIC_002 = "LIC_002";   // اشتراک فعال یافت نشد
    public const string LIC_003 = "LIC_003";   // اشتراک در سرور یافت نشد
    public const string LIC_004 = "LIC_004";   // پایگاه فعال‌سازی اشتراک یافت نشد

    // System
    public const string SYS_001 = "SYS_001";   // خطا در ذخیره‌سازی داده‌ها
    public const string SYS_002 = "SYS_002";   // خطا در خواندن فایل‌های تنظیمات
    public const string SYS_003 = "SYS_003";   // مجوز دسترسی به پوشه داده وجود ندارد
    public const string SYS_004 = "SYS_004";   // پوشه داده قابل دسترسی نیست
    /// <summary>
    /// Catch-all code kept apart from the numbered system errors.
    /// </summary>
    public const string SYS_999 = "SYS_999";
}
