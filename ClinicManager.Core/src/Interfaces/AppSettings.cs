/*
 * Plain mutable settings object covering clinic identity, appearance, backup, notifications, SMS
 * and the POS device. It has no behaviour of its own. The initializers supply the defaults
 * whenever an instance is created without explicit values.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces
{
    public class AppSettings
    {
        /// <summary>
        /// Has no initializer, so unlike the other SMS switches it starts as false.
        /// </summary>
        public bool SmsSurveyEnabled { get; set; }

        // تنظیمات کلینیک
        public string ClinicName { get; set; } = "کلینیک روانشناسی";

        /// <summary>
        /// The contact fields start as empty strings rather than null.
        /// </summary>
        public string ClinicAddress { get; set; } = string.Empty;
        public string ClinicPhone { get; set; } = string.Empty;
        public string ClinicEmail { get; set; } = string.Empty;

        // پوسته و ظاهر
        public string SelectedTheme { get; set; } = "light";
        public string SelectedFontSize { get; set; } = "medium";

        // پشتیبان‌گیری
        public bool AutoBackupEnabled { get; set; } = true;

        public string BackupPath { get; set; } = string.Empty;
        /// <summary>
        /// Frequency is a plain string rather than an enum, so any value can be stored; retention
        /// is counted in days.
        /// </summary>
        public string BackupFrequency { get; set; } = "daily";
        public int BackupRetentionDays { get; set; } = 30;

        //اعلان
        public bool NotificationsEnabled { get; set; } = true;

        public bool SoundEnabled { get; set; } = true;
        public bool DesktopNotifications { get; set; } = true;
        public int ReminderMinutes { get; set; } = 30; // یادآوری 30 دقیقه قبل

        //پیامک
        public bool SmsEnabled { get; set; } = true;

        public bool SmsReminderEnabled { get; set; } = true;  // یادآوری نوبت
        public bool SmsConfirmEnabled { get; set; } = true;   // تأیید نوبت جدید

        // تنظیمات پوز
        // «None» = دستگاه تنظیم نشده
        public string PosKind { get; set; } = "None";
        /// <summary>
        /// Serial fields (port, baud rate) and TCP fields (host, port) are kept side by side, and
        /// nothing in this class chooses between them.
        /// </summary>
        public string PosPort { get; set; } = "COM1";
        public int PosBaudRate { get; set; } = 19200;
        public bool PosAutoConnect { get; set; } = true;
        public string PosTcpHost { get; set; } = string.Empty;
        public int PosTcpPort { get; set; } = 1024;
    }
}
