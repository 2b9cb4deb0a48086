namespace ClinicManager.Core.Help;

/// <summary>
/// The help pages that help content can be keyed by, with Fallback as the zero default value.
/// </summary>
public enum HelpPageKey
{
    Fallback = 0,

    Dashboard,
    Clients,
    ClinicalFiles,
    Sessions,
    Calendar,
    Packages,
    Debtors,
    Financial,
    Therapists,
    Personnel,
    Surveys,
    PsychTests,
    Workshops,
    Services,
    Campaigns,
    Letters,
    HeldChanges,
    MyAccount,
    Settings,

    /// <summary>
    /// FinanceFaq takes the value 20, after Settings at 19. Inserting a member earlier shifts every
    /// later number.
    /// </summary>
    FinanceFaq
}
