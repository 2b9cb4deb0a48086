using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ClinicManager.Installer.Services;

namespace ClinicManager.Installer;

/// <summary>
/// کنترل برنامه و مدیریت استثناءهای سراسری.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// async void so the silent path can await the install; any exception escaping after the first
    /// await reaches the dispatcher handler below rather than this caller.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // ثبت هرگونه خطای پیش‌بینی‌نشده برای پشتیبانی تکنسین
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            ReportFatal(args.ExceptionObject as Exception);
        };

        // Marking the exception handled stops WPF's default crash dialog; the process then exits
        // with code 1 so a calling script sees failure.
        DispatcherUnhandledException += (_, args) =>
        {
            ReportFatal(args.Exception);
            args.Handled = true;
            Shutdown(1);
        };

        // locale فارسی (ویرگول، نقطه، اعداد) برای همهٔ عناصر.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(
                System.Windows.Markup.XmlLanguage.GetLanguage("fa-IR")));

        // Parsed before any window exists: in silent mode no MainWindow is created, so Shutdown
        // must be called explicitly or the process would stay alive.
        var options = SilentInstallOptions.Parse(e.Args);

        if (options.IsSilent)
        {
            // نصب غیر تعاملی با --silent / --update
            try
            {
                await RunSilentInstallAsync(options);
                // Exit code 0 only after install and optional launch both return without throwing.
                Shutdown(0);
            }
            catch (Exception ex)
            {
                ReportFatal(ex);
                Shutdown(1);
            }
        }
        else
        {
            // حالت معمول با رابط کاربری
            var mainWindow = new MainWindow();
            mainWindow.Show();
        }
    }

    private static async Task RunSilentInstallAsync(SilentInstallOptions options)
    {
        var service = new InstallService();
        var installPath = options.TargetPath;

        // An empty or whitespace --target value falls back to the default path rather than
        // installing into the working directory.
        if (string.IsNullOrWhiteSpace(installPath))
        {
            installPath = service.GetDefaultInstallPath();
        }

        // اگر PID برنامه والد مشخص شده، منتظر بسته شدن آن بمانیم.
        if (options.ParentPid is int pid)
        {
            // Lets a running copy of the application start this update and exit first, so its
            // files are not locked while they are replaced; the wait is capped at 25000 ms.
            await InstallService.WaitForProcessExitAsync(pid, 25000);
        }

        // در حالت silent گزارش پیشرفت را به Progress<T> می‌دهیم
        await service.InstallAsync(installPath, new Progress<(int pct, string msg)>());

        if (options.LaunchAfter)
        {
            service.LaunchApp();
        }
    }

    /// <summary>
    /// ثبت خطای فاجعه‌آمیز:
    /// ۱) متن خطا در فایل متنی کنار فایل اجرایی ذخیره می‌شود.
    /// ۲) پیام خطا به فارسی نمایش داده می‌شود.
    /// </summary>
    private static void ReportFatal(Exception? ex)
    {
        // Both steps below are wrapped separately so a failure to write the log still lets the
        // message box appear, and neither can throw out of the exception handlers.
        var trace = ex?.ToString() ?? "خطای ناشناخته";

        try
        {
            // Environment.ProcessPath مسیر واقعی فایل اجرایی را برمی‌گرداند.
            var runDir = Path.GetDirectoryName(Environment.ProcessPath)
                         ?? Path.GetTempPath();
            // The log is appended, not overwritten, so repeated failures accumulate in one file.
            var logPath = Path.Combine(runDir, "renmeren-installer-error.log");
            File.AppendAllText(logPath,
                $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}] {trace}\n\n");
        }
        catch
        {
            // اگر نمی‌شود روی دیسک نوشت همان‌جا بی‌خیال می‌شویم.
        }

        try
        {
            MessageBox.Show(
                "نصب\u200Cکننده فرپاد نتوانست اجرا شود.\n\n" +
                "جزئیات فنی:\n" + (ex?.Message ?? "نامشخص") +
                "\n\nمتن کامل خطا در فایل renmeren-installer-error.log کنار همین نصاب ذخیره شد.",
                "خطا در اجرای نصب\u200Cکننده",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch
        {
            // در صورتی که MessageBox هم در دسترس نباشد سکوت می‌کنیم.
        }
    }
}
