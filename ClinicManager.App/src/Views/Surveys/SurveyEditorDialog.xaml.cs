/*
 * Loads one survey by id, along with its responses, the clinic's clients and its active
 * therapists, and shows them in an editor where settings can be saved, questions added or deleted,
 * and the survey sent to an audience in one batch. Loading starts when the window's Loaded event
 * fires. Each section is loaded on its own, and failures are gathered into one message so the rest
 * of the form stays usable. After each change, the code calls the API and then fetches the survey
 * again and runs ApplySurvey, so `_survey` holds the server's latest copy.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.Api;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Surveys;

public partial class SurveyEditorDialog : Window
{
    private readonly IApiClient _apiClient;
    /// <summary>
    /// Every API call in the dialog uses this id.
    /// </summary>
    private readonly int _surveyId;
    /// <summary>
    /// Stays null until a load or save succeeds. AddQuestion_Click uses its question count to
    /// choose the new question's Order.
    /// </summary>
    private SurveyAdminDetail? _survey;
    private List<Client> _clients = new();

    public SurveyEditorDialog(IApiClient apiClient, int surveyId)
    {
        InitializeComponent();
        _apiClient = apiClient;
        _surveyId = surveyId;
        // Loading waits for Loaded so that the named controls exist when LoadAsync fills them.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Fills the form section by section. Errors are turned into entries in `failures` and never
    /// propagate, so a partial load still leaves a working dialog.
    /// </summary>
    private async Task LoadAsync()
    {
        LoadingPanel.Visibility = Visibility.Visible;
        var failures = new List<string>();
        try
        {
            // Both requests start before either is awaited, so they run at the same time.
            var surveyTask = _apiClient.GetSurveyAsync(_surveyId);
            var responsesTask = _apiClient.GetSurveyResponsesAsync(_surveyId);
            var therapistService = App.Current.GetService<ITherapistService>();
            var clientService = App.Current.GetService<IClientService>();
            try
            {
                // Task.WhenAll rethrows only one failure. Each task is awaited again below, which
                // rethrows that task's own exception inside the matching section's catch.
                await Task.WhenAll(surveyTask, responsesTask);
            }
            catch
            {
                // جزئیات هر بخش جداگانه خطا را نشان می‌دهند.
            }

            // A separate try per section means one failed request does not stop the later sections
            // from being filled.
            try
            {
                _survey = await surveyTask;
                ApplySurvey(_survey);
            }
            catch (Exception ex)
            {
                failures.Add($"اطلاعات نظرسنجی ({ex.Message})");
            }

            try
            {
                ApplyResponses(await responsesTask);
            }
            catch (Exception ex)
            {
                failures.Add($"سوابق پاسخ ({ex.Message})");
            }

            try
            {
                if (clientService is null) throw new InvalidOperationException("سرویس مراجعان در دسترس نیست");
                var clients = await clientService.GetAllAsync(0, 1000);
                // Entries with an Id of zero or less are dropped, and the rest are sorted by name
                // for the picker.
                _clients = clients.Where(x => x.Id > 0).OrderBy(x => x.FullName).ToList();
                ClientCombo.ItemsSource = _clients;
            }
            catch (Exception ex)
            {
                failures.Add($"فهرست مراجعان ({ex.Message})");
            }

            try
            {
                if (therapistService is null) throw new InvalidOperationException("سرویس درمانگران در دسترس نیست");
                var therapists = (await therapistService.GetActiveAsync())
                    .Where(x => x.Id > 0)
                    .OrderBy(x => x.FullName)
                    .Select(x => new TherapistChoice { Id = x.Id, Name = x.FullName })
                    .ToList();
                // The first entry has a null Id and stands for a general clinic evaluation with no
                // specific therapist. It is selected by default, so a send with no choice made
                // uses it.
                TherapistCombo.ItemsSource = new[] { new TherapistChoice { Id = null, Name = "ارزیابی کلی خدمات کلینیک" } }.Concat(therapists).ToList();
                TherapistCombo.SelectedIndex = 0;
                // The audience picker gets only real therapists, without the general entry.
                AudienceTherapistCombo.ItemsSource = therapists;
                // The hint shows when the service returned no usable active therapists.
                NoTherapistHint.Visibility = therapists.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                failures.Add($"فهرست درمانگران ({ex.Message})");
            }
        }
        finally
        {
            // This runs in `finally`, so the loading panel is hidden even if an unexpected
            // exception escapes.
            LoadingPanel.Visibility = Visibility.Collapsed;
            if (failures.Count > 0)
            {
                LoadErrorText.Text = $"این بخش\u200cها بارگذاری نشدند: {string.Join("، ", failures)}. بقیه فرم قابل استفاده است.";
                LoadErrorText.Visibility = Visibility.Visible;
                ToastService.Warning("بخشی از اطلاعات نظرسنجی بارگذاری نشد.");
            }
            else
            {
                LoadErrorText.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Falls back to "clients" when nothing is selected or the selected item's Tag is null.
    /// </summary>
    private string AudienceMode => AudienceModeCombo.SelectedItem is ComboBoxItem item ? item.Tag?.ToString() ?? "clients" : "clients";

    private void AudienceMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still running, before the panels
        // are assigned. This guard skips those calls.
        if (!IsInitialized) return;
        var mode = AudienceMode;
        // Each known mode shows exactly one panel. A Tag matching none of the three hides all of
        // them.
        ClientPickerPanel.Visibility = mode == "clients" ? Visibility.Visible : Visibility.Collapsed;
        AudienceTherapistPanel.Visibility = mode == "therapist_clients" ? Visibility.Visible : Visibility.Collapsed;
        AllClientsHint.Visibility = mode == "all_clients" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A read-only view of one question for the list. Index is its 1-based display position, not
    /// the stored Order.
    /// </summary>
    public sealed class QuestionRow
    {
        public SurveyAdminQuestion Item { get; init; } = new();
        public int Index { get; init; }

        public string IndexDisplay => PersianCalendarHelper.ToPersianDigits(Index.ToString());
        public string QuestionTextFa => Item.QuestionTextFa;
        public string TypeDisplay => Item.QuestionType switch
        {
            "rating" => "امتیازی",
            "scale" => "مقیاس",
            "single_choice" => "تک‌انتخابی",
            "multiple_choice" => "چندانتخابی",
            "yes_no" => "بله/خیر",
            "text" => "متنی",
            _ => Item.QuestionType
        };

        /// <summary>
        /// Only rating and scale questions show a range. For example, MinValue 1 and MaxValue 5
        /// produce the two numbers joined by "تا", each passed through ToPersianDigits.
        /// </summary>
        private bool IsScale => Item.QuestionType is "rating" or "scale";
        public Visibility RangeVisibility => IsScale ? Visibility.Visible : Visibility.Collapsed;
        public string RangeDisplay => IsScale
            ? $"{PersianCalendarHelper.ToPersianDigits(Item.MinValue.ToString())} تا {PersianCalendarHelper.ToPersianDigits(Item.MaxValue.ToString())}"
            : string.Empty;
        public Visibility RequiredVisibility => Item.IsRequired ? Visibility.Visible : Visibility.Collapsed;

    }

    /// <summary>
    /// A null Id marks the general clinic-evaluation choice rather than a therapist.
    /// </summary>
    public sealed class TherapistChoice
    {
        public int? Id { get; init; }
        public string Name { get; init; } = string.Empty;
    }

    /// <summary>
    /// A read-only view of one response for the list, with status and timestamps turned into
    /// display text.
    /// </summary>
    public sealed class ResponseRow
    {
        public SurveyAdminResponse Item { get; init; } = new();

        public string ClientName => Item.ClientName;
        /// <summary>
        /// A response without a therapist name belongs to a general clinic evaluation.
        /// </summary>
        public string TherapistDisplay => Item.TherapistName ?? "ارزیابی کلی کلینیک";
        public string StatusDisplay => Item.Status switch
        {
            "sent" => "ارسال‌شده",
            "viewed" => "مشاهده‌شده",
            "completed" => "ثبت‌شده",
            "expired" => "منقضی",
            _ => Item.Status
        };
        // مرجع مستقل مشاهده: زمان ارسال واقعی + زمان پاسخ همان دعوت.
        public string SentDisplay => Item.SentAt is { } sent
            ? PersianCalendarHelper.FormatShortDate(sent) + " " + PersianCalendarHelper.ToPersianDigits(sent.ToString("HH:mm"))
            : "—";
        /// <summary>
        /// CompletedAt stays null until a response is recorded, so the row shows a "not recorded"
        /// label instead of a time.
        /// </summary>
        public string CompletedDisplay => Item.CompletedAt is { } done
            ? PersianCalendarHelper.FormatShortDate(done) + " " + PersianCalendarHelper.ToPersianDigits(done.ToString("HH:mm"))
            : "ثبت نشده";
        public string TimelineDisplay => $"ارسال: {SentDisplay} · ثبت پاسخ: {CompletedDisplay}";
        /// <summary>
        /// The rating badge appears only when an overall rating exists.
        /// </summary>
        public Visibility RatingVisibility => Item.OverallRating.HasValue ? Visibility.Visible : Visibility.Collapsed;
        public string RatingDisplay => Item.OverallRating is { } value
            ? $"امتیاز {PersianCalendarHelper.ToPersianDigits(value.ToString())}"
            : string.Empty;
    }

    /// <summary>
    /// Copies a survey into the header, the settings fields and the question list. It is used after
    /// the first load and again after every save or question change.
    /// </summary>
    private void ApplySurvey(SurveyAdminDetail survey)
    {
        TitleText.Text = survey.TitleFa;
        SubtitleText.Text = $"{PersianCalendarHelper.ToPersianDigits(survey.QuestionCount.ToString())} سؤال، {PersianCalendarHelper.ToPersianDigits(survey.TotalResponses.ToString())} پاسخ";
        SurveyTitleBox.Text = survey.TitleFa;
        DescriptionBox.Text = survey.DescriptionFa ?? string.Empty;
        // A value that matches no item's Tag clears the selection, and SelectedTag later supplies
        // its fallback when saving.
        SelectByTag(StatusCombo, survey.Status);
        SelectByTag(TriggerCombo, survey.TriggerType);
        DelayBox.Text = survey.DelayHours.ToString();
        ExpiryBox.Text = survey.ExpiryDays.ToString();
        ReminderAfterBox.Text = survey.ReminderAfterHours.ToString();
        DefaultCheck.IsChecked = survey.IsDefault;
        SendSmsCheck.IsChecked = survey.SendSms;
        ReminderCheck.IsChecked = survey.ReminderEnabled;
        // Questions are sorted by Order and then numbered from 1 in sequence. For example, Orders
        // 2, 5 and 9 are shown as 1, 2 and 3.
        var questions = survey.Questions.OrderBy(x => x.Order).Select((x, i) => new QuestionRow { Item = x, Index = i + 1 }).ToList();
        QuestionList.ItemsSource = questions;
        QuestionsEmpty.Visibility = questions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Replaces the whole response list rather than merging into it.
    /// </summary>
    private void ApplyResponses(IReadOnlyList<SurveyAdminResponse> responses)
    {
        var rows = responses.Select(x => new ResponseRow { Item = x }).ToList();
        ResponseList.ItemsSource = rows;
        ResponsesEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SelectByTag(ComboBox combo, string value)
    {
        // Tags are compared as strings, and an item with no Tag never matches.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Tag?.ToString() == value);
    }

    private static string SelectedTag(ComboBox combo, string fallback)
    {
        // Returns the fallback when nothing is selected or the item's Tag is null.
        return combo.SelectedItem is ComboBoxItem item ? item.Tag?.ToString() ?? fallback : fallback;
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // A blank title cancels the save without any message.
        if (string.IsNullOrWhiteSpace(SurveyTitleBox.Text)) return;
        try
        {
            // For numbers that don't parse, fixed defaults are used: 0 delay hours, 7 expiry days
            // and 48 reminder hours. Parsed values are clamped, so delay and reminder are at least
            // 0 and expiry at least 1. For example, "-3" days becomes 1 and "abc" becomes 7.
            var updated = await _apiClient.UpdateSurveyAsync(_surveyId, new SurveyAdminUpdate
            {
                TitleFa = SurveyTitleBox.Text.Trim(),
                DescriptionFa = DescriptionBox.Text.Trim(),
                Status = SelectedTag(StatusCombo, "draft"),
                TriggerType = SelectedTag(TriggerCombo, "manual"),
                DelayHours = int.TryParse(DelayBox.Text, out var d) ? Math.Max(0, d) : 0,
                ExpiryDays = int.TryParse(ExpiryBox.Text, out var x) ? Math.Max(1, x) : 7,
                ReminderAfterHours = int.TryParse(ReminderAfterBox.Text, out var r) ? Math.Max(0, r) : 48,
                IsDefault = DefaultCheck.IsChecked == true,
                SendSms = SendSmsCheck.IsChecked == true,
                ReminderEnabled = ReminderCheck.IsChecked == true,
            });
            // The form shows the survey the server returned, not the values that were typed.
            _survey = updated;
            ApplySurvey(_survey);
            ToastService.Success("تنظیمات نظرسنجی ذخیره شد.");
        }
        catch (Exception ex)
        {
            ToastService.Error($"ذخیره ناموفق بود: {ex.Message}");
        }
    }

    private void QuestionType_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized) return;
        var type = SelectedTag(QuestionTypeCombo, "rating");
        var scale = type is "rating" or "scale";
        // Min and Max use Hidden instead of Collapsed, so they keep their layout space and the row
        // does not shift when the type changes.
        MinPanel.Visibility = MaxPanel.Visibility = scale ? Visibility.Visible : Visibility.Hidden;
        OptionsPanel.Visibility = type is "single_choice" or "multiple_choice" ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void AddQuestion_Click(object sender, RoutedEventArgs e)
    {
        var text = QuestionTextBox.Text.Trim();
        if (text.Length == 0)
        {
            ToastService.Warning("متن سؤال را وارد کنید.");
            return;
        }
        var type = SelectedTag(QuestionTypeCombo, "rating");
        // Splits on both the ASCII comma and the Arabic comma, trims each part and drops empty
        // ones. For example, "a، b,,c" gives three options.
        var options = OptionsBox.Text.Split(new[] { ',', '،' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        // Choice questions need at least two options. For other types the parsed options are still
        // sent.
        if (type is "single_choice" or "multiple_choice" && options.Count < 2)
        {
            ToastService.Warning("برای سؤال گزینه‌ای حداقل دو گزینه وارد کنید.");
            return;
        }
        try
        {
            // Order is one more than the question count of the last loaded survey, or 1 if it
            // never loaded. Min and Max default to 1 and 5 when they don't parse and are sent for
            // every type. The same text fills both text fields.
            await _apiClient.AddSurveyQuestionAsync(_surveyId, new SurveyAdminQuestionCreate
            {
                QuestionText = text,
                QuestionTextFa = text,
                QuestionType = type,
                IsRequired = RequiredCheck.IsChecked == true,
                Order = (_survey?.Questions.Count ?? 0) + 1,
                MinValue = int.TryParse(MinBox.Text, out var min) ? min : 1,
                MaxValue = int.TryParse(MaxBox.Text, out var max) ? max : 5,
                Options = options,
            });
            // Inputs are cleared only after the server accepts the question. The survey is then
            // fetched again so numbering and counts update.
            QuestionTextBox.Clear();
            OptionsBox.Clear();
            _survey = await _apiClient.GetSurveyAsync(_surveyId);
            ApplySurvey(_survey);
        }
        catch (Exception ex)
        {
            ToastService.Error($"افزودن سؤال ناموفق بود: {ex.Message}");
        }
    }

    private async void DeleteQuestion_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button must carry the question in its Tag. Otherwise the click is ignored.
        if (sender is not Button { Tag: SurveyAdminQuestion question }) return;
        try
        {
            await _apiClient.DeleteSurveyQuestionAsync(_surveyId, question.Id);
            // The survey is reloaded so the remaining questions are renumbered and the counts
            // refresh.
            _survey = await _apiClient.GetSurveyAsync(_surveyId);
            ApplySurvey(_survey);
        }
        catch (Exception ex)
        {
            ToastService.Error($"حذف سؤال ناموفق بود: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds one batch request from the chosen audience mode. The subject therapist comes from
    /// TherapistCombo, where the general entry gives a null SubjectTherapistId.
    /// </summary>
    private async void SendSurvey_Click(object sender, RoutedEventArgs e)
    {
        var mode = AudienceMode;
        var dispatchTherapistId = (TherapistCombo.SelectedItem as TherapistChoice)?.Id;
        var request = new SurveyAdminBatchRequest { Mode = mode, SubjectTherapistId = dispatchTherapistId };
        // "clients" needs exactly one selected client, and "therapist_clients" needs a therapist
        // with an Id. Any other mode, such as "all_clients", is sent without id lists.
        if (mode == "clients")
        {
            if (ClientCombo.SelectedItem is not Client client)
            {
                ToastService.Warning("مراجع را انتخاب کنید.");
                return;
            }
            request.ClientIds = new() { client.Id };
        }
        else if (mode == "therapist_clients")
        {
            if (AudienceTherapistCombo.SelectedItem is not TherapistChoice therapist || therapist.Id is null)
            {
                ToastService.Warning("درمانگر گیرندگان را انتخاب کنید.");
                return;
            }
            request.TherapistIds = new() { therapist.Id.Value };
        }
        // The button stays disabled while the request runs, so repeated clicks cannot send a
        // second batch. `finally` enables it again.
        SendSurveyButton.IsEnabled = false;
        try
        {
            var result = await _apiClient.ScheduleSurveyResponsesBatchAsync(_surveyId, request);
            ShowSendResult(result);
            // The response list is reloaded so new invitations appear in the history.
            ApplyResponses(await _apiClient.GetSurveyResponsesAsync(_surveyId));
        }
        catch (Exception ex)
        {
            ToastService.Error($"ارسال نظرسنجی ناموفق بود: {ex.Message}");
        }
        finally
        {
            SendSurveyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds a multi-line summary. The first line gives the accepted SMS count and adds the
    /// created-invitation count only when the two differ; for example, Created 5 and SmsAccepted 3
    /// show both numbers. Then comes one line per skipped client, then the stop reason if any, then
    /// a note about checking delivery later.
    /// </summary>
    private void ShowSendResult(SurveyAdminBatchResult result)
    {
        var lines = new List<string>();
        lines.Add($"{PersianCalendarHelper.ToPersianDigits(result.SmsAccepted.ToString())} پیامک برای ارسال پذیرفته شد" + (result.Created == result.SmsAccepted ? string.Empty : $" — {PersianCalendarHelper.ToPersianDigits(result.Created.ToString())} دعوت ساخته شد"));
        foreach (var skipped in result.Skipped)
            lines.Add($"• {skipped.ClientName}: {skipped.Reason}");
        if (!string.IsNullOrWhiteSpace(result.StoppedReason))
            lines.Add(result.StoppedReason);
        lines.Add("رسیدن پیامک به گوشی دقایقی بعد در سوابق ارسال مشخص می‌شود.");
        SendResultText.Text = string.Join(Environment.NewLine, lines);
        SendResultText.Visibility = Visibility.Visible;
        // A success toast needs at least one accepted SMS. Otherwise the warning shows the stop
        // reason, or else the first skip reason, or else a generic message.
        if (result.SmsAccepted > 0)
            ToastService.Success($"نظرسنجی برای {PersianCalendarHelper.ToPersianDigits(result.SmsAccepted.ToString())} نفر ارسال شد.");
        else
            ToastService.Warning(result.StoppedReason ?? result.Skipped.FirstOrDefault()?.Reason ?? "هیچ پیامکی ارسال نشد.");
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Lets the window be dragged by its custom header, but only while the left button is held.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
