/*
 * Creates the SessionPackagePlans table with raw SQL, then adds plan and sale columns to
 * SessionPackages and a PackageSeq column to both Appointments and Sessions.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

[DbContext(typeof(ClinicDbContext))]
[Migration("20261012090000_AddPackagePlans")]
public sealed class AddPackagePlans : Migration
{
    protected override void Up(MigrationBuilder builder)
    {
        // IF NOT EXISTS on the table and both indexes lets this step pass when they already exist.
        // LocalId is unique, and so is (ClinicId, SeedKey), but SQLite treats NULLs as distinct
        // there, so a clinic may hold many plans with no SeedKey. LocalId, CreatedAt and UpdatedAt
        // have no defaults, so every insert must supply them.
        builder.Sql(@"CREATE TABLE IF NOT EXISTS ""SessionPackagePlans"" (
  ""Id"" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, ""ClinicId"" INTEGER NOT NULL,
  ""Name"" TEXT NOT NULL, ""SessionCount"" INTEGER NOT NULL, ""DiscountPercent"" TEXT NOT NULL,
  ""Description"" TEXT NULL, ""IsActive"" INTEGER NOT NULL DEFAULT 1, ""SeedKey"" TEXT NULL,
  ""SortOrder"" INTEGER NOT NULL DEFAULT 0, ""LocalId"" TEXT NOT NULL,
  ""SyncStatus"" INTEGER NOT NULL DEFAULT 0, ""LastSyncedAt"" TEXT NULL,
  ""Version"" INTEGER NOT NULL DEFAULT 1, ""IsDeleted"" INTEGER NOT NULL DEFAULT 0,
  ""CreatedAt"" TEXT NOT NULL, ""UpdatedAt"" TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_SessionPackagePlans_LocalId"" ON ""SessionPackagePlans""(""LocalId"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_SessionPackagePlans_ClinicId_SeedKey"" ON ""SessionPackagePlans""(""ClinicId"", ""SeedKey"");");

        // PlanId is nullable and has no foreign key, so existing packages keep null and SQLite
        // does not check the id.
        builder.AddColumn<int>(
            name: "PlanId",
            table: "SessionPackages",
            nullable: true);
        builder.AddColumn<string>(
            name: "SaleKind",
            table: "SessionPackages",
            nullable: true);
        builder.AddColumn<string>(
            name: "SaleFingerprint",
            table: "SessionPackages",
            nullable: true);
        builder.AddColumn<string>(
            name: "LocalSaleFingerprint",
            table: "SessionPackages",
            nullable: true);
        // PackageSeq is added as a nullable integer here and to Sessions just below, so rows
        // already present in either table hold null.
        builder.AddColumn<int>(
            name: "PackageSeq",
            table: "Appointments",
            nullable: true);
        builder.AddColumn<int>(
            name: "PackageSeq",
            table: "Sessions",
            nullable: true);
    }

    protected override void Down(MigrationBuilder builder)
    {
    }
}
