/*
 * Collects one clinic expense in a modal window, either editing a passed-in expense in place or
 * building a new one. The constructor fills the controls from the existing expense, or sets the
 * date to the clinic's today for a new one. Save checks the category and amount, copies every
 * control onto the same object (or a fresh one), exposes it through Result and closes with a true
 * dialog result. Cancel closes with false and leaves Result null, so callers should read Result
 * only after a true result.
 */
using ClinicManager.Core.Enums;
using ClinicManager.Core.Models;
using ClinicManager.Core.Money;
using ClinicManager.Core.Time;
using System.Windows;

namespace ClinicManager.App.Views.Financial;

public partial class ExpenseFormDialog : Window
{
    /// <summary>
    /// When set, Save writes the form values onto this same instance instead of creating a new
    /// expense.
    /// </summary>
    private readonly ClinicExpense? _existing;
    public ClinicExpense? Result { get; private set; }

    public ExpenseFormDialog(ClinicExpense? existing = null)
    {
        InitializeComponent();
        _existing = existing;

        CategoryCombo.ItemsSource = ClinicOptions.ExpenseCategories;
        // A new expense, or one whose Category is null, starts on the "misc" category key.
        CategoryCombo.SelectedValue = existing?.Category ?? "misc";

        if (existing is not null)
        {
            HeaderText.Text = "ویرایش هزینه";
            // The "0" format shows a whole number with no grouping, so a fractional amount appears
            // rounded.
            AmountBox.Text = existing.Amount.ToString("0");
            ExpenseDatePicker.SelectedDate = existing.ExpenseDate;
            VendorBox.Text = existing.Vendor;
            NoteBox.Text = existing.Note;
            RecurringCheck.IsChecked = existing.IsRecurring;
            // The stored payment method is matched against each item's Tag; if none matches, the
            // combo keeps its default selection.
            foreach (System.Windows.Controls.ComboBoxItem item in MethodCombo.Items)
            {
                if (item.Tag?.ToString() == existing.PaymentMethod)
                { MethodCombo.SelectedItem = item; break; }
            }
        }
        else
        {
            ExpenseDatePicker.SelectedDate = ClinicClock.Today;
        }
    }

    /// <summary>
    /// True only when TomanText.TryParseEntry accepts the text and the amount is strictly positive;
    /// zero, negative and unparsable input all fail.
    /// </summary>
    public static bool TryParseAmount(string? text, out decimal amount)
        => TomanText.TryParseEntry(text, out amount, out _) && amount > 0;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (CategoryCombo.SelectedValue is not string category || string.IsNullOrWhiteSpace(category))
        { ShowError("دسته‌بندی را انتخاب کنید."); return; }

        if (!TryParseAmount(AmountBox.Text, out var amount))
        { ShowError("مبلغ معتبر (بزرگ‌تر از صفر) وارد کنید."); return; }

        // An empty picker falls back to today; the .Date below drops any time part.
        var date = ExpenseDatePicker.SelectedDate ?? ClinicClock.Today;
        // No selection, or an item without a Tag, stores the method as "cash".
        var method = (MethodCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()
                     ?? "cash";

        var expense = _existing ?? new ClinicExpense();
        expense.Category = category;
        expense.Amount = amount;
        expense.ExpenseDate = date.Date;
        // Blank vendor and note text are stored as null, and any other text is trimmed.
        expense.Vendor = string.IsNullOrWhiteSpace(VendorBox.Text) ? null : VendorBox.Text.Trim();
        expense.PaymentMethod = method;
        expense.IsRecurring = RecurringCheck.IsChecked == true;
        expense.Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();

        Result = expense;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
