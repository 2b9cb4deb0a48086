using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ClinicManager.Api;
using ClinicManager.App.Services;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Clients;

/// <summary>
/// The clinical report of one psychological test: shown in <see cref="PsychReportWindow"/> or
/// printed from the brief the clinic's server gives for the test instance.
/// </summary>
public static class PsychTestResultReport
{
    /// <summary>Opens the report window of the test for the signed-in user's role.</summary>
    public static Task ShowAsync(Client client, PsychTestRecord test)
    {
        var window = new PsychReportWindow(App.Current.GetService<IApiClient>(), test.Id, CurrentRole())
        {
            Title = "گزارش آزمون — " + test.DefinitionTitleFa + " — " + client.FullName,
            Owner = ActiveWindow()
        };
        window.ShowDialog();
        return Task.CompletedTask;
    }

    /// <summary>Reads the test's brief from the server and prints it.</summary>
    public static async Task PrintAsync(Client client, PsychTestRecord test)
    {
        var role = CurrentRole();
        if (!PsychReportPresentation.CanPrint(role))
        {
            ToastService.Warning("شما مجوز چاپ گزارش بالینی را ندارید.");
            return;
        }
        try
        {
            var brief = await App.Current.GetService<IApiClient>().GetPsychReportBriefAsync(test.Id);
            if (brief is null || !PsychReportContract.IsDisplayable(brief)) throw new InvalidDataException();
            PrintBrief(brief, role);
        }
        catch (Exception exception)
        {
            ToastService.Warning(PsychReportPresentation.FailureMessage(exception));
        }
    }

    /// <summary>
    /// Prints the brief's cards in their print form, then the signed clinical review and the
    /// approved interpretation when the report window would show them.
    /// </summary>
    public static void PrintBrief(PsychReportBrief brief, string role)
    {
        if (!PsychReportPresentation.CanPrint(role)) return;
        var doc = new FlowDocument
        {
            FlowDirection = FlowDirection.RightToLeft,
            FontFamily = new System.Windows.Media.FontFamily("Yekan Bakh, Tahoma"),
            PagePadding = new Thickness(40),
            ColumnWidth = double.PositiveInfinity
        };
        foreach (var card in PsychBriefCards.Brief(brief, forPrint: true))
            doc.Blocks.Add(new BlockUIContainer(card));
        foreach (var section in PsychReportWindow.ClinicalReviewSections(brief.ClinicalReview ?? brief.Full?.ClinicalReview))
            doc.Blocks.Add(new BlockUIContainer(PsychBriefCards.Section(section.Title, section.Paragraphs)));
        if (brief.Offer.Price > 0 && brief.Offer.State == "ready" && brief.Full is { ApprovedAt: not null } full)
        {
            foreach (var section in PsychReportWindow.ApprovedSections(full, includeClosing: false))
                doc.Blocks.Add(new BlockUIContainer(PsychBriefCards.Section(section.Title, section.Paragraphs)));
        }

        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        doc.PageHeight = dialog.PrintableAreaHeight;
        doc.PageWidth = dialog.PrintableAreaWidth;
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "گزارش آزمون");
    }

    private static string CurrentRole()
        => App.Current.GetService<IAuthService>().GetCurrentUser()?.Role ?? string.Empty;

    private static Window? ActiveWindow()
        => Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
}
