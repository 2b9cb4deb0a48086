/*
 * A window for writing or editing the clinical note of one therapy session. The constructor fills
 * the session header and, when an existing note is given, copies its fields into the controls. A
 * Loaded handler adds a clinical-images panel only for roles allowed to view medical records.
 * Save_Click reads the controls back into either the passed note object itself or a new one,
 * stores multi-selections as JSON string lists, and sends it to the note service. Callers read
 * NoteSaved and ResultNote after the dialog closes.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Controls;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Therapists;

/// <summary>
/// دیالوگ ثبت و ویرایش یادداشت جلسه درمان.
/// پشتیبانی از قالب‌های بالینی SOAP/DAP/BIRP/آزاد
/// و ذخیره‌سازی پیش‌نویس و نهایی.
/// </summary>
public partial class SessionNoteDialog : Window
{
    /// <summary>
    /// Service that persists the note in Save_Click; its returned note becomes ResultNote.
    /// </summary>
    private readonly ISessionNoteService _service;
    private readonly Session _session;
    /// <summary>
    /// Null when creating a new note. When set, Save_Click writes into this same instance rather
    /// than a copy.
    /// </summary>
    private readonly SessionNote? _existingNote;

    /// <summary>
    /// Set only after the service call succeeds, so callers can tell a save from a cancel or a
    /// failed save.
    /// </summary>
    public bool NoteSaved { get; private set; } = false;
    public SessionNote? ResultNote { get; private set; }

    /// <summary>
    /// InitializeComponent must run first, because InitializeDialog writes into the named controls
    /// it creates.
    /// </summary>
    public SessionNoteDialog(ISessionNoteService service, Session session, SessionNote? existingNote = null)
    {
        InitializeComponent();

        _service = service;
        _session = session;
        _existingNote = existingNote;

        InitializeDialog();

        // The client's clinical images are shown only to users allowed to view medical records.
        Loaded += async (_, _) =>
        {
            var currentUser = App.Current.GetService<IAuthService>().GetCurrentUser();
            // A missing user or role becomes an empty string, which goes to the same role check.
            if (!RoleAccess.CanViewMedicalRecords(currentUser?.Role ?? string.Empty))
            {
                return;
            }

            try
            {
                // Uses the client already attached to the session and only asks the client service
                // when it is null. If neither gives a client, the exception is caught below and
                // shown in the host.
                var client = _session.Client ??
                    await App.Current.GetService<IClientService>().GetByIdAsync(_session.ClientId)
                    ?? throw new InvalidOperationException("مراجع جلسه پیدا نشد.");
                // The two null arguments are passed to the panel's constructor as given.
                var images = new ClinicalImagesPanel(client, _session, null, null);
                ClinicalImagesHost.Visibility = Visibility.Visible;
                ClinicalImagesHost.Child = images;
            }
            catch (Exception exception)
            {
                // The host is made visible on failure too, so the error text takes the place of
                // the images.
                ClinicalImagesHost.Visibility = Visibility.Visible;
                ClinicalImagesHost.Child = new TextBlock
                {
                    Text = $"دریافت تصاویر ممکن نشد: {exception.Message}",
                    TextWrapping = TextWrapping.Wrap,
                };
            }
        };
    }

    /// <summary>
    /// Fills the read-only session header, then the editable fields when editing.
    /// </summary>
    private void InitializeDialog()
    {
        // Session Info
        ClientNameText.Text = _session.Client?.FullName ?? "نامشخص";
        SessionDurationText.Text = $"{_session.DurationMinutes} دقیقه";
        SessionNumberText.Text = $"جلسه {_session.SessionNumber}";

        // Formats the session date in the Persian calendar as year/month/day. D2 zero-pads month
        // and day, so month 7 shows as 07.
        var persianCal = new PersianCalendar();
        var formattedDate = $"{persianCal.GetYear(_session.SessionDate)}/{persianCal.GetMonth(_session.SessionDate):D2}/{persianCal.GetDayOfMonth(_session.SessionDate):D2}";
        SessionDateText.Text = formattedDate;
        SessionInfoText.Text = $"جلسه {_session.SessionNumber} - {formattedDate}";

        // Load existing note if editing
        if (_existingNote != null)
        {
            LoadExistingNote(_existingNote);
        }
    }

    /// <summary>
    /// Maps each stored note field onto its control. The JSON fields are expected to hold arrays of
    /// strings matching the check box and combo box Tags.
    /// </summary>
    private void LoadExistingNote(SessionNote note)
    {
        // Note Format
        switch (note.NoteFormat)
        {
            // A format string other than these four changes no radio button, so the selection
            // stays as the layout set it.
            case "SOAP":
                SoapRadio.IsChecked = true;
                break;
            case "DAP":
                DapRadio.IsChecked = true;
                break;
            case "BIRP":
                BirpRadio.IsChecked = true;
                break;
            case "FREE":
                FreeRadio.IsChecked = true;
                break;
        }

        // Text Fields
        SubjectiveTextBox.Text = note.Subjective ?? "";
        ObjectiveTextBox.Text = note.Objective ?? "";
        AssessmentTextBox.Text = note.Assessment ?? "";
        PlanTextBox.Text = note.Plan ?? "";
        HomeworkTextBox.Text = note.Homework ?? "";
        AdditionalNotesTextBox.Text = note.AdditionalNotes ?? "";

        // ComboBoxes
        SelectComboBoxByTag(MoodStateComboBox, note.MoodState ?? "normal");
        SelectComboBoxByTag(CooperationComboBox, note.CooperationLevel ?? "good");

        // Progress Rating
        if (note.ProgressRating.HasValue)
        {
            // Without a stored rating, the numeric control keeps its starting value, and
            // Save_Click will still write that value back.
            ProgressRatingNumeric.Value = note.ProgressRating.Value;
        }

        // Next Session Date
        NextSessionDatePicker.SelectedDate = note.NextSessionDate;

        // Reported Emotions (JSON)
        if (!string.IsNullOrEmpty(note.ReportedEmotions))
        {
            // Deserialization produces strings that SetCheckBoxes compares against each check box
            // Tag.
            var emotions = JsonSerializer.Deserialize<List<string>>(note.ReportedEmotions);
            SetCheckBoxes(EmotionsPanel, emotions);
        }

        // Alert Symptoms (JSON)
        if (!string.IsNullOrEmpty(note.AlertSymptoms))
        {
            var symptoms = JsonSerializer.Deserialize<List<string>>(note.AlertSymptoms);
            SetCheckBoxes(AlertSymptomsPanel, symptoms);
        }

        // Interventions Used (JSON)
        if (!string.IsNullOrEmpty(note.InterventionsUsed))
        {
            var interventions = JsonSerializer.Deserialize<List<string>>(note.InterventionsUsed);
            SetCheckBoxes(InterventionsPanel, interventions);
        }

        // Diagnosis Codes (JSON)
        if (!string.IsNullOrEmpty(note.DiagnosisCodes))
        {
            var codes = JsonSerializer.Deserialize<List<string>>(note.DiagnosisCodes);
            // Only the first stored diagnosis code is shown, since the dialog offers a single
            // diagnosis combo box.
            if (codes?.Count > 0)
            {
                SelectComboBoxByTag(DiagnosisComboBox, codes[0]);
            }
        }

        // Save as draft
        SaveAsDraftCheckBox.IsChecked = note.IsDraft;
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose Tag text equals the given tag. Items that are not
    /// ComboBoxItem are skipped.
    /// </summary>
    private void SelectComboBoxByTag(ComboBox comboBox, string tag)
    {
        foreach (var item in comboBox.Items)
        {
            if (item is ComboBoxItem comboBoxItem &&
                comboBoxItem.Tag?.ToString() == tag)
            {
                comboBox.SelectedItem = comboBoxItem;
                break;
            }
        }
    }

    /// <summary>
    /// A null list leaves every box untouched. Otherwise each tagged check box is set to checked or
    /// unchecked, so boxes whose tag is absent from the list are cleared.
    /// </summary>
    private void SetCheckBoxes(Panel panel, List<string>? values)
    {
        if (values == null) return;

        foreach (var child in panel.Children)
        {
            if (child is CheckBox checkBox && checkBox.Tag != null)
            {
                var tag = checkBox.Tag.ToString();
                checkBox.IsChecked = tag != null && values.Contains(tag);
            }
        }
    }

    /// <summary>
    /// Collects the Tag text of checked, tagged check boxes, in panel child order. This is the
    /// reverse of SetCheckBoxes.
    /// </summary>
    private List<string> GetCheckedValues(Panel panel)
    {
        var values = new List<string>();
        foreach (var child in panel.Children)
        {
            if (child is CheckBox checkBox && checkBox.IsChecked == true && checkBox.Tag != null)
            {
                values.Add(checkBox.Tag.ToString()!);
            }
        }
        return values;
    }

    /// <summary>
    /// Returns null when nothing is selected or the selected item has no Tag; Save_Click stores
    /// that null as is.
    /// </summary>
    private string? GetComboBoxSelectedTag(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem item && item.Tag != null)
        {
            return item.Tag.ToString();
        }
        return null;
    }

    /// <summary>
    /// Falls back to SOAP when no radio is checked, so the note always gets one of the four format
    /// codes.
    /// </summary>
    private string GetSelectedNoteFormat()
    {
        if (SoapRadio.IsChecked == true) return "SOAP";
        if (DapRadio.IsChecked == true) return "DAP";
        if (BirpRadio.IsChecked == true) return "BIRP";
        if (FreeRadio.IsChecked == true) return "FREE";
        return "SOAP";
    }

    /// <summary>
    /// Relabels the four shared text boxes for the chosen format. The same fields hold every
    /// format, so switching never moves text between boxes.
    /// </summary>
    private void NoteFormat_Changed(object sender, RoutedEventArgs e)
    {
        var format = GetSelectedNoteFormat();

        // Update labels based on note format
        switch (format)
        {
            case "SOAP":
                SubjectiveLabel.Text = "S | گزارش ذهنی (Subjective)";
                ObjectiveLabel.Text = "O | مشاهدات عینی (Objective)";
                AssessmentLabel.Text = "A | ارزیابی (Assessment)";
                PlanLabel.Text = "P | برنامه (Plan)";
                break;
            case "DAP":
                SubjectiveLabel.Text = "D | داده‌ها (Data)";
                // DAP has no separate objective section, so the label is blanked while the box
                // itself remains.
                ObjectiveLabel.Text = "";
                AssessmentLabel.Text = "A | ارزیابی (Assessment)";
                PlanLabel.Text = "P | برنامه (Plan)";
                break;
            case "BIRP":
                SubjectiveLabel.Text = "B | رفتار (Behavior)";
                ObjectiveLabel.Text = "I | مداخله (Intervention)";
                AssessmentLabel.Text = "R | پاسخ (Response)";
                PlanLabel.Text = "P | برنامه (Plan)";
                break;
            case "FREE":
                SubjectiveLabel.Text = "گزارش جلسه";
                ObjectiveLabel.Text = "مشاهدات";
                AssessmentLabel.Text = "ارزیابی";
                PlanLabel.Text = "برنامه";
                break;
        }
    }

    /// <summary>
    /// Reuses _existingNote when editing; otherwise it builds a new note tied to this session and
    /// therapist, with a fresh LocalId and creation time.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The overlay and the disabled button block a second click while the await runs. The
        // finally block restores both on success and on failure.
        LoadingOverlay.Visibility = Visibility.Visible;
        SaveButton.IsEnabled = false;

        try
        {
            // Create or update note
            var note = _existingNote ?? new SessionNote
            {
                SessionId = _session.Id,
                TherapistId = _session.TherapistId,
                LocalId = Guid.NewGuid(),
                CreatedAt = ClinicClock.Now
            };

            // Note Format
            note.NoteFormat = GetSelectedNoteFormat();

            // Text Fields
            note.Subjective = string.IsNullOrWhiteSpace(SubjectiveTextBox.Text) ? null : SubjectiveTextBox.Text.Trim();
            note.Objective = string.IsNullOrWhiteSpace(ObjectiveTextBox.Text) ? null : ObjectiveTextBox.Text.Trim();
            note.Assessment = string.IsNullOrWhiteSpace(AssessmentTextBox.Text) ? null : AssessmentTextBox.Text.Trim();
            note.Plan = string.IsNullOrWhiteSpace(PlanTextBox.Text) ? null : PlanTextBox.Text.Trim();
            note.Homework = string.IsNullOrWhiteSpace(HomeworkTextBox.Text) ? null : HomeworkTextBox.Text.Trim();
            note.AdditionalNotes = string.IsNullOrWhiteSpace(AdditionalNotesTextBox.Text) ? null : AdditionalNotesTextBox.Text.Trim();

            // ComboBoxes
            note.MoodState = GetComboBoxSelectedTag(MoodStateComboBox);
            note.CooperationLevel = GetComboBoxSelectedTag(CooperationComboBox);

            // Numeric
            note.ProgressRating = (int)ProgressRatingNumeric.Value;

            // Date
            note.NextSessionDate = NextSessionDatePicker.SelectedDate;

            // Multi-select (JSON)
            var emotions = GetCheckedValues(EmotionsPanel);
            // An empty selection is stored as null rather than "[]", matching LoadExistingNote,
            // which skips null or empty strings.
            note.ReportedEmotions = emotions.Count > 0 ? JsonSerializer.Serialize(emotions) : null;

            var symptoms = GetCheckedValues(AlertSymptomsPanel);
            note.AlertSymptoms = symptoms.Count > 0 ? JsonSerializer.Serialize(symptoms) : null;

            var interventions = GetCheckedValues(InterventionsPanel);
            note.InterventionsUsed = interventions.Count > 0 ? JsonSerializer.Serialize(interventions) : null;

            // Diagnosis
            var diagnosis = GetComboBoxSelectedTag(DiagnosisComboBox);
            // When no diagnosis is selected, DiagnosisCodes is not assigned, so an edited note
            // keeps whatever codes it already had.
            if (!string.IsNullOrEmpty(diagnosis))
            {
                note.DiagnosisCodes = JsonSerializer.Serialize(new List<string> { diagnosis });
            }

            // Draft status
            note.IsDraft = SaveAsDraftCheckBox.IsChecked == true;
            if (!note.IsDraft)
            {
                // ??= records the first finalization time only, so saving an already-final note
                // again keeps its original FinalizedAt.
                note.FinalizedAt ??= ClinicClock.Now;
            }

            note.UpdatedAt = ClinicClock.Now;

            // Save
            ResultNote = await _service.SaveAsync(note);
            NoteSaved = true;

            ToastService.Success(note.IsDraft ? "پیش‌نویس گزارش ذخیره شد." : "گزارش جلسه با موفقیت ثبت شد.");
            // DialogResult is set only on success. On an exception the dialog stays open with the
            // user's input intact.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure, from the controls or the service, is shown to the user and NoteSaved
            // stays false.
            MessageDialog.ShowError($"خطا در ذخیره گزارش: {ex.Message}", "خطا");
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Closes with a false result. Nothing is saved, and NoteSaved and ResultNote keep their
    /// values.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Same outcome as Cancel_Click, for the window's close button.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
