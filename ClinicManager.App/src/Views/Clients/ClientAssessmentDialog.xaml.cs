/*
 * Lets a permitted user view, edit, save and print a client's clinical assessment. The constructor
 * works out the current user's role and therapist id. If the role cannot view medical records, it
 * disables the form and never registers the load handler, so no assessment is read. Otherwise, on
 * Loaded, the stored assessment or a new blank one fills twelve text boxes. Save copies the boxes
 * back and persists them. Print copies the same boxes into a draft, gathers clinic branding and
 * session notes, builds the anonymized report and sends it to the chosen printer.
 */
using System.Windows;
using System.Windows.Documents;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Enums;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Clients
{
    /// <summary>
    /// فاز ۵.۲۳ — دیالوگ ارزیابی بالینی روانشناس.
    /// دسترسی مشاهده/ویرایش فقط برای مدیر و روان‌شناس بالینی (بند ۱۷.۱.۲۷ فاز ۵.۲۰/۵.۲۱)؛
    /// سایر نقش‌ها (منشی/حسابدار/مراجع) اصلاً نباید به این صفحه دسترسی داشته باشند.
    /// این کد دسترسی را در خود دیالوگ تأیید می‌کند.
    /// </summary>
    public partial class ClientAssessmentDialog
    {
        private readonly Client _client;
        private readonly IClientAssessmentService _service;
        /// <summary>
        /// This is set only when the current user is a therapist, so it stays null for other roles
        /// and for no signed-in user.
        /// </summary>
        private readonly int? _authorTherapistId;
        private readonly bool _canViewRecords;
        /// <summary>
        /// This stays null until LoadAsync runs. Afterwards it holds the stored record, or a new
        /// unsaved one, and after each save it holds the service's returned instance.
        /// </summary>
        private ClientAssessment? _assessment;

        public ClientAssessmentDialog(Client client)
        {
            InitializeComponent();
            _client = client;
            _service = App.Current.GetService<IClientAssessmentService>();
            var user = App.Current.GetService<IAuthService>()?.GetCurrentUser();
            _authorTherapistId = user?.IsTherapist == true ? user.RefId : null;

            ClientNameText.Text = client.FullName + " — شماره پرونده: " + client.DisplayFileNumber;

            // Dragging anywhere on the window moves it.
            MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

            // A missing user gives an empty role string, and that is passed to the role check like
            // any other role.
            _canViewRecords = Core.Models.RoleAccess.CanViewMedicalRecords(user?.Role ?? string.Empty);
            if (!_canViewRecords)
            {
                ShowStatus("شما دسترسی مشاهده یا ویرایش ارزیابی بالینی (محرمانه) را ندارید.", false);
                SaveButton.IsEnabled = false;
                PrintAuditButton.IsEnabled = false;
                SetBoxesEnabled(false);
                return;
            }

            // This is registered only after the access check passes, so denied users never trigger
            // a load.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            if (_service == null) return;
            // With no stored assessment, a new one is created for this client and kept in memory
            // until Save is clicked; its empty fields clear the boxes.
            _assessment = await _service.GetByClientAsync(_client.Id) ?? new ClientAssessment { ClientId = _client.Id };

            ChiefComplaintBox.Text = _assessment.ChiefComplaint;
            PresentIllnessBox.Text = _assessment.PresentIllness;
            PsychiatricHistoryBox.Text = _assessment.PsychiatricHistory;
            MedicalStatusBox.Text = _assessment.MedicalStatus;
            FamilyHistoryBox.Text = _assessment.FamilyHistory;
            DevelopmentalHistoryBox.Text = _assessment.DevelopmentalHistory;
            TestsResultsBox.Text = _assessment.TestsResults;
            MentalStatusExamBox.Text = _assessment.MentalStatusExam;
            DifferentialDiagnosisBox.Text = _assessment.DifferentialDiagnosis;
            FinalDiagnosisBox.Text = _assessment.FinalDiagnosis;
            FormulationBox.Text = _assessment.Formulation;
            TreatmentPlanBox.Text = _assessment.TreatmentPlan;
        }

        /// <summary>
        /// Blank or whitespace text becomes null, so empty boxes are stored as null and the report
        /// then skips them.
        /// </summary>
        private static string? Trimmed(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_service == null) return;
            _assessment ??= new ClientAssessment { ClientId = _client.Id };

            _assessment.ChiefComplaint = Trimmed(ChiefComplaintBox.Text);
            _assessment.PresentIllness = Trimmed(PresentIllnessBox.Text);
            _assessment.PsychiatricHistory = Trimmed(PsychiatricHistoryBox.Text);
            _assessment.MedicalStatus = Trimmed(MedicalStatusBox.Text);
            _assessment.FamilyHistory = Trimmed(FamilyHistoryBox.Text);
            _assessment.DevelopmentalHistory = Trimmed(DevelopmentalHistoryBox.Text);
            _assessment.TestsResults = Trimmed(TestsResultsBox.Text);
            _assessment.MentalStatusExam = Trimmed(MentalStatusExamBox.Text);
            _assessment.DifferentialDiagnosis = Trimmed(DifferentialDiagnosisBox.Text);
            _assessment.FinalDiagnosis = Trimmed(FinalDiagnosisBox.Text);
            _assessment.Formulation = Trimmed(FormulationBox.Text);
            _assessment.TreatmentPlan = Trimmed(TreatmentPlanBox.Text);
            // The author is only overwritten when the current user is a therapist with a positive
            // id; otherwise any existing TherapistId is kept.
            if (_authorTherapistId.HasValue && _authorTherapistId.Value > 0)
                _assessment.TherapistId = _authorTherapistId;

            try
            {
                // Keeping the returned instance means later saves act on the saved record.
                _assessment = await _service.SaveAsync(_assessment);
                ShowStatus("✓ ارزیابی ذخیره شد.", true);
            }
            catch (Exception ex)
            {
                ShowStatus($"خطا در ذخیره: {ex.Message}", false);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private async void PrintAudit_Click(object sender, RoutedEventArgs e)
        {
            if (!_canViewRecords) return;
            // When an assessment was loaded, draft is that same object, so on-screen edits are
            // copied into it in memory even though nothing is saved here.
            var draft = _assessment ?? new ClientAssessment { ClientId = _client.Id };
            draft.ChiefComplaint = Trimmed(ChiefComplaintBox.Text);
            draft.PresentIllness = Trimmed(PresentIllnessBox.Text);
            draft.PsychiatricHistory = Trimmed(PsychiatricHistoryBox.Text);
            draft.MedicalStatus = Trimmed(MedicalStatusBox.Text);
            draft.FamilyHistory = Trimmed(FamilyHistoryBox.Text);
            draft.DevelopmentalHistory = Trimmed(DevelopmentalHistoryBox.Text);
            draft.TestsResults = Trimmed(TestsResultsBox.Text);
            draft.MentalStatusExam = Trimmed(MentalStatusExamBox.Text);
            draft.DifferentialDiagnosis = Trimmed(DifferentialDiagnosisBox.Text);
            draft.FinalDiagnosis = Trimmed(FinalDiagnosisBox.Text);
            draft.Formulation = Trimmed(FormulationBox.Text);
            draft.TreatmentPlan = Trimmed(TreatmentPlanBox.Text);

            // نام کلینیک و لوگوی پویا (فاز ۵.۱۹) — به همین ترتیب «گزارش جلسه» پرونده/شروع
            string clinicName = "کلینیک";
            byte[]? logo = null;
            // If the clinic lookup fails or returns nothing, the report uses the default name and
            // no logo.
            try
            {
                var clinicService = App.Current.GetService<IClinicService>();
                var clinic = clinicService != null ? await clinicService.GetClinicAsync() : null;
                if (clinic != null)
                {
                    if (!string.IsNullOrWhiteSpace(clinic.Name)) clinicName = clinic.Name!;
                    logo = clinic.LogoData;
                }
            }
            catch { }

            try
            {
                // گردآوری خلاصه جلسات + یادداشت‌هایشان (به همان ترتیب تاریخچه)
                var soap = new List<SoapEntry>();
                var sessionService = App.Current.GetService<ISessionService>();
                var noteService = App.Current.GetService<ISessionNoteService>();
                if (sessionService != null && noteService != null)
                {
                    var all = await sessionService.GetByClientAsync(_client.Id);
                    var sessions = all.ToList();
                    var notes = new Dictionary<int, SessionNote>();
                    // Notes are fetched one awaited call at a time, only for sessions not marked
                    // deleted. The dictionary is keyed by session id.
                    foreach (var s in sessions.Where(x => !x.IsDeleted))
                    {
                        var note = await noteService.GetBySessionAsync(s.Id);
                        if (note != null) notes[s.Id] = note;
                    }
                    // The full session list and the note map go to the timeline builder, and each
                    // entry it returns becomes one labeled block with its session number and date
                    // in Persian digits.
                    foreach (var entry in ClinicalFileTimeline.Build(sessions, notes))
                    {
                        var label = "جلسه " + PersianCalendarHelper.ToPersianDigits(entry.SessionNumber) + " — " +
                            PersianCalendarHelper.FormatShortDate(entry.SessionDate);
                        soap.Add(new SoapEntry(label, entry.Fields));
                    }
                }

                // Only gender, birth date, education, occupation, marital status and referral
                // source are passed on; the name and file number shown in the dialog header are
                // not. An unknown referral source shows as a dash.
                var info = new AnonymizedDemographics(
                    _client.GenderDisplay, _client.BirthDate,
                    ClinicOptions.EducationDisplay(_client.EducationLevel), _client.Occupation, _client.MaritalStatus,
                    ClinicOptions.DisplayOf(ClinicOptions.ReferralSources, _client.ReferralSource, "—"));

                var doc = AnonymizedRecordReport.Build(info, clinicName, logo, draft, soap);

                var dialog = new System.Windows.Controls.PrintDialog();
                if (dialog.ShowDialog() == true)
                {
                    // The page size comes from the selected printer's printable area before
                    // pagination, so the flow document lays out to that paper. If the dialog is
                    // cancelled, nothing is printed.
                    doc.PageHeight = dialog.PrintableAreaHeight;
                    doc.PageWidth = dialog.PrintableAreaWidth;
                    dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "فرم بازرسی بهزیستی");
                }
            }
            catch (Exception ex)
            {
                ShowStatus($"خطا در چاپ: {ex.Message}", false);
            }
        }

        /// <summary>
        /// These are the same twelve boxes that LoadAsync fills and that Save and Print read.
        /// </summary>
        private void SetBoxesEnabled(bool enabled)
        {
            foreach (var box in new[] { ChiefComplaintBox, PresentIllnessBox, PsychiatricHistoryBox, MedicalStatusBox,
                FamilyHistoryBox, DevelopmentalHistoryBox, TestsResultsBox, MentalStatusExamBox, DifferentialDiagnosisBox,
                FinalDiagnosisBox, FormulationBox, TreatmentPlanBox })
            {
                box.IsEnabled = enabled;
            }
        }

        private void ShowStatus(string message, bool success = false)
        {
            StatusText.Text = message;
            // Picks the success or danger brush from the window's resources based on the flag.
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "SuccessBrush" : "DangerBrush");
            StatusText.Visibility = Visibility.Visible;
        }
    }
}
