using System.Data;
using System.Data.Common;

namespace ClinicManager.Data;

public static class PackagePlanSchema
{
    /// <summary>
    /// The unique (ClinicId, SeedKey) index still allows many rows with a NULL SeedKey in one
    /// clinic, since SQLite treats NULLs as distinct in unique indexes.
    /// </summary>
    public const string TablesSql = """
CREATE TABLE IF NOT EXISTS "SessionPackagePlans" (
  "Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "ClinicId" INTEGER NOT NULL,
  "Name" TEXT NOT NULL, "SessionCount" INTEGER NOT NULL, "DiscountPercent" TEXT NOT NULL,
  "Description" TEXT NULL, "IsActive" INTEGER NOT NULL DEFAULT 1, "SeedKey" TEXT NULL,
  "SortOrder" INTEGER NOT NULL DEFAULT 0, "LocalId" TEXT NOT NULL,
  "SyncStatus" INTEGER NOT NULL DEFAULT 0, "LastSyncedAt" TEXT NULL,
  "Version" INTEGER NOT NULL DEFAULT 1, "IsDeleted" INTEGER NOT NULL DEFAULT 0,
  "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_SessionPackagePlans_LocalId" ON "SessionPackagePlans"("LocalId");
CREATE UNIQUE INDEX IF NOT EXISTS "IX_SessionPackagePlans_ClinicId_SeedKey" ON "SessionPackagePlans"("ClinicId", "SeedKey");
""";
    public static void Ensure(DbConnection connection)
    {
        using var cmd = connection.CreateCommand(); cmd.CommandText = TablesSql; cmd.ExecuteNonQuery();
        AddColumn(connection, "SessionPackages", "PlanId", "INTEGER NULL");
        AddColumn(connection, "SessionPackages", "SaleKind", "TEXT NULL");
        AddColumn(connection, "SessionPackages", "SaleFingerprint", "TEXT NULL");
        AddColumn(connection, "SessionPackages", "LocalSaleFingerprint", "TEXT NULL");
        AddColumn(connection, "Appointments", "PackageSeq", "INTEGER NULL");
        AddColumn(connection, "Sessions", "PackageSeq", "INTEGER NULL");
    }
    private static void AddColumn(DbConnection connection, string table, string column, string definition)
    {
        using var info = connection.CreateCommand(); info.CommandText = "PRAGMA table_info(\"" + table + "\")";
        // An empty table_info result means the table does not exist, so nothing is altered; the
        // name match here is exact and case-sensitive, unlike ColumnExists in LegacySchemaRepair.
        using (var reader = info.ExecuteReader()) { var any=false; while (reader.Read()) { any=true; if (reader.GetString(1)==column) return; } if (!any) return; }
        info.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition}"; info.ExecuteNonQuery();
    }
}
