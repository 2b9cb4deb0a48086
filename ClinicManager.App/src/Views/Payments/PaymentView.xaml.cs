/*
 * Shows every client who owes money, as expandable cards, and lets staff record payments, record
 * receipts for unpaid instant tests, and write off single session debts. The constructor resolves
 * the payment, client, session and auth services. Every load (on Loaded, on refresh and after a
 * successful payment or write-off) goes through LoadDebtorsAsync. LoadDebtorsAsync fetches one
 * aggregated debtor report, caches it in _allDebtors and rebuilds the card list and the totals.
 * Searching filters that cache locally without another server call. Which action buttons appear is
 * decided per role by RoleAccess each time the cards are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ClinicManager.App.Infrastructure;
using ClinicManager.App.Views.Payments;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Payments;

/// <summary>
/// نمای ثبت پرداخت و بدهی مراجعین
/// </summary>
public partial class PaymentView : UserControl, IRefreshableView
{
    public async System.Threading.Tasks.Task RefreshAsync()
    {
        // Any exception from the reload is discarded, so an external refresh never surfaces an
        // error. LoadDebtorsAsync already reports its own failures through the error banner.
        try { await LoadDebtorsAsync(); } catch { }
    }
    /// <summary>
    /// The four services are nullable because they are resolved only when the running application
    /// exposes a service provider. Each handler that needs one returns early when it is null.
    /// </summary>
    private readonly IPaymentService? _paymentService;
    private readonly IClientService? _clientService;
    private readonly ISessionService? _sessionService;
    private readonly IAuthService? _authService;

    /// <summary>
    /// Holds the full, unfiltered result of the last load. Searching always filters from this list,
    /// so clearing the search can redraw it without another server call.
    /// </summary>
    private List<DebtorViewModel> _allDebtors = new();
    /// <summary>
    /// Holds the trimmed search text. An empty string means no filter is applied.
    /// </summary>
    private string _searchText = "";

    public PaymentView()
    {
        InitializeComponent();

        var app = Application.Current as App;
        // If the current application is not App or has no provider, all four services stay null.
        // The view still opens, but loading and the action buttons do nothing.
        if (app?.Services != null)
        {
            _paymentService = app.Services.GetService<IPaymentService>();
            _clientService = app.Services.GetService<IClientService>();
            _sessionService = app.Services.GetService<ISessionService>();
            _authService = app.Services.GetService<IAuthService>();
        }

        // Loading waits for the Loaded event rather than running in the constructor. WPF can raise
        // Loaded again when the control re-enters the visual tree, and each time the list is
        // reloaded and the receipts button visibility is reevaluated.
        this.Loaded += PaymentView_Loaded;
    }

    #region Event Handlers

    /// <summary>
    /// With no signed-in user the role is an empty string, which is passed to RoleAccess to decide
    /// whether the receipts button is shown.
    /// </summary>
    private async void PaymentView_Loaded(object sender, RoutedEventArgs e)
    {
        // Receipts contains corrections; include it only for roles with financial rights.
        ReceiptsButton.Visibility = RoleAccess.CanCorrectBookingMoney(_authService?.GetCurrentUser()?.Role ?? string.Empty)
            ? Visibility.Visible
            : Visibility.Collapsed;
        await LoadDebtorsAsync();
    }

    private async void Receipts_Click(object sender, RoutedEventArgs e)
    {
        var role = _authService?.GetCurrentUser()?.Role ?? string.Empty;
        // The role is checked again here, not just through the button's visibility, so the
        // corrections dialog opens only for roles RoleAccess allows.
        if (_paymentService is null || !RoleAccess.CanCorrectBookingMoney(role)) return;
        new PaymentCorrectionsDialog(_paymentService, role) { Owner = Window.GetWindow(this) }.ShowDialog();
        // Reloads after the modal dialog closes, whatever its result, so the list reflects
        // anything the dialog saved.
        await LoadDebtorsAsync();
    }

    #endregion

    #region Data Loading

    /// <summary>
    /// Fetches the aggregated debtor report, maps it into view models and redraws the cards and the
    /// summary. A failure shows the banner, and the finally block always hides the loading overlay,
    /// including on the early return when no payment service is available.
    /// </summary>
    private async System.Threading.Tasks.Task LoadDebtorsAsync()
    {
        // Hides the banner before trying again, so an error from an earlier attempt does not stay
        // on screen after a successful reload.
        LoadErrorBanner.Visibility = Visibility.Collapsed;
        try
        {
            ShowLoading(true);

            if (_paymentService == null) return;

            // [PERF-FIX] بجای واکشی N+1 (برای هر مراجع GetUnpaidSessionsAsync یک کوئری جدا)، یک
            // گزارش تجمیعی از سرور می‌گیریم. بدهی دقیقاً: سند تعرفهٔ واقعی منهای نقداً پرداخت‌شدهٔ
            // مؤثر؛ شامل لیست جلسات پرداخت‌نشده با جزئیات درمانگر.
            var summaries = await _paymentService.GetAllDebtorsAsync();
            // The mapping copies Fee, AmountPaid and Remaining as the server computed them;
            // nothing is recalculated here. The session date is formatted once at load time, not
            // on each render.
            _allDebtors = summaries.Select(d => new DebtorViewModel
            {
                ClientId = d.ClientId,
                ClientName = d.ClientName,
                Mobile = d.Mobile,
                TotalDebt = d.TotalDebt,
                UnpaidTests = d.UnpaidTests,
                UnpaidSessions = d.UnpaidSessions.Select(s => new DebtSessionDetail
                {
                    SessionId = s.SessionId,
                    SessionDate = s.SessionDate,
                    SessionDateDisplay = FormatPersianDate(s.SessionDate),
                    SessionNumber = s.SessionNumber,
                    Fee = s.Fee,
                    AmountPaid = s.AmountPaid,
                    Remaining = s.Remaining,
                    TherapistName = s.TherapistName
                }).ToList()
            }).ToList();

            // Renders the whole list, even if the search box still holds text. A reload caused by
            // a payment therefore shows every debtor until the search text changes again.
            RenderDebtors(_allDebtors);
            UpdateSummary(_allDebtors);
        }
        catch (Exception ex)
        {
            // The banner text comes from UserFacingError.Safe, given the exception and a fallback
            // message saying the debtors could not be loaded.
            LoadErrorText.Text = Infrastructure.UserFacingError.Safe(
                ex,
                "بارگذاری بدهکاران انجام نشد. لطفاً برنامه را دوباره باز کنید؛ در صورت تکرار با پشتیبانی تماس بگیرید.");
            LoadErrorBanner.Visibility = Visibility.Visible;
        }
        finally
        {
            ShowLoading(false);
        }
    }

    /// <summary>
    /// Rebuilds the list from scratch on every call; old cards and their handlers are dropped with
    /// Children.Clear. An empty list shows only the empty-state element.
    /// </summary>
    private void RenderDebtors(List<DebtorViewModel> debtors)
    {
        DebtorsList.Children.Clear();

        if (debtors.Count == 0)
        {
            DebtorsEmptyState.Visibility = Visibility.Visible;
            return;
        }

        DebtorsEmptyState.Visibility = Visibility.Collapsed;

        foreach (var debtor in debtors)
        {
            var card = CreateDebtorCard(debtor);
            DebtorsList.Children.Add(card);
        }
    }

    /// <summary>
    /// Builds one card with two parts. The top is a four-column grid: name and details, amount
    /// owed, pay button, expand toggle. Below it is a collapsed details panel listing the client's
    /// unpaid tests, then the unpaid sessions. Buttons carry what their handlers need in Tag.
    /// </summary>
    private Border CreateDebtorCard(DebtorViewModel debtor)
    {
        var card = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("CardBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 0, 12)
        };

        var mainStack = new StackPanel();
        
        // Column 0 is star-sized and takes whatever width is left. The amount, pay and expand
        // columns size to their content.
        var contentGrid = new Grid { Margin = new Thickness(20, 16, 20, 16) };
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameStack = new StackPanel();
        nameStack.Children.Add(new TextBlock
        {
            Text = debtor.ClientName,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush")
        });

        var detailsStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };

        // The mobile number is added only when present, so a debtor without one shows just the
        // unpaid-count text.
        if (!string.IsNullOrEmpty(debtor.Mobile))
        {
            detailsStack.Children.Add(new TextBlock
            {
                Text = debtor.Mobile,
                FontSize = 12,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("NumbersFont"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 0, 16, 0)
            });
        }

        // For example, 2 unpaid sessions and 1 unpaid test read as "2 جلسه و 1 آزمون پرداخت نشده".
        detailsStack.Children.Add(new TextBlock
        {
            Text = $"{debtor.UnpaidSessions.Count} جلسه و {debtor.UnpaidTests.Count} آزمون پرداخت نشده",
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush")
        });

        nameStack.Children.Add(detailsStack);
        Grid.SetColumn(nameStack, 0);
        contentGrid.Children.Add(nameStack);

        var amountStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0) };
        amountStack.Children.Add(new TextBlock
        {
            Text = "مبلغ بدهی",
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush")
        });
        // N0 drops decimals and inserts the current culture's group separators. For example, a
        // TotalDebt of 1250000 renders as 1,250,000 before the currency word.
        amountStack.Children.Add(new TextBlock
        {
            Text = $"{debtor.TotalDebt:N0} تومان",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("NumbersFont"),
            Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush")
        });
        Grid.SetColumn(amountStack, 1);
        contentGrid.Children.Add(amountStack);

        // Tag holds the client id as a boxed int, which PayDebt_Click reads back through its int
        // pattern match.
        var payButton = new Button
        {
            Style = (Style)FindResource("ButtonSuccess"),
            Content = new TextBlock { Text = "ثبت پرداخت", FontSize = 13 },
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(0, 0, 8, 0),
            Tag = debtor.ClientId,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center
        };
        payButton.Click += PayDebt_Click;
        Grid.SetColumn(payButton, 2);
        contentGrid.Children.Add(payButton);

        var expandButton = new Button
        {
            Width = 36,
            Height = 36,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = "نمایش جزئیات جلسات",
            VerticalAlignment = VerticalAlignment.Center
        };
        // The glyph is swapped between two values by the toggle handler further down to show
        // whether the details are open.
        var expandIcon = new TextBlock
        {
            Text = "\uE70D",
            FontFamily = Helpers.AppIcons.Font,
            FontSize = 14,
            Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        expandButton.Content = expandIcon;
        Grid.SetColumn(expandButton, 3);
        contentGrid.Children.Add(expandButton);

        mainStack.Children.Add(contentGrid);

        // Collapsible Details Panel (includes both unpaid sessions and unpaid instant tests).
        var detailPanel = new Border
        {
            Visibility = Visibility.Collapsed,
            Background = (System.Windows.Media.Brush)FindResource("OverlayBrush"),
            CornerRadius = new CornerRadius(0, 0, 12, 12),
            Padding = new Thickness(20, 12, 20, 16)
        };

        var detailStack = new StackPanel();
        var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        // Columns now hold money amounts + an action, so widen them in lock-step with the session
        // rows ("هزینه جلسه" 110 / "پرداخت شده" 110 / "مانده" 110 / action) to keep headers + rows
        // aligned and give each number room to breathe.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

        // The seven labels map by index to the seven columns above. The last one heads the
        // write-off column, which stays empty for roles that cannot forgive debt.
        string[] headers = { "#", "تاریخ", "درمانگر", "هزینه جلسه", "پرداخت شده", "مانده", "عملیات" };
        for (int i = 0; i < headers.Length; i++)
        {
            var headerLabel = new TextBlock
            {
                Text = headers[i],
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(headerLabel, i);
            headerGrid.Children.Add(headerLabel);
        }
        detailStack.Children.Add(headerGrid);

        detailStack.Children.Add(new Border
        {
            Height = 1,
            Background = (System.Windows.Media.Brush)FindResource("BorderBrush"),
            Margin = new Thickness(0, 4, 0, 4)
        });

        // Unpaid instant tests owe money too, so they appear here with a one-click
        // "record receipt" that opens the test receipt dialog.
        foreach (var test in debtor.UnpaidTests)
        {
            // Test rows are plain stacked text plus an optional button, not the seven-column grid,
            // so they do not line up under the column headers.
            var testRow = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            testRow.Children.Add(new TextBlock
            {
                Text = $"{test.Title} · {test.TherapistName} · مانده {test.Remaining:N0} تومان",
                TextWrapping = TextWrapping.Wrap
            });
            // The role is read from the application's auth service on every test row, separately
            // from the role checks on the other buttons.
            if (RoleAccess.CanCorrectBookingMoney(App.Current.GetService<IAuthService>().GetCurrentUser()?.Role ?? string.Empty))
            {
                var collect = new Button
                {
                    Content = "ثبت دریافت آزمون",
                    MinHeight = 44
                };
                // foreach gives each iteration its own variable, so every button captures its own
                // test and debtor. The list is reloaded only when the receipt dialog returns true.
                collect.Click += async (_, _) =>
                {
                    // Due is set to the test's remaining amount, so the dialog starts from what is
                    // still owed rather than the full price.
                    var testDebtor = new ClinicManager.Api.RecentTestDto
                    {
                        InstanceId = test.InstanceId,
                        ClientId = debtor.ClientId,
                        ClientName = debtor.ClientName,
                        Title = test.Title,
                        Due = test.Remaining
                    };
                    var dialog = new PsychTests.TestReceiptDialog(App.Current.GetService<ClinicManager.Services.PsychTestBillingService>(), testDebtor) { Owner = Window.GetWindow(this) };
                    if (dialog.ShowDialog() == true) await LoadDebtorsAsync();
                };
                testRow.Children.Add(collect);
            }
            detailStack.Children.Add(testRow);
        }

        foreach (var session in debtor.UnpaidSessions)
        {
            var sessionGrid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            // These widths must stay equal to headerGrid's columns, or the session values drift
            // out from under their labels.
            sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            sessionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

            // Columns 0–4 share one text style through AddTextToGrid. Only the remaining amount
            // below is styled separately, in bold with the error colour.
            AddTextToGrid(sessionGrid, 0, $"{session.SessionNumber}", 12, "NumbersFont", "TextPrimaryBrush");
            AddTextToGrid(sessionGrid, 1, session.SessionDateDisplay, 12, "NumbersFont", "TextPrimaryBrush");
            AddTextToGrid(sessionGrid, 2, session.TherapistName, 12, "PrimaryFont", "TextPrimaryBrush");
            AddTextToGrid(sessionGrid, 3, $"{session.Fee:N0}", 12, "NumbersFont", "TextPrimaryBrush");
            AddTextToGrid(sessionGrid, 4, $"{session.AmountPaid:N0}", 12, "NumbersFont", "SuccessBrush");
            
            var remainingText = new TextBlock
            {
                Text = $"{session.Remaining:N0}",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("NumbersFont"),
                Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(remainingText, 5);
            sessionGrid.Children.Add(remainingText);

            // بخشودگی — فقط برای نقش‌های مجاز.
            if (RoleAccess.CanForgiveDebt(_authService?.GetCurrentUser()?.Role ?? string.Empty))
            {
                var writeOffButton = new Button
                {
                    Padding = new Thickness(8, 4, 8, 4),
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    ToolTip = "بخشودگی بدهی این جلسه",
                    Tag = new WriteOffTag { ClientId = debtor.ClientId, SessionId = session.SessionId, Amount = session.Remaining },
                    Content = new TextBlock
                    {
                        Text = "بخشودگی",
                        FontSize = 11,
                        Foreground = (System.Windows.Media.Brush)FindResource("InfoBrush")
                    }
                };
                writeOffButton.Click += WriteOffDebt_Click;
                Grid.SetColumn(writeOffButton, 6);
                sessionGrid.Children.Add(writeOffButton);
            }

            detailStack.Children.Add(sessionGrid);
        }

        detailPanel.Child = detailStack;
        mainStack.Children.Add(detailPanel);

        // Toggles only this card's details panel and swaps its icon. The open or closed state is
        // lost whenever the list is redrawn.
        expandButton.Click += (s, e) =>
        {
            if (detailPanel.Visibility == Visibility.Collapsed)
            {
                detailPanel.Visibility = Visibility.Visible;
                expandIcon.Text = "\uE70E";
            }
            else
            {
                detailPanel.Visibility = Visibility.Collapsed;
                expandIcon.Text = "\uE70D";
            }
        };

        card.Child = mainStack;
        return card;
    }

    /// <summary>
    /// FindResource throws if either key is missing from the reachable resources, so a misspelled
    /// key fails as soon as the row is built.
    /// </summary>
    private void AddTextToGrid(Grid grid, int column, string text, double fontSize, string fontResourceKey, string foregroundResourceKey)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontFamily = (System.Windows.Media.FontFamily)FindResource(fontResourceKey),
            Foreground = (System.Windows.Media.Brush)FindResource(foregroundResourceKey),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tb, column);
        grid.Children.Add(tb);
    }

    /// <summary>
    /// Sums only the list passed in, so while a search is active the total and the count describe
    /// just the matching debtors. For example, two debtors owing 300,000 and 450,000 show 750,000
    /// and a count of 2.
    /// </summary>
    private void UpdateSummary(List<DebtorViewModel> debtors)
    {
        var totalDebt = debtors.Sum(d => d.TotalDebt);
        TotalDebtText.Text = $"{totalDebt:N0} تومان";
        DebtorCountText.Text = $"{debtors.Count} مراجع بدهکار";
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Runs on every keystroke. Trimming means text made only of spaces counts as an empty
        // search and shows everyone.
        _searchText = SearchBox?.Text?.Trim() ?? "";
        FilterAndRender();
    }

    /// <summary>
    /// Filters the cached list in memory. The name match ignores case; the mobile match is an
    /// ordinal, case-sensitive substring, so typing part of a number such as "0912" matches any
    /// mobile containing it.
    /// </summary>
    private void FilterAndRender()
    {
        if (string.IsNullOrEmpty(_searchText))
        {
            RenderDebtors(_allDebtors);
            UpdateSummary(_allDebtors);
            return;
        }

        var filtered = _allDebtors.Where(d =>
            d.ClientName.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
            d.Mobile.Contains(_searchText)).ToList();

        RenderDebtors(filtered);
        UpdateSummary(filtered);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Setting the text raises TextChanged, which redraws the cached full list before the
        // reload below replaces it with fresh data.
        SearchBox.Text = "";
        _searchText = "";
        await LoadDebtorsAsync();
    }

    /// <summary>
    /// ثبت پرداخت جدید
    /// </summary>
    private async void NewPayment_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opened without a client, unlike PayDebt_Click, which passes the selected client into
            // the same dialog.
            var dialog = new AdvancedPaymentDialog
            {
                Owner = Window.GetWindow(this)
            };

            // A reload and a toast happen only when the dialog returns true and reports a created
            // payment. Cancelling changes nothing.
            if (dialog.ShowDialog() == true && dialog.CreatedPayment != null)
            {
                // بعد از موفقیت، لیست را رفرش کن
                await LoadDebtorsAsync();
                ShowSuccess("پرداخت با موفقیت ثبت شد.");
            }
        }
        catch (Exception ex)
        {
            ShowError("خطا در باز کردن فرم پرداخت: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the client id from the button's Tag, first as a boxed int and then by parsing its
    /// string form. Any other Tag shows an error and stops. The client is then fetched again by id
    /// before the payment dialog opens.
    /// </summary>
    private async void PayDebt_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;

        int clientId;
        if (button.Tag is int id)
        {
            clientId = id;
        }
        else if (button.Tag != null && int.TryParse(button.Tag.ToString(), out int parsedId))
        {
            clientId = parsedId;
        }
        else
        {
            ShowError("خطا: شناسه مراجع معتبر نیست.");
            return;
        }

        try
        {
            if (_clientService == null) return;
            // A missing client service leaves silently, but a client id that no longer resolves
            // shows an error.
            var client = await _clientService.GetByIdAsync(clientId);
            if (client == null)
            {
                ShowError("مراجع یافت نشد.");
                return;
            }

            var dialog = new AdvancedPaymentDialog(client)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true && dialog.CreatedPayment != null)
            {
                await LoadDebtorsAsync();
                ShowSuccess("پرداخت با موفقیت ثبت شد.");
            }
        }
        catch (Exception ex)
        {
            ShowError("خطا در باز کردن فرم پرداخت: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks for confirmation, then records the forgiven amount as a completed, already verified
    /// payment of type write_off for that session. Afterwards the list is reloaded so the session
    /// drops off or shows its new remainder.
    /// </summary>
    private async void WriteOffDebt_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not WriteOffTag tag) return;

        var confirm = Views.Shared.MessageDialog.ShowConfirmResult(
            $"آیا از بخشودگی مبلغ {tag.Amount:N0} تومان بدهی این جلسه اطمینان دارید؟\nاین عملیات قابل بازگشت نیست.",
            "تأیید بخشودگی");
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // If a service is missing the method returns silently after the user has already
            // confirmed; nothing is saved and no message appears.
            if (_paymentService == null || _authService == null) return;
            var currentUser = _authService.GetCurrentUser();
            // Amount and FinalAmount both equal the captured remaining amount, so the whole
            // remainder of the session is forgiven in one record. Each ClinicClock.Now call is
            // read separately.
            var writeOff = new Payment
            {
                ClientId = tag.ClientId,
                SessionId = tag.SessionId,
                Amount = tag.Amount,
                FinalAmount = tag.Amount,
                PaymentType = "write_off",
                PaymentMethod = "cash",
                Status = "completed",
                PaymentDate = ClinicClock.Now,
                Notes = "بخشودگی بدهی",
                IsVerified = true,
                VerifiedByUserId = currentUser?.Id,
                VerifiedAt = ClinicClock.Now,
                CreatedById = currentUser?.Id ?? 1,
                CreatedAt = ClinicClock.Now,
                UpdatedAt = ClinicClock.Now
            };

            await _paymentService.CreateAsync(writeOff);
            
            await LoadDebtorsAsync();
            ShowSuccess("بخشودگی بدهی با موفقیت ثبت شد.");
        }
        catch (Exception ex)
        {
            ShowError("خطا در بخشودگی بدهی: " + ex.Message);
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// The null check lets this run even if the overlay element is not present.
    /// </summary>
    private void ShowLoading(bool show)
    {
        if (LoadingOverlay != null)
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Persian date for the debt list, same format as the session tables.</summary>
    private static string FormatPersianDate(DateTime date) => JalaliDate.ShortAscii(date);

    /// <summary>
    /// Errors open a modal dialog that the user must close; success messages below use a
    /// non-blocking toast.
    /// </summary>
    private static void ShowError(string message)
    {
        Views.Shared.MessageDialog.ShowError(message, "خطا");
    }

    private static void ShowSuccess(string message)
    {
        ClinicManager.App.Services.ToastService.Info(message);
    }

    #endregion
}
