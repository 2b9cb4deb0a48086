/*
 * Enumerates eighteen pages; values follow declaration order, with Dashboard as 0 and the default.
 */
using System.Windows;

namespace ClinicManager.App.Views;

public enum AppPage
{
    Dashboard,
    Clients,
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
    Settings,
    MyAccount
}
