using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Workshops;

/// <summary>
/// One participant's certificate as a ready artboard: the workshop's text template (or the first
/// preset for its language) with its placeholders filled, its signatories, style and language,
/// drawn by <see cref="WorkshopCertificateArtboard"/>. The details dialog exports it; the
/// certificate settings dialog previews it.
/// </summary>
internal static class WorkshopCertificateReport
{
    internal static FrameworkElement Build(
        string holderFullName,
        Workshop workshop,
        string clinicName,
        byte[]? logo,
        string? certNo,
        DateTime issuedUtc,
        string facilitatorName)
    {
        var language = CertificateLanguages.Normalize(workshop.CertificateLanguage);
        var english = language == CertificateLanguages.English;

        var template = string.IsNullOrWhiteSpace(workshop.CertificateTemplate)
            ? CertificateTextPresets.ForLanguage(language).First().Template
            : workshop.CertificateTemplate!;

        // An English certificate carries the Gregorian date; the others the Jalali one.
        var dateText = english
            ? issuedUtc.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)
            : JalaliDate.Short(issuedUtc);

        var hours = workshop.TotalHours
            ?? Math.Round(workshop.TotalSessions * workshop.SessionDurationMinutes / 60m, 1);
        var hoursText = hours.ToString("0.#", CultureInfo.InvariantCulture);
        if (!english) hoursText = JalaliDate.ToPersianDigits(hoursText);

        var workshopTitle = english && !string.IsNullOrWhiteSpace(workshop.TitleEn) ? workshop.TitleEn! : workshop.Title;

        var body = template
            .Replace("{NAME}", holderFullName)
            .Replace("{WORKSHOP}", workshopTitle)
            .Replace("{FACILITATOR}", facilitatorName)
            .Replace("{HOURS}", hoursText)
            .Replace("{DATE}", dateText)
            .Replace("{CERT_NO}", certNo ?? string.Empty)
            .Replace("{CLINIC}", clinicName);

        var content = new WorkshopCertificateArtboard.Content(
            ParticipantName: holderFullName,
            WorkshopTitle: workshop.Title,
            ClinicName: clinicName,
            Logo: logo,
            CertificateNumber: certNo,
            DateText: dateText,
            FacilitatorName: facilitatorName,
            BodyLines: body.Replace("\r\n", "\n").Split('\n'),
            Signatories: WorkshopCertificateSignatories.Resolve(workshop, clinicName, facilitatorName),
            StyleId: workshop.CertificateVisualStyle,
            LanguageId: language,
            WorkshopTitleEn: workshop.TitleEn,
            LicenseNumber: workshop.CertificateLicenseNumber);

        return WorkshopCertificateArtboard.Build(content);
    }
}
