/*
 * An appointment's point-of-sale review: id, optional invoice, amount, approval.
 */
namespace ClinicManager.Services;

public sealed record AppointmentPosReview(
    Guid Id,
    string? Invoice,
    decimal Amount,
    bool Approved);
