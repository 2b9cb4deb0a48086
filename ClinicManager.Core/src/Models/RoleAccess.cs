using System;
using System.Collections.Generic;
using System.Linq;

namespace ClinicManager.Core.Models
{
    /// <summary>
    /// Maps stored role strings to menu lists and Can* policies. Every check normalizes the role
    /// first, so aliases like "manager" or "internal-manager" get Admin permissions. Custom roles
    /// gain access only through named section keys, and a policy that never calls CustomHasSection
    /// always denies Custom.
    /// </summary>
    public static class RoleAccess
    {
        /// <summary>
        /// GetMenusForRole returns these arrays by reference, so callers must not modify their
        /// contents; a write would change the menus for every user of that role. Menu names are
        /// PascalCase and differ from the lowercase section keys.
        /// </summary>
        public static readonly string[] AdminMenus =
        {
            "Dashboard", "Clients", "ClinicalFiles", "Sessions", "Calendar", "Packages", "Debtors",
            "Therapists", "Personnel", "Services", "Workshops", "Campaigns", "Surveys",
            "PsychTests", "Letters", "Settings", "MyAccount"
        };

        public static readonly string[] TherapistMenus =
        {
            "Clients", "ClinicalFiles", "Sessions", "Calendar",
            "PsychTests", "MyAccount"
        };

        public static readonly string[] SecretaryMenus =
        {
            "Clients", "Sessions", "Calendar", "Packages", "Debtors",
            "Services", "Workshops", "Campaigns", "Letters", "MyAccount"
        };

        public static readonly string[] TechManagerMenus =
        {
            "Dashboard", "Clients", "ClinicalFiles", "Surveys", "PsychTests", "Settings", "MyAccount"
        };

        /// <summary>
        /// Normalizes a stored role to the canonical value used everywhere in the
        /// app. Admin-ish roles (Admin, InternalManager, clinic_manager, manager)
        /// all map to the single "Admin" value.
        /// </summary>
        public static string NormalizeRole(string role)
        {
            // Legacy roles (ServiceStaff, Custodian, ContentManager) are treated as Custom.
            string trimmed = (role ?? string.Empty).Trim();
            // Matched case-sensitively before lowercasing, so "servicestaff" misses this branch
            // and reaches the default arm, which returns the trimmed text unchanged.
            if (trimmed == "ServiceStaff" || trimmed == "Custodian" || trimmed == "ContentManager")
                return "Custom";

            // Hyphens become underscores, so "clinic-manager" and "clinic_manager" hit the same
            // arm.
            var normalized = trimmed.Replace("-", "_").ToLowerInvariant();
            // Unknown roles come back trimmed but otherwise as stored, so they match no canonical
            // name, get no menus and fail every Can* check. Null or blank input yields the empty
            // string.
            return normalized switch
            {
                "admin" or "manager" or "clinic_manager" or "internalmanager" or "internal_manager" => "Admin",
                "therapist" or "counselor" or "psychologist" or "psychiatrist" => "Therapist",
                "other" or "secretary" or "reception" or "receptionist" => "Secretary",
                "technicalmanager" or "technical_manager" => "TechnicalManager",
                "custom" => "Custom",
                _ => trimmed
            };
        }



        /// <summary>
        /// Uses the current user's sections for Custom roles.
        /// Callers that have the user's allowed sections should use the overload
        /// below instead.
        /// </summary>
        public static bool HasMenuAccess(string role, string menuName)
        {
            // For Custom roles the result depends on the last SetCurrentUserSections call.
            return GetMenusForRole(role).Contains(menuName);
        }

        public static string[] GetMenusForRole(string role)
        {
            // Custom resolves against the static section list rather than an argument. Callers
            // holding the user's own section JSON should use the two-argument overload.
            return NormalizeRole(role) switch
            {
                "Admin" => AdminMenus,
                "Therapist" => TherapistMenus,
                "Secretary" => SecretaryMenus,
                "TechnicalManager" => TechManagerMenus,
                "Custom" => ClinicSections.MenusFor(CurrentUserSections),
                _ => Array.Empty<string>()
            };
        }

        // ─── Custom-role support ──────────────────────────────────────────────
        // Custom roles don't have a fixed permission set: what they can see/do
        // depends on the section keys the user was assigned. SetCurrentUserSections()
        // stores them so the synchronous Can*() guards below can check them
        // without a DB lookup.
        private static IReadOnlyList<string> _currentUserSections = Array.Empty<string>();
        /// <summary>
        /// Shared by the whole process, not held per user. It is empty until SetCurrentUserSections
        /// runs and keeps the previous value until that method is called again.
        /// </summary>
        public static IReadOnlyList<string> CurrentUserSections => _currentUserSections;

        public static void SetCurrentUserSections(string? allowedSectionsJson)
        {
            // Replaces the whole list. It must run for the current user before any Can* check for
            // a Custom role, or the check sees another user's sections.
            _currentUserSections = ClinicSections.Parse(allowedSectionsJson);
        }

        public static bool IsCustomRole(string role) => NormalizeRole(role) == "Custom";

        /// <summary>True if the role is Custom and the current user's sections contain this key.</summary>
        public static bool CustomHasSection(string role, string sectionKey)
            => IsCustomRole(role) && _currentUserSections.Contains(sectionKey);

        /// <summary>Menu list resolved against an explicit section set for Custom roles.</summary>
        public static string[] GetMenusForRole(string role, string? allowedSectionsJson)
        {
            // Non-Custom roles ignore allowedSectionsJson entirely. For Custom roles the static
            // section list is neither read nor changed here.
            if (NormalizeRole(role) != "Custom")
                return GetMenusForRole(role);
            return ClinicSections.MenusFor(ClinicSections.Parse(allowedSectionsJson));
        }

        public static bool HasMenuAccess(string role, string? allowedSectionsJson, string menuName)
            => GetMenusForRole(role, allowedSectionsJson).Contains(menuName);

        /// <summary>
        /// Admin after normalization, so every admin alias counts as manager for each check built
        /// on this.
        /// </summary>
        public static bool IsManagerRole(string role) => NormalizeRole(role) == "Admin";
        public static bool CanUseClinicAssistant(string role) => IsManagerRole(role);
        public static bool IsReceptionRole(string role) => NormalizeRole(role) == "Secretary";
        public static bool IsTherapistRole(string role) => NormalizeRole(role) == "Therapist";
        public static bool IsTechnicalManagerRole(string role) => NormalizeRole(role) == "TechnicalManager";

        /// <summary>
        /// Custom roles are excluded here even when they have sections granted.
        /// </summary>
        public static bool CanViewHeldChanges(string role) => IsManagerRole(role) || IsReceptionRole(role);

        /// <summary>True if the client roster should be fetched unrestricted. A Custom
        /// role reaches this by having the 'clients' section granted.</summary>
        public static bool CanViewAllClients(string role) => IsManagerRole(role) || IsReceptionRole(role) || IsTechnicalManagerRole(role) || CustomHasSection(role, "clients");

        /// <summary>Creating a new client record. A Custom role reaches this
        /// by having the 'clients' section granted.</summary>
        public static bool CanCreateClient(string role) => IsManagerRole(role) || IsReceptionRole(role) || CustomHasSection(role, "clients");

        /// <summary>Edit an existing client's identity card. A Custom role reaches this
        /// by having the 'clients' section granted; Therapist is excluded.</summary>
        public static bool CanEditClient(string role) => IsManagerRole(role) || IsReceptionRole(role) || CustomHasSection(role, "clients");

        /// <summary>Whole-client deletion is manager-only.</summary>
        public static bool CanDeleteClient(string role) => IsManagerRole(role);

        /// <summary>ClinicalFiles page: read cases/forms/documents/prescriptions.</summary>
        public static bool CanViewMedicalRecords(string role) => IsManagerRole(role) || IsTherapistRole(role) || IsTechnicalManagerRole(role);

        /// <summary>ClinicalFiles page: create/edit/delete case content.</summary>
        public static bool CanEditMedicalRecords(string role) => IsManagerRole(role) || IsTherapistRole(role);

        /// <summary>Sensitive client data — phone numbers are hidden from Secretary.</summary>
        public static bool CanSeeClientPhone(string role) => IsManagerRole(role) || IsTechnicalManagerRole(role);

        // Same roles that can see client phone numbers.
        public static bool CanPrintClinicalRecord(string role) => CanSeeClientPhone(role);

        /// <summary>Psychological tests — assigning a test / editing its questions.
        /// Manager, Therapist and Technical Manager.</summary>
        public static bool CanAssignPsychTests(string role) => IsManagerRole(role) || IsTherapistRole(role) || IsTechnicalManagerRole(role);

        /// <summary>Psychological test results — see CanAssignPsychTests.</summary>
        public static bool CanControlPsychTestResults(string role) => CanAssignPsychTests(role);

        /// <summary>Admin, Technical Manager, Reception, or a Custom role with the 'sessions' section.</summary>
        public static bool CanViewAllSessions(string role) => IsManagerRole(role) || IsTechnicalManagerRole(role) || IsReceptionRole(role) || CustomHasSection(role, "sessions");

        /// <summary>
        /// Therapists may create sessions but are absent from CanViewAllSessions, so they create
        /// without access to the unrestricted session list.
        /// </summary>
        public static bool CanCreateSession(string role) => IsManagerRole(role) || IsTherapistRole(role) || IsTechnicalManagerRole(role) || IsReceptionRole(role) || CustomHasSection(role, "sessions");

        /// <summary>Deleting a session — Manager or Reception only.</summary>
        public static bool CanDeleteSession(string role) => IsManagerRole(role) || IsReceptionRole(role);

        /// <summary>Re-record a session's money after a mis-operation.
        /// Manager or Reception only.</summary>
        public static bool CanCorrectBookingMoney(string role) => IsManagerRole(role) || IsReceptionRole(role);

        /// <summary>Correcting a session's money figures/discount.</summary>
        public static bool CanEditSessionFinancials(string role) => IsManagerRole(role) || IsReceptionRole(role) || IsTechnicalManagerRole(role);

        /// <summary>Editing a session's clinical-note fields, or saving/sending
        /// its SessionNote.</summary>
        public static bool CanEditSessionClinicalNotes(string role) => IsManagerRole(role) || IsTherapistRole(role);

        /// <summary>Manager, Reception, Technical Manager, or a Custom role with the
        /// 'financial' section.</summary>
        public static bool CanCreatePayment(string role) => IsManagerRole(role) || IsReceptionRole(role) || IsTechnicalManagerRole(role) || CustomHasSection(role, "financial");

        /// <summary>
        /// Identical gate to CanCreatePayment and CanAccessFinancialSection.
        /// </summary>
        public static bool CanViewAllPayments(string role) => IsManagerRole(role) || IsReceptionRole(role) || IsTechnicalManagerRole(role) || CustomHasSection(role, "financial");

        /// <summary>
        /// Technical Manager and Custom roles can record payments but cannot forgive debt.
        /// </summary>
        public static bool CanForgiveDebt(string role) => IsManagerRole(role) || IsReceptionRole(role);

        /// <summary>Appointments/Calendar page: reserve a slot.</summary>
        public static bool CanCreateAppointment(string role) => IsManagerRole(role) || IsReceptionRole(role) || IsTechnicalManagerRole(role) || CustomHasSection(role, "sessions");

        /// <summary>True if the appointments roster should be fetched unrestricted. A
        /// Custom role reaches this by having the 'sessions' section granted.</summary>
        public static bool CanViewAllAppointments(string role) => IsManagerRole(role) || IsReceptionRole(role) || IsTechnicalManagerRole(role) || CustomHasSection(role, "sessions");

        /// <summary>Therapist's own-bookings calendar: create an appointment.</summary>
        public static bool CanCreateOwnAppointment(string role) => IsTherapistRole(role);

        /// <summary>Therapists page — Admin or any role with the 'therapists' section.</summary>
        public static bool CanManageTherapists(string role) => IsManagerRole(role) || CustomHasSection(role, "therapists");

        /// <summary>'staff' section — Personnel page (Admin or a Custom role with this section).</summary>
        public static bool CanViewPersonnel(string role) => IsManagerRole(role) || CustomHasSection(role, "staff");

        /// <summary>Editing who can log in / their roles — manager only.</summary>
        public static bool CanManageUsers(string role) => IsManagerRole(role);

        /// <summary>
        /// Clinic settings are manager-only, while technical settings below also admit the
        /// Technical Manager.
        /// </summary>
        public static bool CanEditClinicSettings(string role) => IsManagerRole(role);
        public static bool CanEditTechnicalSettings(string role) => IsManagerRole(role) || IsTechnicalManagerRole(role);

        /// <summary>
        /// Reports exclude Reception and Custom roles even though both can reach the financial
        /// section.
        /// </summary>
        public static bool CanViewFinancialReports(string role) => IsManagerRole(role) || IsTechnicalManagerRole(role);
        public static bool CanAccessFinancialSection(string role) => IsManagerRole(role) || IsReceptionRole(role) || IsTechnicalManagerRole(role) || CustomHasSection(role, "financial");
        public static bool CanExportReports(string role) => IsManagerRole(role) || IsTechnicalManagerRole(role);

        /// <summary>Create a new workshop.</summary>
        public static bool CanCreateWorkshop(string role) => IsManagerRole(role) || IsTherapistRole(role) || CustomHasSection(role, "workshops");

        /// <summary>Edit an existing workshop's own attributes.</summary>
        public static bool CanEditWorkshop(string role) => IsManagerRole(role) || IsTherapistRole(role) || CustomHasSection(role, "workshops");

        /// <summary>Delete a workshop.</summary>
        public static bool CanDeleteWorkshop(string role) => IsManagerRole(role);

        /// <summary>Daily sessions and attendance.</summary>
        public static bool CanManageWorkshopAttendance(string role) => IsManagerRole(role) || IsTherapistRole(role) || IsReceptionRole(role) || CustomHasSection(role, "workshops");

        /// <summary>Workshop payments.</summary>
        public static bool CanManageWorkshopMoney(string role) => IsManagerRole(role) || IsReceptionRole(role) || CustomHasSection(role, "workshops");

        /// <summary>Issue workshop certificates.</summary>
        public static bool CanIssueCertificate(string role) => IsManagerRole(role) || IsTherapistRole(role) || CustomHasSection(role, "workshops");

        /// <summary>Create a letter.</summary>
        public static bool CanCreateLetter(string role) => IsManagerRole(role) || IsTherapistRole(role) || IsReceptionRole(role) || IsTechnicalManagerRole(role) || CustomHasSection(role, "letters");

        /// <summary>Whether this role can enter the letter edit flow at all —
        /// identical gate to CanCreateLetter.</summary>
        public static bool CanEditLetter(string role) => IsManagerRole(role) || IsTherapistRole(role) || IsReceptionRole(role) || IsTechnicalManagerRole(role) || CustomHasSection(role, "letters");

        /// <summary>Approve/reject a pending letter — Manager or Technical Manager.</summary>
        public static bool CanApproveLetter(string role) => IsManagerRole(role) || IsTechnicalManagerRole(role);

        /// <summary>
        /// Deletion and template management are manager-only, narrower than the create and edit
        /// gates above.
        /// </summary>
        public static bool CanDeleteLetter(string role) => IsManagerRole(role);
        public static bool CanManageTemplates(string role) => IsManagerRole(role);

        /// <summary>True for Manager, Reception, Therapist, and Technical Manager — every staff role.</summary>
        public static bool CanUseInternalLetters(string role) => IsManagerRole(role) || IsReceptionRole(role) || IsTherapistRole(role) || IsTechnicalManagerRole(role);

        public static bool CanAccessTherapistDocuments(string role) => IsManagerRole(role);
        public static bool CanAccessStaffDocuments(string role) => IsManagerRole(role);

        public static bool CanRateTherapist(string role) => IsManagerRole(role);

        /// <summary>Manager sees every therapist's rating.</summary>
        public static bool CanViewAnyTherapistRating(string role) => IsManagerRole(role);

        /// <summary>Staff evaluation of therapists — Manager or Technical Manager.</summary>
        public static bool CanManageTherapistEvaluations(string role) => IsManagerRole(role) || IsTechnicalManagerRole(role);

        /// <summary>
        /// Same result as CanManageTherapistEvaluations; a change there applies here too.
        /// </summary>
        public static bool CanEvaluateTherapists(string role) => CanManageTherapistEvaluations(role);

        /// <summary>The therapist being scored.</summary>
        public static bool CanBeEvaluated(string role) => IsTherapistRole(role);

        /// <summary>Campaign CRM — Manager, Reception, or a Custom role with the 'campaigns' section.</summary>
        public static bool CanViewCampaigns(string role) => IsManagerRole(role) || IsReceptionRole(role) || CustomHasSection(role, "campaigns");

        /// <summary>Moving campaign suggestions forward — same gate as CanViewCampaigns.</summary>
        public static bool CanManageCampaignLeads(string role) => CanViewCampaigns(role);

        /// <summary>
        /// Narrower than CanManageCampaignLeads: a Custom role with 'campaigns' can advance leads
        /// but not convert them.
        /// </summary>
        public static bool CanConvertCampaignLeads(string role) => IsManagerRole(role) || IsReceptionRole(role);

        /// <summary>Service catalog (read).</summary>
        public static bool CanViewServices(string role) => IsManagerRole(role) || IsReceptionRole(role) || CustomHasSection(role, "services");

        /// <summary>Service lifecycle: create, edit, delete (Manager only).</summary>
        public static bool CanManageServices(string role) => IsManagerRole(role);
    }
}
