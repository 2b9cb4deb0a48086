using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace ClinicManager.Services;

/// <summary>
/// لایهٔ سرویس برای گزارش بالینی جلسهٔ مراقبتی:
/// ثبت/ویرایش یادداشت جلسه، خواندن یادداشت حذف‌نشده و صف همگام‌سازی Offline-First.
/// </summary>
public class SessionNoteService : ISessionNoteService
{
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly ILogger<SessionNoteService>? _logger;
    private readonly ICurrentUserContext? _currentUser;

    public SessionNoteService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IOfflineFirstService offlineFirst,
        ILogger<SessionNoteService>? logger = null,
        ICurrentUserContext? currentUser = null)
    {
        _dbFactory = dbFactory;
        _offlineFirst = offlineFirst;
        _logger = logger;
        _currentUser = currentUser;
    }

    /// <summary>
    /// یادداشت حذف‌نشده مربوط به یک Session را برمی‌گرداند.
    /// </summary>
    public async Task<SessionNote?> GetBySessionAsync(int sessionId)
    {
        // Each call opens its own short-lived context from the factory and disposes it on return.
        using var db = _dbFactory.CreateDbContext();
        return await db.SessionNotes
            .FirstOrDefaultAsync(n => n.SessionId == sessionId && !n.IsDeleted);
    }

    /// <summary>
    /// یادداشت را ذخیره می‌کند و برای همگام‌سازی در صف قرار می‌دهد.
    /// </summary>
    public async Task<SessionNote> SaveAsync(SessionNote note)
    {
        // The permission check runs before either branch, so neither create nor update reaches the
        // local store or the sync queue without edit rights.
        ClinicManager.Core.Models.RoleGuard.Require(_currentUser, ClinicManager.Core.Models.RoleAccess.CanEditMedicalRecords, "ثبت/ویرایش گزارش بالینی");

        // بروزرسانی یک یادداشت ثبت‌شده: مهر زمان محلّی و نوع عمل UPDATE.
        if (note.Id > 0)
        {
            note.UpdatedAt = ClinicClock.Now;
            return await _offlineFirst.SaveAndQueueAsync(note, OperationType.Update);
        }

        // ثبت جدید: با LocalId هم‌نسبت می‌شود و برای همگام‌سازی در صف قرار می‌گیرد.
        note.LocalId = note.LocalId == Guid.Empty ? Guid.NewGuid() : note.LocalId;
        note.SyncStatus = SyncStatus.Pending;
        // A caller-supplied CreatedAt and a nonzero Version are kept; only unset values get the
        // defaults, so a new note starts at version 1.
        note.CreatedAt = note.CreatedAt == default ? ClinicClock.Now : note.CreatedAt;
        note.UpdatedAt = ClinicClock.Now;
        note.Version = note.Version == 0 ? 1 : note.Version;
        return await _offlineFirst.SaveAndQueueAsync(note, OperationType.Create);
    }
}
