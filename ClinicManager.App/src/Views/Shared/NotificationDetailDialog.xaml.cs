/*
 * Displays one notification in a window, filling in fallback text for a blank title or message,
 * trimming both, and colouring the header and icon according to the notification type.
 */
using System.Windows;
using System.Windows.Media;

namespace ClinicManager.App.Views.Shared
{
    public partial class NotificationDetailDialog : Window
    {
        public NotificationDetailDialog(string title, string message, string time, string type, bool isImportant)
        {
            InitializeComponent();
            TitleText.Text = string.IsNullOrWhiteSpace(title) ? "اعلان" : title.Trim();
            MessageText.Text = string.IsNullOrWhiteSpace(message) ? "این اعلان متن تکمیلی ندارد." : message.Trim();
            TimeText.Text = time ?? string.Empty;
            ImportanceBadge.Visibility = isImportant ? Visibility.Visible : Visibility.Collapsed;

            // The type is trimmed and lowercased first, so "Error " matches "error"; null or any
            // unrecognised value such as "info" takes the default colour and glyph.
            var (color, icon) = (type ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "warning" => ("#B45309", "\uE7BA"),
                "error" => ("#C62828", "\uEA39"),
                "success" => ("#2E7D32", "\uE73E"),
                _ => ("#0F766E", "\uE7E7"),
            };
            // ColorConverter parses the hex string into a Color, which is then wrapped in a new
            // SolidColorBrush.
            HeaderBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            TypeIcon.Text = icon;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
