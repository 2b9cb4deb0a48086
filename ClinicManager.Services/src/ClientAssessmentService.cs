/*
 * Loads, saves and soft-deletes a client's assessment, with every write going through the
 * offline-first service. SaveAsync chooses an update or a create by whether Id is positive.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

public class ClientAssessmentService : IClientAssessmentService
{
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly ILogger<ClientAssessmentService> _logger;

    public ClientAssessmentService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IOfflineFirstService offlineFirst,
        ILogger<ClientAssessmentService>? logger = null)
    {
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _logger = logger;
    }

    public async Task<ClientAssessment?> GetByClientAsync(int clientId)
    {
        using var db = _dbFactory.CreateDbContext();
        // Returns the first non-deleted assessment for the client; the query has no ordering if
        // there are several.
        return await db.ClientAssessments
            .FirstOrDefaultAsync(a => a.ClientId == clientId && !a.IsDeleted);
    }

    public async Task<ClientAssessment> SaveAsync(ClientAssessment assessment)
    {
        // A positive Id means the record is already stored. Only UpdatedAt is refreshed here, and
        // LocalId and Version stay as passed.
        if (assessment.Id > 0)
        {
            assessment.UpdatedAt = ClinicClock.Now;
            return await _offlineFirst.SaveAndQueueAsync(assessment, OperationType.Update);
        }

        // A LocalId supplied by the caller is kept; an unset one is replaced with a new Guid.
        assessment.LocalId = assessment.LocalId == Guid.Empty ? Guid.NewGuid() : assessment.LocalId;
        assessment.SyncStatus = SyncStatus.Pending;
        assessment.CreatedAt = ClinicClock.Now;
        assessment.UpdatedAt = ClinicClock.Now;
        assessment.Version = 1;
        if (assessment.ClinicId == 0)
        {
            using var db = _dbFactory.CreateDbContext();
            // Uses the first clinic id the query returns, with no ordering. With no clinics,
            // FirstOrDefaultAsync yields 0, so ClinicId stays 0.
            assessment.ClinicId = await db.Clinics.Select(c => c.Id).FirstOrDefaultAsync();
        }

        return await _offlineFirst.SaveAndQueueAsync(assessment, OperationType.Create);
    }

    public async Task DeleteAsync(ClientAssessment assessment)
    {
        // Soft delete: the record is kept, flagged, and queued as a Delete.
        assessment.IsDeleted = true;
        assessment.UpdatedAt = ClinicClock.Now;
        await _offlineFirst.SaveAndQueueAsync(assessment, OperationType.Delete);
    }
}
