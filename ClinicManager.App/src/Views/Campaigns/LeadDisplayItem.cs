using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;

using System.Windows;

namespace ClinicManager.App.Views.Campaigns;

/// <summary>
/// آیتم نمایش برای لیست مشتریان بالقوه کمپین
/// </summary>
public class LeadDisplayItem
{
    /// <summary>
    /// Fixed at construction, so a permission change only shows after the row is rebuilt.
    /// </summary>
    private readonly bool _canOperate;
    private readonly bool _canConvert;

    /// <summary>
    /// سرنخ از دیتابیس
    /// </summary>
    public LandingLead Lead { get; }

    /// <param name="canOperate">داشتن دسترسی پیگیری (یادآوری/یادداشت/وضعیت)</param>
    /// <param name="canConvert">داشتن دسترسی ثبت نوبت یا افزودن به کارگاه</param>
    public LeadDisplayItem(LandingLead lead, bool canOperate = true, bool canConvert = true)
    {
        // Lead is not null-checked here, but almost every display property dereferences it, so a
        // null lead fails on first binding.
        Lead = lead;
        // Both permissions default to true, so a caller that omits them shows every action button.
        _canOperate = canOperate;
        _canConvert = canConvert;
    }

    /// <summary>
    /// نام کامل
    /// </summary>
    public string FullNameDisplay => string.IsNullOrWhiteSpace(Lead.FullName) ? "بدون نام" : Lead.FullName;

    /// <summary>
    /// موبایل
    /// </summary>
    public string MobileDisplay => Lead.Mobile;

    /// <summary>
    /// وضعیت فارسی
    /// </summary>
    public string StatusDisplay => Lead.StatusDisplay;

    /// <summary>
    /// رنگ پس\u200cزمینهٔ بج وضعیت
    /// </summary>
    public string StatusBadgeBackground => Lead.StatusBadgeBackground;

    /// <summary>
    /// رنگ متن بج وضعیت
    /// </summary>
    public string StatusBadgeForeground => Lead.StatusBadgeForeground;

    /// <summary>
    /// عنوان صفحه کمپین ثبت\u200cنام
    /// </summary>
    public string LandingTitle => string.IsNullOrEmpty(Lead.Landing?.Title) ? "صفحه کمپین" : Lead.Landing!.Title;

    /// <summary>
    /// یادآوری پیگیری به زبان انسانی (تاریخ شمسی + ساعت)
    /// </summary>
    public string ReminderDisplay => Lead.FollowUpReminderAt.HasValue
        ? "یادآوری: " + JalaliDate.ShortWithTime(Lead.FollowUpReminderAt.Value)
        : string.Empty;

    /// <summary>
    /// نمایش نوار یادآوری
    /// </summary>
    public Visibility ReminderVisibility => Lead.FollowUpReminderAt.HasValue ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// متن پیگیری/پیام مشتری برای نمایش در ردیف
    /// </summary>
    public string NotesDisplay
    {
        // Returns an empty string when all three are blank, which collapses the notes strip
        // through NotesVisibility.
        get
        {
            // Only one note is shown, in priority order: staff to-do notes, then the client's
            // message, then preferred call time. A blank or whitespace-only field falls through to
            // the next.
            if (!string.IsNullOrWhiteSpace(Lead.StaffTodoNotes))
                return "یادداشت پیگیری: " + Lead.StaffTodoNotes;
            if (!string.IsNullOrWhiteSpace(Lead.ClientNote))
                return "پیام متقاضی: " + Lead.ClientNote;
            // PreferredCallTime appears only when there are no staff notes and no client message.
            if (!string.IsNullOrWhiteSpace(Lead.PreferredCallTime))
                return "ساعت ترجیحی تماس: " + Lead.PreferredCallTime;
            return string.Empty;
        }
    }

    /// <summary>
    /// نمایش نوار یادداشت پیگیری
    /// </summary>
    public Visibility NotesVisibility => string.IsNullOrWhiteSpace(NotesDisplay) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// آیا سرنخ مربوط به کارگاه است (برای تغییر متن دکمه)
    /// </summary>
    public bool IsWorkshopLead => Lead.Landing?.WorkshopId != null;

    /// <summary>
    /// نمایش دکمه پیگیری و تغییر وضعیت
    /// </summary>
    public Visibility OperatorActionsVisibility => _canOperate ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// نمایش دکمه ثبت نوبت/افزودن به کارگاه
    /// </summary>
    public Visibility ConvertButtonVisibility => (_canOperate && _canConvert && !Lead.IsConverted)
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// متن دکمه اقدام (درمان/کارگاه)
    /// </summary>
    public string ConvertButtonText => IsWorkshopLead ? "افزودن به کارگاه" : "ثبت نوبت";

    /// <summary>
    /// توضیح دکمه اقدام
    /// </summary>
    public string ConvertButtonHint => IsWorkshopLead
        ? "شرکت\u200Cکننده کارگاه با وضعیت «در انتظار پرداخت»"
        : "پرونده ساخته یا پیدا می\u200Cشود و فرم نوبت باز می\u200Cشود؛ با ثبت نوبت، پیش\u200Cثبت\u200Cنام قطعی می\u200Cشود";
}
