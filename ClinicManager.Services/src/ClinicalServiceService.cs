/*
 * Reads, creates, edits and switches on or off the clinic's service records. GetAllAsync returns
 * the rows that are not soft-deleted. SaveAsync and SetActiveAsync first check the role through
 * RoleGuard, then do their database work inside a delegate passed to _writeGate.RunAsync, each
 * with a fresh context from the factory. Each real write bumps Version, marks the row Pending and
 * hands the context to _offlineFirst before SaveChangesAsync. NudgePush is called only after the
 * gate returns. The static helpers Validate and NormalizeCode hold the input rules, and the same
 * code normalization is used when checking for duplicates.
 */
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// پیاده‌سازی <see cref="IClinicalServiceService"/> — فهرست، ثبت/ویرایش و
/// فعال/غیرفعال‌سازی خدمات قابل عرضهٔ کلینیک.
/// </summary>
public class ClinicalServiceService : IClinicalServiceService
{
    /// <summary>
    /// These are the limits Validate enforces, and the duration bounds are inclusive: 5 and 480
    /// pass, while 4 and 481 are rejected.
    /// </summary>
    public const int NameMaxLength = 150;
    public const int ServiceCodeMaxLength = 50;
    public const int MinDurationMinutes = 5;
    public const int MaxDurationMinutes = 480;

    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IDbWriteGate _writeGate;
    private readonly IOfflineFirstService _offlineFirst;
    private readonly ICurrentUserContext _currentUser;

    public ClinicalServiceService(
        IDbContextFactory<ClinicDbContext> dbFactory,
        IDbWriteGate writeGate,
        IOfflineFirstService offlineFirst,
        ICurrentUserContext? currentUser = null)
    {
        _dbFactory = dbFactory;
        _writeGate = writeGate;
        _offlineFirst = offlineFirst;
        // This may be null when no user context is supplied; it is passed unchanged to
        // RoleGuard.Require.
        _currentUser = currentUser;
    }

    /// <summary><see cref="IClinicalServiceService.GetAllAsync"/>.</summary>
    public async Task<List<ClinicalService>> GetAllAsync()
    {
        await using var db = _dbFactory.CreateDbContext();
        // Soft-deleted rows are filtered in the query, but sorting happens after ToListAsync, so
        // names are ordered in memory with the current culture rather than by the database
        // collation.
        return (await db.ClinicServices.AsNoTracking().Where(s => !s.IsDeleted).ToListAsync())
            .OrderBy(s => s.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// <see cref="IClinicalServiceService.SaveAsync"/>.
    /// </summary>
    public async Task<ClinicalService> SaveAsync(ClinicalServiceInput input)
    {
        // The role check and validation run before the write gate, so a rejected call never opens
        // a context.
        RoleGuard.Require(_currentUser, RoleAccess.CanManageServices, "تعریف یا ویرایش خدمت");
        var clean = Validate(input);
        var saved = await _writeGate.RunAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            // A null code means the service has no code, so the duplicate check runs only when a
            // code is given.
            if (clean.ServiceCode is not null)
            {
                // Other coded services are loaded, the one being edited is left out, and the codes
                // are compared in memory after NormalizeCode, ignoring case. For example, a stored
                // " ab12 " and an input "AB12" both compare as ab12, so the save throws and names
                // the existing service.
                var duplicate = await db.ClinicServices.AsNoTracking()
                    .Where(s => !s.IsDeleted && s.ServiceCode != null && s.Id != (clean.Id ?? 0))
                    .Select(s => new { s.Name, s.ServiceCode }).ToListAsync();
                var same = duplicate.FirstOrDefault(s => string.Equals(
                    NormalizeCode(s.ServiceCode), clean.ServiceCode, StringComparison.OrdinalIgnoreCase));
                if (same is not null)
                    throw new ArgumentException(
                        $"کد «{clean.ServiceCode}» پیش‌تر برای خدمت «{same.Name}» ثبت شده است.");
            }
            ClinicalService entity;
            OperationType operation;
            if (clean.Id is not null)
            {
                // On the update path the tracked entity must exist and not be soft-deleted;
                // Version rises by one per save.
                entity = (await db.ClinicServices
                    .FirstOrDefaultAsync(s => s.Id == clean.Id && !s.IsDeleted))
                    ?? throw new ArgumentException("این خدمت پیدا نشد؛ شاید از دستگاه دیگری حذف شده باشد.");
                entity.Version++;
                operation = OperationType.Update;
            }
            else
            {
                // A new service takes the Id of the first clinic row, or 0 when none exists. It
                // also gets a new LocalId and starts at Version 1.
                entity = new ClinicalService
                {
                    ClinicId = await db.Clinics.Select(c => c.Id).FirstOrDefaultAsync(),
                    LocalId = Guid.NewGuid(),
                    CreatedAt = ClinicClock.Now,
                    Version = 1
                };
                db.ClinicServices.Add(entity);
                operation = OperationType.Create;
            }
            // Every editable field is overwritten from the input, so callers must send the full
            // record; SetActiveAsync changes IsActive alone.
            entity.Name = clean.Name;
            entity.ServiceCode = clean.ServiceCode;
            entity.Description = clean.Description;
            entity.BaseFee = clean.BaseFee;
            entity.DefaultDurationMinutes = clean.DefaultDurationMinutes;
            entity.OperatorSharePercent = clean.OperatorSharePercent;
            entity.IsActive = clean.IsActive;
            entity.UpdatedAt = ClinicClock.Now;
            entity.SyncStatus = SyncStatus.Pending;
            // The queue call gets this same context and runs before SaveChangesAsync, so anything
            // it adds to the context is saved in the same call.
            await _offlineFirst.QueueOperationOnlyAsync(db, entity, operation);
            await db.SaveChangesAsync();
            return entity;
        });
        // This is reached only when the gate returns without an exception, meaning the save went
        // through.
        _offlineFirst.NudgePush("خدمت کلینیک");
        return saved;
    }

    /// <summary>
    /// <see cref="IClinicalServiceService.SetActiveAsync"/> — فقط همین یک فیلد را
    /// عوض می‌کند، بدون اینکه بقیه فیلدهای خدمت پاک شوند.
    /// </summary>
    public async Task<ClinicalService> SetActiveAsync(int serviceId, bool isActive)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanManageServices,
            isActive ? "فعال‌کردن خدمت" : "غیرفعال‌کردن خدمت");
        var saved = await _writeGate.RunAsync(async () =>
        {
            await using var db = _dbFactory.CreateDbContext();
            var entity = await db.ClinicServices
                .FirstOrDefaultAsync(s => s.Id == serviceId && !s.IsDeleted)
                ?? throw new ArgumentException("این خدمت پیدا نشد؛ شاید از دستگاه دیگری حذف شده باشد.");
            // If the state is already the requested one, the method returns without bumping
            // Version or queueing anything, although NudgePush below still runs.
            if (entity.IsActive == isActive) return entity;
            entity.IsActive = isActive;
            entity.UpdatedAt = ClinicClock.Now;
            entity.SyncStatus = SyncStatus.Pending;
            entity.Version++;

            await _offlineFirst.QueueOperationOnlyAsync(db, entity, OperationType.Update);
            await db.SaveChangesAsync();
            return entity;
        });
        _offlineFirst.NudgePush("وضعیت خدمت");
        return saved;
    }

    /// <summary>
    /// اعتبارسنجی ورودی خدمت:
    /// نام الزامی و حداکثر <see cref="NameMaxLength"/> نویسه؛ کد اختیاری و حداکثر
    /// <see cref="ServiceCodeMaxLength"/> نویسه؛ تعرفه ≥ ۰؛ مدت جلسه
    /// [<see cref="MinDurationMinutes"/>..<see cref="MaxDurationMinutes"/>] دقیقه؛
    /// سهم مجری ۰..۱۰۰.
    /// </summary>
    internal static ClinicalServiceInput Validate(ClinicalServiceInput input)
    {
        // A null name becomes empty and is rejected as missing; the length limit is checked after
        // trimming.
        var name = input.Name.ToEnglishDigits()?.Trim() ?? string.Empty;
        if (name.Length == 0) throw new ArgumentException("نام خدمت را وارد کنید.");
        if (name.Length > NameMaxLength)
            throw new ArgumentException($"نام خدمت حداکثر {NameMaxLength} نویسه است.");

        var code = NormalizeCode(input.ServiceCode);
        if (code is not null && code.Length > ServiceCodeMaxLength)
            throw new ArgumentException($"کد خدمت حداکثر {ServiceCodeMaxLength} نویسه است.");

        // A fee of zero is allowed, and an operator share of exactly 0 or 100 also passes.
        if (input.BaseFee < 0) throw new ArgumentException("تعرفه جلسه نمی‌تواند منفی باشد.");
        if (input.DefaultDurationMinutes < MinDurationMinutes ||
            input.DefaultDurationMinutes > MaxDurationMinutes)
            throw new ArgumentException(
                $"مدت جلسه باید بین {MinDurationMinutes} تا {MaxDurationMinutes} دقیقه باشد.");
        if (input.OperatorSharePercent < 0 || input.OperatorSharePercent > 100)
            throw new ArgumentException("سهم مجری باید بین ۰ تا ۱۰۰ درصد باشد.");

        // A whitespace-only description is stored as null.
        var description = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim();
        // The with expression returns a copy and leaves the caller's input untouched.
        return input with { Name = name, ServiceCode = code, Description = description };
    }

    /// <summary>
    /// Stored codes and input codes go through the same step, so they compare alike. An empty or
    /// blank code becomes null, for example "  " returns null.
    /// </summary>
    internal static string? NormalizeCode(string? code)
    {
        var digits = code.ToEnglishDigits()?.Trim();
        return string.IsNullOrEmpty(digits) ? null : digits;
    }
}
