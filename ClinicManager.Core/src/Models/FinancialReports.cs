namespace ClinicManager.Core.Models;

/// <summary>
/// Filters for the payment search; a null or empty filter does not restrict. Skip and Take page
/// the result, newest first.
/// </summary>
public class PaymentSearchCriteria
{
    public int? ClientId { get; set; }
    public int? TherapistId { get; set; }

    /// <summary>Both ends are whole days and inclusive.</summary>
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string? PaymentType { get; set; }
    public string? PaymentMethod { get; set; }
    public string? Status { get; set; }

    /// <summary>Matched against the client's name, the reference number and the notes.</summary>
    public string? SearchText { get; set; }
    public int Skip { get; set; }
    public int Take { get; set; } = 50;
}

/// <summary>
/// A client's money at a glance. TotalPayments is what is due less what is still owed, so it
/// agrees with the debtor list.
/// </summary>
public class ClientFinancialSummary
{
    public int ClientId { get; set; }
    public string ClientName { get; set; } = string.Empty;
    public decimal TotalSessionFees { get; set; }
    public decimal TotalTestFees { get; set; }
    public decimal TotalPayments { get; set; }
    public decimal TotalDebt { get; set; }
    public decimal PendingRefunds { get; set; }
    public int TotalSessions { get; set; }
    public int CompletedSessions { get; set; }
    public int UnpaidSessions { get; set; }
    public DateTime? LastPaymentDate { get; set; }

    /// <summary>The five latest payments.</summary>
    public List<Payment> RecentPayments { get; set; } = new();
}

/// <summary>
/// A therapist's income and shares over a period. PaidToTherapist and UnpaidBalance are null for
/// a user who may not see all settlements.
/// </summary>
public class TherapistFinancialSummary
{
    public int TherapistId { get; set; }
    public string TherapistName { get; set; } = string.Empty;
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public int TotalSessions { get; set; }
    public decimal TotalIncome { get; set; }
    public decimal ClinicShare { get; set; }
    public decimal TherapistShare { get; set; }
    public decimal ClinicSharePercent { get; set; }

    /// <summary>
    /// True when neither the therapist's contract nor the clinic gives a percent and the global
    /// default was used.
    /// </summary>
    public bool ClinicSharePercentIsFallback { get; set; }
    public decimal? PaidToTherapist { get; set; }
    public decimal? UnpaidBalance { get; set; }
    public IReadOnlyList<PaymentMethodSummary> ByPaymentMethod { get; set; } = new List<PaymentMethodSummary>();
}

/// <summary>Receipts of one payment method: how many, and how much of them.</summary>
public class PaymentMethodSummary
{
    public string Method { get; set; } = string.Empty;
    public string MethodDisplay { get; set; } = string.Empty;
    public int Count { get; set; }
    public decimal Total { get; set; }
}

/// <summary>
/// Takings of one day. Amounts count settled payments only, without forgiveness and workshop
/// entries; pending payments are counted apart.
/// </summary>
public class DailyFinancialReport
{
    public DateTime Date { get; set; }
    public int TotalPayments { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal CashAmount { get; set; }

    /// <summary>Card and POS payments together.</summary>
    public decimal CardAmount { get; set; }
    public decimal TransferAmount { get; set; }
    public int PendingCount { get; set; }
    public decimal PendingAmount { get; set; }
}

/// <summary>
/// Takings of one Persian month.
/// </summary>
public class MonthlyFinancialReport
{
}

/// <summary>Clinic expenses of one category in a period.</summary>
public class ExpenseCategoryAmount
{
    public string Category { get; set; } = string.Empty;
    public string CategoryDisplay { get; set; } = string.Empty;
    public decimal Total { get; set; }
}

/// <summary>
/// What a client owes: the session rows still open and the test charges not fully paid, less
/// the credit left over once every debt is settled.
/// </summary>
public class ClientDebt
{
    public ClientDebt(List<DebtSessionSummary> debts, decimal credit)
    {
        Debts = debts;
        Credit = credit;
    }

    public List<DebtSessionSummary> Debts { get; }

    /// <summary>Money paid beyond every debt; it is held for the client.</summary>
    public decimal Credit { get; }
    public List<DebtTestSummary> Tests { get; set; } = new();

    /// <summary>Sessions and tests still owed.</summary>
    public decimal Outstanding => Debts.Sum(d => d.Remaining) + Tests.Sum(t => t.Remaining);

    /// <summary>Outstanding less credit; negative when the client is in credit.</summary>
    public decimal Balance => Outstanding - Credit;
}
