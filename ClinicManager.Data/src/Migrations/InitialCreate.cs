/*
 * Builds the clinic application's whole local SQLite schema in one EF Core migration, and removes
 * it again in Down. Up first creates tables that reference nothing, such as the policies, clinics,
 * letter setup, rooms, staff, therapists, users and workshop categories. It then adds the tables
 * that point at those, then the linked session, package, payment and refund tables, then all the
 * indexes in one run, and finally four minimal survey tables. Most tables repeat the columns
 * LocalId, SyncStatus, Version, LastSyncedAt and IsDeleted, and most get a unique index on
 * LocalId. Down removes ten foreign keys among the money and session tables before it drops any
 * table, because those tables reference each other.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClinicManager.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates every table Down drops, with the columns they had before the later
            // migrations; those migrations add the rest on top.
            migrationBuilder.CreateTable(
                name: "CancellationPolicies",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    FreeHoursBeforeSession = table.Column<int>(type: "INTEGER", nullable: false),
                    FreeRefundPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    SameDayPenaltyPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    KeepDepositOnSameDay = table.Column<bool>(type: "INTEGER", nullable: false),
                    PackageUnusedRefundPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    MaxUsedSessionsForFullPackageRefund = table.Column<int>(type: "INTEGER", nullable: false),
                    NoShowPenaltyPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    DeductNoShowFromPackage = table.Column<bool>(type: "INTEGER", nullable: false),
                    MinimumPenaltyAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    MaximumPenaltyAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    IncludePackageDiscountInRefund = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedById = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Every table in this migration uses an INTEGER Id with the
                    // Sqlite:Autoincrement annotation, so SQLite creates it as INTEGER PRIMARY KEY
                    // AUTOINCREMENT. Ids are then handed out in increasing order, and an id freed
                    // by a deleted row is never reused. In CancellationPolicies, CreatedById is a
                    // plain integer with no key to any table. MaximumPenaltyAmount is the only
                    // nullable amount; the percent columns, the hour threshold and
                    // MinimumPenaltyAmount are all required.
                    table.PrimaryKey("PK_CancellationPolicies", x => x.Id);
                });

            // Clinics is the parent of Holidays and WorkingDays, both created below with cascading
            // keys, so deleting a clinic row also deletes its calendar rows when foreign keys are
            // enforced. LogoData keeps the image bytes inside the row as a BLOB.
            // DefaultSelfBookedSharePercent is nullable, so reading it has to allow for a missing
            // value.
            migrationBuilder.CreateTable(
                name: "Clinics",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    LogoData = table.Column<byte[]>(type: "BLOB", nullable: true),
                    DefaultSelfBookedSharePercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The column types follow how EF Core's SQLite provider stores CLR types: bool
                    // becomes INTEGER 0 or 1, and DateTime, TimeSpan, Guid and decimal become
                    // TEXT. Because decimals are stored as text, raw SQL that sums, orders or
                    // compares amounts such as DefaultSelfBookedSharePercent works on strings
                    // rather than numbers. Clinics has no uniqueness on Name; its only unique
                    // columns are Id and LocalId.
                    table.PrimaryKey("PK_Clinics", x => x.Id);
                });

            // LetterNumberSequences keeps one counter per row: LetterType, Prefix and Year sit
            // beside LastNumber and a required Format string. All of these are NOT NULL, so a new
            // row must carry a starting LastNumber, such as 0. No key links this table to Letters
            // or LetterTemplates.
            migrationBuilder.CreateTable(
                name: "LetterNumberSequences",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LetterType = table.Column<int>(type: "INTEGER", nullable: false),
                    Prefix = table.Column<string>(type: "TEXT", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    LastNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Format = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // LetterType is a bare INTEGER here and also in LetterTemplates and Letters.
                    // No key ties the three together, so matching a sequence row to a letter by
                    // type and Year depends only on the stored numbers agreeing. No index covers
                    // LetterType or Year, and the schema does not make that pair unique.
                    table.PrimaryKey("PK_LetterNumberSequences", x => x.Id);
                });

            // LetterRecipients stands alone: no foreign key leads into it or out of it. Letters
            // has its own RecipientName, RecipientTitle, RecipientOrganization, RecipientAddress
            // and RecipientPhone text columns and no key to this table, so editing or deleting a
            // recipient row leaves existing letters unchanged. UsageCount and IsActive are NOT
            // NULL, while LastUsedAt may be null.
            migrationBuilder.CreateTable(
                name: "LetterRecipients",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Organization = table.Column<string>(type: "TEXT", nullable: true),
                    Department = table.Column<string>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Fax = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Category = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    UsageCount = table.Column<int>(type: "INTEGER", nullable: false),
                    LastUsedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LetterRecipients", x => x.Id);
                });

            // LetterTemplates is the parent of Letters.TemplateId, a key created with no delete
            // action, so a template that letters still name cannot be deleted while foreign keys
            // are enforced. BodyTemplate is required text, while Subject, HeaderTemplate,
            // FooterTemplate and Variables may be null. SortOrder is a required integer with no
            // index.
            migrationBuilder.CreateTable(
                name: "LetterTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    LetterType = table.Column<int>(type: "INTEGER", nullable: false),
                    SubType = table.Column<string>(type: "TEXT", nullable: true),
                    Subject = table.Column<string>(type: "TEXT", nullable: true),
                    BodyTemplate = table.Column<string>(type: "TEXT", nullable: false),
                    HeaderTemplate = table.Column<string>(type: "TEXT", nullable: true),
                    FooterTemplate = table.Column<string>(type: "TEXT", nullable: true),
                    Variables = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LetterTemplates", x => x.Id);
                });

            // OvertimeSettings has no link to any other table. IsEnabled, MinimumMinutes,
            // Multiplier, CalculationMethod and RatePerMinute are required and only MaxCharge may
            // be null, so a row always holds a full set of rate values plus an optional cap.
            // Sessions has its own nullable OvertimeMinutes and OvertimeCharge columns, and no key
            // ties them to a settings row.
            migrationBuilder.CreateTable(
                name: "OvertimeSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    MinimumMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    Multiplier = table.Column<decimal>(type: "TEXT", nullable: false),
                    CalculationMethod = table.Column<string>(type: "TEXT", nullable: false),
                    RatePerMinute = table.Column<decimal>(type: "TEXT", nullable: false),
                    MaxCharge = table.Column<decimal>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OvertimeSettings", x => x.Id);
                });

            // PendingOperations has no foreign keys: EntityType is free text and EntityId is a
            // nullable integer, so an entry can name a row that no longer exists or has no id yet.
            // Unlike most tables here, its LocalId gets no unique index below, so several rows may
            // share one value. OperationType is stored both as a number and as OperationTypeName
            // text, and no constraint keeps the two in step.
            migrationBuilder.CreateTable(
                name: "PendingOperations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperationType = table.Column<int>(type: "INTEGER", nullable: false),
                    OperationTypeName = table.Column<string>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: false),
                    EntityId = table.Column<int>(type: "INTEGER", nullable: true),
                    DataJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastAttemptAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxRetries = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    EntityVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    ConflictData = table.Column<string>(type: "TEXT", nullable: true),
                    BaseVersion = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // RetryCount, MaxRetries, Status, Priority and EntityVersion are NOT NULL and
                    // get no database default in this migration, so a raw SQL insert that leaves
                    // one out fails. Inserts made through EF Core send the property value instead,
                    // for example 0 for an unset int. BaseVersion is the one nullable version
                    // column.
                    table.PrimaryKey("PK_PendingOperations", x => x.Id);
                });

            // Rooms is referenced only by Appointments.RoomId, which is nullable and has no delete
            // action. An appointment may therefore have no room, and a room still named by
            // appointments cannot be deleted while keys are enforced. Workshops also has a RoomId
            // column, but no foreign key or index is created for it.
            migrationBuilder.CreateTable(
                name: "Rooms",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Capacity = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Color = table.Column<string>(type: "TEXT", nullable: true),
                    DisplayOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Capacity and DisplayOrder are required integers with no range check, so zero
                    // or negative values are accepted. Color is nullable text with no format
                    // check.
                    table.PrimaryKey("PK_Rooms", x => x.Id);
                });

            // Staff is the parent of the four Staff* tables created below, and each has a
            // cascading key on StaffId, so deleting a staff row also deletes that person's
            // attendance, document, leave and salary rows. NationalId and Mobile are required, but
            // no index or uniqueness covers them; only LocalId gets a unique index. BaseSalary and
            // the four allowance amounts are required decimals stored as TEXT.
            migrationBuilder.CreateTable(
                name: "Staff",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    NationalId = table.Column<string>(type: "TEXT", nullable: false),
                    Mobile = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    HireDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EmploymentType = table.Column<string>(type: "TEXT", nullable: false),
                    CanLogin = table.Column<bool>(type: "INTEGER", nullable: false),
                    AllowedSections = table.Column<string>(type: "TEXT", nullable: true),
                    BaseSalary = table.Column<decimal>(type: "TEXT", nullable: false),
                    HousingAllowance = table.Column<decimal>(type: "TEXT", nullable: false),
                    TransportAllowance = table.Column<decimal>(type: "TEXT", nullable: false),
                    FamilyAllowance = table.Column<decimal>(type: "TEXT", nullable: false),
                    FoodAllowance = table.Column<decimal>(type: "TEXT", nullable: false),
                    TerminationDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Username = table.Column<string>(type: "TEXT", nullable: true),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    LastLoginAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ProfileImagePath = table.Column<string>(type: "TEXT", nullable: true),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Username and PasswordHash are nullable in Staff, while the same two columns
                    // are required in Users. Staff has no key to Users, so the database enforces
                    // no pairing between a staff row's login fields and any user row.
                    // AllowedSections is nullable text with no structure checked by the schema.
                    table.PrimaryKey("PK_Staff", x => x.Id);
                });

            // SyncConflicts keeps both sides of a clash as required JSON text in LocalDataJson and
            // ServerDataJson, so a conflict row cannot be stored without a copy of each side. Its
            // LocalId has no index and no uniqueness, so several conflict rows can name the same
            // record, and ServerId is nullable. IsResolved is required while Resolution and
            // ResolvedAt are nullable, and no constraint ties the three together. This table has
            // none of the SyncStatus, Version or IsDeleted columns that most other tables carry.
            migrationBuilder.CreateTable(
                name: "SyncConflicts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EntityType = table.Column<string>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerId = table.Column<int>(type: "INTEGER", nullable: true),
                    LocalVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    ServerVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    LocalDataJson = table.Column<string>(type: "TEXT", nullable: false),
                    ServerDataJson = table.Column<string>(type: "TEXT", nullable: false),
                    ConflictingFields = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorCode = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    DetectedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsResolved = table.Column<bool>(type: "INTEGER", nullable: false),
                    Resolution = table.Column<int>(type: "INTEGER", nullable: true),
                    ResolvedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // No index is created on EntityType, LocalId or IsResolved, so a lookup of the
                    // conflicts for one record scans the whole table.
                    table.PrimaryKey("PK_SyncConflicts", x => x.Id);
                });

            // Therapists is the target of fourteen foreign keys in this migration. Those from the
            // four Therapist* tables, SessionPackages, Appointments, Sessions and SessionNotes
            // cascade. The keys from Clients, Workshops (two), Letters and Payments (two) have no
            // delete action, so a therapist still named by a client, workshop, letter or payment
            // cannot be deleted while keys are enforced. DefaultSessionFee and
            // DefaultSessionDurationMinutes are required.
            migrationBuilder.CreateTable(
                name: "Therapists",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Mobile = table.Column<string>(type: "TEXT", nullable: false),
                    NationalId = table.Column<string>(type: "TEXT", nullable: true),
                    Specialty = table.Column<string>(type: "TEXT", nullable: true),
                    LicenseNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Education = table.Column<string>(type: "TEXT", nullable: true),
                    Bio = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultSessionFee = table.Column<decimal>(type: "TEXT", nullable: false),
                    DefaultSessionDurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Color = table.Column<string>(type: "TEXT", nullable: true),
                    DisplayOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ProfileImagePath = table.Column<string>(type: "TEXT", nullable: true),
                    ClientRatingAverage = table.Column<decimal>(type: "TEXT", nullable: true),
                    ClientRatingCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: true),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    CanLogin = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // UserId is a plain nullable integer with no foreign key to Users, and
                    // Users.RefId likewise points nowhere, so the database enforces no link
                    // between a therapist and a user. ClientRatingAverage is nullable while
                    // ClientRatingCount is required, so a therapist with no ratings can hold a
                    // null average beside a count of 0.
                    table.PrimaryKey("PK_Therapists", x => x.Id);
                });

            // Users is referenced by four nullable keys, none with a delete action:
            // Letters.ApprovedById, Letters.AuthorUserId, LetterHistories.UserId and
            // Sessions.OperatorUserId. A user row named by any of them cannot be deleted while
            // keys are enforced. Username is required but has no index and is not unique in this
            // migration; only LocalId has a unique index.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Mobile = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    CanLogin = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    AllowedSections = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    RefId = table.Column<int>(type: "INTEGER", nullable: true),
                    MustChangePassword = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The CreatedById columns of CancellationPolicies, TherapistCommissions,
                    // TherapistSettlements, SessionPackages, Payments and Refunds are plain
                    // integers with no key to this table. The same holds for the ApprovedById
                    // columns of Refunds and StaffLeaves and for the user id columns of Payments
                    // and PaymentAuditLogs, so none of them stops a user row from being deleted.
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // WorkshopCategories is referenced by Workshops.CategoryId, which is nullable and has
            // no delete action. A workshop may therefore have no category, and a category still in
            // use cannot be deleted while keys are enforced. Color and Icon are required text
            // here, unlike the nullable Color columns of Rooms and Therapists.
            migrationBuilder.CreateTable(
                name: "WorkshopCategories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Color = table.Column<string>(type: "TEXT", nullable: false),
                    Icon = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkshopCategories", x => x.Id);
                });

            // Holidays, like PaymentAuditLogs and the survey tables, has none of the LocalId,
            // SyncStatus, Version or IsDeleted columns, and no CreatedAt or UpdatedAt either. Each
            // row holds only a clinic, a date and the IsRecurringYearly flag.
            migrationBuilder.CreateTable(
                name: "Holidays",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClinicId = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsRecurringYearly = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Date is required and stored as TEXT. The only index is IX_Holidays_ClinicId
                    // further down, and the pair of ClinicId and Date is not unique, so the same
                    // clinic and day can appear twice.
                    table.PrimaryKey("PK_Holidays", x => x.Id);
                    // Deleting a clinic deletes its holiday rows through this cascade, provided
                    // the connection enforces foreign keys.
                    table.ForeignKey(
                        name: "FK_Holidays_Clinics_ClinicId",
                        column: x => x.ClinicId,
                        principalTable: "Clinics",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // WorkingDays holds one schedule line per row: DayOfWeek as an integer, required
            // StartTime and EndTime, and an optional break whose two ends are nullable separately.
            // One break end can therefore be set without the other. The schema does not check
            // EndTime against StartTime. ServerId is a nullable integer that no key or index
            // covers.
            migrationBuilder.CreateTable(
                name: "WorkingDays",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClinicId = table.Column<int>(type: "INTEGER", nullable: false),
                    ServerId = table.Column<int>(type: "INTEGER", nullable: true),
                    DayOfWeek = table.Column<int>(type: "INTEGER", nullable: false),
                    IsWorkingDay = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartTime = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    EndTime = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    BreakStartTime = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    BreakEndTime = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkingDays", x => x.Id);
                    // This key cascades in the same way as Holidays, so removing a clinic removes
                    // its working-day rows. ClinicId with DayOfWeek is not unique, so one clinic
                    // can hold several rows for the same weekday.
                    table.ForeignKey(
                        name: "FK_WorkingDays_Clinics_ClinicId",
                        column: x => x.ClinicId,
                        principalTable: "Clinics",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StaffAttendances stores the day as a DateTime and the clock and break times as
            // nullable TimeSpans, so a row can exist for a day before any time has been entered.
            // WorkedHours and OvertimeHours are required decimals, so every row must carry a
            // number for each, such as 0. Status is required text, and StaffId with Date is not
            // unique.
            migrationBuilder.CreateTable(
                name: "StaffAttendances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StaffId = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ClockIn = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    ClockOut = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    BreakStart = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    BreakEnd = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    WorkedHours = table.Column<decimal>(type: "TEXT", nullable: false),
                    OvertimeHours = table.Column<decimal>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StaffAttendances", x => x.Id);
                    // This key cascades on StaffId: attendance rows are deleted with their staff
                    // row, and the next three Staff* tables use the same cascade.
                    table.ForeignKey(
                        name: "FK_StaffAttendances_Staff_StaffId",
                        column: x => x.StaffId,
                        principalTable: "Staff",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StaffDocuments keeps only a path and metadata for each file, never the file's bytes.
            // FileName, FilePath and FileType are required here, whereas the same three columns
            // are nullable in TherapistDocuments. FileSizeBytes maps a C# long to a 64-bit
            // INTEGER, so sizes above 2 GB fit. The cascade from Staff deletes the rows but not
            // the files their paths name.
            migrationBuilder.CreateTable(
                name: "StaffDocuments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StaffId = table.Column<int>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    FilePath = table.Column<string>(type: "TEXT", nullable: false),
                    FileType = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    FileExtension = table.Column<string>(type: "TEXT", nullable: true),
                    UploadedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StaffDocuments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StaffDocuments_Staff_StaffId",
                        column: x => x.StaffId,
                        principalTable: "Staff",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StaffLeaves records a date range with required StartDate and EndDate, and nothing in
            // the schema orders them, so an end before the start can be stored. ApprovedById is a
            // nullable integer with no key to Users or Staff, and ApprovedAt and RejectionNote are
            // nullable. LeaveType and Status are required free text.
            migrationBuilder.CreateTable(
                name: "StaffLeaves",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StaffId = table.Column<int>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LeaveType = table.Column<string>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    RejectionNote = table.Column<string>(type: "TEXT", nullable: true),
                    ApprovedById = table.Column<int>(type: "INTEGER", nullable: true),
                    ApprovedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StaffLeaves", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StaffLeaves_Staff_StaffId",
                        column: x => x.StaffId,
                        principalTable: "Staff",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StaffSalaries stores each earning, each deduction and the totals GrossTotal,
            // TotalDeductions and NetSalary as separate required columns. The database derives
            // none of them, so a row holds whatever totals were written. A row with BaseSalary
            // 1000 and Bonus 50 and all other earnings 0 shows GrossTotal 1050 only if 1050 was
            // stored, and any other value is accepted just as well. StaffId, Year and Month
            // together are not unique.
            migrationBuilder.CreateTable(
                name: "StaffSalaries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StaffId = table.Column<int>(type: "INTEGER", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    Month = table.Column<int>(type: "INTEGER", nullable: false),
                    BaseSalary = table.Column<decimal>(type: "TEXT", nullable: false),
                    HousingAllowance = table.Column<decimal>(type: "TEXT", nullable: false),
                    TransportAllowance = table.Column<decimal>(type: "TEXT", nullable: false),
                    FoodAllowance = table.Column<decimal>(type: "TEXT", nullable: false),
                    FamilyAllowance = table.Column<decimal>(type: "TEXT", nullable: false),
                    OvertimePay = table.Column<decimal>(type: "TEXT", nullable: false),
                    Bonus = table.Column<decimal>(type: "TEXT", nullable: false),
                    OtherEarnings = table.Column<decimal>(type: "TEXT", nullable: false),
                    GrossTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxDeduction = table.Column<decimal>(type: "TEXT", nullable: false),
                    InsuranceDeduction = table.Column<decimal>(type: "TEXT", nullable: false),
                    LoanDeduction = table.Column<decimal>(type: "TEXT", nullable: false),
                    AbsenceDeduction = table.Column<decimal>(type: "TEXT", nullable: false),
                    OtherDeductions = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalDeductions = table.Column<decimal>(type: "TEXT", nullable: false),
                    NetSalary = table.Column<decimal>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    PaidAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: true),
                    ReferenceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    WorkingDays = table.Column<int>(type: "INTEGER", nullable: false),
                    PresentDays = table.Column<int>(type: "INTEGER", nullable: false),
                    AbsentDays = table.Column<int>(type: "INTEGER", nullable: false),
                    LeaveDays = table.Column<int>(type: "INTEGER", nullable: false),
                    OvertimeHours = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // WorkingDays, PresentDays, AbsentDays and LeaveDays are required integer
                    // counts in this table. They have no link to the WorkingDays table despite the
                    // shared name. PaidAt, PaymentMethod and ReferenceNumber are nullable while
                    // Status is required.
                    table.PrimaryKey("PK_StaffSalaries", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StaffSalaries_Staff_StaffId",
                        column: x => x.StaffId,
                        principalTable: "Staff",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Clients is created after Therapists because its TherapistId key names that table.
            // The key is nullable with no delete action, so a client may have no therapist.
            // FirstName, LastName and Phone are the only required personal fields; FileNumber and
            // NationalId are nullable and get no index, so neither has to be unique. The history
            // columns hold free text.
            migrationBuilder.CreateTable(
                name: "Clients",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    FileNumber = table.Column<string>(type: "TEXT", nullable: true),
                    NationalId = table.Column<string>(type: "TEXT", nullable: true),
                    BirthDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Gender = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: false),
                    PhoneSecondary = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    EmergencyContact = table.Column<string>(type: "TEXT", nullable: true),
                    EmergencyPhone = table.Column<string>(type: "TEXT", nullable: true),
                    ReferralSource = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    MaritalStatus = table.Column<string>(type: "TEXT", nullable: true),
                    EducationLevel = table.Column<string>(type: "TEXT", nullable: true),
                    Occupation = table.Column<string>(type: "TEXT", nullable: true),
                    ChildrenCount = table.Column<int>(type: "INTEGER", nullable: true),
                    ChiefComplaint = table.Column<string>(type: "TEXT", nullable: true),
                    MedicalHistory = table.Column<string>(type: "TEXT", nullable: true),
                    MedicationHistory = table.Column<string>(type: "TEXT", nullable: true),
                    FamilyMembers = table.Column<string>(type: "TEXT", nullable: true),
                    IllnessRecords = table.Column<string>(type: "TEXT", nullable: true),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Clients is the parent of seven keys. Those from Letters and
                    // WorkshopParticipants are nullable with no delete action. Those from
                    // SessionPackages, Appointments, Sessions, Payments and Refunds cascade.
                    // Deleting a client therefore reaches into the session and money tables
                    // whenever foreign keys are enforced.
                    table.PrimaryKey("PK_Clients", x => x.Id);
                    // No onDelete is given, so the key is created with no referential action. When
                    // a therapist is deleted, SQLite neither deletes nor clears the client rows
                    // that name it. With foreign keys enabled, the delete is refused while any
                    // client still holds that TherapistId.
                    table.ForeignKey(
                        name: "FK_Clients_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id");
                });

            // TherapistAvailabilities has the same day and time columns as WorkingDays, kept per
            // therapist, and adds a required EffectiveFrom and a nullable EffectiveTo, so an
            // open-ended row has a null EffectiveTo. Nothing in the schema keeps two rows for the
            // same therapist and DayOfWeek from overlapping in time. The break ends are nullable
            // separately.
            migrationBuilder.CreateTable(
                name: "TherapistAvailabilities",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: false),
                    DayOfWeek = table.Column<int>(type: "INTEGER", nullable: false),
                    IsAvailable = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartTime = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    EndTime = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    BreakStartTime = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    BreakEndTime = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    EffectiveFrom = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EffectiveTo = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TherapistAvailabilities", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TherapistAvailabilities_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TherapistCommissions also uses an EffectiveFrom and EffectiveTo window, with
            // EffectiveTo nullable. ClinicSharePercent is required and
            // SelfBookedClinicSharePercent is nullable. Payments stores its own
            // ClinicSharePercent, ClinicAmount and TherapistAmount with no key back to this table,
            // so changing a commission row leaves earlier payment rows as they were.
            migrationBuilder.CreateTable(
                name: "TherapistCommissions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: false),
                    ClinicSharePercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    SelfBookedClinicSharePercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    EffectiveFrom = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EffectiveTo = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TherapistCommissions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TherapistCommissions_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TherapistDocuments has the same shape as StaffDocuments except that FileName,
            // FilePath and FileType may be null here. It cascades from Therapists, so deleting a
            // therapist deletes these rows but not the files their paths name.
            migrationBuilder.CreateTable(
                name: "TherapistDocuments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: true),
                    FilePath = table.Column<string>(type: "TEXT", nullable: true),
                    FileType = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    FileExtension = table.Column<string>(type: "TEXT", nullable: true),
                    UploadedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TherapistDocuments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TherapistDocuments_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TherapistSettlements keeps a summary for a period. SessionCount, TotalRevenue,
            // ClinicShare, TherapistShare, PreviousPayments, AmountDue and AmountPaid are all
            // required and stored independently. No key ties a settlement to the sessions or
            // payments it covers; PeriodStart and PeriodEnd are the only link, and overlapping
            // periods for one therapist are not prevented.
            migrationBuilder.CreateTable(
                name: "TherapistSettlements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: false),
                    PeriodStart = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PeriodEnd = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SessionCount = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalRevenue = table.Column<decimal>(type: "TEXT", nullable: false),
                    ClinicShare = table.Column<decimal>(type: "TEXT", nullable: false),
                    TherapistShare = table.Column<decimal>(type: "TEXT", nullable: false),
                    PreviousPayments = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountDue = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountPaid = table.Column<decimal>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: true),
                    ReferenceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    PaidAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TherapistSettlements", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TherapistSettlements_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Workshops has three nullable keys with no delete action: FacilitatorId and
            // SecondFacilitatorId to Therapists, and CategoryId to WorkshopCategories.
            // FacilitatorName and FacilitatorPhone are free text beside them, so a facilitator can
            // be recorded without a therapist row. RoomId, MinAge and MaxAge have no constraint.
            // CertificateVisualStyle and CertificateLanguage are required text, so every insert
            // must supply them.
            migrationBuilder.CreateTable(
                name: "Workshops",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    WorkshopType = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetAudience = table.Column<string>(type: "TEXT", nullable: true),
                    MinAge = table.Column<int>(type: "INTEGER", nullable: true),
                    MaxAge = table.Column<int>(type: "INTEGER", nullable: true),
                    CategoryId = table.Column<int>(type: "INTEGER", nullable: true),
                    FacilitatorId = table.Column<int>(type: "INTEGER", nullable: true),
                    SecondFacilitatorId = table.Column<int>(type: "INTEGER", nullable: true),
                    FacilitatorName = table.Column<string>(type: "TEXT", nullable: true),
                    FacilitatorPhone = table.Column<string>(type: "TEXT", nullable: true),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TotalHours = table.Column<decimal>(type: "TEXT", nullable: true),
                    TotalSessions = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionDurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    ScheduleDescription = table.Column<string>(type: "TEXT", nullable: true),
                    Location = table.Column<string>(type: "TEXT", nullable: true),
                    RoomId = table.Column<int>(type: "INTEGER", nullable: true),
                    MaxParticipants = table.Column<int>(type: "INTEGER", nullable: false),
                    MinParticipants = table.Column<int>(type: "INTEGER", nullable: false),
                    Fee = table.Column<decimal>(type: "TEXT", nullable: false),
                    EarlyBirdFee = table.Column<decimal>(type: "TEXT", nullable: true),
                    EarlyBirdDeadline = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Tags = table.Column<string>(type: "TEXT", nullable: true),
                    IsOnline = table.Column<bool>(type: "INTEGER", nullable: false),
                    OnlineLink = table.Column<string>(type: "TEXT", nullable: true),
                    Mode = table.Column<string>(type: "TEXT", nullable: true),
                    Classification = table.Column<string>(type: "TEXT", nullable: true),
                    CertificateTemplate = table.Column<string>(type: "TEXT", nullable: true),
                    CertificateSignatoriesJson = table.Column<string>(type: "TEXT", nullable: true),
                    CertificateLicenseNumber = table.Column<string>(type: "TEXT", nullable: true),
                    CertificateVisualStyle = table.Column<string>(type: "TEXT", nullable: false),
                    CertificateLanguage = table.Column<string>(type: "TEXT", nullable: false),
                    TitleEn = table.Column<string>(type: "TEXT", nullable: true),
                    Prerequisites = table.Column<string>(type: "TEXT", nullable: true),
                    Materials = table.Column<string>(type: "TEXT", nullable: true),
                    ImageUrl = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Workshops is the parent of WorkshopParticipants and WorkshopSessions, both
                    // of which cascade, and through them of WorkshopAttendances. Deleting a
                    // workshop therefore removes its whole participant, session and attendance
                    // tree when keys are enforced.
                    table.PrimaryKey("PK_Workshops", x => x.Id);
                    // Two keys from Workshops to Therapists need different names, so each name
                    // ends in its column, FacilitatorId or SecondFacilitatorId. Dropping either
                    // key later must use that exact name.
                    table.ForeignKey(
                        name: "FK_Workshops_Therapists_FacilitatorId",
                        column: x => x.FacilitatorId,
                        principalTable: "Therapists",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Workshops_Therapists_SecondFacilitatorId",
                        column: x => x.SecondFacilitatorId,
                        principalTable: "Therapists",
                        principalColumn: "Id");
                    // A category key with no delete action. Deleting a workshop does not touch its
                    // category, and deleting a category that a workshop still names is refused
                    // while keys are enforced.
                    table.ForeignKey(
                        name: "FK_Workshops_WorkshopCategories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "WorkshopCategories",
                        principalColumn: "Id");
                });

            // Letters has six foreign keys, none with a delete action: to Clients,
            // LetterTemplates, Therapists, Users twice (AuthorUserId and ApprovedById) and to
            // itself through ParentLetterId. Sender and recipient details are text columns in the
            // row, not a key to LetterRecipients. LetterNumber is nullable and not unique.
            // LetterType, Direction, Priority and Status are required integers, while
            // DeliveryMethod may be null.
            migrationBuilder.CreateTable(
                name: "Letters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LetterNumber = table.Column<string>(type: "TEXT", nullable: true),
                    SubType = table.Column<string>(type: "TEXT", nullable: true),
                    LetterType = table.Column<int>(type: "INTEGER", nullable: false),
                    Direction = table.Column<int>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    SenderName = table.Column<string>(type: "TEXT", nullable: true),
                    SenderTitle = table.Column<string>(type: "TEXT", nullable: true),
                    RecipientName = table.Column<string>(type: "TEXT", nullable: true),
                    RecipientTitle = table.Column<string>(type: "TEXT", nullable: true),
                    RecipientOrganization = table.Column<string>(type: "TEXT", nullable: true),
                    RecipientAddress = table.Column<string>(type: "TEXT", nullable: true),
                    RecipientPhone = table.Column<string>(type: "TEXT", nullable: true),
                    ClientId = table.Column<int>(type: "INTEGER", nullable: true),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: true),
                    AuthorUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    TemplateId = table.Column<int>(type: "INTEGER", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ApprovedById = table.Column<int>(type: "INTEGER", nullable: true),
                    ApprovedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SentAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeliveredAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeliveryMethod = table.Column<int>(type: "INTEGER", nullable: true),
                    TrackingNumber = table.Column<string>(type: "TEXT", nullable: true),
                    ParentLetterId = table.Column<int>(type: "INTEGER", nullable: true),
                    ResponseLetterNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Tags = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    AttachmentCount = table.Column<int>(type: "INTEGER", nullable: false),
                    IsConfidential = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Letters is the parent of LetterAttachments and LetterHistories, which both
                    // cascade, so removing a letter removes its attachment and history rows. The
                    // files named by an attachment's FilePath are outside the database and that
                    // cascade does not touch them. AttachmentCount is a stored required integer
                    // that is not kept in step with the attachment rows by the schema.
                    table.PrimaryKey("PK_Letters", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Letters_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Letters_LetterTemplates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "LetterTemplates",
                        principalColumn: "Id");
                    // ParentLetterId points back into Letters with no delete action, so a letter
                    // named as parent by another letter cannot be deleted while keys are enforced.
                    // A chain where letter 3 names 2 and letter 2 names 1 can only be deleted as
                    // 3, then 2, then 1.
                    table.ForeignKey(
                        name: "FK_Letters_Letters_ParentLetterId",
                        column: x => x.ParentLetterId,
                        principalTable: "Letters",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Letters_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Letters_Users_ApprovedById",
                        column: x => x.ApprovedById,
                        principalTable: "Users",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Letters_Users_AuthorUserId",
                        column: x => x.AuthorUserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // SessionPackages holds a package's counts and money side by side. TotalSessions,
            // UsedSessions, PricePerSession, TotalPrice, DiscountPercent, DiscountAmount,
            // FinalPrice, PaidAmount and DepositAmount are all required stored values, and the
            // database relates none of them. A row with TotalSessions 10 and UsedSessions 12, or
            // PaidAmount above FinalPrice, is accepted. Name and Status are required text and
            // ExpiryDate is nullable.
            migrationBuilder.CreateTable(
                name: "SessionPackages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClientId = table.Column<int>(type: "INTEGER", nullable: false),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalSessions = table.Column<int>(type: "INTEGER", nullable: false),
                    UsedSessions = table.Column<int>(type: "INTEGER", nullable: false),
                    PricePerSession = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    FinalPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaidAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    DepositAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsDepositPaid = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpiryDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // SessionPackages is referenced with no delete action by Appointments,
                    // Sessions, Payments and Refunds, and with a cascade by SessionPackageUsages
                    // and SessionPackagePayments. A package cannot be deleted while any
                    // appointment, session, payment or refund names it, but its usage and payment
                    // link rows go with it.
                    table.PrimaryKey("PK_SessionPackages", x => x.Id);
                    // This key cascades from Clients, and the key below cascades from Therapists,
                    // so a package row is removed when either its client or its therapist is
                    // deleted.
                    table.ForeignKey(
                        name: "FK_SessionPackages_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SessionPackages_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // WorkshopParticipants lets ClientId be null while FullName and Phone are required, so
            // a participant can be recorded without a client row. PaymentId is a nullable integer
            // with no key to Payments. Status, PaymentStatus and CertificateStatus are required
            // integers. AmountPaid is required and AgreedFee is nullable, and no constraint
            // relates them to the workshop's Fee.
            migrationBuilder.CreateTable(
                name: "WorkshopParticipants",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WorkshopId = table.Column<int>(type: "INTEGER", nullable: false),
                    ClientId = table.Column<int>(type: "INTEGER", nullable: true),
                    FullName = table.Column<string>(type: "TEXT", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    NationalId = table.Column<string>(type: "TEXT", nullable: true),
                    Age = table.Column<int>(type: "INTEGER", nullable: true),
                    Gender = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    AmountPaid = table.Column<decimal>(type: "TEXT", nullable: false),
                    AgreedFee = table.Column<decimal>(type: "TEXT", nullable: true),
                    PaymentId = table.Column<int>(type: "INTEGER", nullable: true),
                    CertificateStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    CertificateNumber = table.Column<string>(type: "TEXT", nullable: true),
                    CertificateDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    RegistrationDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkshopParticipants", x => x.Id);
                    // ClientId has no delete action, unlike the cascading client keys of the
                    // session and money tables. A client enrolled in a workshop cannot be deleted
                    // while keys are enforced, even though most of that client's other rows would
                    // cascade away.
                    table.ForeignKey(
                        name: "FK_WorkshopParticipants_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id");
                    // Participants cascade from their workshop, and their attendance rows then
                    // cascade from them.
                    table.ForeignKey(
                        name: "FK_WorkshopParticipants_Workshops_WorkshopId",
                        column: x => x.WorkshopId,
                        principalTable: "Workshops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // WorkshopSessions numbers each workshop's meetings with a required SessionNumber, but
            // no unique index covers WorkshopId with SessionNumber. SessionDate is a date, while
            // StartTime and EndTime are TimeSpans in separate columns that the schema does not
            // compare.
            migrationBuilder.CreateTable(
                name: "WorkshopSessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WorkshopId = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    SessionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StartTime = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    EndTime = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    Location = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // WorkshopSessions is also the parent of WorkshopAttendances through a
                    // cascading key, so deleting one session deletes its attendance rows.
                    table.PrimaryKey("PK_WorkshopSessions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WorkshopSessions_Workshops_WorkshopId",
                        column: x => x.WorkshopId,
                        principalTable: "Workshops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LetterAttachments calls its 64-bit size column FileSize, while the staff and
            // therapist document tables use FileSizeBytes. FileName and FilePath are required and
            // ContentType is nullable. Rows here are removed with their letter by the cascade
            // below.
            migrationBuilder.CreateTable(
                name: "LetterAttachments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LetterId = table.Column<int>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    FilePath = table.Column<string>(type: "TEXT", nullable: false),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: false),
                    ContentType = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LetterAttachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LetterAttachments_Letters_LetterId",
                        column: x => x.LetterId,
                        principalTable: "Letters",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LetterHistories stores a required Action text and nullable OldStatus and NewStatus
            // integers for each entry. UserId links to Users with no delete action, and UserName
            // is kept beside it as text. The cascade from Letters removes all history rows of a
            // deleted letter.
            migrationBuilder.CreateTable(
                name: "LetterHistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LetterId = table.Column<int>(type: "INTEGER", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    OldStatus = table.Column<int>(type: "INTEGER", nullable: true),
                    NewStatus = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LetterHistories", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LetterHistories_Letters_LetterId",
                        column: x => x.LetterId,
                        principalTable: "Letters",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Without a delete action, a user named in history rows cannot be deleted
                    // while keys are enforced. UserName stays in the row independently of that
                    // key.
                    table.ForeignKey(
                        name: "FK_LetterHistories_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // Appointments links a required client and therapist, both with cascading keys, and an
            // optional room and session package, both with no delete action. ServiceId is a
            // nullable integer that is indexed below but has no foreign key, as is ServiceId in
            // Sessions and Payments. Status, BookingType and BookingSource are required text.
            // DiscountAmount and DiscountPercent are required, while CustomFee and
            // ClinicSharePercent may be null.
            migrationBuilder.CreateTable(
                name: "Appointments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClientId = table.Column<int>(type: "INTEGER", nullable: false),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: false),
                    RoomId = table.Column<int>(type: "INTEGER", nullable: true),
                    AppointmentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StartTime = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    EndTime = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    DurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    ServiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    BookingType = table.Column<string>(type: "TEXT", nullable: false),
                    BookingSource = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CancellationReason = table.Column<string>(type: "TEXT", nullable: true),
                    SmsReminderSent = table.Column<bool>(type: "INTEGER", nullable: false),
                    RegisteredBy = table.Column<string>(type: "TEXT", nullable: true),
                    CustomFee = table.Column<decimal>(type: "TEXT", nullable: true),
                    ClinicSharePercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    SessionPackageId = table.Column<int>(type: "INTEGER", nullable: true),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountReasonCode = table.Column<string>(type: "TEXT", nullable: true),
                    DiscountReasonText = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // AppointmentDate, StartTime and EndTime are separate columns. The schema
                    // checks neither EndTime against StartTime nor either of them against
                    // DurationMinutes, and nothing keeps two appointments for the same therapist
                    // or room from overlapping.
                    table.PrimaryKey("PK_Appointments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Appointments_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Appointments_Rooms_RoomId",
                        column: x => x.RoomId,
                        principalTable: "Rooms",
                        principalColumn: "Id");
                    // A package key with no delete action. An appointment outside any package
                    // leaves SessionPackageId null, and a package that appointments still name
                    // cannot be deleted while keys are enforced.
                    table.ForeignKey(
                        name: "FK_Appointments_SessionPackages_SessionPackageId",
                        column: x => x.SessionPackageId,
                        principalTable: "SessionPackages",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Appointments_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sessions has four keys: cascading ones to Clients and Therapists, and ones with no
            // delete action to SessionPackages and to Users through OperatorUserId. AppointmentId
            // and ServiceId are nullable integers with no foreign key. Fee and the two discount
            // columns are required and BaseFee is nullable. The actual start, end, duration and
            // overtime columns are all nullable, so a row can be stored before any of those values
            // are known.
            migrationBuilder.CreateTable(
                name: "Sessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClientId = table.Column<int>(type: "INTEGER", nullable: false),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: false),
                    AppointmentId = table.Column<int>(type: "INTEGER", nullable: true),
                    RegisteredBy = table.Column<string>(type: "TEXT", nullable: true),
                    SessionPackageId = table.Column<int>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SessionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SessionNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    DurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionType = table.Column<string>(type: "TEXT", nullable: true),
                    MainTopics = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    PrivateNotes = table.Column<string>(type: "TEXT", nullable: true),
                    Homework = table.Column<string>(type: "TEXT", nullable: true),
                    NextSessionGoals = table.Column<string>(type: "TEXT", nullable: true),
                    MoodRating = table.Column<string>(type: "TEXT", nullable: true),
                    CancellationReason = table.Column<string>(type: "TEXT", nullable: true),
                    Fee = table.Column<decimal>(type: "TEXT", nullable: false),
                    CanEditUntil = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ServiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    OperatorUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    BaseFee = table.Column<decimal>(type: "TEXT", nullable: true),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountReasonCode = table.Column<string>(type: "TEXT", nullable: true),
                    DiscountReasonText = table.Column<string>(type: "TEXT", nullable: true),
                    ActualStartTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ActualEndTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ActualDurationMinutes = table.Column<int>(type: "INTEGER", nullable: true),
                    OvertimeMinutes = table.Column<int>(type: "INTEGER", nullable: true),
                    OvertimeCharge = table.Column<decimal>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Sessions is the parent of SessionNotes and SessionPackageUsages, which both
                    // cascade, and of Payments.SessionId and Refunds.SessionId, which have no
                    // delete action. A session that payments or refunds still name cannot be
                    // deleted while keys are enforced. SessionNumber is required and not unique
                    // per client.
                    table.PrimaryKey("PK_Sessions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Sessions_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Sessions_SessionPackages_SessionPackageId",
                        column: x => x.SessionPackageId,
                        principalTable: "SessionPackages",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Sessions_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // OperatorUserId has no delete action and is indexed below. A user still named
                    // here cannot be deleted while keys are enforced.
                    table.ForeignKey(
                        name: "FK_Sessions_Users_OperatorUserId",
                        column: x => x.OperatorUserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // WorkshopAttendances is created last among the workshop tables because it names both
            // WorkshopParticipants and WorkshopSessions. Both keys cascade, so an attendance row
            // goes when either its participant or its session is deleted. No unique index covers
            // the pair, so one participant can hold two rows for the same session, and nothing
            // checks that both parents belong to the same workshop.
            migrationBuilder.CreateTable(
                name: "WorkshopAttendances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WorkshopSessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    ParticipantId = table.Column<int>(type: "INTEGER", nullable: false),
                    AttendanceStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    CheckInTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CheckOutTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkshopAttendances", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WorkshopAttendances_WorkshopParticipants_ParticipantId",
                        column: x => x.ParticipantId,
                        principalTable: "WorkshopParticipants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_WorkshopAttendances_WorkshopSessions_WorkshopSessionId",
                        column: x => x.WorkshopSessionId,
                        principalTable: "WorkshopSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SessionNotes has a required SessionId that gets a unique index below, so each
            // session has at most one note row. TherapistId is required and cascades separately
            // from the session key, so a note is deleted when either its session or its therapist
            // is. NoteFormat and IsDraft are required. Every clinical text field is nullable, as
            // are FinalizedAt and ProgressRating, and the schema does not tie FinalizedAt to
            // IsDraft.
            migrationBuilder.CreateTable(
                name: "SessionNotes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: false),
                    NoteFormat = table.Column<string>(type: "TEXT", nullable: false),
                    Subjective = table.Column<string>(type: "TEXT", nullable: true),
                    Objective = table.Column<string>(type: "TEXT", nullable: true),
                    Assessment = table.Column<string>(type: "TEXT", nullable: true),
                    Plan = table.Column<string>(type: "TEXT", nullable: true),
                    ReportedEmotions = table.Column<string>(type: "TEXT", nullable: true),
                    MoodState = table.Column<string>(type: "TEXT", nullable: true),
                    CooperationLevel = table.Column<string>(type: "TEXT", nullable: true),
                    CognitiveState = table.Column<string>(type: "TEXT", nullable: true),
                    AlertSymptoms = table.Column<string>(type: "TEXT", nullable: true),
                    ProgressRating = table.Column<int>(type: "INTEGER", nullable: true),
                    DiagnosisCodes = table.Column<string>(type: "TEXT", nullable: true),
                    InterventionsUsed = table.Column<string>(type: "TEXT", nullable: true),
                    Homework = table.Column<string>(type: "TEXT", nullable: true),
                    NextSessionDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AdditionalNotes = table.Column<string>(type: "TEXT", nullable: true),
                    IsDraft = table.Column<bool>(type: "INTEGER", nullable: false),
                    FinalizedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SessionNotes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SessionNotes_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SessionNotes_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SessionPackageUsages links a package to a session with a required
            // SessionNumberInPackage. Both keys cascade, and neither the pair nor the number is
            // unique, so the schema allows the same session to be recorded twice against one
            // package. The schema does not compare the rows counted here with
            // SessionPackages.UsedSessions.
            migrationBuilder.CreateTable(
                name: "SessionPackageUsages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SessionPackageId = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionNumberInPackage = table.Column<int>(type: "INTEGER", nullable: false),
                    UsedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SessionPackageUsages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SessionPackageUsages_SessionPackages_SessionPackageId",
                        column: x => x.SessionPackageId,
                        principalTable: "SessionPackages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SessionPackageUsages_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PaymentAuditLogs is created before Payments even though its PaymentId key names
            // Payments. SQLite keeps the parent table's name in the table definition and only
            // resolves it when rows are written, so this order is accepted, and Payments exists by
            // the time Up finishes. UserId and UserName are both required, and UserId has no key
            // to Users. OldValues, NewValues and ChangedFields are nullable text.
            migrationBuilder.CreateTable(
                name: "PaymentAuditLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PaymentId = table.Column<int>(type: "INTEGER", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    OldValues = table.Column<string>(type: "TEXT", nullable: true),
                    NewValues = table.Column<string>(type: "TEXT", nullable: true),
                    ChangedFields = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", nullable: false),
                    ActionAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IpAddress = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentAuditLogs", x => x.Id);
                    // This key cascades from Payments, so deleting a payment deletes its audit
                    // rows with it.
                    table.ForeignKey(
                        name: "FK_PaymentAuditLogs_Payments_PaymentId",
                        column: x => x.PaymentId,
                        principalTable: "Payments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Payments carries seven foreign keys: a cascading one to Clients, and ones with no
            // delete action to Appointments, SessionPackages, Sessions, Therapists twice and
            // Refunds. Amount and FinalAmount are required, while the discount and split columns
            // are nullable. ClinicAmount, TherapistAmount and SecondTherapistAmount are stored
            // values, and the database keeps no sum between them and FinalAmount.
            migrationBuilder.CreateTable(
                name: "Payments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClientId = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: true),
                    AppointmentId = table.Column<int>(type: "INTEGER", nullable: true),
                    SessionPackageId = table.Column<int>(type: "INTEGER", nullable: true),
                    TherapistId = table.Column<int>(type: "INTEGER", nullable: true),
                    ServiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    DiscountReasonCode = table.Column<string>(type: "TEXT", nullable: true),
                    DiscountReasonText = table.Column<string>(type: "TEXT", nullable: true),
                    FinalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    ClinicSharePercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    ClinicAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    TherapistAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    SecondTherapistId = table.Column<int>(type: "INTEGER", nullable: true),
                    TherapistSharePercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    SecondTherapistAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    PaymentType = table.Column<string>(type: "TEXT", nullable: false),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    PaymentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReferenceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    ReceiptNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    RefundId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsVerified = table.Column<bool>(type: "INTEGER", nullable: false),
                    VerifiedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    VerifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // ServiceId, VerifiedByUserId, CreatedById and ModifiedByUserId are plain
                    // integers here, and of these only ServiceId gets an index. IsVerified is
                    // required while VerifiedAt and VerifiedByUserId are nullable, and no
                    // constraint ties them together. PaymentType, PaymentMethod and Status are
                    // required free text, and ReceiptNumber is neither required nor unique.
                    table.PrimaryKey("PK_Payments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Payments_Appointments_AppointmentId",
                        column: x => x.AppointmentId,
                        principalTable: "Appointments",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Payments_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Payments_SessionPackages_SessionPackageId",
                        column: x => x.SessionPackageId,
                        principalTable: "SessionPackages",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Payments_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Payments_Therapists_SecondTherapistId",
                        column: x => x.SecondTherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Payments_Therapists_TherapistId",
                        column: x => x.TherapistId,
                        principalTable: "Therapists",
                        principalColumn: "Id");
                    // Payments.RefundId points at Refunds, which is created only after this table,
                    // and Refunds.PaymentId points back at Payments, so the two tables reference
                    // each other. Down drops FK_Refunds_Payments_PaymentId before any table. That
                    // leaves only the Payments-to-Refunds direction when Payments and then Refunds
                    // are dropped.
                    table.ForeignKey(
                        name: "FK_Payments_Refunds_RefundId",
                        column: x => x.RefundId,
                        principalTable: "Refunds",
                        principalColumn: "Id");
                });

            // Refunds has four keys: a cascading one to Clients, and ones with no delete action to
            // Payments, SessionPackages and Sessions, so a refund may point at a payment, a
            // package, a session or none of them. OriginalAmount, PenaltyAmount, PenaltyPercent
            // and RefundAmount are all required and stored. No constraint keeps RefundAmount equal
            // to OriginalAmount minus PenaltyAmount: a row with 100 and 20 is stored with whatever
            // RefundAmount is written.
            migrationBuilder.CreateTable(
                name: "Refunds",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClientId = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentId = table.Column<int>(type: "INTEGER", nullable: true),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: true),
                    SessionPackageId = table.Column<int>(type: "INTEGER", nullable: true),
                    RefundType = table.Column<string>(type: "TEXT", nullable: false),
                    OriginalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PenaltyAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PenaltyPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    RefundAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    RefundMethod = table.Column<string>(type: "TEXT", nullable: true),
                    ReferenceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    RequestedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ApprovedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ApprovedById = table.Column<int>(type: "INTEGER", nullable: true),
                    PaidAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AdminNotes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedById = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Refunds", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Refunds_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Refunds_Payments_PaymentId",
                        column: x => x.PaymentId,
                        principalTable: "Payments",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Refunds_SessionPackages_SessionPackageId",
                        column: x => x.SessionPackageId,
                        principalTable: "SessionPackages",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Refunds_Sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "Sessions",
                        principalColumn: "Id");
                });

            // SessionPackagePayments pairs a package with a payment; both keys are required and
            // cascade. It stores its own Amount and PaymentType. Neither PaymentId nor the pair is
            // unique, so one payment can appear in several rows, each with its own Amount, and the
            // database does not check their sum against Payments.FinalAmount.
            migrationBuilder.CreateTable(
                name: "SessionPackagePayments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SessionPackageId = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentType = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SessionPackagePayments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SessionPackagePayments_Payments_PaymentId",
                        column: x => x.PaymentId,
                        principalTable: "Payments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SessionPackagePayments_SessionPackages_SessionPackageId",
                        column: x => x.SessionPackageId,
                        principalTable: "SessionPackages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The indexes come after all the tables, so each table they name already exists. An
            // index named after a foreign key column, like this one, speeds lookups and the check
            // SQLite runs on the child table when a parent row is deleted or its key changes.
            // SQLite does not create these indexes by itself for foreign keys.
            migrationBuilder.CreateIndex(
                name: "IX_Appointments_ClientId",
                table: "Appointments",
                column: "ClientId");

            // A unique LocalId index: inserting a second Appointments row with the same Guid fails
            // with a constraint error. Most tables get an index like this. PendingOperations and
            // SyncConflicts have a LocalId column but no index on it.
            migrationBuilder.CreateIndex(
                name: "IX_Appointments_LocalId",
                table: "Appointments",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Appointments_RoomId",
                table: "Appointments",
                column: "RoomId");

            // ServiceId is indexed even though no foreign key is defined on it here. The index
            // only speeds lookups and enforces nothing, so any integer, or null, is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_Appointments_ServiceId",
                table: "Appointments",
                column: "ServiceId");

            migrationBuilder.CreateIndex(
                name: "IX_Appointments_SessionPackageId",
                table: "Appointments",
                column: "SessionPackageId");

            migrationBuilder.CreateIndex(
                name: "IX_Appointments_TherapistId",
                table: "Appointments",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_CancellationPolicies_LocalId",
                table: "CancellationPolicies",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Clients_LocalId",
                table: "Clients",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Clients_TherapistId",
                table: "Clients",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_Clinics_LocalId",
                table: "Clinics",
                column: "LocalId",
                unique: true);

            // This is the only index on Holidays. The table has no LocalId column, so it gets no
            // unique index apart from its primary key.
            migrationBuilder.CreateIndex(
                name: "IX_Holidays_ClinicId",
                table: "Holidays",
                column: "ClinicId");

            migrationBuilder.CreateIndex(
                name: "IX_LetterAttachments_LetterId",
                table: "LetterAttachments",
                column: "LetterId");

            migrationBuilder.CreateIndex(
                name: "IX_LetterAttachments_LocalId",
                table: "LetterAttachments",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LetterHistories_LetterId",
                table: "LetterHistories",
                column: "LetterId");

            migrationBuilder.CreateIndex(
                name: "IX_LetterHistories_LocalId",
                table: "LetterHistories",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LetterHistories_UserId",
                table: "LetterHistories",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_LetterNumberSequences_LocalId",
                table: "LetterNumberSequences",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_LetterRecipients_LocalId",
                table: "LetterRecipients",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Letters_ApprovedById",
                table: "Letters",
                column: "ApprovedById");

            migrationBuilder.CreateIndex(
                name: "IX_Letters_AuthorUserId",
                table: "Letters",
                column: "AuthorUserId");

            migrationBuilder.CreateIndex(
                name: "IX_Letters_ClientId",
                table: "Letters",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_Letters_LocalId",
                table: "Letters",
                column: "LocalId",
                unique: true);

            // This index lets the delete check on Letters find child letters through
            // ParentLetterId without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Letters_ParentLetterId",
                table: "Letters",
                column: "ParentLetterId");

            migrationBuilder.CreateIndex(
                name: "IX_Letters_TemplateId",
                table: "Letters",
                column: "TemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_Letters_TherapistId",
                table: "Letters",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_LetterTemplates_LocalId",
                table: "LetterTemplates",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OvertimeSettings_LocalId",
                table: "OvertimeSettings",
                column: "LocalId",
                unique: true);

            // This index serves the cascade from Payments. By this point Payments and Refunds both
            // exist, although PaymentAuditLogs was created before them.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentAuditLogs_PaymentId",
                table: "PaymentAuditLogs",
                column: "PaymentId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_AppointmentId",
                table: "Payments",
                column: "AppointmentId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_ClientId",
                table: "Payments",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_LocalId",
                table: "Payments",
                column: "LocalId",
                unique: true);

            // This index covers the RefundId side of the link between Payments and Refunds.
            // IX_Refunds_PaymentId covers the other side.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_RefundId",
                table: "Payments",
                column: "RefundId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_SecondTherapistId",
                table: "Payments",
                column: "SecondTherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_ServiceId",
                table: "Payments",
                column: "ServiceId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_SessionId",
                table: "Payments",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_SessionPackageId",
                table: "Payments",
                column: "SessionPackageId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_TherapistId",
                table: "Payments",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_ClientId",
                table: "Refunds",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_LocalId",
                table: "Refunds",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_PaymentId",
                table: "Refunds",
                column: "PaymentId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_SessionId",
                table: "Refunds",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_Refunds_SessionPackageId",
                table: "Refunds",
                column: "SessionPackageId");

            migrationBuilder.CreateIndex(
                name: "IX_Rooms_LocalId",
                table: "Rooms",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SessionNotes_LocalId",
                table: "SessionNotes",
                column: "LocalId",
                unique: true);

            // Unlike the other foreign-key indexes, this one is unique: a second SessionNotes row
            // for the same SessionId fails, so there is at most one note per session. Changing a
            // session's note means updating the existing row instead of inserting another.
            migrationBuilder.CreateIndex(
                name: "IX_SessionNotes_SessionId",
                table: "SessionNotes",
                column: "SessionId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SessionNotes_TherapistId",
                table: "SessionNotes",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_SessionPackagePayments_LocalId",
                table: "SessionPackagePayments",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SessionPackagePayments_PaymentId",
                table: "SessionPackagePayments",
                column: "PaymentId");

            migrationBuilder.CreateIndex(
                name: "IX_SessionPackagePayments_SessionPackageId",
                table: "SessionPackagePayments",
                column: "SessionPackageId");

            migrationBuilder.CreateIndex(
                name: "IX_SessionPackages_ClientId",
                table: "SessionPackages",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_SessionPackages_LocalId",
                table: "SessionPackages",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SessionPackages_TherapistId",
                table: "SessionPackages",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_SessionPackageUsages_LocalId",
                table: "SessionPackageUsages",
                column: "LocalId",
                unique: true);

            // SessionPackageUsages gets separate, non-unique indexes on SessionId and
            // SessionPackageId and no index over the pair, so duplicate pairs are not rejected.
            migrationBuilder.CreateIndex(
                name: "IX_SessionPackageUsages_SessionId",
                table: "SessionPackageUsages",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_SessionPackageUsages_SessionPackageId",
                table: "SessionPackageUsages",
                column: "SessionPackageId");

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_ClientId",
                table: "Sessions",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_LocalId",
                table: "Sessions",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_OperatorUserId",
                table: "Sessions",
                column: "OperatorUserId");

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_ServiceId",
                table: "Sessions",
                column: "ServiceId");

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_SessionPackageId",
                table: "Sessions",
                column: "SessionPackageId");

            migrationBuilder.CreateIndex(
                name: "IX_Sessions_TherapistId",
                table: "Sessions",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_Staff_LocalId",
                table: "Staff",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StaffAttendances_LocalId",
                table: "StaffAttendances",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StaffAttendances_StaffId",
                table: "StaffAttendances",
                column: "StaffId");

            migrationBuilder.CreateIndex(
                name: "IX_StaffDocuments_LocalId",
                table: "StaffDocuments",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StaffDocuments_StaffId",
                table: "StaffDocuments",
                column: "StaffId");

            migrationBuilder.CreateIndex(
                name: "IX_StaffLeaves_LocalId",
                table: "StaffLeaves",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StaffLeaves_StaffId",
                table: "StaffLeaves",
                column: "StaffId");

            migrationBuilder.CreateIndex(
                name: "IX_StaffSalaries_LocalId",
                table: "StaffSalaries",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StaffSalaries_StaffId",
                table: "StaffSalaries",
                column: "StaffId");

            migrationBuilder.CreateIndex(
                name: "IX_TherapistAvailabilities_LocalId",
                table: "TherapistAvailabilities",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TherapistAvailabilities_TherapistId",
                table: "TherapistAvailabilities",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_TherapistCommissions_LocalId",
                table: "TherapistCommissions",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TherapistCommissions_TherapistId",
                table: "TherapistCommissions",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_TherapistDocuments_LocalId",
                table: "TherapistDocuments",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TherapistDocuments_TherapistId",
                table: "TherapistDocuments",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_Therapists_LocalId",
                table: "Therapists",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TherapistSettlements_LocalId",
                table: "TherapistSettlements",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TherapistSettlements_TherapistId",
                table: "TherapistSettlements",
                column: "TherapistId");

            migrationBuilder.CreateIndex(
                name: "IX_Users_LocalId",
                table: "Users",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_WorkingDays_ClinicId",
                table: "WorkingDays",
                column: "ClinicId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkingDays_LocalId",
                table: "WorkingDays",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_WorkshopAttendances_LocalId",
                table: "WorkshopAttendances",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_WorkshopAttendances_ParticipantId",
                table: "WorkshopAttendances",
                column: "ParticipantId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkshopAttendances_WorkshopSessionId",
                table: "WorkshopAttendances",
                column: "WorkshopSessionId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkshopCategories_LocalId",
                table: "WorkshopCategories",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_WorkshopParticipants_ClientId",
                table: "WorkshopParticipants",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkshopParticipants_LocalId",
                table: "WorkshopParticipants",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_WorkshopParticipants_WorkshopId",
                table: "WorkshopParticipants",
                column: "WorkshopId");

            migrationBuilder.CreateIndex(
                name: "IX_Workshops_CategoryId",
                table: "Workshops",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_Workshops_FacilitatorId",
                table: "Workshops",
                column: "FacilitatorId");

            migrationBuilder.CreateIndex(
                name: "IX_Workshops_LocalId",
                table: "Workshops",
                column: "LocalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Workshops_SecondFacilitatorId",
                table: "Workshops",
                column: "SecondFacilitatorId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkshopSessions_LocalId",
                table: "WorkshopSessions",
                column: "LocalId",
                unique: true);

            // This is the last index. The survey tables that follow are created after the index
            // block and get no index of their own, not even on their SurveyId, ResponseId or
            // QuestionId columns.
            migrationBuilder.CreateIndex(
                name: "IX_WorkshopSessions_WorkshopId",
                table: "WorkshopSessions",
                column: "WorkshopId");

            // The survey tables belong to the clinic's server; the local store only keeps the
            // ids and links that pair them with the drops in Down.
            migrationBuilder.CreateTable(
                name: "Surveys",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true)
                },
                constraints: table =>
                {
                    // Surveys holds nothing but its Id, so its rows only act as parents for the
                    // SurveyId keys below. None of the four survey tables has LocalId, sync
                    // columns or timestamps.
                    table.PrimaryKey("PK_Surveys", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SurveyQuestions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SurveyId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SurveyQuestions", x => x.Id);
                    // Deleting a survey cascades to its questions and responses, and from each of
                    // those to SurveyAnswers, so one survey delete removes the whole tree when
                    // keys are enforced.
                    table.ForeignKey(
                        name: "FK_SurveyQuestions_Surveys_SurveyId",
                        column: x => x.SurveyId,
                        principalTable: "Surveys",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "SurveyResponses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SurveyId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SurveyResponses", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SurveyResponses_Surveys_SurveyId",
                        column: x => x.SurveyId,
                        principalTable: "Surveys",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SurveyAnswers is created last because it names both SurveyResponses and
            // SurveyQuestions. An answer row is removed when either parent is deleted, and nothing
            // checks that its response and its question belong to the same survey.
            migrationBuilder.CreateTable(
                name: "SurveyAnswers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ResponseId = table.Column<int>(type: "INTEGER", nullable: false),
                    QuestionId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SurveyAnswers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SurveyAnswers_SurveyResponses_ResponseId",
                        column: x => x.ResponseId,
                        principalTable: "SurveyResponses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SurveyAnswers_SurveyQuestions_QuestionId",
                        column: x => x.QuestionId,
                        principalTable: "SurveyQuestions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down starts with ten DropForeignKey calls. Each removed key runs from Payments,
            // Refunds, SessionPackages or Sessions to a table that Down drops earlier than the
            // child: Clients, SessionPackages, Therapists or Payments. Removing them first means
            // those parents are dropped while no key still points at them from these four tables.
            migrationBuilder.DropForeignKey(
                name: "FK_Payments_Clients_ClientId",
                table: "Payments");

            migrationBuilder.DropForeignKey(
                name: "FK_Refunds_Clients_ClientId",
                table: "Refunds");

            migrationBuilder.DropForeignKey(
                name: "FK_SessionPackages_Clients_ClientId",
                table: "SessionPackages");

            migrationBuilder.DropForeignKey(
                name: "FK_Sessions_Clients_ClientId",
                table: "Sessions");

            // Keys from the money tables and Sessions to SessionPackages come next, because
            // SessionPackages is dropped before Payments, Refunds and Sessions.
            migrationBuilder.DropForeignKey(
                name: "FK_Payments_SessionPackages_SessionPackageId",
                table: "Payments");

            migrationBuilder.DropForeignKey(
                name: "FK_Refunds_SessionPackages_SessionPackageId",
                table: "Refunds");

            migrationBuilder.DropForeignKey(
                name: "FK_Sessions_SessionPackages_SessionPackageId",
                table: "Sessions");

            // Only the TherapistId key of Payments is dropped here. Sessions' key to Therapists
            // follows, since Therapists is dropped before both Payments and Sessions.
            migrationBuilder.DropForeignKey(
                name: "FK_Payments_Therapists_TherapistId",
                table: "Payments");

            migrationBuilder.DropForeignKey(
                name: "FK_Sessions_Therapists_TherapistId",
                table: "Sessions");

            // With this key gone, Payments is dropped before Refunds further down. The remaining
            // Payments.RefundId key then points from the table being dropped to one that still
            // exists.
            migrationBuilder.DropForeignKey(
                name: "FK_Refunds_Payments_PaymentId",
                table: "Refunds");

            // Most of the table drops below put a child table before the table it references:
            // LetterAttachments and LetterHistories before Letters, the Staff* tables before
            // Staff, SurveyAnswers before SurveyQuestions and SurveyResponses, and
            // WorkshopAttendances before WorkshopParticipants and WorkshopSessions.
            migrationBuilder.DropTable(
                name: "CancellationPolicies");

            migrationBuilder.DropTable(
                name: "Holidays");

            migrationBuilder.DropTable(
                name: "LetterAttachments");

            migrationBuilder.DropTable(
                name: "LetterHistories");

            migrationBuilder.DropTable(
                name: "LetterNumberSequences");

            migrationBuilder.DropTable(
                name: "LetterRecipients");

            migrationBuilder.DropTable(
                name: "OvertimeSettings");

            // PaymentAuditLogs goes well before Payments, which its cascading key names.
            migrationBuilder.DropTable(
                name: "PaymentAuditLogs");

            // PendingOperations, and SyncConflicts a little further down, have no keys in either
            // direction, so their place in this order does not matter.
            migrationBuilder.DropTable(
                name: "PendingOperations");

            // SessionNotes and SessionPackageUsages are dropped here, long before Sessions,
            // SessionPackages and Therapists, whose cascading keys they hold.
            migrationBuilder.DropTable(
                name: "SessionNotes");

            migrationBuilder.DropTable(
                name: "SessionPackagePayments");

            migrationBuilder.DropTable(
                name: "SessionPackageUsages");

            migrationBuilder.DropTable(
                name: "StaffAttendances");

            migrationBuilder.DropTable(
                name: "StaffDocuments");

            migrationBuilder.DropTable(
                name: "StaffLeaves");

            migrationBuilder.DropTable(
                name: "StaffSalaries");

            // SurveyAnswers is dropped before its two parents, SurveyQuestions and
            // SurveyResponses, which are dropped a little further down.
            migrationBuilder.DropTable(
                name: "SurveyAnswers");

            migrationBuilder.DropTable(
                name: "SyncConflicts");

            migrationBuilder.DropTable(
                name: "TherapistAvailabilities");

            migrationBuilder.DropTable(
                name: "TherapistCommissions");

            migrationBuilder.DropTable(
                name: "TherapistDocuments");

            migrationBuilder.DropTable(
                name: "TherapistSettlements");

            // WorkingDays is dropped here and Holidays was dropped earlier, both before Clinics,
            // the table their cascading keys name.
            migrationBuilder.DropTable(
                name: "WorkingDays");

            migrationBuilder.DropTable(
                name: "WorkshopAttendances");

            // Letters goes after LetterAttachments and LetterHistories, whose keys name it. It
            // goes before LetterTemplates, Clients, Users and Therapists, which it names; its key
            // to itself is removed along with the table.
            migrationBuilder.DropTable(
                name: "Letters");

            migrationBuilder.DropTable(
                name: "Staff");

            migrationBuilder.DropTable(
                name: "SurveyQuestions");

            migrationBuilder.DropTable(
                name: "SurveyResponses");

            // Clinics comes after Holidays and WorkingDays, its two cascading children, so nothing
            // points at it when it is dropped.
            migrationBuilder.DropTable(
                name: "Clinics");

            migrationBuilder.DropTable(
                name: "WorkshopParticipants");

            migrationBuilder.DropTable(
                name: "WorkshopSessions");

            migrationBuilder.DropTable(
                name: "LetterTemplates");

            migrationBuilder.DropTable(
                name: "Appointments");

            // Surveys is dropped after both of its child tables, SurveyQuestions and
            // SurveyResponses.
            migrationBuilder.DropTable(
                name: "Surveys");

            // Workshops follows WorkshopParticipants and WorkshopSessions and comes before
            // WorkshopCategories and Therapists, which it names.
            migrationBuilder.DropTable(
                name: "Workshops");

            migrationBuilder.DropTable(
                name: "Rooms");

            migrationBuilder.DropTable(
                name: "WorkshopCategories");

            // The four keys into Clients from SessionPackages, Payments, Refunds and Sessions were
            // removed at the start of Down. Letters, WorkshopParticipants and Appointments, which
            // still held keys to it, are already gone.
            migrationBuilder.DropTable(
                name: "Clients");

            migrationBuilder.DropTable(
                name: "Users");

            // SessionPackages is dropped before Payments, Refunds and Sessions, whose keys to it
            // were removed first. Appointments, SessionPackageUsages and SessionPackagePayments,
            // which also name it, were dropped earlier.
            migrationBuilder.DropTable(
                name: "SessionPackages");

            // Therapists comes after the four Therapist* tables, SessionNotes, Letters,
            // Appointments, Workshops, Clients and SessionPackages, all of which name it.
            migrationBuilder.DropTable(
                name: "Therapists");

            // Payments goes after SessionPackagePayments and PaymentAuditLogs, its two cascading
            // children, and before Refunds, which its remaining RefundId key names.
            migrationBuilder.DropTable(
                name: "Payments");

            // Once Payments is gone, no remaining key points at Refunds.
            migrationBuilder.DropTable(
                name: "Refunds");

            // Sessions is dropped last. Payments, Refunds, SessionNotes and SessionPackageUsages,
            // which name it, are all dropped before it.
            migrationBuilder.DropTable(
                name: "Sessions");
        }
    }
}
