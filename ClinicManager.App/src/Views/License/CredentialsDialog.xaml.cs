/*
 * Displays a username and password, lets each be copied to the clipboard, and returns DialogResult
 * true when the user chooses to continue. Only the two-argument constructor writes values into the
 * text blocks. The parameterless one leaves the properties at their initial values and the text
 * blocks as the markup defines them.
 */
using System.Windows;
using System.Windows.Threading;

namespace ClinicManager.App.Views.License
{
    public partial class CredentialsDialog : Window
    {
        public string Username { get; set; } = "admin";
        public string Password { get; set; } = "1111";

        public CredentialsDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to this() runs InitializeComponent first. UsernameText and PasswordText are
        /// null until it runs.
        /// </summary>
        public CredentialsDialog(string username, string password) : this()
        {
            Username = username;
            Password = password;
            UsernameText.Text = username;
            PasswordText.Text = password;
        }

        private void CopyUsername_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(Username);
                ShowCopyFeedback("نام کاربری کپی شد!");
            }
            catch { }
        }

        private void CopyPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(Password);
                ShowCopyFeedback("رمز عبور کپی شد!");
            }
            catch { }
        }

        /// <summary>
        /// Temporarily uses ContinueButton's caption as copy feedback. A one-shot timer puts back a
        /// fixed caption after 1.5 seconds and then stops itself. Each click starts its own timer,
        /// so rapid clicks restore the caption once per click. The caption written back is the
        /// literal below, not whatever the button showed before.
        /// </summary>
        private void ShowCopyFeedback(string message)
        {
            ContinueButton.Content = message;

            var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1.5) };
            timer.Tick += (s, e) =>
            {
                ContinueButton.Content = "ادامه - تنظیمات کلینیک";
                timer.Stop();
            };
            timer.Start();
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            // True tells the caller of ShowDialog that the user went on rather than dismissing the
            // window.
            DialogResult = true;
            Close();
        }
    }
}
