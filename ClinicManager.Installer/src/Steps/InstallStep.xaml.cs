/*
 * Install page: it holds the target folder in a text box, lets the user pick a parent folder, and
 * then runs the shared service's install while showing percentage, status and a running log. The
 * window reads InstallPath and IsInstalling to drive its buttons, and calls RunInstallAsync from
 * its Next handler.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ClinicManager.Installer.Services;

namespace ClinicManager.Installer.Steps;

public partial class InstallStep : UserControl
{
    private readonly InstallService _installService;
    public bool IsInstalling { get; private set; }
    public string InstallPath
    {
        // The getter trims, but the setter and SetInstallPath store text as given.
        get => TxtInstallPath.Text.Trim();
        set => TxtInstallPath.Text = value;
    }

    public void SetInstallPath(string path)
    {
        TxtInstallPath.Text = path;
    }

    private string _logText = string.Empty;

    public InstallStep(InstallService installService)
    {
        InitializeComponent();
        _installService = installService;
        Loaded += InstallStep_Loaded;
    }

    private void InstallStep_Loaded(object sender, RoutedEventArgs e)
    {
        // Fills the default only when the box is empty, so a path set before the page loaded is
        // kept.
        if (string.IsNullOrEmpty(TxtInstallPath.Text))
        {
            TxtInstallPath.Text = _installService.GetDefaultInstallPath();
        }
    }

    private void TxtInstallPath_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        // دیالوگ انتخاب پوشه با پنجرهٔ نصاب به‌عنوان مالک.
        var hwnd = Window.GetWindow(this) is { } owner
            ? new WindowInteropHelper(owner).Handle
            : IntPtr.Zero;
        var selected = FolderBrowserHelper.BrowseFolder(
            hwnd, "پوشه نصب را انتخاب کنید", TxtInstallPath.Text);
        // Null means the dialog was dismissed; the handle is zero when the page has no window.
        if (selected != null)
        {
            // نصاب زیرپوشهٔ ClinicManager را درون پوشهٔ انتخاب‌شده می‌سازد
            TxtInstallPath.Text = System.IO.Path.Combine(selected, "ClinicManager");
        }
    }

    public async Task RunInstallAsync(string installPath)
    {
        IsInstalling = true;

        // Switch from settings view to progress view
        DiskInfoPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;

        var logBuilder = new StringBuilder();
        // Progress<T> captures the UI context when it is constructed here, so its callback can
        // update controls while the install runs elsewhere.
        var progress = new Progress<(int pct, string msg)>(update =>
        {
            ProgressBar.Value = update.pct;
            TxtPercent.Text = AppInfo.ToPersianDigits(update.pct.ToString()) + "٪";
            TxtStatus.Text = update.msg;
            if (!string.IsNullOrEmpty(update.msg))
            {
                // Only messages with text are logged; the percent is right-aligned to width 3,
                // e.g. "[ 45%] ...".
                logBuilder.AppendLine($"[{update.pct,3}%] {update.msg}");
                TxtLog.Text = logBuilder.ToString();
                LogScroller.ScrollToBottom();
            }
        });

        try
        {
            await _installService.InstallAsync(installPath, progress);
        }
        finally
        {
            // Reset even when the install throws, so the window's Cancel works again; the
            // exception still reaches the caller.
            IsInstalling = false;
        }
    }
}
