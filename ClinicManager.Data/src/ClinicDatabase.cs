using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;

namespace ClinicManager.Data;

/// <summary>
/// How the program's start opens the local database: the pending clinic switch first (before
/// anything opens the file), then the migrations, the tables no migration creates, and last the
/// schema repair, which owns the final shape of the local schema.
/// </summary>
public static class ClinicDatabase
{
    /// <summary>
    /// Options every <see cref="ClinicDbContext"/> is built with: the workspace's live file (or
    /// <paramref name="databasePath"/>) and the shared SQLite pragmas on each connection.
    /// </summary>
    public static DbContextOptionsBuilder Configure(DbContextOptionsBuilder options, string? databasePath = null)
        => options.UseSqlite("Data Source=" + (databasePath ?? ClinicDbContext.GetDatabasePath()))
            .AddInterceptors(SqlitePragmaInterceptor.Instance)
            // The schema is the migrations plus the raw scripts and the repair, so the model is
            // not compared with a snapshot.
            .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));

    /// <summary>
    /// Start of the program: applies a pending clinic switch, then creates or brings up to date
    /// the live database of the workspace. Returns what the switch did (null when there was none),
    /// for the caller to finish it with the stored credentials.
    /// </summary>
    public static ClinicWorkspace.SwitchOutcome? OpenWorkspace()
    {
        var outcome = ClinicWorkspace.ApplyPendingSwitch();
        Directory.CreateDirectory(ClinicWorkspace.Root!);
        Prepare(ClinicDbContext.GetDatabasePath());
        return outcome;
    }

    /// <summary>
    /// Creates the file when it is missing, applies the migrations, creates the model's tables
    /// that no migration creates, then runs <see cref="LegacySchemaRepair.ApplyAndVerify"/>.
    /// Each step can run again on every start.
    /// </summary>
    public static void Prepare(string databasePath)
    {
        var options = new DbContextOptionsBuilder<ClinicDbContext>();
        Configure(options, databasePath);
        using var db = new ClinicDbContext(options.Options);
        db.Database.Migrate();
        CreateMissingTables(db);
        LegacySchemaRepair.ApplyAndVerify(db.Database.GetDbConnection());
    }

    private static void CreateMissingTables(ClinicDbContext db)
    {
        var connection = db.Database.GetDbConnection();
        db.Database.OpenConnection();
        try
        {
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
                using var reader = command.ExecuteReader();
                while (reader.Read()) existing.Add(reader.GetString(0));
            }
            var model = db.GetService<IDesignTimeModel>().Model;
            var operations = db.GetService<IMigrationsModelDiffer>()
                .GetDifferences(null, model.GetRelationalModel())
                .Where(op => op switch
                {
                    CreateTableOperation table => !existing.Contains(table.Name),
                    CreateIndexOperation index => !existing.Contains(index.Table),
                    _ => false
                })
                .ToList();
            if (operations.Count == 0) return;
            var commands = db.GetService<IMigrationsSqlGenerator>().Generate(operations, model);
            db.GetService<IMigrationCommandExecutor>().ExecuteNonQuery(commands, db.GetService<IRelationalConnection>());
        }
        finally { db.Database.CloseConnection(); }
    }
}
