/*
 * Holds a receipt's clinic, therapist, unsplit and unresolved amounts immutably.
 */
namespace ClinicManager.Core.Models;

public sealed record ReceiptShares(decimal Clinic, decimal Therapists, decimal Unsplit)
{
    public decimal Unresolved { get; init; }
}
