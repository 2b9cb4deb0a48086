/*
 * Adds a non-null IsLicenseOwner flag to Users; Down drops it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

[DbContext(typeof(ClinicDbContext))]
[Migration("20261004110000_AddOwnerWorkspaceMarker")]
public sealed class AddOwnerWorkspaceMarker : Migration
{
    protected override void Up(MigrationBuilder builder)
    {
        // With default false, no existing user is marked as owner after the upgrade, since nothing
        // in Up sets the flag to true for any row.
        builder.AddColumn<bool>(
            name: "IsLicenseOwner",
            table: "Users",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);
    }

    protected override void Down(MigrationBuilder builder)
    {
        builder.DropColumn(name: "IsLicenseOwner", table: "Users");
    }
}
