/*
 * Runs workshop installment operations against the API and mirrors the returned plan onto the
 * local participant row. Each public method first calls ResolveAsync, which checks the role,
 * requires a connection, flushes the offline queue and loads the synced participant. It then calls
 * the API with the participant's WorkshopId and server Id, and passes the resulting plan to
 * ProjectAsync. Database work runs inside RunDbGuardedAsync, with a new context for each call.
 */
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

public sealed class WorkshopInstallmentService
{
    private readonly IApiClient _api;
    private readonly IOfflineFirstService _offline;
    private readonly IAuthService _auth;
    private readonly IDbContextFactory<ClinicDbContext> _factory;

    public WorkshopInstallmentService(IApiClient api, IOfflineFirstService offline,
        IAuthService auth, IDbContextFactory<ClinicDbContext> factory)
    {
        _api = api;
        _offline = offline;
        _auth = auth;
        _factory = factory;
    }

    /// <summary>
    /// Throws InvalidOperationException if the current user's role fails the check (a missing user
    /// counts as an empty role), if the service is offline, or if the participant or its workshop
    /// is missing, deleted or not Synced. The participant is returned untracked, so it is used only
    /// for its ids.
    /// </summary>
    private async Task<WorkshopParticipant> ResolveAsync(Guid localId)
    {
        if (!RoleAccess.CanManageWorkshopMoney(_auth.GetCurrentUser()?.Role ?? ""))
        {
            throw new InvalidOperationException("مجوز مدیریت اقساط کارگاه را ندارید.");
        }
        if (!_offline.IsOnline)
        {
            throw new InvalidOperationException("برای مدیریت اقساط اتصال اینترنت لازم است.");
        }
        // Pending local changes are pushed before the sync status is checked. A participant whose
        // queued edit has just synced is then accepted; one still unsynced after the flush is
        // refused.
        await _offline.ProcessQueueAsync();
        return await _offline.RunDbGuardedAsync(async () =>
        {
            using var db = _factory.CreateDbContext();
            var participant = await db.WorkshopParticipants.AsNoTracking()
                .SingleOrDefaultAsync(p => p.LocalId == localId && !p.IsDeleted);
            if (participant == null || participant.SyncStatus != SyncStatus.Synced)
            {
                throw new InvalidOperationException("ثبت‌نام هنوز همگام نشده است؛ ابتدا خطای همگام‌سازی را رفع کنید.");
            }
            var workshop = await db.Workshops.AsNoTracking()
                .SingleOrDefaultAsync(w => w.Id == participant.WorkshopId && !w.IsDeleted);
            if (workshop == null || workshop.SyncStatus != SyncStatus.Synced)
            {
                throw new InvalidOperationException("کارگاه هنوز همگام نشده است.");
            }
            return participant;
        });
    }

    /// <summary>Keeps the local participant's payment projection in step with the
    /// installment ledger. The API is authoritative for amounts; a pending
    /// participant edit still owns its own version until that edit syncs.</summary>
    private async Task ProjectAsync(Guid localId, WorkshopInstallmentPlanDto plan)
    {
        await _offline.RunDbGuardedAsync(async () =>
        {
            using var db = _factory.CreateDbContext();
            var row = await db.WorkshopParticipants
                .SingleOrDefaultAsync(p => p.LocalId == localId && !p.IsDeleted);
            // The row may have been deleted after ResolveAsync ran. In that case nothing is saved,
            // and the caller still returns the plan.
            if (row == null) return;

            row.HasInstallmentPlan = true;
            row.AmountPaid = plan.Collected;
            row.AgreedFee = plan.Principal;
            // Remaining is tested first. Remaining 0 gives Paid even when Collected is 0.
            // Collected 300 with Remaining 200 gives Partial. Collected 0 with Remaining 200 gives
            // Pending.
            row.PaymentStatus = plan.Remaining == 0m ? ParticipantPaymentStatus.Paid
                : plan.Collected > 0m ? ParticipantPaymentStatus.Partial
                : ParticipantPaymentStatus.Pending;
            if (row.SyncStatus == SyncStatus.Synced)
            {
                row.Version = plan.ParticipantVersion;
            }
            await db.SaveChangesAsync();
        });
    }

    /// <summary>
    /// Returns null when the API reports no plan for the participant.
    /// </summary>
    public async Task<WorkshopInstallmentPlanDto?> GetAsync(Guid localId)
        => (await GetContextAsync(localId)).Plan;

    public async Task<WorkshopInstallmentContextDto> GetContextAsync(Guid localId)
    {
        var participant = await ResolveAsync(localId);
        var context = await _api.GetWorkshopInstallmentContextAsync(participant.WorkshopId, participant.Id);
        // With no plan, the local row is left unchanged, so HasInstallmentPlan is not set.
        if (context.Plan != null)
        {
            await ProjectAsync(localId, context.Plan);
        }
        return context;
    }

    public async Task<WorkshopInstallmentPlanDto> SaveAsync(Guid localId, object payload)
    {
        var participant = await ResolveAsync(localId);
        var plan = await _api.SaveWorkshopInstallmentsAsync(participant.WorkshopId, participant.Id, payload);
        await ProjectAsync(localId, plan);
        return plan;
    }

    public async Task<WorkshopInstallmentPlanDto> ReceiveAsync(Guid localId, object payload)
    {
        var participant = await ResolveAsync(localId);
        var plan = await _api.ReceiveWorkshopInstallmentAsync(participant.WorkshopId, participant.Id, payload);
        await ProjectAsync(localId, plan);
        return plan;
    }

    public async Task<WorkshopInstallmentPlanDto> VoidAsync(Guid localId, int receiptId, object payload)
    {
        // Voiding needs this role check as well as the one in ResolveAsync. A user who can manage
        // installment money but fails this check is refused before any network or database work.
        if (!RoleAccess.CanDeleteWorkshop(_auth.GetCurrentUser()?.Role ?? ""))
        {
            throw new InvalidOperationException("ابطال رسید فقط برای مدیریت مجاز است.");
        }
        var participant = await ResolveAsync(localId);
        var plan = await _api.VoidWorkshopInstallmentAsync(participant.WorkshopId, participant.Id, receiptId, payload);
        await ProjectAsync(localId, plan);
        return plan;
    }
}
