using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Services;

/// <summary>
/// Implements <see cref="ITherapistEvaluationService"/> against the local clinic
/// database (SQLite). Reads go straight through, every read is for one selected
/// therapist — never a per-row query, never a whole-catalogue scan. Writes run
/// inside the shared <see cref="IDbWriteGate"/> and are queued for sync as a
/// `Create` operation, so a rating entered offline reaches the cloud on the next
/// reconnect exactly like any other record.
/// </summary>
public class TherapistEvaluationService : ITherapistEvaluationService
{
    private readonly IDbContextFactory<ClinicDbContext> _dbFactory;
    private readonly IDbWriteGate _writeGate;
    private readonly ICurrentUserContext? _currentUser;
    private readonly IOfflineFirstService? _offlineFirst;

    public TherapistEvaluationService(IDbContextFactory<ClinicDbContext> dbFactory,
                                      IDbWriteGate writeGate,
                                      ICurrentUserContext? currentUser = null,
                                      IOfflineFirstService? offlineFirst = null)
    {
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        _writeGate = writeGate ?? throw new ArgumentNullException(nameof(writeGate));
        _currentUser = currentUser;
        _offlineFirst = offlineFirst;
    }

    /// <inheritdoc />
    public async Task<TherapistManagerRating> AddManagerRatingAsync(int therapistId, int stars, string? comment = null)
    {
        // Role and star checks run before the write gate is taken, so rejected input never waits
        // for the gate.
        RoleGuard.Require(_currentUser, RoleAccess.CanRateTherapist, "ثبت امتیاز درمانگر");
        if (stars < 1 || stars > 5) throw new ArgumentException("امتیاز باید بین ۱ تا ۵ ستاره باشد.");
        // Null when no user context is present; the rating is then saved with no rater.
        var ratedById = _currentUser?.Current?.Id;
        var now = ClinicClock.Now;
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();

            // Guard the FK: a rating must point at a real, live therapist.
            var therapistExists = await db.Therapists.AnyAsync(t => t.Id == therapistId && !t.IsDeleted);
            if (!therapistExists) throw new ArgumentException("درمانگر یافت نشد.");

            var rating = new TherapistManagerRating
            {
                TherapistId = therapistId,
                Stars = stars,
                Comment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
                RatedById = ratedById,
                RatedAt = now,
                LocalId = Guid.NewGuid(),
                SyncStatus = SyncStatus.Pending,
                CreatedAt = now,
                UpdatedAt = now,
                Version = 1
            };

            db.TherapistManagerRatings.Add(rating);
            // Queued on the same context before the single SaveChangesAsync, so the rating row and
            // its queue entry are saved together.
            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, rating, OperationType.Create);

            await db.SaveChangesAsync();
            return rating;
        });
    }

    /// <inheritdoc />
    public async Task<List<TherapistManagerRating>> GetManagerRatingsAsync(int therapistId)
    {
        // History uses the stricter check: unlike the summary, a therapist cannot read their own
        // rating list.
        EnsureCanViewHistory("مشاهده جزئیات امتیاز درمانگر");
        using var db = _dbFactory.CreateDbContext();
        return await db.TherapistManagerRatings
            .Where(r => r.TherapistId == therapistId && !r.IsDeleted)
            .OrderByDescending(r => r.RatedAt)
            .ToListAsync();
    }

    /// <inheritdoc />
    public async Task<TherapistRatingSummary> GetManagerRatingSummaryAsync(int therapistId)
    {
        EnsureCanView(therapistId, "مشاهده امتیاز درمانگر");
        using var db = _dbFactory.CreateDbContext();
        // The average and the count come from the same set of ratings — never a
        // stored field that can drift out of step with the list. The filter is
        // the same one GetManagerRatingsAsync uses above.
        var stars = await db.TherapistManagerRatings
            .Where(r => r.TherapistId == therapistId && !r.IsDeleted)
            .Select(r => r.Stars)
            .ToListAsync();

        return new TherapistRatingSummary
        {
            TherapistId = therapistId,
            RatingCount = stars.Count,
            AverageStars = stars.Count == 0 ? null : stars.Average()
        };
    }

    /// <inheritdoc />
    public async Task<TherapistPerformanceReview> AddPerformanceReviewAsync(int therapistId, string reviewText)
    {
        RoleGuard.Require(_currentUser, RoleAccess.CanRateTherapist, "ثبت ارزیابی عملکرد درمانگر");
        // Whitespace-only text is rejected; accepted text is stored trimmed.
        if (string.IsNullOrWhiteSpace(reviewText)) throw new ArgumentException("متن ارزیابی نمی‌تواند خالی باشد.");
        var reviewedById = _currentUser?.Current?.Id;
        var now = ClinicClock.Now;
        return await _writeGate.RunAsync(async () =>
        {
            using var db = _dbFactory.CreateDbContext();

            var therapistExists = await db.Therapists.AnyAsync(t => t.Id == therapistId && !t.IsDeleted);
            if (!therapistExists) throw new ArgumentException("درمانگر یافت نشد.");

            var review = new TherapistPerformanceReview
            {
                TherapistId = therapistId,
                ReviewText = reviewText.Trim(),
                ReviewedById = reviewedById,
                ReviewedAt = now,
                LocalId = Guid.NewGuid(),
                SyncStatus = SyncStatus.Pending,
                CreatedAt = now,
                UpdatedAt = now,
                Version = 1
            };

            db.TherapistPerformanceReviews.Add(review);
            // As with ratings, the queue entry and the review are saved by the same
            // SaveChangesAsync.
            if (_offlineFirst is not null)
                await _offlineFirst.QueueOperationOnlyAsync(db, review, OperationType.Create);

            await db.SaveChangesAsync();
            return review;
        });
    }

    /// <inheritdoc />
    public async Task<List<TherapistPerformanceReview>> GetPerformanceReviewsAsync(int therapistId)
    {
        // Same rule as ratings history: only roles that can view any rating get past this, when a
        // user is present.
        EnsureCanViewHistory("مشاهده ارزیابی عملکرد درمانگر");
        using var db = _dbFactory.CreateDbContext();
        return await db.TherapistPerformanceReviews
            .Where(r => r.TherapistId == therapistId && !r.IsDeleted)
            .OrderByDescending(r => r.ReviewedAt)
            .ToListAsync();
    }

    /// <summary>
    /// A therapist sees only their own rating summary (nothing about other
    /// therapists, and rating writes stay blocked by <see cref="RoleAccess.CanRateTherapist"/>).
    /// Reception/admin see everything.
    /// </summary>
    private void EnsureCanView(int therapistId, string action)
    {
        var user = _currentUser?.Current;
        // A missing user context or current user allows the read; the write methods instead rely
        // on RoleGuard.Require for that case.
        if (user is null) return; // No user context wired — deny nothing.
        if (RoleAccess.CanViewAnyTherapistRating(user.Role)) return;
        // A therapist passes only for the id matching their RefId; a therapist account without a
        // RefId is refused.
        if (RoleAccess.IsTherapistRole(user.Role) && user.RefId.HasValue && user.RefId.Value == therapistId) return;
        throw new UnauthorizedAccessException($"شما مجوز لازم برای «{action}» را ندارید.");
    }

    private void EnsureCanViewHistory(string action)
    {
        var user = _currentUser?.Current;
        if (user is null || RoleAccess.CanViewAnyTherapistRating(user.Role)) return;
        throw new UnauthorizedAccessException($"شما مجوز لازم برای «{action}» را ندارید.");
    }
}
