/*
 * Adds RoomId, StartTime and EndTime to Sessions and creates the TherapistShareAdjustments table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

[DbContext(typeof(ClinicDbContext))]
[Migration("20261123012000_AddTherapistShareAdjustments")]
public sealed class AddTherapistShareAdjustments : Migration
{
    protected override void Up(MigrationBuilder builder)
    {
        // All three new Sessions columns are nullable, so existing sessions keep null; no type is
        // given, so EF Core picks the SQLite type for int and TimeSpan.
        builder.AddColumn<int>(name: "RoomId", table: "Sessions", nullable: true);
        builder.AddColumn<TimeSpan>(name: "StartTime", table: "Sessions", nullable: true);
        builder.AddColumn<TimeSpan>(name: "EndTime", table: "Sessions", nullable: true);
        // Unlike the other sync tables, here Version, IsDeleted and SyncStatus have no DEFAULT, so
        // every insert must set them; Delta is an INTEGER. Only LocalId carries a unique index,
        // and no foreign keys are declared.
        builder.Sql(@"CREATE TABLE IF NOT EXISTS TherapistShareAdjustments (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    TherapistId INTEGER NOT NULL, SourceType TEXT NOT NULL, SourceId INTEGER NOT NULL,
    SourceVersion INTEGER NOT NULL, EarningMonth TEXT NOT NULL, SettlementMonth TEXT NOT NULL,
    Delta INTEGER NOT NULL, Reason TEXT NOT NULL, ActorId INTEGER, ActorCustomerId INTEGER, CommandKey TEXT NOT NULL,
    LocalId TEXT NOT NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, LastSyncedAt TEXT,
    Version INTEGER NOT NULL, IsDeleted INTEGER NOT NULL, SyncStatus INTEGER NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_TherapistShareAdjustments_LocalId
    ON TherapistShareAdjustments (LocalId);");
    }

    protected override void Down(MigrationBuilder builder)
    {
    }
}
