/*
 * Shows support contact options for buying a license. Clicking the phone entry copies the
 * configured support number to the clipboard and shows a toast. Clicking the website entry asks
 * the shell to open the configured URL, and if that throws it copies the URL instead. Both values
 * are read into static fields once, when the class is first used.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace ClinicManager.App.Views.License
{
    public partial class BuyLicenseDialog : Window
    {
        // شماره پشتیبانی و آدرس وبسایت از پیکربندی برنامه خوانده می‌شوند.
        private static readonly string PhoneNumber = ClinicManager.Core.Configuration.AppSettings.SupportPhone;
        /// <summary>
        /// Passed as the FileName of a shell-executed process, so the operating system picks the
        /// program that opens it.
        /// </summary>
        private static readonly string WebsiteUrl = ClinicManager.Core.Configuration.AppSettings.WebsiteUrl;

        public BuyLicenseDialog()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CopyPhone_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Clipboard access can throw while another process holds the clipboard, so the
                // empty catch keeps a failed copy from escaping the click handler.
                Clipboard.SetText(PhoneNumber);
                ClinicManager.App.Services.ToastService.Info("شماره تماس کپی شد!");
            }
            catch { }
        }

        private void OpenWebsite_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // UseShellExecute must be true because a URL is not an executable. Without the
                // shell, starting it as a process fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = WebsiteUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
                try
                {
                    // Fallback for when no handler could be launched: the user still gets the
                    // address to paste into a browser.
                    Clipboard.SetText(WebsiteUrl);
                    ClinicManager.App.Services.ToastService.Info($"آدرس سایت کپی شد: {WebsiteUrl}");
                }
                catch { }
            }
        }
    }
}
