using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Therapist evaluation service — manager star ratings and performance reviews.
/// </summary>
public interface ITherapistEvaluationService
{
    /// <summary>Adds a manager's star rating for a therapist.</summary>
    Task<TherapistManagerRating> AddManagerRatingAsync(int therapistId, int stars, string? comment = null);
    /// <summary>
    /// Returns the individual ratings; GetManagerRatingSummaryAsync gives the aggregate.
    /// </summary>
    Task<List<TherapistManagerRating>> GetManagerRatingsAsync(int therapistId);
    Task<TherapistRatingSummary> GetManagerRatingSummaryAsync(int therapistId);

    /// <summary>
    /// Reviews are free text with no star value, separate from the ratings.
    /// </summary>
    Task<TherapistPerformanceReview> AddPerformanceReviewAsync(int therapistId, string reviewText);
    Task<List<TherapistPerformanceReview>> GetPerformanceReviewsAsync(int therapistId);
}
