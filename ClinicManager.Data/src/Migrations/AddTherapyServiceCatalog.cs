/*
 * Adds a nullable TherapyServicesJson text column to Therapists and a nullable
 * TherapyServiceContract text column to both Appointments and Sessions.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ClinicManager.Data;

#nullable disable

namespace ClinicManager.Data.Migrations;

/// <summary>
/// Adds durable per-session therapy service resolution without changing the
/// pricing or settlement formulas used by append-only financial records.
/// </summary>
[DbContext(typeof(ClinicDbContext))]
[Migration("20261003090000_AddTherapyServiceCatalog")]
public sealed class AddTherapyServiceCatalog : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing therapists hold null until a value is written.
        migrationBuilder.AddColumn<string>(
            name: "TherapyServicesJson",
            table: "Therapists",
            type: "TEXT",
            nullable: true);

        // The same column name is added to Appointments here and to Sessions below, and rows
        // already present in either table get null.
        migrationBuilder.AddColumn<string>(
            name: "TherapyServiceContract",
            table: "Appointments",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "TherapyServiceContract",
            table: "Sessions",
            type: "TEXT",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
