namespace ClinicManager.Core.Models;

public class DebtorSummary
{
    public string ClientName { get; set; } = "";
    public string Mobile { get; set; } = "";
    public int ClientId { get; set; }
    /// <summary>
    /// Lists start empty rather than null.
    /// </summary>
    public List<DebtSessionSummary> UnpaidSessions { get; set; } = new();

    /// <summary>Completed tests whose charge is not fully paid.</summary>
    public List<DebtTestSummary> UnpaidTests { get; set; } = new();

    /// <summary>Sessions and tests together.</summary>
    public decimal TotalDebt { get; set; }
}

/// <summary>
/// One completed test whose charge is not yet fully paid.
/// </summary>
public sealed class DebtTestSummary
{
    public int ChargeId { get; set; }
    public string Title { get; set; } = "";
    public string TherapistName { get; set; } = "";

    /// <summary>The instrument instance, which a row is aggregated under so two different instances never collapse together.</summary>
    public int InstanceId { get; set; }

    public DateTime CompletedAt { get; set; }
    public decimal Amount { get; set; }
    public decimal AmountPaid { get; set; }

    /// <summary>What is still owed: <see cref="Amount"/> - <see cref="AmountPaid"/>.</summary>
    public decimal Remaining { get; set; }
}

public class DebtSessionSummary
{
    public int SessionId { get; set; }
    public DateTime SessionDate { get; set; }
    public int SessionNumber { get; set; }
    public string TherapistName { get; set; } = "";
    public decimal Fee { get; set; }
    public decimal AmountPaid { get; set; }
    /// <summary>
    /// Stored separately from Fee and AmountPaid in the same way.
    /// </summary>
    public decimal Remaining { get; set; }
    public int? SessionPackageId { get; set; }
}
