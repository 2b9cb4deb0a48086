/*
 * Creates PsychTestPrices and PsychTestCharges with raw SQL and links Payments to charges through
 * an indexed, nullable PsychTestChargeId column. Each SQL statement uses IF NOT EXISTS, so the raw
 * SQL part tolerates tables or indexes that are already present.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

[DbContext(typeof(ClinicDbContext))]
[Migration("20261004100000_AddPsychTestBilling")]
public sealed class AddPsychTestBilling : Migration
{
    protected override void Up(MigrationBuilder builder)
    {
        // Prices are unique per (ClinicId, DefinitionKey), giving one price per definition in a
        // clinic; charges are unique per InstanceId, so one instance yields at most one charge.
        // Amount and ClinicSharePercent are TEXT. ClientId and the optional TherapistId use ON
        // DELETE RESTRICT, so while SQLite enforces foreign keys, a client or therapist with
        // charges cannot be deleted.
        builder.Sql(@"CREATE TABLE IF NOT EXISTS ""PsychTestPrices"" (
  ""Id"" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,""ClinicId"" INTEGER NOT NULL,
  ""DefinitionKey"" TEXT NOT NULL,""Amount"" TEXT NOT NULL,
  ""LocalId"" TEXT NOT NULL,""SyncStatus"" INTEGER NOT NULL DEFAULT 0,""LastSyncedAt"" TEXT NULL,
  ""Version"" INTEGER NOT NULL DEFAULT 1,""IsDeleted"" INTEGER NOT NULL DEFAULT 0,""CreatedAt"" TEXT NOT NULL,""UpdatedAt"" TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PsychTestPrices_LocalId"" ON ""PsychTestPrices""(""LocalId"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PsychTestPrices_ClinicId_DefinitionKey"" ON ""PsychTestPrices""(""ClinicId"",""DefinitionKey"");
CREATE TABLE IF NOT EXISTS ""PsychTestCharges"" (
  ""Id"" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,""ClinicId"" INTEGER NOT NULL,""InstanceId"" INTEGER NOT NULL,
  ""ClientId"" INTEGER NOT NULL REFERENCES ""Clients""(""Id"") ON DELETE RESTRICT,
  ""TherapistId"" INTEGER NULL REFERENCES ""Therapists""(""Id"") ON DELETE RESTRICT,
  ""DefinitionKey"" TEXT NOT NULL,""Title"" TEXT NOT NULL,""Amount"" TEXT NOT NULL,""ClinicSharePercent"" TEXT NOT NULL,""CompletedAt"" TEXT NOT NULL,
  ""LocalId"" TEXT NOT NULL,""SyncStatus"" INTEGER NOT NULL DEFAULT 0,""LastSyncedAt"" TEXT NULL,
  ""Version"" INTEGER NOT NULL DEFAULT 1,""IsDeleted"" INTEGER NOT NULL DEFAULT 0,""CreatedAt"" TEXT NOT NULL,""UpdatedAt"" TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PsychTestCharges_LocalId"" ON ""PsychTestCharges""(""LocalId"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PsychTestCharges_InstanceId"" ON ""PsychTestCharges""(""InstanceId"");
CREATE INDEX IF NOT EXISTS ""IX_PsychTestCharges_ClientId"" ON ""PsychTestCharges""(""ClientId"");
CREATE INDEX IF NOT EXISTS ""IX_PsychTestCharges_TherapistId"" ON ""PsychTestCharges""(""TherapistId"");");

        // No foreign key is declared for this column, so SQLite does not check that the id exists
        // in PsychTestCharges.
        builder.AddColumn<int>(
            name: "PsychTestChargeId",
            table: "Payments",
            type: "INTEGER",
            nullable: true);

        // The index is not unique, so several payments may point to the same charge, and looking
        // up payments by charge avoids a full scan.
        builder.CreateIndex(
            name: "IX_Payments_PsychTestChargeId",
            table: "Payments",
            column: "PsychTestChargeId");
    }

    protected override void Down(MigrationBuilder builder)
    {
    }
}
