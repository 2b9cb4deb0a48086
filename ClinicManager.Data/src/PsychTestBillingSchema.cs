/*
 * Creates the psychological test price and charge tables and their indexes when they are missing.
 * Ensure runs the whole TablesSql batch in one command; every statement uses IF NOT EXISTS, so a
 * later call leaves existing tables and their columns as they are.
 */
using System.Data.Common;

namespace ClinicManager.Data;

/// <summary>Idempotent schema for psychological test prices and charge history.</summary>
public static class PsychTestBillingSchema
{
    /// <summary>
    /// Prices are unique per clinic and DefinitionKey, and charges are unique per InstanceId, so an
    /// instance can be charged at most once. ON DELETE RESTRICT stops deleting a client or
    /// therapist that charges still refer to while foreign keys are enforced.
    /// </summary>
    public const string TablesSql = """
CREATE TABLE IF NOT EXISTS "PsychTestPrices" (
  "Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,"ClinicId" INTEGER NOT NULL,
  "DefinitionKey" TEXT NOT NULL,"Amount" TEXT NOT NULL,
  "LocalId" TEXT NOT NULL,"SyncStatus" INTEGER NOT NULL DEFAULT 0,"LastSyncedAt" TEXT NULL,
  "Version" INTEGER NOT NULL DEFAULT 1,"IsDeleted" INTEGER NOT NULL DEFAULT 0,"CreatedAt" TEXT NOT NULL,"UpdatedAt" TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_PsychTestPrices_LocalId" ON "PsychTestPrices"("LocalId");
CREATE UNIQUE INDEX IF NOT EXISTS "IX_PsychTestPrices_ClinicId_DefinitionKey" ON "PsychTestPrices"("ClinicId","DefinitionKey");
CREATE TABLE IF NOT EXISTS "PsychTestCharges" (
  "Id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,"ClinicId" INTEGER NOT NULL,"InstanceId" INTEGER NOT NULL,
  "ClientId" INTEGER NOT NULL REFERENCES "Clients"("Id") ON DELETE RESTRICT,
  "TherapistId" INTEGER NULL REFERENCES "Therapists"("Id") ON DELETE RESTRICT,
  "DefinitionKey" TEXT NOT NULL,"Title" TEXT NOT NULL,"Amount" TEXT NOT NULL,"ClinicSharePercent" TEXT NOT NULL,"CompletedAt" TEXT NOT NULL,
  "LocalId" TEXT NOT NULL,"SyncStatus" INTEGER NOT NULL DEFAULT 0,"LastSyncedAt" TEXT NULL,
  "Version" INTEGER NOT NULL DEFAULT 1,"IsDeleted" INTEGER NOT NULL DEFAULT 0,"CreatedAt" TEXT NOT NULL,"UpdatedAt" TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_PsychTestCharges_LocalId" ON "PsychTestCharges"("LocalId");
CREATE UNIQUE INDEX IF NOT EXISTS "IX_PsychTestCharges_InstanceId" ON "PsychTestCharges"("InstanceId");
CREATE INDEX IF NOT EXISTS "IX_PsychTestCharges_ClientId" ON "PsychTestCharges"("ClientId");
CREATE INDEX IF NOT EXISTS "IX_PsychTestCharges_TherapistId" ON "PsychTestCharges"("TherapistId");
""";
    public static void Ensure(DbConnection connection) { using var c = connection.CreateCommand(); c.CommandText = TablesSql; c.ExecuteNonQuery(); }
}
