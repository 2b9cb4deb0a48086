using System.ComponentModel.DataAnnotations;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Data;

/// <summary>
/// The local SQLite store of one clinic (the live file of <see cref="ClinicWorkspace"/>). Table
/// names follow the migrations and the raw schema scripts beside them; each set is named after
/// its table.
/// </summary>
public class ClinicDbContext : DbContext
{
    public ClinicDbContext(DbContextOptions<ClinicDbContext> options) : base(options)
    {
        // A context opened inside a LocalTransactionScope shares that scope's connection and transaction.
        if (LocalTransactionScope.Current is { } tx)
        {
            Database.SetDbConnection(tx.Connection);
            Database.UseTransaction(tx);
        }
    }

    /// <summary>
    /// Trial flag of the local store; the trial banner reads it only when the licence service
    /// reports no licence at all.
    /// </summary>
    public static bool IsTrialMode { get; set; }

    /// <summary>Path of the live database file of the clinic workspace.</summary>
    public static string GetDatabasePath() => ClinicWorkspace.LiveDb;

    public DbSet<AccountingPeriod> AccountingPeriods { get; set; } = null!;
    public DbSet<AdoptionCase> AdoptionCases { get; set; } = null!;
    public DbSet<AppointmentPosCollection> AppointmentPosCollections { get; set; } = null!;
    public DbSet<Appointment> Appointments { get; set; } = null!;
    public DbSet<CancellationPolicy> CancellationPolicies { get; set; } = null!;
    public DbSet<ClientAssessment> ClientAssessments { get; set; } = null!;
    public DbSet<Client> Clients { get; set; } = null!;
    public DbSet<ClinicExpense> ClinicExpenses { get; set; } = null!;
    public DbSet<ClinicalService> ClinicServices { get; set; } = null!;
    public DbSet<Clinic> Clinics { get; set; } = null!;
    public DbSet<DailyCashClose> DailyCashCloses { get; set; } = null!;
    public DbSet<Holiday> Holidays { get; set; } = null!;
    public DbSet<LandingLead> LandingLeads { get; set; } = null!;
    public DbSet<LetterAttachment> LetterAttachments { get; set; } = null!;
    public DbSet<LetterHistory> LetterHistories { get; set; } = null!;
    public DbSet<LetterNumberSequence> LetterNumberSequences { get; set; } = null!;
    public DbSet<LetterRecipient> LetterRecipients { get; set; } = null!;
    public DbSet<LetterTemplate> LetterTemplates { get; set; } = null!;
    public DbSet<Letter> Letters { get; set; } = null!;
    public DbSet<OvertimeSettings> OvertimeSettings { get; set; } = null!;
    public DbSet<PaymentAuditLog> PaymentAuditLogs { get; set; } = null!;
    public DbSet<Payment> Payments { get; set; } = null!;
    public DbSet<PendingOperation> PendingOperations { get; set; } = null!;
    public DbSet<PsychTestCharge> PsychTestCharges { get; set; } = null!;
    public DbSet<Refund> Refunds { get; set; } = null!;
    public DbSet<Room> Rooms { get; set; } = null!;
    public DbSet<ServiceLandingCampaign> ServiceLandingCampaigns { get; set; } = null!;
    public DbSet<ServiceLanding> ServiceLandings { get; set; } = null!;
    public DbSet<SessionExtraCharge> SessionExtraCharges { get; set; } = null!;
    public DbSet<SessionNote> SessionNotes { get; set; } = null!;
    public DbSet<SessionPackagePayment> SessionPackagePayments { get; set; } = null!;
    public DbSet<SessionPackagePlan> SessionPackagePlans { get; set; } = null!;
    public DbSet<SessionPackageUsage> SessionPackageUsages { get; set; } = null!;
    public DbSet<SessionPackage> SessionPackages { get; set; } = null!;
    public DbSet<Session> Sessions { get; set; } = null!;
    public DbSet<Staff> Staff { get; set; } = null!;
    public DbSet<StaffAttendance> StaffAttendances { get; set; } = null!;
    public DbSet<StaffDocument> StaffDocuments { get; set; } = null!;
    public DbSet<StaffLeave> StaffLeaves { get; set; } = null!;
    public DbSet<StaffSalary> StaffSalaries { get; set; } = null!;
    public DbSet<StaffSchedule> StaffSchedules { get; set; } = null!;
    public DbSet<SyncConflict> SyncConflicts { get; set; } = null!;
    public DbSet<TherapistAvailability> TherapistAvailabilities { get; set; } = null!;
    public DbSet<TherapistCommission> TherapistCommissions { get; set; } = null!;
    public DbSet<TherapistDocument> TherapistDocuments { get; set; } = null!;
    public DbSet<TherapistManagerRating> TherapistManagerRatings { get; set; } = null!;
    public DbSet<TherapistPerformanceReview> TherapistPerformanceReviews { get; set; } = null!;
    public DbSet<TherapistSettlement> TherapistSettlements { get; set; } = null!;
    public DbSet<TherapistShareAdjustment> TherapistShareAdjustments { get; set; } = null!;
    public DbSet<Therapist> Therapists { get; set; } = null!;
    public DbSet<User> Users { get; set; } = null!;
    public DbSet<WorkingDay> WorkingDays { get; set; } = null!;
    public DbSet<WorkshopAttendance> WorkshopAttendances { get; set; } = null!;
    public DbSet<WorkshopCategory> WorkshopCategories { get; set; } = null!;
    public DbSet<WorkshopParticipant> WorkshopParticipants { get; set; } = null!;
    public DbSet<WorkshopSession> WorkshopSessions { get; set; } = null!;
    public DbSet<Workshop> Workshops { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Text a new row leaves unset (null) is stored as NULL, as the migrations and the raw
        // schema scripts declare such columns; text that starts with a value is required.
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            var blank = entity.ClrType.GetConstructor(Type.EmptyTypes) is null ? null : Activator.CreateInstance(entity.ClrType);
            foreach (var property in entity.GetProperties())
                if (!property.ClrType.IsValueType && property.PropertyInfo is { } info && !property.IsKey()
                    && !info.IsDefined(typeof(RequiredAttribute), true) && (blank is null || info.GetValue(blank) is null))
                    property.IsNullable = true;
        }

        // Every synced row is found by its LocalId, which is unique per table, as in the raw
        // schema scripts.
        foreach (var entity in modelBuilder.Model.GetEntityTypes().Where(e => typeof(ISyncable).IsAssignableFrom(e.ClrType)))
            modelBuilder.Entity(entity.ClrType).HasIndex(nameof(ISyncable.LocalId)).IsUnique();

        // A payment names the refund taken from it and a refund names its payment: two links,
        // each many-to-one.
        modelBuilder.Entity<Refund>().HasOne(r => r.Payment).WithMany().HasForeignKey(r => r.PaymentId);
        modelBuilder.Entity<Payment>().HasOne(p => p.Refund).WithMany().HasForeignKey(p => p.RefundId);
        // A lead turned into a booking or a workshop seat keeps it under its Converted... column.
        modelBuilder.Entity<LandingLead>().HasOne(l => l.Appointment).WithMany().HasForeignKey(l => l.ConvertedAppointmentId);
        // A service booking, and the session that completes it, may go without an operator
        // (TherapistId 0), so reads keep them.
        modelBuilder.Entity<Appointment>().HasOne(a => a.Therapist).WithMany(t => t.Appointments).HasForeignKey(a => a.TherapistId).IsRequired(false);
        modelBuilder.Entity<Session>().HasOne(s => s.Therapist).WithMany(t => t.Sessions).HasForeignKey(s => s.TherapistId).IsRequired(false);
        modelBuilder.Entity<LandingLead>().HasOne(l => l.WorkshopParticipant).WithMany().HasForeignKey(l => l.ConvertedWorkshopParticipantId);
    }
}
