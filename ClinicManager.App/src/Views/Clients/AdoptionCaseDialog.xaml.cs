/*
 * Lets staff view, edit, save and print a client's adoption cases. Cases are loaded through the
 * adoption case service and shown one at a time in the text fields. On save, the fields are copied
 * back into the current case, with Persian digits turned into Latin ones and blank text turned
 * into null, and the list is then reloaded. Printing wraps the report text from AdoptionCaseReport
 * in a Letter and sends it to a PrintDialog at the paper size picked in the options dialog.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.App.Views.Letters;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Clients;

public partial class AdoptionCaseDialog : Window
{
    private readonly Client _client;
    private readonly IAdoptionCaseService _service;
    private AdoptionCase? _case;

    public AdoptionCaseDialog(Client client)
    {
        InitializeComponent();
        _client = client;
        _service = App.Current.GetService<IAdoptionCaseService>();
        ClientNameText.Text = $"مراجع: {client.FullName} ـ شماره پرونده: {PersianCalendarHelper.ToPersianDigits(client.FileNumber ?? "—")}";
        // Loading waits for the Loaded event, so the controls exist before the async fetch fills
        // them.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var cases = await _service.GetByClientAsync(_client.Id);
        CasesCombo.ItemsSource = cases;
        // If the client has no cases, an unsaved case is started with the client's file number as
        // its case number.
        _case = cases.FirstOrDefault() ?? new AdoptionCase { ClientId = _client.Id, CaseNumber = _client.FileNumber ?? string.Empty };
        // Setting the index raises CasesCombo_SelectionChanged, which sets _case to the same first
        // item again.
        if (cases.Count > 0) CasesCombo.SelectedIndex = 0;
        ShowCase();
    }

    private void ShowCase()
    {
        if (_case is null) return;
        CaseNumberText.Text = PersianCalendarHelper.ToPersianDigits(_case.CaseNumber);
        ChildNameText.Text = _case.ChildName;
        ApplicantsText.Text = _case.ApplicantNames;
        OrganizationText.Text = _case.ReferringOrganization;
        FamilyText.Text = _case.FamilyBackground;
        PsychologicalText.Text = _case.PsychologicalAssessment;
        SocialText.Text = _case.SocialAssessment;
        ActionsText.Text = _case.ActionsTaken;
        RecommendationText.Text = _case.Recommendation;
        // "closed" maps to index 2 and "review" to index 1. Any other status, including null,
        // shows as index 0.
        StatusCombo.SelectedIndex = _case.Status == "closed" ? 2 : _case.Status == "review" ? 1 : 0;
    }

    private void CasesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // New_Click clears the selection, and that lands here with no item, so the early return
        // keeps the new blank case in _case.
        if (CasesCombo.SelectedItem is not AdoptionCase item) return;
        _case = item;
        ShowCase();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        CasesCombo.SelectedItem = null;
        _case = new AdoptionCase { ClientId = _client.Id };
        ShowCase();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // _case is only null if Save runs before LoadAsync has finished.
            _case ??= new AdoptionCase { ClientId = _client.Id };
            // Case numbers are stored with Latin digits, for example "۱۲۳" becomes "123", and
            // ShowCase turns them back into Persian digits for display.
            _case.CaseNumber = ToLatinDigits(CaseNumberText.Text.Trim());
            _case.ChildName = NullIfBlank(ChildNameText.Text);
            _case.ApplicantNames = NullIfBlank(ApplicantsText.Text);
            _case.ReferringOrganization = NullIfBlank(OrganizationText.Text);
            _case.FamilyBackground = NullIfBlank(FamilyText.Text);
            _case.PsychologicalAssessment = NullIfBlank(PsychologicalText.Text);
            _case.SocialAssessment = NullIfBlank(SocialText.Text);
            _case.ActionsTaken = NullIfBlank(ActionsText.Text);
            _case.Recommendation = NullIfBlank(RecommendationText.Text);
            // The status comes from the selected item's Tag, and falls back to "open" when nothing
            // is selected or the item has no Tag.
            _case.Status = (StatusCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "open";
            await _service.SaveAsync(_case);
            // The reload selects the first case the service returns, which may not be the case
            // just saved.
            await LoadAsync();
            ToastService.Success("پرونده فرزندخواندگی ذخیره شد.");
        }
        catch (Exception ex)
        {
            // Any failure while saving or reloading is shown as its message only.
            MessageDialog.ShowError(ex.Message, "خطا");
        }
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_case is null) return;
        var choice = LetterPrintOptionsDialog.Show(this);
        if (choice is null) return;
        var clinicService = App.Current.GetService<IClinicService>();
        // If IClinicService is not available, clinic stays null and the letterhead falls back to
        // placeholder or empty values.
        var clinic = clinicService is null ? null : await clinicService.GetClinicAsync();
        var body = AdoptionCaseReport.BuildBody(_case, _client);
        var letter = new Letter
        {
            Title = "گزارش پرونده فرزندخواندگی",
            Body = body,
            LetterType = LetterType.Legal,
            Priority = LetterPriority.Urgent,
            RecipientName = _case.ReferringOrganization ?? "مرجع ذی\u200Cصلاح",
            SenderName = clinic?.Name ?? "کلینیک",
            CreatedAt = ClinicClock.Now
        };
        var dialog = new PrintDialog();
        dialog.PrintTicket.PageMediaSize = new PageMediaSize(choice.PaperSize);
        if (dialog.ShowDialog() != true) return;
        // The size is set again after the dialog closes, so the ticket uses the paper chosen in
        // the options dialog even if the user changed it in the system dialog.
        dialog.PrintTicket.PageMediaSize = new PageMediaSize(choice.PaperSize);
        // Sizes are in WPF units of 1/96 inch: A5 is 148 by 210 mm, giving 559.37 by 793.7, and
        // every other choice uses A4 at 210 by 297 mm, giving 793.7 by 1122.52.
        var width = choice.PaperSize == PageMediaSizeName.ISOA5 ? 559.37 : 793.7;
        var height = choice.PaperSize == PageMediaSizeName.ISOA5 ? 793.7 : 1122.52;
        var doc = LetterDetailDialog.BuildLetterDocument(letter, clinic?.Name ?? "کلینیک", clinic?.Address ?? "", clinic?.Phone ?? "", clinic?.Email ?? "", width, height, clinic?.LogoData, choice.IncludeLetterhead);
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "گزارش پرونده فرزندخواندگی");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Only the ten Persian digit characters are replaced, and all other characters are left as
    /// they are.
    /// </summary>
    private static string ToLatinDigits(string value) => value.Replace('۰', '0').Replace('۱', '1').Replace('۲', '2').Replace('۳', '3').Replace('۴', '4').Replace('۵', '5').Replace('۶', '6').Replace('۷', '7').Replace('۸', '8').Replace('۹', '9');
}
/// <summary>
/// Builds the plain-text report body with CRLF line breaks, using the same status mapping as the
/// dialog and a dash for each empty field.
/// </summary>
public static class AdoptionCaseReport
{
    public static string BuildBody(AdoptionCase item, Client client)
    {
        var status = item.Status == "closed" ? "مختومه" : item.Status == "review" ? "در حال بررسی" : "باز";
        return $"مشخصات مراجع: {client.FullName}\r\nشماره پرونده: {PersianCalendarHelper.ToPersianDigits(item.CaseNumber)}\r\nوضعیت: {status}\r\nنام کودک: {ValueOrDash(item.ChildName)}\r\nمتقاضی یا متقاضیان: {ValueOrDash(item.ApplicantNames)}\r\n\r\nپیشینه خانوادگی:\r\n{ValueOrDash(item.FamilyBackground)}\r\n\r\nارزیابی روان\u200Cشناختی:\r\n{ValueOrDash(item.PsychologicalAssessment)}\r\n\r\nارزیابی اجتماعی:\r\n{ValueOrDash(item.SocialAssessment)}\r\n\r\nاقدامات انجام\u200Cشده:\r\n{ValueOrDash(item.ActionsTaken)}\r\n\r\nجمع\u200Cبندی و پیشنهاد:\r\n{ValueOrDash(item.Recommendation)}";
    }
    /// <summary>
    /// Returns a dash for null, empty or whitespace-only text, and otherwise returns the text
    /// untrimmed.
    /// </summary>
    internal static string ValueOrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
}
