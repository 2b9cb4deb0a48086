/*
 * Creates the StaffSchedules table and its indexes in one raw SQL batch, with each statement
 * guarded by IF NOT EXISTS.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

[DbContext(typeof(ClinicDbContext))]
[Migration("20261115090100_AddStaffSchedules")]
public sealed class AddStaffSchedules : Migration
{
    protected override void Up(MigrationBuilder builder)
    {
        // ClinicId, UserId and RoomId reference Clinics, Users and Rooms with ON DELETE RESTRICT;
        // RoomId may be null, and a null value is not checked. SlotDurationMinutes defaults to 60
        // when an insert omits it, while IsAvailable has no default and must be given. The
        // composite index on (ClinicId, UserId, SpecificDate) also serves filters on ClinicId
        // alone or on ClinicId and UserId, since SQLite can use its leading columns.
        builder.Sql(@"CREATE TABLE IF NOT EXISTS ""StaffSchedules"" (
  ""Id"" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, ""ClinicId"" INTEGER NOT NULL,
  ""UserId"" INTEGER NOT NULL, ""RoomId"" INTEGER NULL, ""ScheduleType"" TEXT NOT NULL,
  ""DayOfWeek"" TEXT NULL, ""StartTime"" TEXT NOT NULL, ""EndTime"" TEXT NOT NULL,
  ""SpecificDate"" TEXT NULL, ""EndDate"" TEXT NULL, ""IsAvailable"" INTEGER NOT NULL,
  ""MaxAppointments"" INTEGER NULL, ""SlotDurationMinutes"" INTEGER NOT NULL DEFAULT 60,
  ""ValidFrom"" TEXT NULL, ""ValidUntil"" TEXT NULL, ""Notes"" TEXT NULL, ""CreatedById"" INTEGER NULL,
  ""LocalId"" TEXT NOT NULL, ""SyncStatus"" INTEGER NOT NULL DEFAULT 0, ""LastSyncedAt"" TEXT NULL,
  ""Version"" INTEGER NOT NULL DEFAULT 1, ""IsDeleted"" INTEGER NOT NULL DEFAULT 0,
  ""CreatedAt"" TEXT NOT NULL, ""UpdatedAt"" TEXT NOT NULL,
  FOREIGN KEY (""ClinicId"") REFERENCES ""Clinics"" (""Id"") ON DELETE RESTRICT,
  FOREIGN KEY (""UserId"") REFERENCES ""Users"" (""Id"") ON DELETE RESTRICT,
  FOREIGN KEY (""RoomId"") REFERENCES ""Rooms"" (""Id"") ON DELETE RESTRICT);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_StaffSchedules_LocalId"" ON ""StaffSchedules"" (""LocalId"");
CREATE INDEX IF NOT EXISTS ""IX_StaffSchedules_ClinicId_UserId_SpecificDate"" ON ""StaffSchedules"" (""ClinicId"", ""UserId"", ""SpecificDate"");
CREATE INDEX IF NOT EXISTS ""IX_StaffSchedules_UserId"" ON ""StaffSchedules"" (""UserId"");
CREATE INDEX IF NOT EXISTS ""IX_StaffSchedules_RoomId"" ON ""StaffSchedules"" (""RoomId"");");
    }

    protected override void Down(MigrationBuilder builder)
    {
    }
}
