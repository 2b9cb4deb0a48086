using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace ClinicManager.Data
{
    /// <summary>Applies the shared SQLite pragmas on every connection EF Core opens.</summary>
    internal sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
    {
        // journal_mode lands in the DB file (once); the connection-scoped values land on the
        // connection that just opened — which is exactly what sets them.
        private const string Pragmas =
            "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000; PRAGMA synchronous=NORMAL; " +
            "PRAGMA foreign_keys=OFF; PRAGMA cache_size=-64000; PRAGMA temp_store=MEMORY; PRAGMA mmap_size=268435456;";

        public static readonly SqlitePragmaInterceptor Instance = new();

        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            ApplyPragmas(connection);
            base.ConnectionOpened(connection, eventData);
        }
        public override async Task ConnectionOpenedAsync(
            DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            await ApplyPragmasAsync(connection, cancellationToken);
            await base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
        }

        /// <summary>
        /// One command carries the whole semicolon-separated batch; for example busy_timeout=5000
        /// waits up to 5 seconds on a locked file, and cache_size=-64000 asks for about 64000 KiB
        /// rather than pages.
        /// </summary>
        private static void ApplyPragmas(DbConnection connection)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = Pragmas;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The command is disposed in finally, so it is released even when execution throws or the
        /// token cancels.
        /// </summary>
        private static async Task ApplyPragmasAsync(DbConnection connection, CancellationToken ct)
        {
            var cmd = connection.CreateCommand();
            try
            {
                cmd.CommandText = Pragmas;
                await cmd.ExecuteNonQueryAsync(ct);
            }
            finally
            {
                await cmd.DisposeAsync();
            }
        }
    }
}
