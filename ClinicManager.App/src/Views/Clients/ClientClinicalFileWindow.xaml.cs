namespace ClinicManager.App.Views.Clients;

using System.Collections.Generic;
using ClinicManager.Core.Helpers;

/// <summary>
/// One group of fields belonging to a single SOAP session.
/// </summary>
public record SoapEntry(
    string SessionLabel,
    IReadOnlyList<ClinicalFileTimeline.Field> Fields);
