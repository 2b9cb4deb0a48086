/*
 * Collects a six-digit one-time code typed across six text boxes, moving focus forward as each box
 * receives a character, while a two-minute countdown keeps the resend action disabled. The state
 * lives in bindable properties on the window itself, and OtpCode holds a value only while all six
 * boxes together contain six characters. Callers subscribe to OnResendRequested, can call
 * ShowError and SetLoading while the dialog is open, and read OtpCode and IsConfirmed after it
 * closes. The cancel and confirm handlers each stop the timer before closing.
 */
using System.Windows;
using System.Windows.Input;
using System.Linq;

namespace ClinicManager.App.Views.Shared
{
    public partial class OtpDialog : System.ComponentModel.INotifyPropertyChanged
    {
        private string _message = "کد ۶ رقمی ارسال شده را وارد کنید";
        private string _remainingTime = "02:00";
        private bool _canResend;
        private string _errorMessage = string.Empty;
        private bool _hasError;
        private bool _isLoading;
        /// <summary>
        /// Counts down from 120 every time StartTimer runs; RemainingTime holds the same value
        /// formatted as mm:ss.
        /// </summary>
        private int _remainingSeconds = 120;
        private readonly System.Windows.Threading.DispatcherTimer _timer;

        /// <summary>
        /// The order Digit1 to Digit6 decides both where focus moves next and the order in which
        /// the digits are joined into OtpCode.
        /// </summary>
        private readonly System.Windows.Controls.TextBox[] _digitBoxes;
        private bool _isCodeComplete;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised with an empty string as its argument, before the boxes are cleared and the
        /// countdown restarts.
        /// </summary>
        public event EventHandler<string>? OnResendRequested;

        public string? OtpCode { get; private set; }
        public bool IsConfirmed { get; private set; }
        public string Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged(); }
        }
        public string RemainingTime
        {
            get => _remainingTime;
            set { _remainingTime = value; OnPropertyChanged(); }
        }
        public string ErrorMessage
        {
            get => _errorMessage;
            // Assigning ErrorMessage also sets HasError, so an empty string hides the error and
            // any text shows it.
            set { _errorMessage = value; HasError = !string.IsNullOrEmpty(value); OnPropertyChanged(); }
        }
        public bool CanResend
        {
            get => _canResend;
            set { _canResend = value; OnPropertyChanged(); }
        }
        public bool HasError
        {
            get => _hasError;
            set { _hasError = value; OnPropertyChanged(); }
        }
        public bool IsLoading
        {
            get => _isLoading;
            set { _isLoading = value; OnPropertyChanged(); }
        }
        public bool IsCodeComplete
        {
            get => _isCodeComplete;
            set { _isCodeComplete = value; OnPropertyChanged(); }
        }

        public OtpDialog(string? phoneNumber = null)
        {
            InitializeComponent();
            DataContext = this;

            // The array must exist before anything can raise TextChanged, because that handler
            // looks boxes up in it.
            _digitBoxes = new[] { Digit1, Digit2, Digit3, Digit4, Digit5, Digit6 };

            if (!string.IsNullOrEmpty(phoneNumber))
            {
                Message = $"کد ۶ رقمی ارسال شده به {phoneNumber} را وارد کنید";
            }

            _timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            StartTimer();

            // Focus is requested once the window has loaded rather than inside the constructor.
            Loaded += (s, e) => Digit1.Focus();
        }

        private void StartTimer()
        {
            // Resets to the full two minutes and disables resend whether the countdown had
            // finished or was still running.
            _remainingSeconds = 120;
            CanResend = false;
            UpdateRemainingTime();
            _timer.Start();
        }

        private void Timer_Tick(object? sender, System.EventArgs e)
        {
            // With one tick per second, starting from 120 the count reaches 0 on the 120th tick,
            // which shows 00:00, stops the timer and enables resend.
            _remainingSeconds--;
            UpdateRemainingTime();

            if (_remainingSeconds <= 0)
            {
                _timer.Stop();
                CanResend = true;
            }
        }

        private void UpdateRemainingTime()
        {
            // Example: 75 seconds gives 75 / 60 = 1 and 75 % 60 = 15, shown as "01:15".
            var minutes = _remainingSeconds / 60;
            var seconds = _remainingSeconds % 60;
            RemainingTime = $"{minutes:D2}:{seconds:D2}";
        }

        private void OtpDigit_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the first character of the incoming text is checked; char.IsDigit accepts any
            // Unicode decimal digit, so Persian digits pass as well as ASCII ones.
            e.Handled = !char.IsDigit(e.Text[0]);
        }

        private void OtpDigit_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var textBox = (System.Windows.Controls.TextBox)sender;
            var index = System.Array.IndexOf(_digitBoxes, textBox);

            // Focus advances only when a box holds exactly one character and is not the sixth
            // (index 5); emptying a box leaves focus where it is.
            if (textBox.Text.Length == 1 && index < 5)
            {
                _digitBoxes[index + 1].Focus();
            }

            CheckCodeComplete();
        }

        private void CheckCodeComplete()
        {
            // Completeness depends only on total length: boxes holding 1 through 6 give "123456"
            // and set OtpCode, while any empty box leaves fewer than six characters and OtpCode
            // becomes null.
            var code = string.Concat(_digitBoxes.Select(tb => tb.Text));
            IsCodeComplete = code.Length == 6;
            OtpCode = IsCodeComplete ? code : null;
        }

        private void ResendCode_Click(object sender, RoutedEventArgs e)
        {
            // The event fires before the boxes are cleared, so a handler still sees the old
            // OtpCode.
            OnResendRequested?.Invoke(this, string.Empty);
            ClearCode();
            StartTimer();
        }

        private void ClearCode()
        {
            foreach (var tb in _digitBoxes)
            {
                // Each box that held text raises TextChanged when cleared, which re-runs
                // CheckCodeComplete and resets IsCodeComplete and OtpCode.
                tb.Text = string.Empty;
            }
            Digit1.Focus();
            ErrorMessage = string.Empty;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            _timer.Stop();
            DialogResult = false;
            Close();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is refused while the code is incomplete; the dialog stays open and
            // shows the error.
            if (!IsCodeComplete)
            {
                ErrorMessage = "لطفاً کد ۶ رقمی را کامل وارد کنید";
                return;
            }

            IsConfirmed = true;
            _timer.Stop();
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Clears all digits and then shows the error. ClearCode also sets ErrorMessage to empty,
        /// so the message is set after it.
        /// </summary>
        public void ShowError(string message)
        {
            ClearCode();
            ErrorMessage = message;
        }

        /// <summary>
        /// Only toggles the bindable IsLoading flag; the dialog's layout decides what that flag
        /// affects.
        /// </summary>
        public void SetLoading(bool loading)
        {
            IsLoading = loading;
        }

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
