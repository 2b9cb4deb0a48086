using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these ten links first lets Clients, SessionPackages, Therapists and
            // Payments be dropped before Payments, Refunds and Sessions, which still point at
            // them. Without this step, dropping a referenced table while a dependent table still
            // holds a key to it could fail. Any new link between these six tables needs its own
            // drop here.
            migrationBuilder.DropForeignKey(
                name: "FK_Payments_Clients_ClientId",
                table: "Payments");

            migrationBuilder.DropForeignKey(
                name: "FK_Refunds_Clients_ClientId",
                table: "Refunds");

            migrationBuilder.DropForeignKey(
                name: "FK_SessionPackages_Clients_ClientId",
                table: "SessionPackages");

            migrationBuilder.DropForeignKey(
                name: "FK_Sessions_Clients_ClientId",
                table: "Sessions");

            migrationBuilder.DropForeignKey(
                name: "FK_Payments_SessionPackages_SessionPackageId",
                table: "Payments");

            migrationBuilder.DropForeignKey(
                name: "FK_Refunds_SessionPackages_SessionPackageId",
                table: "Refunds");

            migrationBuilder.DropForeignKey(
                name: "FK_Sessions_SessionPackages_SessionPackageId",
                table: "Sessions");

            migrationBuilder.DropForeignKey(
                name: "FK_Payments_Therapists_TherapistId",
                table: "Payments");

            migrationBuilder.DropForeignKey(
                name: "FK_Sessions_Therapists_TherapistId",
                table: "Sessions");

            // Refunds points at Payments, and Payments is dropped before Refunds, so this link has
            // to go as well.
            migrationBuilder.DropForeignKey(
                name: "FK_Refunds_Payments_PaymentId",
                table: "Refunds");

            // These tables are dropped before the tables they depend on, so no table is removed
            // while another still refers to it. A new dependent table must be added here, above
            // its parent.
            migrationBuilder.DropTable(
                name: "CancellationPolicies");

            migrationBuilder.DropTable(
                name: "Holidays");

            migrationBuilder.DropTable(
                name: "LetterAttachments");

            migrationBuilder.DropTable(
                name: "LetterHistories");

            migrationBuilder.DropTable(
                name: "LetterNumberSequences");

            migrationBuilder.DropTable(
                name: "LetterRecipients");

            migrationBuilder.DropTable(
                name: "OvertimeSettings");

            migrationBuilder.DropTable(
                name: "PaymentAuditLogs");

            migrationBuilder.DropTable(
                name: "PendingOperations");

            migrationBuilder.DropTable(
                name: "SessionNotes");

            migrationBuilder.DropTable(
                name: "SessionPackagePayments");

            migrationBuilder.DropTable(
                name: "SessionPackageUsages");

            migrationBuilder.DropTable(
                name: "StaffAttendances");

            migrationBuilder.DropTable(
                name: "StaffDocuments");

            migrationBuilder.DropTable(
                name: "StaffLeaves");

            migrationBuilder.DropTable(
                name: "StaffSalaries");

            migrationBuilder.DropTable(
                name: "SurveyAnswers");

            migrationBuilder.DropTable(
                name: "SyncConflicts");

            migrationBuilder.DropTable(
                name: "TherapistAvailabilities");

            migrationBuilder.DropTable(
                name: "TherapistCommissions");

            migrationBuilder.DropTable(
                name: "TherapistDocuments");

            migrationBuilder.DropTable(
                name: "TherapistSettlements");

            migrationBuilder.DropTable(
                name: "WorkingDays");

            migrationBuilder.DropTable(
                name: "WorkshopAttendances");

            // Letters, Staff, the survey tables and the workshop child tables come after their
            // dependents above, such as attachments, histories, answers and attendances.
            migrationBuilder.DropTable(
                name: "Letters");

            migrationBuilder.DropTable(
                name: "Staff");

            migrationBuilder.DropTable(
                name: "SurveyQuestions");

            migrationBuilder.DropTable(
                name: "SurveyResponses");

            migrationBuilder.DropTable(
                name: "Clinics");

            migrationBuilder.DropTable(
                name: "WorkshopParticipants");

            migrationBuilder.DropTable(
                name: "WorkshopSessions");

            migrationBuilder.DropTable(
                name: "LetterTemplates");

            // Appointments comes after SessionNotes and the other tables dropped above.
            migrationBuilder.DropTable(
                name: "Appointments");

            migrationBuilder.DropTable(
                name: "Surveys");

            migrationBuilder.DropTable(
                name: "Workshops");

            migrationBuilder.DropTable(
                name: "Rooms");

            migrationBuilder.DropTable(
                name: "WorkshopCategories");

            // Clients, SessionPackages and Therapists can only be dropped before the tables that
            // reference them because those links were removed at the start of this method.
            migrationBuilder.DropTable(
                name: "Clients");

            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "SessionPackages");

            migrationBuilder.DropTable(
                name: "Therapists");

            // Payments, Refunds and Sessions go last. Their outgoing links are already gone, so
            // their order among themselves does not matter here.
            migrationBuilder.DropTable(
                name: "Payments");

            migrationBuilder.DropTable(
                name: "Refunds");

            migrationBuilder.DropTable(
                name: "Sessions");
        }
    }
}
