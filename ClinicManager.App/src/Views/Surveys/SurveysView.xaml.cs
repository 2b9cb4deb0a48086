/*
 * Lists the clinic's surveys from the API client, each wrapped in a SurveyRow with display text.
 * LoadAsync runs on every Loaded event, and again after each create, CSQ-8 seed, delete or editor
 * close, so the list always reflects the server after a change. A load failure is shown in the
 * summary text, while failed actions raise an error toast. The CSQ-8 seed button is offered only
 * while no survey title mentions CSQ-8.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Api;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Surveys;

/// <summary>
/// Lists server-owned questionnaires and lets them be created, seeded, edited and deleted.
/// </summary>
public partial class SurveysView : Page
{
    /// <summary>
    /// Resolved once from the application's service container in the constructor.
    /// </summary>
    private readonly IApiClient _apiClient;

    public SurveysView()
    {
        InitializeComponent();
        _apiClient = App.Current.GetService<IApiClient>();
        // Loaded can fire each time the page is shown again, and each time it triggers a fresh
        // load.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The loading panel is hidden in finally, whether the load succeeds or fails.
        LoadingPanel.Visibility = Visibility.Visible;
        try
        {
            var surveys = await _apiClient.GetSurveysAsync();
            SurveyList.ItemsSource = surveys.Select(x => new SurveyRow { Item = x }).ToList();
            // Hidden as soon as any title contains CSQ-8, compared without regard to case.
            SeedCsq8Button.Visibility = surveys.Any(IsCsq8) ? Visibility.Collapsed : Visibility.Visible;
            EmptyPanel.Visibility = surveys.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // For example, 3 surveys with 4 and 6 responses give a count of 3 and a sum of 10,
            // both written in Persian digits.
            SummaryText.Text = $"{JalaliDate.ToPersianDigits(surveys.Count.ToString())} نظرسنجی · " +
                               $"{JalaliDate.ToPersianDigits(surveys.Sum(x => x.TotalResponses).ToString())} پاسخ ثبت‌شده";
        }
        catch (Exception ex)
        {
            // ItemsSource keeps its previous rows; the empty panel is shown and the summary
            // carries the exception message.
            EmptyPanel.Visibility = Visibility.Visible;
            SummaryText.Text = $"دریافت نظرسنجی‌ها ناموفق بود: {ex.Message}";
        }
        finally
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Matches by title text only, not by id or status.
    /// </summary>
    private static bool IsCsq8(SurveyAdminItem survey) =>
        survey.TitleFa.Contains("CSQ-8", StringComparison.OrdinalIgnoreCase);

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        var (confirmed, title) = TextInputDialog.Show(
            "عنوان نظرسنجی را وارد کنید:", "نظرسنجی جدید",
            confirmText: "ساخت", owner: Window.GetWindow(this));
        // Cancelling returns before any API call.
        if (!confirmed)
        {
            return;
        }
        try
        {
            var created = await _apiClient.CreateSurveyAsync(title);
            // Reloads before opening the editor so the new survey is already listed. OpenEditor
            // reloads again after the editor closes.
            await LoadAsync();
            OpenEditor(created.Id);
        }
        catch (Exception ex)
        {
            ToastService.Error($"ساخت نظرسنجی ناموفق بود: {ex.Message}");
        }
    }

    private async void SeedCsq8_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _apiClient.SeedCsq8SurveyAsync();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ToastService.Error($"افزودن CSQ-8 ناموفق بود: {ex.Message}");
        }
    }

    private void Manage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: SurveyAdminItem survey })
        {
            OpenEditor(survey.Id);
        }
    }

    private void OpenEditor(int surveyId)
    {
        // ShowDialog blocks until the editor closes, and the reload starts only after that.
        new SurveyEditorDialog(_apiClient, surveyId) { Owner = Window.GetWindow(this) }.ShowDialog();
        // The method is not async, so the reload is started without being awaited.
        _ = LoadAsync();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SurveyAdminItem survey })
        {
            return;
        }
        // Nothing is deleted unless the user confirms; the prompt warns that the survey's
        // responses are removed too.
        if (!MessageDialog.ShowConfirm($"نظرسنجی «{survey.TitleFa}» و پاسخ‌هایش حذف شود؟", "تأیید حذف",
                confirmText: "حذف", cancelText: "انصراف", owner: Window.GetWindow(this)))
        {
            return;
        }
        try
        {
            await _apiClient.DeleteSurveyAsync(survey.Id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ToastService.Error($"حذف ناموفق بود: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the therapist comparison dialog as a modal window; the list is not reloaded
    /// afterwards.
    /// </summary>
    private void Compare_Click(object sender, RoutedEventArgs e) =>
        new ClinicManager.App.Views.Therapists.SurveyTherapistComparisonDialog(_apiClient) { Owner = Window.GetWindow(this) }.ShowDialog();

    /// <summary>Presentation projection of a survey row.</summary>
    public sealed class SurveyRow
    {
        public SurveyAdminItem Item { get; init; } = new();

        /// <summary>
        /// Known status codes map to display labels, and any other value is shown unchanged.
        /// </summary>
        public string StatusDisplay => Item.Status switch
        {
            "active" => "فعال",
            "draft" => "پیش‌نویس",
            "inactive" => "غیرفعال",
            "archived" => "بایگانی‌شده",
            _ => Item.Status
        };

        public string Summary =>
            $"{JalaliDate.ToPersianDigits(Item.QuestionCount.ToString())} سؤال · " +
            $"{JalaliDate.ToPersianDigits(Item.TotalResponses.ToString())} پاسخ";

        /// <summary>
        /// Shows the default marker only for a survey flagged as default.
        /// </summary>
        public Visibility DefaultVisibility => Item.IsDefault ? Visibility.Visible : Visibility.Collapsed;
    }
}
