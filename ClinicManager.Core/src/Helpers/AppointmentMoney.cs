using ClinicManager.Core.Models;

namespace ClinicManager.Core.Helpers;

/// <summary>
/// The single definition of "the money that belongs to one appointment", used by
/// both the cancellation path and the appointment detail.
/// </summary>
public static class AppointmentMoney
{
    /// <summary>
    /// Payments of the client that carry this appointment or, when a session is
    /// given, that session. Deleted rows are left out.
    /// </summary>
    public static List<Payment> Linked(
        IEnumerable<Payment> payments,
        int appointmentId,
        int? sessionId,
        int clientId)
        => payments
            .Where(p => !p.IsDeleted
                        && p.ClientId == clientId
                        && (p.AppointmentId == appointmentId
                            || (sessionId.HasValue && p.SessionId == sessionId.Value)))
            .ToList();

    /// <summary>Settlement-aware total paid across the linked rows (the shared
    /// <see cref="PaymentSettlement"/> view).</summary>
    public static decimal Paid(IEnumerable<Payment> linked)
        => linked.Sum(PaymentSettlement.SettledAmount);

    /// <summary>
    /// What can go back out once the session is cancelled: the larger of the
    /// deposit rows' settled amount and the settled total.
    /// </summary>
    public static decimal RefundableOnCancel(IEnumerable<Payment> linked)
    {
        // Materialised once so both sums enumerate the same rows and a lazy sequence is not run
        // twice.
        var rows = linked as IList<Payment> ?? linked.ToList();
        // Deposit rows are already part of Paid, so the result is usually Paid; Max only lifts it
        // when other settled rows pull the total below the deposits alone.
        return Math.Max(DepositPaid(rows), Paid(rows));
    }

    /// <summary>Settled amount of the deposit / package-deposit rows — the
    /// advance-payment component of <see cref="RefundableOnCancel"/>.</summary>
    public static decimal DepositPaid(IEnumerable<Payment> linked)
        => linked
            .Where(p => p.PaymentType == "deposit"
                     || p.PaymentType == "package_deposit")
            .Sum(PaymentSettlement.SettledAmount);
}
