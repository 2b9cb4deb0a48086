/*
 * Tells the user that either the trial or the license has ended, and records which of three
 * buttons they chose. The constructor fills every visible text from one flag, choosing trial
 * wording or renewal wording, and places the clinic name in the subtitle. Callers read Result
 * after the dialog closes. DialogResult is true for the two license choices and false for Later.
 */
using System.Windows;
using System.Windows.Input;

namespace ClinicManager.App.Views.License;

/// <summary>
/// Dialog نمایش پایان دسترسی به برنامه — دوره آزمایشی تمام شده یا لایسنس منقضی
/// </summary>
public partial class LicenseExpiredDialog : Window
{
    /// <summary>
    /// نتیجه کاربر: خرید، ورود لایسنس یا بعداً
    /// </summary>
    public enum Choice
    {
        /// <summary>
        /// Also the value left in Result if the window is closed without any of the three buttons.
        /// </summary>
        Later,
        Buy,
        EnterLicense
    }

    /// <summary>
    /// انتخاب کاربر
    /// </summary>
    public Choice Result { get; private set; } = Choice.Later;

    /// <summary>
    /// سازنده Dialog
    /// </summary>
    /// <param name="isTrial">آیا دوره آزمایشی به پایان رسیده است؟</param>
    /// <param name="clinicName">نام کلینیک برای نمایش در متن پیام</param>
    public LicenseExpiredDialog(bool isTrial, string? clinicName = null)
    {
        InitializeComponent();

        // A null, empty or blank name falls back to a generic phrase; any other name is trimmed
        // before being shown.
        string clinic = string.IsNullOrWhiteSpace(clinicName) ? "کلینیک شما" : clinicName.Trim();

        // Only the title, body, benefit lines and button label differ between the two cases; the
        // subtitle is built the same way in both.
        if (isTrial)
        {
            TitleText.Text = "دوره آزمایشی شما به پایان رسید";
            SubtitleText.Text = $"اطلاعات {clinic} دست نخورده باقی مانده است";
            BodyText.Text = "هفت روز مهمان ما بودید و امیدواریم فرپاد به کارتان آمده باشد. از این لحظه برای ادامه کار به لایسنس نیاز دارید، اما نگران چیزی نباشید: هر مراجع، جلسه و پرداختی که در این مدت ثبت کرده اید همینجا محفوظ است و با فعال شدن لایسنس، دقیقاً از همان جایی که بودید ادامه می دهید.";
            BenefitsTitle.Text = "با تهیه لایسنس چه اتفاقی می افتد؟";
            BenefitsSecondLine.Text = "• لایسنس یک ساله می شود و همان حساب در ویندوز، اپ موبایل و پنل وب کار می کند.";
            PrimaryActionButton.Content = "تهیه لایسنس";
        }
        else
        {
            TitleText.Text = "اعتبار لایسنس شما به پایان رسید";
            SubtitleText.Text = $"اطلاعات {clinic} دست نخورده باقی مانده است";
            BodyText.Text = "برای ادامه کار، لایسنس را تمدید کنید. همه اطلاعات کلینیک شما سرجای خود محفوظ است و بلافاصله پس از تمدید، دسترسی کامل برمی گردد.";
            BenefitsTitle.Text = "با تمدید لایسنس چه اتفاقی می افتد؟";
            BenefitsSecondLine.Text = "• یک سال دیگر اعتبار می گیرید و همان حساب در ویندوز، اپ موبایل و پنل وب کار می کند.";
            PrimaryActionButton.Content = "تمدید لایسنس";
        }

        // Pressing the left button anywhere on the window drags it.
        MouseLeftButtonDown += (s, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };
    }

    private void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        Result = Choice.Buy;
        // Both license choices close with DialogResult true, and Result is what tells them apart.
        DialogResult = true;
        Close();
    }

    private void EnterLicense_Click(object sender, RoutedEventArgs e)
    {
        Result = Choice.EnterLicense;
        DialogResult = true;
        Close();
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        Result = Choice.Later;
        DialogResult = false;
        Close();
    }
}
