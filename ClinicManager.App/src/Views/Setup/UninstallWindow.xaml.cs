/*
 * Offers to uninstall the application, optionally with its local data, and warns when unsent
 * changes would be lost. At construction it counts pending operations across the main database and
 * every parked clinic database. Uninstalling writes a cmd script built by UninstallScript.Build to
 * the temp folder, starts it in a hidden cmd process, and shuts the application down.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using ClinicManager.Core.Installation;
using ClinicManager.Core.Money;
using ClinicManager.Data;
using Microsoft.Data.Sqlite;
using HandyControl.Controls;

namespace ClinicManager.App.Views.Setup;

public partial class UninstallWindow : HandyControl.Controls.Window
{
    private readonly string _installPath;
    private readonly int _unsent;

    public UninstallWindow()
    {
        InitializeComponent();
        _installPath = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Counted once when the window opens, so changes made afterwards are not reflected.
        _unsent = CountUnsentChanges();
    }

    private static int CountUnsentChanges()
    {
        var files = new List<string> { ClinicDbContext.GetDatabasePath() };
        files.AddRange(ClinicWorkspace.ParkedClinics()
            .Select(id => ClinicWorkspace.ParkedDatabasePath(id.ToString())));
        var sum = 0;
        foreach (var file in files.Where(File.Exists))
        {
            // A file that cannot be opened or lacks the table raises SqliteException and adds
            // nothing; other exceptions propagate.
            try
            {
                // Opened read-only with pooling off, so the database file is not held open after
                // the count.
                using var conn = new SqliteConnection($"Data Source={file};Mode=ReadOnly;Pooling=False");
                conn.Open();
                using var c = conn.CreateCommand();
                // Counts rows whose Status is neither 'Completed' nor 2.
                c.CommandText = "SELECT COUNT(*) FROM PendingOperations WHERE Status <> 'Completed' AND Status <> 2";
                sum += Convert.ToInt32(c.ExecuteScalar());
            }
            catch (SqliteException) { }
        }
        return sum;
    }

    private void DeleteData_Changed(object sender, RoutedEventArgs e)
    {
        var wants = DeleteDataCheck.IsChecked == true;
        // The warning is shown only when data deletion is checked and at least one change is
        // pending.
        UnsentWarning.Visibility = wants && _unsent > 0
            ? Visibility.Visible : Visibility.Collapsed;
        UnsentWarningText.Text = _unsent > 0
            ? $"⚠ {TomanText.ToPersianDigits(_unsent.ToString())} تغییر هنوز به سرور نرسیده است و با پاک‌کردن اطلاعات این رایانه از دست می‌رود. پیشنهاد: اول برنامه را باز کنید، به اینترنت وصل شوید تا همگام شود، بعد حذف کنید."
            : string.Empty;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        var removeData = DeleteDataCheck.IsChecked == true;
        // Controls are locked so a second click cannot start another script.
        UninstallButton.IsEnabled = CancelButton.IsEnabled = DeleteDataCheck.IsEnabled = false;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = "در حال حذف… این پنجره چند ثانیه بعد بسته می‌شود.";

        try
        {
            var repairShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "lanneza - مدیریت کلینیک.lnk");
            var startMenuDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Renmeren");
            var script = UninstallScript.Build(_installPath, repairShortcut, startMenuDir,
                "ClinicManager.exe", removeData);
            var cmd = Path.Combine(Path.GetTempPath(), "renmeren_uninstall.cmd");
            // Written without a byte order mark, which cmd.exe would otherwise read as part of the
            // first command.
            File.WriteAllText(cmd, script, new System.Text.UTF8Encoding(false));
            // Under cmd /c the outer quotes are stripped, leaving the quoted script path followed
            // by the argument relocated.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"\"{cmd}\" relocated\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // The application exits right after the launch; the script continues in its own
            // process.
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            StatusText.Text = "حذف شروع نشد: " + ex.Message;
            // On failure the controls are unlocked so the user can retry or cancel.
            UninstallButton.IsEnabled = CancelButton.IsEnabled = DeleteDataCheck.IsEnabled = true;
        }
    }
}
