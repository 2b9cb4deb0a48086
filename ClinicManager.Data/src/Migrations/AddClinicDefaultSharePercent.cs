/*
 * Adds a non-null decimal column DefaultClinicSharePercent to Clinics, and Down drops it again;
 * the DbContext attribute ties the migration to ClinicDbContext so EF Core applies it to that
 * database.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

/// <summary>
/// AddClinicDefaultSharePercent
/// </summary>
[DbContext(typeof(ClinicDbContext))]
[Migration("20260301090100_AddClinicDefaultSharePercent")]
public class AddClinicDefaultSharePercent : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The decimal is stored as TEXT, and because the column cannot be null, every clinic row
        // already present receives 30.
        migrationBuilder.AddColumn<decimal>(
            name: "DefaultClinicSharePercent",
            table: "Clinics",
            type: "TEXT",
            nullable: false,
            defaultValue: 30m);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "DefaultClinicSharePercent",
            table: "Clinics");
    }
}
