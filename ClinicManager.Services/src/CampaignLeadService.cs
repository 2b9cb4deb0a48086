/*
 * Manages campaign leads: reading campaigns and leads, recording follow-up on a lead, and turning
 * a lead into a workshop participant, a client record or a link to an existing appointment. Every
 * write runs inside the write gate on a fresh context, and so does every read, each with its own
 * context. The changed lead goes through QueueLeadUpdateAsync before SaveChanges, so a sync
 * operation is stored together with the change. After the gate returns, a push is nudged. The
 * conversion methods find the person by client link or by canonical phone through FindClientAsync,
 * and mark the lead converted only once a record backs it.
 */
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Core.Validation;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// Campaign sign-ups (landing leads): listing campaigns and leads, recording
/// follow-up, and converting a lead into a workshop participant, a client
/// record or an appointment.
/// </summary>
public class CampaignLeadService : ICampaignLeadService
{
    /// <summary>Upper bound on the length of a follow-up note.</summary>
    public const int NotesMaxLength = 2000;

    /// <summary>
    /// Each method creates and disposes its own context, so no tracked state is shared between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    /// <summary>
    /// All writes are wrapped in RunAsync on this gate; the push nudge is sent only after the
    /// gate's work returns.
    /// </summary>
    private readonly IDbWriteGate _writeGate;
    /// <summary>
    /// Receives queued sync operations on the same context as the entity change, so both persist in
    /// one SaveChanges.
    /// </summary>
    private readonly IOfflineFirstService _offlineFirst;
    /// <summary>
    /// May be null; it is passed as is to RoleGuard.Require for every role check.
    /// </summary>
    private readonly ICurrentUserContext? _currentUser;

    /// <summary>The current user context is optional.</summary>
    public CampaignLeadService(IDbContextFactory<ClinicDbContext> dbFactory, IDbWriteGate writeGate,
        IOfflineFirstService offlineFirst, ICurrentUserContext? currentUser = null)
    {
        _dbFactory = dbFactory;
        _writeGate = writeGate;
        _offlineFirst = offlineFirst;
        _currentUser = currentUser;
    }

    // ─── reads ──────────────────────────────────────────────────────────────

    public async Task<List<ServiceLandingCampaign>> GetCampaignsAsync()
    {
        // The role check runs before any context is created, so a denied caller never touches the
        // database.
        RoleGuard.Require(_currentUser, RoleAccess.CanViewCampaigns, "دیدن کمپین‌ها");
        using var db = _dbFactory.CreateDbContext();
        return await db.ServiceLandingCampaigns.AsNoTracking()
            .Where(c => !c.IsDeleted)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync();
    }

    public async Task<List<LandingLead>> GetLeadsAsync(int? workshopId = null)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanViewCampaigns, "دیدن پیش‌ثبت‌نام‌ها");
        using var db = _dbFactory.CreateDbContext();
        var query = db.LandingLeads.AsNoTracking()
            .Include(l => l.Landing)
            .Include(l => l.Client)
            .Where(l => !l.IsDeleted);
        // Without a workshop id, leads from every landing are returned, including those with no
        // landing.
        if (workshopId.HasValue)
        {
            var wid = workshopId.Value;
            // Leads whose landing is missing are excluded once a workshop filter is given.
            query = query.Where(l => l.Landing != null && l.Landing.WorkshopId == wid);
        }
        // Sorting runs on the loaded list through SortForWork, so callers who sort their own lists
        // get the same order.
        return SortForWork(await query.ToListAsync());
    }

    /// <summary>By the status's work order, then newest.</summary>
    public static List<LandingLead> SortForWork(IEnumerable<LandingLead> leads) =>
        leads.OrderBy(l => LeadStatuses.WorkOrder(l.Status))
             .ThenByDescending(l => l.CreatedAt)
             .ToList();

    // ─── follow-up ──────────────────────────────────────────────────────────

    public Task<LandingLead> MarkContactedAsync(int leadId) =>
        MutateLeadAsync(leadId, "ثبت تماس با متقاضی", "تماس با متقاضی", lead =>
        {
            // Contact implies work has started; never re-close a finished one.
            if (lead.Status == "new")
                lead.Status = "in_progress";
            // Stamped on every call, even when the status was already past "new".
            lead.LastContactedAt = ClinicClock.Now;
        });

    public Task<LandingLead> SaveFollowUpAsync(int leadId, string status, string? todoNotes, DateTime? reminderAt)
    {
        // Input is checked before MutateLeadAsync, so bad input throws before the role check and
        // before any database access.
        if (!LeadStatuses.IsKnown(status))
            throw new ArgumentException("وضعیت انتخاب‌شده معتبر نیست.");

        // "  call back  " becomes "call back"; a blank or whitespace-only note becomes null and
        // clears any saved note.
        var notes = string.IsNullOrWhiteSpace(todoNotes) ? null : todoNotes.Trim();
        if (notes is not null && notes.Length > NotesMaxLength)
            throw new ArgumentException($"یادداشت پیگیری حداکثر {NotesMaxLength} نویسه است.");

        return MutateLeadAsync(leadId, "پیگیری متقاضی", "پیگیری متقاضی", lead =>
        {
            // `converted` is set only by the conversion methods, not picked by
            // hand, so a lead never counts as converted without a record behind it.
            if (status == "converted" && !lead.IsConverted)
                throw new ArgumentException("«ثبت‌نام قطعی» دستی ثبت نمی‌شود؛ از دکمه افزودن به کارگاه یا ثبت نوبت استفاده کنید.");

            // All three fields are overwritten; a null reminder clears an existing one.
            lead.Status = status;
            lead.StaffTodoNotes = notes;
            lead.FollowUpReminderAt = reminderAt;
        });
    }

    // ─── convert ────────────────────────────────────────────────────────────

    public async Task<WorkshopParticipant> ConvertToWorkshopParticipantAsync(
        int leadId, bool allowOverCapacity = false)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanConvertCampaignLeads, "افزودن متقاضی به کارگاه");
        var participant = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            // The participant insert and the lead update are saved by separate SaveChanges calls;
            // the transaction commits both or neither.
            await using var tx = await db.Database.BeginTransactionAsync();

            var lead = await LoadLeadAsync(db, leadId);
            if (lead.IsConverted)
                throw new ArgumentException("این متقاضی قبلا ثبت‌نام قطعی شده است.");

            // The projection yields null both when the landing row is missing and when it has no
            // workshop, and both cases give the same error.
            var workshopId = await db.ServiceLandings.AsNoTracking()
                .Where(l => l.Id == lead.LandingId)
                .Select(l => l.WorkshopId)
                .FirstOrDefaultAsync();
            if (workshopId is null)
                throw new ArgumentException("صفحه این کمپین به کارگاهی وصل نیست.");

            var workshop = await db.Workshops
                .FirstOrDefaultAsync(w => w.Id == workshopId && !w.IsDeleted)
                ?? throw new ArgumentException("کارگاه این کمپین پیدا نشد؛ شاید حذف شده باشد.");

            var client = await FindClientAsync(db, lead);
            if (client != null)
                lead.ClientId = client.Id; // a call that found the person links them

            var participants = db.WorkshopParticipants.Where(p => p.WorkshopId == workshop.Id && !p.IsDeleted);
            // A known client is matched by client id. Otherwise the participant phone must equal
            // the lead's mobile exactly as stored, without canonical comparison.
            var existing = client != null
                ? await participants.FirstOrDefaultAsync(p => p.ClientId == client.Id)
                : await participants.FirstOrDefaultAsync(p => p.Phone == lead.Mobile);

            if (existing is null)
            {
                // Capacity matters when there is a hall number to protect; an
                // unlimited workshop should not look "full".
                if (!allowOverCapacity && workshop.MaxParticipants > 0)
                {
                    // Soft-deleted and cancelled participants do not count. With a maximum of 20
                    // and 20 active registrations, booked is 20, 20 >= 20, and the call throws
                    // unless allowOverCapacity is set.
                    var booked = await participants
                        .Where(p => p.Status != ParticipantStatus.Cancelled)
                        .CountAsync();
                    if (booked >= workshop.MaxParticipants)
                        throw new WorkshopFullException(workshop.Title, booked, workshop.MaxParticipants);
                }

                existing = new WorkshopParticipant
                {
                    WorkshopId = workshop.Id,
                    ClientId = client?.Id,
                    FullName = FirstNonBlank(lead.FullName, client?.FullName) ?? "متقاضی کمپین",
                    Phone = lead.Mobile, // keep the person reachable even with no chart record
                    Status = ParticipantStatus.Registered,
                    PaymentStatus = ParticipantPaymentStatus.Pending,
                    AmountPaid = 0m,
                    Notes = $"ثبت‌نام قطعی از کمپین (متقاضی #{lead.Id})",
                    RegistrationDate = ClinicClock.Now.Date,
                    CreatedAt = ClinicClock.Now,
                    UpdatedAt = ClinicClock.Now,
                    LocalId = Guid.NewGuid(),
                    SyncStatus = SyncStatus.Pending,
                    Version = 1
                };
                db.WorkshopParticipants.Add(existing);
                // The create operation is queued before saving, so the new participant and its
                // sync record are written together.
                await _offlineFirst.QueueOperationOnlyAsync(db, existing, OperationType.Create);
                // This save gives the participant its id, which the lead needs below.
                await db.SaveChangesAsync();
            }

            // A participant that was already registered is linked as well, so converting a lead
            // for someone already booked succeeds without a duplicate.
            lead.ConvertedWorkshopParticipantId = existing.Id;
            MarkConverted(lead);
            await QueueLeadUpdateAsync(db, lead);
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return existing;
        });
        // Sent outside the gate and only after the transaction committed.
        _offlineFirst.NudgePush("افزودن متقاضی به کارگاه");
        return participant;
    }

    public async Task<Client> EnsureClientAsync(int leadId)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanConvertCampaignLeads, "ساخت پرونده برای متقاضی");
        var client = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            await using var tx = await db.Database.BeginTransactionAsync();

            var lead = await LoadLeadAsync(db, leadId);
            var found = await FindClientAsync(db, lead);
            if (found is null)
            {
                // A name of "A B C" gives first name "A" and last name "B C". An empty or null
                // name gives a fixed placeholder first name and an empty last name.
                var parts = (lead.FullName ?? string.Empty).Trim()
                    .Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                found = new Client
                {
                    FirstName = parts.Length > 0 ? parts[0] : "بدون نام",
                    LastName = parts.Length > 1 ? parts[1] : string.Empty,
                    Phone = CanonicalPhone(lead.Mobile),
                    FileNumber = await ClientFileNumbers.NextLocalAsync(db),
                    Notes = $"ایجاد از پیش‌ثبت‌نام کمپین (متقاضی #{lead.Id})",
                    CreatedAt = ClinicClock.Now,
                    UpdatedAt = ClinicClock.Now,
                    LocalId = Guid.NewGuid(),
                    SyncStatus = SyncStatus.Pending,
                    Version = 1
                };
                db.Clients.Add(found);
                await _offlineFirst.QueueOperationOnlyAsync(db, found, OperationType.Create);
                await db.SaveChangesAsync(); // need the id for the lead link
            }

            // When the lead already points at this client, no version bump, sync operation or
            // extra save happens.
            if (lead.ClientId != found.Id)
            {
                lead.ClientId = found.Id;
                await QueueLeadUpdateAsync(db, lead);
                await db.SaveChangesAsync();
            }
            // The commit also covers the case where nothing changed.
            await tx.CommitAsync();
            return found;
        });
        _offlineFirst.NudgePush("پرونده متقاضی کمپین");
        return client;
    }

    public async Task<LandingLead> MarkConvertedToAppointmentAsync(int leadId, int appointmentId)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanConvertCampaignLeads, "ثبت‌نام قطعی متقاضی");
        var lead = await _writeGate.RunAsync(async () =>
        {
            // No explicit transaction is needed, since there is a single SaveChanges.
            using var db = _dbFactory.CreateDbContext();

            var entity = await LoadLeadAsync(db, leadId);
            var appointment = await db.Appointments.AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == appointmentId && !a.IsDeleted)
                ?? throw new ArgumentException("نوبت ثبت‌شده پیدا نشد.");

            entity.ConvertedAppointmentId = appointment.Id;
            // An existing client link on the lead is kept; the appointment's client only fills an
            // empty one.
            entity.ClientId ??= appointment.ClientId;
            MarkConverted(entity);
            await QueueLeadUpdateAsync(db, entity);
            await db.SaveChangesAsync();
            return entity;
        });
        _offlineFirst.NudgePush("ثبت‌نام قطعی متقاضی");
        return lead;
    }

    // ─── internals ──────────────────────────────────────────────────────────

    private void RequireOperator(string action) =>
        RoleGuard.Require(_currentUser, RoleAccess.CanManageCampaignLeads, action);

    /// <summary>Role check, then load → mutate → stamp → queue → save inside
    /// the write gate, then push.</summary>
    private async Task<LandingLead> MutateLeadAsync(int leadId, string action, string pushReason, Action<LandingLead> mutate)
    {
        // Follow-up needs CanManageCampaignLeads, a different permission from viewing or
        // converting.
        RequireOperator(action);
        var entity = await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();
            var e = await LoadLeadAsync(db, leadId);
            // Runs on the tracked entity. An exception from mutate ends the call before anything
            // is queued or saved.
            mutate(e);
            await QueueLeadUpdateAsync(db, e);
            await db.SaveChangesAsync();
            return e;
        });
        _offlineFirst.NudgePush(pushReason);
        return entity;
    }

    private static async Task<LandingLead> LoadLeadAsync(ClinicDbContext db, int leadId)
    {
        // A soft-deleted lead is treated the same as a missing one.
        return await db.LandingLeads.FirstOrDefaultAsync(l => l.Id == leadId && !l.IsDeleted)
            ?? throw new ArgumentException("این متقاضی پیدا نشد؛ شاید از دستگاه دیگری حذف شده باشد.");
    }

    /// <summary>By id first (an earlier conversion may have linked them), then
    /// by normalised phone. Phones are stored as typed, so compare canonically.</summary>
    private static async Task<Client?> FindClientAsync(ClinicDbContext db, LandingLead lead)
    {
        // If the linked client was deleted, the search falls through to a phone match.
        if (lead.ClientId is int cid)
        {
            var byId = await db.Clients.FirstOrDefaultAsync(c => c.Id == cid && !c.IsDeleted);
            if (byId != null) return byId;
        }

        var mobile = CanonicalPhone(lead.Mobile);
        // A blank mobile never matches clients who have blank phones.
        if (mobile.Length == 0) return null;
        // Loads the id and phone of every non-deleted client and compares them in memory, because
        // canonicalisation is plain C#. Ordering by id means the lowest id wins when several
        // clients share a phone.
        var candidates = await db.Clients.AsNoTracking()
            .Where(c => !c.IsDeleted)
            .OrderBy(c => c.Id)
            .Select(c => new { c.Id, c.Phone })
            .ToListAsync();
        var match = candidates.FirstOrDefault(c => CanonicalPhone(c.Phone) == mobile);
        // Loaded again with tracking, so callers get a client attached to this context.
        return match == null ? null : await db.Clients.FirstAsync(c => c.Id == match.Id);
    }

    /// <summary>Digits converted to Latin, then the phone normalised.</summary>
    private static string CanonicalPhone(string? phone) =>
        CommonValidators.NormalizePhone(InputParsing.ToLatinDigits(phone));

    private static void MarkConverted(LandingLead lead)
    {
        // Used only after a participant or appointment link is set, so status "converted" always
        // has a record behind it.
        lead.Status = "converted";
        lead.ConvertedAt = ClinicClock.Now;
    }

    private async Task QueueLeadUpdateAsync(ClinicDbContext db, LandingLead lead)
    {
        // Every lead write passes through here before SaveChanges, so each change raises Version
        // by one and queues one update.
        lead.UpdatedAt = ClinicClock.Now;
        lead.SyncStatus = SyncStatus.Pending;
        lead.Version++;
        await _offlineFirst.QueueOperationOnlyAsync(db, lead, OperationType.Update);
    }

    /// <summary>
    /// (" ", " X ") gives "X"; when every value is null or blank the result is null, and the caller
    /// supplies its own fallback.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
}
