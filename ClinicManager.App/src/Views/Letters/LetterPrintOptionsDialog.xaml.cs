/*
 * Shows a modal dialog that asks how a letter should be printed and returns the choice as a
 * LetterPrintOptions record, or null when the user backs out. The static Show method is the only
 * way to open it. The Print handler fills both properties and sets the confirmation flag before
 * closing, and Show reads them only after ShowDialog returns.
 */
using System.Windows;
using HandyControl.Controls;

namespace ClinicManager.App.Views.Letters
{
    public partial class LetterPrintOptionsDialog : HandyControl.Controls.Window
    {
        private bool _confirmed;

        public bool IncludeLetterhead { get; private set; } = true;

        public System.Printing.PageMediaSizeName PaperSize { get; private set; } =
            System.Printing.PageMediaSizeName.ISOA4;

        private LetterPrintOptionsDialog()
        {
            InitializeComponent();
        }

        public static LetterPrintOptions Show(System.Windows.Window owner)
        {
            var dialog = new LetterPrintOptionsDialog { Owner = owner };
            dialog.ShowDialog();

            // Closing with the title bar runs neither handler, so the flag stays false and the
            // caller also gets null.
            if (!dialog._confirmed) return null;

            return new LetterPrintOptions(dialog.IncludeLetterhead, dialog.PaperSize);
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            IncludeLetterhead = RbWithoutLetterhead.IsChecked == true;
            PaperSize = RbA5.IsChecked == true
                ? System.Printing.PageMediaSizeName.ISOA5
                : System.Printing.PageMediaSizeName.ISOA4;
            _confirmed = true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _confirmed = false;
            DialogResult = false;
            Close();
        }
    }

    public sealed record LetterPrintOptions(bool IncludeLetterhead, System.Printing.PageMediaSizeName PaperSize);
}
