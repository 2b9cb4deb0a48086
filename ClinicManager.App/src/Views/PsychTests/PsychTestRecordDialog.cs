using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Views.Clients;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.PsychTests;

/// <summary>
/// The full record of one test of a client, opened from the history tab: status, dates, scores,
/// interpretation, risk flags and answers, read through <see cref="IPsychTestService"/>.
/// </summary>
public sealed class PsychTestRecordDialog : Window
{
    private readonly Client _client;
    private readonly int _recordId;
    private readonly IPsychTestService _service;
    private readonly StackPanel _body = new() { Margin = new Thickness(20) };

    /// <summary>
    /// The service is passed in by the caller, not resolved here.
    /// </summary>
    public PsychTestRecordDialog(Client client, int recordId, IPsychTestService service)
    {
        _client = client;
        _recordId = recordId;
        _service = service;
        Title = "پرونده آزمون — " + client.FullName;
        Width = 720;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        // This placeholder stays until LoadAsync replaces the body.
        _body.Children.Add(Text("در حال خواندن…"));

        var close = new Button { Content = "بستن", Width = 100, Height = 34, Margin = new Thickness(20, 8, 20, 16), HorizontalAlignment = HorizontalAlignment.Left };
        close.SetResourceReference(StyleProperty, "ButtonSecondary");
        close.Click += (_, _) => Close();
        var root = new DockPanel();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        // The close button is added first and docked to the bottom. The ScrollViewer, added last,
        // then fills the space left over.
        root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Loading starts only once the window is shown, so the placeholder is visible during the
        // fetch.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        PsychTestFetchResult result;
        // All of the client's tests are fetched, and the one with _recordId is picked out of them.
        // An exception becomes a message in the body, not a crash.
        try { result = await _service.GetForClientAsync(_client); }
        catch (Exception ex) { Show(Infrastructure.UserFacingError.Safe(ex, "خواندن آزمون ممکن نشد.")); return; }
        if (!result.IsOk) { Show(result.ErrorMessage ?? "خواندن آزمون ممکن نشد."); return; }
        // A record id that is not among this client's tests shows the not-found text.
        var test = result.Tests.FirstOrDefault(t => t.Id == _recordId);
        if (test is null) { Show("این آزمون در پرونده مراجع پیدا نشد."); return; }

        _body.Children.Clear();
        _body.Children.Add(Text(test.TitleWithVersion, 18, bold: true));
        _body.Children.Add(Text("وضعیت: " + test.StatusDisplay + " · تکمیل‌کننده: " + test.FilledByDisplay));
        _body.Children.Add(Text("ثبت: " + JalaliDate.Short(test.CreatedAt)
            + (test.CompletedAt is { } done ? " · تکمیل: " + JalaliDate.Short(done) : "")));
        if (test.RawScore is { } raw) _body.Children.Add(Text("نمره خام: " + raw.ToPersianDigits()));
        foreach (var score in test.Scores)
            _body.Children.Add(Text($"{score.LabelFa}: {PsychReportPresentation.Number(score.Score)} (از {PsychReportPresentation.Number(score.MinScore)} تا {PsychReportPresentation.Number(score.MaxScore)})"));
        Section("خلاصه", test.SummaryFa);
        Section("تفسیر", test.InterpretationFa);
        if (test.GuidanceFa.Count > 0) Section("راهنمایی", string.Join("\n", test.GuidanceFa.Select(g => "• " + g)));
        if (test.RiskFlags.Count > 0)
            Section("هشدارهای خطر", string.Join("\n", test.RiskFlags.Select(f => "• " + (f.MessageFa ?? f.ItemCode))));
        if (test.AnsweredItems.Count > 0)
            Section("پاسخ‌ها", string.Join("\n", test.AnsweredItems.Select(a => "• " + a.TextFa + " — " + (a.LabelFa ?? a.Value?.ToString() ?? "—"))));

        // With no current user, a null role is passed to CanRead. The report button appears only
        // when CanRead allows it.
        if (PsychReportPresentation.CanRead(App.Current.GetService<IAuthService>().GetCurrentUser()?.Role))
        {
            var report = new Button { Content = "مشاهده گزارش و تفسیر آزمون", Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            report.SetResourceReference(StyleProperty, "ButtonSecondary");
            report.Click += async (_, _) => await PsychTestResultReport.ShowAsync(_client, test);
            _body.Children.Add(report);
        }
    }

    private void Show(string message)
    {
        _body.Children.Clear();
        _body.Children.Add(Text(message));
    }

    private void Section(string title, string? text)
    {
        // Blank text adds neither the heading nor the body, so empty sections leave no stray
        // title.
        if (string.IsNullOrWhiteSpace(text)) return;
        _body.Children.Add(Text(title, 15, bold: true, top: 14));
        _body.Children.Add(Text(text));
    }

    private static TextBlock Text(string value, double size = 13, bool bold = false, double top = 4)
    {
        var text = new TextBlock
        {
            Text = value,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 4)
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        return text;
    }
}
