using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClinicManager.App.Views.Shared;

/// <summary>
/// Custom single-field input dialog. Drag-only via header, modal.
/// Use the static <see cref="Show"/> rather than instantiating directly.
/// </summary>
public partial class TextInputDialog : Window
{
    public string InputText { get; private set; } = string.Empty;

    private TextInputDialog() => InitializeComponent();

    /// <summary>
    /// Shows the dialog and returns (confirmed, textEntered). confirmed is false if the
    /// user cancelled or closed without confirming.
    /// </summary>
    public static (bool Confirmed, string Text) Show(
        string prompt,
        string title = "ورود اطلاعات",
        string confirmText = "تأیید",
        string defaultValue = "",
        Window? owner = null)
    {
        // Application.Current is dereferenced here, so this needs a running WPF application.
        var dialog = new TextInputDialog
        {
            Owner = owner ?? Application.Current.MainWindow
        };

        dialog.TxtDialogTitle.Text = title;
        dialog.TxtPrompt.Text = prompt;
        dialog.BtnConfirm.Content = confirmText;
        // Setting the default text runs TextChanged, so a non-blank default enables confirm at
        // once.
        dialog.TxtInput.Text = defaultValue;

        // Closing by the header or Alt+F4 leaves DialogResult not true, so confirmed is false.
        var confirmed = dialog.ShowDialog() == true;
        // Text is the trimmed entry only after confirm; otherwise it stays empty.
        return (confirmed, dialog.InputText);
    }

    private void TxtInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Whitespace-only input keeps confirm disabled, so a confirmed result never has blank
        // text.
        BtnConfirm.IsEnabled = !string.IsNullOrWhiteSpace(TxtInput.Text);
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed before returning, e.g. "  abc " comes back as "abc".
        InputText = TxtInput.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }
}
