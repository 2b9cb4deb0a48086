/*
 * Adds the same non-null text column DiscountBearer to Appointments, Sessions and Payments in one
 * loop.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

[DbContext(typeof(ClinicDbContext))]
[Migration("20261115090000_AddDiscountBearer")]
public sealed class AddDiscountBearer : Migration
{
    protected override void Up(MigrationBuilder builder)
    {
        // No column type is given, so the provider maps string itself; existing rows in all three
        // tables receive "both" to satisfy the non-null rule.
        foreach (var table in new[] { "Appointments", "Sessions", "Payments" })
            builder.AddColumn<string>(
                name: "DiscountBearer",
                table: table,
                nullable: false,
                defaultValue: "both");
    }

    protected override void Down(MigrationBuilder builder)
    {
    }
}
