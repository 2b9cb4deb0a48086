/*
 * Creates, through raw SQL, a table holding one point-of-sale collection record per clinic and
 * client, with the invoice, receipt data and state stored as text. IF NOT EXISTS on both
 * statements lets Up run against a database that already has them.
 */
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations
{
    /// <summary>
    /// Adds the AppointmentPosCollections table and its unique index
    /// on clinic and client.
    /// </summary>
    [DbContext(typeof(ClinicDbContext))]
    [Migration("20261123090600_AddAppointmentPosCollections")]
    public sealed class AddAppointmentPosCollections : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder builder)
        {
            // Because of the unique index, a second row for the same ClinicId and ClientLocalId is
            // rejected even when its AppointmentLocalId differs. For example, clinic 3 cannot hold
            // two rows for one client, one per appointment.
            builder.Sql(@"CREATE TABLE IF NOT EXISTS AppointmentPosCollections (
    Id TEXT PRIMARY KEY NOT NULL,
    ClinicId INTEGER NOT NULL,
    ClientLocalId TEXT NOT NULL,
    AppointmentLocalId TEXT NOT NULL,
    Invoice TEXT NOT NULL,
    ReceiptData TEXT NOT NULL,
    State TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_AppointmentPosCollections_ClinicId_ClientLocalId
    ON AppointmentPosCollections (ClinicId, ClientLocalId);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder builder)
        {
        }
    }
}
