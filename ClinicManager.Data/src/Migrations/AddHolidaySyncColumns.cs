/*
 * Adds sync bookkeeping columns to Holidays: LocalId, SyncStatus, LastSyncedAt, Version,
 * IsDeleted, CreatedAt and UpdatedAt. Up first adds all seven columns with defaults that keep
 * existing rows valid. It then runs raw SQL that gives each row its own random LocalId text, so
 * the column must exist before that UPDATE runs. Down drops the same seven columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

/// <summary>
/// AddHolidaySyncColumns
/// </summary>
[DbContext(typeof(ClinicDbContext))]
[Migration("20260301090300_AddHolidaySyncColumns")]
public class AddHolidaySyncColumns : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Guid is stored as TEXT; the Guid.Empty default only lets the non-null column be added to
        // a filled table, and the SQL at the end of Up overwrites it.
        migrationBuilder.AddColumn<Guid>(
            name: "LocalId",
            table: "Holidays",
            type: "TEXT",
            nullable: false,
            defaultValue: Guid.Empty);

        // Existing holidays start at SyncStatus 0; in the same way, the Version column below
        // starts them at 1 and IsDeleted at false.
        migrationBuilder.AddColumn<int>(
            name: "SyncStatus",
            table: "Holidays",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<DateTime>(
            name: "LastSyncedAt",
            table: "Holidays",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "Version",
            table: "Holidays",
            type: "INTEGER",
            nullable: false,
            defaultValue: 1);

        migrationBuilder.AddColumn<bool>(
            name: "IsDeleted",
            table: "Holidays",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // Existing rows have no recorded time, so CreatedAt and UpdatedAt get a fixed timestamp
        // default; it also applies to later inserts that omit the column.
        migrationBuilder.AddColumn<DateTime>(
            name: "CreatedAt",
            table: "Holidays",
            type: "TEXT",
            nullable: false,
            defaultValue: new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Unspecified));

        // The raw SQL after this builds each LocalId from random bytes turned to hex: groups of 8,
        // 4, 4, 4 and 12 digits joined by hyphens and lowercased, the same 36-character text shape
        // as a Guid.
        migrationBuilder.AddColumn<DateTime>(
            name: "UpdatedAt",
            table: "Holidays",
            type: "TEXT",
            nullable: false,
            defaultValue: new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Unspecified));

        // Give each existing holiday row its own random LocalId in place of
        // the Guid.Empty value set as the initial defaultValue.
        migrationBuilder.Sql(@"
                UPDATE Holidays
                SET LocalId = lower(
                    substr(hex(randomblob(4)), 1, 8) || '-' ||
                    substr(hex(randomblob(2)), 1, 4) || '-' ||
                    substr(hex(randomblob(2)), 1, 4) || '-' ||
                    substr(hex(randomblob(2)), 1, 4) || '-' ||
                    substr(hex(randomblob(6)), 1, 12))
                WHERE LocalId = '00000000-0000-0000-0000-000000000000';");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping LocalId discards the random identifiers Up generated; applying Up again creates
        // new ones.
        migrationBuilder.DropColumn(
            name: "LocalId",
            table: "Holidays");

        migrationBuilder.DropColumn(
            name: "SyncStatus",
            table: "Holidays");

        migrationBuilder.DropColumn(
            name: "LastSyncedAt",
            table: "Holidays");

        migrationBuilder.DropColumn(
            name: "Version",
            table: "Holidays");

        migrationBuilder.DropColumn(
            name: "IsDeleted",
            table: "Holidays");

        migrationBuilder.DropColumn(
            name: "CreatedAt",
            table: "Holidays");

        migrationBuilder.DropColumn(
            name: "UpdatedAt",
            table: "Holidays");
    }
}
