namespace ClinicManager.Core.Models;

/// <summary>
/// How one receipt splits between the clinic, the primary and the second therapist.
/// Retained is what was actually received; ClinicAmount, PrimaryAmount and SecondAmount divide it.
/// Rate is the clinic percent used, Source where the split came from ("recorded", "receipt_rate",
/// "service", "unrecorded", "unresolved" or the caller's fallback source), and Issue the Persian
/// reason when the split could not be resolved. The Final* amounts are the same split on the
/// scale of the receipt's full final amount, null when no split was made; Incidence holds the
/// amount, discount and bearer a rate-based split was worked from.
/// </summary>
public sealed record PaymentShareAllocation(
    decimal Retained,
    decimal ClinicAmount,
    decimal PrimaryAmount,
    decimal SecondAmount,
    decimal Rate,
    bool IsService,
    bool RateMismatch,
    string? Source,
    string? Issue,
    decimal? FinalClinicAmount,
    decimal? FinalPrimaryAmount,
    decimal? FinalSecondAmount,
    (decimal FinalAmount, decimal DiscountAmount, string DiscountBearer)? Incidence);
