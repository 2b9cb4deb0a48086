/*
 * Creates the SessionExtraCharges table, which holds titled amounts attached to a session and
 * carries the same sync columns as the other tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

[DbContext(typeof(ClinicDbContext))]
[Migration("20261008100000_AddSessionExtraCharges")]
public sealed class AddSessionExtraCharges : Migration
{
    protected override void Up(MigrationBuilder builder)
    {
        // SessionId references Sessions with ON DELETE RESTRICT, so while SQLite enforces foreign
        // keys, a session with extra charges cannot be deleted; SessionId is also indexed for
        // per-session lookups. Amount is TEXT, and CreatedById has no foreign key.
        builder.Sql(@"CREATE TABLE IF NOT EXISTS ""SessionExtraCharges"" (
  ""Id"" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, ""ClinicId"" INTEGER NOT NULL,
  ""SessionId"" INTEGER NOT NULL REFERENCES ""Sessions""(""Id"") ON DELETE RESTRICT,
  ""Title"" TEXT NOT NULL, ""Amount"" TEXT NOT NULL, ""CreatedById"" INTEGER NULL,
  ""LocalId"" TEXT NOT NULL, ""SyncStatus"" INTEGER NOT NULL DEFAULT 0, ""LastSyncedAt"" TEXT NULL,
  ""Version"" INTEGER NOT NULL DEFAULT 1, ""IsDeleted"" INTEGER NOT NULL DEFAULT 0,
  ""CreatedAt"" TEXT NOT NULL, ""UpdatedAt"" TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_SessionExtraCharges_LocalId"" ON ""SessionExtraCharges""(""LocalId"");
CREATE INDEX IF NOT EXISTS ""IX_SessionExtraCharges_SessionId"" ON ""SessionExtraCharges""(""SessionId"");");
    }

    protected override void Down(MigrationBuilder builder)
    {
    }
}
