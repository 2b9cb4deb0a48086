/*
 * Shows one therapist's completed client survey responses in a list. The API is queried after the
 * window has loaded. Each response becomes a row of preformatted strings for display, with counts
 * and ratings turned into Persian digits by Fa. A loading overlay covers the list during the call.
 * The empty overlay shows either the no-results state or the error text when the call throws.
 */
using System.Windows;
using System.Windows.Input;
using ClinicManager.Api;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Therapists;

/// <summary>
/// Lists the satisfaction surveys a therapist's clients have completed.
/// </summary>
public partial class TherapistSurveyResponsesDialog : Window
{
    private readonly IApiClient _apiClient;
    private readonly int _therapistId;

    public TherapistSurveyResponsesDialog(IApiClient apiClient, int therapistId, string therapistName)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _therapistId = therapistId;
        TitleText.Text = $"نظرسنجی‌های مراجعین — {therapistName}";

        // Loading is started from Loaded rather than the constructor, so the window and its
        // overlays are on screen while the API call is awaited.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        LoadingOverlay.Visibility = Visibility.Visible;
        EmptyOverlay.Visibility = Visibility.Collapsed;

        // Any exception from the call is caught and its message shown in the empty overlay. The
        // finally block hides the loading overlay whether the call succeeds or fails.
        try
        {
            Render(await _apiClient.GetTherapistSurveyResponsesAsync(_therapistId));
        }
        catch (Exception ex)
        {
            EmptyText.Text = "خواندن نظرسنجی‌ها ناموفق بود: " + ex.Message;
            EmptyOverlay.Visibility = Visibility.Visible;
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void Render(List<TherapistSurveyResponse> responses)
    {
        SubtitleText.Text = Fa(responses.Count) + " نظرسنجی تکمیل‌شده";

        // With zero responses the subtitle still shows a count of zero. The list is cleared and
        // the empty overlay keeps the text it already has.
        if (responses.Count == 0)
        {
            EmptyOverlay.Visibility = Visibility.Visible;
            ResponseList.ItemsSource = null;
            return;
        }

        ResponseList.ItemsSource = responses.Select(ToRow).ToList();
    }

    /// <summary>
    /// A missing SessionDate gets a fixed label instead of a date. CompletedAt is converted from
    /// UTC to clinic time before formatting. A missing overall rating leaves OverallText empty.
    /// </summary>
    internal static ResponseRow ToRow(TherapistSurveyResponse r) => new()
    {
        ClientName = r.ClientName,
        SurveyTitle = r.SurveyTitleFa,
        SessionText = r.SessionDate is { } d
            ? "جلسه " + PersianCalendarHelper.FormatShortDate(d.Date)
            : "ارسال دستی",
        DateText = r.CompletedAt is { } c
            ? "پاسخ " + PersianCalendarHelper.FormatShortDate(
                ClinicManager.Core.Time.ClinicClock.FromUtc(c))
            : "—",
        OverallText = r.OverallRating is { } o ? Fa(o) + " از ۵" : string.Empty,
        Answers = r.Answers.Select(a => new AnswerRow
        {
            QuestionText = a.QuestionTextFa,
            ValueText = FormatAnswer(a)
        }).ToList()
    };

    /// <summary>Renders one captured answer value as text, by its stored shape.</summary>
    internal static string FormatAnswer(TherapistSurveyAnswer a)
    {
        // The answer shapes are checked in a fixed order, and the first one present wins. A rating
        // with no MaxValue assumes a scale of 5, so 4 shows as ۴ از ۵. An empty choice list or
        // blank text falls through to a dash.
        if (a.RatingValue is { } r) return Fa(r) + " از " + Fa(a.MaxValue ?? 5);
        if (a.BooleanValue is { } b) return b ? "بله" : "خیر";
        if (a.ChoiceValue is { Count: > 0 } choices) return string.Join("، ", choices);
        if (!string.IsNullOrWhiteSpace(a.TextValue)) return a.TextValue!;
        return "—";
    }

    private static string Fa(int value) => PersianCalendarHelper.ToPersianDigits(value.ToString());

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is still pressed, because WPF throws if it
        // is called after release.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Holds only display-ready strings, so the XAML can bind to it without converters.
    /// </summary>
    public sealed class ResponseRow
    {
        public string ClientName { get; init; } = string.Empty;
        public string SurveyTitle { get; init; } = string.Empty;
        public string SessionText { get; init; } = string.Empty;
        public string DateText { get; init; } = string.Empty;
        public string OverallText { get; init; } = string.Empty;
        public List<AnswerRow> Answers { get; init; } = new();
    }

    public sealed class AnswerRow
    {
        public string QuestionText { get; init; } = string.Empty;
        public string ValueText { get; init; } = string.Empty;
    }
}
