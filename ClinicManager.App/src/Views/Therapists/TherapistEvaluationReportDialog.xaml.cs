using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.Api;
using ClinicManager.Core.Models;
using ClinicManager.App.Controls;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Time;
using static ClinicManager.App.Helpers.PersianCalendarHelper;

namespace ClinicManager.App.Views.Therapists;

/// <summary>
/// Clinic-wide therapist evaluation report — the per-criterion average scores for every therapist
/// for the selected range (monthly presets or a custom Jalali date range). Clicking a therapist
/// row reveals that therapist's criterion breakdown and monthly trend.
/// </summary>
public partial class TherapistEvaluationReportDialog : Window
{
    /// <summary>Max pixel width of a filled bar at a perfect 5/5 average.</summary>
    private const double BarMaxWidth = 100.0;

    /// <summary>Max pixel height of a monthly-trend bar at a perfect 5/5 average.</summary>
    private const double TrendMaxHeight = 62.0;

    private readonly IApiClient _apiClient;
    private EvaluationReport? _report;
    private bool _loaded;
    private int _loadVersion;

    public TherapistEvaluationReportDialog(IApiClient apiClient)
    {
        InitializeComponent();
        _apiClient = apiClient;

        var (from, to) = ReportRange.Preset("this_month", ClinicClock.Today);
        RangeFrom.SelectedDate = from;
        RangeTo.SelectedDate = to;
        // Range_Changed and DateRange_Changed ignore events until this flag is set. The combo and
        // date pickers can fire during InitializeComponent and the preset assignment above, which
        // would otherwise start loads before the window is shown.
        Loaded += async (_, _) => { _loaded = true; await LoadAsync(); };
    }

    /// <summary>The active preset as a month count, or 12 when no preset is selected.</summary>
    private int SelectedMonths
    {
        get
        {
            var item = RangeCombo.SelectedItem as ComboBoxItem;
            // A missing, non-numeric or "custom" tag falls back to 12 months. This fallback is
            // only reached for presets, since the custom branch uses the picker dates.
            return int.TryParse(item?.Tag?.ToString(), out var months) ? months : 12;
        }
    }

    /// <summary>True when the custom Jalali date range is the active selection.</summary>
    private bool IsCustom
    {
        get
        {
            var item = RangeCombo.SelectedItem as ComboBoxItem;
            return item?.Tag?.ToString() == "custom";
        }
    }

    private async void Range_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        CustomDates.Visibility = IsCustom ? Visibility.Visible : Visibility.Collapsed;
        await LoadAsync();
    }

    private async void DateRange_Changed(object sender, DateTime date)
    {
        if (_loaded && IsCustom) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Each load takes a new version number. A slower, older response that arrives after a
        // newer load started is dropped here and in the catch and finally blocks, so it can't
        // overwrite newer results or hide the newer load's spinner.
        var version = ++_loadVersion;
        var from = RangeFrom.SelectedDate;
        var to = RangeTo.SelectedDate;
        var custom = IsCustom;

        // Validate the custom range locally first: no request for an invalid range.
        var validationError = custom ? ReportRange.Validate(from, to) : null;

        // The header texts are cleared before validation so a rejected custom range never shows
        // figures from the previous report.
        SubtitleText.Text = ClinicAverageText.Text = string.Empty;
        if (validationError is not null)
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            EmptyText.Text = validationError;
            EmptyOverlay.Visibility = Visibility.Visible;
            return;
        }

        LoadingOverlay.Visibility = Visibility.Visible;
        EmptyOverlay.Visibility = Visibility.Collapsed;
        try
        {
            // The non-null assertions rely on ReportRange.Validate having passed for a custom
            // range. Preset ranges ignore the pickers and send only the month count.
            var report = custom
                ? await _apiClient.GetEvaluationReportAsync(from!.Value, to!.Value)
                : await _apiClient.GetEvaluationReportAsync(SelectedMonths);
            // This check runs after the await because the range may have changed while the request
            // was in flight.
            if (version != _loadVersion) return;
            _report = report;
            Render();
        }
        catch (Exception ex)
        {
            if (version != _loadVersion) return;
            EmptyText.Text = EvaluationFailureMessage.Describe(ex, EvaluationFailureMessage.Surface.ManagerReport);
            EmptyOverlay.Visibility = Visibility.Visible;
        }
        finally
        {
            // Only the latest load clears the overlay. An older load finishing first would
            // otherwise hide the spinner while the current request is still pending.
            if (version == _loadVersion) LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void Render()
    {
        if (_report is null) return;

        SubtitleText.Text = Fa(_report.Therapists.Count) + " درمانگر، سقف امتیاز " + Fa(_report.MaxTotalScore);
        if (_report.FromDate is { } from && _report.ToDate is { } to)
            SubtitleText.Text += "، " + ReportRange.Title(from, to);
        ClinicAverageText.Text = _report.ClinicAverage is { } avg
            ? Fa(avg.ToString("0.00")) + " از ۵ ستاره"
            : "—";

        if (_report.Therapists.Count == 0)
        {
            EmptyText.Text = "هنوز هیچ ارزیابی\u200Cای در این بازه ثبت نشده است.";
            EmptyOverlay.Visibility = Visibility.Visible;
            TherapistList.ItemsSource = null;
            CriterionBreakdown.ItemsSource = null;
            MonthlyTrend.ItemsSource = null;
            return;
        }

        // Without a clinic average no therapist is flagged as below average.
        var clinicAverage = _report.ClinicAverage ?? 0m;
        TherapistList.ItemsSource = _report.Therapists
            .Select(t => new TherapistRow
            {
                TherapistId = t.TherapistId,
                Name = t.TherapistName,
                Stars = StarsFor(t.AverageScore),
                TotalText = (t.AverageTotal is { } avg
                        ? Fa(avg.ToString("0.#")) + " از " + Fa(_report.MaxTotalScore)
                        : "—"),
                CountText = Fa(t.EvaluationCount) + " ارزیابی",
                BelowAverageVisibility = t.AverageScore is { } score && clinicAverage > 0 && score < clinicAverage
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                Summary = t,
            })
            .ToList();

        // Default to the first therapist so the breakdown panel shows something immediately.
        TherapistList.SelectedIndex = 0;
    }

    private void Therapist_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (TherapistList.SelectedItem is not TherapistRow row) return;
        var t = row.Summary;
        DetailTitle.Text = "شکست امتیاز — " + t.TherapistName;

        // Per-criterion breakdown in clinic criterion order. Criteria missing from the clinic
        // list go last.
        var order = _report?.Criteria
                .OrderBy(c => c.DisplayOrder)
                .ThenBy(c => c.Id)
                .Select(c => c.Title).ToList()
            ?? new List<string>();
        CriterionBreakdown.ItemsSource = t.PerCriterion
            .OrderBy(kv => { var i = order.IndexOf(kv.Key); return i < 0 ? int.MaxValue : i; })
            .Select(kv => new CriterionRow
            {
                Title = kv.Key,
                ScoreText = Fa(kv.Value.ToString("0.0")),
                BarWidth = (double)kv.Value / 5.0 * BarMaxWidth,
                Level = LevelForScore(kv.Value),
            })
            .ToList();

        // Monthly trend series for the selected therapist.
        var monthly = t.Monthly ?? new List<TherapistMonthlyScore>();
        MonthlyTrend.ItemsSource = monthly
            .Select(m => new MonthlyBar
            {
                Label = Fa(m.Label),
                ScoreText = Fa(m.AverageScore.ToString("0.0")),
                // A recorded-but-very-low average still shows a small visible stub.
                BarHeight = Math.Max(3.0, (double)m.AverageScore / 5.0 * TrendMaxHeight),
            })
            .ToList();
        MonthlyEmpty.Visibility = monthly.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string LevelForScore(decimal score)
    {
        // The bounds are half-open: 2.5 is "mid" and 3.5 is "high". XAML maps "low" to red and
        // "high" to green, and anything else gets the default amber.
        if (score < 2.5m) return "low";
        if (score < 3.5m) return "mid";
        return "high";
    }

    /// <summary>Builds a 5-star Segoe MDL2 string (★/☆) for an optional 1–5 average.</summary>
    private static string StarsFor(decimal? average)
    {
        if (average is null) return string.Empty;
        // Round to the nearest whole star and clamp for display purposes only; the underlying
        // average stays a decimal.
        var rounded = (int)Math.Round(average.Value, MidpointRounding.AwayFromZero);
        rounded = Math.Max(0, Math.Min(5, rounded));
        // Each filled glyph is followed by empty glyphs, for a total of five. The list renders
        // them with the Segoe MDL2 Assets font.
        return new string('\uE735', rounded) + new string('\uE734', 5 - rounded);
    }

    private static string Fa(int value) => value.ToString().ToPersianDigits();
    private static string Fa(string value) => value.ToPersianDigits();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The window has no system chrome, so this header is its only drag handle.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>One therapist in the ranked list, flattened for XAML binding.</summary>
    public sealed class TherapistRow
    {
        public int TherapistId { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Stars { get; init; } = string.Empty;
        public string TotalText { get; init; } = string.Empty;
        public string CountText { get; init; } = string.Empty;
        public Visibility BelowAverageVisibility { get; init; } = Visibility.Collapsed;
        /// <summary>The full summary; drives the breakdown panel when this row is selected.</summary>
        public TherapistEvaluationSummary Summary { get; init; } = null!;
    }

    /// <summary>One criterion average row for the selected therapist.</summary>
    public sealed class CriterionRow
    {
        public string Title { get; init; } = string.Empty;
        public string ScoreText { get; init; } = string.Empty;
        public double BarWidth { get; init; }
        /// <summary>"low", "mid", or "high" — drives the bar colour in XAML.</summary>
        public string Level { get; init; } = "mid";
    }

    /// <summary>One month's average in the selected therapist's trend strip.</summary>
    public sealed class MonthlyBar
    {
        public string Label { get; init; } = string.Empty;
        public string ScoreText { get; init; } = string.Empty;
        public double BarHeight { get; init; }
    }
}
