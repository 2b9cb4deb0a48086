using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations;

/// <summary>
/// Adds month-by-month therapist-share allocations and a payout request fingerprint
/// to therapist settlements without changing existing settlement rows.
/// </summary>
[DbContext(typeof(ClinicDbContext))]
[Migration("20261004090000_AddTherapistMonthlyAllocations")]
public sealed class AddTherapistMonthlyAllocations : Migration
{
    /// <summary>
    /// Both columns are nullable, so existing settlement rows keep null and are not rewritten.
    /// </summary>
    protected override void Up(MigrationBuilder builder)
    {
        builder.AddColumn<string>(
            name: "MonthlyAllocationsJson",
            table: "TherapistSettlements",
            type: "TEXT",
            nullable: true);

        builder.AddColumn<string>(
            name: "PayoutRequestFingerprint",
            table: "TherapistSettlements",
            type: "TEXT",
            nullable: true);
    }

    /// <summary>
    /// Down is empty; rolling back keeps both columns.
    /// </summary>
    protected override void Down(MigrationBuilder builder)
    {
    }
}
