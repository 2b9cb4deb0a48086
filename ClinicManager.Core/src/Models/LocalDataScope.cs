namespace ClinicManager.Core.Models;

/// <summary>
/// Policy for which data the local mirror holds for each role.
/// Therapists do not have a mirror of clinic-wide financial accounts.
/// </summary>
public static class LocalDataScope
{
    /// <summary>
    /// Only manager roles mirror clinic-wide data such as staff salaries and all therapist
    /// settlements.
    /// </summary>
    private static bool MirrorsWholeClinic(string role) =>
        RoleAccess.IsManagerRole(role);

    /// <summary>
    /// Expenses and daily cash closes follow financial-section access, which may reach beyond
    /// manager roles.
    /// </summary>
    public static bool HasClinicExpenses(string role) =>
        RoleAccess.CanAccessFinancialSection(role);

    public static bool HasStaffSalaries(string role) =>
        MirrorsWholeClinic(role);

    public static bool HasDailyCashCloses(string role) =>
        RoleAccess.CanAccessFinancialSection(role);

    public static bool HasAllTherapistSettlements(string role) =>
        MirrorsWholeClinic(role);

    /// <summary>
    /// Commissions are held by roles that can create payments, and also by "Therapist", compared
    /// case-sensitively.
    /// </summary>
    public static bool HasTherapistCommissions(string role) =>
        RoleAccess.CanCreatePayment(role) || role == "Therapist";

    /// <summary>
    /// A complete outflow needs all three sources, so financial access alone without manager scope
    /// is not enough.
    /// </summary>
    public static bool HasCompleteFinancialOutflow(string role) =>
        HasClinicExpenses(role) && HasStaffSalaries(role) && HasAllTherapistSettlements(role);
}
