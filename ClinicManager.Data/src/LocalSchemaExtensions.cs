/*
 * Creates the local tables for session extra charges and staff schedules, with their indexes, when
 * they do not exist yet. Each class keeps its DDL in one script constant, and its Ensure method
 * runs that whole script as a single command on a connection the caller opens and owns. Both
 * tables carry the same LocalId, SyncStatus, Version and IsDeleted columns.
 */
using System.Data.Common;

namespace ClinicManager.Data;

public static class SessionExtraChargeSchema
{
    /// <summary>
    /// The unique index on LocalId allows only one row per local id. The SessionId reference uses
    /// ON DELETE RESTRICT, so a session that still has charges cannot be removed. Amount is stored
    /// as TEXT.
    /// </summary>
    public const string TablesSql = """
CREATE TABLE IF NOT EXISTS "SessionExtraCharges" (
  "Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "ClinicId" INTEGER NOT NULL,
  "SessionId" INTEGER NOT NULL REFERENCES "Sessions"("Id") ON DELETE RESTRICT,
  "Title" TEXT NOT NULL, "Amount" TEXT NOT NULL, "CreatedById" INTEGER NULL,
  "LocalId" TEXT NOT NULL, "SyncStatus" INTEGER NOT NULL DEFAULT 0, "LastSyncedAt" TEXT NULL,
  "Version" INTEGER NOT NULL DEFAULT 1, "IsDeleted" INTEGER NOT NULL DEFAULT 0,
  "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_SessionExtraCharges_LocalId" ON "SessionExtraCharges"("LocalId");
CREATE INDEX IF NOT EXISTS "IX_SessionExtraCharges_SessionId" ON "SessionExtraCharges"("SessionId");
""";

    /// <summary>
    /// Repeat calls leave existing rows as they are, because every statement uses IF NOT EXISTS.
    /// This also means a table that already exists with other columns is not changed.
    /// </summary>
    public static void Ensure(DbConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = TablesSql;
        cmd.ExecuteNonQuery();
    }
}

public static class StaffScheduleSchema
{
    /// <summary>
    /// The composite index on ClinicId, UserId and SpecificDate matches lookups of one staff
    /// member's entries for a date. RoomId may be null but is still declared as a foreign key.
    /// </summary>
    public const string TablesSql = """
CREATE TABLE IF NOT EXISTS "StaffSchedules" (
  "Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "ClinicId" INTEGER NOT NULL,
  "UserId" INTEGER NOT NULL, "RoomId" INTEGER NULL, "ScheduleType" TEXT NOT NULL,
  "DayOfWeek" TEXT NULL, "StartTime" TEXT NOT NULL, "EndTime" TEXT NOT NULL,
  "SpecificDate" TEXT NULL, "EndDate" TEXT NULL, "IsAvailable" INTEGER NOT NULL,
  "MaxAppointments" INTEGER NULL, "SlotDurationMinutes" INTEGER NOT NULL DEFAULT 60,
  "ValidFrom" TEXT NULL, "ValidUntil" TEXT NULL, "Notes" TEXT NULL, "CreatedById" INTEGER NULL,
  "LocalId" TEXT NOT NULL, "SyncStatus" INTEGER NOT NULL DEFAULT 0, "LastSyncedAt" TEXT NULL,
  "Version" INTEGER NOT NULL DEFAULT 1, "IsDeleted" INTEGER NOT NULL DEFAULT 0,
  "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL,
  FOREIGN KEY ("ClinicId") REFERENCES "Clinics" ("Id") ON DELETE RESTRICT,
  FOREIGN KEY ("UserId") REFERENCES "Users" ("Id") ON DELETE RESTRICT,
  FOREIGN KEY ("RoomId") REFERENCES "Rooms" ("Id") ON DELETE RESTRICT);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_StaffSchedules_LocalId" ON "StaffSchedules" ("LocalId");
CREATE INDEX IF NOT EXISTS "IX_StaffSchedules_ClinicId_UserId_SpecificDate" ON "StaffSchedules" ("ClinicId", "UserId", "SpecificDate");
CREATE INDEX IF NOT EXISTS "IX_StaffSchedules_UserId" ON "StaffSchedules" ("UserId");
CREATE INDEX IF NOT EXISTS "IX_StaffSchedules_RoomId" ON "StaffSchedules" ("RoomId");
""";

    /// <summary>
    /// Like the charges Ensure, this does nothing to an existing table.
    /// </summary>
    public static void Ensure(DbConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = TablesSql;
        cmd.ExecuteNonQuery();
    }
}
