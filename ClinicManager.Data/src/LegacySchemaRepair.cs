using System.Data;
using System.Data.Common;

namespace ClinicManager.Data;

public static class LegacySchemaRepair
{
    // Some historical Sqlite upgrade paths recorded completed migrations before
    // all of their table rebuilds had live table definitions. EnsureCreated()
    // can also leave a table with the right name but stale columns because an
    // empty database has nothing to rebuild later. Own the local schema here:
    // add the durable-money columns and clinic discount-bearer metadata directly
    // to their existing tables, then verify the columns are present. This is
    // intentionally idempotent and throws if a dependency is still missing.
    private static readonly (string Table, string Column, string Definition)[] CriticalColumns =
    [
        ("Appointments","DiscountBearer","TEXT NOT NULL DEFAULT 'both'"),
        ("Sessions","DiscountBearer","TEXT NOT NULL DEFAULT 'both'"),
        ("Payments","DiscountBearer","TEXT NOT NULL DEFAULT 'both'"),
        ("Payments","RefundedAmount","TEXT NOT NULL DEFAULT '0.0'"),
        ("Payments","PsychTestChargeId","INTEGER NULL REFERENCES PsychTestCharges(Id)"),
        ("Clinics","DefaultClinicSharePercent","TEXT NOT NULL DEFAULT '30.0'"),
        ("WorkingDays","ServerId","INTEGER NULL")
    ];

    // Tables whose rows are recorded as not yet uploaded. The backfill only
    // covers base data rows that have no matching local conflict or pending
    // operation envelope.
    private static readonly (string Table, string EntityType)[] SyncRecoveryBackfillTables =
    [
        ("WorkingDays","working_hours"), ("Holidays","holiday"), ("Users","user"),
        ("Therapists","therapist"), ("Staff","staff"), ("Rooms","room"),
        ("clinic_services","clinic_service"), ("CancellationPolicies","cancellation_policy"),
        ("OvertimeSettings","overtime_settings"), ("TherapistAvailabilities","therapist_availability"),
        ("StaffSchedules","staff_schedule"), ("TherapistCommissions","therapist_commission"),
        ("TherapistManagerRatings","therapist_manager_rating"),
        ("TherapistPerformanceReviews","therapist_performance_review"),
        ("StaffAttendances","staff_attendance"), ("StaffLeaves","staff_leave"),
        ("StaffSalaries","staff_salary"), ("StaffDocuments","staff_document"),
        ("TherapistDocuments","therapist_document"),
        ("Clients","client"), ("SessionPackagePlans","session_package_plan"), ("SessionPackages","session_package"),
        ("Appointments","appointment"), ("Sessions","session"), ("SessionNotes","session_note"),
        ("SessionExtraCharges","session_extra_charge"), ("ClientAssessments","client_assessment"),
        ("AdoptionCases","adoption_case"), ("SessionPackageUsages","session_package_usage"),
        ("Payments","payment"), ("SessionPackagePayments","session_package_payment"),
        ("Refunds","refund"), ("TherapistSettlements","therapist_settlement"),
        ("ClinicExpenses","clinic_expense"), ("DailyCashCloses","daily_cash_close"),
        ("WorkshopCategories","workshop_category"), ("Workshops","workshop"),
        ("WorkshopSessions","workshop_session"), ("WorkshopParticipants","workshop_participant"),
        ("WorkshopAttendances","workshop_attendance"), ("ServiceLandings","service_landing"),
        ("ServiceLandingCampaigns","service_landing_campaign"), ("LandingLeads","landing_lead"),
        ("LetterTemplates","letter_template"), ("LetterNumberSequences","letter_number_sequence"),
        ("LetterRecipients","letter_recipient"), ("Letters","letter"),
        ("LetterAttachments","letter_attachment")
    ];

    /// <summary>
    /// A connection passed in closed is opened for the repair and closed again in the finally
    /// block, even when a step throws; one passed in open is left open.
    /// </summary>
    public static void ApplyAndVerify(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var wasClosed = connection.State != ConnectionState.Open;
        if (wasClosed) connection.Open();
        try
        {
            foreach (var (table, column, definition) in CriticalColumns)
            {
                // Tables that do not exist yet are skipped rather than created, so a column is
                // only added to a table that some earlier schema step already made.
                if (!TableExists(connection, table)) continue;
                if (!ColumnExists(connection, table, column))
                {
                    using var command = connection.CreateCommand();
                    // Table, column and definition come only from the fixed CriticalColumns array;
                    // the DEFAULT clauses let SQLite add NOT NULL columns to tables that already
                    // hold rows.
                    command.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition}";
                    command.ExecuteNonQuery();
                }
                // This second check runs whether or not ALTER ran, so a column that was already
                // there is confirmed and a failed add surfaces as an exception instead of a silent
                // gap.
                if (!ColumnExists(connection, table, column))
                    throw new InvalidOperationException($"Critical SQLite schema repair failed: {table}.{column} is still missing.");
            }

            RepairWorkingDayClinicRelationship(connection);
            RelaxLandingLeadClientId(connection);
            EnsureClinicServicesTable(connection);
            PsychTestBillingSchema.Ensure(connection);
            SessionExtraChargeSchema.Ensure(connection);
            PackagePlanSchema.Ensure(connection);
            StaffScheduleSchema.Ensure(connection);
            // The backfill only runs when PendingOperations is present, although
            // EnsureSyncRecoveryTable itself also checks each backfill table before touching it.
            if (TableExists(connection, "PendingOperations")) EnsureSyncRecoveryTable(connection);
        }
        finally { if (wasClosed) connection.Close(); }
    }

    /// <summary>
    /// Creates SyncRecordStates if needed and records qualifying rows from each backfill table with
    /// PendingOperation 0 and no acknowledged version. INSERT OR IGNORE against the (EntityType,
    /// LocalId) primary key means a row already recorded keeps its existing state.
    /// </summary>
    public static void EnsureSyncRecoveryTable(DbConnection connection)
    {
        Execute(connection, """
CREATE TABLE IF NOT EXISTS "SyncRecordStates" (
    "EntityType" TEXT NOT NULL,
    "LocalId" TEXT NOT NULL,
    "LastAcknowledgedVersion" INTEGER NULL,
    "PendingOperation" INTEGER NULL,
    PRIMARY KEY ("EntityType", "LocalId")
)
""");
        // The guards are built only when the referenced table and columns exist, so the backfill
        // still runs on databases where the conflict or pending-operation tables are missing or
        // older.
        var hasConflictTable = TableExists(connection, "SyncConflicts") && ColumnExists(connection, "SyncConflicts", "LocalId");
        var hasPendingTable = TableExists(connection, "PendingOperations") &&
            ColumnExists(connection, "PendingOperations", "LocalId") &&
            ColumnExists(connection, "PendingOperations", "Status");
        foreach (var (table, entityType) in SyncRecoveryBackfillTables)
        {
            // A table lacking any of the four sync columns is skipped rather than failing the
            // whole backfill.
            if (!TableExists(connection, table) || !ColumnExists(connection, table, "LocalId") ||
                !ColumnExists(connection, table, "SyncStatus") || !ColumnExists(connection, table, "LastSyncedAt") ||
                !ColumnExists(connection, table, "IsDeleted")) continue;
            // LocalId is compared through UPPER on both sides and stored upper-cased, so a
            // lower-case identifier in one table still matches an upper-case one in another; a row
            // with a matching conflict is not backfilled.
            var conflictGuard = hasConflictTable
                ? " AND NOT EXISTS (SELECT 1 FROM \"SyncConflicts\" c WHERE UPPER(c.\"LocalId\") = UPPER(t.\"LocalId\"))"
                : string.Empty;
            // Rows with a pending operation whose Status is 4, 5 or 6 are also excluded; other
            // statuses do not block the backfill.
            var operationGuard = hasPendingTable
                ? " AND NOT EXISTS (SELECT 1 FROM \"PendingOperations\" p WHERE UPPER(p.\"LocalId\") = UPPER(t.\"LocalId\") AND p.\"Status\" IN (4, 5, 6))"
                : string.Empty;
            // Only rows that are not deleted, have a SyncStatus of 1 and have no LastSyncedAt are
            // selected, subject to the LocalId filters. The interpolated table and entity names
            // come from the fixed array.
            Execute(connection, $"""
INSERT OR IGNORE INTO "SyncRecordStates" ("EntityType", "LocalId", "LastAcknowledgedVersion", "PendingOperation")
SELECT '{entityType}', UPPER(t."LocalId"), NULL, 0
  FROM "{table}" t
 WHERE t."SyncStatus" = 1
   AND t."LastSyncedAt" IS NULL
   AND t."IsDeleted" = 0
   AND t."LocalId" IS NOT NULL
   AND t."LocalId" != ''
   AND t."LocalId" != '00000000-0000-0000-0000-000000000000'{conflictGuard}{operationGuard}
""");
        }
    }

    // A local SQLite identity is never guessed from the database contents.
    // For a legacy app fact table that claims every working day belongs to
    // clinic zero, there is no automatic per-day identity proof. Only in the
    // one-clinic standalone case can this deterministic repair be safe: zero
    // is not a real clinic, while every working day belongs to the only clinic.
    private static void RepairWorkingDayClinicRelationship(DbConnection connection)
    {
        // Without a Clinics table or a WorkingDays.ClinicId column there is nothing to repair or
        // verify, so the method returns without checking.
        if (!TableExists(connection, "Clinics") || !TableExists(connection, "WorkingDays")
            || !ColumnExists(connection, "WorkingDays", "ClinicId")) return;

        using (var repair = connection.CreateCommand())
        {
            // Rows change only when Clinics holds exactly one row, and then only working days
            // whose ClinicId matches no clinic. Example: one clinic with Id 7, and working days
            // stored with ClinicId 0 all become 7; with two clinics nothing changes here.
            repair.CommandText = """
UPDATE "WorkingDays"
   SET "ClinicId" = (SELECT "Id" FROM "Clinics" ORDER BY "Id" LIMIT 1)
 WHERE (SELECT COUNT(*) FROM "Clinics") = 1
   AND NOT EXISTS (
       SELECT 1 FROM "Clinics" c WHERE c."Id" = "WorkingDays"."ClinicId"
   )
""";
            repair.ExecuteNonQuery();
        }

        // This check runs whether or not the UPDATE matched. The LEFT JOIN counts every working
        // day with no matching clinic, including a NULL ClinicId. With two or more clinics, any
        // orphan makes this method throw, while an empty WorkingDays table passes.
        using var verify = connection.CreateCommand();
        verify.CommandText = """
SELECT COUNT(*)
  FROM "WorkingDays" w
  LEFT JOIN "Clinics" c ON c."Id" = w."ClinicId"
 WHERE c."Id" IS NULL
""";
        // A null scalar is treated as zero orphans.
        var orphaned = Convert.ToInt64(verify.ExecuteScalar() ?? 0L);
        if (orphaned != 0)
            throw new InvalidOperationException(
                $"Critical local relationship repair failed: {orphaned} working-day row(s) have no clinic.");
    }

    // LandingLeads.ClientId is an optional CRM link. A legacy table may still
    // declare it NOT NULL; existing local data is preserved exactly by
    // rebuilding the table while foreign-key enforcement is off.
    private static void RelaxLandingLeadClientId(DbConnection connection)
    {
        // Runs only while the existing table still marks ClientId NOT NULL, so a database with the
        // relaxed column skips both the file copy and the rebuild.
        if (!TableExists(connection, "LandingLeads") || !ColumnIsRequired(connection, "LandingLeads", "ClientId")) return;
        // This is the only destructive local-schema rebuild in startup repair,
        // so keep a pre-repair copy of the database file before touching the table.
        var dataSource = connection.DataSource;
        // The copy is taken only when DataSource names an existing file; a failed copy aborts
        // before any table change. The same .pre_repair.bak path is overwritten by each rebuild.
        if (!string.IsNullOrWhiteSpace(dataSource) && File.Exists(dataSource))
        {
            var backup = dataSource + ".pre_repair.bak";
            try { File.Copy(dataSource, backup, overwrite: true); }
            catch (Exception ex) { throw new InvalidOperationException("Cannot proceed with schema repair: failed to create safety backup of '" + dataSource + "'.", ex); }
        }
        // Column names are read before the rename and used on both sides of the INSERT, so every
        // legacy column must also exist in the new definition; new columns the legacy table lacks
        // take their declared defaults.
        var columns = ColumnNames(connection, "LandingLeads");
        var selectColumns = string.Join(", ", columns.Select(c => $"\"{c}\""));
        var foreignKeys = PragmaFlag(connection, "foreign_keys");
        // SQLite ignores a foreign_keys change made inside a transaction, so enforcement is
        // switched off before BeginTransaction, and only if it was on.
        if (foreignKeys) Execute(connection, "PRAGMA foreign_keys=OFF");
        var legacyAlter = PragmaFlag(connection, "legacy_alter_table");
        try
        {
            // With legacy_alter_table on, renaming does not rewrite foreign-key references to
            // LandingLeads in other tables, so those references resolve to the rebuilt table once
            // it takes the name back.
            if (!legacyAlter) Execute(connection, "PRAGMA legacy_alter_table=ON");
            // Each statement is given this transaction; if one throws before Commit, disposing the
            // uncommitted transaction rolls back and the legacy table keeps its original name.
            using var transaction = connection.BeginTransaction();
            Execute(connection, "ALTER TABLE \"LandingLeads\" RENAME TO \"LandingLeads_legacy_clientid\"", transaction);
            Execute(connection, """
CREATE TABLE "LandingLeads" (
    Id INTEGER NOT NULL CONSTRAINT PK_LandingLeads PRIMARY KEY AUTOINCREMENT,
    ClinicId INTEGER NOT NULL,
    LandingId INTEGER NOT NULL,
    CampaignId INTEGER NULL,
    ClientId INTEGER NULL,
    Mobile TEXT NOT NULL,
    FullName TEXT NULL,
    IsForFamilyMember INTEGER NOT NULL DEFAULT 0,
    FamilyMemberMobile TEXT NULL,
    PreferredCallTime TEXT NULL,
    ClientNote TEXT NULL,
    Status TEXT NOT NULL DEFAULT 'new',
    AssignedUserId INTEGER NULL,
    StaffCallNotes TEXT NULL,
    StaffTodoNotes TEXT NULL,
    FollowUpReminderAt TEXT NULL,
    LastContactedAt TEXT NULL,
    ConvertedWorkshopParticipantId INTEGER NULL,
    ConvertedAppointmentId INTEGER NULL,
    ConvertedAt TEXT NULL,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    LocalId TEXT NOT NULL,
    SyncStatus INTEGER NOT NULL DEFAULT 1,
    LastSyncedAt TEXT NULL,
    Version INTEGER NOT NULL DEFAULT 1,
    IsDeleted INTEGER NOT NULL DEFAULT 0
)
""", transaction);
            Execute(connection, $"INSERT INTO \"LandingLeads\" ({selectColumns}) SELECT {selectColumns} FROM \"LandingLeads_legacy_clientid\"", transaction);
            Execute(connection, "DROP TABLE \"LandingLeads_legacy_clientid\"", transaction);
            // Dropping the renamed table also dropped its indexes, so they are recreated on the
            // new table.
            Execute(connection, """
CREATE UNIQUE INDEX IF NOT EXISTS IX_LandingLeads_LocalId ON "LandingLeads" (LocalId);
CREATE INDEX IF NOT EXISTS IX_LandingLeads_ClinicId ON "LandingLeads" (ClinicId);
CREATE INDEX IF NOT EXISTS IX_LandingLeads_LandingId ON "LandingLeads" (LandingId);
CREATE INDEX IF NOT EXISTS IX_LandingLeads_CampaignId ON "LandingLeads" (CampaignId);
CREATE INDEX IF NOT EXISTS IX_LandingLeads_ClientId ON "LandingLeads" (ClientId);
CREATE INDEX IF NOT EXISTS IX_LandingLeads_Status ON "LandingLeads" (Status);
CREATE INDEX IF NOT EXISTS IX_LandingLeads_SyncStatus ON "LandingLeads" (SyncStatus);
CREATE INDEX IF NOT EXISTS IX_LandingLeads_FollowUpReminderAt ON "LandingLeads" (FollowUpReminderAt);
""", transaction);
            transaction.Commit();
        }
        finally
        {
            if (!legacyAlter) Execute(connection, "PRAGMA legacy_alter_table=OFF");
            if (foreignKeys) Execute(connection, "PRAGMA foreign_keys=ON");
        }
        // Reads the schema again so a rebuild that left ClientId required is reported instead of
        // passing silently.
        if (ColumnIsRequired(connection, "LandingLeads", "ClientId"))
            throw new InvalidOperationException("Critical SQLite schema repair failed: LandingLeads.ClientId is still NOT NULL.");
    }

    /// <summary>
    /// These defaults let ADD COLUMN work on a table that already has rows, since SQLite rejects
    /// adding a NOT NULL column with no default. Rows filled in this way then get a new LocalId each.
    /// </summary>
    private static readonly (string Name, string SqlType)[] ClinicServiceColumns =
    [
        ("ClinicId","INTEGER NOT NULL DEFAULT 0"), ("Name","TEXT NOT NULL DEFAULT ''"), ("ServiceCode","TEXT NULL"),
        ("Description","TEXT NULL"), ("BaseFee","TEXT NOT NULL DEFAULT '0.0'"),
        ("DefaultDurationMinutes","INTEGER NOT NULL DEFAULT 45"), ("IsActive","INTEGER NOT NULL DEFAULT 1"),
        ("OperatorSharePercent","TEXT NOT NULL DEFAULT '0.0'"), ("Color","TEXT NOT NULL DEFAULT '#0284c7'"),
        ("RoomId","INTEGER NULL"), ("RoomIds","TEXT NULL"), ("AllowedRoleIds","TEXT NULL"),
        ("AllowedStaffIds","TEXT NULL"), ("CreatedAt","TEXT NOT NULL DEFAULT '2026-01-01 00:00:00'"),
        ("UpdatedAt","TEXT NOT NULL DEFAULT '2026-01-01 00:00:00'"),
        ("LocalId","TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'"),
        ("SyncStatus","INTEGER NOT NULL DEFAULT 0"), ("LastSyncedAt","TEXT NULL"),
        ("Version","INTEGER NOT NULL DEFAULT 1"), ("IsDeleted","INTEGER NOT NULL DEFAULT 0")
    ];
    /// <summary>
    /// Makes sure clinic_services exists with every column in ClinicServiceColumns, then copies
    /// rows from a legacy ClinicServices table when one is present, and finally verifies all
    /// columns.
    /// </summary>
    private static void EnsureClinicServicesTable(DbConnection connection)
    {
        if (!TableExists(connection, "clinic_services"))
        {
            var definitions = string.Join(",\n    ", ClinicServiceColumns.Select(c => $"\"{c.Name}\" {c.SqlType}"));
            Execute(connection, $"CREATE TABLE \"clinic_services\" (\n    \"Id\" INTEGER NOT NULL CONSTRAINT \"PK_clinic_services\" PRIMARY KEY AUTOINCREMENT,\n    {definitions}\n)");
        }
        // Adding LocalId to an older table fills every row with the same column default, so fresh
        // per-row identifiers are written before the unique LocalId index below is created, which
        // would otherwise fail on duplicates.
        foreach (var (name, sqlType) in ClinicServiceColumns)
            if (!ColumnExists(connection, "clinic_services", name))
            {
                Execute(connection, $"ALTER TABLE \"clinic_services\" ADD COLUMN \"{name}\" {sqlType}");
                if (name == "LocalId") AssignClinicServiceLocalIds(connection);
            }
        Execute(connection, """
CREATE UNIQUE INDEX IF NOT EXISTS "IX_clinic_services_LocalId" ON "clinic_services" ("LocalId");
CREATE INDEX IF NOT EXISTS "IX_clinic_services_ClinicId" ON "clinic_services" ("ClinicId");
CREATE INDEX IF NOT EXISTS "IX_clinic_services_RoomId" ON "clinic_services" ("RoomId");
CREATE INDEX IF NOT EXISTS "IX_clinic_services_IsActive" ON "clinic_services" ("IsActive");
CREATE INDEX IF NOT EXISTS "IX_clinic_services_SyncStatus" ON "clinic_services" ("SyncStatus");
""");
        if (TableExists(connection, "ClinicServices"))
        {
            // Only Id and columns named in ClinicServiceColumns are copied, matched
            // case-insensitively; target columns the legacy table lacks take their defaults.
            var preparedColumns = ColumnNames(connection, "ClinicServices")
                .Where(c => string.Equals(c, "Id", StringComparison.OrdinalIgnoreCase) || ClinicServiceColumns.Any(k => string.Equals(k.Name, c, StringComparison.OrdinalIgnoreCase)))
                .Select(c => $"\"{c}\"").ToList();
            var columns = string.Join(", ", preparedColumns);
            // A legacy row is skipped when clinic_services already has a row with the same LocalId
            // or Id, so repeated runs do not duplicate copied rows.
            Execute(connection, $"""
INSERT INTO "clinic_services" ({columns})
SELECT {columns} FROM "ClinicServices" AS l
 WHERE NOT EXISTS (SELECT 1 FROM "clinic_services" AS s WHERE s."LocalId" = l."LocalId" OR s."Id" = l."Id")
""");
        }
        // Final check over the whole column list, whether the table was created, extended or left
        // alone.
        List<string> missing = [.. ClinicServiceColumns.Where(c => !ColumnExists(connection, "clinic_services", c.Name)).Select(c => c.Name)];
        if (missing.Count > 0)
            throw new InvalidOperationException($"Critical SQLite schema repair failed: clinic_services is missing {string.Join(", ", missing)}.");
    }

    /// <summary>
    /// Collects every rowid before updating, so the reader is finished before any UPDATE runs; each
    /// row then gets its own upper-case GUID string through parameters.
    /// </summary>
    private static void AssignClinicServiceLocalIds(DbConnection connection)
    {
        var rowIds = new List<long>();
        using (var select = connection.CreateCommand())
        {
            select.CommandText = "SELECT rowid FROM \"clinic_services\"";
            using var reader = select.ExecuteReader();
            while (reader.Read()) rowIds.Add(Convert.ToInt64(reader[0]));
        }
        foreach (var rowId in rowIds)
        {
            using var update = connection.CreateCommand();
            update.CommandText = "UPDATE \"clinic_services\" SET \"LocalId\" = $localId WHERE rowid = $rowId";
            var localId = update.CreateParameter();
            localId.ParameterName = "$localId";
            localId.Value = Guid.NewGuid().ToString().ToUpperInvariant();
            update.Parameters.Add(localId);
            var rowParameter = update.CreateParameter();
            rowParameter.ParameterName = "$rowId";
            rowParameter.Value = rowId;
            update.Parameters.Add(rowParameter);
            update.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The transaction is attached only when given; the LandingLeads rebuild passes it for
    /// statements inside its transaction.
    /// </summary>
    private static void Execute(DbConnection connection, string sql, DbTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        if (transaction is not null) command.Transaction = transaction;
        command.ExecuteNonQuery();
    }

    private static bool PragmaFlag(DbConnection connection, string pragma)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA " + pragma;
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L) == 1L;
    }

    private static List<string> ColumnNames(DbConnection connection, string table)
    {
        var result = new List<string>();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(\"" + table + "\")";
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(Convert.ToString(reader["name"]) ?? string.Empty);
        return result;
    }

    /// <summary>
    /// Returns the notnull flag of the first case-insensitive name match, and false when the column
    /// or table is missing.
    /// </summary>
    private static bool ColumnIsRequired(DbConnection connection, string table, string column)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(\"" + table + "\")";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (string.Equals(Convert.ToString(reader["name"]), column, StringComparison.OrdinalIgnoreCase))
                return Convert.ToInt64(reader["notnull"]) == 1L;
        return false;
    }

    /// <summary>
    /// Matching is case-insensitive, and a missing table returns false because table_info then
    /// yields no rows.
    /// </summary>
    public static bool ColumnExists(DbConnection connection, string table, string column)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(\"" + table + "\")";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            if (string.Equals(Convert.ToString(reader["name"]), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Only sqlite_master entries of type table count, so a view or index with that name does not.
    /// </summary>
    private static bool TableExists(DbConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name LIMIT 1";
        var parameter = command.CreateParameter();
        parameter.ParameterName = "$name";
        parameter.Value = table;
        command.Parameters.Add(parameter);
        return command.ExecuteScalar() is not null;
    }
}
