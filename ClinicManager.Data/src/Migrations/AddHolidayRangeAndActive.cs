/*
 * Extends Holidays with an optional EndDate and an IsActive flag.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

[DbContext(typeof(ClinicDbContext))]
[Migration("20261010100000_AddHolidayRangeAndActive")]
public sealed class AddHolidayRangeAndActive : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // EndDate is nullable, so existing holidays keep no end date.
        migrationBuilder.AddColumn<DateTime>(
            name: "EndDate",
            table: "Holidays",
            type: "TEXT",
            nullable: true);

        // Stored as INTEGER with default true, so every holiday present before the migration
        // counts as active.
        migrationBuilder.AddColumn<bool>(
            name: "IsActive",
            table: "Holidays",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
