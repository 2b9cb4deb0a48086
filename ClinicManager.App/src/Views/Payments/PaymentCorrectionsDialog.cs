/*
 * Shows recorded payments fifty per page, letting the user edit or delete each one and reloading
 * the list after a change succeeds. The constructor checks the role, builds the layout and wires
 * the paging buttons. LoadAsync fetches one page and rebuilds every row, attaching edit and delete
 * handlers that capture that row's payment. One shared _busy flag makes page loads, edits and
 * deletes run one at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Helpers;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Payments;

public sealed class PaymentCorrectionsDialog : Window
{
    private readonly IPaymentService _payments;
    private readonly StackPanel _rows = new();
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 8)
    };

    private readonly Button _previous = new()
    {
        Content = "صفحه قبل",
        Margin = new Thickness(4)
    };

    private readonly Button _next = new()
    {
        Content = "صفحه بعد",
        Margin = new Thickness(4)
    };

    /// <summary>
    /// Zero-based page index; LoadAsync turns it into an offset of _page * 50.
    /// </summary>
    private int _page;
    /// <summary>
    /// Set while any load, edit or delete is running; each handler returns early when it is true.
    /// </summary>
    private bool _busy;

    public PaymentCorrectionsDialog(IPaymentService payments, string role)
    {
        // The check runs before any field or control is set up, so a refused role gets an
        // exception and no window.
        if (!RoleAccess.CanCorrectBookingMoney(role))
            throw new UnauthorizedAccessException("دسترسی اصلاح دریافت ندارید.");

        _payments = payments;
        Title = "دریافت‌های ثبت‌شده";
        Width = 760;
        Height = 620;
        MinWidth = 480;
        MinHeight = 420;
        FlowDirection = FlowDirection.RightToLeft;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        SetResourceReference(FontFamilyProperty, "PrimaryFont");

        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 22,
            FontWeight = FontWeights.Bold
        });
        header.Children.Add(new TextBlock
        {
            Text = "برای اصلاح ثبت اشتباه، دریافت را ویرایش یا حذف کنید. حذف دریافت، عودت‌های وابسته را نیز از حساب خارج می‌کند.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        header.Children.Add(_status);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var navigation = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        navigation.Children.Add(_previous);
        navigation.Children.Add(_next);
        DockPanel.SetDock(navigation, Dock.Bottom);
        root.Children.Add(navigation);
        root.Children.Add(new ScrollViewer
        {
            Content = _rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = root;

        _previous.Click += async (_, _) =>
        {
            // Page 0 is the first page, so Previous does nothing there.
            if (_busy || _page == 0) return;
            _page--;
            await LoadAsync();
        };
        _next.Click += async (_, _) =>
        {
            // No upper bound is checked here; LoadAsync disables this button when the last fetch
            // returned 50 rows or fewer.
            if (_busy) return;
            _page++;
            await LoadAsync();
        };
        // The first load, of page 0, waits until the window is shown.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_busy) return;
        _busy = true;
        _previous.IsEnabled = false;
        _next.IsEnabled = false;
        try
        {
            // Asks for 51 rows to see whether another page exists while showing only 50. On page
            // 2, for example, it skips 100 rows; if 51 come back, Next is enabled and the 51st row
            // is not shown.
            var payments = await _payments.GetAllAsync(_page * 50, 51);
            _rows.Children.Clear();
            foreach (var payment in payments.Take(50))
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
                var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var edit = new Button { Content = "اصلاح", Margin = new Thickness(4) };
                var delete = new Button { Content = "حذف", Margin = new Thickness(4) };

                edit.Click += async (_, _) =>
                {
                    if (_busy) return;
                    _busy = true;
                    bool refresh = false;
                    try
                    {
                        // The payment is fetched again so the dialog edits current data rather
                        // than the row's copy. A null result means it no longer exists, so the
                        // list is reloaded without opening the dialog.
                        var currentPayment = await _payments.GetByIdAsync(payment.Id);
                        refresh = currentPayment == null
                            || new EditPaymentDialog(_payments, currentPayment) { Owner = this }.ShowDialog() == true;
                    }
                    catch (Exception exception)
                    {
                        _status.Text = exception.Message;
                    }
                    finally
                    {
                        // _busy must be cleared before the reload below, because LoadAsync returns
                        // at once while it is set.
                        _busy = false;
                    }
                    if (refresh) await LoadAsync();
                };
                delete.Click += async (_, _) =>
                {
                    // The busy check comes first, so no confirmation is shown while another
                    // operation is running.
                    if (_busy || MessageDialog.ShowConfirmResult(
                        "این دریافت و عودت‌های وابسته از حساب حذف می‌شوند. این کار پرداخت بانکی انجام نمی‌دهد. ادامه می‌دهید؟",
                        "اصلاح دریافت") != MessageBoxResult.Yes) return;
                    _busy = true;
                    delete.IsEnabled = false;
                    edit.IsEnabled = false;
                    bool refresh = false;
                    // The list reloads only when DeleteAsync returns true; on an exception the
                    // message goes to the status line and the rows stay as they are.
                    try { refresh = await _payments.DeleteAsync(payment.Id); }
                    catch (Exception exception) { _status.Text = exception.Message; }
                    finally
                    {
                        _busy = false;
                        delete.IsEnabled = true;
                        edit.IsEnabled = true;
                    }
                    if (refresh) await LoadAsync();
                };

                actions.Children.Add(edit);
                actions.Children.Add(delete);
                DockPanel.SetDock(actions, Dock.Left);
                row.Children.Add(actions);
                row.Children.Add(new TextBlock
                {
                    Text = $"{payment.Client?.FullName ?? $"مراجع شماره {payment.ClientId}"} · {PersianCalendarHelper.FormatShortDate(payment.PaymentDate)}\n" +
                           $"{payment.FinalAmount:N0} تومان · {payment.PaymentMethodDisplay} · تخفیف {payment.DiscountAmount ?? 0:N0} از سهم {payment.DiscountBearerDisplay}",
                    TextWrapping = TextWrapping.Wrap
                });
                _rows.Children.Add(row);
            }

            // An empty result, such as a page past the end, still clears the rows and shows a
            // message.
            _status.Text = payments.Count == 0 ? "دریافتی در این صفحه نیست." : $"صفحه {_page + 1}";
            _previous.IsEnabled = _page > 0;
            // More than 50 rows can only come from the extra 51st row requested above, so Next is
            // enabled only when a later page exists.
            _next.IsEnabled = payments.Count > 50;
        }
        catch (Exception exception)
        {
            _status.Text = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
