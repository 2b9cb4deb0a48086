/*
 * Adds RefundedAmount to Payments and drops it again on Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

/// <summary>
/// AddPaymentRefundedAmount
/// </summary>
[DbContext(typeof(ClinicDbContext))]
[Migration("20260301090200_AddPaymentRefundedAmount")]
public class AddPaymentRefundedAmount : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The decimal is stored as TEXT; it is non-null with default 0, so every existing payment
        // reads as having nothing refunded.
        migrationBuilder.AddColumn<decimal>(
            name: "RefundedAmount",
            table: "Payments",
            type: "TEXT",
            nullable: false,
            defaultValue: 0m);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "RefundedAmount",
            table: "Payments");
    }
}
