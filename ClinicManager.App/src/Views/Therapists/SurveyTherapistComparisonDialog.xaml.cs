/*
 * Shows a dialog that compares therapists' survey results, fetched from the API client as one
 * report per selection of period count, interval and survey. Once the window has loaded, it fills
 * the survey filter, sets _loaded and runs the first load. After that, each combo change calls
 * LoadAsync, which fetches the report and passes it to Render. Render turns the report into small
 * row view models for the legend, the per-question bars, the below-average warning and the
 * per-therapist mini trend strips. Each therapist gets one brush, chosen by position, that every
 * section reuses.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.App.Helpers;
using ClinicManager.Api;
using ClinicManager.Core.Models;
using System.Windows.Media;
using MediaBrush = System.Windows.Media.Brush;

namespace ClinicManager.App.Views.Therapists;

public partial class SurveyTherapistComparisonDialog : Window
{
    /// <summary>
    /// Widths and heights in device-independent units that a full-scale bar reaches; values are
    /// scaled against them.
    /// </summary>
    private const double BarMaxWidth = 240.0;
    private const double TrendMaxHeight = 46.0;

    /// <summary>
    /// Fallback colors, used in order and repeating every six series.
    /// </summary>
    private static readonly uint[] ChartFallbacks =
    [
        0x009BE9, 0x8F63F6, 0x00A2B5, 0x5E82F8, 0xCD70D3, 0x4284C5
    ];

    private readonly IApiClient _apiClient;
    /// <summary>
    /// Stays false until the survey filter is filled, so selection events raised during setup don't
    /// start a load.
    /// </summary>
    private bool _loaded;

    public SurveyTherapistComparisonDialog(IApiClient apiClient)
    {
        InitializeComponent();
        _apiClient = apiClient;

        // The filter must be filled before _loaded is set: setting SelectedIndex inside
        // LoadSurveyFilterAsync fires Survey_Changed, which is ignored at that point, so only the
        // explicit LoadAsync below fetches the first report.
        Loaded += async (_, _) =>
        {
            await LoadSurveyFilterAsync();
            _loaded = true;
            await LoadAsync();
        };
    }

    // ── Survey filter ────────────────────────────────────────────────
    // A sub-survey holds questions other sub-surveys don't share, so comparing
    // therapists across different surveys degenerates into "no common questions".
    // This is therefore not just a convenience — it is what makes the comparison
    // meaningful.
    private sealed record SurveyFilterOption(int? Id, string Label);

    private async Task LoadSurveyFilterAsync()
    {
        // The first option has a null Id, which requests the report across all surveys.
        var options = new List<SurveyFilterOption> { new(null, "همه نظرسنجی\u200Cها") };
        try
        {
            foreach (var s in await _apiClient.GetSurveysAsync())
            {
                // A blank title falls back to a label built from the survey Id.
                var title = string.IsNullOrWhiteSpace(s.TitleFa) ? $"نظرسنجی {s.Id}" : s.TitleFa;
                options.Add(new SurveyFilterOption(s.Id, title));
            }
        }
        catch (Exception)
        {
            // leave only the "همه" option
        }

        SurveyCombo.ItemsSource = options;
        SurveyCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Null when the all-surveys option is chosen or nothing is selected.
    /// </summary>
    private int? SelectedSurveyId =>
        (SurveyCombo.SelectedItem as SurveyFilterOption)?.Id;

    private async void Survey_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        await LoadAsync();
    }

    /// <summary>
    /// The index wraps over the six fallbacks: for index 7, 7 % 6 = 1, so the key is Chart2Brush
    /// with ChartFallbacks[1] as the fallback.
    /// </summary>
    private static MediaBrush SeriesBrush(int index) =>
        ThemeBrush.Get(
            $"Chart{(index % ChartFallbacks.Length) + 1}Brush",
            ChartFallbacks[index % ChartFallbacks.Length]);

    /// <summary>
    /// A missing or non-numeric Tag yields 12 periods.
    /// </summary>
    private int SelectedPeriods =>
        int.TryParse((RangeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var n) ? n : 12;

    /// <summary>
    /// Any Tag other than "weekly" means monthly.
    /// </summary>
    private string SelectedInterval =>
        (IntervalCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "weekly" ? "weekly" : "monthly";

    private async void Range_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        await LoadAsync();
    }

    private async void Interval_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        // Relabels every range option with its own count and the unit for the new interval, then
        // reloads with that interval.
        var isWeekly = SelectedInterval == "weekly";
        foreach (var item in RangeCombo.Items.OfType<ComboBoxItem>())
        {
            var count = item.Tag?.ToString() ?? "12";
            item.Content = PersianCalendarHelper.ToPersianDigits(count)
                           + " " + (isWeekly ? "هفته" : "ماه") + " اخیر";
        }
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The loading overlay is hidden in finally, so it clears on both success and failure.
        LoadingOverlay.Visibility = Visibility.Visible;
        EmptyOverlay.Visibility = Visibility.Collapsed;
        try
        {
            var report = await _apiClient.GetSurveyTherapistComparisonAsync(SelectedPeriods, SelectedInterval, SelectedSurveyId);
            Render(report);
        }
        catch (Exception ex)
        {
            // On failure the exception message is shown on the empty overlay, and the previously
            // rendered rows stay as they were.
            EmptyText.Text = "خواندن مقایسه ناموفق بود: " + ex.Message;
            EmptyOverlay.Visibility = Visibility.Visible;
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void Render(SurveyComparisonReport report)
    {
        // The header counts and totals are written before the empty check, so they update even
        // when there are no therapists.
        SubtitleText.Text = Fa(report.Therapists.Count) + " درمانگر · " + Fa(report.Questions.Count) + " سؤال امتیازی";

        ClinicAverageText.Text = report.ClinicAverage is null ? "—" : Fa(report.ClinicAverage.Value.ToString("0.00")) + " از ۵";
        CompletionRateText.Text = Fa(report.ClinicCompletionRate.ToString("0.#")) + "٪";
        TotalSentText.Text = Fa(report.TotalSent);
        TotalCompletedText.Text = Fa(report.TotalCompleted);
        TherapistCountText.Text = Fa(report.Therapists.Count);

        // With no therapists, every list is cleared and the warning is hidden, so no rows are left
        // over from an earlier report.
        if (report.Therapists.Count == 0)
        {
            EmptyOverlay.Visibility = Visibility.Visible;
            LegendList.ItemsSource = null;
            QuestionList.ItemsSource = null;
            TherapistSummaryList.ItemsSource = null;
            WarningsCard.Visibility = Visibility.Collapsed;
            return;
        }

        var therapists = report.Therapists;

        // One stable color per therapist, shared by the bars and the legend.
        var colorOf = therapists
            .Select((t, i) => (t.TherapistId, Brush: SeriesBrush(i)))
            .ToDictionary(x => x.TherapistId, x => x.Brush);

        // Legend
        LegendList.ItemsSource = therapists.Select((t, i) =>
            new LegendItem { Name = t.TherapistName, SeriesBrush = colorOf[t.TherapistId] }).ToList();

        // Question-major rows, each with one bar per therapist.
        QuestionList.ItemsSource = report.Questions.Select(q => new QuestionRow
        {
            QuestionText = q.QuestionTextFa,
            Bars = therapists
                .Where(t => t.PerQuestion.ContainsKey(q.QuestionId.ToString()))
                .Select(t =>
                {
                    // Per-question scores are keyed by the question Id as a string. The Where
                    // filter above leaves out therapists with no score for the question, so they
                    // get no bar in that row.
                    var value = t.PerQuestion[q.QuestionId.ToString()];
                    // A non-positive MaxValue is treated as 5. With value 4.2 and max 5, the width
                    // is 4.2 / 5 × 240 = 201.6; a score of 0 still gets a 4-unit bar.
                    var max = q.MaxValue > 0 ? q.MaxValue : 5;
                    return new QuestionBarItem
                    {
                        TherapistName = t.TherapistName,
                        BarWidth = Math.Max(4, (double)value / max * BarMaxWidth),
                        ValueText = Fa(value.ToString("0.0")),
                        SeriesBrush = colorOf[t.TherapistId],
                    };
                }).ToList(),
        }).ToList();

        // Therapists flagged as below the clinic average.
        var belowAverage = therapists.Where(t => t.BelowAverage).ToList();
        // Which therapists are flagged comes from the report's BelowAverage flag; no average is
        // compared here.
        if (belowAverage.Count > 0)
        {
            WarningsCard.Visibility = Visibility.Visible;
            WarningsText.Text = Fa(belowAverage.Count) + " درمانگر میانگینی پایین\u200cتر از میانگین کلینیک دارند: "
                                + string.Join("، ", belowAverage.Select(t => t.TherapistName));
        }
        else
        {
            WarningsCard.Visibility = Visibility.Collapsed;
        }

        // Per-therapist summary + small monthly bar strip
        TherapistSummaryList.ItemsSource = therapists.Select(t =>
        {
            // The Trend series is preferred; if it is empty, the Monthly entries are copied into
            // trend points so both feed the same strip.
            var monthlyPoints = t.Trend.Count > 0
                ? t.Trend
                : t.Monthly.Select(m => new SurveyTrendPoint
                {
                    Label = m.Label,
                    Average = m.Average,
                    ResponseCount = m.ResponseCount,
                }).ToList();

            // The tallest point sets the scale; an empty series gives 0, which the height formula
            // below handles.
            var monthlyMax = monthlyPoints.Count > 0
                ? monthlyPoints.Max(m => m.Average)
                : 0m;

            // A null average drops the average part but keeps the response and completion figures.
            return new TherapistSummaryRow
            {
                Name = t.TherapistName,
                SeriesBrush = colorOf[t.TherapistId],
                AverageText = (t.Average is null
                                 ? Fa(t.TotalCompleted) + " از " + Fa(t.TotalSent) + " پاسخ"
                                 : "میانگین " + Fa(t.Average.Value.ToString("0.00")) + " · " + Fa(t.TotalCompleted) + " از " + Fa(t.TotalSent) + " پاسخ")
                              + " · نرخ مشارکت مراجعین " + Fa(t.CompletionRate.ToString("0.#")) + "٪",
                BelowAverageVisibility = t.BelowAverage ? Visibility.Visible : Visibility.Collapsed,
                Monthly = monthlyPoints.Select(m => new MonthlyMiniBar
                {
                    Label = Fa(m.Label),
                    BarHeight = monthlyMax > 0 ? Math.Max(3, (double)(m.Average / monthlyMax) * TrendMaxHeight) : 3,
                }).ToList(),
            };
        }).ToList();
    }

    /// <summary>
    /// Both overloads convert digits for display through PersianCalendarHelper.ToPersianDigits.
    /// </summary>
    private static string Fa(int value) =>
        PersianCalendarHelper.ToPersianDigits(value.ToString());

    private static string Fa(string value) =>
        PersianCalendarHelper.ToPersianDigits(value);

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is still down.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // ── Row view models ──────────────────────────────────────────────
    public sealed class LegendItem
    {
        public string Name { get; init; } = string.Empty;
        public MediaBrush SeriesBrush { get; init; } = Brushes.Transparent;
    }

    public sealed class QuestionRow
    {
        public string QuestionText { get; init; } = string.Empty;
        /// <summary>
        /// Holds one bar per therapist who scored this question, in the report's therapist order.
        /// </summary>
        public List<QuestionBarItem> Bars { get; init; } = [];
    }

    public sealed class QuestionBarItem
    {
        public string TherapistName { get; init; } = string.Empty;
        public double BarWidth { get; init; }
        public string ValueText { get; init; } = string.Empty;
        public MediaBrush SeriesBrush { get; init; } = Brushes.Transparent;
    }

    public sealed class MonthlyMiniBar
    {
        public string Label { get; init; } = string.Empty;
        public double BarHeight { get; init; }
    }

    public sealed class TherapistSummaryRow
    {
        public string Name { get; init; } = string.Empty;
        public MediaBrush SeriesBrush { get; init; } = Brushes.Transparent;
        public string AverageText { get; init; } = string.Empty;
        public Visibility BelowAverageVisibility { get; init; } = Visibility.Collapsed;
        /// <summary>
        /// Holds one mini bar per trend point, in the order the report gives them.
        /// </summary>
        public List<MonthlyMiniBar> Monthly { get; init; } = [];
    }
}
