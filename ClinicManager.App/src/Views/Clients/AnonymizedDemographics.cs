/*
 * A record holding a client's demographic fields without identifying details.
 */
namespace ClinicManager.App.Views.Clients;

public record AnonymizedDemographics(
    string Gender,
    DateTime? BirthDate,
    string EducationLevel,
    string Occupation,
    string MaritalStatus,
    string ReferralSource);
