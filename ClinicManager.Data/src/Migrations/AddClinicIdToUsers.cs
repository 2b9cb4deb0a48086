/*
 * Adds a nullable integer ClinicId column to Users, and Down removes it; no foreign key or index
 * is created, so existing users simply hold null.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

[DbContext(typeof(ClinicDbContext))]
[Migration("20260301090000_AddClinicIdToUsers")]
public class AddClinicIdToUsers : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Being nullable, the column can be added to a filled table without any default value.
        migrationBuilder.AddColumn<int>(
            name: "ClinicId",
            table: "Users",
            type: "INTEGER",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "ClinicId",
            table: "Users");
    }
}
