using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations
{
    /// <summary>
    /// Adds the HeldChangesSnapshots table: one row per snapshot
    /// under a scope key.
    /// </summary>
    [DbContext(typeof(ClinicDbContext))]
    [Migration("20261123090500_AddHeldChangesSnapshots")]
    public sealed class AddHeldChangesSnapshots : Migration
    {
        /// <summary>
        /// SQL for the table. Idempotent: uses CREATE TABLE IF NOT EXISTS.
        /// </summary>
        public const string CreateTableSql = @"CREATE TABLE IF NOT EXISTS HeldChangesSnapshots (
    Scope TEXT PRIMARY KEY,
    Items TEXT NOT NULL,
    CachedAtUtc TEXT NOT NULL
);";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder builder)
        {
            // Scope is the primary key, so each scope holds at most one snapshot and a second
            // insert for the same scope conflicts. Because of IF NOT EXISTS, an existing table is
            // left as it is, even if its columns differ.
            builder.Sql(CreateTableSql);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder builder)
        {
        }
    }
}
