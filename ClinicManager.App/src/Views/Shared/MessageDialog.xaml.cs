/*
 * Shows modal message and yes/no confirmation dialogs through static entry points that each build
 * a fresh MessageDialog, bind it to itself, and style the icon and OK button from themed resources
 * looked up by key. ShowSuccess, ShowError, ShowWarning and ShowInfo forward to Show, which picks
 * the glyph, icon background and button style from the message type. ShowConfirm and
 * ShowConfirmResult go through CreateConfirm, which also reveals the cancel button. Show and
 * ShowConfirm check TestInterceptor first, so when it is set no window is created at all. A
 * confirmation's answer is the DialogResult set by the Ok and Cancel click handlers before they
 * close the window.
 */
using System.Windows;
using System.Windows.Media;
using ClinicManager.App.Helpers;

namespace ClinicManager.App.Views.Shared
{
    public partial class MessageDialog : System.ComponentModel.INotifyPropertyChanged
    {
        // تست يكپارچه: با تنظيم اين، نمايش پنجره قفل واقعي برداشته مي شود و
        // متن هر پيام به اين تابع ارسال مي گردد (مقدار برگشتي فقط براي
        // تأييد است). فقط براي نمايشگر تست؛ مسير توليد هرگز تنظيمش نمي كند.
        internal static System.Func<string, bool>? TestInterceptor;

        /// <summary>
        /// Show assigns only title, message and glyph, so plain messages keep these button-text
        /// defaults; the glyph default is always replaced by Show or CreateConfirm.
        /// </summary>
        private string _title = "پیام";
        private string _message = string.Empty;
        private string _icon = "ℹ️";
        private string _buttonText = "تأیید";
        private string _cancelButtonText = "انصراف";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Each setter raises PropertyChanged under its own name through CallerMemberName, so
        /// bindings see values assigned both in the object initializers and afterwards.
        /// </summary>
        public string DialogTitle
        {
            get => _title;
            set { _title = value; OnPropertyChanged(); }
        }

        public string Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged(); }
        }

        public string IconGlyph
        {
            get => _icon;
            set { _icon = value; OnPropertyChanged(); }
        }

        public string ButtonText
        {
            get => _buttonText;
            set { _buttonText = value; OnPropertyChanged(); }
        }

        public string CancelButtonText
        {
            get => _cancelButtonText;
            set { _cancelButtonText = value; OnPropertyChanged(); }
        }

        private MessageDialog()
        {
            InitializeComponent();
            // DataContext is set to the window itself in the constructor, before any object
            // initializer runs, so the bindings are already live when the text properties are
            // assigned.
            DataContext = this;
        }

        public static void ShowSuccess(string message, string title = "موفقیت", Window? owner = null)
        {
            Show(message, title, MessageType.Success, owner);
        }

        public static void ShowError(string message, string title = "خطا", Window? owner = null)
        {
            Show(message, title, MessageType.Error, owner);
        }

        public static void ShowWarning(string message, string title = "هشدار", Window? owner = null)
        {
            Show(message, title, MessageType.Warning, owner);
        }

        public static void ShowInfo(string message, string title = "اطلاعات", Window? owner = null)
        {
            Show(message, title, MessageType.Info, owner);
        }

        public static void Show(string message, string title, MessageType type, Window? owner = null)
        {
            // تست يكپارچه: نمايش پنجره قفل ندارد
            if (TestInterceptor != null)
            {
                // Only the message text reaches the interceptor; title and type are dropped, and
                // its return value is ignored for plain messages.
                TestInterceptor(message);
                return;
            }
            var dialog = new MessageDialog
            {
                DialogTitle = title,
                Message = message,
            };

            // رنگ هاي پر/متن هر نوع، بر اساس تم تعيين مي شوند
            Brush Themed(string key) => (Brush)dialog.FindResource(key);

            // The owner is resolved by DialogOwner.For from both the new dialog and the optional
            // caller window, and is set before ShowDialog.
            dialog.Owner = Helpers.DialogOwner.For(dialog, owner);
            // Any type other than Success, Error or Warning takes the default arm, e.g.
            // MessageType.Info yields glyph "i", PrimaryBrush and ButtonInfo.
            var (icon, iconBackKey, buttonStyleKey) = type switch
            {
                MessageType.Success => ("✓", "SuccessBrush", "ButtonSuccess"),
                MessageType.Error => ("✕", "ErrorBrush", "ButtonDanger"),
                MessageType.Warning => ("!", "WarningBrush", "ButtonWarning"),
                _ => ("i", "PrimaryBrush", "ButtonInfo"),
            };

            dialog.IconGlyph = icon;
            dialog.IconBorder.Background = Themed(iconBackKey);
            // روي پيش زمينه هاي تيره (گرم و شب) متن سفيد؛ فقط روي پيش زمينه هشدارِ زرد،
            // متن تيره خوانا تر — همان متن سطح اول تم
            dialog.IconText.Foreground = type == MessageType.Warning
                ? Themed("TextPrimaryBrush")
                : Themed("TextOnPrimaryBrush");
            dialog.OkButton.Style = (Style)dialog.FindResource(buttonStyleKey);
            // Blocks until the window closes; the bool? result is discarded because a plain
            // message has no answer.
            dialog.ShowDialog();
        }

        public static bool ShowConfirm(
            string message,
            string title = "تایید",
            string confirmText = "بله",
            string cancelText = "خیر",
            Window? owner = null)
        {
            if (TestInterceptor != null)
            {
                // The interceptor's return value becomes the answer, so both yes and no can be
                // simulated without a window.
                return TestInterceptor(message);
            }
            var dialog = CreateConfirm(message, title, confirmText, cancelText);
            dialog.Owner = Helpers.DialogOwner.For(dialog, owner);
            // Anything other than true, including closing the window without pressing a button,
            // counts as declined.
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Builds and styles the confirmation window but neither assigns an owner nor shows it;
        /// ShowConfirm does both.
        /// </summary>
        internal static MessageDialog CreateConfirm(
            string message, string title, string confirmText, string cancelText)
        {
            var dialog = new MessageDialog
            {
                DialogTitle = title,
                Message = message,
                ButtonText = confirmText,
                CancelButtonText = cancelText
            };

            Brush Themed(string key) => (Brush)dialog.FindResource(key);

            // نشان تأييد، خنثي (نه هشدارِ قرمز): اين پنجره همچنين براي تأييدهاي غيرمخرب
            // مانند پرداخت و چاپ استفاده مي شود؛ عملِ مخرب به نشان خودش مجهز است.
            dialog.IconGlyph = "?";
            dialog.IconBorder.Background = Themed("WarningBrush");
            dialog.IconText.Foreground = Themed("TextPrimaryBrush");
            dialog.OkButton.Style = (Style)dialog.FindResource("ButtonPrimary");
            // Only the confirmation path makes the cancel button visible.
            dialog.CancelButton.Visibility = Visibility.Visible;
            return dialog;
        }

        /// <summary>
        /// Fixes the captions to yes/no and maps the bool onto Yes or No; None and Cancel are never
        /// returned.
        /// </summary>
        public static MessageBoxResult ShowConfirmResult(string message, string title = "تایید", Window? owner = null)
        {
            var confirmed = ShowConfirm(message, title, "بله", "خیر", owner);
            return confirmed ? MessageBoxResult.Yes : MessageBoxResult.No;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog gives ShowDialog its return
            // value; false here makes ShowConfirm return false.
            DialogResult = false;
            Close();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
