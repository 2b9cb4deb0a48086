using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

/// <summary>
/// Stores "this participant paid in installments" as a column on the participant row.
///
/// Data-safe by construction:
///  * Additive only (new column). Nothing is backfilled, rewritten, or dropped.
///  * The new column has a non-null default, so existing rows stay valid.
/// </summary>
[DbContext(typeof(ClinicManager.Data.ClinicDbContext))]
[Migration("20261003100000_AddWorkshopInstallmentMarker")]
public sealed class AddWorkshopInstallmentMarker : Migration
{
    /// <summary>
    /// Existing participants read as having no installment plan.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<bool>(
            name: "HasInstallmentPlan",
            table: "WorkshopParticipants",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);
    }

    /// <summary>
    /// Down is empty; the column stays after a rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
